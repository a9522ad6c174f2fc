// Stand-in for SharePoint 2010's object model (not the real product): web.config modifications of a web application,
// applied to the web.config file in its IisPath folder by SPWebService.ApplyWebConfigModifications().
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    public sealed partial class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode = 0, EnsureAttribute = 1, EnsureSection = 2 }

        public SPWebConfigModification() { }
        public SPWebConfigModification(string name, string path) { Name = name; Path = path; }

        public string Owner { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }
    }

    public partial class SPWebApplication
    {
        private readonly Collection<SPWebConfigModification> webConfigModifications = new Collection<SPWebConfigModification>();

        /// <summary>The modifications this web application's web.config gets; kept by Update(), written by the web
        /// service's ApplyWebConfigModifications().</summary>
        public Collection<SPWebConfigModification> WebConfigModifications { get { return webConfigModifications; } }
    }

    public sealed partial class SPWebService
    {
        /// <summary>web.config files as they were before any modification was applied, by path.</summary>
        private static readonly Dictionary<string, string> unmodified = new Dictionary<string, string>();

        /// <summary>Stand-in hook: called with the path of each web.config after it was written, so that the host
        /// (playing IIS) can take the new configuration in.</summary>
        public static Action<string> WebConfigApplied;

        /// <summary>Writes each web application's web.config anew: the file as it was before any modification, with
        /// the current modifications of every web application sharing that folder applied in sequence order (so the
        /// ones removed from the collections are gone).</summary>
        public void ApplyWebConfigModifications()
        {
            foreach (string folder in WebApplications.Select(a => a.IisPath).Where(p => p != null).Distinct())
            {
                string file = System.IO.Path.Combine(folder, "web.config");
                if (!unmodified.ContainsKey(file)) unmodified[file] = File.ReadAllText(file);
                var config = new XmlDocument();
                config.LoadXml(unmodified[file]);
                foreach (SPWebConfigModification modification in SPFarm.Local.AllWebApplications.Where(a => a.IisPath == folder)
                    .SelectMany(a => a.WebConfigModifications).OrderBy(m => m.Sequence))
                    Apply(config, modification);
                config.Save(file);
                if (WebConfigApplied != null) WebConfigApplied(file);
            }
        }

        private static void Apply(XmlDocument config, SPWebConfigModification modification)
        {
            var parent = (XmlElement)config.SelectSingleNode(modification.Path);
            if (parent == null) throw new SPException("The web.config has no node at " + modification.Path + " for the modification " + modification.Name);
            switch (modification.Type)
            {
                case SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute:
                    parent.SetAttribute(modification.Name, modification.Value);
                    break;
                case SPWebConfigModification.SPWebConfigModificationType.EnsureSection:
                    if (parent.SelectSingleNode(modification.Name) == null) parent.AppendChild(config.CreateElement(modification.Name));
                    break;
                default:
                    if (parent.SelectSingleNode(modification.Name) != null) break;
                    var value = new XmlDocument();
                    value.LoadXml(modification.Value);
                    parent.AppendChild(config.ImportNode(value.DocumentElement, true));
                    break;
            }
        }
    }
}
