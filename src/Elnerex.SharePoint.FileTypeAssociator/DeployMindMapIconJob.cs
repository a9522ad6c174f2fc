/*
 * Runs once as a timer job that loads the server's DOCICON.XML, makes sure the mmap and xmmap
 * extensions map to the mind-map icon, and writes the file back. The file path and the
 * insert-or-update logic come from MindMapIconJob.
 */
namespace Elnerex.SharePoint.FileTypeAssociator
{
    using System;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using System.Security.Permissions;
    using System.Xml;
    using Microsoft.SharePoint.Security;

    public class DeployMindMapIconJob : MindMapIconJob
    {
        public DeployMindMapIconJob()
            : base()
        { }

        public DeployMindMapIconJob(string jobName, SPService service,
                                    SPServer server, SPJobLockType lockType)
            : base(jobName, service, server, lockType)
        { }

        public DeployMindMapIconJob(string jobName, SPService service)
            : base(jobName, service, null, SPJobLockType.None)
        { }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void Execute(Guid targetInstanceId)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // A null XmlResolver keeps the loader from fetching external DTDs or entities while it
            // reads the file.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(DocIconFilePath);

            xmlDocument = AddEntry(xmlDocument, "mmap");
            xmlDocument = AddEntry(xmlDocument, "xmmap");

            xmlDocument.Save(DocIconFilePath);

            //Dispose the XML doc
            xmlDocument.RemoveAll();

        }

    }
}
