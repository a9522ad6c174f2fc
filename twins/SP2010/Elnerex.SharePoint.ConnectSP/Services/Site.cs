/*
 * Site-level JSON operations that describe webs and gather lists by category. GetSubWebs takes the
 * request's SPContext web as the parent and adds the subwebs the current user can see. GetSiteData
 * opens the web at the requested URL. For each requested category name it builds a listcategory by
 * passing that web and each direct child web through LoadCategoryItemsFromWeb, which picks lists
 * by template or base type and hands each one to LoadListItemDataFromList. Errors inside the
 * category loop are traced and rethrown only when Common.THROW_ERR is set, while GetSubWebs always
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Reflection;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]

    public partial class Site : ISite
    {
        /// <summary>
        /// Builds the parent description from the context web, which SharePoint owns and which is
        /// therefore not disposed here.
        /// </summary>
        public CSPSiteInfo GetSubWebs()
        {
            try
            {
                var cspSiteInfo = new CSPSiteInfo();
                cspSiteInfo.parent = CSPSite.GetCSPSite(SPContext.Current.Web);

                // Creates the child list only when the new CSPSiteInfo does not already supply
                // one.
                if (cspSiteInfo.children == null)
                {
                    cspSiteInfo.children = new List<CSPSite>();
                }

                // GetSubwebsForCurrentUser returns only subwebs the caller can access; the using
                // block disposes each one right after GetCSPSite has read it.
                foreach (SPWeb web in SPContext.Current.Web.GetSubwebsForCurrentUser())
                {
                    using (web)
                    {
                        cspSiteInfo.children.Add(CSPSite.GetCSPSite(web));
                    }
                }

                return cspSiteInfo;
            }
            catch (Exception ex)
            {
                SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;
                diagnosticsService.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
                                              new SPDiagnosticsCategory("Elnerex",
                                                                        TraceSeverity.Unexpected,
                                                                        EventSeverity.ErrorCritical),
                                              TraceSeverity.Unexpected,
                                              MethodBase.GetCurrentMethod().Name + ":" +
                                              ex, new object[] { ex });

                // Unlike GetSiteData, this always rethrows after tracing, so the client receives a
                // fault.
                throw;
            }
        }

        /// <summary>
        /// Fills and returns the same siteexplorer: one listcategory for each category name,
        /// gathered from the web at url and from its direct child webs.
        /// </summary>
        public siteexplorer GetSiteData(siteexplorer siteexplorer)
        {
            // A null request returns null without opening any site.
            if (siteexplorer == null)
            {
                return null;
            }

            string siteUrl = siteexplorer.url;

            if (!siteUrl.ToLower().StartsWith("http"))
            {
                // HttpContext.Current is only available when the host runs WCF in ASP.NET
                // compatibility mode, which the class attribute allows but does not turn on.
                siteUrl = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + siteUrl;
            }

            // Any listcategories sent by the client are discarded; the response holds only
            // categories built here.
            siteexplorer.listcategories = new Collection<listcategory>();

            Collection<string> categories = siteexplorer.categories;
            // Both switches are turned off so access-denied errors surface as exceptions; opening
            // the site or web is not inside any try, so failures there propagate directly.
            SPSecurity.CatchAccessDeniedException = false;
            using (SPSite site = new SPSite(siteUrl))
            {
                site.CatchAccessDeniedException = false;
                using (SPWeb web = site.OpenWeb())
                {
                    try
                    {
                        listcategory lc;

                        foreach (string category in categories)
                        {
                            // Each category starts with its name as type and an empty lists
                            // dictionary; LoadCategoryItemsFromWeb fills in its title.
                            lc = new listcategory { type = category, lists = new Dictionary<string, list>() };
                            try
                            {
                                // The inner catch records the message and rethrows only under
                                // THROW_ERR, so the outer catch, which also traces the error, runs
                                // only in that mode and then rethrows again.
                                try
                                {
                                    LoadCategoryItemsFromWeb(web, category, lc);

                                    // Only one level of child webs is searched; each child web is
                                    // disposed as soon as its lists are loaded.
                                    var webs = web.Webs;
                                    foreach (SPWeb childweb in webs)
                                    {
                                        using (childweb)
                                            LoadCategoryItemsFromWeb(childweb, category, lc);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    lc.message = ex.Message;
                                    if (Common.THROW_ERR)
                                        throw;
                                }
                            }
                            catch (Exception ex)
                            {
                                lc.message = ex.Message;

                                SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;
                                diagnosticsService.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
                                                              new SPDiagnosticsCategory("Elnerex",
                                                                                        TraceSeverity.Unexpected,
                                                                                        EventSeverity.ErrorCritical),
                                                              TraceSeverity.Unexpected,
                                                              MethodBase.GetCurrentMethod().Name + ":" +
                                                              ex, new object[] { ex });

                                if (Common.THROW_ERR)
                                    throw;
                            }

                            // The category is added even after a swallowed failure, carrying its
                            // message, so the response keeps one entry per requested category, in
                            // request order.
                            siteexplorer.listcategories.Add(lc);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the per-category handling, such as a null
                        // categories collection, and anything rethrown under THROW_ERR; categories
                        // already added stay in the response.
                        siteexplorer.message = ex.Message;

                        SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;
                        diagnosticsService.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
                                                      new SPDiagnosticsCategory("Elnerex",
                                                                                TraceSeverity.Unexpected,
                                                                                EventSeverity.ErrorCritical),
                                                      TraceSeverity.Unexpected,
                                                      MethodBase.GetCurrentMethod().Name + ":" +
                                                      ex, new object[] { ex });

                        if (Common.THROW_ERR)
                            throw;
                    }
                }
            }

            return siteexplorer;
        }

        /// <summary>
        /// Runs a cross-list query on Web and merges its rows into ExistingListData. It first adds,
        /// by name, any column the existing table lacks, using the query's data type: existing
        /// Title plus returned Title and Created adds Created. AcceptChanges then marks every
        /// merged row unchanged. The passed-in table is modified and returned.
        /// </summary>
        private DataTable GetListData(SPWeb Web, SPSiteDataQuery Query, DataTable ExistingListData)
        {
            DataTable tbListData = Web.GetSiteData(Query);

            DataColumnCollection dataColumns = tbListData.Columns;
            DataColumnCollection ExistingListDataColumns = ExistingListData.Columns;

            foreach (DataColumn dataColumn in dataColumns)
            {
                if (!ExistingListDataColumns.Contains(dataColumn.ColumnName))
                {
                    ExistingListData.Columns.Add(dataColumn.ColumnName, dataColumn.DataType);
                }
            }

            ExistingListData.Merge(tbListData);
            ExistingListData.AcceptChanges();

            return ExistingListData;
        }

        /// <summary>
        /// Describes each list by id and title and copies up to 500 of its items, each with its id,
        /// title, URL and Properties as contents.
        /// </summary>
        private List<list> GetListInfo(SPListCollection Lists)
        {
            List<list> ret = new List<list>();

            list l;
            item i;
            foreach (SPList splist in Lists)
            {
                l = new list();
                l.id = splist.ID.ToString();
                l.name = splist.Title;

                SPQuery spq = new SPQuery();
                spq.RowLimit = 500;
                SPListItemCollection litems = splist.GetItems(spq);

                foreach (SPListItem litem in litems)
                {
                    i = new item();
                    i.id = litem.ID;
                    i.title = litem.Title;
                    i.itemUrl = litem.Url;
                    i.contents = litem.Properties;

                    // Tags each item's contents with the web title and list title joined by a
                    // backslash, e.g. "Team\Tasks".
                    i.contents.Add("mj_suffix", Lists.Web.Title + "\\" + splist.Title);

                    l.items.Add(i);
                }

                ret.Add(l);
            }

            return ret;
        }

        /// <summary>
        /// Adds the lists of one web that match the category name to _listcategory through
        /// LoadListItemDataFromList. The title is set from a localized resource only if none is set
        /// yet, so later child webs keep the first web's title. An unknown category name matches no
        /// case and changes nothing.
        /// </summary>
        private void LoadCategoryItemsFromWeb(SPWeb _Web, string _Category, listcategory _listcategory)
        {
            // _Web is the caller's: the caller disposes it
            {
                try
                {
                    // Limits the web's Lists collection to lists the current user can access.
                    _Web.Lists.ListsForCurrentUser = true;

                    switch (_Category)
                    {
                        case "Documents":
                            if (string.IsNullOrEmpty(_listcategory.title))
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Documents");

                            // Documents is the only category that skips hidden lists; it takes
                            // document libraries and web page libraries.
                            foreach (SPList l in _Web.Lists)
                            {
                                if (!l.Hidden)
                                {
                                    if (l.BaseTemplate == SPListTemplateType.DocumentLibrary ||
                                        l.BaseTemplate == SPListTemplateType.WebPageLibrary)
                                        LoadListItemDataFromList(l, _listcategory, _Category);
                                }
                            }
                            break;

                        case "Tasks":
                            if (string.IsNullOrEmpty(_listcategory.title))
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Tasks");

                            foreach (SPList l in _Web.Lists)
                            {
                                // Besides the Tasks template, lists whose template id is 150 or
                                // 1200 are accepted, compared as raw integers.
                                if (l.BaseTemplate == SPListTemplateType.Tasks ||
                                    (int)l.BaseTemplate == 150 ||
                                    (int)l.BaseTemplate == 1200)
                                    LoadListItemDataFromList(l, _listcategory, _Category);
                            }
                            break;

                        case "Calendar":
                            if (string.IsNullOrEmpty(_listcategory.title))
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Calendar");

                            foreach (SPList l in _Web.Lists)
                            {
                                if (l.BaseTemplate == SPListTemplateType.Events)
                                    LoadListItemDataFromList(l, _listcategory, _Category);
                            }
                            break;

                        case "Issues":
                            if (string.IsNullOrEmpty(_listcategory.title))
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Issues");

                            // Issues selects lists by base type through GetListsOfType instead of
                            // by template on the Lists collection.
                            foreach (SPList l in _Web.GetListsOfType(SPBaseType.Issue))
                            {
                                LoadListItemDataFromList(l, _listcategory, _Category);
                            }
                            break;

                        case "Announcements":
                            if (string.IsNullOrEmpty(_listcategory.title))
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Announcements");

                            foreach (SPList l in _Web.Lists)
                            {
                                if (l.BaseTemplate == SPListTemplateType.Announcements)
                                    LoadListItemDataFromList(l, _listcategory, _Category);
                            }
                            break;

                        case "Hyperlinks":
                            if (string.IsNullOrEmpty(_listcategory.title))
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Hyperlinks");

                            foreach (SPList l in _Web.Lists)
                            {
                                if (l.BaseTemplate == SPListTemplateType.Links)
                                    LoadListItemDataFromList(l, _listcategory, _Category);
                            }
                            break;

                        case "Images":
                            if (string.IsNullOrEmpty(_listcategory.title))
                                _listcategory.title = Localization.GetResourceString("SPListCategory_Images");

                            foreach (SPList l in _Web.Lists)
                            {
                                if (l.BaseTemplate == SPListTemplateType.PictureLibrary)
                                    LoadListItemDataFromList(l, _listcategory, _Category);
                            }
                            break;
                    }

                }
                catch (Exception ex)
                {
                    // A failure partway leaves the lists already added in the category; the error
                    // is traced and rethrown only under THROW_ERR.
                    SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;
                    diagnosticsService.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
                                                  new SPDiagnosticsCategory("Elnerex",
                                                                            TraceSeverity.Unexpected,
                                                                            EventSeverity.ErrorCritical),
                                                  TraceSeverity.Unexpected,
                                                  MethodBase.GetCurrentMethod().Name + ":" +
                                                  ex, new object[] { ex });

                    if (Common.THROW_ERR)
                        throw;
                }
            }
        }

    }
}
