/*
 * Runs once as a timer job that undoes the deploy job: it loads DOCICON.XML, removes the mmap and
 * xmmap mappings if present, and saves the file. Extensions that are already absent are skipped,
 * so a second run changes nothing.
 */
namespace Elnerex.SharePoint.FileTypeAssociator
{
    using System;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using System.Security.Permissions;
    using System.Xml;
    using Microsoft.SharePoint.Security;

    public class RetractMindMapIconJob : MindMapIconJob
    {
        public RetractMindMapIconJob()
            : base()
        { }

        public RetractMindMapIconJob(string jobName, SPService service,
                                    SPServer server, SPJobLockType lockType)
            : base(jobName, service, server, lockType)
        { }

        public RetractMindMapIconJob(string jobName, SPService service)
            : base(jobName, service, null, SPJobLockType.None)
        { }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void Execute(Guid targetInstanceId)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver set, loading does not follow external DTD or entity references.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(DocIconFilePath);

            xmlDocument = RemoveEntry(xmlDocument, "mmap");
            xmlDocument = RemoveEntry(xmlDocument, "xmmap");
                                    
            // The file is rewritten even when neither mapping existed.
            xmlDocument.Save(DocIconFilePath);

            //Dispose the XML doc
            xmlDocument.RemoveAll();
        }
    }
}
