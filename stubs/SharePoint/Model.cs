// Stand-in for SharePoint 2010's object model (not the real product): the in-memory farm state behind the public types.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A user, or a group (SharePoint group or domain security group), of the farm.</summary>
    internal sealed class PrincipalData
    {
        public int Id;
        public string Login;          // DOMAIN\user for users and security groups; the group name for SharePoint groups
        public string Name;
        public string Email;
        public SPPrincipalType Type = SPPrincipalType.User;
        public readonly List<string> Members = new List<string>();   // logins or group names
        public bool IsUser { get { return Type == SPPrincipalType.User; } }
    }

    internal sealed class RoleData
    {
        public string Principal;
        public string Role;
    }

    internal sealed class SiteData
    {
        public Guid Id = Guid.NewGuid();
        public SPWebApplication WebApp;
        public string ServerRelativeUrl;
        public WebData RootWeb;
        public string Owner;
        public readonly HashSet<string> Admins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public ListData UserInfoList;
        public IEnumerable<WebData> AllWebs { get { return RootWeb == null ? Enumerable.Empty<WebData>() : RootWeb.Descendants(); } }
    }

    internal sealed class WebData
    {
        public Guid Id = Guid.NewGuid();
        public SiteData Site;
        public WebData Parent;
        public string ServerRelativeUrl;
        public string Title = "";
        public string Description = "";
        public uint Language = 1033;
        public readonly List<WebData> Webs = new List<WebData>();
        public readonly List<ListData> Lists = new List<ListData>();
        public List<RoleData> Roles;   // null: inherits from the parent web
        public readonly SPPropertyBag Properties = new SPPropertyBag();
        public List<RoleData> EffectiveRoles { get { return Roles ?? (Parent != null ? Parent.EffectiveRoles : new List<RoleData>()); } }

        public IEnumerable<WebData> Descendants()
        {
            yield return this;
            foreach (var w in Webs) foreach (var d in w.Descendants()) yield return d;
        }
    }

    internal sealed class FieldData
    {
        public Guid Id;
        public string InternalName;
        public string Title;
        public SPFieldType Type;
        public string TypeAsString;
        public bool Hidden, ReadOnly, ShowAsPercentage, Required;
        public string[] Choices;
        public object Default;

        public FieldData Clone() { var f = (FieldData)MemberwiseClone(); return f; }
    }

    internal sealed class ListData
    {
        public Guid Id = Guid.NewGuid();
        public Guid RootFolderId = Guid.NewGuid();
        public WebData Web;
        public string Title, Description = "";
        public string Url;    // web-relative url of the root folder, e.g. "Lists/Tasks" or "Shared Documents"
        public SPListTemplateType Template;
        public bool Hidden, OnQuickLaunch, ForceCheckout, EnableVersioning;
        public readonly List<FieldData> Fields = new List<FieldData>();
        public readonly List<ItemData> Items = new List<ItemData>();
        public int NextId = 1;
        public List<RoleData> Roles;   // null: inherits from the web

        public SPBaseType BaseType { get { return Model.BaseTypeOf(Template); } }
        public bool IsLibrary { get { return BaseType == SPBaseType.DocumentLibrary; } }
        public List<RoleData> EffectiveRoles { get { return Roles ?? Web.EffectiveRoles; } }
        public string ContentTypeName
        {
            get
            {
                switch (Template)
                {
                    case SPListTemplateType.Tasks: case SPListTemplateType.GanttTasks:
                    case SPListTemplateType.TasksWithTimelineAndHierarchy: case SPListTemplateType.AdminTasks: return "Task";
                    case SPListTemplateType.Events: return "Event";
                    case SPListTemplateType.Links: return "Link";
                    case SPListTemplateType.Announcements: return "Announcement";
                    case SPListTemplateType.IssueTracking: return "Issue";
                    case SPListTemplateType.UserInformation: return "Person";
                    default: return IsLibrary ? "Document" : "Item";
                }
            }
        }

        public FieldData Field(string name)
        {
            return Fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase))
                ?? Fields.FirstOrDefault(f => string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
        }

        public FieldData Field(Guid id) { return Fields.FirstOrDefault(f => f.Id == id); }
    }

    internal sealed class ItemData
    {
        public int Id;
        public Guid UniqueId = Guid.NewGuid();
        public ListData List;
        public string FolderUrl;    // web-relative url of the folder holding it
        public string Leaf;         // file or folder name; null for plain list items
        public bool IsFolder;
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public List<RoleData> Roles; // null: inherits from the list
        public int AttachmentCount;
        // file state
        public byte[] Content;
        public string CheckedOutBy;
        public SPFile.SPCheckOutType CheckOutType = SPFile.SPCheckOutType.None;
        public DateTime CheckedOutDate;
        public string LockId, LockedBy;
        public SPFile.SPLockType LockType = SPFile.SPLockType.None;
        public DateTime LockExpires;

        public bool IsFile { get { return Leaf != null && !IsFolder; } }
        public string Url { get { return FolderUrl + "/" + (Leaf ?? (Id + "_.000")); } }
        public List<RoleData> EffectiveRoles { get { return Roles ?? List.EffectiveRoles; } }
        public bool Locked { get { return LockId != null && LockExpires > DateTime.Now; } }
    }

    /// <summary>Helpers shared by the stand-in types: urls, permissions, users.</summary>
    internal static class Model
    {
        public const int SystemAccountId = 1073741823;
        public const string SystemLogin = "SHAREPOINT\\system";

        public static SPBaseType BaseTypeOf(SPListTemplateType t)
        {
            switch (t)
            {
                case SPListTemplateType.DocumentLibrary: case SPListTemplateType.PictureLibrary:
                case SPListTemplateType.WebPageLibrary: case SPListTemplateType.DataSources:
                case SPListTemplateType.XMLForm: case SPListTemplateType.MasterPageCatalog:
                case SPListTemplateType.WebPartCatalog: case SPListTemplateType.ListTemplateCatalog:
                case SPListTemplateType.WebTemplateCatalog:
                    return SPBaseType.DocumentLibrary;
                case SPListTemplateType.IssueTracking: return SPBaseType.Issue;
                case SPListTemplateType.DiscussionBoard: return SPBaseType.DiscussionBoard;
                case SPListTemplateType.Survey: return SPBaseType.Survey;
                default: return SPBaseType.GenericList;
            }
        }

        // ---- urls ----
        public static string Authority(string absoluteUrl)
        {
            var u = new Uri(absoluteUrl);
            string host = u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? "127.0.0.1" : u.Host;
            return (u.Scheme + "://" + host + (u.IsDefaultPort ? "" : ":" + u.Port)).ToLowerInvariant();
        }

        /// <summary>Server-relative path ("/a/b", no trailing slash but "/"), without query, unescaped.</summary>
        public static string Path(string url)
        {
            if (url == null) return "/";
            int q = url.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) url = url.Substring(0, q);
            if (IsAbsolute(url)) url = new Uri(url).AbsolutePath;
            url = Uri.UnescapeDataString(url).Replace('\\', '/');
            if (!url.StartsWith("/")) url = "/" + url;
            while (url.Contains("//")) url = url.Replace("//", "/");
            if (url.Length > 1) url = url.TrimEnd('/');
            return url.Length == 0 ? "/" : url;
        }

        public static bool IsAbsolute(string url)
        {
            return url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when path equals prefix or lies below it (segment boundary).</summary>
        public static bool Under(string path, string prefix)
        {
            if (prefix == "/" ) return true;
            return string.Equals(path, prefix, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
        }

        public static string Combine(string serverRelativeBase, string rel)
        {
            rel = (rel ?? "").Trim('/');
            if (rel.Length == 0) return serverRelativeBase;
            return (serverRelativeBase == "/" ? "" : serverRelativeBase) + "/" + rel;
        }

        /// <summary>Web-relative url ("Lists/Tasks/x") of a server-relative path inside the web.</summary>
        public static string WebRelative(WebData web, string serverRelative)
        {
            if (web.ServerRelativeUrl == "/") return serverRelative.TrimStart('/');
            return serverRelative.Length <= web.ServerRelativeUrl.Length ? "" : serverRelative.Substring(web.ServerRelativeUrl.Length + 1);
        }

        /// <summary>A url given to GetFile/GetFolder/...: absolute, server-relative, or relative to the web.</summary>
        public static string ToServerRelative(WebData web, string url)
        {
            if (url == null) throw new ArgumentNullException("url");
            if (IsAbsolute(url) || url.StartsWith("/")) return Path(url);
            return Path(Combine(web.ServerRelativeUrl, url));
        }

        /// <summary>The deepest web of the site collection whose url contains the server-relative path.</summary>
        public static WebData DeepestWeb(SiteData site, string path)
        {
            WebData best = null;
            foreach (var w in site.AllWebs)
                if (Under(path, w.ServerRelativeUrl) && (best == null || w.ServerRelativeUrl.Length > best.ServerRelativeUrl.Length)) best = w;
            return best;
        }

        /// <summary>The site collection of the farm holding an absolute url (longest prefix).</summary>
        public static SiteData FindSite(SPFarm farm, string absoluteUrl)
        {
            if (farm == null || !IsAbsolute(absoluteUrl)) return null;
            string auth = Authority(absoluteUrl), path = Path(absoluteUrl);
            SiteData best = null;
            foreach (var app in farm.AllWebApplications)
            {
                if (app.Url == null || Authority(app.Url) != auth) continue;
                foreach (var s in app.SiteData)
                    if (Under(path, s.ServerRelativeUrl) && (best == null || s.ServerRelativeUrl.Length > best.ServerRelativeUrl.Length)) best = s;
            }
            return best;
        }

        public static ListData ListAt(WebData web, string serverRelative)
        {
            ListData best = null;
            foreach (var l in web.Lists)
            {
                string root = Combine(web.ServerRelativeUrl, l.Url);
                if (Under(serverRelative, root) && (best == null || l.Url.Length > best.Url.Length)) best = l;
            }
            return best;
        }

        // ---- principals and permissions ----
        public static string NormLogin(string login)
        {
            if (login == null) return null;
            int bar = login.IndexOf('|');
            if (bar >= 0 && login.StartsWith("i:")) login = login.Substring(bar + 1);
            return login.Trim();
        }

        public static SPBasePermissions RoleMask(string role)
        {
            var r = SPRoleDefinition.Find(role);
            return r == null ? SPBasePermissions.EmptyMask : r.BasePermissions;
        }

        /// <summary>Effective permissions of a login (null = system account, "" = anonymous) on an object whose role assignments are given.</summary>
        public static SPBasePermissions Mask(SiteData site, string login, List<RoleData> roles)
        {
            if (login == null) return SPBasePermissions.FullMask;
            // An empty login, meaning anonymous, always gets no permissions here, unlike
            // SharePoint, where anonymous access turned on for a web or list grants anonymous
            // users the rights set for it.
            if (login.Length == 0) return SPBasePermissions.EmptyMask;
            if (site != null && site.Admins.Contains(NormLogin(login))) return SPBasePermissions.FullMask;
            var mask = SPBasePermissions.EmptyMask;
            foreach (var r in roles)
                if (SPFarm.Local.Matches(r.Principal, login)) mask |= RoleMask(r.Role);
            return mask;
        }

        public static IEnumerable<string> RoleNames(SiteData site, string login, List<RoleData> roles)
        {
            if (login == null || (login.Length > 0 && site != null && site.Admins.Contains(NormLogin(login))))
                return new[] { "Full Control" };
            if (string.IsNullOrEmpty(login)) return new string[0];
            return roles.Where(r => SPFarm.Local.Matches(r.Principal, login)).Select(r => r.Role).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static bool Has(SPBasePermissions mask, SPBasePermissions wanted) { return (mask & wanted) == wanted; }
    }
}
