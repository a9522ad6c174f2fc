/*
 * Lists the items stored directly in the root folder of one SharePoint list or library as item
 * records for service callers. GetItems wraps the private GetListItems result in a read-only
 * collection. The caller's site URL is cut down to scheme and host and joined to the list URL to
 * open the web. Folder rows are found by first collecting the unique IDs of the root's sub-folders
 * and then matching each item against them. Failures are logged as warnings and rethrown only when
 * ConnectSP.Common.THROW_ERR is set; otherwise the items collected so far, often none, are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.SharePoint;
using System.Collections.ObjectModel;
using System.Collections;
using Microsoft.SharePoint.Administration;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    public class List : IList
    {

        /// <summary>
        /// Returns at most 2000 items, with no paging; document library files link to the file, and
        /// all other items link to the list's display form.
        /// </summary>
        private List<item> GetListItems(string SiteUrl, string ListUrl)
        {
            List<item> ret = new List<item>();
            item listItem = null;

            // An empty SiteUrl falls back to the current request's site, so a SharePoint request
            // context is needed then; a null ListUrl throws below.
            if (string.IsNullOrEmpty(SiteUrl)) SiteUrl = SPContext.Current.Site.Url.ToString();
            if (SiteUrl.EndsWith("/")) SiteUrl = SiteUrl.Substring(0, SiteUrl.Length - 1);
            if (!ListUrl.StartsWith("/")) ListUrl = "/" + ListUrl;
            Uri uri = new Uri(SiteUrl);
            SiteUrl = uri.GetLeftPart(UriPartial.Authority);
            uri = null;

            string sFullPath = SiteUrl + ListUrl;
            // Turning this off makes access-denied errors surface as exceptions in this method
            // instead of being handled by SharePoint; the old value is put back in finally.
            bool catchDeny = SPSecurity.CatchAccessDeniedException;
            try
            {
                SPSecurity.CatchAccessDeniedException = false;

                using (SPSite mySite = new SPSite(sFullPath))
                {
                    using (SPWeb myWeb = mySite.OpenWeb())
                    {
                        var folders = new ArrayList();
                        try
                        {
                            // Getting folders ID's
                            var listFolder = myWeb.GetFolder(ListUrl);
                            // Only direct sub-folders of the list root are collected; their
                            // UniqueIds are what marks a row as a folder further down.
                            foreach (SPFolder folder in listFolder.SubFolders) folders.Add(folder.UniqueId);

                            SPList list = myWeb.GetList(ListUrl);
                            var query = new SPQuery();
                            query.RowLimit = 2000;
                            // Restricting the query to the root folder means items inside
                            // sub-folders are not returned, only the folder rows themselves.
                            query.Folder = listFolder;
                            var isDocLib = false;
                            if (list.BaseType == SPBaseType.DocumentLibrary)
                            {
                                isDocLib = true;
                            }

                            SPListItemCollection listItems = list.GetItems(query);
                            foreach (SPListItem current in listItems)
                            {
                                listItem = new item();
                                listItem.id = current.ID;
                                if (isDocLib && current.File != null)
                                {
                                    listItem.url = myWeb.Url + "/" + current.File.Url;
                                }
                                else
                                {
                                    listItem.url = myWeb.Url + "/" + list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + current.ID;
                                }

                                listItem.itemUrl = current.Url;

                                // For a folder, itemUrl becomes server-relative, e.g. "/sites/a"
                                // plus "/" plus "Shared Documents/F1"; TrimEnd stops a root web
                                // "/" from giving "//".
                                listItem.isFolder = folders.Contains(current.UniqueId);
                                if (listItem.isFolder)
                                {
                                    listItem.itemUrl = list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + current.Url;
                                }

                                // Items without a Title, such as plain files, fall back to their
                                // Name.
                                listItem.title = string.IsNullOrEmpty(current.Title) ? current.Name : current.Title;
                                ret.Add(listItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The placeholders {0} and {1} are filled with the list path and the
                            // full exception text.
                            EventProvider.WriteWarning(LogMessages.GET_LISTITEMS_FAILED
                                .Replace("{0}", SiteUrl + ListUrl).Replace(@"{1}", ex.ToString()),
                                LogMessages.SVC_ERROR_EVENTID);
                            if (ConnectSP.Common.THROW_ERR) throw;
                        }
                        finally
                        {
                            folders.Clear();
                            folders = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrows before logging so an error already logged and rethrown by the inner
                // catch is not logged twice.
                if (ConnectSP.Common.THROW_ERR) throw;
                EventProvider.WriteWarning(LogMessages.GET_LISTITEMS_FAILED
                    .Replace("{0}", SiteUrl + ListUrl).Replace(@"{1}", ex.ToString()),
                    LogMessages.SVC_ERROR_EVENTID);
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = catchDeny;
            }

            return ret;
        }



        /// <summary>
        /// AsReadOnly wraps the list without copying it, so callers cannot add or remove items.
        /// </summary>
        public ReadOnlyCollection<item> GetItems(string SiteUrl, string ListUrl)
        {
            return GetListItems(SiteUrl, ListUrl).AsReadOnly();
        }

    }
}
