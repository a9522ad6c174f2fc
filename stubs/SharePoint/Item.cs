// Stand-in for SharePoint 2010's object model (not the real product): list items, their values (user fields as "id;#name") and collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public abstract partial class SPItem : SPSecurableObject
    {
    }

    /// <summary>A list item. Values written through the indexers are kept until Update().</summary>
    public partial class SPListItem : SPItem
    {
        internal readonly SPList list;
        internal readonly ItemData data;
        private bool isNew;
        private readonly Dictionary<string, object> pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Properties is a Hashtable held only by this object, and Save never writes it back. Each
        /// new SPListItem wrapper, such as those made by the collection indexer or enumerator,
        /// starts with an empty one. SharePoint keeps the item's property bag with the item and
        /// saves changes made to it on Update.
        /// </summary>
        private readonly Hashtable properties = new Hashtable();

        internal SPListItem(SPList list, ItemData data) { this.list = list; this.data = data; }

        internal SPListItem(SPList list, string folderUrl)
        {
            this.list = list;
            data = new ItemData { List = list.data, FolderUrl = folderUrl };
            isNew = true;
        }

        internal override SiteData SecuritySite { get { return list.data.Web.Site; } }
        internal override string SecurityLogin { get { return list.web.site.login; } }
        internal override List<RoleData> SecurityRoles { get { return data.EffectiveRoles; } }
        internal override bool UniqueRoles { get { return data.Roles != null; } }

        public int ID { get { return data.Id; } }
        public Guid UniqueId { get { return data.UniqueId; } }
        public string Title { get { return this["Title"] as string; } }
        public string Name
        {
            get { return data.Leaf ?? (this["Title"] as string ?? ""); }
        }
        /// <summary>Web-relative url, e.g. "Shared Documents/a.mmap" or "Lists/Tasks/3_.000".</summary>
        public string Url { get { return data.Url; } }
        public SPList ParentList { get { return list; } }
        public SPWeb Web { get { return list.web; } }
        public SPFieldCollection Fields { get { return list.Fields; } }
        public SPFile File { get { return data.IsFile ? new SPFile(list.web, list.data, data, data.Url) : null; } }
        public SPFolder Folder { get { return data.IsFolder ? new SPFolder(list.web, list.data, data, data.Url, true) : null; } }
        public SPFileSystemObjectType FileSystemObjectType { get { return data.IsFolder ? SPFileSystemObjectType.Folder : data.IsFile ? SPFileSystemObjectType.File : SPFileSystemObjectType.File; } }
        public SPContentType ContentType { get { return new SPContentType(data.IsFolder ? "Folder" : list.data.ContentTypeName); } }
        public SPAttachmentCollection Attachments { get { return new SPAttachmentCollection(data); } }
        public Hashtable Properties { get { return properties; } }

        /// <summary>Value by internal name or display name.</summary>
        public object this[string fieldName]
        {
            get
            {
                var f = list.data.Field(fieldName);
                string name = f != null ? f.InternalName : fieldName;
                if (f == null && !Values.IsComputed(name)) throw new ArgumentException("Value does not fall within the expected range.");
                object v;
                return pending.TryGetValue(name, out v) ? v : Values.Get(data, name);
            }
            set
            {
                var f = list.data.Field(fieldName);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                Set(f, value);
            }
        }

        public object this[Guid fieldId]
        {
            get
            {
                var f = list.data.Field(fieldId);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return this[f.InternalName];
            }
            set
            {
                var f = list.data.Field(fieldId);
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                Set(f, value);
            }
        }

        public object this[int index]
        {
            get { return this[list.data.Fields[index].InternalName]; }
            set { Set(list.data.Fields[index], value); }
        }

        private void Set(FieldData f, object value)
        {
            if (f.InternalName == "ID" || (Values.IsComputed(f.InternalName) && f.InternalName != "FileLeafRef"))
                throw new ArgumentException("Invalid data has been used to update the list item. The field you are trying to update may be read only.");
            pending[f.InternalName] = Values.Convert(f, value, list.web);
        }

        public void Update() { Save(true); }
        public void SystemUpdate() { Save(false); }
        /// <summary>
        /// The incrementListItemVersion argument is ignored in this stub, which behaves exactly
        /// like SystemUpdate(). In SharePoint the argument decides whether the update creates a new
        /// item version.
        /// </summary>
        public void SystemUpdate(bool incrementListItemVersion) { Save(false); }

        private void Save(bool stamp)
        {
            CheckPermissions(isNew ? SPBasePermissions.AddListItems : SPBasePermissions.EditListItems);
            string me = list.web.site.login;
            string meValue = Values.UserValue(me);
            if (isNew && list.data.IsLibrary)
                throw new SPException("To add an item to a document library, use SPFileCollection.Add()");
            if (data.IsFile && list.data.ForceCheckout && !SPFile.SameUser(data.CheckedOutBy, me))
                throw new SPFileCheckOutException("The file \"" + data.Url + "\" is not checked out.  You must first check out this document before making changes.");
            if (data.IsFile && data.CheckedOutBy != null && !SPFile.SameUser(data.CheckedOutBy, me))
                throw new SPFileCheckOutException("The file \"" + data.Url + "\" is checked out for editing by " + data.CheckedOutBy + ".");

            if (pending.ContainsKey("FileLeafRef"))
            {
                string leaf = pending["FileLeafRef"] as string;
                pending.Remove("FileLeafRef");
                if (data.Leaf != null && !string.IsNullOrEmpty(leaf)) Values.Rename(data, leaf);
            }
            foreach (var kv in pending) data.Values[kv.Key] = kv.Value;
            var now = DateTime.Now;
            if (isNew)
            {
                data.Id = list.data.NextId++;
                foreach (var f in list.data.Fields)
                    if (f.Default != null && !data.Values.ContainsKey(f.InternalName))
                        data.Values[f.InternalName] = "[today]".Equals(f.Default) ? (object)DateTime.Today : f.Default;
                if (!pending.ContainsKey("Created")) data.Values["Created"] = now;
                if (!pending.ContainsKey("Author")) data.Values["Author"] = meValue;
                list.data.Items.Add(data);
            }
            if (stamp || isNew)
            {
                if (!pending.ContainsKey("Modified")) data.Values["Modified"] = now;
                if (!pending.ContainsKey("Editor")) data.Values["Editor"] = meValue;
            }
            isNew = false;
            pending.Clear();
        }

        public void Delete()
        {
            if (isNew) return;
            CheckPermissions(SPBasePermissions.DeleteListItems);
            if (data.IsFile && data.CheckedOutBy != null && !SPFile.SameUser(data.CheckedOutBy, list.web.site.login))
                throw new SPFileCheckOutException("The file \"" + data.Url + "\" is checked out for editing by " + data.CheckedOutBy + ".");
            list.data.Items.Remove(data);
            if (data.IsFolder)
                list.data.Items.RemoveAll(i => Model.Under("/" + i.FolderUrl, "/" + data.Url));
        }

        /// <summary>
        /// Recycle deletes the item permanently here, through the same checks as Delete, and
        /// returns nothing. SharePoint moves the item to the Recycle Bin and returns the Guid of
        /// the recycle bin entry.
        /// </summary>
        public void Recycle() { Delete(); }

        public override string ToString() { return Name; }
    }

    public enum SPFileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    /// <summary>Item values: stored values plus the values SharePoint computes (ID, FileRef, FileLeafRef, ...).</summary>
    internal static class Values
    {
        private static readonly HashSet<string> computed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "ID", "FileLeafRef", "FileRef", "FileDirRef", "FSObjType", "File_x0020_Type", "EncodedAbsUrl", "UniqueId", "ContentType", "Attachments", "LinkFilename", "GUID" };

        public static bool IsComputed(string name) { return computed.Contains(name); }

        public static object Get(ItemData d, string name)
        {
            var web = d.List.Web;
            switch (name.ToLowerInvariant())
            {
                case "id": return d.Id;
                case "fileleafref": case "linkfilename": return d.Leaf ?? (d.Id + "_.000");
                case "fileref": return Model.Combine(web.ServerRelativeUrl, d.Url);
                case "filedirref": return Model.Combine(web.ServerRelativeUrl, d.FolderUrl);
                case "fsobjtype": return d.IsFolder ? "1" : "0";
                case "file_x0020_type":
                    if (!d.IsFile) return null;
                    int dot = d.Leaf.LastIndexOf('.');
                    return dot < 0 ? null : d.Leaf.Substring(dot + 1);
                case "encodedabsurl":
                    return web.Site.WebApp.Authority + Uri.EscapeUriString(Model.Combine(web.ServerRelativeUrl, d.Url));
                case "uniqueid": case "guid": return d.UniqueId;
                case "contenttype": return d.IsFolder ? "Folder" : d.List.ContentTypeName;
                case "attachments": return d.AttachmentCount > 0;
            }
            object v;
            return d.Values.TryGetValue(name, out v) ? v : null;
        }

        public static void Rename(ItemData d, string leaf)
        {
            string oldUrl = d.Url;
            d.Leaf = leaf;
            if (d.IsFolder)
                foreach (var i in d.List.Items.Where(i => Model.Under("/" + i.FolderUrl, "/" + oldUrl)))
                    i.FolderUrl = d.Url + i.FolderUrl.Substring(oldUrl.Length);
        }

        /// <summary>"id;#Display Name" of a login (null = system account).</summary>
        public static string UserValue(string login)
        {
            if (login == null) return Model.SystemAccountId + ";#System Account";
            var p = SPFarm.Local.FindPrincipal(login);
            if (p == null && login.Length > 0) p = SPFarm.Local.AddPrincipal(login, null, null, SPPrincipalType.User);
            return p == null ? null : p.Id + ";#" + p.Name;
        }

        private static string UserValue(PrincipalData p) { return p.Id + ";#" + p.Name; }

        private static PrincipalData ResolveUser(string text)
        {
            var p = SPWeb.ResolveUser(text);
            if (p == null) throw new SPException("The user does not exist or is not unique.");
            return p;
        }

        /// <summary>Converts a written value to the field's stored form, as SharePoint does.</summary>
        public static object Convert(FieldData f, object value, SPWeb web)
        {
            if (value == null) return null;
            var inv = CultureInfo.InvariantCulture;
            string s = value as string;
            if (s != null && s.Length == 0 && f.Type != SPFieldType.Text && f.Type != SPFieldType.Note) return null;
            switch (f.Type)
            {
                case SPFieldType.User:
                    if (value is SPUser) return UserValue(((SPUser)value).p);
                    if (value is int) return UserValue(SPFarm.Local.FindById((int)value) ?? (((int)value) == Model.SystemAccountId ? SPUser.SystemData : ResolveUser("#" + value)));
                    s = value.ToString();
                    if (!s.Contains(";#")) return UserValue(ResolveUser(s));
                    var parts = s.Split(new[] { ";#" }, StringSplitOptions.None);
                    var result = new List<string>();
                    for (int i = 0; i + 1 < parts.Length || i < parts.Length; i += 2)
                    {
                        string idText = parts[i], name = i + 1 < parts.Length ? parts[i + 1] : "";
                        if (idText.Length == 0 && name.Length == 0) continue;
                        int id;
                        PrincipalData p = null;
                        if (int.TryParse(idText, out id) && id > 0)
                            p = id == Model.SystemAccountId ? SPUser.SystemData : SPFarm.Local.FindById(id);
                        if (p == null) p = ResolveUser(name.Length > 0 ? name : idText);
                        result.Add(UserValue(p));
                    }
                    return result.Count == 0 ? null : string.Join(";#", result);
                case SPFieldType.Number:
                case SPFieldType.Currency:
                    return s != null ? double.Parse(s, NumberStyles.Float, inv) : System.Convert.ToDouble(value, inv);
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                    return s != null ? int.Parse(s, inv) : System.Convert.ToInt32(value, inv);
                case SPFieldType.DateTime:
                    return value is DateTime ? value : DateTime.Parse(value.ToString(), inv);
                case SPFieldType.Boolean:
                    if (value is bool) return value;
                    return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
                default:
                    return value is string ? value : System.Convert.ToString(value, inv);
            }
        }
    }

    public partial class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        private readonly List<ItemData> items;
        private readonly string folderUrl;

        internal SPListItemCollection(SPList list, List<ItemData> items, string folderUrl)
        {
            this.list = list; this.items = items; this.folderUrl = folderUrl;
        }

        public int Count { get { return items.Count; } }
        public SPList List { get { return list; } }
        public SPListItem this[int index] { get { return new SPListItem(list, items[index]); } }
        public SPListItem GetItemById(int id) { return list.GetItemById(id); }

        /// <summary>A new item of the list, in the queried folder; stored by its Update().</summary>
        public SPListItem Add() { return new SPListItem(list, folderUrl ?? list.data.Url); }

        public IEnumerator<SPListItem> GetEnumerator() { return items.Select(i => new SPListItem(list, i)).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPAttachmentCollection : IEnumerable
    {
        private readonly ItemData item;
        internal SPAttachmentCollection(ItemData item) { this.item = item; }
        public int Count { get { return item.AttachmentCount; } }
        /// <summary>
        /// The enumerator yields the names attachment1 to attachmentN, built from the stored count
        /// alone. For example, a count of 2 gives "attachment1" and "attachment2", whereas
        /// SharePoint yields the attached files' own names.
        /// </summary>
        public IEnumerator GetEnumerator() { return Enumerable.Range(1, item.AttachmentCount).Select(i => "attachment" + i).GetEnumerator(); }
    }

    public partial class SPContentType
    {
        internal SPContentType(string name) { Name = name; }
        public string Name { get; private set; }
        public override string ToString() { return Name; }
    }
}
