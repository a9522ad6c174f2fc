// Stand-in for IIS 7 (not the real product): takes a web.config that SharePoint's ApplyWebConfigModifications has
// rewritten into the running ASP.NET application. Mono's ASP.NET reads only system.web/httpHandlers|httpModules, so
// the system.webServer/handlers|modules entries are copied there (handlers before the catch-all "*" entry, which
// stays last). File watchers are off (the farm lives in this domain and must not be restarted), so Mono's cached
// configuration and pooled HttpApplication instances (which hold the modules) are dropped here by reflection.
using System;
using System.Collections;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace ConnectSP.Host
{
    internal static class WebConfig
    {
        private const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>Called once at start: SharePoint's web.config writes reach ASP.NET from then on.</summary>
        public static void Hook() { SPWebService.WebConfigApplied = Applied; }

        private static void Applied(string file)
        {
            var config = new XmlDocument();
            config.Load(file);
            XmlNode handlers = config.SelectSingleNode("configuration/system.web/httpHandlers");
            XmlNode catchAll = handlers.SelectSingleNode("add[@path='*']");
            foreach (XmlElement handler in config.SelectNodes("configuration/system.webServer/handlers/add"))
                handlers.InsertBefore(Entry(config, handler, "path", "verb", "type"), catchAll);
            XmlNode modules = config.SelectSingleNode("configuration/system.web/httpModules");
            foreach (XmlElement module in config.SelectNodes("configuration/system.webServer/modules/add"))
                modules.AppendChild(Entry(config, module, "name", "type"));
            config.Save(file);
            Reload();
        }

        private static XmlElement Entry(XmlDocument config, XmlElement from, params string[] attributes)
        {
            XmlElement entry = config.CreateElement("add");
            foreach (string attribute in attributes)
                entry.SetAttribute(attribute, from.HasAttribute(attribute) ? from.GetAttribute(attribute) : "*");
            return entry;
        }

        /// <summary>Makes ASP.NET read web.config again: its opened configurations, its section cache and its
        /// handler cache are cleared, and the pooled applications are dropped so new ones load the modules.</summary>
        private static void Reload()
        {
            Type manager = typeof(WebConfigurationManager);
            ((Hashtable)manager.GetField("configurations", Static).GetValue(null)).Clear();
            object sectionCache = manager.GetField("sectionCache", Static).GetValue(null);
            sectionCache.GetType().GetMethod("Clear").Invoke(sectionCache, null);
            typeof(HttpApplication).GetMethod("ClearHandlerCache", Static).Invoke(null, null);

            Type factoryType = typeof(HttpApplication).Assembly.GetType("System.Web.HttpApplicationFactory");
            object factory = factoryType.GetField("theFactory", Static).GetValue(null);
            if (factory == null) return;
            var available = (Stack)factoryType.GetField("available", Instance).GetValue(factory);
            lock (available)
            {
                factoryType.GetField("next_free", Instance).SetValue(factory, null);
                available.Clear();
            }
        }
    }
}
