using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.IO;
using System.Xml;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.FileTypeAssociator
{
    /// <summary>
    /// An abstract job for associating the mind map file types with the mind map icon in WSS 2007.
    /// </summary>
    /// <seealso cref="Microsoft.SharePoint.Administration.SPJobDefinition"/>
    public abstract class MindMapIconJob : SPJobDefinition
    {
        /// <summary>
        /// Null marks the path as not yet resolved.
        /// </summary>
        protected string _docIconFilePath = null;
        protected string DocIconFilePath
        {
            get
            {
                //Get the path as etiher: 1>>Generic/12/Template/XML/DOCICON.XML.
                if (_docIconFilePath == null)
                {
                    // Resolved once under the setup path's TEMPLATE\XML folder and cached for the
                    // life of this job object.
                    _docIconFilePath = System.IO.Path.Combine(SPUtility.GetGenericSetupPath(@"TEMPLATE\XML"), "DOCICON.XML");
                }
                return _docIconFilePath;
            }
        }


        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="MindMapIconJob"/> class.
        /// </summary>
        public MindMapIconJob() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MindMapIconJob"/> class.
        /// </summary>
        /// <param name="jobName">Name of the job.</param>
        /// <param name="service">The service.</param>
        /// <param name="server">The server.</param>
        /// <param name="lockType">Type of the lock.</param>
        public MindMapIconJob(string jobName, SPService service, SPServer server, SPJobLockType lockType) : base(jobName, service, server, lockType) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MindMapIconJob"/> class.
        /// </summary>
        /// <param name="jobName">Name of the job.</param>
        /// <param name="service">The service.</param>
        public MindMapIconJob(string jobName, SPService service) : base(jobName, service, null, SPJobLockType.None) { }
        #endregion

        #region Operations
        /// <summary>
        /// Adds and entry in DOCICON.XML file if it does not already exist.
        /// </summary>
        /// <param name="xmlDocument">The XmlDocument opened for DOCICON.XML</param>
        /// <param name="extension">The extension to associtaed</param>
        /// <returns></returns>
        protected XmlDocument AddEntry(XmlDocument xmlDocument, string extension)
        {
            // The document must have a ByExtension element under its root; otherwise the search
            // for where to insert a new entry throws NullReferenceException.
            XmlNode root = xmlDocument.DocumentElement;

            //Get the entry for the extension that is being used.
            XmlNode entry = root.SelectSingleNode("ByExtension/Mapping[@Key='" + extension + "']");

            // A new extension is inserted in sorted order; an existing one only has its icon and
            // OpenControl reset, so it is never duplicated.
            if (entry == null)
            {
                //Create file type entry
                entry = xmlDocument.CreateElement("Mapping");

                //Each entry in DOCICON.XML must have a unique key
                entry.Attributes.Append(xmlDocument.CreateAttribute("Key")).Value = extension;
                //Use default mind map icon
                entry.Attributes.Append(xmlDocument.CreateAttribute("Value")).Value = "DocMMMap_16x16.png";
                // An empty OpenControl is written explicitly so every entry added here has the
                // same three attributes.
                entry.Attributes.Append(xmlDocument.CreateAttribute("OpenControl")).Value = string.Empty;

                //Append in alphabetical order

                bool appended = false;
                XmlNode byExtensionNode = root.SelectSingleNode("ByExtension");

                // Only Mapping elements that have a Key are compared, so comments or other nodes
                // under ByExtension are skipped instead of throwing.
                foreach (XmlNode node in byExtensionNode.SelectNodes("Mapping[@Key]"))
                {
                    // CompareTo is a culture-sensitive string comparison. Example: with keys "mm"
                    // and "mpp", "mmap" is placed before "mpp".
                    if (node.Attributes["Key"].Value.CompareTo(extension) > 0)
                    {
                        //insert before it.
                        byExtensionNode.InsertBefore(entry, node);
                        // Stopping at the first larger key keeps the entry at its sorted position;
                        // continuing would try to insert the same node again.
                        appended = true;
                        break;
                    }
                }

                // No existing key sorts after the new one, or ByExtension has no entries, so it is
                // appended last.
                if (!appended)
                    byExtensionNode.AppendChild(entry);
            }
            else
            {
                //entry already exists. Try updating it

                try
                {
                    // A missing attribute makes its indexer return null and throw. If Value is
                    // missing nothing changes; if only OpenControl is missing, Value has already
                    // been updated.
                    entry.Attributes["Value"].Value = "DocMMMap_16x16.png";
                    entry.Attributes["OpenControl"].Value = string.Empty;
                }
                catch 
                {
                    //ignore any error related to this.
                }
            }

            return xmlDocument;
        }

        /// <summary>
        /// Removes the first Mapping with this key from ByExtension. If there is none, the document
        /// is returned unchanged.
        /// </summary>
        protected XmlDocument RemoveEntry(XmlDocument xmlDocument, string extension)
        {
            XmlNode root = xmlDocument.DocumentElement;

            //Get the entry for the extension that is being used.
            XmlNode entry = root.SelectSingleNode("ByExtension/Mapping[@Key='" + extension + "']");

            if (entry != null)
            {
                XmlNode byExtensionNode = root.SelectSingleNode("ByExtension");
                byExtensionNode.RemoveChild(entry);
            }

            return xmlDocument;
        }
        #endregion

    }

    /// <summary>
    /// A SharePoint job for associating the mind map file types with the mind map icon when the feature is activated.
    /// </summary>
    /// <seealso cref="Elnerex.SharePoint.FileTypeAssociator.MindMapIconJob"/>
    public class DeployMindMapIconJob : MindMapIconJob
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="DeployMindMapIconJob"/> class.
        /// </summary>
        public DeployMindMapIconJob()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeployMindMapIconJob"/> class.
        /// </summary>
        /// <param name="jobName">Name of the job.</param>
        /// <param name="service">The service.</param>
        /// <param name="server">The server.</param>
        /// <param name="lockType">Type of the lock.</param>
        public DeployMindMapIconJob(string jobName, SPService service, SPServer server, SPJobLockType lockType) : base(jobName, service, server, lockType) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeployMindMapIconJob"/> class.
        /// </summary>
        /// <param name="jobName">Name of the job.</param>
        /// <param name="service">The service.</param>
        public DeployMindMapIconJob(string jobName, SPService service) : base(jobName, service, null, SPJobLockType.None) { }
        #endregion

        #region Operations
        /// <summary>
        /// Both extensions are added in memory and the file is written once, so a failure in either
        /// add leaves DOCICON.XML unchanged. Every error is swallowed, so the job never reports a
        /// failure.
        /// </summary>
        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(DocIconFilePath);
                // The document is passed back in and returned, so both calls edit the same loaded
                // instance.
                xmlDocument = AddEntry(xmlDocument, "mmap");
                xmlDocument = AddEntry(xmlDocument, "xmmap");
                xmlDocument.Save(DocIconFilePath);
                // Clearing affects only the in-memory copy; the saved file is not changed.
                xmlDocument.RemoveAll();
            }
            catch (Exception)
            {
                // Unable to add entries, ignore the error.
            }
        }
        #endregion
    }
}
