/*
 * Returns the items directly inside a SharePoint list or library folder as item records for a JSON
 * client. The URLs are normalized and combined, subfolders are marked, and each row gets a link
 * URL, an item URL and a title. Failures are logged as warnings and, unless Common.THROW_ERR is
 * set, the items gathered so far are returned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    /// <summary>
    /// AddressFilterMode.Any makes WCF dispatch messages to this service whatever their To address,
    /// instead of requiring an exact endpoint address match.
    /// </summary>
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class List : IList
    {
        private System.Collections.Generic.List<item> GetListItems(string SiteUrl, string ListUrl)
        {
            var ret = new System.Collections.Generic.List<item>();
            item listItem = null;

            // A null or empty SiteUrl falls back to the URL of the site collection in the current
            // SharePoint context.
            if (string.IsNullOrEmpty(SiteUrl))
            {
                SiteUrl = SPContext.Current.Site.Url.ToString();
            }

            if (SiteUrl.EndsWith("/"))
            {
                SiteUrl = SiteUrl.Substring(0, SiteUrl.Length - 1);
            }

            // A null ListUrl throws here, before any try block, as does a SiteUrl without a scheme
            // at new Uri below.
            if (!ListUrl.StartsWith("/"))
            {
                ListUrl = "/" + ListUrl;
            }

            // SPSite always requires the 'http' part at the front of the url, so we compile it that is not provided
            // Additionally, we strip all but the 'authority' (domain name and port number) to prevent issues when working
            // with piped URLS
            var webUri = new Uri(SiteUrl);
            SiteUrl = webUri.GetLeftPart(UriPartial.Authority);
            webUri = null;
            string fullUrl = SiteUrl + ListUrl;

            // The global setting is saved so the finally block can put it back; while it is off,
            // access-denied errors reach the catch blocks as exceptions.
            bool curSetting = SPSecurity.CatchAccessDeniedException;
            try
            {
                SPSecurity.CatchAccessDeniedException = false;
                using (SPSite site = new SPSite(fullUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {

                        // Holds the unique ids of the folder's direct subfolders, used below to
                        // flag which returned rows are folders.
                        var folderIDs = new System.Collections.ArrayList();

                        try
                        {
                            SPFolder fld = web.GetFolder(ListUrl);

                            foreach (SPFolder folder in fld.SubFolders)
                            {
                                folderIDs.Add(folder.UniqueId);
                            }

                            SPList splist = web.GetList(ListUrl);

                            // Returns at most 2000 rows, limited to the direct contents of the
                            // folder.
                            SPQuery spq = new SPQuery { RowLimit = 2000, Folder = fld };

                            bool isDocLibrary = false;
                            if (splist.BaseType == SPBaseType.DocumentLibrary)
                            {
                                isDocLibrary = true;
                            }

                            SPListItemCollection litems = splist.GetItems(spq);
                            foreach (SPListItem litem in litems)
                            {
                                listItem = new item();
                                listItem.id = litem.ID;

                                if (isDocLibrary && (litem.File != null))
                                {
                                    listItem.url = web.Url + "/" + litem.File.Url;
                                }
                                else
                                {
                                    listItem.url = web.Url + "/" + splist.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" +
                                                 litem.ID;
                                }

                                //this is to find out if it is a folder
                                listItem.itemUrl = litem.Url;
                                listItem.isFolder = folderIDs.Contains(litem.UniqueId);

                                //if it is a folder we need to override what the itemURL is as SP dosen't think it is a file/folder
                                if (listItem.isFolder)
                                {
                                    // A folder gets a server-relative path: "/sites/a/" plus
                                    // "Docs/Sub" gives "/sites/a/Docs/Sub", and a root web's "/"
                                    // gives "/Docs/Sub".
                                    listItem.itemUrl = splist.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + litem.Url;
                                }

                                // Falls back to the item name when Title is null or empty.
                                listItem.title = string.IsNullOrEmpty(litem.Title) ? litem.Name : litem.Title;

                                ret.Add(listItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Items added before the failure stay in ret and are still returned
                            // unless THROW_ERR rethrows.
                            EventProvider.WriteWarning(
                                LogMessages.GET_LISTITEMS_FAILED
                                    .Replace("{0}", SiteUrl + ListUrl)
                                    .Replace("{1}", ex.ToString()), LogMessages.SVC_ERROR_EVENTID);
                            if (Common.THROW_ERR)
                                throw;
                        }

                        finally
                        {
                            folderIDs.Clear();
                            folderIDs = null;
                        }
                    }

                } // using(site)
            }
            catch (Exception ex)
            {
                // Covers failures opening the site or web, and inner failures rethrown under
                // THROW_ERR.
                EventProvider.WriteWarning(
                    LogMessages.GET_LISTITEMS_FAILED
                        .Replace("{0}", SiteUrl + ListUrl)
                        .Replace("{1}", ex.ToString()), LogMessages.SVC_ERROR_EVENTID);
                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = curSetting;
            }

            return ret;
        }

        public ReadOnlyCollection<item> GetItems(string SiteUrl, string ListUrl)
        {
            return GetListItems(SiteUrl, ListUrl).AsReadOnly();
        }
    }
}
