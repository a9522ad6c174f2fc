// Stand-in for SharePoint 2010's object model (not the real product): files (bytes in memory, check-out, locks) and folders of document libraries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public partial class SPFile
    {
        public enum SPCheckOutType { Online = 0, Offline = 1, None = 2 }
        public enum SPCheckOutStatus { None = 0, ShortTerm = 1, LongTerm = 2, LongTermOffline = 3 }
        public enum SPLockType { None = 0, Exclusive = 1, Shared = 2 }

        private readonly SPWeb web;
        private readonly ListData list;
        private readonly ItemData data;
        private readonly string url;

        internal SPFile(SPWeb web, ListData list, ItemData data, string webRelativeUrl)
        {
            this.web = web; this.list = list; this.data = data; url = webRelativeUrl;
        }

        internal static bool SameUser(string a, string b)
        {
            return string.Equals(a ?? Model.SystemLogin, b ?? Model.SystemLogin, StringComparison.OrdinalIgnoreCase);
        }

        private string Me { get { return web.site.login; } }
        private string MeStored { get { return Me ?? Model.SystemLogin; } }

        private ItemData D
        {
            get { if (data == null) throw new FileNotFoundException("File Not Found.", url); return data; }
        }

        private void Need(SPBasePermissions p)
        {
            if (!Model.Has(Model.Mask(list.Web.Site, Me, D.EffectiveRoles), p))
                throw new UnauthorizedAccessException("Access denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
        }

        private SPUser UserOf(string login)
        {
            if (login == null) return null;
            var p = login == Model.SystemLogin ? SPUser.SystemData : SPFarm.Local.FindPrincipal(login);
            return p == null ? null : new SPUser(p, web.data.Site);
        }

        public bool Exists { get { return data != null; } }
        public string Name { get { int i = url.LastIndexOf('/'); return i < 0 ? url : url.Substring(i + 1); } }
        /// <summary>Web-relative url.</summary>
        public string Url { get { return url; } }
        public string ServerRelativeUrl { get { return Model.Combine(web.data.ServerRelativeUrl, url); } }
        public string Title { get { return Exists ? (D.Values.ContainsKey("Title") ? D.Values["Title"] as string ?? "" : "") : ""; } }
        public long Length { get { return D.Content == null ? 0 : D.Content.LongLength; } }
        public Guid UniqueId { get { return D.UniqueId; } }
        public SPWeb Web { get { return web; } }
        public SPListItem Item { get { return data == null ? null : new SPListItem(SPList.Wrap(list, web), data); } }
        public SPListItem ListItemAllFields { get { return Item; } }
        public SPFolder ParentFolder
        {
            get { int i = url.LastIndexOf('/'); return SPFolder.At(web, Model.Combine(web.data.ServerRelativeUrl, i < 0 ? "" : url.Substring(0, i))); }
        }
        /// <summary>
        /// Returns the stored Created value as is, which is local time wherever this code wrote it
        /// with DateTime.Now, while SharePoint gives SPFile.TimeCreated and TimeLastModified in
        /// UTC.
        /// </summary>
        public DateTime TimeCreated { get { return (DateTime)(D.Values["Created"] ?? DateTime.MinValue); } }
        public DateTime TimeLastModified { get { return (DateTime)(D.Values["Modified"] ?? DateTime.MinValue); } }
        public SPUser Author { get { return UserOf(LoginOf(D.Values.ContainsKey("Author") ? D.Values["Author"] as string : null)); } }
        public SPUser ModifiedBy { get { return UserOf(LoginOf(D.Values.ContainsKey("Editor") ? D.Values["Editor"] as string : null)); } }

        private static string LoginOf(string userValue)
        {
            if (string.IsNullOrEmpty(userValue)) return null;
            int id;
            if (!int.TryParse(userValue.Split(';')[0], out id)) return null;
            if (id == Model.SystemAccountId) return Model.SystemLogin;
            var p = SPFarm.Local.FindById(id);
            return p == null ? null : p.Login;
        }

        public byte[] OpenBinary()
        {
            Need(SPBasePermissions.OpenItems);
            return (byte[])(D.Content ?? new byte[0]).Clone();
        }

        public Stream OpenBinaryStream() { return new MemoryStream(OpenBinary(), false); }

        private void CheckWritable()
        {
            Need(SPBasePermissions.EditListItems);
            if (D.CheckedOutBy != null && !SameUser(D.CheckedOutBy, MeStored))
                throw new SPFileCheckOutException("The file \"" + ServerRelativeUrl + "\" is checked out for editing by " + D.CheckedOutBy + ".");
            if (list.ForceCheckout && D.CheckedOutBy == null)
                throw new SPFileCheckOutException("The file \"" + ServerRelativeUrl + "\" is not checked out.  You must first check out this document before making changes.");
            if (D.Locked && !SameUser(D.LockedBy, MeStored))
                throw new SPFileLockException("The file \"" + ServerRelativeUrl + "\" is locked for exclusive use by " + D.LockedBy + ".");
        }

        private void Touch()
        {
            D.Values["Modified"] = DateTime.Now;
            D.Values["Editor"] = Values.UserValue(Me);
        }

        public void SaveBinary(byte[] file)
        {
            if (file == null) throw new ArgumentNullException("file");
            CheckWritable();
            D.Content = (byte[])file.Clone();
            Touch();
        }

        public void SaveBinary(Stream file)
        {
            var ms = new MemoryStream();
            file.CopyTo(ms);
            SaveBinary(ms.ToArray());
        }

        public void CheckOut() { CheckOut(SPCheckOutType.Online, null); }

        public void CheckOut(SPCheckOutType checkOutType, string lastModified)
        {
            Need(SPBasePermissions.EditListItems);
            if (D.CheckedOutBy != null && !SameUser(D.CheckedOutBy, MeStored))
                throw new SPFileCheckOutException("The file \"" + ServerRelativeUrl + "\" is checked out for editing by " + D.CheckedOutBy + ".");
            if (D.Locked && !SameUser(D.LockedBy, MeStored))
                throw new SPFileLockException("The file \"" + ServerRelativeUrl + "\" is locked for exclusive use by " + D.LockedBy + ".");
            D.CheckedOutBy = MeStored;
            D.CheckOutType = checkOutType == SPCheckOutType.None ? SPCheckOutType.Online : checkOutType;
            D.CheckedOutDate = DateTime.Now;
        }

        /// <summary>
        /// The comment argument is ignored and no version is kept, whereas SharePoint stores the
        /// check-in comment with a new version of the file.
        /// </summary>
        public void CheckIn(string comment)
        {
            if (D.CheckedOutBy == null) throw new SPException("The file \"" + ServerRelativeUrl + "\" is not checked out.");
            if (!SameUser(D.CheckedOutBy, MeStored) && !Model.Has(Model.Mask(list.Web.Site, Me, D.EffectiveRoles), SPBasePermissions.CancelCheckout))
                throw new SPFileCheckOutException("The file \"" + ServerRelativeUrl + "\" is checked out for editing by " + D.CheckedOutBy + ".");
            D.CheckedOutBy = null;
            D.CheckOutType = SPCheckOutType.None;
            Touch();
        }

        /// <summary>
        /// Content saved while the file was checked out is kept here, whereas SharePoint's
        /// UndoCheckOut discards the changes made since check-out.
        /// </summary>
        public void UndoCheckOut()
        {
            if (D.CheckedOutBy == null) throw new SPException("The file \"" + ServerRelativeUrl + "\" is not checked out.");
            if (!SameUser(D.CheckedOutBy, MeStored) && !Model.Has(Model.Mask(list.Web.Site, Me, D.EffectiveRoles), SPBasePermissions.CancelCheckout))
                throw new SPFileCheckOutException("The file \"" + ServerRelativeUrl + "\" is checked out for editing by " + D.CheckedOutBy + ".");
            D.CheckedOutBy = null;
            D.CheckOutType = SPCheckOutType.None;
        }

        public SPCheckOutType CheckOutType { get { return data == null || data.CheckedOutBy == null ? SPCheckOutType.None : data.CheckOutType; } }

        public SPCheckOutStatus CheckOutStatus
        {
            get
            {
                if (data == null) return SPCheckOutStatus.None;
                if (data.CheckedOutBy != null) return data.CheckOutType == SPCheckOutType.Offline ? SPCheckOutStatus.LongTermOffline : SPCheckOutStatus.LongTerm;
                return data.Locked ? SPCheckOutStatus.ShortTerm : SPCheckOutStatus.None;
            }
        }

        public SPUser CheckedOutByUser { get { return data == null ? null : UserOf(data.CheckedOutBy); } }
        public DateTime CheckedOutDate { get { return data == null || data.CheckedOutBy == null ? DateTime.MinValue : data.CheckedOutDate; } }

        public void Lock(SPLockType lockType, string lockId, TimeSpan timeout)
        {
            Need(SPBasePermissions.EditListItems);
            if (D.CheckedOutBy != null && !SameUser(D.CheckedOutBy, MeStored))
                throw new SPFileCheckOutException("The file \"" + ServerRelativeUrl + "\" is checked out for editing by " + D.CheckedOutBy + ".");
            if (D.Locked && (!SameUser(D.LockedBy, MeStored) || (D.LockType == SPLockType.Exclusive && D.LockId != lockId)))
                throw new SPFileLockException("The file \"" + ServerRelativeUrl + "\" is locked for exclusive use by " + D.LockedBy + ".");
            D.LockType = lockType;
            D.LockId = lockId;
            D.LockedBy = MeStored;
            D.LockExpires = DateTime.Now + timeout;
        }

        public void RefreshLock(string lockId, TimeSpan timeout)
        {
            if (!D.Locked || D.LockId != lockId) throw new SPFileLockException("The file \"" + ServerRelativeUrl + "\" is not locked with the lock id " + lockId + ".");
            D.LockExpires = DateTime.Now + timeout;
        }

        public void ReleaseLock(string lockId)
        {
            if (!D.Locked) { D.LockType = SPLockType.None; return; }
            if (D.LockId != lockId)
                throw new SPFileLockException("The file \"" + ServerRelativeUrl + "\" is locked with another lock id.");
            D.LockType = SPLockType.None;
            D.LockId = null;
            D.LockedBy = null;
        }

        public string LockId { get { return data != null && data.Locked ? data.LockId : null; } }
        public SPLockType LockType { get { return data != null && data.Locked ? data.LockType : SPLockType.None; } }
        public SPUser LockedByUser { get { return data != null && data.Locked ? UserOf(data.LockedBy) : null; } }
        public DateTime LockExpires { get { return data != null && data.Locked ? data.LockExpires : DateTime.MinValue; } }

        /// <summary>
        /// Empty in this stub, since SaveBinary, CheckOut and Lock change the shared item data
        /// directly; in SharePoint, SPFile.Update is what saves changed file properties.
        /// </summary>
        public void Update() { }

        public void Delete() { Item.Delete(); }

        public override string ToString() { return url; }
    }

    public partial class SPFolder
    {
        private readonly SPWeb web;
        private readonly ListData list;    // null for the web's root folder
        private readonly ItemData item;    // null for a list's root folder
        private readonly string url;
        private readonly bool exists;

        internal SPFolder(SPWeb web, ListData list, ItemData item, string webRelativeUrl, bool exists)
        {
            this.web = web; this.list = list; this.item = item; url = webRelativeUrl; this.exists = exists;
        }

        /// <summary>The folder at a server-relative url of the web: the web's root, a list's root folder or a folder item.</summary>
        internal static SPFolder At(SPWeb web, string serverRelative)
        {
            string rel = Model.WebRelative(web.data, serverRelative);
            if (rel.Length == 0) return new SPFolder(web, null, null, "", true);
            var list = Model.ListAt(web.data, serverRelative);
            if (list == null) return new SPFolder(web, null, null, rel, false);
            if (string.Equals(list.Url, rel, StringComparison.OrdinalIgnoreCase)) return new SPFolder(web, list, null, list.Url, true);
            var item = list.Items.FirstOrDefault(i => i.IsFolder && string.Equals(i.Url, rel, StringComparison.OrdinalIgnoreCase));
            return new SPFolder(web, list, item, item != null ? item.Url : rel, item != null);
        }

        public bool Exists { get { return exists; } }
        public string Name { get { int i = url.LastIndexOf('/'); return i < 0 ? url : url.Substring(i + 1); } }
        /// <summary>Web-relative url, e.g. "Shared Documents/Sub".</summary>
        public string Url { get { return url; } }
        public string ServerRelativeUrl { get { return Model.Combine(web.data.ServerRelativeUrl, url); } }
        public Guid UniqueId { get { return item != null ? item.UniqueId : list != null ? list.RootFolderId : web.data.Id; } }
        public Guid ParentListId { get { return list == null ? Guid.Empty : list.Id; } }
        public SPWeb ParentWeb { get { return web; } }
        public SPListItem Item { get { return item == null ? null : new SPListItem(SPList.Wrap(list, web), item); } }
        public int ItemCount { get { return list == null ? 0 : list.Items.Count(i => string.Equals(i.FolderUrl, url, StringComparison.OrdinalIgnoreCase)); } }
        public SPFolder ParentFolder
        {
            get
            {
                if (url.Length == 0) return null;
                int i = url.LastIndexOf('/');
                return At(web, Model.Combine(web.data.ServerRelativeUrl, i < 0 ? "" : url.Substring(0, i)));
            }
        }

        public SPFolderCollection SubFolders
        {
            get
            {
                if (!exists) return new SPFolderCollection(web, list, new List<ItemData>(), url);
                if (list == null)
                    return new SPFolderCollection(web, web.data.Lists.Select(l => new SPFolder(web, l, null, l.Url, true)));
                return new SPFolderCollection(web, list, list.Items.Where(i => i.IsFolder && string.Equals(i.FolderUrl, url, StringComparison.OrdinalIgnoreCase)).ToList(), url);
            }
        }

        public SPFileCollection Files { get { return new SPFileCollection(web, list, url); } }

        public void Delete()
        {
            if (item == null) throw new SPException("Cannot delete the root folder of a list or web.");
            Item.Delete();
        }

        /// <summary>
        /// Also empty in this stub; SharePoint's SPFolder.Update saves changed folder properties.
        /// </summary>
        public void Update() { }

        public override string ToString() { return url; }
    }

    public partial class SPFolderCollection : IEnumerable<SPFolder>
    {
        private readonly SPWeb web;
        private readonly ListData list;
        private readonly List<SPFolder> items;
        private readonly string parentUrl;

        internal SPFolderCollection(SPWeb web, ListData list, List<ItemData> folders, string parentUrl = null)
        {
            this.web = web; this.list = list; this.parentUrl = parentUrl;
            items = folders.Select(f => new SPFolder(web, list, f, f.Url, true)).ToList();
        }

        internal SPFolderCollection(SPWeb web, IEnumerable<SPFolder> folders) { this.web = web; items = folders.ToList(); }

        public int Count { get { return items.Count; } }
        public SPFolder this[int index] { get { return items[index]; } }
        public SPFolder this[string urlOrName]
        {
            get
            {
                var f = items.FirstOrDefault(x => string.Equals(x.Name, urlOrName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.Url, urlOrName.Trim('/'), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(x.ServerRelativeUrl, urlOrName, StringComparison.OrdinalIgnoreCase));
                if (f == null) throw new ArgumentException("Value does not fall within the expected range.");
                return f;
            }
        }

        /// <summary>Creates a folder (a name under this collection's folder, or a url) in the list.</summary>
        public SPFolder Add(string strUrl)
        {
            string sr = (strUrl.Contains("/") || Model.IsAbsolute(strUrl)) ? Model.ToServerRelative(web.data, strUrl)
                : Model.Combine(web.data.ServerRelativeUrl, (parentUrl ?? "") + "/" + strUrl);
            var target = Model.ListAt(web.data, sr);
            if (target == null) throw new SPException("Cannot create a folder outside a list: " + strUrl);
            string rel = Model.WebRelative(web.data, sr);
            int slash = rel.LastIndexOf('/');
            string parent = rel.Substring(0, slash), leaf = rel.Substring(slash + 1);
            var existing = target.Items.FirstOrDefault(i => string.Equals(i.Url, rel, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return new SPFolder(web, target, existing, existing.Url, true);
            if (!Model.Has(Model.Mask(target.Web.Site, web.site.login, target.EffectiveRoles), SPBasePermissions.AddListItems))
                throw new UnauthorizedAccessException("Access denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            var d = Seeding.NewItem(target, parent, leaf, true, web.site.login);
            return new SPFolder(web, target, d, d.Url, true);
        }

        public IEnumerator<SPFolder> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPWeb web;
        private readonly ListData list;
        private readonly string folderUrl;

        internal SPFileCollection(SPWeb web, ListData list, string folderUrl) { this.web = web; this.list = list; this.folderUrl = folderUrl; }

        private List<ItemData> Items
        {
            get
            {
                return list == null ? new List<ItemData>()
                    : list.Items.Where(i => i.IsFile && string.Equals(i.FolderUrl, folderUrl, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        public int Count { get { return Items.Count; } }
        public SPFile this[int index] { get { var d = Items[index]; return new SPFile(web, list, d, d.Url); } }
        public SPFile this[string urlOrName]
        {
            get
            {
                var d = Items.FirstOrDefault(i => string.Equals(i.Leaf, urlOrName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(i.Url, urlOrName.Trim('/'), StringComparison.OrdinalIgnoreCase));
                if (d == null) throw new ArgumentException("Value does not fall within the expected range.");
                return new SPFile(web, list, d, d.Url);
            }
        }

        public SPFile Add(string urlOfFile, byte[] file) { return Add(urlOfFile, file, false); }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            var ms = new MemoryStream();
            file.CopyTo(ms);
            return Add(urlOfFile, ms.ToArray(), overwrite);
        }

        /// <summary>Adds (or with overwrite replaces) a file; a new file gets its list item (and is checked out to the user when the library forces check-out).</summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            if (string.IsNullOrEmpty(urlOfFile)) throw new ArgumentNullException("urlOfFile");
            if (file == null) throw new ArgumentNullException("file");
            string sr = (urlOfFile.Contains("/") || Model.IsAbsolute(urlOfFile)) ? Model.ToServerRelative(web.data, urlOfFile)
                : Model.Combine(web.data.ServerRelativeUrl, folderUrl + "/" + urlOfFile);
            var target = Model.ListAt(web.data, sr);
            if (target == null || !target.IsLibrary) throw new SPException("Cannot add the file \"" + urlOfFile + "\": it is not in a document library.");
            string rel = Model.WebRelative(web.data, sr);
            int slash = rel.LastIndexOf('/');
            string parent = rel.Substring(0, slash), leaf = rel.Substring(slash + 1);
            if (leaf.IndexOfAny("~\"#%&*:<>?\\{|}".ToCharArray()) >= 0)
                throw new SPException("The file name is invalid or the file is empty. A file name cannot contain any of the following characters: \\ / : * ? \" < > | # { } % ~ &");
            if (!string.Equals(parent, target.Url, StringComparison.OrdinalIgnoreCase)
                && !target.Items.Any(i => i.IsFolder && string.Equals(i.Url, parent, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("The folder \"" + parent + "\" does not exist.");
            var existing = target.Items.FirstOrDefault(i => string.Equals(i.Url, rel, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!overwrite || existing.IsFolder)
                    throw new SPException("A file with the name " + rel + " already exists. It was last modified by " + existing.Values["Editor"] + ".");
                var f = new SPFile(web, target, existing, existing.Url);
                f.SaveBinary(file);
                return f;
            }
            if (!Model.Has(Model.Mask(target.Web.Site, web.site.login, target.EffectiveRoles), SPBasePermissions.AddListItems))
                throw new UnauthorizedAccessException("Access denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            var d = Seeding.NewItem(target, parent, leaf, false, web.site.login);
            d.Content = (byte[])file.Clone();
            if (target.ForceCheckout)
            {
                d.CheckedOutBy = web.site.login ?? Model.SystemLogin;
                d.CheckOutType = SPFile.SPCheckOutType.Online;
                d.CheckedOutDate = DateTime.Now;
            }
            return new SPFile(web, target, d, d.Url);
        }

        public IEnumerator<SPFile> GetEnumerator() { return Items.Select(d => new SPFile(web, list, d, d.Url)).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
