// Stand-in for SharePoint 2010's object model (not the real product): SPContext, built per request from System.Web.HttpContext.Current.
using System;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>The site, web, list and user of the current HTTP request.
    /// The web is the deepest web whose url prefixes the request url (cut at "/_layouts" or "/_vti_bin");
    /// the user is the Basic-auth login of the request, else HttpContext.User, else the seed's default user.</summary>
    public sealed partial class SPContext
    {
        private const string ItemsKey = "Microsoft.SharePoint.SPContext";
        private SPListItem listItem;
        private bool listItemDone;
        private readonly int itemId;

        private SPContext(SPSite site, SPWeb web, SPList list, int itemId, string itemPath)
        {
            Site = site; Web = web; List = list; this.itemId = itemId; ItemPath = itemPath;
        }

        private string ItemPath { get; set; }

        /// <summary>The context of HttpContext.Current, or null outside a request (or for a url no web serves).</summary>
        public static SPContext Current
        {
            get
            {
                var http = HttpContext.Current;
                return http == null ? null : GetContext(http);
            }
        }

        public static SPContext GetContext(HttpContext context)
        {
            var cached = context.Items[ItemsKey];
            if (cached is SPContext) return (SPContext)cached;
            if (cached != null) return null;
            var ctx = Create(context);
            context.Items[ItemsKey] = (object)ctx ?? DBNull.Value;
            return ctx;
        }

        /// <summary>The login a request runs as: Basic auth, else HttpContext.User, else the farm's default user.</summary>
        public static string GetRequestLogin(HttpContext context)
        {
            try
            {
                string auth = context.Request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the user name before the colon is used and the password part is never
                    // read. SharePoint instead takes the user from the identity that IIS has
                    // already authenticated.
                    string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                    int colon = decoded.IndexOf(':');
                    string login = colon >= 0 ? decoded.Substring(0, colon) : decoded;
                    if (login.Length > 0) return login;
                }
            }
            catch (FormatException) { }
            catch (HttpException) { }
            var user = context.User;
            if (user != null && user.Identity != null && user.Identity.IsAuthenticated && !string.IsNullOrEmpty(user.Identity.Name))
                return user.Identity.Name;
            // With no Basic header and no authenticated HttpContext.User, the request runs as the
            // farm's default user, or as an empty login when that is null. SharePoint itself has
            // no such fallback.
            return SPFarm.Local.DefaultUser ?? "";
        }

        private static SPContext Create(HttpContext http)
        {
            Uri url;
            try { url = http.Request.Url; } catch (HttpException) { return null; }
            if (url == null) return null;
            string path = Model.Path(url.AbsoluteUri);
            foreach (var marker in new[] { "/_layouts", "/_vti_bin" })
            {
                int i = (path + "/").IndexOf(marker + "/", StringComparison.OrdinalIgnoreCase);
                if (i >= 0) { path = i == 0 ? "/" : path.Substring(0, i); break; }
            }
            string absolute = url.GetLeftPart(UriPartial.Authority) + path;
            var siteData = Model.FindSite(SPFarm.Local, absolute);
            if (siteData == null) return null;

            string login = GetRequestLogin(http);
            var farm = SPFarm.Local;
            if (login.Length > 0 && farm.FindPrincipal(login) == null && !string.Equals(Model.NormLogin(login), Model.SystemLogin, StringComparison.OrdinalIgnoreCase))
                farm.AddPrincipal(login, null, null, SPPrincipalType.User);
            if (string.Equals(Model.NormLogin(login), Model.SystemLogin, StringComparison.OrdinalIgnoreCase)) login = null;

            var site = new SPSite(siteData, login);
            var webData = Model.DeepestWeb(siteData, path) ?? siteData.RootWeb;
            var web = new SPWeb(webData, site);

            SPList list = null;
            var listData = Model.ListAt(webData, path);
            Guid listId;
            string listParam = http.Request.QueryString["List"];
            if (listData == null && !string.IsNullOrEmpty(listParam) && Guid.TryParse(listParam, out listId))
                listData = webData.Lists.FirstOrDefault(l => l.Id == listId);
            if (listData != null) list = SPList.Wrap(listData, web);
            int id;
            int.TryParse(http.Request.QueryString["ID"], out id);
            return new SPContext(site, web, list, id, path);
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPList List { get; private set; }
        public Guid ListId { get { return List == null ? Guid.Empty : List.ID; } }
        public int ItemId { get { return ListItem == null ? 0 : ListItem.ID; } }

        /// <summary>The document at the request url, or the item given by ?ID= in a list.</summary>
        public SPListItem ListItem
        {
            get
            {
                if (listItemDone) return listItem;
                listItemDone = true;
                if (List == null) return null;
                var rel = Model.WebRelative(Web.data, ItemPath);
                var d = List.data.Items.FirstOrDefault(i => string.Equals(i.Url, rel, StringComparison.OrdinalIgnoreCase))
                        ?? (itemId > 0 ? List.data.Items.FirstOrDefault(i => i.Id == itemId) : null);
                if (d != null) listItem = new SPListItem(List, d);
                return listItem;
            }
        }

        public SPListItem Item { get { return ListItem; } }
    }
}
