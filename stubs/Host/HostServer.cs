// Stand-in for SharePoint and IIS (not the real products): the server side of the host. It lives in the ASP.NET
// application domain, where the in-memory farm lives too, and is driven from Program (or a test) through remoting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Hosting;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace ConnectSP.Host
{
    public class HostServer : MarshalByRefObject
    {
        /// <summary>One request or timer run at a time touches the in-memory farm.</summary>
        internal static readonly object FarmLock = new object();

        private HttpListener listener;
        private Timer timer;
        private string webDir;

        public string Url { get; private set; }
        public string RootDir { get; private set; }
        public string LogFile { get; private set; }

        /// <summary>Lays out the SharePoint root and the web application folder under <paramref name="workDir"/>,
        /// starts ASP.NET there and the farm inside it, and serves http://127.0.0.1:port/.</summary>
        public static HostServer Create(int port, string workDir)
        {
            // The farm lives in memory in the ASP.NET domain: no file watcher may restart that domain.
            Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string rootDir = Path.Combine(workDir, "root"), webDir = Path.Combine(workDir, "web");
            // The work folder is emptied and the farm rebuilt from farm.xml on each start, so
            // nothing done in a run outlives it, unlike SharePoint, whose farm is kept in its
            // configuration and content databases.
            if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
            CopyTree(Path.Combine(baseDir, "root"), rootDir);
            Directory.CreateDirectory(Path.Combine(webDir, "bin"));
            foreach (string file in Directory.GetFiles(baseDir).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".pdb")))
                File.Copy(file, Path.Combine(webDir, "bin", Path.GetFileName(file)));
            WriteWebConfig(rootDir, webDir);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(workDir, "eventlog")); // the Windows event log, as files the host's domain reads back
            var server = (HostServer)ApplicationHost.CreateApplicationHost(typeof(HostServer), "/", webDir);
            server.Start(port, rootDir, webDir, Path.Combine(baseDir, "farm.xml"), Path.Combine(workDir, "host.log"));
            return server;
        }

        public override object InitializeLifetimeService() { return null; }

        private void Start(int port, string rootDir, string webDir, string seedFile, string logFile)
        {
            Url = "http://127.0.0.1:" + port + "/";
            RootDir = rootDir;
            LogFile = logFile;
            this.webDir = webDir;
            SPDiagnosticsServiceBase.LogFile = logFile;
            SPUtility.SetupRoot = rootDir;
            SPUtility.OutboxFolder = Path.Combine(Path.GetDirectoryName(logFile), "outbox");
            WebConfig.Hook();
            FarmPages.Register();
            lock (FarmLock)
            {
                SPFarm.LoadSeed(seedFile, port);
                // Central Administration shares this web folder and port with the content web
                // applications, where SharePoint gives it its own IIS site.
                Link(Path.Combine(rootDir, "TEMPLATE", "ADMIN"), Path.Combine(webDir, "_admin"));
                foreach (SPWebApplication application in SPWebService.ContentService.WebApplications.Concat(new[] { SPAdministrationWebApplication.Local }))
                {
                    application.IisPath = webDir;
                    foreach (SPSite site in application.Sites)
                        foreach (SPWeb web in site.AllWebs)
                            LinkHive(web.ServerRelativeUrl);
                }
                SPFarm.Local.InstallFeatures(Path.Combine(rootDir, "TEMPLATE", "FEATURES"));
                foreach (XElement feature in SPFarm.Local.SeedDocument.Descendants("Feature"))
                    Log(Command("activate", (string)feature.Attribute("Name"), (string)feature.Attribute("Url")));
            }
            listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            // The services' receive loops hold pool threads: the pool may grow at once (Mono: up to 10 new threads a second)
            // rather than by two a second, so the first request waits seconds, not a minute.
            ThreadPool.SetMinThreads(100, 100);
            lock (FarmLock) ServiceHosting.Open(rootDir);
            new Thread(Listen) { IsBackground = true }.Start();
            // Due timer jobs run inside this process every ten seconds, the first after ten,
            // rather than in SharePoint's separate timer service.
            timer = new Timer(_ => Command("jobs", null, null), null, 10000, 10000);
        }

        /// <summary>An administrator's command: activate or deactivate a feature (by folder name, at the farm or at
        /// the URL given), run the due timer jobs, or run one job now.</summary>
        public string Command(string verb, string argument, string url)
        {
            lock (FarmLock)
            {
                switch (verb)
                {
                    case "activate":
                    case "deactivate":
                        SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions.Values.First(d => d.DisplayName.Equals(argument, StringComparison.OrdinalIgnoreCase));
                        SPFeatureCollection features = FeaturesAt(definition.Scope, url);
                        if (verb == "activate") features.Add(definition.Id, true); else features.Remove(definition.Id);
                        // Unlike stsadm, activating or deactivating a feature here also runs the
                        // due timer jobs at once.
                        return verb + "d " + definition.DisplayName + "; " + Command("jobs", null, null);
                    case "jobs":
                        return "jobs run: " + string.Join(", ", SPTimer.RunDueJobs());
                    case "job":
                        return "jobs run: " + string.Join(", ", SPTimer.RunJob(argument));
                    default:
                        return "commands: activate <feature> [url], deactivate <feature> [url], jobs, job <name>, quit";
                }
            }
        }

        public void Stop()
        {
            timer.Dispose();
            ServiceHosting.Close();
            listener.Close();
        }

        /// <summary>Test hook: runs code inside the host's domain, where the farm is.</summary>
        public string Run(Func<string> code)
        {
            lock (FarmLock) return code();
        }

        private static SPFeatureCollection FeaturesAt(SPFeatureScope scope, string url)
        {
            switch (scope)
            {
                case SPFeatureScope.Farm: return SPWebService.ContentService.Features;
                case SPFeatureScope.WebApplication: return SPWebApplication.Lookup(new Uri(url ?? SPWebService.ContentService.WebApplications.First().GetResponseUri(SPUrlZone.Default).ToString())).Features;
                case SPFeatureScope.Site: return new SPSite(url).Features;
                default: return new SPSite(url).OpenWeb().Features;
            }
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var request = new WorkerRequest(context, webDir);
                        // Requests are handled one at a time under the farm lock, where IIS serves
                        // them concurrently.
                        lock (FarmLock) request.Process();
                    }
                    catch (Exception e)
                    {
                        Log("request failed: " + e);
                        try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
                    }
                });
            }
        }

        private static void Log(string line) { SPDiagnosticsServiceBase.Log(line); }

        private void LinkHive(string webServerRelativeUrl)
        {
            string webPath = Path.Combine(webDir, webServerRelativeUrl.Trim('/'));
            Directory.CreateDirectory(webPath);
            // Each web's folder gets its own symbolic links to the root's LAYOUTS and ISAPI
            // folders, where IIS maps _layouts and _vti_bin as virtual directories of the site.
            Link(Path.Combine(RootDir, "TEMPLATE", "LAYOUTS"), Path.Combine(webPath, "_layouts"));
            Link(Path.Combine(RootDir, "ISAPI"), Path.Combine(webPath, "_vti_bin"));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string link);

        private static void Link(string target, string link)
        {
            Directory.CreateDirectory(target);
            if (!Directory.Exists(link)) symlink(target, link);
        }

        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            if (!Directory.Exists(from)) return;
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to), true);
        }

        /// <summary>The web application's web.config, with the supplemental files of the root's CONFIG folder merged
        /// in (webconfig.*.xml: &lt;actions&gt;&lt;add path="xpath"&gt;children&lt;/add&gt;&lt;/actions&gt;), as SharePoint does.</summary>
        private static void WriteWebConfig(string rootDir, string webDir)
        {
            var config = new XmlDocument();
            // Authentication is None here, where SharePoint's web.config uses Windows
            // authentication.
            config.LoadXml(@"<configuration>
  <appSettings />
  <system.web>
    <compilation debug='true' />
    <customErrors mode='Off' />
    <authentication mode='None' />
    <globalization requestEncoding='utf-8' responseEncoding='utf-8' />
    <httpHandlers>
      <clear />
      <add path='WebResource.axd' verb='GET' type='System.Web.Handlers.AssemblyResourceLoader' />
      <add path='ScriptResource.axd' verb='GET,HEAD' type='System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35' />
      <add path='*/AllItems.aspx' verb='*' type='ConnectSP.Host.ListViewPage, ConnectSP.Host' />
      <add path='*.aspx' verb='*' type='System.Web.UI.PageHandlerFactory' />
      <add path='*.ashx' verb='*' type='System.Web.UI.SimpleHandlerFactory' />
      <add path='*' verb='*' type='ConnectSP.Host.DocumentHandler, ConnectSP.Host' />
    </httpHandlers>
    <httpModules><add name='SPRequestModule' type='ConnectSP.Host.RequestCulture, ConnectSP.Host' /></httpModules>
  </system.web>
  <system.webServer><handlers /><modules /></system.webServer>
  <system.serviceModel><serviceHostingEnvironment aspNetCompatibilityEnabled='true' /></system.serviceModel>
</configuration>");
            string configDir = Path.Combine(rootDir, "CONFIG");
            if (Directory.Exists(configDir))
                foreach (string file in Directory.GetFiles(configDir, "webconfig.*.xml"))
                {
                    var actions = new XmlDocument();
                    actions.Load(file);
                    // Only add actions are merged; SharePoint's supplemental files take other
                    // actions too, such as remove.
                    foreach (XmlElement add in actions.SelectNodes("/actions/add"))
                    {
                        XmlNode target = config.SelectSingleNode(add.GetAttribute("path"));
                        foreach (XmlNode child in add.ChildNodes)
                            if (child is XmlElement) target.AppendChild(config.ImportNode(child, true));
                    }
                }
            config.Save(Path.Combine(webDir, "web.config"));
        }
    }
}
