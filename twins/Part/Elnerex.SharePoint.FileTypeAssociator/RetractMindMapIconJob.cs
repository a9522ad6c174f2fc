using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Xml;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.FileTypeAssociator
{
    /// <summary>
    /// A SharePoint job for removing entries from DOCICON.XML to remove  
    /// associatiation of Mind Mapper application with Mind Map file type file.
    /// </summary>
    /// <seealso cref="Elnerex.SharePoint.FileTypeAssociator.MindMapIconJob"/>
    public class RetractMindMapIconJob : MindMapIconJob
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="RetractMindMapIconJob"/> class.
        /// </summary>
        public RetractMindMapIconJob()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RetractMindMapIconJob"/> class.
        /// </summary>
        /// <param name="jobName">Name of the job.</param>
        /// <param name="service">The service.</param>
        /// <param name="server">The server.</param>
        /// <param name="lockType">Type of the lock.</param>
        public RetractMindMapIconJob(string jobName, SPService service, SPServer server, SPJobLockType lockType) : base(jobName, service, server, lockType) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="RetractMindMapIconJob"/> class.
        /// </summary>
        /// <param name="jobName">Name of the job.</param>
        /// <param name="service">The service.</param>
        public RetractMindMapIconJob(string jobName, SPService service) : base(jobName, service, null, SPJobLockType.None) { }
        #endregion

        #region Operations
        public override void Execute(Guid targetInstanceId)
        {     
            XmlDocument xmlDocument = new XmlDocument();
            // If loading fails, the exception ends the job before any save, so the file on disk
            // stays as it was.
            xmlDocument.Load(DocIconFilePath);
            // Both extensions are removed before a single save, so the file is written once. The
            // result of RemoveEntry is reassigned because the returned document is the one that
            // gets saved.
            xmlDocument = RemoveEntry(xmlDocument, "mmap");
            xmlDocument = RemoveEntry(xmlDocument, "xmmap");

            xmlDocument.Save(DocIconFilePath);
            // This clears only the in-memory copy; the saved file is unaffected.
            xmlDocument.RemoveAll();
        }
        #endregion
    }
}
