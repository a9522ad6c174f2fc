// Stand-in for SharePoint 2010's object model (not the real product): farm, services, web applications and persisted objects, all in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>An object kept in the farm's (in-memory) configuration store. Update() stores it, Delete() removes it.</summary>
    public partial class SPPersistedObject
    {
        private readonly Hashtable properties = new Hashtable();

        protected SPPersistedObject() { Id = Guid.NewGuid(); }
        protected SPPersistedObject(string name, SPPersistedObject parent) : this(name, parent, Guid.NewGuid()) { }
        protected SPPersistedObject(string name, SPPersistedObject parent, Guid id)
        {
            Name = name;
            Parent = parent;
            Id = id == Guid.Empty ? Guid.NewGuid() : id;
        }

        public virtual string Name { get; set; }
        public virtual string DisplayName { get { return Name; } }
        public Guid Id { get; set; }
        public SPPersistedObject Parent { get; internal set; }
        public Hashtable Properties { get { return properties; } }
        public SPFarm Farm { get { return SPFarm.Local; } }

        /// <summary>Stores the object in the farm's configuration (the stand-in keeps the instance itself).</summary>
        public virtual void Update() { SPFarm.Local.Register(this); }

        public virtual void Delete() { SPFarm.Local.Unregister(this); }

        public T GetChild<T>(string name) where T : SPPersistedObject
        {
            return SPFarm.Local.Objects.OfType<T>().FirstOrDefault(o => o.Parent == this && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public T GetChild<T>() where T : SPPersistedObject
        {
            return SPFarm.Local.Objects.OfType<T>().FirstOrDefault(o => o.Parent == this);
        }

        public override string ToString() { return GetType().Name + " Name=" + Name; }
    }

    /// <summary>The farm. SPFarm.Local is the farm loaded by LoadSeed (an empty farm until then).</summary>
    public sealed partial class SPFarm : SPPersistedObject
    {
        private static SPFarm local;
        private readonly Dictionary<Guid, SPPersistedObject> objects = new Dictionary<Guid, SPPersistedObject>();
        internal readonly List<PrincipalData> Principals = new List<PrincipalData>();
        internal readonly List<string> FarmAdministrators = new List<string>();
        private readonly SPServiceCollection services = new SPServiceCollection();
        private int nextPrincipalId = 1;
        internal SPWebService content, admin;

        internal SPFarm() : base("SharePoint_Config", null)
        {
            content = new SPWebService("", this);
            admin = new SPWebService("WSS_Administration", this);
            objects[Id] = this;
            Register(content);
            Register(admin);
        }

        /// <summary>
        /// Always gives a farm, building an empty one on first use, unlike SharePoint, which gives
        /// null on a server not joined to a farm.
        /// </summary>
        public static SPFarm Local { get { return local ?? (local = new SPFarm()); } }

        internal static void SetLocal(SPFarm farm) { local = farm; }

        /// <summary>Stand-in: login of the user a request without credentials runs as.</summary>
        public string DefaultUser { get; set; }

        /// <summary>Stand-in: the seed document the farm was built from ({port} replaced), for the host to read its own elements.</summary>
        public XDocument SeedDocument { get; internal set; }

        public SPServiceCollection Services { get { return services; } }

        internal IEnumerable<SPPersistedObject> Objects { get { return objects.Values.ToList(); } }

        internal void Register(SPPersistedObject o)
        {
            objects[o.Id] = o;
            var s = o as SPService;
            if (s != null && !services.Contains(s)) services.Add(s);
        }

        internal void Unregister(SPPersistedObject o)
        {
            foreach (var child in objects.Values.Where(c => c.Parent == o).ToList()) Unregister(child);
            objects.Remove(o.Id);
            var s = o as SPService;
            if (s != null) services.Remove(s);
        }

        public SPPersistedObject GetObject(Guid id)
        {
            SPPersistedObject o;
            return objects.TryGetValue(id, out o) ? o : null;
        }

        public SPPersistedObject GetObject(string name, Guid parentId, Type type)
        {
            return objects.Values.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)
                && (o.Parent == null ? parentId == Guid.Empty : o.Parent.Id == parentId)
                && (type == null || type.IsInstanceOfType(o)));
        }

        /// <summary>True when the user of the current context (or the process/elevated account) is a farm administrator.</summary>
        public bool CurrentUserIsAdministrator() { return CurrentUserIsAdministrator(false); }

        /// <summary>
        /// allowContentApplicationAccess is ignored here, unlike SharePoint, where a call from a
        /// content web application gives false unless that argument is true.
        /// </summary>
        public bool CurrentUserIsAdministrator(bool allowContentApplicationAccess)
        {
            string login = SPSite.AmbientLogin();
            if (login == null) return true;
            return FarmAdministrators.Any(a => Matches(a, login));
        }

        internal IEnumerable<SPWebApplication> AllWebApplications
        {
            get { return objects.Values.OfType<SPWebApplication>().OrderBy(a => a.Order).ToList(); }
        }

        // ---- principals (users and groups known to the farm) ----
        internal PrincipalData FindPrincipal(string loginOrName)
        {
            string l = Model.NormLogin(loginOrName);
            if (string.IsNullOrEmpty(l)) return null;
            return Principals.FirstOrDefault(p => string.Equals(p.Login, l, StringComparison.OrdinalIgnoreCase))
                ?? Principals.FirstOrDefault(p => !p.IsUser && string.Equals(p.Name, l, StringComparison.OrdinalIgnoreCase));
        }

        internal PrincipalData FindById(int id) { return Principals.FirstOrDefault(p => p.Id == id); }

        internal PrincipalData AddPrincipal(string login, string name, string email, SPPrincipalType type)
        {
            var p = FindPrincipal(login);
            if (p != null) return p;
            p = new PrincipalData
            {
                Id = nextPrincipalId++,
                Login = Model.NormLogin(login),
                Name = string.IsNullOrEmpty(name) ? ShortName(login) : name,
                Email = email ?? "",
                Type = type
            };
            Principals.Add(p);
            if (p.IsUser || p.Type == SPPrincipalType.SecurityGroup)
                foreach (var app in AllWebApplications) foreach (var s in app.SiteData) SPWeb.AddUserInfoItem(s, p);
            return p;
        }

        internal static string ShortName(string login)
        {
            login = Model.NormLogin(login) ?? "";
            int i = login.LastIndexOf('\\');
            return i >= 0 ? login.Substring(i + 1) : login;
        }

        /// <summary>True when login is the principal, or a member (directly or through groups) of the group named principal.</summary>
        internal bool Matches(string principal, string login)
        {
            return Matches(principal, Model.NormLogin(login), 0);
        }

        private bool Matches(string principal, string login, int depth)
        {
            if (string.IsNullOrEmpty(login) || depth > 10) return false;
            string p = Model.NormLogin(principal);
            if (string.Equals(p, login, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(p, "Everyone", StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, "NT AUTHORITY\\authenticated users", StringComparison.OrdinalIgnoreCase)) return true;
            var g = FindPrincipal(p);
            if (g == null || g.IsUser) return false;
            return g.Members.Any(m => Matches(m, login, depth + 1));
        }
    }

    public enum SPUrlZone { Default = 0, Intranet = 1, Internet = 2, Custom = 3, Extranet = 4 }

    public partial class SPServiceCollection : IEnumerable<SPService>
    {
        private readonly List<SPService> items = new List<SPService>();
        internal void Add(SPService s) { items.Add(s); }
        internal void Remove(SPService s) { items.Remove(s); }
        internal bool Contains(SPService s) { return items.Contains(s); }
        public int Count { get { return items.Count; } }
        public T GetValue<T>() where T : SPService { return items.OfType<T>().FirstOrDefault(); }
        public T GetValue<T>(string name) where T : SPService { return items.OfType<T>().FirstOrDefault(s => s.Name == name); }
        public IEnumerator<SPService> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPService : SPPersistedObject
    {
        protected SPService() { }
        protected SPService(string name, SPFarm farm) : base(name, farm) { }
    }

    public partial class SPServer : SPPersistedObject
    {
        public SPServer() { }
        public SPServer(string name, SPFarm farm) : base(name, farm) { }
    }

    public sealed partial class SPWebService : SPService
    {
        public SPWebService(SPFarm farm) : base("", farm) { }
        internal SPWebService(string name, SPFarm farm) : base(name, farm) { }

        /// <summary>The service of the content web applications.</summary>
        public static SPWebService ContentService { get { return SPFarm.Local.content; } }

        /// <summary>The service of the Central Administration web application.</summary>
        public static SPWebService AdministrationService { get { return SPFarm.Local.admin; } }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(SPFarm.Local.AllWebApplications.Where(a => a.WebService == this)); }
        }
    }

    public partial class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        private readonly List<SPWebApplication> items;
        internal SPWebApplicationCollection(IEnumerable<SPWebApplication> apps) { items = apps.ToList(); }
        public int Count { get { return items.Count; } }
        public SPWebApplication this[Guid id] { get { return items.FirstOrDefault(a => a.Id == id); } }
        public SPWebApplication this[string name] { get { return items.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public IEnumerator<SPWebApplication> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A web application: its url, site collections and settings (Properties are kept by Update()).</summary>
    public partial class SPWebApplication : SPPersistedObject
    {
        internal readonly List<SiteData> SiteData = new List<SiteData>();
        internal int Order;

        public SPWebApplication() { }
        internal SPWebApplication(string name, SPWebService service, string url) : base(name, service)
        {
            Url = url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>Stand-in: the web application's public url (the real one keeps it in AlternateUrls).</summary>
        public string Url { get; internal set; }

        /// <summary>The public url of a zone (the stand-in has one url for every zone).</summary>
        public Uri GetResponseUri(SPUrlZone zone) { return new Uri(Url); }
        public Uri GetResponseUri(SPUrlZone zone, string path) { return new Uri(new Uri(Url), path ?? ""); }

        /// <summary>Stand-in: the physical folder of the web application (IIS virtual directory); the host sets it.</summary>
        public string IisPath { get; set; }

        public SPWebService WebService { get { return Parent as SPWebService; } }
        public virtual bool IsAdministrationWebApplication { get { return false; } }
        public SPSiteCollection Sites { get { return new SPSiteCollection(this); } }

        /// <summary>The web application serving an absolute url, or null.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            var site = Model.FindSite(SPFarm.Local, requestUri.AbsoluteUri);
            if (site != null) return site.WebApp;
            string auth = Model.Authority(requestUri.AbsoluteUri);
            return SPFarm.Local.AllWebApplications.Where(a => Model.Authority(a.Url) == auth && Model.Under(Model.Path(requestUri.AbsoluteUri), Model.Path(a.Url)))
                .OrderByDescending(a => a.Url.Length).FirstOrDefault();
        }

        /// <summary>Server-relative path of the web application's root ("/" for a normal one).</summary>
        internal string BasePath { get { return Model.Path(Url); } }
        internal string Authority { get { return Model.Authority(Url); } }
    }

    /// <summary>The Central Administration web application.</summary>
    public sealed partial class SPAdministrationWebApplication : SPWebApplication
    {
        internal SPAdministrationWebApplication(string name, SPWebService service, string url) : base(name, service, url) { }

        public static SPAdministrationWebApplication Local
        {
            get { return SPFarm.Local.AllWebApplications.OfType<SPAdministrationWebApplication>().FirstOrDefault(); }
        }

        public override bool IsAdministrationWebApplication { get { return true; } }
    }

    public partial class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication app;
        internal SPSiteCollection(SPWebApplication app) { this.app = app; }
        public int Count { get { return app.SiteData.Count; } }
        public SPSite this[int index] { get { return new SPSite(app.SiteData[index], SPSite.AmbientLogin()); } }
        public SPSite this[string url]
        {
            get
            {
                string path = Model.Path(url);
                var s = app.SiteData.FirstOrDefault(d => string.Equals(d.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
                if (s == null) throw new ArgumentException("No site collection at " + url);
                return new SPSite(s, SPSite.AmbientLogin());
            }
        }
        public IEnumerator<SPSite> GetEnumerator() { return app.SiteData.Select(s => new SPSite(s, SPSite.AmbientLogin())).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
