// Stand-in for SharePoint 2010's object model (not the real product): builds the in-memory farm from a seed XML file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    public sealed partial class SPFarm
    {
        /// <summary>Builds a new farm from the seed file and makes it SPFarm.Local ({port} in the file becomes 80).</summary>
        public static SPFarm LoadSeed(string path) { return LoadSeed(path, 80); }

        /// <summary>Builds a new farm from the seed file, "{port}" replaced by <paramref name="port"/>, and makes it SPFarm.Local.</summary>
        public static SPFarm LoadSeed(string path, int port)
        {
            string full = Path.GetFullPath(path);
            return LoadSeedXml(File.ReadAllText(full), Path.GetDirectoryName(full), port);
        }

        /// <summary>The same from seed text; File Path="..." attributes are relative to <paramref name="baseDirectory"/>.</summary>
        public static SPFarm LoadSeedXml(string xml, string baseDirectory, int port)
        {
            var doc = XDocument.Parse(xml.Replace("{port}", port.ToString(CultureInfo.InvariantCulture)));
            // SharePoint has no loader like this, because its farm comes from the server's
            // configuration. Here the farm, its web applications, sites, webs, lists and items
            // exist only in memory, are built from the seed text and become SPFarm.Local before
            // Build runs.
            var farm = new SPFarm { SeedDocument = doc };
            SetLocal(farm);
            Seeding.Build(farm, doc.Root, baseDirectory ?? ".");
            return farm;
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>Seed format (unknown elements and attributes are ignored; the host reads those itself):
    /// Farm[DefaultUser, FarmAdmins="a;b"] > User[Login, Name, Email], Group[Name, Login?, Type=SharePointGroup|SecurityGroup] > Member[Login],
    /// WebApplication[Name, Url, Admin] > Site[Url, Owner, Admins="a;b"] > Web[Url, Title, Language, Description] >
    /// Role[Principal, Name], List[Title, Url, Template, ForceCheckout, EnableVersioning, Hidden, OnQuickLaunch] >
    /// Role, Field[Name, Title, Type, Choices="a;b", Hidden, ReadOnly, Percentage, Id], Folder[Name] (nesting), File[Url|Name, Path | inline text, Title, Author, CheckedOutBy],
    /// Item[Title, any field's internal name as attribute] > Value[Field] text, Role; Web (subweb; Url absolute "/x/y" or relative to the parent).</summary>
    internal static class Seeding
    {
        private static bool Bool(XElement e, string name, bool def = false)
        {
            var a = (string)e.Attribute(name);
            return a == null ? def : (a == "1" || a.Equals("true", StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<string> SplitList(string s)
        {
            return (s ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        public static void Build(SPFarm farm, XElement root, string baseDir)
        {
            farm.DefaultUser = (string)root.Attribute("DefaultUser");
            farm.FarmAdministrators.AddRange(SplitList((string)root.Attribute("FarmAdmins")));

            foreach (var u in root.Elements("User"))
                farm.AddPrincipal((string)u.Attribute("Login"), (string)u.Attribute("Name"), (string)u.Attribute("Email"), SPPrincipalType.User);
            foreach (var g in root.Elements("Group"))
            {
                SPPrincipalType type;
                if (!Enum.TryParse((string)g.Attribute("Type") ?? "SharePointGroup", true, out type)) type = SPPrincipalType.SharePointGroup;
                string name = (string)g.Attribute("Name");
                var p = farm.AddPrincipal((string)g.Attribute("Login") ?? name, name, (string)g.Attribute("Email"), type);
                p.Members.AddRange(g.Elements("Member").Select(m => (string)m.Attribute("Login") ?? (string)m.Attribute("Name")).Where(m => m != null));
            }

            int order = 0;
            foreach (var a in root.Elements("WebApplication"))
            {
                bool admin = Bool(a, "Admin");
                string name = (string)a.Attribute("Name") ?? (admin ? "SharePoint Central Administration v4" : "SharePoint - 80");
                string url = (string)a.Attribute("Url");
                SPWebApplication app = admin
                    ? new SPAdministrationWebApplication(name, farm.admin, url)
                    : new SPWebApplication(name, farm.content, url);
                app.Order = order++;
                farm.Register(app);
                var sites = a.Elements("Site").ToList();
                if (admin && sites.Count == 0)
                    sites.Add(new XElement("Site", new XAttribute("Url", "/"), new XAttribute("Admins", string.Join(";", farm.FarmAdministrators)),
                        new XElement("Web", new XAttribute("Title", "Central Administration"),
                            farm.FarmAdministrators.Select(f => new XElement("Role", new XAttribute("Principal", f), new XAttribute("Name", "Full Control"))))));
                foreach (var s in sites) BuildSite(farm, app, s, baseDir);
            }
        }

        private static string UnderApp(SPWebApplication app, string url)
        {
            return Model.Path(Model.Combine(app.BasePath, url ?? "/"));
        }

        private static void BuildSite(SPFarm farm, SPWebApplication app, XElement s, string baseDir)
        {
            var site = new SiteData { WebApp = app, ServerRelativeUrl = UnderApp(app, (string)s.Attribute("Url")), Owner = (string)s.Attribute("Owner") };
            foreach (var a in SplitList((string)s.Attribute("Admins"))) site.Admins.Add(Model.NormLogin(a));
            if (site.Owner != null) site.Admins.Add(Model.NormLogin(site.Owner));
            app.SiteData.Add(site);
            var webEl = s.Element("Web") ?? new XElement("Web", new XAttribute("Title", "Team Site"));
            site.RootWeb = BuildWeb(site, null, webEl, site.ServerRelativeUrl, baseDir);
            site.UserInfoList = SPListCollection.Create(site.RootWeb, "User Information List", "_catalogs/users", SPListTemplateType.UserInformation, "");
            site.UserInfoList.Hidden = true;
            foreach (var p in farm.Principals.Where(p => p.Type != SPPrincipalType.SharePointGroup)) SPWeb.AddUserInfoItem(site, p);
            // items of the seed written with user fields may name users: resolved now that the user list exists
        }

        private static WebData BuildWeb(SiteData site, WebData parent, XElement e, string url, string baseDir)
        {
            var web = new WebData
            {
                Site = site, Parent = parent, ServerRelativeUrl = url,
                Title = (string)e.Attribute("Title") ?? "",
                Description = (string)e.Attribute("Description") ?? "",
                Language = (uint?)e.Attribute("Language") ?? 1033,
            };
            var roles = Roles(e);
            web.Roles = parent == null ? (roles ?? new List<RoleData>()) : roles;
            if (parent != null) parent.Webs.Add(web);
            foreach (var l in e.Elements("List")) BuildList(web, l, baseDir);
            foreach (var w in e.Elements("Web"))
            {
                string u = (string)w.Attribute("Url") ?? "";
                string sub = u.StartsWith("/") ? UnderApp(site.WebApp, u) : Model.Path(Model.Combine(url, u));
                BuildWeb(site, web, w, sub, baseDir);
            }
            return web;
        }

        private static List<RoleData> Roles(XElement e)
        {
            var r = e.Elements("Role").Select(x => new RoleData { Principal = (string)x.Attribute("Principal"), Role = (string)x.Attribute("Name") ?? "Read" }).ToList();
            return r.Count == 0 ? null : r;
        }

        private static void BuildList(WebData web, XElement e, string baseDir)
        {
            SPListTemplateType template;
            string t = (string)e.Attribute("Template") ?? "GenericList";
            int n;
            if (int.TryParse(t, out n)) template = (SPListTemplateType)n;
            else if (!Enum.TryParse(t, true, out template)) throw new InvalidDataException("Unknown list template " + t);
            string title = (string)e.Attribute("Title");
            string url = (string)e.Attribute("Url") ?? (Model.BaseTypeOf(template) == SPBaseType.DocumentLibrary ? title : "Lists/" + title);
            var list = SPListCollection.Create(web, title, url, template, (string)e.Attribute("Description"));
            list.ForceCheckout = Bool(e, "ForceCheckout");
            list.EnableVersioning = Bool(e, "EnableVersioning");
            list.Hidden = Bool(e, "Hidden");
            list.OnQuickLaunch = Bool(e, "OnQuickLaunch", true);
            list.Roles = Roles(e);
            foreach (var f in e.Elements("Field"))
            {
                SPFieldType type;
                if (!Enum.TryParse((string)f.Attribute("Type") ?? "Text", true, out type)) type = SPFieldType.Text;
                string name = (string)f.Attribute("Name");
                var fd = FieldTemplates.Make(f.Attribute("Id") != null ? new Guid((string)f.Attribute("Id")) : Guid.NewGuid(),
                    name, (string)f.Attribute("Title") ?? name, type, Bool(f, "Hidden"), Bool(f, "ReadOnly"), (string)f.Attribute("TypeAsString"));
                fd.ShowAsPercentage = Bool(f, "Percentage");
                if (f.Attribute("Choices") != null) fd.Choices = ((string)f.Attribute("Choices")).Split(';');
                list.Fields.RemoveAll(x => string.Equals(x.InternalName, name, StringComparison.OrdinalIgnoreCase));
                list.Fields.Add(fd);
            }
            BuildContent(list, list.Url, e, baseDir);
        }

        private static readonly HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Url", "Name", "Path", "CheckedOutBy", "CheckOutType" };

        private static void BuildContent(ListData list, string folderUrl, XElement e, string baseDir)
        {
            foreach (var c in e.Elements())
            {
                switch (c.Name.LocalName)
                {
                    case "Folder":
                    {
                        string name = ((string)c.Attribute("Name") ?? (string)c.Attribute("Url")).Trim('/');
                        string parent = folderUrl;
                        foreach (var part in name.Split('/').Take(name.Split('/').Length - 1))
                            parent = EnsureFolder(list, parent, part).Url;
                        var folder = EnsureFolder(list, parent, name.Split('/').Last());
                        SetValues(list, folder, c);
                        folder.Roles = Roles(c);
                        BuildContent(list, folder.Url, c, baseDir);
                        break;
                    }
                    case "File":
                    {
                        string rel = ((string)c.Attribute("Url") ?? (string)c.Attribute("Name")).Trim('/');
                        string parent = folderUrl;
                        var parts = rel.Split('/');
                        foreach (var part in parts.Take(parts.Length - 1)) parent = EnsureFolder(list, parent, part).Url;
                        byte[] bytes = c.Attribute("Path") != null
                            ? File.ReadAllBytes(Path.Combine(baseDir, ((string)c.Attribute("Path")).Replace('\\', '/')))
                            : Encoding.UTF8.GetBytes(c.Value);
                        var d = NewItem(list, parent, parts.Last(), false, (string)c.Attribute("Author"));
                        d.Content = bytes;
                        SetValues(list, d, c);
                        d.Roles = Roles(c);
                        if (c.Attribute("CheckedOutBy") != null)
                        {
                            d.CheckedOutBy = (string)c.Attribute("CheckedOutBy");
                            d.CheckOutType = SPFile.SPCheckOutType.Online;
                            d.CheckedOutDate = DateTime.Now;
                        }
                        break;
                    }
                    case "Item":
                    {
                        var d = NewItem(list, folderUrl, null, false, (string)c.Attribute("Author"));
                        SetValues(list, d, c);
                        d.Roles = Roles(c);
                        break;
                    }
                }
            }
        }

        private static ItemData EnsureFolder(ListData list, string parent, string name)
        {
            var f = list.Items.FirstOrDefault(i => i.IsFolder && string.Equals(i.FolderUrl, parent, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.Leaf, name, StringComparison.OrdinalIgnoreCase));
            return f ?? NewItem(list, parent, name, true, null);
        }

        private static void SetValues(ListData list, ItemData d, XElement e)
        {
            var values = e.Attributes().Where(a => !reserved.Contains(a.Name.LocalName)).Select(a => new KeyValuePair<string, string>(a.Name.LocalName, a.Value))
                .Concat(e.Elements("Value").Select(v => new KeyValuePair<string, string>((string)v.Attribute("Field"), v.Value)));
            foreach (var kv in values)
            {
                var f = list.Field(kv.Key);
                if (f == null || f.InternalName == "ID") continue;
                d.Values[f.InternalName] = Values.Convert(f, kv.Value, null);
            }
        }

        /// <summary>A new item, file or folder stored in the list with its id, dates, author/editor and field defaults.</summary>
        internal static ItemData NewItem(ListData list, string folderUrl, string leaf, bool isFolder, string login)
        {
            var d = new ItemData { Id = list.NextId++, List = list, FolderUrl = folderUrl, Leaf = leaf, IsFolder = isFolder };
            var now = DateTime.Now;
            d.Values["Created"] = now;
            d.Values["Modified"] = now;
            d.Values["Author"] = d.Values["Editor"] = Values.UserValue(login ?? (list.Web.Site.Owner));
            if (isFolder) d.Values["Title"] = leaf;
            else
                foreach (var f in list.Fields)
                    if (f.Default != null && !d.Values.ContainsKey(f.InternalName))
                        d.Values[f.InternalName] = "[today]".Equals(f.Default) ? (object)DateTime.Today : f.Default;
            list.Items.Add(d);
            return d;
        }
    }
}
