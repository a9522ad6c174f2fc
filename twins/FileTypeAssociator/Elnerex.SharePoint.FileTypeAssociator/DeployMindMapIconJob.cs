/*
 * A timer job that adds icon mappings for the mmap and xmmap extensions to this server's
 * DOCICON.XML. It loads the file, inserts each entry through the base class, and writes the whole
 * document back to the same path.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Xml;

namespace Elnerex.SharePoint.FileTypeAssociator
{
    public class DeployMindMapIconJob : MindMapIconJob 
    {
        public DeployMindMapIconJob()
        {
        }

        public DeployMindMapIconJob(string jobName, SPService service, SPServer server, SPJobLockType lockType)
            :base(jobName, service, server, lockType)
        {
        }


        public DeployMindMapIconJob(string jobName, SPService service) : base(jobName, service)
        {
        }

        public override void Execute(Guid targetInstanceId)
        {
            XmlDocument doc = new XmlDocument();
            // Leaving the resolver null stops the load from fetching any external DTD or entity
            // that the file refers to.
            doc.XmlResolver = null;
            doc.Load(DocIconFilePath);
            doc = AddEntry(doc, "mmap");
            doc = AddEntry(doc, "xmmap");
            doc.Save(DocIconFilePath);
            // The file is already saved at this point, so this only empties the in-memory
            // document.
            doc.RemoveAll();
        }
    }
}
