// Stand-in for SharePoint 2010's object model (not the real product): lists, document libraries, their forms and the list collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public partial class SPList : SPSecurableObject
    {
        internal readonly ListData data;
        internal readonly SPWeb web;

        internal SPList(ListData data, SPWeb web) { this.data = data; this.web = web; }

        internal static SPList Wrap(ListData d, SPWeb w) { return d.IsLibrary ? new SPDocumentLibrary(d, w) : new SPList(d, w); }

        internal override SiteData SecuritySite { get { return data.Web.Site; } }
        internal override string SecurityLogin { get { return web.site.login; } }
        internal override List<RoleData> SecurityRoles { get { return data.EffectiveRoles; } }
        internal override bool UniqueRoles { get { return data.Roles != null; } }

        public Guid ID { get { return data.Id; } }
        public string Title { get { return data.Title; } set { data.Title = value; } }
        public string Description { get { return data.Description; } set { data.Description = value; } }
        public SPListTemplateType BaseTemplate { get { return data.Template; } }
        public SPBaseType BaseType { get { return data.BaseType; } }
        public bool Hidden { get { return data.Hidden; } set { data.Hidden = value; } }
        public bool OnQuickLaunch { get { return data.OnQuickLaunch; } set { data.OnQuickLaunch = value; } }
        public bool ForceCheckout { get { return data.ForceCheckout; } set { data.ForceCheckout = value; } }
        public bool EnableVersioning { get { return data.EnableVersioning; } set { data.EnableVersioning = value; } }
        public SPWeb ParentWeb { get { return web; } }
        public string ParentWebUrl { get { return data.Web.ServerRelativeUrl; } }
        public SPFolder RootFolder { get { return new SPFolder(web, data, null, data.Url, true); } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(this); } }
        public SPFormCollection Forms { get { return new SPFormCollection(this); } }
        public int ItemCount { get { return data.Items.Count; } }

        /// <summary>Server-relative url of the default view.</summary>
        public string DefaultViewUrl { get { return Model.Combine(data.Web.ServerRelativeUrl, data.Url + (data.IsLibrary ? "/Forms" : "") + "/AllItems.aspx"); } }
        public string DefaultDisplayFormUrl { get { return Model.Combine(data.Web.ServerRelativeUrl, Forms[PAGETYPE.PAGE_DISPLAYFORM].Url); } }

        /// <summary>All items of the list (recursive, without folders).</summary>
        public SPListItemCollection Items { get { return GetItems(new SPQuery { ViewAttributes = "Scope=\"Recursive\"" }); } }

        public SPFolderCollection Folders
        {
            get { return new SPFolderCollection(web, data, data.Items.Where(i => i.IsFolder).ToList()); }
        }

        /// <summary>Evaluates the query's CAML; items the site's user may not view are trimmed (none for the system
        /// account, as under RunWithElevatedPrivileges), a user without ViewListItems on the list is refused.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            if (!DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                throw new UnauthorizedAccessException("Access denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            query = query ?? new SPQuery();
            string folderUrl = query.Folder != null ? query.Folder.Url : data.Url;
            return new SPListItemCollection(this, Caml.Run(data, query, folderUrl)
                .Where(i => Model.Has(Model.Mask(data.Web.Site, web.site.login, i.EffectiveRoles), SPBasePermissions.ViewListItems)).ToList(), folderUrl);
        }

        public SPListItem GetItemById(int id)
        {
            var item = data.Items.FirstOrDefault(i => i.Id == id);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return new SPListItem(this, item);
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            var item = data.Items.FirstOrDefault(i => i.UniqueId == uniqueId);
            if (item == null) throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return new SPListItem(this, item);
        }

        public SPListItem AddItem() { return Items.Add(); }

        /// <summary>
        /// Empty in this stub. The setters above already write straight into the in-memory list
        /// data, so nothing is left pending. In SharePoint, Update is what saves the changed list
        /// properties to the content database.
        /// </summary>
        public void Update() { }

        public void Delete()
        {
            CheckPermissions(SPBasePermissions.ManageLists);
            data.Web.Lists.Remove(data);
        }

        public override string ToString() { return data.Title; }
    }

    public partial class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(ListData data, SPWeb web) : base(data, web) { }
    }

    public partial class SPForm
    {
        internal SPForm(PAGETYPE type, string url, string serverRelativeUrl) { Type = type; Url = url; ServerRelativeUrl = serverRelativeUrl; }
        public PAGETYPE Type { get; private set; }
        /// <summary>Web-relative, e.g. "Lists/Tasks/DispForm.aspx".</summary>
        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
    }

    public partial class SPFormCollection : IEnumerable<SPForm>
    {
        private readonly SPList list;
        internal SPFormCollection(SPList list) { this.list = list; }

        public SPForm this[PAGETYPE type]
        {
            get
            {
                string page;
                switch (type)
                {
                    case PAGETYPE.PAGE_DISPLAYFORM: case PAGETYPE.PAGE_DISPLAYFORMDIALOG: page = "DispForm.aspx"; break;
                    case PAGETYPE.PAGE_EDITFORM: case PAGETYPE.PAGE_EDITFORMDIALOG: page = "EditForm.aspx"; break;
                    case PAGETYPE.PAGE_NEWFORM: case PAGETYPE.PAGE_NEWFORMDIALOG: page = list.data.IsLibrary ? "Upload.aspx" : "NewForm.aspx"; break;
                    default: page = "AllItems.aspx"; break;
                }
                string url = list.data.Url + (list.data.IsLibrary || page == "AllItems.aspx" ? "/Forms/" : "/") + page;
                if (!list.data.IsLibrary && page == "AllItems.aspx") url = list.data.Url + "/AllItems.aspx";
                return new SPForm(type, url, Model.Combine(list.data.Web.ServerRelativeUrl, url));
            }
        }

        /// <summary>
        /// Fixed at 3 in this stub, matching the three forms the enumerator below yields. In
        /// SharePoint, the count reflects the forms the list actually has.
        /// </summary>
        public int Count { get { return 3; } }

        public IEnumerator<SPForm> GetEnumerator()
        {
            return new List<SPForm> { this[PAGETYPE.PAGE_DISPLAYFORM], this[PAGETYPE.PAGE_EDITFORM], this[PAGETYPE.PAGE_NEWFORM] }.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;
        private readonly Func<IEnumerable<ListData>> source;
        internal SPListCollection(SPWeb web, Func<IEnumerable<ListData>> source) { this.web = web; this.source = source; }

        /// <summary>When true, enumeration and Count keep only the lists the current user may view (ViewListItems).</summary>
        public bool ListsForCurrentUser { get; set; }
        public SPWeb Web { get { return web; } }

        private List<ListData> Items
        {
            get
            {
                var all = source().ToList();
                if (!ListsForCurrentUser) return all;
                return all.Where(l => Model.Has(Model.Mask(l.Web.Site, web.site.login, l.EffectiveRoles), SPBasePermissions.ViewListItems)).ToList();
            }
        }

        public int Count { get { return Items.Count; } }
        public SPList this[int index] { get { return SPList.Wrap(Items[index], web); } }

        public SPList this[Guid uniqueID]
        {
            get
            {
                var l = source().FirstOrDefault(x => x.Id == uniqueID);
                if (l == null) throw new SPException("List does not exist.\n\nThe page you selected contains a list that does not exist. It may have been deleted by another user.");
                return SPList.Wrap(l, web);
            }
        }

        public SPList this[string strListName]
        {
            get
            {
                var l = TryGetList(strListName);
                if (l == null) throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'.");
                return l;
            }
        }

        public SPList TryGetList(string listTitle)
        {
            var l = source().FirstOrDefault(x => string.Equals(x.Title, listTitle, StringComparison.OrdinalIgnoreCase));
            return l == null ? null : SPList.Wrap(l, web);
        }

        /// <summary>
        /// This stub ignores fetchMetadata and simply calls the Guid indexer, so a list that is not
        /// found throws SPException.
        /// </summary>
        public SPList GetList(Guid uniqueID, bool fetchMetadata) { return this[uniqueID]; }

        /// <summary>Creates a list from a template (url: the title for libraries, "Lists/&lt;title&gt;" otherwise) and returns its id.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            if (string.IsNullOrEmpty(title)) throw new ArgumentNullException("title");
            if (!web.DoesUserHavePermissions(SPBasePermissions.ManageLists))
                throw new UnauthorizedAccessException("Access denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            if (web.data.Lists.Any(x => string.Equals(x.Title, title, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.");
            string name = new string(title.Where(c => !"\\/:*?\"<>|#{}%~&".Contains(c)).ToArray()).Trim();
            string url = Model.BaseTypeOf(templateType) == SPBaseType.DocumentLibrary ? name : "Lists/" + name;
            return SPListCollection.Create(web.data, title, url, templateType, description).Id;
        }

        internal static ListData Create(WebData web, string title, string url, SPListTemplateType template, string description)
        {
            var l = new ListData
            {
                Web = web, Title = title, Url = url.Trim('/'), Template = template, Description = description ?? "",
                OnQuickLaunch = template != SPListTemplateType.UserInformation
            };
            l.Fields.AddRange(FieldTemplates.For(template));
            web.Lists.Add(l);
            return l;
        }

        public IEnumerator<SPList> GetEnumerator() { return Items.Select(l => SPList.Wrap(l, web)).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
