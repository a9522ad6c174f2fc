/*
 * A timer job that takes the mmap and xmmap entries out of this server's DOCICON.XML, reversing
 * the deploy job. It loads the file, removes each mapping through the base class, and saves the
 * result to the same path.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Xml;

namespace Elnerex.SharePoint.FileTypeAssociator
{
    public class RetractMindMapIconJob : MindMapIconJob 
    {
        public RetractMindMapIconJob()
        {
        }

        public RetractMindMapIconJob(string jobName, SPService service, SPServer server, SPJobLockType lockType)
            :base(jobName, service, server, lockType)
        {
        }


        public RetractMindMapIconJob(string jobName, SPService service) : base(jobName, service)
        {
        }

        public override void Execute(Guid targetInstanceId)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps the load from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(DocIconFilePath);
            doc = RemoveEntry(doc, "mmap");
            doc = RemoveEntry(doc, "xmmap");
            // Save overwrites the file in place; RemoveAll then only empties the in-memory copy.
            doc.Save(DocIconFilePath);
            doc.RemoveAll();
        }
    }
}
