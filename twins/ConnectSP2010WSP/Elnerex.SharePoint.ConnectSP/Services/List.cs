/*
 * Serves the IList operation that returns the direct contents of one SharePoint folder or list as
 * item records. GetItems combines a site URL and a server-relative list URL into an absolute URL
 * and opens the site and web there. It marks which returned rows are subfolders, then builds a
 * link for each row that depends on whether the list is a document library. AddressFilterMode.Any
 * lets the service accept messages whatever their To address.
 */
using System;
using System.IO;
using System.Web;
using Microsoft.SharePoint;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;
using Microsoft.SharePoint.Utilities;
using System.ServiceModel.Activation;
using System.ServiceModel;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed),
     ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    public class List : IList
    {

        public List<item> GetItems(string SiteUrl, string ListUrl)
        {
            List<item> items = new List<item>();
            item itm = null;
            if (string.IsNullOrEmpty(SiteUrl))
                SiteUrl = SPContext.Current.Site.Url.ToString();
            if (SiteUrl.EndsWith("/"))
                SiteUrl = SiteUrl.Substring(0, SiteUrl.Length - 1);
            if (!ListUrl.StartsWith("/"))
                ListUrl = "/" + ListUrl;
            Uri uri = new Uri(SiteUrl);
            SiteUrl = uri.GetLeftPart(UriPartial.Authority);
            uri = null;
            string url = SiteUrl + ListUrl;
            // OpenWeb with no argument opens the web that the URL points into. Both objects are
            // disposed when the block ends.
            using (SPSite elementSite = new SPSite(url))
            using (SPWeb web = elementSite.OpenWeb())
            {
                ArrayList folders = new ArrayList();
                try
                {
                    SPFolder spFolder = web.GetFolder(ListUrl);
                    // Only direct subfolders are collected. Their UniqueIds mark the matching rows
                    // as folders further down.
                    foreach (SPFolder folder in spFolder.SubFolders)
                    {
                        folders.Add(folder.UniqueId);
                    }
                    SPList sList = web.GetList(ListUrl);
                    SPQuery query = new SPQuery();
                    // Returns at most 2000 rows, taken from this folder only and not from inside
                    // its subfolders.
                    query.RowLimit = 2000;
                    query.Folder = spFolder;
                    bool isReplacedUrl = false;
                    if (sList.BaseType == SPBaseType.DocumentLibrary)
                        isReplacedUrl = true;
                    SPListItemCollection listItemCollection = sList.GetItems(query);
                    foreach (SPListItem item in listItemCollection)
                    {
                        itm = new item();
                        itm.id = item.ID;
                        // A library row that has a file links to that file. Every other row,
                        // including a folder in a library, whose File is null, links to the list's
                        // display form with ?ID=, for example ?ID=7.
                        if (isReplacedUrl && item.File != null)
                            itm.url = web.Url + "/" + item.File.Url;
                        else
                            itm.url = web.Url + "/" + sList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + item.ID;

                        itm.itemUrl = item.Url;
                        itm.isFolder = folders.Contains(item.UniqueId);
                        if (itm.isFolder)
                        {
                            // A folder row gets a server-relative itemUrl by prefixing the web's
                            // server-relative URL. TrimEnd prevents a double slash for a root web
                            // whose URL is "/".
                            itm.itemUrl = sList.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + item.Url;
                        }
                        // Uses the item's Name when its Title is empty.
                        itm.title = !string.IsNullOrEmpty(item.Title) ? item.Title : item.Name;
                        items.Add(itm);
                    }
                }
                catch (Exception ex)
                {
                    // With THROW_ERR off, the warning is logged and the rows collected before the
                    // failure are returned.
                    EventProvider.WriteWarning("Get items from the list '{0}' failed. Details below.\r\n{1}".Replace("{0}", SiteUrl + ListUrl).Replace("{1}", ex.ToString()), LogMessages.SVC_ERROR_EVENTID);
                    if (ConnectSP.Common.THROW_ERR) throw;
                }
                finally
                {
                    folders.Clear();
                    folders = null;
                }
            }
            return items;
        }
    }

}
