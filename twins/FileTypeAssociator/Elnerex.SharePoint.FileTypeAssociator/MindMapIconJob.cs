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
                if (_docIconFilePath == null)
                {
                    string val = SPUtility.GetGenericSetupPath("TEMPLATE\\XML");
                    _docIconFilePath = Path.Combine(val, "DOCICON.XML");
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


        public MindMapIconJob(string jobName, SPService service) : base(jobName, service, null, SPJobLockType.None)
        {
        }

        protected XmlDocument AddEntry(XmlDocument xmlDocument, string extension)
        {
            XmlNode node = xmlDocument.DocumentElement;
            XmlNode mapping = node.SelectSingleNode("ByExtension/Mapping[@Key='" + extension + "']");
            if (mapping == null)
            {
                mapping = xmlDocument.CreateElement("Mapping");
                mapping.Attributes.Append(xmlDocument.CreateAttribute("Key")).Value = extension;
                mapping.Attributes.Append(xmlDocument.CreateAttribute("Value")).Value = "DocMMMap_16x16.png";
                mapping.Attributes.Append(xmlDocument.CreateAttribute("OpenControl")).Value = string.Empty;
                
                bool added = false;
                XmlNode currentNode = node.SelectSingleNode("ByExtension");
                
                foreach (XmlNode childNode in currentNode.ChildNodes)
                {
                    if (childNode.Attributes["Key"].Value.CompareTo(extension) > 0)
                    {
                        currentNode.InsertBefore(mapping, childNode);
                        added = true;
                        break;
                    }
                }
                
                if (!added)
                {
                    currentNode.AppendChild(mapping);
                }
            }
            return xmlDocument;
        }

        protected XmlDocument RemoveEntry(XmlDocument xmlDocument, string extension)
        {
            XmlNode node = xmlDocument.DocumentElement;
            XmlNode mapping = node.SelectSingleNode("ByExtension/Mapping[@Key='" + extension + "']");
            if (mapping != null)
            {
                XmlNode currentNode = node.SelectSingleNode("ByExtension");
                currentNode.RemoveChild(mapping);
            }
            return xmlDocument;
        }

    }
}
