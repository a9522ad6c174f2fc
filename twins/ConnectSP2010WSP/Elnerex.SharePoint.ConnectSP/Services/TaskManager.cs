/*
 * Reads, creates, updates and searches task items in SharePoint lists for the current SharePoint
 * user, passing data as TaskItem, TaskItems and CSPTask payloads. Add and update open the site
 * with that user's token and hand each item to a writer. The writer resolves field IDs through
 * GetFieldID, writes and saves the values, then calls AssignItemInfoFromSP so the payload mirrors
 * what was stored. The Guid field IDs and SPFieldMissingList are shared instance state: resolved
 * IDs overwrite the fields, and missing-field titles collect until AddMissingFieldInfo reports
 * them and releases the list. Failures land in isSuccess, message and errorCode, and the public
 * methods rethrow them when Common.THROW_ERR is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Collections.ObjectModel;
using System.Web;
using System.Globalization;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Security;
using System.Configuration;
using System.Web.Security;


namespace Elnerex.SharePoint.ConnectSP.Services
{
    /// <summary>
    /// Keeps no state between calls beyond the field-ID fields and the missing-field list below;
    /// every public method opens its own SPSite and SPWeb in using blocks and disposes them before
    /// returning.
    /// </summary>
    internal class TaskManager
    {
        #region Private Fields
        //caml internal names and display ids
        private const string TITLE = "Title";
        /// <summary>
        /// The Guid fields start as the built-in field IDs and are not constant because each
        /// GetFieldID call stores its result back into them. After one list has been handled, a
        /// field holds the ID found there, or Guid.Empty, and that value is tried first for the
        /// next item. A stored Guid.Empty makes the next lookup by ID fail and fall back to the
        /// internal name.
        /// </summary>
        private Guid TITLE_ID = SPBuiltInFieldId.Title;

        private const string DESCRIPTION = "Body";
        private Guid DESCRIPTION_ID = SPBuiltInFieldId.Body;

        private const string START_DATE = "StartDate";
        private Guid START_DATE_ID = SPBuiltInFieldId.StartDate;

        private const string DUE_DATE = "DueDate";
        private Guid DUE_DATE_ID = SPBuiltInFieldId.TaskDueDate;

        private const string PERCENT_COMPLETE = "PercentComplete";
        private Guid PERCENT_COMPLETE_ID = SPBuiltInFieldId.PercentComplete;

        private const string ASSIGNED_TO = "AssignedTo";
        private Guid ASSIGNED_TO_ID = SPBuiltInFieldId.AssignedTo;

        private const string PRIORITY = "Priority";
        private Guid PRIORITY_ID = SPBuiltInFieldId.Priority;

        private const string CREATED_BY = "Author";
        private Guid CREATED_BY_ID = SPBuiltInFieldId.Author;

        private const string MODIFIED_BY = "Editor";
        private Guid MODIFIED_BY_ID = SPBuiltInFieldId.Editor;

        private const string CREATED_DATE = "Created";
        private Guid CREATED_DATE_ID = SPBuiltInFieldId.Created;

        private const string MODIFIED_DATE = "Modified";
        private Guid MODIFIED_DATE_ID = SPBuiltInFieldId.Modified;

        private const string STATUS = "Status";
        private Guid STATUS_ID = SPBuiltInFieldId.TaskStatus;

        /// <summary>
        /// Sentinel that SetPriorityText writes into priorityText during updates;
        /// UpdateTaskItemToSharePoint compares against it and skips writing the priority field when
        /// it matches.
        /// </summary>
        private const string INVALID_PRIORITY = "MJ-INVALID-PRIORITY-TAG";

        /// <summary>
        /// Localized field titles used only as entries in SPFieldMissingList, so the missing-field
        /// report shows user-facing names rather than internal names; they are read from resources
        /// when the instance is constructed.
        /// </summary>
        private string PrioFieldTitle = Localization.GetResourceString("SendTask_Priority");
        private string StartDateFieldTitle = Localization.GetResourceString("SendTask_StartDate");
        private string DueDateFieldTitle = Localization.GetResourceString("SendTask_DueDate");
        private string PercentCompleteFieldTitle = Localization.GetResourceString("SendTask_PercentComplete");
        private string DescFieldTitle = Localization.GetResourceString("SendTask_Description");

        /// <summary>
        /// Titles of fields that a write needed but the target list lacks, collected across every
        /// item of one add or update call, each title once thanks to the Contains guards.
        /// AddMissingFieldInfo reports them, then clears the list and sets it to null, so one
        /// TaskManager instance serves a single add or update call.
        /// </summary>
        private ArrayList SPFieldMissingList = new ArrayList();


        /// <summary>
        /// Service error codes
        /// </summary>
        private enum ErrorCode
        {
            /// <summary>
            /// Values are cast to int and stored in a payload's errorCode: negative values mark
            /// access or unknown failures, zero success, and positive values failed or partly
            /// applied writes, cross-site URLs included.
            /// </summary>
            Unknown = -2,
            AccessIssue = -1,

            Success = 0,

            UpdateFailure = 1,
            AddFailure = 2,
            UpdateItemFailure = 3, // Item was successufully Updated but something else failed.
            SPFieldMissing = 4, // Item was succeessfully Updated but some fields missing in SharePoint list
            /// <summary>
            /// Set when a site URL cannot be opened in GetTaskItems, by
            /// IsItemInCurrentWebApplication when an item lies outside this web application, and
            /// for sites that fail to open in SearchTasks.
            /// </summary>
            CrossDomain = 9
        }

        /// <summary>
        /// Chooses behaviour in SetPriorityText and AddMissingFieldInfo: Add and Update differ in
        /// how an absent or out-of-range priority is handled and in how missing fields are worded.
        /// </summary>
        private enum ServiceAction
        {
            Add,
            Update,
            Search
        }
        #endregion

        #region Internal Functions
        /// <summary>
        /// Returns a Hashtable from list ID string to list title for each task or Gantt task list
        /// the current user can see in the web at webUrl. With requireEditPermissions set, lists
        /// where the user cannot add items are left out. On failure the table is still returned,
        /// with one extra entry under the empty key whose value is the error text.
        /// </summary>
        public Hashtable GetTasks(string webUrl, bool requireEditPermissions)
        {
            // Turned off so that access denial surfaces as UnauthorizedAccessException for the
            // catch below instead of being handled by SharePoint; the previous setting is put back
            // in the finally block.
            bool catchAccessDeniedTmp = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            Hashtable listCollection = new Hashtable();

            try
            {
                //trim trailig back slash if any
                if (webUrl.EndsWith("/"))
                {
                    // For example a URL ending in '/sites/team/' becomes '/sites/team', which lets
                    // the comparison with currentWeb.Url below match, since SPWeb.Url carries no
                    // trailing slash.
                    webUrl = webUrl.Substring(0, webUrl.Length - 1);
                }

                using (SPSite currentSite = new SPSite(webUrl))
                {
                    using (SPWeb currentWeb = currentSite.OpenWeb())
                    {
                        // OpenWeb on an SPSite built from a URL opens the web that URL resolves
                        // to; when that web's URL differs from the requested one, ignoring case,
                        // the URL is rejected by throwing the localized invalid-web message, which
                        // the generic catch turns into the error entry.
                        if (!currentWeb.Url.ToLower().Equals(webUrl.ToLower()))
                        {
                            throw new System.Exception(Localization.GetResourceString("SendTasks_InvalidWeb"));
                        }
                        SPListCollection lists = currentWeb.Lists;

                        // Limits the enumeration to lists the current user has permission to see,
                        // so lists hidden from the user never reach the Hashtable.
                        lists.ListsForCurrentUser = true;

                        foreach (SPList list in lists)
                        {
                            // Only lists built from the Tasks or GanttTasks templates qualify;
                            // other lists that happen to have task-like fields are not returned.
                            if (list.BaseTemplate == SPListTemplateType.Tasks || list.BaseTemplate == SPListTemplateType.GanttTasks)
                            {
                                if (!requireEditPermissions || list.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                                {
                                    // Keys are list GUIDs in string form, unique within one web,
                                    // so Add cannot meet a duplicate key here.
                                    listCollection.Add(list.ID.ToString(), list.Title);
                                }

                            }
                        }
                    }
                }
                return listCollection;
            }
            catch (System.IO.FileNotFoundException fe)
            {
                // SPSite throws FileNotFoundException when no site exists at the URL; the error
                // text goes under the empty key, and the table holds nothing else because the site
                // open fails before any list is read.
                listCollection.Add("", Localization.GetResourceString("SendTasks_InvalidWeb"));
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, fe);

                // When Common.THROW_ERR is set the exception propagates after tracing and the
                // finally still restores the access-denied setting; otherwise the table with the
                // error entry is returned at the end of the method.
                if (Common.THROW_ERR)
                    throw;
            }
            catch (UnauthorizedAccessException ua)
            {
                // Reached when the user lacks rights to the site or to a list; because
                // CatchAccessDeniedException is off, SharePoint raises this exception instead of
                // handling the denial itself.
                listCollection.Add("", Localization.GetResourceString("SendTask_NoAccess"));
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ua);

                if (Common.THROW_ERR)
                    throw;
            }
            catch (System.Exception e)
            {
                // Any other failure, including the invalid-web exception thrown above, is reported
                // with its own message under the empty key, next to any lists already collected.
                listCollection.Add("", e.Message);
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                //revert to what it was 
                SPSecurity.CatchAccessDeniedException = catchAccessDeniedTmp;
            }
            // Reached only after one of the catch blocks swallowed the error.
            return listCollection;
        }

        /// <summary>
        /// Refreshes each TaskItem in the collection from its stored list item, located by
        /// spSiteURL, spListID and spItemID. Items are grouped by site URL so each site is opened
        /// once with the current user's token. Per-item problems go into that item's isSuccess and
        /// message, site-level problems are copied onto every item of the site's group, and the
        /// collection itself is marked failed only when something outside the per-site handling
        /// throws.
        /// </summary>
        public TaskItems GetTaskItems(TaskItems itemCollection)
        {
            Hashtable listCollection = new Hashtable();
            ArrayList itemsList = null;
            SPListItem itemPointer = null;

            bool catchAccessDeniedTmp = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;

            try
            {

                //oraganize list
                //group list into same web collection together
                foreach (TaskItem myitem in itemCollection.items)
                {
                    // Groups items by the exact spSiteURL string: for items on sites A, B, A the
                    // table ends as A with the first and third item and B with the second. URLs
                    // that differ only in case or a trailing slash form separate groups and open
                    // the site twice.
                    if (!listCollection.ContainsKey(myitem.spSiteURL))
                    {
                        //first item
                        itemsList = new ArrayList();
                        itemsList.Add(myitem);
                        listCollection.Add(myitem.spSiteURL, itemsList);
                    }
                    else
                    {
                        itemsList = (ArrayList)listCollection[myitem.spSiteURL];
                        itemsList.Add(myitem);
                    }
                }

                //initialize new web

                SPUser currentUser = GetCurrentUser();

                // spList and myQuery are reassigned for every item; the SPQuery created here is
                // replaced before it is used.
                SPList spList;
                SPQuery myQuery = new SPQuery();

                // Only values are read while iterating the keys, so the Hashtable is not modified
                // during enumeration; the group lists are emptied in the finally below, not
                // removed from the table.
                foreach (string url in listCollection.Keys)
                {
                    itemsList = (ArrayList)listCollection[url];
                    try
                    {
                        try
                        {
                            // Opening with the current user's token makes every read below run
                            // under that user's permissions.
                            using (SPSite mysite = new SPSite(url, currentUser.UserToken))
                            {
                                using (SPWeb currentWeb = mysite.OpenWeb())
                                {

                                    currentWeb.Lists.ListsForCurrentUser = true;
                                    foreach (TaskItem item in itemsList)
                                    {
                                        //set list ID:
                                        try
                                        {
                                            // A malformed spListID makes new Guid throw
                                            // FormatException and an unknown list makes the
                                            // indexer throw; both land in the generic catch below
                                            // and report the no-access message.
                                            spList = currentWeb.Lists[new Guid(item.spListID)];

                                            // A null list is reported as no permission without
                                            // tracing or rethrowing.
                                            if (spList != null)
                                            {

                                                // The item ID is an int from the payload, so it can
                                                // be put into the CAML without escaping; for example
                                                // spItemID 42 yields a Where clause matching ID
                                                // equal to 42 as a Counter value.
                                                myQuery = new SPQuery();

                                                //query for a list item with the specified ID
                                                myQuery.Query = "<Where><Eq><FieldRef Name=\"ID\" /><Value Type=\"Counter\">"
                                                  + item.spItemID + "</Value></Eq></Where>";
                                                // At most one row can match an ID; Scope=Recursive
                                                // also finds items that sit inside folders.
                                                myQuery.RowLimit = 1;
                                                myQuery.ViewAttributes = "Scope=\"Recursive\"";
                                                try
                                                {
                                                    try
                                                    {
                                                        //get hold of the list item itself from the returned list
                                                        itemPointer = spList.GetItems(myQuery)[0];
                                                        // Indexing [0] on an empty result throws rather than
                                                        // returning null, so the missing-item case is
                                                        // normally handled by the catch below.
                                                        if (itemPointer == null)
                                                        {
                                                            throw new Exception(Localization.GetResourceString("SendTask_ItemNotFound").
                                                                Replace("{0}", item.title));
                                                        }
                                                    }
                                                    catch
                                                    {
                                                        // Any failure to obtain the item, whether it is
                                                        // absent or hidden from the user, sets errorCode to
                                                        // AccessIssue and rethrows a not-found message with
                                                        // the item title in place of {0}.
                                                        item.errorCode = (int)ErrorCode.AccessIssue;
                                                        throw new Exception(Localization.GetResourceString("SendTask_ItemNotFound").
                                                                Replace("{0}", item.title));
                                                    }


                                                    // Copies the stored values back into the payload;
                                                    // AssignItemInfoFromSP decides how empty or absent
                                                    // fields are represented.
                                                    AssignItemInfoFromSP(itemPointer, item);
                                                    item.isSuccess = true;
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failure for one item is recorded on it and the
                                                    // loop carries on with the rest of the group.
                                                    item.isSuccess = false;
                                                    item.message = ex.Message;
                                                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);

                                                    if (Common.THROW_ERR)
                                                        throw;
                                                }
                                            }
                                            else
                                            {
                                                item.isSuccess = false;
                                                item.message = Localization.GetResourceString("SendTask_NoPermission");
                                            }
                                        }

                                        catch (UnauthorizedAccessException ue)
                                        {
                                            item.isSuccess = false;
                                            item.message = Localization.GetResourceString("SendTask_NoPermission");
                                            Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ue);

                                            if (Common.THROW_ERR)
                                                throw;
                                        }
                                        catch (Exception e)
                                        {
                                            item.isSuccess = false;
                                            item.message = Localization.GetResourceString("SendTask_NoAccess");
                                            Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                                            if (Common.THROW_ERR)
                                                throw;
                                        }
                                    }
                                }
                            }

                        }
                        catch (System.Threading.ThreadAbortException)
                        {
                            //special case
                            if (Common.THROW_ERR)
                                throw;
                            // Only items whose isSuccess is still false get the access error;
                            // items refreshed before the abort keep their results.
                            foreach (TaskItem item in itemsList)
                            {
                                if (!item.isSuccess)
                                {
                                    item.errorCode = (int)ErrorCode.AccessIssue;
                                    item.isSuccess = false;
                                    item.message = Localization.GetResourceString("SendTask_NoAccess");
                                }
                            }
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            if (Common.THROW_ERR)
                                throw;
                            // A site that cannot be found marks every item of the group as
                            // cross-domain, overwriting any earlier per-item result.
                            foreach (TaskItem item in itemsList)
                            {
                                item.errorCode = (int)ErrorCode.CrossDomain;
                                item.isSuccess = false;
                                item.message = Localization.GetResourceString("SendTask_CrossDomainSiteUrl");
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            if (Common.THROW_ERR)
                                throw;
                            foreach (TaskItem item in itemsList)
                            {
                                // Site-level access denial gives every item of the group the
                                // no-access message but leaves errorCode unchanged.
                                item.isSuccess = false;
                                item.message = Localization.GetResourceString("SendTask_NoAccess");
                            }
                        }
                        catch (System.Exception e)
                        {
                            Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);
                            if (Common.THROW_ERR)
                                throw;
                            // Any other site-level failure copies its message onto each item of
                            // the group after tracing it.
                            foreach (TaskItem item in itemsList)
                            {
                                item.isSuccess = false;
                                item.message = e.Message;
                            }
                        }
                    }
                    finally
                    {
                        // Emptying the group list after each site lets the next iteration start
                        // clean; the TaskItem objects stay referenced by itemCollection.items.
                        if (itemsList != null)
                        {
                            itemsList.Clear();
                            itemsList = null;
                        }
                    }
                }
                // The collection reports success once all groups were processed, even when
                // individual items failed, so callers must inspect each item's isSuccess.
                itemCollection.isSuccess = true;
                itemCollection.message = "";

            }
            catch (System.Exception e)
            {
                // Only errors escaping the per-site handling arrive here, for example when
                // GetCurrentUser cannot read the current user; error receives the full exception
                // text while message gets the short one.
                itemCollection.isSuccess = false;
                itemCollection.message = e.Message;
                itemCollection.error = e.ToString();

                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                // Clears the grouping table; the same finally restores the access-denied setting
                // saved at the start.
                if (listCollection != null)
                {
                    listCollection.Clear();
                    listCollection = null;
                }

                SPSecurity.CatchAccessDeniedException = catchAccessDeniedTmp;
            }
            return itemCollection;
        }

        /// <summary>
        /// Collects the distinct priority choice texts from the priority fields of the listed task
        /// lists across the given sites, in first-seen order. A site whose lists is null is scanned
        /// with GetAllListsFromWeb, and that result is written back into the site object. Per-list
        /// failures skip that list silently unless THROW_ERR is set.
        /// </summary>
        public List<string> GetPriorities(List<site> sites)
        {
            List<string> priorities = new List<string>();

            bool catchAccessDeniedTmp = SPSecurity.CatchAccessDeniedException;

            // Unlike the other entry points, access denial is left for SharePoint to handle during
            // this scan; the old setting is restored in the finally.
            SPSecurity.CatchAccessDeniedException = true;

            try
            {
                foreach (site _site in sites)
                {
                    using (SPSite mysite = new SPSite(_site.url))
                    {
                        using (SPWeb myweb = mysite.OpenWeb())
                        {
                            if (_site.lists == null)
                            {
                                //scan for all lists
                                _site.lists = GetAllListsFromWeb(myweb);
                            }
                            foreach (list _list in _site.lists)
                            {
                                try
                                {
                                    // A bad list ID or an inaccessible list throws here, and only
                                    // that list is skipped.
                                    SPList splist = myweb.Lists[new Guid(_list.id)];
                                    Guid fieldID;
                                    try
                                    {
                                        // Resolves by the built-in Priority ID first and by
                                        // internal name second; Guid.Empty means the list has no
                                        // priority field and contributes nothing.
                                        fieldID = GetFieldID(splist, PRIORITY, SPBuiltInFieldId.Priority);
                                        if (!fieldID.Equals(Guid.Empty))
                                        {
                                            // SPFieldChoice derives from SPFieldMultiChoice, so
                                            // the cast covers ordinary choice fields; a field of
                                            // any other type makes the cast throw and the list is
                                            // skipped.
                                            foreach (string p in ((SPFieldMultiChoice)splist.Fields[fieldID]).Choices)
                                            {
                                                // Keeps the first occurrence only: lists with
                                                // choices A, B and B, C give A, B, C.
                                                if (!priorities.Contains(p))
                                                {
                                                    priorities.Add(p);
                                                }
                                            }
                                        }
                                    }
                                    catch (System.Exception)
                                    {
                                        if (Common.THROW_ERR)
                                            throw;
                                    }
                                }
                                catch (System.Exception)
                                {
                                    if (Common.THROW_ERR)
                                        throw;
                                }
                            }

                        }
                    }
                }
            }
            catch (System.Exception)
            {
                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = catchAccessDeniedTmp;
            }
            return priorities;
        }

        /// <summary>
        /// Creates one task item in the list named by item.spListID on the web at item.spSiteURL,
        /// acting as the current user. Whatever happens, the finally appends the missing-field
        /// information gathered during the write to the item's message, which also releases
        /// SPFieldMissingList.
        /// </summary>
        internal void AddToSharePoint(TaskItem item)
        {
            SPUser user = null;
            try
            {
                // An empty URL becomes the invalid-web error before any SharePoint object is
                // opened.
                if (String.IsNullOrEmpty(item.spSiteURL))
                {
                    throw new System.Exception(Localization.GetResourceString("SendTasks_InvalidWeb"));
                }

                //trim trailig back slash if any
                if (item.spSiteURL.EndsWith("/"))
                {
                    // Drops one trailing slash so the URL has the same form as SPWeb.Url.
                    item.spSiteURL = item.spSiteURL.Substring(0, item.spSiteURL.Length - 1);
                }

                user = GetCurrentUser();
                using (SPSite rootSite = new SPSite(item.spSiteURL, user.UserToken))
                {
                    using (SPWeb currentWeb = rootSite.OpenWeb())
                    {
                        // The list must be named by GUID; an unknown or malformed ID throws into
                        // the catch below, which records the message on the item.
                        SPList List = currentWeb.Lists[new Guid(item.spListID)];
                        // Set on this SPWeb so the item write that AddTaskItemToSharePoint
                        // performs through lists of this web is accepted.
                        currentWeb.AllowUnsafeUpdates = true;
                        //assign the right url and id
                        item.spListID = List.ID.ToString();
                        item.spSiteURL = currentWeb.Url;

                        AddTaskItemToSharePoint(List, item, user);
                    }
                }

            }
            catch (System.Exception e)
            {
                item.isSuccess = false;
                item.message = e.Message;
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                // Runs after success and failure alike: missing-field titles are appended to
                // item.message and errorCode becomes SPFieldMissing when any were collected.
                AddMissingFieldInfo(item, ServiceAction.Add);
                user = null;
            }
        }

        /// <summary>
        /// Creates every item of the collection in one list of the web at itemCollection.webUrl,
        /// chosen by listID when present and by list title otherwise. Each item goes through
        /// AddTaskItemToSharePoint, so one item's failure stays on that item and the loop
        /// continues. Missing fields from all items are merged into one collection-level report in
        /// the finally.
        /// </summary>
        internal void AddToSharePoint(TaskItems itemCollection)
        {
            SPUser user = null;
            try
            {
                if (String.IsNullOrEmpty(itemCollection.webUrl))
                {
                    throw new System.Exception(Localization.GetResourceString("SendTasks_InvalidWeb"));
                }

                //trim trailig back slash if any
                if (itemCollection.webUrl.EndsWith("/"))
                {
                    itemCollection.webUrl = itemCollection.webUrl.Substring(0, itemCollection.webUrl.Length - 1);
                }

                user = GetCurrentUser();
                using (SPSite rootSite = new SPSite(itemCollection.webUrl, user.UserToken))
                {
                    using (SPWeb currentWeb = rootSite.OpenWeb())
                    {
                        SPList List = null;

                        // An empty listID selects the list by its title; the title indexer throws
                        // when no list has that title, which ends in the catch below.
                        if (String.IsNullOrEmpty(itemCollection.listID))
                        {
                            List = currentWeb.Lists[itemCollection.listName];
                        }
                        else
                        {
                            List = currentWeb.Lists[new Guid(itemCollection.listID)];
                        }

                        currentWeb.AllowUnsafeUpdates = true;

                        //pass back list Url
                        itemCollection.listUrl = currentWeb.Url + "/" + List.RootFolder.Url;

                        foreach (TaskItem item in itemCollection.items)
                        {
                            //assign listID
                            //in case of name based task itemCollection, this ensures that same list is used
                            //for all files
                            item.spListID = List.ID.ToString();
                            // Every item is pointed at the same list and web, whatever spListID
                            // and spSiteURL it arrived with.
                            item.spSiteURL = currentWeb.Url;
                            AddTaskItemToSharePoint(List, item, user);
                        }
                        // Collection success is set even when some items failed; per-item outcomes
                        // stay on each TaskItem.
                        itemCollection.isSuccess = true;
                        itemCollection.message = "";
                    }
                }
            }
            catch (System.Exception e)
            {
                itemCollection.isSuccess = false;
                itemCollection.message = e.Message;
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
                // Spreads the collection error to items with no outcome of their own: an item
                // already marked successful or already carrying a message is left untouched.
                // Failures while doing so are swallowed unless THROW_ERR is set.
                try
                {
                    foreach (TaskItem item in itemCollection.items)
                    {
                        //assign same error message to all items.
                        //don't override item specific message.
                        if (!item.isSuccess && string.IsNullOrEmpty(item.message))
                        {
                            item.message = e.Message;
                        }
                    }
                }
                catch (System.Exception)
                {
                    if (Common.THROW_ERR)
                        throw;
                }
            }
            finally
            {
                // Merges the missing-field titles collected across all items into
                // itemCollection.missingFields or error, then releases SPFieldMissingList.
                AddMissingFieldInfo(itemCollection, ServiceAction.Add);
                user = null;
            }
        }

        /// <summary>
        /// Writes one new list item. Permission and assignee checks run before the item is created;
        /// each field is then resolved with GetFieldID and written only if present, otherwise its
        /// title goes into SPFieldMissingList. Nothing reaches SharePoint until SPItem.Update near
        /// the end. Conversion errors in optional fields are swallowed so the item is still saved
        /// without them, while permission, assignee and priority errors abort the item and are
        /// reported on it.
        /// </summary>
        private void AddTaskItemToSharePoint(SPList List, TaskItem item, SPUser CurrentUser)
        {
            try
            {
                // Checked against the list before anything is built; a failure throws the
                // no-permission message with the user's name in place of {0}, which the outer
                // catch stores on the item.
                if (!List.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                {
                    throw new System.Exception(Localization.GetResourceString("SendTask_NoPermission").
                        Replace("{0}", CurrentUser.Name));
                }


                //validate Resource
                ValidateUser(item.assignedTo ?? "");

                //new list item
                SPQuery QueryToFindNextListId = new SPQuery();
                // The query has no Where clause and serves only to obtain an item collection to
                // call Add on; RowLimit 1 keeps that collection small, and Add returns a new,
                // unsaved item.
                QueryToFindNextListId.ViewAttributes = "Scope=\"Recursive\"";
                QueryToFindNextListId.RowLimit = 1;
                SPListItem SPItem = List.GetItems(QueryToFindNextListId).Add();

                //add title
                TITLE_ID = GetFieldID(SPItem, TITLE, TITLE_ID);
                // GetFieldID runs before each write so the stored Guid fields follow the list at
                // hand; if Title cannot be resolved, writing with Guid.Empty throws and the whole
                // item fails in the outer catch.
                SPItem[TITLE_ID] = item.title;

                //add priority
                PRIORITY_ID = GetFieldID(SPItem, PRIORITY, PRIORITY_ID);

                if (!PRIORITY_ID.Equals(Guid.Empty))
                {
                    // SetPriorityText maps the numeric priority to a choice text through the
                    // list's priority field; with ServiceAction.Add an out-of-range value throws
                    // and ends the whole add.
                    SetPriorityText(List, item, ServiceAction.Add);
                    SPItem[PRIORITY_ID] = item.priorityText;
                }
                else if (!SPFieldMissingList.Contains(PrioFieldTitle))
                {
                    // Priority is reported missing whenever the list lacks the field, even if the
                    // client sent no priority.
                    SPFieldMissingList.Add(PrioFieldTitle);
                }
                //add ending Dates
                try
                {
                    START_DATE_ID = GetFieldID(SPItem, START_DATE, START_DATE_ID);
                    if (!START_DATE_ID.Equals(Guid.Empty))
                    {
                        // A null startDate becomes today's date; an empty string is not null and
                        // goes to the converter, where a failure is swallowed by the catch below
                        // and the start date stays unset.
                        if (item.startDate == null)
                        {
                            SPItem[START_DATE_ID] = DateTime.Today;
                        }
                        else
                        {
                            SPItem[START_DATE_ID] = Common.ConvertToDateTime(item.startDate,
                                Common.DateFormat.ShortDate);
                        }
                    }
                    else if (item.startDate != null && !SPFieldMissingList.Contains(StartDateFieldTitle))
                    {
                        // A missing start-date field is only reported when the client actually
                        // sent a start date.
                        SPFieldMissingList.Add(StartDateFieldTitle);
                    }
                }
                catch (Exception)
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                try
                {
                    // The due date is optional: nothing is written or reported when it is null or
                    // empty.
                    if (!String.IsNullOrEmpty(item.dueDate))
                    {
                        DUE_DATE_ID = GetFieldID(SPItem, DUE_DATE, DUE_DATE_ID);
                        if (!DUE_DATE_ID.Equals(Guid.Empty))
                        {
                            SPItem[DUE_DATE_ID] = Common.ConvertToDateTime(item.dueDate,
                                Common.DateFormat.ShortDate);
                        }
                        else if (!SPFieldMissingList.Contains(DueDateFieldTitle))
                        {
                            SPFieldMissingList.Add(DueDateFieldTitle);
                        }
                    }
                }
                catch (Exception)
                {
                    // A due date that fails to convert or write is dropped from the payload and
                    // the item is saved without it.
                    item.dueDate = null;

                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }
                //add precent complete & assigned to
                if (item.percentComplete != -1)
                {
                    // -1 means the client sent no percentage; any other value is written.
                    PERCENT_COMPLETE_ID = GetFieldID(SPItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);

                    if (!PERCENT_COMPLETE_ID.Equals(Guid.Empty))
                    {
                        // Number fields not shown as percentages, and non-number fields, receive
                        // the client value unchanged; after the save AssignItemInfoFromSP turns a
                        // stored fraction back into the 0 to 100 scale.
                        if (SPItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber &&
                            ((SPFieldNumber)SPItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
                        {
                            // if 70%, the client sends 70. percentcomplete field expects 70/100.
                            item.percentComplete = double.Parse(item.percentComplete.ToString()) / 100;
                        }

                        SPItem[PERCENT_COMPLETE_ID] = item.percentComplete;
                    }
                    else if (!SPFieldMissingList.Contains(PercentCompleteFieldTitle))
                    {
                        SPFieldMissingList.Add(PercentCompleteFieldTitle);
                    }
                }

                if (!String.IsNullOrEmpty(item.assignedTo))
                {
                    //assign Resource
                    ASSIGNED_TO_ID = GetFieldID(SPItem, ASSIGNED_TO, ASSIGNED_TO_ID);

                    if (!ASSIGNED_TO_ID.Equals(Guid.Empty))
                    {
                        // A value already in 'id;#text' form is passed through; a bare login such
                        // as DOM\a is prefixed with '-1;#'. ValidateUser has already checked above
                        // that the login resolves to a principal.
                        SPItem[ASSIGNED_TO_ID] = item.assignedTo.Contains(";#") ? item.assignedTo :
                            "-1;#" + item.assignedTo;
                    }
                    else if (!SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_Resource")))
                    {
                        // The resource title is read from resources both for the check and for the
                        // entry, the same text the update path uses.
                        SPFieldMissingList.Add(Localization.GetResourceString("SendTask_Resource"));
                    }
                }

                if (!String.IsNullOrEmpty(item.description))
                {
                    try
                    {
                        // The description is first passed through Common.SetSPHtml with the span,
                        // div and inline-style arguments, then HTML-decoded as it is written; any
                        // failure here empties description and the item is saved without it.
                        item.description = Common.SetSPHtml(item.description, "span", "div", "display:inline");
                        DESCRIPTION_ID = GetFieldID(SPItem, DESCRIPTION, DESCRIPTION_ID);

                        if (!DESCRIPTION_ID.Equals(Guid.Empty))
                        {
                            SPItem[DESCRIPTION_ID] = SPEncode.HtmlDecode(item.description);
                        }
                        else if (!SPFieldMissingList.Contains(DescFieldTitle))
                        {
                            SPFieldMissingList.Add(DescFieldTitle);
                        }
                    }
                    catch
                    {
                        item.description = "";
                        if (Common.THROW_ERR)
                        {
                            throw;
                        }
                    }
                }

                try
                {
                    // isSuccess is set before AssignItemInfoFromSP, so a problem while refreshing
                    // the payload, which that method only appends to message, does not undo the
                    // successful save.
                    SPItem.Update();
                    item.isSuccess = true;
                    AssignItemInfoFromSP(SPItem, item);
                }
                catch (System.Threading.ThreadAbortException te)
                {
                    // A failed save gets AddFailure; the errors caught by the outer catch below
                    // leave errorCode as it was.
                    item.errorCode = (int)ErrorCode.AddFailure;
                    item.isSuccess = false;
                    item.message = te.Message;
                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, te);

                    if (Common.THROW_ERR)
                        throw;
                }
                catch (System.Exception e)
                {
                    item.errorCode = (int)ErrorCode.AddFailure;
                    item.isSuccess = false;
                    item.message = e.Message;
                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                    if (Common.THROW_ERR)
                        throw;
                }
            }
            catch (System.Exception e)
            {
                // Errors thrown before the save, such as permission, assignee or priority
                // failures, end here: the item gets the message, and a warning naming the site
                // URL, list ID, list name and full exception is written through EventProvider.
                item.isSuccess = false;
                item.message = e.Message;

                string errorMsg = "Error in sending topic to SharePoint list. Details below.\r\n{0}\r\n{1}";
                EventProvider.WriteWarning(errorMsg.Replace("{0}", item.spSiteURL + ":ListID-" + item.spListID + ":ListName-" + item.spListName).
                            Replace("{1}", e.ToString()), LogMessages.SVC_ERROR_EVENTID);

                if (Common.THROW_ERR)
                    throw;
            }
        }

        /// <summary>
        /// Applies the payload to the existing list item identified by spSiteURL, spListID and
        /// spItemID, under the current user's token. Site-open problems become item messages: a
        /// site that cannot be found gives the invalid-web message only for URLs in this web
        /// application, and the cross-domain message otherwise.
        /// </summary>
        internal void UpdateToSharePoint(TaskItem item)
        {
            //special case! We really dont want this changed!
            bool catchAccessDeniedTmp = SPSecurity.CatchAccessDeniedException;
            SPUser user = null;
            // Turned off so access denial arrives as UnauthorizedAccessException in the catch
            // below; the saved value is restored in the outer finally.
            SPSecurity.CatchAccessDeniedException = false;

            try
            {
                if (String.IsNullOrEmpty(item.spSiteURL))
                {
                    throw new System.Exception(Localization.GetResourceString("SendTasks_InvalidWeb"));
                }

                // Errors from GetCurrentUser or the empty-URL check skip the inner try and land in
                // the outer catch with their own message.
                user = GetCurrentUser();

                try
                {
                    using (SPSite rootSite = new SPSite(item.spSiteURL, user.UserToken))
                    {
                        using (SPWeb webSite = rootSite.OpenWeb())
                        {
                            SPList List = webSite.Lists[new Guid(item.spListID)];
                            webSite.AllowUnsafeUpdates = true;
                            // UpdateTaskItemToSharePoint records its own errors on the item, so
                            // the catches below mostly see failures from opening the site, web or
                            // list, plus rethrows under THROW_ERR.
                            UpdateTaskItemToSharePoint(List, item);
                        }
                    }
                }
                catch (System.IO.FileNotFoundException fe)
                {
                    //throw cross domain message only if item is in same Web application as the one we are on.
                    if (IsItemInCurrentWebApplication(item))
                    {
                        // When IsItemInCurrentWebApplication returns false it has already set the
                        // cross-domain code and message, so only same-application URLs get the
                        // invalid-web message here.
                        item.isSuccess = false;
                        item.message = Localization.GetResourceString("SendTasks_InvalidWeb");
                    }
                    // The trace is written in both cases, whichever message the item ends up with.
                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, fe);

                    if (Common.THROW_ERR)
                        throw;
                }
                catch (UnauthorizedAccessException ua)
                {
                    // Access denial on site, web or list replaces any earlier message with the
                    // no-access text.
                    item.isSuccess = false;
                    item.message = Localization.GetResourceString("SendTask_NoAccess");
                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ua);

                    if (Common.THROW_ERR)
                        throw;
                }
                catch (System.Exception e)
                {
                    // A message written earlier, for example by UpdateTaskItemToSharePoint, is
                    // kept; only an item without one gets the invalid-web text.
                    if (String.IsNullOrEmpty(item.message))
                    {
                        //throw site not found message only 
                        item.isSuccess = false;
                        item.message = Localization.GetResourceString("SendTasks_InvalidWeb");
                    }
                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                    if (Common.THROW_ERR)
                        throw;
                }
                finally
                {
                    user = null;
                }
                // Returning inside the outer try still runs the outer finally, so missing-field
                // info is appended and the access-denied setting restored on this path too.
                return;
            }
            catch (System.Exception e)
            {
                // Reached only for errors outside the inner try, or rethrown from it when
                // THROW_ERR is set.
                item.isSuccess = false;
                item.message = e.Message;
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                // Reports missing fields with the comma-separated update wording and releases
                // SPFieldMissingList.
                AddMissingFieldInfo(item, ServiceAction.Update);
                SPSecurity.CatchAccessDeniedException = catchAccessDeniedTmp;
            }
        }

        /// <summary>
        /// Updates each item of the collection in turn, opening the site named by that item's own
        /// spSiteURL, so one call can touch several sites and lists. Each item's failure stays on
        /// that item, and missing-field titles from all items are merged into one collection-level
        /// report in the finally.
        /// </summary>
        internal void UpdateToSharePoint(TaskItems itemCollection)
        {
            //special case! We really dont want this changed!
            bool catchAccessDeniedTmp = SPSecurity.CatchAccessDeniedException;
            SPUser user = null;
            SPSecurity.CatchAccessDeniedException = false;
            try
            {
                // A failure to read the current user stops the whole call before any item is
                // touched.
                user = GetCurrentUser();

                foreach (TaskItem item in itemCollection.items)
                {
                    try
                    {
                        // Every item opens and disposes its own SPSite and SPWeb, even when
                        // consecutive items share a URL.
                        using (SPSite rootSite = new SPSite(item.spSiteURL, user.UserToken)) 
                        {
                            using (SPWeb webSite = rootSite.OpenWeb()) 
                            {
                                SPList List = webSite.Lists[new Guid(item.spListID)];
                                webSite.AllowUnsafeUpdates = true;
                                UpdateTaskItemToSharePoint(List, item);

                                // Set after each item that returns without an exception, so the
                                // collection reads successful once any item got through, whatever
                                // happened to the others.
                                itemCollection.isSuccess = true;
                                itemCollection.message = "";
                            }
                        }

                    }
                    catch (System.IO.FileNotFoundException fe)
                    {
                        //throw cross domain message only if item is in same Web application as the one we are on.
                        if (IsItemInCurrentWebApplication(item))
                        {
                            // Same rule as the single-item update: the invalid-web text is used
                            // only for URLs inside this web application.
                            item.isSuccess = false;
                            item.message = Localization.GetResourceString("SendTasks_InvalidWeb");
                        }
                        Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, fe);

                        if (Common.THROW_ERR)
                            throw;
                    }
                    catch (UnauthorizedAccessException ua)
                    {
                        item.isSuccess = false;
                        item.message = Localization.GetResourceString("SendTask_NoAccess");
                        Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ua);

                        if (Common.THROW_ERR)
                            throw;
                    }
                    catch (System.Exception e)
                    {
                        // A message already on the item is kept; only an item without one gets the
                        // invalid-web text.
                        if (String.IsNullOrEmpty(item.message))
                        {
                            //throw site not found message only 
                            item.isSuccess = false;
                            item.message = Localization.GetResourceString("SendTasks_InvalidWeb");
                        }

                        Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                        if (Common.THROW_ERR)
                            throw;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Only failures outside the per-item handling reach here, such as GetCurrentUser
                // failing or a rethrow under THROW_ERR.
                itemCollection.isSuccess = false;
                itemCollection.message = e.Message;
                try
                {
                    //throw the same error message for all updates.
                    foreach (TaskItem item in itemCollection.items)
                    {
                        // Items that neither succeeded nor carry their own message receive the
                        // collection error text.
                        if (!item.isSuccess && String.IsNullOrEmpty(item.message))
                        {
                            item.message = e.Message;
                        }
                    }
                }
                catch 
                {
                    //Err.. we were just trying to put some sense for system admin. Dont worry about this.
                }

                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                // Uses the update wording: a single missing field becomes a formatted error,
                // several become the missingFields list.
                AddMissingFieldInfo(itemCollection, ServiceAction.Update);
                user = null;
                SPSecurity.CatchAccessDeniedException = catchAccessDeniedTmp;
            }
        }

        /// <summary>
        /// Overwrites the stored item with the payload. Unlike adding, null or empty values and -1
        /// markers clear the matching fields, except that a null title or a null description leaves
        /// that field unchanged. Per-field conversion errors set errorCode to UpdateItemFailure and
        /// append to message while the other fields are still saved. The finally refreshes the
        /// payload from the list item whenever it can be found.
        /// </summary>
        private void UpdateTaskItemToSharePoint(SPList List, TaskItem item)
        {
            SPListItem SPItem = null;
            SPUser user = null;
            try
            {
                user = GetCurrentUser();

                // Needs EditListItems on the list; the no-permission message carries the user's
                // name in place of {0}.
                if (!List.DoesUserHavePermissions(SPBasePermissions.EditListItems))
                {
                    throw new System.Exception(Localization.GetResourceString("SendTask_NoPermission").
                        Replace("{0}", user.Name));
                }

                //validate users
                ValidateUser(item.assignedTo ?? "");

                try
                {
                    // GetItemById throws when no item has that ID, so both that case and a null
                    // result become the invalid-item message through the catch below.
                    SPItem = List.GetItemById(item.spItemID);
                    if (SPItem == null)
                    {
                        throw new System.Exception(Localization.GetResourceString("SendTask_InvalidItem").
                            Replace("{0}", item.title));
                    }
                }
                catch
                {
                    throw new System.Exception(Localization.GetResourceString("SendTask_InvalidItem").
                        Replace("{0}", item.title));
                }

                //Task titles are like your kids. Every one is special. Excuse us, we like to feel special!
                //only update non null title.
                if (item.title != null)
                {
                    // A title the list cannot resolve aborts the whole update, because the throw
                    // below is not inside a per-field catch.
                    TITLE_ID = GetFieldID(SPItem, TITLE, TITLE_ID);
                    if (!TITLE_ID.Equals(Guid.Empty))
                    {
                        SPItem[TITLE_ID] = item.title;
                    }
                    else
                    {
                        //if no title to update
                        throw new System.Exception(Localization.GetResourceString("SendTask_InvalidItem").
                            Replace("{0}", item.title));
                    }
                }


                //update priority
                PRIORITY_ID = GetFieldID(SPItem, PRIORITY, PRIORITY_ID);
                if (!PRIORITY_ID.Equals(Guid.Empty))
                {
                    // -1 clears the stored priority; any other value, 0 included, is mapped to a
                    // choice text by SetPriorityText.
                    if (item.priority == -1)
                    {
                        SPItem[PRIORITY_ID] = null;// item will get -1 if there is nothing to be updated.
                    }
                    else
                    {
                        SetPriorityText(SPItem, item, ServiceAction.Update);
                        // SetPriorityText returns the sentinel when the value is out of range or
                        // matches what is already stored, and then the priority field is not
                        // written.
                        if (item.priorityText != INVALID_PRIORITY)
                            SPItem[PRIORITY_ID] = item.priorityText;
                    }
                }
                else if (item.priority != -1 && !SPFieldMissingList.Contains(PrioFieldTitle))
                {
                    // -1 implies field wasnt in payload at all.                   
                    SPFieldMissingList.Add(PrioFieldTitle);
                }

                //update end dates
                try
                {
                    START_DATE_ID = GetFieldID(SPItem, START_DATE, START_DATE_ID);
                    if (!START_DATE_ID.Equals(Guid.Empty))
                    {
                        // Here an empty start date clears the field, whereas adding puts in
                        // today's date for a null one.
                        if (string.IsNullOrEmpty(item.startDate))
                        {
                            SPItem[START_DATE_ID] = null;
                        }
                        else
                        {
                            SPItem[START_DATE_ID] = Common.ConvertToDateTime(item.startDate,
                                        Common.DateFormat.ShortDate);
                        }
                    }
                    else if (!String.IsNullOrEmpty(item.startDate) && !SPFieldMissingList.Contains(StartDateFieldTitle))
                    {
                        SPFieldMissingList.Add(StartDateFieldTitle);
                    }
                }
                catch
                {
                    // The failure text is appended after a space so messages from several failed
                    // fields accumulate; the invalid-update template gets the field title for {0}
                    // and the rejected value for {1}.
                    item.errorCode = (int)ErrorCode.UpdateItemFailure;
                    item.message = item.message + " " +
                        Localization.GetResourceString("SendTask_InvalidItemUpdate").
                            Replace("{0}", Localization.GetResourceString("SendTask_StartDate")).
                            Replace("{1}", item.startDate);

                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                try
                {
                    DUE_DATE_ID = GetFieldID(SPItem, DUE_DATE, DUE_DATE_ID);
                    if (!DUE_DATE_ID.Equals(Guid.Empty))
                    {
                        // An empty due date clears the field, the same as the start date.
                        if (String.IsNullOrEmpty(item.dueDate))
                        {
                            SPItem[DUE_DATE_ID] = null;
                        }
                        else
                        {
                            SPItem[DUE_DATE_ID] = Common.ConvertToDateTime(item.dueDate,
                                Common.DateFormat.ShortDate);
                        }
                    }
                    else if (!String.IsNullOrEmpty(item.dueDate) && !SPFieldMissingList.Contains(DueDateFieldTitle))
                    {
                        SPFieldMissingList.Add(DueDateFieldTitle);
                    }
                }
                catch
                {
                    item.errorCode = (int)ErrorCode.UpdateItemFailure;
                    item.message = item.message + " " +
                        Localization.GetResourceString("SendTask_InvalidItemUpdate").
                            Replace("{0}", Localization.GetResourceString("SendTask_DueDate")).
                            Replace("{1}", item.dueDate);

                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                //update percenet complete and assigned to
                try
                {
                    PERCENT_COMPLETE_ID = GetFieldID(SPItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);
                    if (!PERCENT_COMPLETE_ID.Equals(Guid.Empty))
                    {
                        // -1 clears the stored percentage; any other value goes through the same
                        // fraction conversion as when adding.
                        if (item.percentComplete != -1)
                        {
                            if (SPItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber &&
                            ((SPFieldNumber)SPItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
                            {
                                // if 70%, the client sends 70. percentcomplete field expects 70/100.
                                item.percentComplete = double.Parse(item.percentComplete.ToString()) / 100;
                            }
                            SPItem[PERCENT_COMPLETE_ID] = item.percentComplete;
                        }
                        else
                        {
                            SPItem[PERCENT_COMPLETE_ID] = null;
                        }
                    }
                    else if (item.percentComplete > 0 && !SPFieldMissingList.Contains(PercentCompleteFieldTitle))
                    {
                        // Reported missing only for a positive percentage; 0 and -1 count as
                        // nothing to store.
                        SPFieldMissingList.Add(PercentCompleteFieldTitle);
                    }

                }
                catch
                {
                    // A failed percentage write marks the partial-update code and appends the
                    // invalid-update text with the percentage value for {1}.
                    item.errorCode = (int)ErrorCode.UpdateItemFailure;
                    item.message += Localization.GetResourceString("SendTask_InvalidItemUpdate").
                        Replace("{0}", Localization.GetResourceString("SendTask_PercentComplete")).
                        Replace("{1}", item.percentComplete.ToString());

                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                try
                {
                    ASSIGNED_TO_ID = GetFieldID(SPItem, ASSIGNED_TO, ASSIGNED_TO_ID);
                    if (!ASSIGNED_TO_ID.Equals(Guid.Empty))
                    {
                        // A null assignee clears the field; otherwise the same 'id;#' handling as
                        // in AddTaskItemToSharePoint applies.
                        SPItem[ASSIGNED_TO_ID] = item.assignedTo == null ?
                            null :
                            (item.assignedTo.Contains(";#") ? item.assignedTo : "-1;#" + item.assignedTo);
                    }
                    else if (!String.IsNullOrEmpty(item.assignedTo) && 
                        !SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_Resource")))
                    {
                        SPFieldMissingList.Add(Localization.GetResourceString("SendTask_Resource"));
                    }
                }
                catch
                {
                    // A failed assignee write appends the invalid-resource text and marks the
                    // update as partial.
                    item.errorCode = (int)ErrorCode.UpdateItemFailure;
                    item.message = item.message + " " + Localization.GetResourceString("SendTask_InvalidResource");

                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                //update description
                if (item.description != null)
                {
                    // Only a null description is skipped; an empty string is still written and
                    // clears the stored text.
                    item.description = Common.SetSPHtml(item.description, "span", "div", "display:inline");

                    DESCRIPTION_ID = GetFieldID(SPItem, DESCRIPTION, DESCRIPTION_ID);
                    if (!DESCRIPTION_ID.Equals(Guid.Empty))
                    {
                        SPItem[DESCRIPTION_ID] = SPEncode.HtmlDecode(item.description);
                    }
                    else if (!String.IsNullOrEmpty(item.description) && !SPFieldMissingList.Contains(DescFieldTitle))
                    {
                        SPFieldMissingList.Add(DescFieldTitle);
                    }
                }

                try
                {
                    SPItem.Update();
                    // After a partial update isSuccess is left as it was, so the caller does not
                    // see the item as fully applied even though the save went through.
                    if (item.errorCode != (int)ErrorCode.UpdateItemFailure)
                    {
                        item.isSuccess = true; //success unless above fields cause error (partial update)
                    }

                }
                catch (System.Threading.ThreadAbortException te)
                {
                    // A failed save replaces any earlier per-field messages with the exception
                    // message and marks UpdateFailure.
                    item.errorCode = (int)ErrorCode.UpdateFailure;
                    item.isSuccess = false;
                    item.message = te.Message;
                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, te);

                    if (Common.THROW_ERR)
                        throw;
                }
                catch (System.Exception e)
                {
                    item.errorCode = (int)ErrorCode.UpdateFailure;
                    item.isSuccess = false;
                    item.message = e.Message;
                    Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                    if (Common.THROW_ERR)
                        throw;
                }
            }
            catch (System.Exception e)
            {
                // Errors raised before the field writes, such as permission, assignee or
                // missing-item failures, end here with UpdateFailure.
                item.errorCode = (int)ErrorCode.UpdateFailure;
                item.isSuccess = false;
                item.message = e.Message;

                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                // When the item was never loaded it is looked up again, so the payload can still
                // be refreshed from the stored values.
                if (SPItem == null)
                {
                    SPItem = List.GetItemById(item.spItemID);
                }

                if (SPItem != null)
                {
                    AssignItemInfoFromSP(SPItem, item);
                }

                user = null;
                SPItem = null;
            }
        }

        /// <summary>
        /// Reads the user of the current SharePoint request; when there is no request context the
        /// access throws and is replaced by the invalid-resource message.
        /// </summary>
        private SPUser GetCurrentUser()
        {
            try
            {
                return SPContext.Current.Web.CurrentUser;
            }
            catch
            {
                throw new System.Exception(Localization.GetResourceString("SendTask_InvalidResource"));
            }
        }

        /// <summary>
        /// Turns a user field value of the form 'id;#name' into that user's login name, looked up
        /// by the numeric ID among all users of the web. A value without ';' gives an empty string,
        /// and a failed parse or lookup gives an empty string unless THROW_ERR is set.
        /// </summary>
        private string GetUserLogin(SPWeb Web, string user)
        {
            try
            {
                if (String.IsNullOrEmpty(user) || user.IndexOf(";") == -1)
                {
                    return "";
                }

                // Example: '7;#Some Name' takes the text before the first ';', parses 7 and
                // returns the login of user 7.
                return Web.AllUsers.GetByID(int.Parse(user.Substring(0, user.IndexOf(";")))).LoginName;
            }
            catch (System.Exception e)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;

                return "";
            }

        }

        /// <summary>
        /// Parses the value the same way as GetUserLogin but returns the user's display name.
        /// </summary>
        private string GetUserDisplayName(SPWeb Web, string user)
        {
            try
            {
                if (String.IsNullOrEmpty(user) || user.IndexOf(";") == -1)
                {
                    return "";
                }

                return Web.AllUsers.GetByID(int.Parse(user.Substring(0, user.IndexOf(";")))).Name;
            }
            catch (System.Exception e)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;

                return "";
            }
        }

        /// <summary>
        /// Checks that an assignee value names exactly one resolvable principal; an empty value is
        /// accepted without any lookup. Every failure is traced and rethrown regardless of
        /// THROW_ERR, so a bad assignee stops the add or update of that item.
        /// </summary>
        private void ValidateUser(string UserLogin)
        {
            try
            {
                if (!String.IsNullOrEmpty(UserLogin))
                {
                    // Compares the first and last backslash positions: 'DOM\a' has one and passes,
                    // 'DOM\a;DOM\b' has two and fails as too many resources, and a value without
                    // any backslash also passes this test.
                    if (UserLogin.LastIndexOf("\\") != UserLogin.IndexOf("\\"))
                    {
                        throw new System.Exception(Localization.GetResourceString("SendTask_TooManyResource"));
                    }

                    try
                    {
                        //strip away ids, if any
                        if (UserLogin.Contains(";#"))
                        {
                            // Example: '12;#DOM\a' becomes 'DOM\a'; only the text after the first
                            // ';#' is resolved.
                            UserLogin = UserLogin.Substring(UserLogin.IndexOf(";#") + 2);
                        }

                        // ResolvePrincipal searches every principal type and source for the
                        // current web; a null result, like any exception, becomes the
                        // invalid-resource message.
                        if (SPUtility.ResolvePrincipal(SPContext.Current.Web, UserLogin,
                            SPPrincipalType.All, SPPrincipalSource.All, null, false) == null)
                        {
                            throw new System.Exception(Localization.GetResourceString("SendTask_InvalidResource"));
                        }
                    }
                    catch
                    {
                        throw new System.Exception(Localization.GetResourceString("SendTask_InvalidResource"));
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                throw;
            }
        }

        /// <summary>
        /// Copies the stored state of a list item into the payload. Each optional field is first
        /// reset to its not-set marker, -1 for priority and percentage and null otherwise, and then
        /// filled inside its own try, so an absent field or an empty value leaves the marker
        /// instead of stopping the copy. The system fields after status have no per-field guard: a
        /// failure there appends its message and leaves the properties after it unassigned.
        /// </summary>
        private void AssignItemInfoFromSP(SPListItem spItem, TaskItem item)
        {
            try
            {
                // process may have referenced a list which does not support all tasks fields.
                //thats perfectly acceptable.

                
                item.title = spItem.Title;

                // Priority is reset before the lookup so a list without the field reports -1 and a
                // null text.
                try
                {

                    //setting priority code as is from SP list because script treats -1 as nothing to be updated.
                    //and we get invalid priority errors in calendar while actually nothing is wrong.

                    item.priority = -1;
                    item.priorityText = null;
                    PRIORITY_ID = GetFieldID(spItem, PRIORITY, PRIORITY_ID);

                    if (!PRIORITY_ID.Equals(Guid.Empty))
                    {
                        item.priorityText = Convert.ToString(spItem[PRIORITY_ID]);

                        // Choices are indexed from zero; the stored text, stripped of ';#', is
                        // looked up and, when found, shifted by one. Example: a text equal to the
                        // second choice gives index 1 and then priority 2, the same number
                        // SetPriorityText maps back to Choices[1].
                        item.priority = ((SPFieldMultiChoice)spItem.ParentList.Fields.
                            GetFieldByInternalName(PRIORITY)).Choices.
                                IndexOf(item.priorityText.Replace(";#", ""));

                        if (item.priority != -1)
                        {
                            //avoid first element (No priority) in spchoice.
                            item.priority = item.priority + 1;
                        }
                    }
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                //extract dates
                try
                {
                    item.startDate = null;

                    START_DATE_ID = GetFieldID(spItem, START_DATE, START_DATE_ID);
                    if (!START_DATE_ID.Equals(Guid.Empty))
                    {
                        // Casting an empty date value to DateTime throws, and the catch swallows
                        // it, leaving startDate null.
                        item.startDate = Common.ConvertFromDateTime((DateTime)spItem[START_DATE_ID],
                            Common.DateFormat.ShortDate);
                    }
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                try
                {
                    item.dueDate = null;
                    DUE_DATE_ID = GetFieldID(spItem, DUE_DATE, DUE_DATE_ID);
                    if (!DUE_DATE_ID.Equals(Guid.Empty))
                    {
                        // Same handling as the start date: an empty or absent due date stays null.
                        item.dueDate = Common.ConvertFromDateTime((DateTime)spItem[DUE_DATE_ID],
                         Common.DateFormat.ShortDate);
                    }
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                //extract completion and assigned to
                try
                {
                    item.percentComplete = -1;
                    PERCENT_COMPLETE_ID = GetFieldID(spItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);
                    if (!PERCENT_COMPLETE_ID.Equals(Guid.Empty))
                    {
                        try
                        {
                            // The stored value is parsed through its string form; an empty value
                            // throws on ToString and the percentage falls back to -1.
                            item.percentComplete = double.Parse(spItem[PERCENT_COMPLETE_ID].ToString());
                            // Percentage-style number fields store fractions, so a stored 0.7 is
                            // scaled to 70, the scale the client sends.
                            if (spItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber &&
                                ((SPFieldNumber)spItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
                            {
                                // if percent field is SPFieldNumber and show as percent, then we would return 0.7 instead of 70.
                                item.percentComplete = item.percentComplete * 100;
                            }
                        }
                        catch
                        {
                            item.percentComplete = -1;

                            if (Common.THROW_ERR)
                            {
                                throw;
                            }
                        }
                    }
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                try
                {
                    // Both assignee properties are cleared first so a list without an assignee
                    // field returns nulls.
                    item.assignedTo = null;
                    item.Resource = null;

                    ASSIGNED_TO_ID = GetFieldID(spItem, ASSIGNED_TO, ASSIGNED_TO_ID);
                    if (!ASSIGNED_TO_ID.Equals(Guid.Empty))
                    {
                        // assignedTo receives the login and Resource the display name, both parsed
                        // from the same 'id;#name' value; an empty assignee yields empty strings.
                        item.assignedTo = GetUserLogin(spItem.ParentList.ParentWeb,
                            Convert.ToString(spItem[ASSIGNED_TO_ID]));

                        try
                        {
                            item.Resource = GetUserDisplayName(spItem.ParentList.ParentWeb,
                                                        Convert.ToString(spItem[ASSIGNED_TO_ID]));
                        }
                        catch
                        {
                            item.Resource = null;

                            if (Common.THROW_ERR)
                            {
                                throw;
                            }
                        }
                    }
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }


                try
                {
                    item.description = null;

                    DESCRIPTION_ID = GetFieldID(spItem, DESCRIPTION, DESCRIPTION_ID);
                    if (!DESCRIPTION_ID.Equals(Guid.Empty))
                    {
                        // The stored text is passed through Common.GetXHTMLString before being
                        // returned; a list without a description field leaves description null.
                        item.description = Common.GetXHTMLString(Convert.ToString(spItem[DESCRIPTION_ID]));
                    }
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }

                try
                {
                    // Status is read by STATUS_ID without GetFieldID; when the list has no such
                    // field the read throws and status keeps the value it arrived with.
                    item.status = Convert.ToString(spItem[STATUS_ID]);
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }


                // These system fields are read by their stored IDs without per-field guards; a
                // failure jumps to the outer catch and skips every assignment after it.
                item.modifiedBy = GetUserLogin(spItem.ParentList.ParentWeb, Convert.ToString(spItem[MODIFIED_BY_ID]));

                item.createdBy = GetUserLogin(spItem.ParentList.ParentWeb, Convert.ToString(spItem[CREATED_BY_ID]));

                // Modified and created times use the full-date format, while start and due dates
                // above use the short-date format.
                item.modifiedOn = Common.ConvertFromDateTime((DateTime)spItem[MODIFIED_DATE_ID],
                    Common.DateFormat.FullDate);

                item.createdOn = Common.ConvertFromDateTime((DateTime)spItem[CREATED_DATE_ID],
                    Common.DateFormat.FullDate);

                item.attachments = spItem.Attachments.Count > 0;

                item.contentType = spItem.ContentType.Name;

                // spItemID is taken from the stored item, which for a newly added item is the ID
                // given to it by SPItem.Update.
                item.spItemID = spItem.ID;


                // The link is the web URL, '/', the web-relative display-form URL and '?ID='
                // followed by the item ID.
                item.spTaskLinkURL = spItem.ParentList.ParentWeb.Url + "/" +
                    spItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + spItem.ID;

                // List and web identity come from the item's parent objects, replacing whatever
                // the payload carried.
                item.spListID = spItem.ParentList.ID.ToString();
                item.spListName = spItem.ParentList.Title;
                item.spSiteURL = spItem.ParentList.ParentWeb.Url;
                item.spSiteName = spItem.ParentList.ParentWeb.Title;

                //not good. metadata failure needs clean message above this message.
                item.message = item.message ?? "";
            }
            catch (System.Exception e)
            {
                // The exception text is appended, so earlier messages stay in front of it.
                item.message += e.Message;
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
        }

        /// <summary>
        /// Fills item.priorityText from the numeric priority, counted from 1, using the choices of
        /// the priority field. SPObject is the list when adding and the list item when updating;
        /// the action decides how absent or out-of-range priorities are treated and whether errors
        /// propagate.
        /// </summary>
        private void SetPriorityText(Object SPObject, TaskItem item, ServiceAction Action)
        {

            SPList list = null;
            SPListItem listItem = null;
            try
            {

                if (Action == ServiceAction.Add)
                {
                    list = (SPList)SPObject;
                }
                else
                {
                    listItem = SPObject as SPListItem;
                    list = listItem.ParentList;
                }


                // Uses PRIORITY_ID as the caller just resolved it; the cast works for choice
                // fields because SPFieldChoice derives from SPFieldMultiChoice.
                SPFieldMultiChoice priorityField = (SPFieldMultiChoice)list.Fields[PRIORITY_ID];

                switch (Action)
                {
                    case ServiceAction.Add:
                        // On add, -1 and 0 both mean no priority was sent and are replaced by 2,
                        // which maps to Choices[1].
                        if (item.priority == -1 || item.priority == 0)
                        {
                            item.priority = 2; //Choices arraylist start with - none and with default as Normal
                        }
                        else if (item.priority > priorityField.Choices.Count)
                        {
                            // Example: with three choices, priority 4 throws an invalid-priority
                            // message naming 4 and the range 1 to 3. A value below -1 makes the
                            // index negative and throws from Choices instead; both end in the
                            // catch, which rethrows for Add.
                            throw new Exception(Localization.GetResourceString("SendTask_InvalidPriority").
                                    Replace("{0}", item.priority.ToString()).
                                    Replace("{1}", "1"). //min is 1 ignoring none.
                                    Replace("{2}", priorityField.Choices.Count.ToString()));
                        }

                        // Example: priority 3 selects Choices[2].
                        item.priorityText = priorityField.Choices[item.priority - 1];
                        break;
                    case ServiceAction.Update:
                        // On update, -1 or 0 together with a priorityText equal to the stored
                        // value means no change and yields the sentinel; with a different
                        // priorityText the client's text is left in place and the caller writes
                        // it.
                        if (item.priority == -1 || item.priority == 0)
                        {
                            //this happens to show none as well as not intended to be updated.
                            //hack! SO, Validate against current value in list item.

                            if (item.priorityText.Equals(Convert.ToString(listItem[PRIORITY_ID])))
                            {
                                item.priority = -1;
                                item.priorityText = INVALID_PRIORITY; //don't update.
                            }
                        }
                        else if (item.priority > priorityField.Choices.Count)
                        {
                            // An out-of-range update records the message and UpdateItemFailure on
                            // the item and yields the sentinel, so the rest of the update still
                            // goes ahead without touching the priority.
                            item.message = Localization.GetResourceString("SendTask_InvalidPriority").
                                    Replace("{0}", item.priority.ToString()).
                                    Replace("{1}", "1"). //min is 1 ignoring none.
                                    Replace("{2}", priorityField.Choices.Count.ToString());

                            item.priority = -1;
                            item.priorityText = INVALID_PRIORITY; //don't update.

                            item.errorCode = (int)ErrorCode.UpdateItemFailure;

                        }
                        else
                        {
                            item.priorityText = priorityField.Choices[item.priority - 1];
                        }
                        break;
                }
            }
            catch
            {
                // Any exception resets priority to -1. Adding rethrows so the item is not created,
                // while updating restores the stored text, so the caller writes the current value
                // back unchanged; a null priorityText on update takes this path through Equals.
                item.priority = -1;
                if (Action == ServiceAction.Add)
                {
                    throw;
                }
                else if (listItem != null)
                {
                    //fill original definition. it should already have error
                    item.priorityText = Convert.ToString(listItem[PRIORITY_ID]);
                }
            }
        }

        /// <summary>
        /// Resolves every field ID of the list by name in one pass, GetField accepting internal or
        /// display names; the first name not found throws, and the fields after it keep their
        /// previous IDs.
        /// </summary>
        private void AssignFieldDisplayIDs(SPList List)
        {
            try
            {
                TITLE_ID = List.Fields.GetField(TITLE).Id;
                DESCRIPTION_ID = List.Fields.GetField(DESCRIPTION).Id;
                START_DATE_ID = List.Fields.GetField(START_DATE).Id;
                DUE_DATE_ID = List.Fields.GetField(DUE_DATE).Id;
                PERCENT_COMPLETE_ID = List.Fields.GetField(PERCENT_COMPLETE).Id;
                ASSIGNED_TO_ID = List.Fields.GetField(ASSIGNED_TO).Id;
                PRIORITY_ID = List.Fields.GetField(PRIORITY).Id;
                CREATED_BY_ID = List.Fields.GetField(CREATED_BY).Id;
                MODIFIED_BY_ID = List.Fields.GetField(MODIFIED_BY).Id;
                CREATED_DATE_ID = List.Fields.GetField(CREATED_DATE).Id;
                MODIFIED_DATE_ID = List.Fields.GetField(MODIFIED_DATE).Id;
                STATUS_ID = List.Fields.GetField(STATUS).Id;
            }
            catch (System.Exception e)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
        }

        /// <summary>
        /// Returns FieldID when the item's fields contain it, else the ID of the field found by
        /// name, else Guid.Empty. The name fallback runs only in the catch, when the lookup by ID
        /// throws for an unknown ID; with THROW_ERR set that first failure propagates instead.
        /// Callers store the result back into the matching Guid field.
        /// </summary>
        private Guid GetFieldID(SPListItem Item, string FieldName, Guid FieldID)
        {
            try
            {
                if (Item.Fields[FieldID] != null)
                {
                    return FieldID;
                }
            }
            catch
            {
                if (Common.THROW_ERR)
                {
                    throw;
                }
                try
                {
                    return Item.Fields.GetField(FieldName).Id;
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }
            }
            // Guid.Empty is the field-absent result that every caller tests for.
            return Guid.Empty;
        }

        /// <summary>
        /// List-level twin of the item overload, used where there is no item yet, as in searching
        /// and in reading priority choices.
        /// </summary>
        private Guid GetFieldID(SPList List, string FieldName, Guid FieldID)
        {
            try
            {
                if (List.Fields[FieldID] != null)
                {
                    return FieldID;
                }
            }
            catch
            {
                if (Common.THROW_ERR)
                {
                    throw;
                }
                try
                {
                    return List.Fields.GetField(FieldName).Id;
                }
                catch
                {
                    if (Common.THROW_ERR)
                    {
                        throw;
                    }
                }
            }
            return Guid.Empty;
        }
        #endregion

        #region Search

        /// <summary>
        /// Runs a filtered search over the given sites and lists and returns the matching tasks,
        /// plus marker CSPTask entries with isSuccess false for sites that could not be searched.
        /// Each site is opened with elevated privileges, so the requesting user's rights are
        /// checked by hand on the web, on each list and on each item. Filter conditions are built
        /// as CAML fragments per list, joined with And, and run as one query of up to 2000 rows per
        /// list; per-list errors go onto that list object of the query.
        /// </summary>
        public System.Collections.ObjectModel.Collection<CSPTask> SearchTasks(searchquery query)
        {
            System.Collections.ObjectModel.Collection<CSPTask> tasks = new System.Collections.ObjectModel.Collection<CSPTask>();

            try
            {

                filter Searchfilter = query.filter;
                List<site> sites = query.sites;

                string assignedMode = Searchfilter.assignedMode;
                string sAssignedTo = Searchfilter.assignedTo;
                string dueMode = Searchfilter.dueMode;
                int dateRange = Searchfilter.dateRange;
                // "2009-5-14"
                string sPickedDate = Searchfilter.pickedDate;
                string priority = Searchfilter.priority;
                string keyword = Searchfilter.keyword;
                int searchIn = Searchfilter.searchIn;
                bool useCompletionRange = Searchfilter.useCompletionRange;
                // Percent bounds arrive on a 0 to 100 scale and are divided by 100;
                // GetPercentCompleteFilter scales them back up for fields that are not number
                // fields.
                double sCompletePercentFrom =  Searchfilter.completePercentFrom / 100;
                double sCompletePercentTo =  Searchfilter.completePercentTo / 100;


                SPList splist = null;

                // Captured by the elevated delegate below, which stores each site's own setting in
                // it and puts that setting back in its finally.
                bool catchAccessDeniedException = false;

                ArrayList QueryConditionList = new ArrayList();

                //Get all SharePoint objects from sites that the logged in user has access to
                //We have the SPSite and SPWeb objects that will be later used
                //to programatically get to the list of items that we are searching in                        
                foreach (site _site in sites)
                {
                    try
                    {
                        // run with elevated privileges coz we are not checking if user has access to site
                        // we will be checking access for each list that we enumerate through.
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            SPSecurity.CatchAccessDeniedException = true;
                            Guid fieldID;
                            try
                            {
                                using (SPSite mysite = new SPSite(_site.url))
                                {
                                    // The site's own flag is saved, turned on while the web is
                                    // read, and restored in the finally of the inner try.
                                    catchAccessDeniedException = mysite.CatchAccessDeniedException;
                                    mysite.CatchAccessDeniedException = true;
                                    fieldID = Guid.Empty;

                                    try
                                    {
                                        using (SPWeb myweb = mysite.OpenWeb())
                                        {

                                            // The site was opened elevated, so Open permission is
                                            // tested explicitly for the requesting user's login;
                                            // without it the web is skipped and no error entry is
                                            // added.
                                            if (myweb.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.Open))
                                            {
                                                myweb.Lists.ListsForCurrentUser = true;

                                                SPListCollection lists = myweb.Lists;

                                                //if no lists are specified then
                                                // search all lists that the user has permission to read.
                                                if (_site.lists == null)
                                                {
                                                    //scan for all lists
                                                    _site.lists = GetAllListsFromWeb(myweb);
                                                }
                                                // _site.lists is written back when it had been null,
                                                // so the caller's query object ends up listing every
                                                // task list that was scanned.
                                                foreach (list _list in _site.lists)
                                                {
                                                    try
                                                    {
                                                        try
                                                        {
                                                            // A bad ID, an unknown list or a list the user
                                                            // cannot open sets splist to null, and that list is
                                                            // skipped without an error entry.
                                                            splist = lists[new Guid(_list.id)];
                                                            if (!splist.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.Open))
                                                            {
                                                                splist = null;
                                                            }
                                                        }
                                                        catch (System.Threading.ThreadAbortException) { }
                                                        catch (System.Exception)
                                                        {
                                                            splist = null;
                                                        }

                                                        if (splist != null)
                                                        {

                                                            // Conditions are rebuilt for every list, because the
                                                            // field IDs and type names inside each fragment
                                                            // belong to that list.
                                                            QueryConditionList.Clear();
                                                            fieldID = GetFieldID(splist, ASSIGNED_TO, SPBuiltInFieldId.AssignedTo);

                                                            // Any other assignedMode adds no assignee condition.
                                                            if (assignedMode == "myself" || assignedMode == "explicit")
                                                            {
                                                                if (fieldID.Equals(Guid.Empty))
                                                                {
                                                                    // When a filter needs a field the list lacks, the
                                                                    // throw ends the search of this list only; the catch
                                                                    // below marks the list failed with the missing-field
                                                                    // message.
                                                                    throw new Exception(
                                                                        Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", ASSIGNED_TO));
                                                                }
                                                                else
                                                                {
                                                                    GetAssignedToCondition(splist.Fields[fieldID], assignedMode, sAssignedTo, QueryConditionList);
                                                                }
                                                            }

                                                            //Filter - Due Dates
                                                            if (dateRange != (int)FilterDateRanges.Dont_care)
                                                            {
                                                                // Due-date filtering applies unless the range is
                                                                // Dont_care; GetDueDateCondition handles both the
                                                                // picked-date mode and the relative ranges.
                                                                fieldID = GetFieldID(splist, DUE_DATE, SPBuiltInFieldId.TaskDueDate);

                                                                if (fieldID.Equals(Guid.Empty))
                                                                {
                                                                    throw new Exception(
                                                                        Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", DUE_DATE));
                                                                }
                                                                else
                                                                {
                                                                    GetDueDateCondition(splist.Fields[fieldID], dueMode, dateRange, sPickedDate, QueryConditionList);
                                                                }
                                                            }

                                                            //Filter - Priority
                                                            if (!String.IsNullOrEmpty(priority))
                                                            {
                                                                fieldID = GetFieldID(splist, PRIORITY, SPBuiltInFieldId.Priority);

                                                                if (fieldID.Equals(Guid.Empty))
                                                                {
                                                                    throw new Exception(Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", PRIORITY));
                                                                }
                                                                else
                                                                {
                                                                    // The priority filter matches the given text exactly
                                                                    // against the list's priority field.
                                                                    GetPriorityFilter((SPFieldMultiChoice)splist.Fields[fieldID], priority, QueryConditionList);
                                                                }
                                                            }
                                                            //Filter - Percent Completion
                                                            if (useCompletionRange)
                                                            {
                                                                // Percent filtering uses the 0 to 1 bounds computed
                                                                // before the site loop.
                                                                fieldID = GetFieldID(splist, PERCENT_COMPLETE, SPBuiltInFieldId.PercentComplete);

                                                                if (fieldID.Equals(Guid.Empty))
                                                                {
                                                                    throw new Exception(Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", PERCENT_COMPLETE));
                                                                }
                                                                else
                                                                {
                                                                    GetPercentCompleteFilter(splist.Fields[fieldID],
                                                                        sCompletePercentFrom, sCompletePercentTo, QueryConditionList);
                                                                }
                                                            }
                                                            //Filter - Keyword
                                                            if (!String.IsNullOrEmpty(keyword))
                                                            {
                                                                // GetKeywordFilter resolves its own fields, and in
                                                                // description mode throws the missing-field message
                                                                // for a list without a description field, like the
                                                                // filters above.
                                                                GetKeywordFilter(splist, searchIn, keyword, QueryConditionList);
                                                            }

                                                            // With no conditions the query has no Where clause
                                                            // and returns every item up to the row limit.
                                                            SPQuery myquery = new SPQuery();
                                                            if (QueryConditionList.Count > 0)
                                                            {
                                                                string srtQC = "";
                                                                string ands = "";
                                                                if (QueryConditionList.Count == 1)
                                                                {
                                                                    srtQC = QueryConditionList[0].ToString();
                                                                }
                                                                else
                                                                {
                                                                    // Joins conditions with nested And elements because
                                                                    // a CAML And takes exactly two operands. Example
                                                                    // with A, B, C: the loop builds '<And>A<And>B' and
                                                                    // the closers '</And></And>', giving
                                                                    // '<And>A<And>BC</And></And>'.
                                                                    for (int X = 0; X < QueryConditionList.Count - 1; X++)
                                                                    {
                                                                        srtQC = srtQC + "<And>" + QueryConditionList[X].ToString();
                                                                        ands = ands + "</And>";
                                                                    }
                                                                    srtQC += QueryConditionList[QueryConditionList.Count - 1] + ands;
                                                                }

                                                                myquery.Query = "<Where>" + srtQC + "</Where>";
                                                            }


                                                            QueryConditionList.Clear();

                                                            // Caps each list at 2000 rows; Scope=Recursive
                                                            // includes items inside folders.
                                                            myquery.RowLimit = 2000;
                                                            myquery.ViewAttributes = "Scope=\"Recursive\"";

                                                            SPListItemCollection lstitms = splist.GetItems(myquery);

                                                            // The query ran under the elevated account, so this
                                                            // per-item check is what decides which items the
                                                            // requesting user sees.
                                                            foreach (SPListItem spi in lstitms)
                                                            {
                                                                //items can carry their own permissions; only return what the current user may view.
                                                                if (!spi.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
                                                                {
                                                                    continue;
                                                                }

                                                                // A task that fails to convert does not stop the
                                                                // search; its title, ID and message are appended to
                                                                // the list's message in brackets, e.g.
                                                                // '[title:5:text]'.
                                                                CSPTask task = CSPTask.GetCSPTask(spi);
                                                                //we need to allow parial results
                                                                if (!task.isSuccess)
                                                                {
                                                                    _list.isSuccess = false;
                                                                    _list.message += "[" + task.title + ":" + task.ID + ":" + task.message + "]";
                                                                }
                                                                else
                                                                {
                                                                    // Contains compares with CSPTask's Equals, so
                                                                    // whether a task reached through a list named twice
                                                                    // is returned once depends on that comparison.
                                                                    if (!tasks.Contains(task))
                                                                    {
                                                                        tasks.Add(task);
                                                                        // A list reads successful once one of its tasks was
                                                                        // added; a later failing item marks it failed again,
                                                                        // and a later added task clears its message.
                                                                        _list.isSuccess = true;
                                                                        _list.message = "";
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (System.Threading.ThreadAbortException e)
                                                    {
                                                        //special case... shouldnt really happen.
                                                        _list.isSuccess = false;
                                                        _list.message = e.Message;
                                                        if (Common.THROW_ERR)
                                                            throw;
                                                    }
                                                    catch (System.IO.FileNotFoundException fnfe)
                                                    {
                                                        //special case... cross domain url being searched
                                                        _list.isSuccess = false;
                                                        _list.message = fnfe.Message;
                                                        if (Common.THROW_ERR)
                                                            throw;
                                                    }

                                                    catch (System.UnauthorizedAccessException uae)
                                                    {

                                                        _list.isSuccess = false;
                                                        _list.message = uae.Message;
                                                        if (Common.THROW_ERR)
                                                            throw;
                                                    }
                                                    catch (System.Exception e)
                                                    {
                                                        _list.isSuccess = false;
                                                        _list.message = e.Message;
                                                        // Only these other failures are logged through
                                                        // EventProvider, with the list's default view URL,
                                                        // and only when splist is set.
                                                        if (splist != null)
                                                            EventProvider.WriteWarning("Searching topics for '{0}' failed with an exception. Details below.\r\n{1}".Replace("{0}", splist.DefaultViewUrl).
                                                                Replace("{1}", e.ToString()), LogMessages.SVC_ERROR_EVENTID);

                                                        if (Common.THROW_ERR)
                                                            throw;
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    catch (System.IO.FileNotFoundException)
                                    {
                                        //special case... cross domain url being searched
                                        CSPTask task = new CSPTask();
                                        // Site-level failures produce a CSPTask with only
                                        // isSuccess and message set, so callers can tell them from
                                        // real results by isSuccess.
                                        task.isSuccess = false;
                                        task.message = Localization.GetResourceString("SendTasks_InvalidWeb");
                                        tasks.Add(task);

                                        if (Common.THROW_ERR)
                                            throw;
                                    }
                                    catch (System.UnauthorizedAccessException)
                                    {
                                        CSPTask task = new CSPTask();
                                        task.isSuccess = false;
                                        task.message = Localization.GetResourceString("SendTasks_NoAccess");
                                        tasks.Add(task);

                                        if (Common.THROW_ERR)
                                            throw;
                                    }
                                    catch (System.Exception e)
                                    {
                                        CSPTask task = new CSPTask();
                                        task.isSuccess = false;
                                        task.message = e.Message;
                                        tasks.Add(task);

                                        Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                                        if (Common.THROW_ERR)
                                            throw;
                                    }
                                    finally
                                    {
                                        // Restores the flag saved when the site was opened, before
                                        // the site is disposed.
                                        mysite.CatchAccessDeniedException = catchAccessDeniedException;
                                    }
                                }
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                                //special case... site url could not be opened
                                CSPTask task = new CSPTask();
                                // A site URL that cannot be opened gets the invalid-web marker
                                // task.
                                task.isSuccess = false;
                                task.message = Localization.GetResourceString("SendTasks_InvalidWeb");
                                tasks.Add(task);

                                if (Common.THROW_ERR)
                                    throw;
                            }
                            catch (System.Exception ex)
                            {
                                // Any other failure opening the site gets a marker task with the
                                // exception message.
                                CSPTask task = new CSPTask();
                                task.isSuccess = false;
                                task.message = ex.Message;
                                tasks.Add(task);

                                if (Common.THROW_ERR)
                                    throw;
                            }
                        });
                    }
                    catch (System.IO.FileNotFoundException fnfe)
                    {
                        //special case... cross domain url being searched
                        AddErrorTask(tasks, Localization.GetResourceString("Search_RefreshFailed").
                            Replace("{0}", _site.url), (int)ErrorCode.CrossDomain);

                        // These outer catches see errors that escape the elevated delegate, such
                        // as rethrows under THROW_ERR; AddErrorTask records them with an ErrorCode
                        // value.
                        Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, fnfe);

                        if (Common.THROW_ERR)
                            throw;
                    }
                    catch (System.UnauthorizedAccessException uae)
                    {
                        AddErrorTask(tasks, Localization.GetResourceString("SendTask_NoAccess"), (int)ErrorCode.AccessIssue);

                        Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, uae);

                        if (Common.THROW_ERR)
                            throw;
                    }
                    catch (System.Exception e)
                    {

                        // Other site failures are only logged; no error task is added for them.
                        EventProvider.WriteWarning("Searching topics for '{0}' failed with an exception. Details below.\r\n{1}".Replace("{0}", _site.url).
                            Replace("{1}", e.ToString()), LogMessages.SVC_ERROR_EVENTID);

                        if (Common.THROW_ERR)
                            throw;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Failures outside the site loop, for example a null filter or a null site list,
                // add one Unknown error task.
                AddErrorTask(tasks, e.Message, (int)ErrorCode.Unknown);

                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                query = null;
            }

            return tasks;
        }

        /// <summary>
        /// Appends a marker task that carries only the failure: isSuccess false, the message and
        /// the error code.
        /// </summary>
        private void AddErrorTask(System.Collections.ObjectModel.Collection<CSPTask> tasks, string message, int errorCode)
        {

            CSPTask task = new CSPTask();
            task.isSuccess = false;
            task.message = message;
            task.errorCode = errorCode;

            tasks.Add(task);

        }

        /// <summary>
        /// Filters the list items based on the AssignedTo attribute of the list item
        /// </summary>
        /// <param name="AssignedToField">AssignedTo SPField representing the ReferencedField in the SPFieldlookup</param>
        /// <param name="assignedMode">Value of the AssignedTo fromm the coming in filter</param>
        /// <param name="sAssignedTo">The email address of the userfor explicit search or myself for SP search</param>
        /// <param name="QueryConditionList">System.Collections.ArrayList</param>
        private void GetAssignedToCondition(SPField AssignedToField, string assignedMode, string sAssignedTo, System.Collections.ArrayList QueryConditionList)
        {
            // 'myself' matches the lookup ID of the request's user; LookupId='true' makes CAML
            // compare the user ID rather than the display text.
            if (assignedMode == "myself")
            {
                QueryConditionList.Add("<Eq><FieldRef ID='" + AssignedToField.Id +
                    "' LookupId='true' /><Value Type='" + AssignedToField.TypeAsString + "'>" +
                    SPContext.Current.Web.CurrentUser.ID + "</Value></Eq>");
            }
            else if (assignedMode == "explicit")
            {
                SPUser spUser = null;
                ArrayList userIDs = new ArrayList();

                // A value containing '@' is looked up by e-mail among all users of the web; a
                // value with a backslash is resolved as a login with EnsureUser, which can add the
                // user to the web.
                if (sAssignedTo.Contains("@"))
                {
                    try
                    {
                        SPUserCollection users = AssignedToField.ParentList.ParentWeb.AllUsers;
                        spUser = users.GetByEmail(sAssignedTo);
                        users = null;

                    }
                    catch (System.Exception)
                    {
                        if (Common.THROW_ERR)
                            throw;
                    }
                }
                else if (sAssignedTo.Contains("\\"))
                {
                    try
                    {
                        spUser = AssignedToField.ParentList.ParentWeb.EnsureUser(sAssignedTo);
                    }
                    catch (System.Exception)
                    {
                        if (Common.THROW_ERR)
                            throw;
                    }
                }
                // Either lookup's failure is swallowed unless THROW_ERR is set, leaving spUser
                // null and falling through to the name scan.
                if (spUser != null)
                {
                    userIDs.Add(spUser.ID);

                }
                    //its an error otherwise.
                    if (userIDs.Count == 0)
                    {
                        // Fallback when neither lookup produced a user: the web's user information
                        // list is read, recursively and up to 2000 rows, and every entry whose
                        // Name contains the search text, ignoring case, contributes its ID; 'ann'
                        // matches names containing 'Ann' or 'ANN'.
                        SPQuery myQuery = new SPQuery();
                        myQuery.ViewAttributes = "Scope=\"Recursive\"";
                        myQuery.RowLimit = 2000;
                        //we havent found the user yet
                        SPListItemCollection usersfound = AssignedToField.ParentList.ParentWeb.SiteUserInfoList.GetItems(myQuery);
                        foreach (SPListItem usrsrch in usersfound)
                        {
                            if (usrsrch.Name.ToLower().Contains(sAssignedTo.ToLower()))
                            {
                                userIDs.Add(usrsrch.ID);
                            }
                        }
                        myQuery = null;
                    }

                // No match at all throws the search text followed by the invalid-resource message,
                // which fails this list in SearchTasks.
                if (userIDs.Count == 0)
                {
                    throw new System.Exception(sAssignedTo +
                        ":" + Localization.GetResourceString("SendTask_InvalidResource"));
                }

                {
                    string StrQC = "";
                    string ands = "";

                    if (userIDs.Count == 1)
                    {
                        StrQC = "<Eq><FieldRef  ID='" + AssignedToField.Id + "' LookupId='true' />" +
                            "<Value Type='" + AssignedToField.TypeAsString + "'>" +
                            userIDs[0] + "</Value></Eq>";
                    }
                    else
                    {
                        // Several IDs are joined with nested Or elements. Example with IDs 3 and
                        // 7: the loop emits '<Or>' and the Eq for 3 and collects one '</Or>', then
                        // the Eq for 7 and that closer finish the condition.
                        for (int X = 0; X < userIDs.Count - 1; X++)
                        {
                            StrQC = StrQC +
                                "<Or><Eq><FieldRef  ID='" + AssignedToField.Id + "' LookupId='true' />" +
                                "<Value Type='" + AssignedToField.TypeAsString + "'>" +
                                userIDs[X] + "</Value></Eq>";

                            ands += "</Or>";
                        }
                        StrQC += "<Eq><FieldRef  ID='" + AssignedToField.Id + "' LookupId='true' />" +
                            "<Value Type='" + AssignedToField.TypeAsString + "'>" +
                            userIDs[userIDs.Count - 1] + "</Value></Eq>" + ands;
                    }

                    // The whole assignee condition is one entry, so SearchTasks ANDs it with the
                    // other filters as a unit.
                    QueryConditionList.Add(StrQC);


                    userIDs.Clear();
                    userIDs = null;
                }
            }
        }

        /// <summary>
        /// Adds one or two due-date comparisons to QueryConditionList; two entries describe a
        /// half-open range that SearchTasks joins with And. Every comparison sets
        /// IncludeTimeValue='FALSE', so only the date part counts, and a dateRange outside the
        /// cases adds nothing.
        /// </summary>
        private void GetDueDateCondition(SPField DueDateField, string dueMode, int dateRange, string sPickedDate,
           System.Collections.ArrayList QueryConditionList)
        {
            DateTime dt;
            string strDt;
            string andString;

            //escape unsupported xml characters
            sPickedDate = System.Security.SecurityElement.Escape(sPickedDate);

            // In picked-date mode with a non-empty date, the client's date string is used as given
            // after escaping, and only the five Date_* ranges add a condition; any other range
            // adds nothing and returns.
            if (dueMode == "relativeToPickedDate" && !String.IsNullOrEmpty(sPickedDate))
            {
                switch ((FilterDateRanges)dateRange)
                {
                    case FilterDateRanges.Date_Is:
                        QueryConditionList.Add("<Eq><FieldRef ID='" + DueDateField.Id + "' />" +
                         "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Eq>");

                        break;
                    case FilterDateRanges.Date_After:
                        QueryConditionList.Add("<Gt><FieldRef ID='" + DueDateField.Id + "' />" +
                        "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Gt>");
                        break;
                    case FilterDateRanges.Date_On_or_After:
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' />" +
                        "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Geq>");
                        break;
                    case FilterDateRanges.Date_Before:
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' />" +
                            "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Lt>");
                        break;
                    case FilterDateRanges.Date_On_or_Before:
                        QueryConditionList.Add("<Leq><FieldRef ID='" + DueDateField.Id + "' />" +
                            "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Leq>");
                        break;
                }
                // Returning here keeps the relative ranges below from also being applied to a
                // picked-date search.
                return;
            }


            dt = DateTime.MinValue;
            strDt = "";

            switch ((FilterDateRanges)dateRange)
            {
                case FilterDateRanges.Last_Month:
                    // Previous calendar month: from day 1 of last month, inclusive, to day 1 of
                    // this month, exclusive. In January AddMonths(-1) lands in December of the
                    // previous year and dt.Year follows it; months are written without zero
                    // padding, as in year-3-01.
                    dt = DateTime.Today;
                    dt = dt.AddMonths(-1);
                    strDt = dt.Year + "-" + dt.Month + "-01";
                    QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + strDt + "</Value></Geq>");

                    strDt = DateTime.Today.Year + "-" + DateTime.Today.Month + "-01";
                    QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + strDt + "</Value></Lt>");
                    break;

                case FilterDateRanges.Last_Week:
                    // Seven days ending before the date Common.GetFirstDayOfWeek returns: that day
                    // is the exclusive upper bound, and that day minus 7 the inclusive lower
                    // bound.
                    dt = Common.GetFirstDayOfWeek();
                    QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateString(dt) +
                      "</Value></Lt>");

                    dt = dt.AddDays(-7);
                    QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateString(dt) + "</Value></Geq>");
                    break;

                case FilterDateRanges.Past_And_Today:
                    // Strictly before today; Past_Thru_Today below uses Leq and so includes today.
                    QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' />" +
                     "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateString(DateTime.Today)
                     + "</Value></Lt>");
                    break;
                case FilterDateRanges.Past_Thru_Today:
                    QueryConditionList.Add("<Leq><FieldRef ID='" + DueDateField.Id + "' />" +
                        "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateString(DateTime.Today)
                        + "</Value></Leq>");
                    break;
                // Yesterday, Today and Tomorrow each compare for equality with a single date,
                // today shifted by -1, 0 or +1 days.
                case FilterDateRanges.Yesterday:
                    QueryConditionList.Add("<Eq><FieldRef ID='" + DueDateField.Id + "' />" +
                        "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" +
                        Common.ConvertToShortDateString(DateTime.Today.AddDays(-1)) + "</Value></Eq>");
                    break;
                case FilterDateRanges.Today:
                    QueryConditionList.Add("<Eq><FieldRef ID='" + DueDateField.Id + "' />" +
                        "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" +
                        Common.ConvertToShortDateString(DateTime.Today) + "</Value></Eq>");
                    break;
                case FilterDateRanges.Tomorrow:
                    QueryConditionList.Add("<Eq><FieldRef ID='" + DueDateField.Id + "' />" +
                        "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" +
                        Common.ConvertToShortDateString(DateTime.Today.AddDays(1)) + "</Value></Eq>");
                    break;
                // Today_and_future includes today with Geq, while Today_Forward below starts after
                // today with Gt.
                case FilterDateRanges.Today_and_future:
                    QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" +
                    Common.ConvertToShortDateString(DateTime.Today) + "</Value></Geq>");
                    break;
                case FilterDateRanges.Today_Forward:
                    QueryConditionList.Add("<Gt><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" +
                    Common.ConvertToShortDateString(DateTime.Today) + "</Value></Gt>");
                    break;
                case FilterDateRanges.Next_Week:
                    // From the date Common.GetFirstDayOfWeek returns, inclusive, to seven days
                    // later, exclusive.
                    dt = Common.GetFirstDayOfWeek();
                    QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" +
                    Common.ConvertToShortDateString(dt) + "</Value></Geq>");

                    dt = dt.AddDays(7);
                    QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' />" +
                        "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateString(dt) + "</Value></Lt>");
                    break;
                case FilterDateRanges.Last_Week2:
                    // Starts seven days after the date Common.GetFirstDayOfWeek returns and ends
                    // seven days after that, exclusive.
                    dt = Common.GetFirstDayOfWeek().AddDays(7);
                    QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" +
                    Common.ConvertToShortDateString(dt) + "</Value></Geq>");

                    dt = dt.AddDays(7);
                    QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' />" +
                    "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" +
                    Common.ConvertToShortDateString(dt) + "</Value></Lt>");

                    break;
                case FilterDateRanges.This_Week:
                    // This case covers day 1 of the current month, inclusive, to day 1 of the next
                    // month, exclusive; AddMonths carries the year over in December.
                    dt = DateTime.Today;
                    strDt = dt.Year + "-" + dt.Month + "-01";
                    QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' />" +
                        "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + strDt + "</Value></Geq>");

                    dt = DateTime.Today;
                    dt = dt.AddMonths(1);
                    strDt = dt.Year + "-" + dt.Month + "-01";

                    QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' />" +
                      "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + strDt + "</Value></Lt>");
                    break;
                case FilterDateRanges.This_Month:
                    // This case starts at day 1 of the next month and ends before day 1 of the
                    // month after; AddMonths carries the year over at the end of the year.
                    dt = DateTime.Today;
                    dt = dt.AddMonths(1);
                    strDt = dt.Year + "-" + dt.Month + "-01";

                    QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' />" +
                      "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + strDt + "</Value></Geq>");

                    dt = DateTime.Today;
                    dt = dt.AddMonths(2);
                    strDt = dt.Year + "-" + dt.Month + "-01";

                    QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' />" +
                          "<Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + strDt + "</Value></Lt>");
                    break;
            }
        }

        /// <summary>
        /// Adds one exact-match condition on the priority field with the escaped priority text; the
        /// catch builds the invalid-priority message from the field's choice count.
        /// </summary>
        private void GetPriorityFilter(SPFieldMultiChoice PriorityField, string priority, System.Collections.ArrayList QueryConditionList)
        {
            try
            {
                QueryConditionList.Add("<Eq><FieldRef ID='" + PriorityField.Id + "' />" +
                    "<Value Type='" + PriorityField.TypeAsString + "'>" + System.Security.SecurityElement.Escape(priority) + "</Value></Eq>");
            }
            catch
            {
                throw new System.Exception(Localization.GetResourceString("SendTask_InvalidPriority").
                    Replace("{0}", priority.ToString()).
                    Replace("{1}", PriorityField.Choices.Count.ToString()));
            }
        }

        /// <summary>
        /// Adds an inclusive percentage range to QueryConditionList, with bounds on the 0 to 1
        /// scale. Number fields compare against those fractions, while other field types get the
        /// bounds multiplied by 100. Values are written with the invariant culture so the decimal
        /// separator is a dot whatever the server culture.
        /// </summary>
        private void GetPercentCompleteFilter(SPField PercentCompleteField, double sCompletePercentFrom, double sCompletePercentTo,
            System.Collections.ArrayList QueryConditionList)
        {

            double sCompleteValueFrom = sCompletePercentFrom;
            double sCompleteValueTo = sCompletePercentTo;

            // query field stores percent complete as 0.7
            // but extended caml uses 70. so when querying we need to convert to expected field format
            if (!(PercentCompleteField is SPFieldNumber))
            {
                sCompleteValueTo = sCompletePercentTo * 100;
                sCompleteValueFrom = sCompletePercentFrom * 100;
            }
            // Example: bounds 0 and 0.5 on a number field become one Or entry matching empty
            // values or values from 0 to 0.5.
            if (sCompletePercentFrom == 0)
            {
                //Need to account for items where we have not specified
                //any value of the % - this is the default for topic.
                //therefore - cannot just filter - there are items which won't
                //have a value for the percent complete
                //User cannot really specify a minimum of 0 anyways.
                string condition = "<Or><IsNull><FieldRef ID='" + PercentCompleteField.Id + "' /></IsNull>" +
                    "<And><Geq><FieldRef ID='" + PercentCompleteField.Id + "' /><Value Type='" + PercentCompleteField.TypeAsString + "'>" +
                     0 + "</Value></Geq>" +
                    "<Leq><FieldRef ID='" + PercentCompleteField.Id + "' /><Value Type='" + PercentCompleteField.TypeAsString + "'>" +
                    Convert.ToString(sCompleteValueTo, System.Globalization.CultureInfo.InvariantCulture) + "</Value></Leq></And></Or>";

                QueryConditionList.Add(condition);
            }
            else
            {
                // Otherwise two entries, Geq the lower and Leq the upper bound, which SearchTasks
                // joins with And; a client range of 20 to 80 arrives as 0.2 and 0.8 and is
                // compared as such, or as 20 and 80 for a non-number field.
                QueryConditionList.Add("<Geq><FieldRef ID='" + PercentCompleteField.Id + "' />" +
                    "<Value Type='" + PercentCompleteField.TypeAsString + "'>" +
                    Convert.ToString(sCompleteValueFrom, System.Globalization.CultureInfo.InvariantCulture)
                    + "</Value></Geq>");
                QueryConditionList.Add("<Leq><FieldRef ID='" + PercentCompleteField.Id + "' />" +
                    "<Value Type='" + PercentCompleteField.TypeAsString + "'>" +
                    Convert.ToString(sCompleteValueTo, System.Globalization.CultureInfo.InvariantCulture)
                    + "</Value></Leq>");
            }
        }

        /// <summary>
        /// Adds a Contains condition for the escaped keyword in the fields chosen by searchIn: the
        /// description field, the built-in title, or every visible, editable field whose type name
        /// appears in the textSearchTypes app setting. A searchIn outside these cases adds nothing.
        /// </summary>
        private void GetKeywordFilter(SPList splist, int searchIn, string keyword
                                        , System.Collections.ArrayList QueryConditionList)
        {
            Guid fieldID = Guid.Empty;
            //escape unsupported xml characters
            keyword = System.Security.SecurityElement.Escape(keyword);

            switch ((Searchin)searchIn)
            {
                case Searchin.description:
                    fieldID = GetFieldID(splist, DESCRIPTION, SPBuiltInFieldId.Body);
                    if (fieldID.Equals(Guid.Empty))
                    {
                        throw new Exception(Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", DESCRIPTION));
                    }
                    // Description is compared as Note text; a list without a description field
                    // throws the missing-field message.
                    QueryConditionList.Add("<Contains><FieldRef ID='" + fieldID + "' /><Value Type='Note'>" + keyword + "</Value></Contains>");
                    break;

                case Searchin.title:
                    // Title mode uses the built-in Title ID directly, without checking the list
                    // for it.
                    QueryConditionList.Add("<Contains><FieldRef ID='" + SPBuiltInFieldId.Title + "' /><Value Type='Text'>" + keyword + "</Value></Contains>");
                    break;

                case Searchin.title_description:
                    fieldID = GetFieldID(splist, DESCRIPTION, SPBuiltInFieldId.Body);
                    ArrayList mytextSearch = new ArrayList();
                    string[] Tfields = null;
                    try
                    {
                        // textSearchTypes is a comma-separated list of field type names with empty
                        // entries dropped; when the setting is absent Split throws, the catch
                        // traces it, and no keyword condition is added for the list.
                        Tfields = ConfigurationManager.AppSettings["textSearchTypes"].Split(",".ToCharArray()
                            , StringSplitOptions.RemoveEmptyEntries);

                        foreach (SPField f in splist.Fields)
                        {
                            // Tfields.Contains is the LINQ extension on the array, an exact,
                            // case-sensitive match on the field's type name.
                            if (!f.Hidden && !f.ReadOnlyField && Tfields.Contains(f.TypeAsString))
                            {
                                mytextSearch.Add("<Contains><FieldRef ID='" + f.Id + "' />" +
                                    "<Value Type='" + f.TypeAsString + "'>" + keyword + "</Value></Contains>");
                            }
                        }
                        if (mytextSearch.Count > 0)
                        {
                            string condition = "";
                            string ands = "";

                            if (mytextSearch.Count == 1)
                            {
                                condition = mytextSearch[0].ToString();
                            }
                            else
                            {
                                // Same nesting as the And join in SearchTasks but with Or: A, B, C
                                // give '<Or>A<Or>BC</Or></Or>', so a keyword found in any one
                                // field matches.
                                for (int X = 0; X < mytextSearch.Count - 1; X++)
                                {
                                    condition = condition + "<Or>" + mytextSearch[X].ToString();

                                    ands = ands + "</Or>";
                                }
                                condition += mytextSearch[mytextSearch.Count - 1] + ands;
                            }

                            QueryConditionList.Add(condition);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                        if (Common.THROW_ERR)
                            throw;
                    }
                    mytextSearch.Clear();
                    mytextSearch = null;
                    break;
            }
        }

        /// <summary>
        /// Scan all lists that can have tasks in this web.
        /// </summary>
        /// <param name="spWeb">The web in which to scna for lists</param>
        /// <returns>List of lists with name and Id populated with current user permissions also taken into account</returns>
        private List<list> GetAllListsFromWeb(SPWeb spWeb)
        {
            // Each returned list starts with isSuccess false and an empty message; SearchTasks
            // sets isSuccess to true once a task from it is added.
            SPListCollection spLists = spWeb.Lists;

            List<list> lists = new List<list>();
            foreach (SPList splist in spLists)
            {
                if (splist.BaseTemplate == SPListTemplateType.Tasks || splist.BaseTemplate == SPListTemplateType.GanttTasks)
                {
                    if (splist.DoesUserHavePermissions(SPBasePermissions.Open))
                    {
                        list MyList = new list();
                        MyList.id = splist.ID.ToString();
                        MyList.isSuccess = false;
                        MyList.message = "";
                        MyList.name = splist.Title;

                        lists.Add(MyList);
                    }
                }
            }
            return lists;
        }
        #endregion

        #region Common functions
        /// <summary>
        /// Tells whether item.spSiteURL lies under the scheme, host and port of the current
        /// request's web. A false result also marks the item failed with CrossDomain and the
        /// cross-domain message; an exception returns false without marking the item, unless
        /// THROW_ERR rethrows it.
        /// </summary>
        private bool IsItemInCurrentWebApplication(TaskItem item)
        {
            try
            {
                // GetLeftPart(UriPartial.Authority) keeps scheme, host and port and drops the
                // path.
                string currentWebApplication = new Uri(SPContext.Current.Web.Url).GetLeftPart(UriPartial.Authority);
                
                // The added '/' keeps a longer host name with the same prefix from counting as a
                // match; the test ignores case.
                if (!item.spSiteURL.ToLower().StartsWith(currentWebApplication.ToLower() + "/"))
                {
                    item.isSuccess = false;
                    item.errorCode = (int)ErrorCode.CrossDomain;
                    item.message = Localization.GetResourceString("SendTask_CrossDomainItem");
                    return false;
                }
                else
                {
                    return true;
                }

            }
            catch (System.Exception e)
            {
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, e);

                if (Common.THROW_ERR)
                    throw;

                return false;
            }
        }

        /// <summary>
        /// Add Missing field info to tasks level
        /// </summary>
        /// <param name="itemCollection"></param>
        /// <param name="Action">Service action - Add or update</param>
        private void AddMissingFieldInfo(TaskItems itemCollection, ServiceAction Action)
        {
            try
            {
                // With nothing missing the collection is left untouched and only the list is
                // released.
                if (SPFieldMissingList.Count > 0)
                {
                    itemCollection.errorCode = (int)ErrorCode.SPFieldMissing;
                    itemCollection.error = Localization.GetResourceString("SendTask_InvalidField");
                    itemCollection.missingFields = new List<string>();
                    // For an update with exactly one missing field only the formatted error names
                    // it and missingFields stays empty; in every other case all titles go into
                    // missingFields in the order they were first met.
                    if (Action == ServiceAction.Update && SPFieldMissingList.Count == 1)
                    {
                        itemCollection.error = Localization.GetResourceString("UpdateTask_InvalidField").
                            Replace("{0}", SPFieldMissingList[0].ToString());
                    }
                    else
                    {
                        foreach (string f in SPFieldMissingList)
                        {
                            itemCollection.missingFields.Add(f);
                        }
                    }
                }

            }
            finally
            {
                // Clears and releases the list whether or not the report succeeded.
                SPFieldMissingList.Clear();
                SPFieldMissingList = null;
            }
        }

        /// <summary>
        /// Add Missing field info to item level at the end 
        /// </summary>
        /// <param name="item"></param>
        /// <param name="Action">Service action - Add or update</param>
        private void AddMissingFieldInfo(TaskItem item, ServiceAction Action)
        {
            try
            {
                if (SPFieldMissingList.Count > 0)
                {
                    item.errorCode = (int)ErrorCode.SPFieldMissing;
                    // On add the titles are appended as an HTML bullet list after the
                    // invalid-field text.
                    if (Action == ServiceAction.Add)
                    {
                        item.message += Localization.GetResourceString("SendTask_InvalidField");
                        item.message += "<ul>";
                        foreach (string f in SPFieldMissingList)
                        {
                            item.message = item.message + "<li>" + f + "</li>";
                        }
                        item.message += "</ul>";
                    }
                    else
                    {
                        string missingFields = "";
                        foreach (string f in SPFieldMissingList)
                        {
                            // On update the titles are comma-joined, so A then B gives 'A, B',
                            // which replaces {0} in the update template.
                            missingFields = missingFields + (String.IsNullOrEmpty(missingFields) ? f : ", " + f);
                        }
                        item.message += Localization.GetResourceString("UpdateTask_InvalidField").Replace("{0}", missingFields);
                    }

                }
            }
            finally
            {
                // Clears and releases the list whether or not the message was built.
                SPFieldMissingList.Clear();
                SPFieldMissingList = null;
            }
        }
        #endregion

    }
}
