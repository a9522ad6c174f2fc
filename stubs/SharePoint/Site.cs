// Stand-in for SharePoint 2010's object model (not the real product): site collections (SPSite) and webs (SPWeb) over the in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A site collection opened by one user (the user of the context, the system account when elevated, or the given token).</summary>
    public partial class SPSite : IDisposable
    {
        internal readonly SiteData data;
        internal readonly string login;   // null = system account, "" = anonymous
        private readonly string openedPath;
        private SPWeb rootWeb;

        public SPSite(string requestUrl) : this(requestUrl, AmbientLogin()) { }

        public SPSite(string requestUrl, SPUserToken userToken)
            : this(requestUrl, userToken == null ? throw new ArgumentNullException("userToken") : userToken.Login) { }

        public SPSite(Guid id) : this(id, AmbientLogin()) { }

        public SPSite(Guid id, SPUserToken userToken)
            : this(id, userToken == null ? throw new ArgumentNullException("userToken") : userToken.Login) { }

        private SPSite(Guid id, string login)
        {
            data = SPFarm.Local.AllWebApplications.SelectMany(a => a.SiteData).FirstOrDefault(s => s.Id == id);
            if (data == null) throw new FileNotFoundException("The site with the id " + id + " could not be found.");
            this.login = login;
            openedPath = data.ServerRelativeUrl;
            CatchAccessDeniedException = true;
        }

        private SPSite(string requestUrl, string login)
        {
            if (requestUrl == null) throw new ArgumentNullException("requestUrl");
            string url = requestUrl.Trim();
            if (!Model.IsAbsolute(url))
            {
                var ctx = SPContext.Current;
                if (ctx == null || !url.StartsWith("/"))
                    throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found. Verify that you have typed the URL correctly.");
                url = ctx.Site.data.WebApp.Authority + url;
            }
            data = Model.FindSite(SPFarm.Local, url);
            if (data == null)
                throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found. Verify that you have typed the URL correctly. If the URL should be serving existing content, the system administrator may need to add a new request URL mapping to the intended application.");
            this.login = login;
            openedPath = Model.Path(url);
            CatchAccessDeniedException = true;
        }

        internal SPSite(SiteData data, string login)
        {
            this.data = data;
            this.login = login;
            openedPath = data.ServerRelativeUrl;
            CatchAccessDeniedException = true;
        }

        /// <summary>The login new SPSite objects run as: system account when elevated or outside a request, else the request's user.</summary>
        internal static string AmbientLogin()
        {
            if (SPSecurity.IsElevated) return null;
            var ctx = SPContext.Current;
            return ctx == null ? null : ctx.Site.login;
        }

        public Guid ID { get { return data.Id; } }
        public string Url { get { return data.WebApp.Authority + (data.ServerRelativeUrl == "/" ? "" : data.ServerRelativeUrl); } }
        public string ServerRelativeUrl { get { return data.ServerRelativeUrl; } }
        public SPWebApplication WebApplication { get { return data.WebApp; } }
        public bool CatchAccessDeniedException { get; set; }
        public SPWeb RootWeb { get { return rootWeb ?? (rootWeb = new SPWeb(data.RootWeb, this)); } }
        public SPWebCollection AllWebs { get { return new SPWebCollection(this, data.AllWebs); } }
        public SPUserToken UserToken { get { return new SPUserToken(login); } }
        public SPUser SystemAccount { get { return new SPUser(SPUser.SystemData, data); } }
        public SPUser Owner
        {
            get { var p = SPFarm.Local.FindPrincipal(data.Owner); return p == null ? null : new SPUser(p, data); }
        }
        public SPSite Site { get { return this; } }

        /// <summary>The deepest web containing the url this object was opened with.</summary>
        public SPWeb OpenWeb()
        {
            return Open(Model.DeepestWeb(data, openedPath) ?? data.RootWeb);
        }

        public SPWeb OpenWeb(string strUrl) { return OpenWeb(strUrl, false); }

        public SPWeb OpenWeb(string strUrl, bool requireExactUrl)
        {
            string path = strUrl == null ? data.ServerRelativeUrl
                : (strUrl.StartsWith("/") || Model.IsAbsolute(strUrl)) ? Model.Path(strUrl) : Model.Path(Model.Combine(data.ServerRelativeUrl, strUrl));
            var exact = data.AllWebs.FirstOrDefault(w => string.Equals(w.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
            if (exact == null && !requireExactUrl) exact = Model.DeepestWeb(data, path);
            if (exact == null) throw new FileNotFoundException("There is no Web named \"" + strUrl + "\".");
            return Open(exact);
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            var w = data.AllWebs.FirstOrDefault(x => x.Id == gWebId);
            if (w == null) throw new FileNotFoundException("There is no Web with the id " + gWebId + ".");
            return Open(w);
        }

        private SPWeb Open(WebData w)
        {
            var web = new SPWeb(w, this);
            if (!web.DoesUserHavePermissions(SPBasePermissions.Open))
                throw new UnauthorizedAccessException("Access denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            return web;
        }

        /// <summary>
        /// Dispose and Close do nothing in this stub, unlike SharePoint, where they release the
        /// object's unmanaged resources; leaving out a using block has no effect here.
        /// </summary>
        public void Dispose() { }
        public void Close() { }
    }

    /// <summary>A web (site) seen by the user of its SPSite.</summary>
    public partial class SPWeb : SPSecurableObject, IDisposable
    {
        internal readonly WebData data;
        internal readonly SPSite site;

        internal SPWeb(WebData data, SPSite site) { this.data = data; this.site = site; }

        internal override SiteData SecuritySite { get { return data.Site; } }
        internal override string SecurityLogin { get { return site.login; } }
        internal override List<RoleData> SecurityRoles { get { return data.EffectiveRoles; } }
        internal override bool UniqueRoles { get { return data.Roles != null; } }

        internal SPWeb For(WebData w) { return w == data ? this : new SPWeb(w, site); }

        public Guid ID { get { return data.Id; } }
        /// <summary>
        /// This is always true in the stub, while SharePoint reports false for a web that does not
        /// exist or has been deleted.
        /// </summary>
        public bool Exists { get { return true; } }
        /// <summary>
        /// The Title and Description setters write straight into the shared WebData, so every other
        /// SPWeb over the same web sees the change at once even though Update does nothing. In
        /// SharePoint the change is saved only by Update.
        /// </summary>
        public string Title { get { return data.Title; } set { data.Title = value; } }
        public string Description { get { return data.Description; } set { data.Description = value; } }
        public string Url { get { return data.Site.WebApp.Authority + (data.ServerRelativeUrl == "/" ? "" : data.ServerRelativeUrl); } }
        public string ServerRelativeUrl { get { return data.ServerRelativeUrl; } }
        public uint Language { get { return data.Language; } }
        /// <summary>
        /// Locale follows Language here, whereas SharePoint takes the locale from the web's
        /// regional settings, which can differ from the language.
        /// </summary>
        public CultureInfo Locale { get { return new CultureInfo((int)data.Language); } }
        public CultureInfo UICulture { get { return new CultureInfo((int)data.Language); } }
        public bool IsMultilingual { get { return false; } }
        public IEnumerable<CultureInfo> SupportedUICultures { get { return new[] { new CultureInfo((int)data.Language) }; } }
        public bool IsRootWeb { get { return data.Parent == null; } }
        public SPWeb ParentWeb { get { return data.Parent == null ? null : new SPWeb(data.Parent, site); } }
        public Guid ParentWebId { get { return data.Parent == null ? Guid.Empty : data.Parent.Id; } }
        public SPSite Site { get { return site; } }
        public bool AllowUnsafeUpdates { get; set; }
        public SPPropertyBag Properties { get { return data.Properties; } }
        public Hashtable AllProperties
        {
            // Each get returns a fresh copy of Properties, so entries added to or changed in it
            // never reach the web even after Update. In SharePoint, AllProperties changes are
            // saved by Update.
            get { var h = new Hashtable(); foreach (DictionaryEntry e in data.Properties) h[e.Key] = e.Value; return h; }
        }
        public SPWebCollection Webs { get { return new SPWebCollection(site, data.Webs); } }
        public SPListCollection Lists { get { return new SPListCollection(this, () => data.Lists); } }
        public SPFolder RootFolder { get { return GetFolder(data.ServerRelativeUrl); } }

        public SPWebCollection GetSubwebsForCurrentUser()
        {
            return new SPWebCollection(site, data.Webs.Where(w => Model.Has(Model.Mask(data.Site, site.login, w.EffectiveRoles), SPBasePermissions.Open)));
        }

        public void Update() { }
        public void Dispose() { }
        public void Close() { }
        /// <summary>Checks the request's form digest; the stand-in's FormDigest renders none, so every request passes.</summary>
        public bool ValidateFormDigest() { return true; }

        // ---- users ----
        public SPUser CurrentUser
        {
            get
            {
                if (site.login == null) return new SPUser(SPUser.SystemData, data.Site);
                if (site.login.Length == 0) return null;
                var farm = SPFarm.Local;
                var p = farm.FindPrincipal(site.login) ?? farm.AddPrincipal(site.login, null, null, SPPrincipalType.User);
                return new SPUser(p, data.Site);
            }
        }

        public SPUserCollection AllUsers { get { return new SPUserCollection(data.Site, () => SPFarm.Local.Principals.Where(p => p.Type != SPPrincipalType.SharePointGroup)); } }
        /// <summary>
        /// SiteUsers is the same as AllUsers in this stub: every non-group principal of the whole
        /// farm, whether or not it was ever added to this site collection, unlike SharePoint, where
        /// the two collections differ.
        /// </summary>
        public SPUserCollection SiteUsers { get { return AllUsers; } }
        public SPUserCollection Users
        {
            get
            {
                var roles = data.EffectiveRoles;
                return new SPUserCollection(data.Site, () => SPFarm.Local.Principals.Where(p => p.Type != SPPrincipalType.SharePointGroup
                    && roles.Any(r => string.Equals(Model.NormLogin(r.Principal), p.Login, StringComparison.OrdinalIgnoreCase))));
            }
        }
        public SPGroupCollection SiteGroups { get { return new SPGroupCollection(data.Site); } }
        public SPList SiteUserInfoList { get { return SPList.Wrap(data.Site.UserInfoList, For(data.Site.RootWeb)); } }

        /// <summary>Finds a user of the farm by login, e-mail or unique short name (SharePoint asks the directory).</summary>
        public SPUser EnsureUser(string logonName)
        {
            // The stub only looks the user up among the farm's principals and does not add the
            // user to the site's user information list, while SharePoint's EnsureUser adds a user
            // who is not yet in the site collection.
            if (string.IsNullOrEmpty(logonName)) throw new ArgumentNullException("logonName");
            var p = ResolveUser(logonName);
            if (p == null) throw new SPException("The user with the specified logonName cannot be found in Active Directory.");
            return new SPUser(p, data.Site);
        }

        internal static PrincipalData ResolveUser(string input)
        {
            var farm = SPFarm.Local;
            string s = Model.NormLogin(input);
            if (string.Equals(s, Model.SystemLogin, StringComparison.OrdinalIgnoreCase)) return SPUser.SystemData;
            var p = farm.FindPrincipal(s);
            if (p != null && p.Type != SPPrincipalType.SharePointGroup) return p;
            var byMail = farm.Principals.Where(x => x.Type != SPPrincipalType.SharePointGroup && string.Equals(x.Email, s, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byMail.Count == 1) return byMail[0];
            var byShort = farm.Principals.Where(x => x.Type != SPPrincipalType.SharePointGroup
                && (string.Equals(SPFarm.ShortName(x.Login), s, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase))).ToList();
            return byShort.Count == 1 ? byShort[0] : null;
        }

        internal static void AddUserInfoItem(SiteData s, PrincipalData p)
        {
            var list = s.UserInfoList;
            if (list == null || list.Items.Any(i => i.Id == p.Id)) return;
            var item = new ItemData { Id = p.Id, List = list, FolderUrl = list.Url };
            item.Values["Title"] = p.Name;
            item.Values["Name"] = p.Login;
            item.Values["EMail"] = p.Email;
            item.Values["Created"] = item.Values["Modified"] = DateTime.Now;
            item.Values["Author"] = item.Values["Editor"] = Model.SystemAccountId + ";#System Account";
            list.Items.Add(item);
            if (list.NextId <= p.Id) list.NextId = p.Id + 1;
        }

        public bool DoesUserHavePermissions(string login, SPBasePermissions permissionMask)
        {
            return Model.Has(Model.Mask(data.Site, Model.NormLogin(login), data.EffectiveRoles), permissionMask);
        }

        // ---- urls to objects ----
        private void Locate(string url, out WebData web, out string serverRelative)
        {
            serverRelative = Model.ToServerRelative(data, url);
            web = Model.DeepestWeb(data.Site, serverRelative) ?? data;
        }

        public SPFile GetFile(string strUrl)
        {
            WebData w; string sr;
            Locate(strUrl, out w, out sr);
            var list = Model.ListAt(w, sr);
            string rel = Model.WebRelative(w, sr);
            var item = list == null ? null : list.Items.FirstOrDefault(i => i.IsFile && string.Equals(i.Url, rel, StringComparison.OrdinalIgnoreCase));
            return new SPFile(For(w), list, item, rel);
        }

        public SPFolder GetFolder(string strUrl)
        {
            WebData w; string sr;
            Locate(strUrl, out w, out sr);
            return SPFolder.At(For(w), sr);
        }

        public SPListItem GetListItem(string strUrl)
        {
            WebData w; string sr;
            Locate(strUrl, out w, out sr);
            var list = Model.ListAt(w, sr);
            if (list == null) throw new FileNotFoundException("The list item " + strUrl + " could not be found.");
            string rel = Model.WebRelative(w, sr);
            var item = list.Items.FirstOrDefault(i => string.Equals(i.Url, rel, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                // a form url such as Lists/Tasks/DispForm.aspx?ID=3
                int q = strUrl.IndexOf("?", StringComparison.Ordinal);
                if (q >= 0)
                {
                    var qs = System.Web.HttpUtility.ParseQueryString(strUrl.Substring(q + 1));
                    int id;
                    if (int.TryParse(qs["ID"], out id)) item = list.Items.FirstOrDefault(i => i.Id == id);
                }
            }
            if (item == null) throw new FileNotFoundException("The list item " + strUrl + " could not be found.");
            return new SPListItem(SPList.Wrap(list, For(w)), item);
        }

        public SPList GetList(string strUrl)
        {
            WebData w; string sr;
            Locate(strUrl, out w, out sr);
            var list = Model.ListAt(w, sr);
            if (list == null) throw new FileNotFoundException("The list " + strUrl + " does not exist.");
            return SPList.Wrap(list, For(w));
        }

        public SPListCollection GetListsOfType(SPBaseType baseType)
        {
            return new SPListCollection(this, () => data.Lists.Where(l => l.BaseType == baseType));
        }

        /// <summary>Cross-list query: the stand-in returns an empty table with the usual columns.</summary>
        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            var t = new DataTable();
            foreach (var c in new[] { "WebId", "ListId", "ID", "Title", "EncodedAbsUrl", "FileRef" }) t.Columns.Add(c);
            return t;
        }

        public override string ToString() { return Url; }
    }

    public partial class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly SPSite site;
        private readonly List<WebData> items;
        internal SPWebCollection(SPSite site, IEnumerable<WebData> webs) { this.site = site; items = webs.ToList(); }
        public int Count { get { return items.Count; } }
        public SPWeb this[int index] { get { return new SPWeb(items[index], site); } }
        public SPWeb this[Guid id]
        {
            get
            {
                var w = items.FirstOrDefault(x => x.Id == id);
                if (w == null) throw new FileNotFoundException("There is no Web with the id " + id + ".");
                return new SPWeb(w, site);
            }
        }
        public SPWeb this[string url]
        {
            get
            {
                var w = items.FirstOrDefault(x => x.ServerRelativeUrl.EndsWith("/" + url.Trim('/'), StringComparison.OrdinalIgnoreCase)
                                               || string.Equals(x.ServerRelativeUrl, Model.Path(url), StringComparison.OrdinalIgnoreCase));
                if (w == null) throw new FileNotFoundException("There is no Web named \"" + url + "\".");
                return new SPWeb(w, site);
            }
        }
        public IEnumerator<SPWeb> GetEnumerator() { return items.Select(w => new SPWeb(w, site)).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPPropertyBag : StringDictionary
    {
        /// <summary>
        /// Update does nothing in this stub, so values written to the bag stay in memory only,
        /// unlike SharePoint, where Update saves the bag.
        /// </summary>
        public void Update() { }
    }
}
