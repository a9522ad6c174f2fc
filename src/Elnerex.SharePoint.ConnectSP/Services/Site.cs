/*
 * Serves per-call WCF requests that describe SharePoint webs and gather their lists by category.
 * GetSubWebs reads the request's current web and the subwebs the current user can see. GetSiteData
 * opens the web at a caller-given URL and, for each requested category, fills one listcategory
 * from that web and its direct subwebs through LoadCategoryItemsFromWeb. Errors are stored in the
 * message fields of the returned objects and written to the SharePoint trace log, with
 * Common.THROW_ERR deciding whether inner errors reach the outer handlers. BuildListCategory and
 * GetListData work on SPSiteDataQuery result tables instead of enumerating lists.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Linq;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.PerCall)]
    public partial class Site : ISite
    {
        /// <summary>
        /// Returns the current web as parent and one CSPSite per subweb the current user may
        /// access; on failure the error is traced and rethrown to the WCF caller.
        /// </summary>
        public CSPSiteInfo GetSubWebs()
        {
            try
            {
                CSPSiteInfo siteinfo = new CSPSiteInfo();
                // SPContext.Current.Web belongs to the request, so it is read here but never
                // disposed.
                siteinfo.parent = CSPSite.GetCSPSite(SPContext.Current.Web);
                if (siteinfo.children == null) siteinfo.children = new List<CSPSite>();

                foreach (SPWeb w in SPContext.Current.Web.GetSubwebsForCurrentUser())
                {
                    // Each subweb from GetSubwebsForCurrentUser is a separate SPWeb owned by this
                    // loop and is disposed right after its CSPSite is built, so nothing taken from
                    // it may be used after this block.
                    using (w)
                    {
                        siteinfo.children.Add(CSPSite.GetCSPSite(w));
                    }
                }
                return siteinfo;
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        /// <summary>
        /// Fills siteexplorer.listcategories with one entry per requested category, in request
        /// order, and returns the same object; a null argument yields null.
        /// </summary>
        public siteexplorer GetSiteData(siteexplorer siteexplorer)
        {
            if (siteexplorer == null)
                return null;
            string url = siteexplorer.url;
            // A path such as /sites/team is prefixed with the scheme, host and port of the current
            // request; the test ignores case and also matches https.
            if (!url.ToLower().StartsWith("http"))
            {
                url = System.Web.HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + url;
            }
            // Any listcategories sent by the caller are replaced.
            siteexplorer.listcategories = new List<listcategory>();
            // If categories is null the foreach below throws, the outer catch stores the message
            // in siteexplorer.message, and the object comes back with an empty listcategories.
            System.Collections.ObjectModel.Collection<string> categories = siteexplorer.categories;
            // With access-denied catching turned off, SharePoint throws on denied access instead
            // of handling it itself, so the catch blocks below receive those errors.
            SPSecurity.CatchAccessDeniedException = false;
            using (SPSite Site = new SPSite(url))
            {
                Site.CatchAccessDeniedException = false;
                using (SPWeb Web = Site.OpenWeb())
                {
                    listcategory _listcategory;
                    try
                    {
                        foreach (string category in categories)
                        {
                            _listcategory = new listcategory();
                            _listcategory.type = category;
                            _listcategory.lists = new Dictionary<string, list>();
                            // The inner catch stores the message and rethrows only when
                            // Common.THROW_ERR is set; the outer catch then stores it again and
                            // traces it. With the flag off the error is only stored here.
                            try
                            {
                                try
                                {
                                    LoadCategoryItemsFromWeb(Web, category, _listcategory);
                                    // Only the top web and its direct subwebs are read, not deeper
                                    // levels, and all of them add to the same listcategory; an
                                    // exception skips the remaining subwebs for this category but
                                    // not later categories.
                                    foreach (SPWeb _Web in Web.Webs)
                                    {
                                        // Each SPWeb from Web.Webs is disposed after use; the top
                                        // Web is disposed by its own using block.
                                        using (_Web)
                                        {
                                            LoadCategoryItemsFromWeb(_Web, category, _listcategory);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _listcategory.message = ex.Message;
                                    if (Common.THROW_ERR) throw;
                                }
                            }
                            catch (Exception ex)
                            {
                                _listcategory.message = ex.Message;
                                SPDiagnosticsService.Local.WriteTrace(LogMessages.EXECUTION_ERROR_ID, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Monitorable, EventSeverity.Error),
                                    TraceSeverity.Monitorable, MethodBase.GetCurrentMethod().Name + ":" + ex.ToString(), ex);
                            }

                            // Added even when loading failed, so every requested category appears
                            // in the result, possibly with a message and partial lists.
                            siteexplorer.listcategories.Add(_listcategory);

                        }

                    }
                    catch (Exception ex)
                    {
                        siteexplorer.message = ex.Message;
                        SPDiagnosticsService.Local.WriteTrace(LogMessages.EXECUTION_ERROR_ID, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Monitorable, EventSeverity.Error),
                                    TraceSeverity.Monitorable, MethodBase.GetCurrentMethod().Name + ":" + ex.ToString(), ex);
                    }
                }
            }

            return siteexplorer;
        }

        /// <summary>
        /// Builds a listcategory from one SPSiteDataQuery result: title and type are both the
        /// category string, and lists is keyed by "WebId_ListId". A query with no rows returns an
        /// empty dictionary.
        /// </summary>
        private listcategory BuildListCategory(SPSite Site, SPWeb Web, SPSiteDataQuery Query, string Category)
        {
            listcategory _listcategory = new listcategory();
            _listcategory.title = Category;
            _listcategory.type = Category;
            Dictionary<string, list> _lists = new Dictionary<string, list>();
            DataTable ListData = Web.GetSiteData(Query);
            if (ListData.Rows.Count == 0)
            {
                _listcategory.lists = _lists;
                return _listcategory;
            }
            try
            {
                // ToTable with distinct set to true keeps one row per WebId/ListId pair, so each
                // list gets one entry however many item rows it returned.
                DataTable webList = ListData.DefaultView.ToTable(true, "WebId", "ListId");
                foreach (DataRow drList in webList.Rows)
                {
                    list _list = new list();
                    try
                    {
                        // Opens the list's web by id only to read the list title; if the web or
                        // list cannot be opened the exception is ignored and the entry keeps a
                        // null name.
                        using (SPWeb listWeb = Site.AllWebs[new Guid(drList["WebId"].ToString())])
                        {
                            SPList sitelist = listWeb.Lists[new Guid(drList["ListId"].ToString())];
                            _list.name = sitelist.Title;
                        }
                    }
                    catch (Exception) { }
                    // The same "WebId_ListId" key is rebuilt below to match item rows back to
                    // their list.
                    if (!_lists.ContainsKey(drList["WebId"].ToString() + "_" + drList["ListId"].ToString()))
                    {
                        _lists.Add(drList["WebId"].ToString() + "_" + drList["ListId"].ToString(), _list);
                    }
                }
                // If this pass throws, the exception is discarded and lists is not set here; the
                // second pass still runs over whatever keys were added.
                _listcategory.lists = _lists;
            }
            catch (Exception ext)
            {
                ext.ToString();
            }
            try
            {
                list _list = null;
                // Each key scans every row, so the cost grows with the number of lists times the
                // number of rows.
                foreach (string key in _lists.Keys)
                {
                    List<item> _litem = new List<item>();
                    foreach (DataRow r in ListData.Rows)
                    {
                        if ((r["WebId"].ToString() + "_" + r["ListId"].ToString()).Equals(key))
                        {
                            item _item = new item();
                            // int.Parse throws on a non-numeric ID, which ends this pass: lists
                            // handled before keep their items, later ones keep items null.
                            _item.id = int.Parse(r["ID"].ToString());
                            _item.title = r["Title"].ToString();
                            // Joins EncodedAbsUrl with the part of FileRef after the first '#':
                            // "12;#sites/a/doc.docx" gives "sites/a/doc.docx", and a FileRef with
                            // no '#' is used whole because IndexOf returns -1 and the substring
                            // starts at 0.
                            _item.url = r["EncodedAbsUrl"].ToString() + r["FileRef"].ToString().Substring(r["FileRef"].ToString().IndexOf("#") + 1);
                            Hashtable htContents = new Hashtable();
                            // contents copies every column of the row keyed by column name, so it
                            // also repeats ID, Title and the URL parts.
                            foreach (DataColumn c in ListData.Columns)
                            {
                                htContents.Add(c.ColumnName, r[c]);
                            }
                            _item.contents = htContents;
                            _litem.Add(_item);
                        }
                    }
                    _list = _lists[key];
                    _list.items = _litem;
                }
                _listcategory.lists = _lists;
            }
            catch (Exception et)
            {
                et.ToString();
            }

            return _listcategory;
        }

        /// <summary>
        /// Runs Query on Web and appends its rows to ExistingListData, which is changed in place
        /// and also returned.
        /// </summary>
        private DataTable GetListData(SPWeb Web, SPSiteDataQuery Query, DataTable ExistingListData)
        {
            DataTable ListDataTable = Web.GetSiteData(Query);
            DataColumnCollection ListDataColumnCollection = ListDataTable.Columns;
            DataColumnCollection ExistingListDataColumnCollection = ExistingListData.Columns;

            // Columns missing from the existing table are added first with the source's data type,
            // so every incoming column has a match before Merge.
            foreach (DataColumn dataColumn in ListDataColumnCollection)
            {
                if (!ExistingListDataColumnCollection.Contains(dataColumn.ColumnName))
                {
                    ExistingListData.Columns.Add(dataColumn.ColumnName, dataColumn.DataType);
                }
            }

            ExistingListData.Merge(ListDataTable);
            // AcceptChanges marks the merged rows as unchanged, so the table reports no pending
            // row changes afterwards.
            ExistingListData.AcceptChanges();

            return ExistingListData;
        }

        /// <summary>
        /// Adds to _listcategory every list of _Web that matches _Category, passing each to
        /// LoadListItemDataFromList. The title is set from a localized resource only while it is
        /// empty, so the first web processed sets it and later webs keep it. Unknown categories add
        /// nothing and leave title as it was.
        /// </summary>
        private void LoadCategoryItemsFromWeb(SPWeb _Web, string _Category, listcategory _listcategory)
        {
            // _Web is the caller's: the caller disposes it
            {
                try
                {
                    // Limits enumeration of _Web.Lists to the lists the current user can access.
                    _Web.Lists.ListsForCurrentUser = true;

                    switch (_Category)
                    {
                        case "Documents":
                            if (string.IsNullOrEmpty(_listcategory.title))
                            {
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Documents");
                            }
                            foreach (SPList List in _Web.Lists)
                            {
                                // Only Documents skips hidden lists; the other branches test the
                                // template alone.
                                if (!List.Hidden
                                    && (List.BaseTemplate == SPListTemplateType.DocumentLibrary || List.BaseTemplate == SPListTemplateType.WebPageLibrary))
                                {
                                    LoadListItemDataFromList(List, _listcategory, _Category);
                                }
                            }
                            break;
                        case "Tasks":
                            if (string.IsNullOrEmpty(_listcategory.title))
                            {
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Tasks");
                            }
                            foreach (SPList List in _Web.Lists)
                            {
                                if (List.BaseTemplate == SPListTemplateType.Tasks || List.BaseTemplate == SPListTemplateType.GanttTasks
                                    || List.BaseTemplate == SPListTemplateType.AdminTasks || List.BaseTemplate == SPListTemplateType.TasksWithTimelineAndHierarchy)
                                {
                                    LoadListItemDataFromList(List, _listcategory, _Category);
                                }
                            }
                            break;
                        case "Calendar":
                            if (string.IsNullOrEmpty(_listcategory.title))
                            {
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Calendar");
                            }
                            foreach (SPList List in _Web.Lists)
                            {
                                if (List.BaseTemplate == SPListTemplateType.Events)
                                {
                                    LoadListItemDataFromList(List, _listcategory, _Category);
                                }
                            }
                            break;
                        case "Issues":
                            if (string.IsNullOrEmpty(_listcategory.title))
                            {
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Issues");
                            }
                            // Issues selects lists by base type through GetListsOfType instead of
                            // by template.
                            foreach (SPList List in _Web.GetListsOfType(SPBaseType.Issue))
                            {
                                LoadListItemDataFromList(List, _listcategory, _Category);
                            }
                            break;
                        case "Announcements":
                            if (string.IsNullOrEmpty(_listcategory.title))
                            {
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Announcements");
                            }
                            foreach (SPList List in _Web.Lists)
                            {
                                if (List.BaseTemplate == SPListTemplateType.Announcements)
                                {
                                    LoadListItemDataFromList(List, _listcategory, _Category);
                                }
                            }
                            break;
                        case "Hyperlinks":
                            if (string.IsNullOrEmpty(_listcategory.title))
                            {
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Hyperlinks");
                            }
                            foreach (SPList List in _Web.Lists)
                            {
                                if (List.BaseTemplate == SPListTemplateType.Links)
                                {
                                    LoadListItemDataFromList(List, _listcategory, _Category);
                                }
                            }
                            break;
                        case "Images":
                            if (string.IsNullOrEmpty(_listcategory.title))
                            {
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Images");
                            }
                            foreach (SPList List in _Web.Lists)
                            {
                                if (List.BaseTemplate == SPListTemplateType.PictureLibrary)
                                {
                                    LoadListItemDataFromList(List, _listcategory, _Category);
                                }
                            }
                            break;
                        default:

                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are always traced but rethrown only when Common.THROW_ERR is set;
                    // otherwise the caller goes on with its remaining webs.
                    SPDiagnosticsService.Local.WriteTrace(LogMessages.EXECUTION_ERROR_ID, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Monitorable, EventSeverity.Error),
                                    TraceSeverity.Monitorable, MethodBase.GetCurrentMethod().Name + ":" + ex.ToString(), ex);
                    if (Common.THROW_ERR) throw;
                }
            }
        }
    }
}
