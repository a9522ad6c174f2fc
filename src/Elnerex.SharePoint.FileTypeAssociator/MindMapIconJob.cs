/*
 * Base timer job shared by the deploy and retract jobs. It locates DOCICON.XML under the setup
 * TEMPLATE\XML folder and edits the ByExtension mappings in that file. AddEntry inserts or updates
 * the Mapping for an extension, and RemoveEntry deletes it. Both change the passed document in
 * place and return it, so loading and saving stay with the subclass's Execute.
 */
namespace Elnerex.SharePoint.FileTypeAssociator
{
    using System;
    using System.Linq;
    using System.IO;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using System.Xml;
    using System.Security.Permissions;

    public abstract class MindMapIconJob : SPJobDefinition
    {
        private string _docIconFilePath;

        protected string DocIconFilePath
        {
            get
            {
                // The path is resolved on first use and then cached for the life of this job
                // object.
                if (_docIconFilePath == null)
                {
                    _docIconFilePath =
                        System.IO.Path.Combine(SPUtility.GetCurrentGenericSetupPath("TEMPLATE\\XML"), "DOCICON.XML");
                }
                return _docIconFilePath;
            }
        }

        public MindMapIconJob()
            : base()
        {
        }

        public MindMapIconJob(String jobName, SPService service,
                          SPServer server, SPJobLockType lockType)
            : base(jobName, service, server, lockType)
        { }

        public MindMapIconJob(String jobName, SPService service)
            : base(jobName, service, null, SPJobLockType.None)
        { }

        protected XmlDocument AddEntry(XmlDocument xmlDocument, string extension)
        {
            // Get the root node
            XmlNode root = xmlDocument.DocumentElement;

            // Find the child node 
            XmlNode mapping = root.SelectSingleNode("ByExtension/Mapping[@Key='" + extension + "']");
            if (mapping == null)
            {
                // Create new mapping and add it to doc icon xml before the extension that alphabetically 
                // follows the specified extension, or append it if no such node exists.
                mapping = xmlDocument.CreateElement("Mapping");

                mapping.Attributes.Append(xmlDocument.CreateAttribute("Key")).Value = extension;
                mapping.Attributes.Append(xmlDocument.CreateAttribute("Value")).Value = "DocMMMap_16x16.png";
                mapping.Attributes.Append(xmlDocument.CreateAttribute("OpenControl")).Value = string.Empty;

                bool inserted = false;
                XmlNode byExt = root.SelectSingleNode("ByExtension");
                // Keeps ByExtension ordered by inserting before the first Key that compares
                // greater. For example, adding mmap to keys mht and mpp places it before mpp,
                // because "mpp" compares greater than "mmap" while "mht" does not.
                foreach (XmlNode child in byExt.SelectNodes("Mapping[@Key]"))
                {
                    if (child.Attributes["Key"].Value.CompareTo(extension) > 0)
                    {
                        byExt.InsertBefore(mapping, child);
                        inserted = true;
                        break;
                    }
                }
                if (!inserted)
                    byExt.AppendChild(mapping);
            }
            else
            {
                // An existing mapping is repointed to the icon and its OpenControl is cleared. If
                // either attribute is missing, the resulting exception is caught and ignored, so
                // Value may be updated while OpenControl stays absent.
                try
                {
                    mapping.Attributes["Value"].Value = "DocMMMap_16x16.png";
                    mapping.Attributes["OpenControl"].Value = string.Empty;
                }
                catch
                {
                }
            }

            return xmlDocument;
        }

        protected XmlDocument RemoveEntry(XmlDocument xmlDocument, string extension)
        {
            // Get the root node
            XmlNode root = xmlDocument.DocumentElement;

            // Find the child node 
            XmlNode mapping = root.SelectSingleNode("ByExtension/Mapping[@Key='" + extension + "']");
            // If the extension has no mapping, the document is returned unchanged.
            if (mapping != null)
            {
                // Found one, remove it
                XmlNode parent = root.SelectSingleNode("ByExtension");
                parent.RemoveChild(mapping);
            }

            return xmlDocument;
        }
    }
}
