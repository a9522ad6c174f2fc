// Stand-in for SharePoint 2010's object model (not the real product): feature definitions read from
// TEMPLATE/FEATURES/*/feature.xml, their activation on the farm, a web application, a site or a web,
// and the feature receivers SharePoint calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope { ScopeInvalid, Farm, WebApplication, Site, Web }

    public class SPFeatureDefinition
    {
        public Guid Id { get; private set; }
        public string DisplayName { get; private set; }
        public SPFeatureScope Scope { get; private set; }
        public string ReceiverAssembly { get; private set; }
        public string ReceiverClass { get; private set; }
        public string RootDirectory { get; private set; }
        public List<XElement> Elements { get; private set; }

        /// <summary>Reads one feature.xml (and the element manifests it names).</summary>
        public static SPFeatureDefinition Load(string featureXml)
        {
            XNamespace ns = "http://schemas.microsoft.com/sharepoint/";
            XElement root = XDocument.Load(featureXml).Root;
            string dir = Path.GetDirectoryName(featureXml);
            var definition = new SPFeatureDefinition
            {
                Id = new Guid((string)root.Attribute("Id")),
                DisplayName = Path.GetFileName(dir),
                Scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)root.Attribute("Scope"), true),
                ReceiverAssembly = (string)root.Attribute("ReceiverAssembly"),
                ReceiverClass = (string)root.Attribute("ReceiverClass"),
                RootDirectory = dir,
                Elements = new List<XElement>()
            };
            foreach (XElement manifest in root.Descendants(ns + "ElementManifest"))
                definition.Elements.AddRange(XDocument.Load(Path.Combine(dir, (string)manifest.Attribute("Location"))).Root.Elements());
            return definition;
        }

        internal SPFeatureReceiver CreateReceiver()
        {
            if (string.IsNullOrEmpty(ReceiverClass)) return null;
            Type type = Type.GetType(ReceiverClass + ", " + ReceiverAssembly, true);
            return (SPFeatureReceiver)Activator.CreateInstance(type);
        }
    }

    public sealed class SPFeature
    {
        internal SPFeature(SPFeatureDefinition definition, object parent)
        {
            Definition = definition;
            Parent = parent;
        }
        public SPFeatureDefinition Definition { get; private set; }
        public Guid DefinitionId { get { return Definition.Id; } }
        public object Parent { get; private set; }
    }

    public sealed class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature)
        {
            Definition = definition;
            Feature = feature;
        }
        public SPFeatureDefinition Definition { get; private set; }
        public SPFeature Feature { get; private set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters) { }
    }

    /// <summary>The features active on one parent (farm web service, web application, site or web).</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly object parent;
        private readonly Dictionary<Guid, SPFeature> features;

        // The active features live with the farm, by the id of their scope, since SPSite and SPWeb objects are opened anew.
        internal SPFeatureCollection(object parent, Guid scopeId)
        {
            this.parent = parent;
            if (!SPFarm.Local.ActiveFeatures.TryGetValue(scopeId, out features))
                SPFarm.Local.ActiveFeatures[scopeId] = features = new Dictionary<Guid, SPFeature>();
        }

        /// <summary>The active feature, or null when it is not active (as in SharePoint).</summary>
        public SPFeature this[Guid featureId]
        {
            get { SPFeature f; return features.TryGetValue(featureId, out f) ? f : null; }
        }

        public int Count { get { return features.Count; } }

        /// <summary>Activates the feature, calling its receiver's FeatureActivated with this parent.</summary>
        public SPFeature Add(Guid featureId) { return Add(featureId, false); }

        public SPFeature Add(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[featureId];
            if (features.ContainsKey(featureId) && !force) throw new SPException("Feature '" + featureId + "' is already activated at scope '" + parent + "'.");
            // The definition's Scope is not compared with this parent here, so a feature of any
            // scope activates on any collection, whereas SharePoint refuses to activate a feature
            // at a scope other than its own.
            var feature = new SPFeature(definition, parent);
            features[featureId] = feature;
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties(definition, feature));
            return feature;
        }

        /// <summary>Deactivates the feature, calling its receiver's FeatureDeactivating first.</summary>
        public void Remove(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null) throw new SPException("Feature '" + featureId + "' is not activated at this scope.");
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature.Definition, feature));
            features.Remove(featureId);
        }

        public IEnumerator<SPFeature> GetEnumerator() { return features.Values.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPSite
    {
        public SPFeatureCollection Features { get { return new SPFeatureCollection(this, ID); } }
    }

    public partial class SPWeb
    {
        public SPFeatureCollection Features { get { return new SPFeatureCollection(this, ID); } }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPFarm
    {
        private Dictionary<Guid, SPFeatureDefinition> featureDefinitions;
        internal readonly Dictionary<Guid, Dictionary<Guid, SPFeature>> ActiveFeatures = new Dictionary<Guid, Dictionary<Guid, SPFeature>>();

        /// <summary>The installed feature definitions, by id.</summary>
        public Dictionary<Guid, SPFeatureDefinition> FeatureDefinitions
        {
            get { return featureDefinitions ?? (featureDefinitions = new Dictionary<Guid, SPFeatureDefinition>()); }
        }

        /// <summary>Installs every feature under <paramref name="featuresFolder"/> (stsadm -o installfeature),
        /// calling each receiver's FeatureInstalled.</summary>
        public void InstallFeatures(string featuresFolder)
        {
            foreach (string xml in Directory.GetFiles(featuresFolder, "feature.xml", SearchOption.AllDirectories))
            {
                SPFeatureDefinition definition = SPFeatureDefinition.Load(xml);
                FeatureDefinitions[definition.Id] = definition;
                SPFeatureReceiver receiver = definition.CreateReceiver();
                if (receiver != null) receiver.FeatureInstalled(new SPFeatureReceiverProperties(definition, null));
            }
        }
    }

    public partial class SPWebService
    {
        public SPFeatureCollection Features { get { return new SPFeatureCollection(this, Id); } }
    }

    public partial class SPWebApplication
    {
        public SPFeatureCollection Features { get { return new SPFeatureCollection(this, Id); } }
    }
}
