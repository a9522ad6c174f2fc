/*
 * Shared base for the deploy and retract timer jobs: it locates DOCICON.XML under the SharePoint
 * setup folder and offers methods that add or remove one Mapping under ByExtension for a single
 * extension. Subclasses load the file, call these methods once per extension and save the file.
 * Both methods change the passed document in place and return that same instance.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Xml;
using System.IO;

namespace Elnerex.SharePoint.FileTypeAssociator
{
    public abstract class MindMapIconJob : SPJobDefinition 
    {
        protected string _docIconFilePath;
        protected string DocIconFilePath 
        {
            get
            {
                // The path is resolved on first use and cached for the life of this job instance.
                if (_docIconFilePath == null)
                {
                    _docIconFilePath = Path.Combine(SPUtility.GetGenericSetupPath("TEMPLATE\\XML"), "DOCICON.XML");
                }
                return _docIconFilePath;
            }
        }

        public MindMapIconJob()
        {
        }

        public MindMapIconJob(string jobName, SPService service, SPServer server, SPJobLockType lockType)
            :base(jobName, service, server, lockType)
        {
        }


        /// <summary>
        /// A null server and no lock type mean the job is not tied to one machine. With
        /// SPJobLockType.None the timer service runs it on each server where the service is
        /// provisioned, so each server's own copy of the file is edited.
        /// </summary>
        public MindMapIconJob(string jobName, SPService service) : base(jobName, service, null, SPJobLockType.None)
        {
        }

        protected XmlDocument AddEntry(XmlDocument xmlDocument, string extension)
        {
            XmlNode root = xmlDocument.DocumentElement;
            // Only a Mapping whose Key matches the extension exactly is found. An existing entry
            // is left untouched, so a second run changes nothing.
            XmlNode mapping = root.SelectSingleNode("ByExtension/Mapping[@Key='" + extension + "']");
            if (mapping == null)
            {
                mapping = xmlDocument.CreateElement("Mapping");
                mapping.Attributes.Append(xmlDocument.CreateAttribute("Key")).Value = extension;
                mapping.Attributes.Append(xmlDocument.CreateAttribute("Value")).Value = "DocMMMap_16x16.png";
                mapping.Attributes.Append(xmlDocument.CreateAttribute("OpenControl")).Value = string.Empty;
                
                // The new node goes before the first child whose Key sorts after the extension,
                // which keeps an alphabetical list in order. For example, with keys mht and mpp,
                // mmap compares greater than mht and less than mpp, so it lands before mpp.
                bool added = false;
                XmlNode byExtensionNode = root.SelectSingleNode("ByExtension");
                
                foreach (XmlNode childNode in byExtensionNode.ChildNodes)
                {
                    if (childNode.Attributes["Key"].Value.CompareTo(extension) > 0)
                    {
                        byExtensionNode.InsertBefore(mapping, childNode);
                        added = true;
                        break;
                    }
                }
                
                // No larger key was found, so the entry belongs at the end.
                if (!added)
                {
                    byExtensionNode.AppendChild(mapping);
                }
            }
            return xmlDocument;
        }

        protected XmlDocument RemoveEntry(XmlDocument xmlDocument, string extension)
        {
            XmlNode root = xmlDocument.DocumentElement;
            // SelectSingleNode returns only the first match, so at most one Mapping with this Key
            // is removed. A missing entry leaves the document as it was.
            XmlNode mapping = root.SelectSingleNode("ByExtension/Mapping[@Key='" + extension + "']");
            if (mapping != null)
            {
                XmlNode byExtensionNode = root.SelectSingleNode("ByExtension");
                byExtensionNode.RemoveChild(mapping);
            }
            return xmlDocument;
        }

    }
}
