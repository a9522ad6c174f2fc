using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;


namespace Elnerex.SharePoint.ConnectSP.Services
{
    /// <summary>
    /// State here is per instance: the field-ID Guids below are overwritten by GetFieldID results
    /// as lists are visited, so a value resolved for one list is the first candidate tried for the
    /// next list handled by the same TaskManager.
    /// </summary>
    internal class TaskManager
    {
        /// <summary>
        /// Internal field names. GetFieldID falls back to them when the Guid lookup fails,
        /// AssignFieldDisplayIDs resolves every ID from them, and PRIORITY is also passed to
        /// GetFieldByInternalName when the choice list is read back.
        /// </summary>
        const string TITLE = "Title";
        const string DESCRIPTION = "Body";
        const string START_DATE = "StartDate";
        const string DUE_DATE = "DueDate";
        const string PERCENT_COMPLETE = "PercentComplete";
        const string ASSIGNED_TO = "AssignedTo";
        const string PRIORITY = "Priority";
        const string CREATED_BY = "Author";
        const string MODIFIED_BY = "Editor";
        const string CREATED_DATE = "Created";
        const string MODIFIED_DATE = "Modified";
        const string STATUS = "Status";
        const string END_DATE = "EndDate";
        const string NAME = "Name";
        /// <summary>
        /// Sentinel written to priorityText by SetPriorityText during an update.
        /// UpdateTaskItemToSharePoint compares against it and skips the priority write when it
        /// appears, so the value already stored in SharePoint stays as it is.
        /// </summary>
        const string INVALID_PRIORITY = "MJ-INVALID-PRIORITY-TAG";
        /// <summary>
        /// These start as the built-in IDs but are not readonly. Each GetFieldID call stores its
        /// result back here, so after a call a field may hold a list-specific ID or Guid.Empty, and
        /// a Guid.Empty value makes the next GetFieldID go straight to the name fallback.
        /// </summary>
        Guid TITLE_ID = SPBuiltInFieldId.Title;
        Guid DESCRIPTION_ID = SPBuiltInFieldId.Body;
        Guid START_DATE_ID = SPBuiltInFieldId.StartDate;
        Guid DUE_DATE_ID = SPBuiltInFieldId.TaskDueDate;
        Guid PERCENT_COMPLETE_ID = SPBuiltInFieldId.PercentComplete;
        Guid ASSIGNED_TO_ID = SPBuiltInFieldId.AssignedTo;
        Guid PRIORITY_ID = SPBuiltInFieldId.Priority;
        Guid CREATED_BY_ID = SPBuiltInFieldId.Author;
        Guid MODIFIED_BY_ID = SPBuiltInFieldId.Editor;
        Guid CREATED_DATE_ID = SPBuiltInFieldId.Created;
        Guid MODIFIED_DATE_ID = SPBuiltInFieldId.Modified;
        Guid STATUS_ID = SPBuiltInFieldId.TaskStatus;
        Guid END_DATE_ID = SPBuiltInFieldId.EndDate;
        Guid NAME_ID = SPBuiltInFieldId.Name;

        /// <summary>
        /// Localized field titles that the add path puts into SPFieldMissingList, so the
        /// missing-field message names each field in the user's language rather than by internal
        /// name.
        /// </summary>
        string TitleFieldTitle = Localization.GetResourceString("SearchTask_Title");
        string StatusFieldTitle = Localization.GetResourceString("SendTask_Status");
        string PrioFieldTitle = Localization.GetResourceString("SendTask_Priority");
        string StartDateFieldTitle = Localization.GetResourceString("SendTask_StartDate");
        string DueDateFieldTitle = Localization.GetResourceString("SendTask_DueDate");
        string PercentCompleteFieldTitle = Localization.GetResourceString("SendTask_PercentComplete");
        string DescFieldTitle = Localization.GetResourceString("SendTask_Description");

        /// <summary>
        /// Collects the localized names of fields the target list lacks. Every add checks Contains
        /// first, so a name appears at most once. AddMissingFieldInfo turns the entries into error
        /// text and then clears and nulls this list; the update path also clears it when
        /// TaskItem.Update fails.
        /// </summary>
        ArrayList SPFieldMissingList = new ArrayList();

        /// <summary>
        /// Chooses the branch taken in SetPriorityText and the message format used by the two
        /// AddMissingFieldInfo overloads.
        /// </summary>
        private enum ServiceAction
        {
            Add,
            Update,
            Search
        }

        /// <summary>
        /// Stored as plain ints in errorCode. With AccessIssue fixed at -1, implicit numbering
        /// gives Success 0, UpdateFailure 1, AddFailure 2, UpdateItemFailure 3 and SPFieldMissing
        /// 4, while CrossDomain is pinned to 9.
        /// </summary>
        private enum ErrorCode
        {
            Unknown = -2,
            AccessIssue = -1,
            Success,
            UpdateFailure,
            AddFailure,
            UpdateItemFailure,
            SPFieldMissing,
            CrossDomain = 9
        }

        #region GetTasks

        /// <summary>
        /// Returns a hashtable of lists, with list ID as key and list title as value.
        /// If requireEditPermissions == False, returns all available TaskList in the Web. Otherwise, only returns the list the user can 
        /// write to.
        /// </summary>
        /// <param name="webUrl">Url of the web</param>
        /// <param name="requireEditPermissions">boolean deciding whether the desired lists need to have edit permissions</param>
        /// <returns>Hashtable</returns>
        public Hashtable GetTasks(string webUrl, bool requireEditPermissions)
        {
            // With CatchAccessDeniedException off, an access failure reaches the catch blocks
            // below as an exception instead of being handled by SharePoint itself. The saved value
            // is put back in the finally block, so the setting is restored even when the error is
            // rethrown.
            bool oldStatus = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            Hashtable Lists = new Hashtable();
            try
            {
                // Only one trailing "/" is removed. This lets the requested URL compare equal to
                // Web.Url, which is reported without a trailing slash, in the check below.
                if (webUrl.EndsWith("/"))
                    webUrl = webUrl.Substring(0, webUrl.Length - 1);
                // No user token is passed, so the site opens under the identity of the current
                // request. Both objects are disposed by the using blocks.
                using (SPSite Site = new SPSite(webUrl))
                using (SPWeb Web = Site.OpenWeb())
                {
                    // OpenWeb returns the web tied to the constructor URL. If that web's URL
                    // differs from the requested one, ignoring case, the requested path is not
                    // itself a web, and the call ends with the invalid-web message as an error
                    // entry.
                    if (!Web.Url.ToLower().Equals(webUrl.ToLower()))
                        throw new Exception(Localization.GetResourceString("SendTasks_InvalidWeb")); //The Web URL <{0}> specified is invalid in this SharePoint server.

                    SPListCollection ListCol = Web.Lists;
                    // Restricts the enumeration to lists the current user can see before the
                    // template and permission filters run.
                    ListCol.ListsForCurrentUser = true;
                    foreach (SPList sl in ListCol)
                    {
                        // Only lists built from the Tasks or GanttTasks templates qualify. When
                        // requireEditPermissions is true, a list is also dropped unless the user
                        // may add items to it.
                        if (sl.BaseTemplate == SPListTemplateType.Tasks || sl.BaseTemplate == SPListTemplateType.GanttTasks)
                        {
                            // Keys are list GUID strings, so they are unique within one web and
                            // Hashtable.Add cannot meet a duplicate here.
                            if (requireEditPermissions == false || sl.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                                Lists.Add(sl.ID.ToString(), sl.Title); //add the list to the results collection
                        }
                    }
                }
            }
            catch (System.IO.FileNotFoundException ex)
            {
                // An error becomes an entry whose key is the empty string and whose value is the
                // message. Lists added before the failure stay in the table, so callers must look
                // for the "" key to detect an error.
                Lists.Add("", Localization.GetResourceString("SendTasks_InvalidWeb")); //The Web URL <{0}> specified is invalid in this SharePoint server.
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                // When THROW_ERR is set the exception propagates after the error entry is added
                // and traced. The finally block still restores CatchAccessDeniedException.
                if (Common.THROW_ERR) throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                Lists.Add("", Localization.GetResourceString("SendTask_NoAccess")); //Your user account {0} doesn't have the authority to perform this action in the specified web site.
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR) throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as the invalid-web exception thrown above, reports its
                // own message under the same "" key.
                Lists.Add("", ex.Message);
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldStatus;
            }
            return Lists;

        }//End "GetTasks" Method

        /// <summary>
        /// Returns a collection of taskitems with basic info, including title(file name for Documents List), content type, due date, assigned to, priority, description and so on.
        /// </summary>
        /// <param name="itemCollection">Task item collection</param>
        /// <returns>Task item collection</returns>
        public TaskItems GetTaskItems(TaskItems itemCollection)
        {
            // Items are grouped by exact spSiteURL string so each web is opened once. For example,
            // items 1 and 3 on URL A and item 2 on URL B give two groups, A holding items 1 and 3
            // and B holding item 2. URLs that differ only in case or in a trailing slash form
            // separate groups.
            Hashtable webContainer = new Hashtable();
            ArrayList ItemsPerWeb = null;
            SPListItem SPItem = null;
            bool oldStatus = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            try
            {
                //need to break out the web container before calling it with token cache
                foreach (TaskItem item in itemCollection.items)
                {
                    // The first item for a URL creates its group, and later items with the same
                    // URL are appended to it, so items keep their input order within a group.
                    if (!webContainer.ContainsKey(item.spSiteURL))
                    {
                        ItemsPerWeb = new ArrayList();
                        ItemsPerWeb.Add(item);
                        webContainer.Add(item.spSiteURL, ItemsPerWeb);
                    }
                    else
                    {
                        ItemsPerWeb = (ArrayList)webContainer[item.spSiteURL];
                        ItemsPerWeb.Add(item);
                    }
                }

                // The context user is fetched once and its token is reused for every site, so all
                // webs open in that user's security context. GetCurrentUser throws when no context
                // is available, and the outer catch then fails the whole collection.
                SPUser connectUser = GetCurrentUser();
                foreach (string Url in webContainer.Keys)
                {
                    try
                    {
                        ItemsPerWeb = (ArrayList)webContainer[Url];
                        // The user token makes the site run with the caller's rights rather than
                        // the process identity. A URL outside the farm throws
                        // FileNotFoundException here, which the group-level catch below turns into
                        // CrossDomain for every item in the group.
                        using (SPSite Site = new SPSite(Url, connectUser.UserToken)) //Switch the context of site to the target Site (Url)
                        using (SPWeb Web = Site.OpenWeb())
                        {
                            // Only lists the user can see are returned, so an inaccessible list
                            // looks the same as an absent one.
                            Web.Lists.ListsForCurrentUser = true;
                            foreach (TaskItem item in ItemsPerWeb)
                            {
                                try
                                {
                                    // A malformed spListID, or an ID not found among the visible
                                    // lists, throws here and is handled by the generic catch
                                    // below, which reports the no-access message for that item
                                    // only.
                                    SPList List = Web.Lists[new Guid(item.spListID)];
                                    //Check if the list is the current web;  
                                    if (List != null)
                                    {
                                        try
                                        {
                                            try
                                            {
                                                // Both a null result and an exception end in the
                                                // catch just below, including the throw on the next
                                                // line, since it sits inside the same try. Either
                                                // way the item gets errorCode -1 and the
                                                // item-not-found message.
                                                SPItem = GetSPListItem(List, item.spItemID);
                                                if (SPItem == null)
                                                    throw new Exception(Localization.GetResourceString("SendTask_ItemNotFound").Replace("{0}", item.title)); //Item {0} cannot be found                                         
                                            }
                                            catch
                                            {
                                                // -1 equals ErrorCode.AccessIssue numerically. The
                                                // new exception is caught one level up, which copies
                                                // its message onto the item.
                                                item.errorCode = -1; 
                                                throw new Exception(Localization.GetResourceString("SendTask_ItemNotFound").Replace("{0}", item.title)); //Item {0} cannot be found  
                                            }
                                            // Overwrites the caller's values with those stored in
                                            // SharePoint, including the list, web and link fields,
                                            // before the item is marked successful.
                                            AssignItemInfoFromSP(SPItem, item);
                                            item.isSuccess = true;
                                        }
                                        catch (Exception exItem)
                                        {
                                            item.isSuccess = false;
                                            item.message = exItem.Message;
                                            Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exItem);
                                            if (Common.THROW_ERR) throw;
                                        }
                                    }
                                    else
                                    { //since we already searched within list of the currrent web only, this indicates no sufficient permission.
                                        // Permission wording is used because the list lookup above
                                        // was limited to lists visible to the current user.
                                        item.isSuccess = false;
                                        item.message = Localization.GetResourceString("SendTask_NoPermission");
                                    }

                                }
                                catch (UnauthorizedAccessException ex)
                                {
                                    item.isSuccess = false;
                                    item.message = Localization.GetResourceString("SendTask_NoPermission"); //Your user account {0} doesn't have the authority to perform this action in the specified list.
                                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                                    if (Common.THROW_ERR) throw;
                                }
                                catch (Exception ex)
                                {
                                    // Unexpected item-level errors are reported with the web-level
                                    // no-access message, and the loop moves on to the next item of
                                    // the group.
                                    item.isSuccess = false;
                                    item.message = Localization.GetResourceString("SendTask_NoAccess"); //Your user account {0} doesn't have the authority to perform this action in the specified web site.
                                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                                    if (Common.THROW_ERR) throw;
                                }
                            }
                        }//End of ForEach Web
                    }
                    catch (ThreadAbortException ex)
                    {
                        // Items already read successfully keep their data; only the rest are
                        // marked. The last assignment overwrites the exception text, so the
                        // no-access resource string is what the caller sees.
                        if (Common.THROW_ERR) throw;
                        foreach (TaskItem item in ItemsPerWeb) 
                        {
                            if (!item.isSuccess)
                            {
                                item.errorCode = (int)ErrorCode.AccessIssue;
                                item.isSuccess = false;
                                item.message = ex.Message;
                                item.message = Localization.GetResourceString("SendTask_NoAccess"); //Your user account {0} doesn't have the authority to perform this action in the specified web site.
                            }
                        }
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        if (Common.THROW_ERR) throw;
                        foreach (TaskItem item in ItemsPerWeb) 
                        {
                            // A site that cannot be opened fails every item in its group with
                            // CrossDomain (9) and the cross-domain message, without tracing.
                            item.errorCode = (int)ErrorCode.CrossDomain;
                            item.isSuccess = false;
                            item.message = Localization.GetResourceString("SendTask_CrossDomainSiteUrl"); //The site Url <{0}> is invalid in current SharePoint deployment. Make sure it is deployed in the same farm.
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Access denied while opening the site or web marks every item of the
                        // group, but leaves errorCode untouched.
                        if (Common.THROW_ERR) throw;
                        foreach (TaskItem item in ItemsPerWeb) 
                        {
                            item.isSuccess = false;
                            item.message = Localization.GetResourceString("SendTask_NoAccess"); //Your user account {0} doesn't have the authority to perform this action in the specified web site.
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other group-level failure copies the exception text to every item of
                        // the group, overwriting values already set by a successful read.
                        Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                        if (Common.THROW_ERR) throw;
                        foreach (TaskItem item in ItemsPerWeb) 
                        {
                            item.isSuccess = false;
                            item.message = ex.Message;
                        }
                    }
                    finally
                    {
                        // Runs for every group, including failed ones, and nulls the local
                        // variable, so the catch blocks of the next group never see a stale list.
                        if (ItemsPerWeb != null)
                        {
                            ItemsPerWeb.Clear(); 
                            ItemsPerWeb = null;
                        }
                    }
                }//End of ForEachSite

                // Collection-level success only means the loop finished. Individual failures are
                // carried by each item's isSuccess and message, so callers must check every item.
                itemCollection.isSuccess = true;
                itemCollection.message = "";
            }
            catch (Exception ex)
            {
                // Only failures outside the per-group handling reach here, such as no current user
                // or an item whose URL is null, which Hashtable rejects as a key.
                itemCollection.isSuccess = false;
                itemCollection.message = ex.Message;
                itemCollection.error = ex.ToString();
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                if (webContainer != null)
                {
                    webContainer.Clear(); 
                    webContainer = null;
                }
                SPSecurity.CatchAccessDeniedException = oldStatus;
            }
            return itemCollection;
        }//End of GetTaskItems

        /// <summary>
        /// Returns the distinct Priority choice texts of all lists in the given sites, in
        /// first-seen order. When a site has no list entries yet, they are filled from
        /// GetAllListsFromWeb, which changes the caller's site object as a side effect.
        /// </summary>
        internal List<string> GetPriorities(List<site> sites)
        {
            List<string> priorities = new List<string>();
            // The old value is captured before the try so the finally block can restore it even if
            // the first SPSite constructor throws.
            bool oldStatus = SPSecurity.CatchAccessDeniedException;
            try
            {
                SPSecurity.CatchAccessDeniedException = false;
                foreach (site s in sites)
                {
                    // Sites open without a user token, under the request's identity. A site that
                    // fails to open ends the whole loop through the outer catch and returns the
                    // choices gathered so far.
                    using (SPSite site = new SPSite(s.url))
                    using (SPWeb web = site.OpenWeb())
                    {
                        if (s.lists == null)
                            s.lists = GetAllListsFromWeb(web);
                        foreach (list l in s.lists)
                        {
                            try
                            {
                                // An unknown or malformed list ID throws and the list is skipped
                                // by the continue in the outer catch.
                                SPList splist = web.Lists[new Guid(l.id)];
                                try
                                {
                                    // Guid.Empty means neither the built-in Priority ID nor the
                                    // "Priority" name resolved in this list, so the list adds no
                                    // choices.
                                    Guid fieldId = GetFieldID(splist, PRIORITY, SPBuiltInFieldId.Priority);
                                    if (fieldId.Equals(System.Guid.Empty)) continue;

                                    // The cast throws when the Priority field is not a choice
                                    // field, and that list is skipped by the inner catch.
                                    SPFieldMultiChoice field = (SPFieldMultiChoice)splist.Fields[fieldId];
                                    foreach (string choice in field.Choices)
                                    {
                                        // List.Contains compares exactly and case-sensitively, so
                                        // identical choice texts from several lists appear once,
                                        // while texts differing only in case are both kept.
                                        if (!priorities.Contains(choice))
                                            priorities.Add(choice);
                                    }
                                }
                                catch (Exception)
                                {
                                    // Without THROW_ERR the failure is ignored and the next list
                                    // is tried.
                                    if (Common.THROW_ERR) throw;
                                    continue;
                                }
                            }
                            catch (Exception)
                            {
                                if (Common.THROW_ERR) throw;
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldStatus;
            }
            return priorities;
        }

        #endregion //End of GetTasks Methods

        #region ADDTOSHAREPOINT

        /// <summary>
        /// Adds an item to the given SharePoint Tasklist
        /// </summary>
        /// <param name="item">Src TaskItem</param>
        internal void AddToSharePoint(TaskItem item)
        {
            try
            {
                // A missing URL fails the item through the catch below. The finally block still
                // runs AddMissingFieldInfo, which is a no-op for an empty missing-field list.
                if(string.IsNullOrEmpty(item.spSiteURL)) throw new Exception(Localization.GetResourceString("SendTasks_InvalidWeb")); //The Web URL <{0}> specified is invalid in this SharePoint server.
                 
                // Only the URL is trimmed here; the value is replaced with the web's own URL once
                // the web is open.
                if (item.spSiteURL.EndsWith("/"))
                    item.spSiteURL = item.spSiteURL.Substring(0, item.spSiteURL.Length - 1);
                SPUser connectUser = GetCurrentUser();
                // Opens the site in the current user's context, so list permissions are those of
                // the caller.
                using (SPSite Site = new SPSite(item.spSiteURL, connectUser.UserToken)) //Switch the context of site to the target Site (Url)
                using (SPWeb Web = Site.OpenWeb())
                {
                    SPList List = Web.Lists[new Guid(item.spListID)];
                    // Lets the item be written without form-digest validation of the request.
                    Web.AllowUnsafeUpdates = true;
                    // The item's list ID and web URL are replaced with the values of the objects
                    // actually opened, so the warning logged on failure and the copied-back data
                    // use SharePoint's own form.
                    item.spListID = List.ID.ToString();
                    item.spSiteURL = Web.Url;
                    // Failures inside the add are recorded on the item and are rethrown only when
                    // THROW_ERR is set.
                    AddTaskItemToSharePoint(List, item, connectUser);
                }
            }
            catch (Exception exp)
            {
                item.isSuccess = false;
                item.message = exp.Message;
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                // Runs whether or not the add succeeded and appends any missing-field names to
                // item.message.
                AddMissingFieldInfo(item, ServiceAction.Add);
            }
        }//End of Add

        /// <summary>
        /// Adds an item collection to the given SharePoint Tasklist
        /// </summary>
        /// <param name="itemCollection">Task item collection</param>
        internal void AddToSharePoint(TaskItems itemCollection)
        {
            SPUser connectUser = null;
            try
            {
                // The collection's webUrl is used for every item, and each item's own spSiteURL is
                // replaced below.
                if (string.IsNullOrEmpty(itemCollection.webUrl) )
                    throw new Exception(Localization.GetResourceString("SendTasks_InvalidWeb")); //The Web URL <{0}> specified is invalid in this SharePoint server.
                
                if (itemCollection.webUrl.EndsWith("/"))
                    itemCollection.webUrl = itemCollection.webUrl.Substring(0, itemCollection.webUrl.Length - 1);
                connectUser = GetCurrentUser();
                using (SPSite Site = new SPSite(itemCollection.webUrl, connectUser.UserToken)) //Switch the context of site to the target Site (Url)
                using (SPWeb Web = Site.OpenWeb())
                {
                    SPList List = null;
                    // A non-empty listID takes priority. Otherwise listName is used as a list
                    // title, and an unknown title throws, which fails the whole collection.
                    if (string.IsNullOrEmpty(itemCollection.listID))
                        List = Web.Lists[itemCollection.listName];
                    else
                        List = Web.Lists[new Guid(itemCollection.listID)];
                    Web.AllowUnsafeUpdates = true;
                    // Built from the web URL and the list's root folder URL so callers receive the
                    // list address after the add.
                    itemCollection.listUrl = Web.Url + "/" + List.RootFolder.Url;
                    foreach (TaskItem item in itemCollection.items)
                    {
                        // Each item is pointed at this list and web before the add, overwriting
                        // any per-item values the caller sent.
                        item.spListID = List.ID.ToString();
                        item.spSiteURL = Web.Url;
                        AddTaskItemToSharePoint(List, item, connectUser);
                    }
                    // Reached even when some items failed, since AddTaskItemToSharePoint records
                    // failures on the item instead of throwing unless THROW_ERR is set.
                    itemCollection.isSuccess = true;
                    itemCollection.message = "";
                }
            }
            catch (Exception exp)
            {
                itemCollection.isSuccess = false;
                itemCollection.message = exp.Message;
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
                // Runs only without THROW_ERR. Failed items that have no message of their own get
                // the collection-level exception text; messages set earlier are kept.
                try
                {
                    //sets the message for the failed items.
                    foreach (TaskItem item in itemCollection.items)
                    {
                        if (!item.isSuccess && string.IsNullOrEmpty(item.message)) item.message = exp.Message;
                    }
                }
                catch (Exception)
                {
                    if (Common.THROW_ERR) throw;
                }
            }
            finally
            {
                // Missing-field names collected over all items are reported once, on the
                // collection, rather than on single items.
                AddMissingFieldInfo(itemCollection, ServiceAction.Add);
                connectUser = null;
            }
        }//End of Add

        /// <summary>
        /// Task add to List
        /// </summary>
        /// <param name="List">SPList</param>
        /// <param name="item">TaskItem</param>
        /// <param name="CurrentUser">CurrentUser</param>
        private void AddTaskItemToSharePoint(SPList List, TaskItem item, SPUser CurrentUser)
        {
            try
            {
                // AddListItems is checked first so a caller without rights gets a message naming
                // the account. ValidateUser then throws when a non-empty assignee cannot be
                // resolved, so nothing is created for a bad assignee.
                if (!List.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                    throw new Exception(Localization.GetResourceString("SendTask_NoPermission").Replace("{0}", CurrentUser.Name)); //Your user account {0} doesn't have the authority to perform this action in the specified list.
                //Check if AssignedTo field value exists
                ValidateUser(item.assignedTo ?? "");

                // The query only supplies an SPListItemCollection on which Add can be called.
                // RowLimit 1 keeps the fetch small, and the items it returns are not used.
                SPQuery query = new SPQuery();
                query.ViewAttributes = "Scope=\"Recursive\"";
                query.RowLimit = 1;
                SPListItemCollection myItems = List.GetItems(query);
                // The new item exists only in memory until TaskItem.Update below, so an exception
                // before that point creates nothing in the list.
                SPListItem TaskItem = myItems.Add();
                // The resolved Title ID is stored back in the instance field. Without THROW_ERR an
                // absent Title gives Guid.Empty, and the assignment on the next line fails the
                // whole add through the outer catch.
                TITLE_ID = GetFieldID(TaskItem, TITLE, TITLE_ID);
                TaskItem[TITLE_ID] = item.title;
                // The Priority field is always written when present, because SetPriorityText in
                // Add mode turns a missing priority into the second choice. A priority above the
                // number of choices throws and aborts the add.
                PRIORITY_ID = GetFieldID(TaskItem, PRIORITY, PRIORITY_ID);
                if (!PRIORITY_ID.Equals(System.Guid.Empty))
                {
                    SetPriorityText(List, item, ServiceAction.Add);
                    TaskItem[PRIORITY_ID] = item.priorityText;
                }
                else if (!SPFieldMissingList.Contains(PrioFieldTitle))
                    SPFieldMissingList.Add(PrioFieldTitle);

                try
                {
                    // When the field exists, a null start date becomes today. A supplied date on a
                    // list without the field is recorded as missing, and a failed conversion is
                    // ignored unless THROW_ERR is set, leaving the field unset.
                    START_DATE_ID = GetFieldID(TaskItem, START_DATE, START_DATE_ID);
                    if (!START_DATE_ID.Equals(System.Guid.Empty))
                    {
                        // Only null triggers the default, so an empty string is passed to
                        // ConvertToShortDate.
                        if (item.startDate == null)
                            TaskItem[START_DATE_ID] = System.DateTime.Today;
                        else
                            TaskItem[START_DATE_ID] = Common.ConvertToShortDate(item.startDate);
                    }
                    else if (item.startDate != null && !SPFieldMissingList.Contains(StartDateFieldTitle))
                        SPFieldMissingList.Add(StartDateFieldTitle);
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    // Due date is written only when supplied, so an omitted date leaves the new
                    // item without one.
                    if (!string.IsNullOrEmpty(item.dueDate))
                    {
                        DUE_DATE_ID = GetFieldID(TaskItem, DUE_DATE, DUE_DATE_ID);
                        if (!DUE_DATE_ID.Equals(System.Guid.Empty))
                            TaskItem[DUE_DATE_ID] = Common.ConvertToShortDate(item.dueDate);
                        else if (!SPFieldMissingList.Contains(DueDateFieldTitle))
                            SPFieldMissingList.Add(DueDateFieldTitle);
                    }
                }
                catch
                {
                    // A date that cannot be converted is cleared on the caller's item, and the
                    // task is still created without a due date.
                    item.dueDate = null;
                    if (Common.THROW_ERR) throw;
                }


                // -1 marks an omitted value, which leaves the field unset.
                if (item.percentComplete != -1)
                {
                    PERCENT_COMPLETE_ID = GetFieldID(TaskItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);
                    if (!PERCENT_COMPLETE_ID.Equals(System.Guid.Empty))
                    {
                        // When the number field shows as a percentage, 22 becomes 0.22. The
                        // changed value stays on item.percentComplete, and SetStatus relies on it
                        // being a fraction.
                        if (TaskItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber &&
                           ((SPFieldNumber)TaskItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
                            item.percentComplete = double.Parse(item.percentComplete.ToString()) / 100;//SharePoint uses 0.22 for 22% on Edit mode.
                        TaskItem[PERCENT_COMPLETE_ID] = item.percentComplete;
                    }
                    else if (!SPFieldMissingList.Contains(PercentCompleteFieldTitle))
                        SPFieldMissingList.Add(PercentCompleteFieldTitle);
                }

                // An explicit status is kept, otherwise one is derived from the fraction set
                // above, for example 0.22 gives in progress. The Status field is then written
                // whenever it exists.
                item.status = SetStatus(item.status, item.percentComplete);
                STATUS_ID = GetFieldID(TaskItem, STATUS, STATUS_ID);
                if (!STATUS_ID.Equals(System.Guid.Empty))
                    TaskItem[STATUS_ID] = item.status;
                else if (!SPFieldMissingList.Contains(StatusFieldTitle))
                    SPFieldMissingList.Add(StatusFieldTitle);

                // Values already containing ";#" are passed unchanged. A bare login gets "-1;#" in
                // front so the value takes the lookup form of an ID and a text.
                if (!string.IsNullOrEmpty(item.assignedTo))
                {
                    ASSIGNED_TO_ID = GetFieldID(TaskItem, ASSIGNED_TO, ASSIGNED_TO_ID);
                    if (!ASSIGNED_TO_ID.Equals(System.Guid.Empty))
                        TaskItem[ASSIGNED_TO_ID] = item.assignedTo.Contains(";#") ? item.assignedTo : "-1;#" + item.assignedTo; //SharePoint uses ";#" to separate domain and account.
                    else if (!SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_Resource")))
                        SPFieldMissingList.Add(Localization.GetResourceString("SendTask_Resource"));
                }

                // An empty description writes nothing. A conversion failure clears the caller's
                // description but still creates the task.
                if (!string.IsNullOrEmpty(item.description))
                {
                    try
                    {
                        // Common.SetSPHtml reshapes the markup first, and the decoded result is
                        // what gets stored in the Body field.
                        item.description = Common.SetSPHtml(item.description, "span", "div", "display:inline"); //Data Directly formatted
                        DESCRIPTION_ID = GetFieldID(TaskItem, DESCRIPTION, DESCRIPTION_ID);
                        if (!DESCRIPTION_ID.Equals(System.Guid.Empty))
                            TaskItem[DESCRIPTION_ID] = SPEncode.HtmlDecode(item.description); //Convert special characters back to HTML Codes
                        else if (!SPFieldMissingList.Contains(DescFieldTitle))
                            SPFieldMissingList.Add(DescFieldTitle);
                    }
                    catch
                    {
                        item.description = "";
                        if (Common.THROW_ERR) throw;
                    }
                }
                // Update is the only step that persists the item. On success AssignItemInfoFromSP
                // reloads the item's values, so the caller gets the new item ID, the display link
                // and the values SharePoint stored.
                try
                {
                    TaskItem.Update();
                    item.isSuccess = true;
                    // isSuccess is set before the copy-back, so a failure while copying values
                    // does not mark the add as failed.
                    AssignItemInfoFromSP(TaskItem, item);
                }
                catch (ThreadAbortException exp)
                {
                    // AddFailure is 2. ThreadAbortException is caught separately but recorded the
                    // same way as other failures.
                    item.errorCode = (int)ErrorCode.AddFailure;
                    item.isSuccess = false;
                    item.message = exp.Message;
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;
                }
                catch (Exception exp)
                {
                    // A rejected Update leaves the item uncreated and reports SharePoint's
                    // message.
                    item.errorCode = (int)ErrorCode.AddFailure;
                    item.isSuccess = false;
                    item.message = exp.Message;
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;
                }

            }
            catch (Exception exp)
            {
                // Failures before the Update, such as missing permission, an unknown assignee or
                // an invalid priority, end here. They are written as a warning event that names
                // the site, list ID and list name.
                item.isSuccess = false;
                item.message = exp.Message;
                // The text is filled with Replace rather than string.Format, so braces inside the
                // exception text cannot break the formatting.
                string msg = "Error in sending topic to SharePoint list '{0}'. Details below.\r\n{1}";
                EventProvider.WriteWarning(msg.Replace("{0}", item.spSiteURL + ":ListID-" + item.spListID + ":ListName-" + item.spListName).Replace("{1}", exp.ToString()), LogMessages.SVC_ERROR_EVENTID); 
                if (Common.THROW_ERR) throw;

            }
        }

        #endregion //ADDTOSHAREPOINT

        #region UPDATETOSHAREPOINT

        /// <summary>
        /// Updates items to SharePoint 
        /// </summary>
        /// <param name="item">Src TaskItem</param>
        internal void UpdateToSharePoint(TaskItem item)
        {
            bool oldStatus = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
             SPUser connectUser = null;
            try
            {
                // Unlike the add path, the URL is not trimmed and is passed to SPSite as given.
                if (string.IsNullOrEmpty(item.spSiteURL))
                    throw new Exception(Localization.GetResourceString("SendTasks_InvalidWeb")); //The Web URL <{0}> specified is invalid in this SharePoint server.               

                connectUser = GetCurrentUser();
                try
                {
                    // The site opens under the caller's token, and UpdateTaskItemToSharePoint
                    // records most failures on the item itself, so only errors from opening the
                    // site, web or list usually reach the catches below.
                    using (SPSite Site = new SPSite(item.spSiteURL, connectUser.UserToken)) //Switch the context of site to the target Site (Url)
                    using (SPWeb Web = Site.OpenWeb())
                    {
                        SPList List = Web.Lists[new Guid(item.spListID)];
                        Web.AllowUnsafeUpdates = true;
                        UpdateTaskItemToSharePoint(List, item); 
                    }
                }
                catch (System.IO.FileNotFoundException exp)
                {
                    // IsItemInCurrentWebApplication marks CrossDomain and its own message when the
                    // URL belongs to another host. Only an item on the current host gets the
                    // invalid-web message.
                    if (IsItemInCurrentWebApplication(item))
                    {
                        item.isSuccess = false;
                        item.message = Localization.GetResourceString("SendTasks_InvalidWeb"); //The Web URL <{0}> specified is invalid in this SharePoint server.
                    }
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;
                }
                catch (UnauthorizedAccessException exp)
                {
                    // Access denied while opening the target is reported with the web-level
                    // no-access text.
                    item.isSuccess = false;
                    item.message = Localization.GetResourceString("SendTask_NoAccess"); //Your user account {0} doesn't have the authority to perform this action in the specified web site.
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;
                }
                catch (Exception exp)
                {
                    // A message already set deeper in the call, for example by
                    // UpdateTaskItemToSharePoint, is kept, and only an item without one gets the
                    // invalid-web text.
                    if (string.IsNullOrEmpty(item.message))
                    {
                        item.isSuccess = false;
                        item.message = Localization.GetResourceString("SendTasks_InvalidWeb"); //The Web URL <{0}> specified is invalid in this SharePoint server.
                    }
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;                    
                }
                finally
                {
                    connectUser = null; 
                }
            }
            catch (Exception exp)
            {
                item.isSuccess = false;
                item.message = exp.Message;
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                // Always runs, and appends the comma-separated missing-field names to item.message
                // in Update form.
                AddMissingFieldInfo(item, ServiceAction.Update);
                SPSecurity.CatchAccessDeniedException = oldStatus;
            }

        }//End of UpdateItem

        /// <summary>
        /// Update Tasklist items to SharePoint 
        /// </summary>
        /// <param name="itemCollection">Task item collection</param>
        internal void UpdateToSharePoint(TaskItems itemCollection)
        {
            bool oldStatus = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            SPUser connectUser = null;
            try
            {                
                // One context user is fetched for all items. Each item then opens its own site and
                // web, so items may target different webs.
                connectUser = GetCurrentUser();
                foreach (TaskItem item in itemCollection.items)
                {
                    try
                    {
                        // A per-item failure is caught inside the loop, so one bad item does not
                        // stop the remaining ones.
                        using (SPSite Site = new SPSite(item.spSiteURL, connectUser.UserToken)) //Switch the context of site to the target Site (Url)
                        using (SPWeb Web = Site.OpenWeb())
                        {
                            SPList List = Web.Lists[new Guid(item.spListID)];
                            Web.AllowUnsafeUpdates = true;
                            UpdateTaskItemToSharePoint(List, item);
                            // Set each time UpdateTaskItemToSharePoint returns, and that method
                            // returns even after recording a failure unless THROW_ERR is set. The
                            // collection flag says little about single items, whose own flags must
                            // be checked.
                            itemCollection.isSuccess = true;
                            itemCollection.message = "";
                        }
                    }
                    catch (System.IO.FileNotFoundException exp)
                    {
                        if (IsItemInCurrentWebApplication(item))
                        {
                            item.isSuccess = false;
                            item.message = Localization.GetResourceString("SendTasks_InvalidWeb"); //The Web URL <{0}> specified is invalid in this SharePoint server.
                        }
                        Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                        if (Common.THROW_ERR) throw;
                    }
                    catch (UnauthorizedAccessException exp)
                    {
                        item.isSuccess = false;
                        // The collection path uses a different resource text for access denied
                        // than the single-item overload.
                        item.message = Localization.GetResourceString("SPTopic_UpdateFailedNoAccess");
                        Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                        if (Common.THROW_ERR) throw;
                    }
                    catch (Exception exp)
                    {
                        if (string.IsNullOrEmpty(item.message))
                        {
                            item.isSuccess = false;
                            item.message = Localization.GetResourceString("SendTasks_InvalidWeb"); //The Web URL <{0}> specified is invalid in this SharePoint server.
                        }
                        Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                        if (Common.THROW_ERR) throw;
                    }
                }
            }
            catch (Exception exp)
            {
                // Reached for failures outside the per-item handlers, such as no current user.
                // Items that failed without a message then get the exception text.
                itemCollection.isSuccess = false;
                itemCollection.message = exp.Message;
                try
                {
                    //sets the message for the failed items.
                    foreach (TaskItem item in itemCollection.items)
                    {
                        if (!item.isSuccess && string.IsNullOrEmpty(item.message)) item.message = exp.Message;
                    }
                }
                catch { }
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                // Missing fields collected over all items are reported once on the collection. A
                // single missing field on update yields the specific Update_InvalidField message.
                AddMissingFieldInfo(itemCollection, ServiceAction.Update);
                connectUser = null;
                SPSecurity.CatchAccessDeniedException = oldStatus;
            }
        }//End of UpdateItem

        /// <summary>
        /// Update Tasklist items to SharePoint 
        /// </summary>
        /// <param name="List">SPList</param>
        /// <param name="item">TaskItem</param>
        private void UpdateTaskItemToSharePoint(SPList List, TaskItem item)
        {
            SPListItem TaskItem = null;
            SPUser connectUser = null;
            try
            {
                connectUser = GetCurrentUser();
                // EditListItems is required, and the message names the account. ValidateUser then
                // rejects an unknown assignee before any field of the stored item is touched.
                if (!List.DoesUserHavePermissions(SPBasePermissions.EditListItems))
                    throw new Exception(Localization.GetResourceString("SendTask_NoPermission").Replace("{0}", connectUser.Name)); //Your user account {0} doesn't have the authority to perform this action in the specified list.
                //Check if AssignedTo field value exists
                ValidateUser(item.assignedTo ?? "");
                try
                {
                    // GetItemById throws for an unknown ID, and both that and a null result become
                    // the same invalid-item message. The exception escapes to the outer catch,
                    // which marks UpdateFailure.
                    TaskItem = List.GetItemById(item.spItemID);
                    if (TaskItem == null)
                        throw new Exception(Localization.GetResourceString("SendTask_InvalidItem").Replace("{0}", item.title)); //Item {0} cannot be found
                }
                catch
                {
                    throw new Exception(Localization.GetResourceString("SendTask_InvalidItem").Replace("{0}", item.title)); //Item {0} cannot be found
          
                }

                #region TITLE
                // Links lists keep the title inside the URL field. The text after the last comma
                // is kept and what precedes it is replaced, so "Old,Tail" with title "New" becomes
                // "New,Tail"; with no comma the whole old value is kept, giving "New,Old".
                if (TaskItem.ParentList.BaseTemplate == SPListTemplateType.Links)
                {
                    if (item.title != null)
                    {
                        // The Links branch does not resolve DUE_DATE_ID, so that field keeps
                        // whatever earlier lookups left in it.
                        string texturlValue = TaskItem["URL"].ToString();
                        string URLValue = texturlValue.Substring((texturlValue.LastIndexOf(",") + 1));
                        TaskItem["URL"] = item.title + "," + URLValue;
                    }
                }
                else
                {
                    // A null title means leave the title as it is. Lists without a Title field,
                    // such as document libraries, fall back to Name.
                    if (item.title != null)
                    {
                        TITLE_ID = GetFieldID(TaskItem, TITLE, TITLE_ID);
                        if (!TITLE_ID.Equals(System.Guid.Empty))
                            TaskItem[TITLE_ID] = item.title;
                        else
                        {
                            // When neither Title nor Name exists, the localized title name is
                            // recorded as missing and the rest of the update continues.
                            NAME_ID = GetFieldID(TaskItem, NAME, NAME_ID);
                            if (!NAME_ID.Equals(System.Guid.Empty))
                                TaskItem[NAME_ID] = item.title;
                            else if (!SPFieldMissingList.Contains(Localization.GetResourceString("SearchTask_Title")))
                                SPFieldMissingList.Add(Localization.GetResourceString("SearchTask_Title"));
                        }
                    }
                    // Calendar lists have no task due date, so for the Events template the End
                    // Date field is used as the due date.
                    DUE_DATE_ID = GetFieldID(TaskItem, DUE_DATE, DUE_DATE_ID);
                    if (TaskItem.ParentList.BaseTemplate == SPListTemplateType.Events)
                    {
                        DUE_DATE_ID = GetFieldID(TaskItem, END_DATE, END_DATE_ID);
                    }
                }
                #endregion TITLE

                #region CHECK_FIELDS_EXISTENCY
                // Every field used below is re-resolved against this item, and each result is kept
                // in the instance fields.
                PRIORITY_ID = GetFieldID(TaskItem, PRIORITY, PRIORITY_ID);
                START_DATE_ID = GetFieldID(TaskItem, START_DATE, START_DATE_ID);
                PERCENT_COMPLETE_ID = GetFieldID(TaskItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);
                STATUS_ID = GetFieldID(TaskItem, STATUS, STATUS_ID);
                ASSIGNED_TO_ID = GetFieldID(TaskItem, ASSIGNED_TO, ASSIGNED_TO_ID);
                DESCRIPTION_ID = GetFieldID(TaskItem, DESCRIPTION, DESCRIPTION_ID);

                // A second check against the parent list's own field collection. Any ID not found
                // there is set to Guid.Empty, which the sections below treat as an absent field.
                SPFieldCollection sysFields = TaskItem.ParentList.Fields;
                if (!sysFields.Contains(PRIORITY_ID)) PRIORITY_ID = System.Guid.Empty;
                if (!sysFields.Contains(START_DATE_ID)) START_DATE_ID = System.Guid.Empty;
                if (!sysFields.Contains(DUE_DATE_ID)) DUE_DATE_ID = System.Guid.Empty;
                if (!sysFields.Contains(PERCENT_COMPLETE_ID)) PERCENT_COMPLETE_ID = System.Guid.Empty;
                if (!sysFields.Contains(STATUS_ID)) STATUS_ID = System.Guid.Empty;
                if (!sysFields.Contains(ASSIGNED_TO_ID)) ASSIGNED_TO_ID = System.Guid.Empty;
                if (!sysFields.Contains(DESCRIPTION_ID)) DESCRIPTION_ID = System.Guid.Empty;
                #endregion CHECK_FIELDS_EXISTENCY

                #region PRIORITY
                // When the field exists, a priority of -1 clears it. An absent field is reported
                // missing only when a priority was supplied.
                if (!PRIORITY_ID.Equals(System.Guid.Empty))
                {
                    // -1 means no priority and clears the stored value. Any other value is
                    // translated into choice text by SetPriorityText.
                    if (item.priority == -1)
                        TaskItem[PRIORITY_ID] = null;
                    else
                    {
                        // SetPriorityText may set INVALID_PRIORITY. It does so for a 0 priority
                        // whose text equals the stored value, or for a number above the choice
                        // count, and the stored priority is then left alone.
                        SetPriorityText(TaskItem, item, ServiceAction.Update);
                        if (item.priorityText != INVALID_PRIORITY) //no priorityText being set, it indicates we cannot find a proper value for input priority
                            TaskItem[PRIORITY_ID] = item.priorityText;
                    }
                }
                else if (item.priority != -1 && !SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_Priority")))
                    SPFieldMissingList.Add(Localization.GetResourceString("SendTask_Priority"));
                #endregion PRIORITY

                #region START_DATE
                // On update an empty start date clears the field, unlike the add path, which
                // defaults it to today.
                try
                {
                    if (!START_DATE_ID.Equals(System.Guid.Empty))
                    {
                        // The same conversion as the add path is used, so a date that fails here
                        // fails the same way on add.
                        if (string.IsNullOrEmpty(item.startDate))
                            TaskItem[START_DATE_ID] = null;
                        else
                            TaskItem[START_DATE_ID] = Common.ConvertToShortDate(item.startDate);
                    }
                    else if (!string.IsNullOrEmpty(item.startDate) && !SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_StartDate")))
                        SPFieldMissingList.Add(Localization.GetResourceString("SendTask_StartDate"));
                }

                catch
                {
                    // A field that fails is skipped and the update goes on. UpdateItemFailure (3)
                    // is recorded, and the check after TaskItem.Update then keeps isSuccess false
                    // even though the other fields are saved.
                    item.errorCode = (int)ErrorCode.UpdateItemFailure;
                    item.message = item.message + " " + Localization.GetResourceString("SendTask_InvalidItemUpdate").Replace("{0}", Localization.GetResourceString("SendTask_StartDate")).Replace("{1}", item.startDate); //Update item failed. {0} is not updated.
                    if (Common.THROW_ERR) throw;
                }
                #endregion START_DATE

                #region CHECK_DUE_DATE
                try
                {
                    // Uses the ID chosen above, which is End Date for calendar lists. An empty
                    // value clears the field.
                    if (!DUE_DATE_ID.Equals(System.Guid.Empty))
                    {
                        if (string.IsNullOrEmpty(item.dueDate))
                            TaskItem[DUE_DATE_ID] = null;
                        else
                            TaskItem[DUE_DATE_ID] = Common.ConvertToShortDate(item.dueDate);
                    }
                    else if (!string.IsNullOrEmpty(item.dueDate) && !SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_DueDate")))
                        SPFieldMissingList.Add(Localization.GetResourceString("SendTask_DueDate"));
                }
                catch
                {
                    item.errorCode = (int)ErrorCode.UpdateItemFailure;
                    item.message = item.message + " " + Localization.GetResourceString("SendTask_InvalidItemUpdate").Replace("{0}", Localization.GetResourceString("SendTask_DueDate")).Replace("{1}", item.dueDate); //Update item failed. {0} is not updated.
                    if (Common.THROW_ERR) throw;
                }
                #endregion CHECK_DUE_DATE

                #region CHECK_PERCENT_COMPLETE
                // -1 clears the field. When the field is absent, only a positive value is reported
                // as missing.
                try
                {
                    if (!PERCENT_COMPLETE_ID.Equals(System.Guid.Empty))
                    {
                        // A value of 0 is written as 0 rather than cleared, because only -1 counts
                        // as no value.
                        if (item.percentComplete != -1)
                        {
                            // 50 becomes 0.5 on a percentage field. The caller's item keeps the
                            // scaled value until the copy-back in the finally block reloads it.
                            if (TaskItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber &&
                                ((SPFieldNumber)TaskItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
                                item.percentComplete = double.Parse(item.percentComplete.ToString()) / 100;//SharePoint uses 0.22 for 22% on Edit mode.
                            TaskItem[PERCENT_COMPLETE_ID] = item.percentComplete;
                        }
                        else
                            TaskItem[PERCENT_COMPLETE_ID] = null;
                    }
                    else if (item.percentComplete > 0 && !SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_PercentComplete")))
                        SPFieldMissingList.Add(Localization.GetResourceString("SendTask_PercentComplete"));
                }
                catch
                {
                    // Unlike the other field sections, the resource text is appended without a
                    // separating space.
                    item.errorCode = (int)ErrorCode.UpdateItemFailure;
                    item.message += Localization.GetResourceString("SendTask_InvalidItemUpdate").Replace("{0}", Localization.GetResourceString("SendTask_PercentComplete")).Replace("{1}", item.percentComplete.ToString()); //Update item failed. {0} is not updated.
                    if (Common.THROW_ERR) throw;
                }
                #endregion CHECK_PERCENT_COMPLETE

                // Status is derived from the fraction when not supplied, and it is written only
                // when the field exists; no missing-field entry is made for Status on update.
                item.status = SetStatus(item.status, item.percentComplete);
                if (!STATUS_ID.Equals(System.Guid.Empty)) TaskItem[STATUS_ID] = item.status;

                #region CHECK_ASSIGNED_TO
                try
                {
                    // A null assignee clears the field. Other values use the same ";#" lookup form
                    // as the add path.
                    if (!ASSIGNED_TO_ID.Equals(System.Guid.Empty))
                        TaskItem[ASSIGNED_TO_ID] = item.assignedTo == null ? null : item.assignedTo.Contains(";#") ? item.assignedTo : "-1;#" + item.assignedTo; //SharePoint uses ";#" to separate domain and account.
                    else if (!string.IsNullOrEmpty(item.assignedTo) && !SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_Resource")))
                        SPFieldMissingList.Add(Localization.GetResourceString("SendTask_Resource"));
                }
                catch
                {
                    item.errorCode = (int)ErrorCode.UpdateItemFailure;
                    item.message = item.message + " " + Localization.GetResourceString("SendTask_InvalidResource");
                    if (Common.THROW_ERR) throw;
                }
                #endregion CHECK_ASSIGNED_TO

                // A null description leaves the field as it is, while an empty string is still
                // passed through SetSPHtml and written. A conversion exception escapes to the
                // outer catch, which marks UpdateFailure for the whole item.
                if (item.description != null)
                {
                    item.description = Common.SetSPHtml(item.description, "span", "div", "display:inline"); //Data Directly formatted
                    if (!DESCRIPTION_ID.Equals(System.Guid.Empty))
                        TaskItem[DESCRIPTION_ID] = SPEncode.HtmlDecode(item.description); //Convert special characters back to HTML Codes
                    else if (!string.IsNullOrEmpty(item.description) && !SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_Description")))
                        SPFieldMissingList.Add(Localization.GetResourceString("SendTask_Description"));
                }
                // The saved changes include every field that did not fail. isSuccess is set only
                // when no section recorded UpdateItemFailure, so a partial save is reported as
                // unsuccessful.
                try
                {
                    TaskItem.Update();

                    // errorCode is compared rather than reset, so a code already on the item from
                    // an earlier step also decides the outcome.
                    if (item.errorCode != (int)ErrorCode.UpdateItemFailure)
                        item.isSuccess = true;                
                }
                catch (ThreadAbortException exp)
                {
                    item.errorCode = (int)ErrorCode.UpdateFailure;
                    item.isSuccess = false;
                    item.message = exp.Message;
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;
                }
                catch (Exception exp)
                {
                    // When Update itself fails, the missing-field list is emptied so the failure
                    // is reported by SharePoint's message alone and not mixed with missing-field
                    // text.
                    SPFieldMissingList.Clear(); //This may indicate some meta and data inconsistency
                    item.errorCode = (int)ErrorCode.UpdateFailure;
                    item.isSuccess = false;
                    item.message = exp.Message;
                    Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                    if (Common.THROW_ERR) throw;
                }
            }
            catch (Exception exp)
            {
                item.errorCode = (int)ErrorCode.UpdateFailure;
                item.isSuccess = false;
                item.message = exp.Message;
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                // Runs on every path. If the item was never loaded it is fetched again, and the
                // SharePoint values are copied back so the caller sees what is stored, whether or
                // not the update succeeded.
                if (TaskItem == null)
                    TaskItem = List.GetItemById(item.spItemID);
                if (TaskItem != null)
                    AssignItemInfoFromSP(TaskItem, item);
                connectUser = null;
                TaskItem = null;
            }
        }//End of UpdateItem

        #endregion //UPDATETOSHAREPOINT

        #region Private Common Methods 

        /// <summary>
        /// Gets the Current user
        /// </summary>
        /// <returns>SPUser</returns>
        private SPUser GetCurrentUser()
        {
            try
            {
                // Any failure, including no SPContext for the request, is rethrown as an exception
                // carrying the invalid-resource text, so callers cannot tell a missing context
                // from a bad resource.
                return SPContext.Current.Web.CurrentUser;
            }
            catch { throw new Exception(Localization.GetResourceString("SendTask_InvalidResource")); }  //Invalid Resource ID.
        }//End of GetCurrentUser

        /// <summary>
        /// Takes lookup text of the form "ID;#text" and returns the login of the web user with that
        /// ID. For "7;#Someone" it looks up user 7; for a multi-user value only the first ID is
        /// used.
        /// </summary>
        private string GetUserLogin(SPWeb Web, string user)
        {
            try
            {
                // Empty text or text with no ";" gives "" without any lookup.
                if (string.IsNullOrEmpty(user) || user.IndexOf(";") == -1) return "";
                // A non-numeric ID or an ID unknown to AllUsers throws, which is traced and gives
                // "" unless THROW_ERR is set.
                return Web.AllUsers.GetByID(int.Parse(user.Substring(0, user.IndexOf(";")))).LoginName;

            }

            catch (Exception exp)
            {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
                return ""; 
            }

        }

        /// <summary>
        /// Same parsing as GetUserLogin, but it returns the user's display name.
        /// </summary>
        private string GetUserDisplayName(SPWeb Web, string user)
        {
            try
            {
                if (string.IsNullOrEmpty(user) || user.IndexOf(";") == -1) return "";
                return Web.AllUsers.GetByID(int.Parse(user.Substring(0, user.IndexOf(";")))).Name;

            }
            catch (Exception exp)
            {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
                return ""; 
            }
        }

        /// <summary>
        /// Varifies if the given User exists.
        /// </summary>
        /// <param name="UserLogin">Username for SharePoint</param>
        private void ValidateUser(string UserLogin)
        {
            try
            {
                // An empty login is accepted, which lets the add and update paths run without an
                // assignee.
                if (!string.IsNullOrEmpty(UserLogin))
                {
                    // IndexOf and LastIndexOf differ only when there are at least two backslashes.
                    // For "a\b\c" they are 1 and 3, so the value is rejected; with one or no
                    // backslash both positions match.
                    if (UserLogin.LastIndexOf("\\") != UserLogin.IndexOf("\\"))
                        throw new Exception(Localization.GetResourceString("SendTask_TooManyResource"));  //There cannot be more than one instance of character "\" in account name for the resource.
                    try
                    {
                        if (UserLogin.Contains(";#"))
                            UserLogin = UserLogin.Substring(UserLogin.IndexOf(";#") + 2);
                        // Resolves against the current context web for every principal type and
                        // source. The false argument means the principal is not added to the web
                        // when resolved.
                        if (SPUtility.ResolvePrincipal(SPContext.Current.Web, UserLogin, SPPrincipalType.All,
                                                       SPPrincipalSource.All, null, false) == null)
                            throw new Exception(Localization.GetResourceString("SendTask_InvalidResource")); //Invalid Resource ID.
                    }
                    catch { throw new Exception(Localization.GetResourceString("SendTask_InvalidResource")); } //Invalid Resource ID.
                }
            }
            catch (Exception exp)
            {
                // Unlike most handlers here, this always rethrows whatever Common.THROW_ERR holds,
                // so an unresolvable assignee stops the add or update before the item is touched.
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                throw;
            }
        }//End of ValidateUser

        /// <summary>
        /// Copies each SharePoint value into the transfer item in its own try block, so one
        /// unreadable field leaves that property at its reset value and the copy goes on. Errors
        /// are ignored unless THROW_ERR is set.
        /// </summary>
        private void AssignItemInfoFromSP(SPListItem spItem, TaskItem item)
        {
            try
            {
                try
                {
                    // Title first. The file-name fallback below is reached only when THROW_ERR is
                    // off, since the throw check comes before it.
                    item.title = spItem.Title; 
                }
                catch (Exception exp)
                {
                    SPDiagnosticsService.Local.WriteTrace(LogMessages.EXECUTION_ERROR_ID, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Monitorable, EventSeverity.Error),
                                        TraceSeverity.Monitorable, MethodInfo.GetCurrentMethod().Name + ":" + exp, exp);
                    // The trace call logs through SharePoint's diagnostics service under the
                    // "Elnerex" category before the decision to rethrow.
                    if (Common.THROW_ERR) throw;
                    try
                    {
                        // Document library items may have no usable Title, in which case the file
                        // name is used.
                        item.title = spItem.File.Name;
                    }
                    catch
                    {
                        if (Common.THROW_ERR) throw;
                    }
                }


                // Sets a fixed content-type label per list template and, for some templates,
                // changes which field counts as the due date for the lookup further down.
                switch (spItem.ParentList.BaseTemplate)
                {
                    case SPListTemplateType.Links:
                        // The title is the text before the last comma of the URL field, the
                        // inverse of the Links branch in UpdateTaskItemToSharePoint. A value
                        // without a comma throws here, and the outer catch then stops the rest of
                        // the copy.
                        item.title = ((string)spItem["URL"]).Substring(0, ((string)spItem["URL"]).LastIndexOf(","));
                        item.contentType = "Hyperlinks";
                        break;
                    case SPListTemplateType.Tasks:
                    case SPListTemplateType.GanttTasks:
                    case SPListTemplateType.AdminTasks:
                        item.contentType = "Tasks";
                        break;
                    case SPListTemplateType.DocumentLibrary:
                        item.contentType = "Documents";
                        break;
                    case SPListTemplateType.Events:
                        // Stores the End Date ID in DUE_DATE_ID, so the due-date lookup below,
                        // which starts from DUE_DATE_ID, reads End Date for calendar items.
                        DUE_DATE_ID = GetFieldID(spItem, END_DATE, END_DATE_ID);
                        item.contentType = "Calendar";
                        break;
                    case SPListTemplateType.Announcements:
                        item.contentType = "Announcements";
                        break;
                    case SPListTemplateType.IssueTracking:
                        item.contentType = "Issues";
                        break;
                    case SPListTemplateType.PictureLibrary:
                        item.contentType = "Image";
                        break;
                    default:
                        // Unlisted templates report their content type name, and the due-date ID
                        // is looked up again from the DueDate name.
                        item.contentType = spItem.ContentType.Name;
                        DUE_DATE_ID = GetFieldID(spItem, DUE_DATE, DUE_DATE_ID); //Reset it back. Since custom list may have different DUEDATE ID
                        break;
                }

                try
                {
                    // Reset first so a list without a Priority field returns -1 and null instead
                    // of the caller's old values.
                    item.priority = -1; item.priorityText = null;
                    PRIORITY_ID = GetFieldID(spItem, PRIORITY, PRIORITY_ID);
                    if (!PRIORITY_ID.Equals(System.Guid.Empty))
                    {
                        // Appending "" turns a null field value into an empty string.
                        item.priorityText = spItem[PRIORITY_ID] + "";
                        // The number is the position of the stored text in the choice list of the
                        // field found by internal name. ";#" separators are removed first, so
                        // ";#B;#" is matched as "B".
                        item.priority = ((SPFieldMultiChoice)spItem.ParentList.Fields.GetFieldByInternalName(PRIORITY)).Choices.IndexOf(item.priorityText.Replace(";#", ""));
                        // The position is made 1-based to match SetPriorityText. With choices A,
                        // B, C a stored "B" gives 2, and text not in the list stays -1.
                        if (item.priority != -1) item.priority = item.priority + 1;
                    }
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    // Dates reset to null. A field with no value makes the DateTime cast throw,
                    // and the catch leaves the date null.
                    item.startDate = null;
                    START_DATE_ID = GetFieldID(spItem, START_DATE, START_DATE_ID);
                    if (!START_DATE_ID.Equals(System.Guid.Empty))
                    {
                        // Formatted through Common.ConvertToShortDateTimeString, so the text
                        // format is set there.
                        item.startDate = Common.ConvertToShortDateTimeString((System.DateTime)spItem[START_DATE_ID]);
                    }
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    item.dueDate = null;
                    // Starts from DUE_DATE_ID, which the template switch above may have pointed at
                    // End Date.
                    DUE_DATE_ID = GetFieldID(spItem, DUE_DATE, DUE_DATE_ID);
                    if (!DUE_DATE_ID.Equals(System.Guid.Empty))
                    {
                        item.dueDate = Common.ConvertToShortDateTimeString((System.DateTime)spItem[DUE_DATE_ID]);
                    }
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    // -1 marks no value. A percentage field stores 0.22 for 22 percent, so it is
                    // scaled back up here and the caller receives 22.
                    item.percentComplete = -1;
                    PERCENT_COMPLETE_ID = GetFieldID(spItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);
                    if (!PERCENT_COMPLETE_ID.Equals(System.Guid.Empty))
                    {
                        try
                        {
                            item.percentComplete = double.Parse(spItem[PERCENT_COMPLETE_ID].ToString());
                            // Scaling applies only to number fields shown as percentages; other
                            // field types are returned as stored.
                            if (spItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber &&
                                ((SPFieldNumber)spItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
                                item.percentComplete = item.percentComplete * 100; //100.00%
                        }
                        catch
                        {
                            item.percentComplete = -1; if (Common.THROW_ERR) throw;
                        }
                    }
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    // Both values come from the lookup text of the AssignedTo field: the login for
                    // assignedTo and the display name for Resource.
                    item.assignedTo = null; item.Resource = null;
                    ASSIGNED_TO_ID = GetFieldID(spItem, ASSIGNED_TO, ASSIGNED_TO_ID);
                    if (!ASSIGNED_TO_ID.Equals(System.Guid.Empty))
                    {
                        // A field without a value gives "" through GetUserLogin rather than null.
                        item.assignedTo = GetUserLogin(spItem.ParentList.ParentWeb, spItem[ASSIGNED_TO_ID] + "");
                        try { item.Resource = GetUserDisplayName(spItem.ParentList.ParentWeb, spItem[ASSIGNED_TO_ID] + ""); }
                        catch { item.Resource = null; if (Common.THROW_ERR) throw; }
                    }
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    item.description = null;
                    DESCRIPTION_ID = GetFieldID(spItem, DESCRIPTION, DESCRIPTION_ID);
                    if (!DESCRIPTION_ID.Equals(System.Guid.Empty))
                    {
                        item.description = Common.GetXHTMLString(spItem[DESCRIPTION_ID] + "");
                    }
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    // Status is read with whatever STATUS_ID currently holds, without a GetFieldID
                    // check. When the list lacks that field the read throws and item.status keeps
                    // its earlier value.
                    item.status = spItem[STATUS_ID] + "";
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    // Author, Editor, Created and Modified use the built-in IDs directly, each in
                    // its own try, so any one of them failing only leaves that property unchanged.
                    item.modifiedBy = GetUserLogin(spItem.ParentList.ParentWeb, spItem[MODIFIED_BY_ID] + "");
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    item.createdBy = GetUserLogin(spItem.ParentList.ParentWeb, spItem[CREATED_BY_ID] + "");
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    item.modifiedOn = Common.ConvertToFullDateTimeString((System.DateTime)spItem[MODIFIED_DATE_ID]);
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    item.createdOn = Common.ConvertToFullDateTimeString((System.DateTime)spItem[CREATED_DATE_ID]);
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    // A failed read reports no attachments rather than keeping the caller's value.
                    item.attachments = spItem.Attachments.Count > 0;
                }
                catch
                {
                    item.attachments = false;
                    if (Common.THROW_ERR) throw;
                }

                item.spItemID = spItem.ID;
                // The link is the web URL, the display form's URL and "?ID=" plus the item ID. It
                // sits outside any inner try, so an error here reaches the outer catch and skips
                // the list and web names that follow.
                item.spTaskLinkURL = spItem.ParentList.ParentWeb.Url + "/" + spItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + spItem.ID;

                try
                {
                    item.spListID = spItem.ParentList.ID.ToString();
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    item.spListName = spItem.ParentList.Title;
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    item.spSiteURL = spItem.ParentList.ParentWeb.Url;
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                try
                {
                    item.spSiteName = spItem.ParentList.ParentWeb.Title;
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }

                // Normalises a null message to "" so callers can append to it.
                item.message = (item.message == null) ? "" : item.message;
            }
            catch (Exception exp)
            {
                // The exception text is appended to any existing message, not put in its place.
                item.message = item.message + exp.Message;
                SPDiagnosticsService.Local.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
                new SPDiagnosticsCategory("Elnerex", TraceSeverity.Monitorable, EventSeverity.Error),
                TraceSeverity.Monitorable, MethodInfo.GetCurrentMethod().Name + ":" + exp.ToString(), exp);
                if (Common.THROW_ERR) throw;
            }
        }//End of AssignItemInfoFromSP 

        /// <summary>
        /// Gets the priority choice:string based on priority value:number. There are
        /// some combinations of priority number and priority choice value. We need to keep priority choce the same
        /// once priority number is valid. 
        /// //recap the cases: 
        ///  1. number is empty(-1), choice is empty, no change required.
        ///  2. number is empty, choice is not empty, but not in choice list. no change required
        ///  3. number is nonempty, choice is nonempty and consistent. the value is in updated choice list.
        ///  4. number is empty, choice is nonempty and consistent(if choice is not found, no change required.)
        ///  5. number is empty/valid, choice is empty/choice. 
        /// Once the right value cannot be set to priority, that field is not emptied.
        /// </summary>
        /// <param name="SPObject">SPList for Add, SPListItem for Update</param>
        /// <param name="item"></param>
        /// <param name="Action"></param>
        private void SetPriorityText(object SPObject, TaskItem item, ServiceAction Action)
        {
            // SPObject is an SPList for Add and an SPListItem for Update. The Priority field is
            // read through PRIORITY_ID, so the caller must have resolved that ID for the same list
            // first.
            SPList spList = null;
            SPListItem spItemToUpdate = null;
            try
            {
                // Update uses a safe cast, and the item's parent list supplies the choice field.
                if (Action == ServiceAction.Add)
                {
                    spList = (SPList)SPObject;
                }
                else
                {
                    spItemToUpdate = SPObject as SPListItem;
                    spList = spItemToUpdate.ParentList;
                }
                // The cast throws when Priority is not a choice field, and the catch block then
                // decides the outcome.
                SPFieldMultiChoice field = (SPFieldMultiChoice)spList.Fields[PRIORITY_ID];
                switch (Action)
                {
                    case ServiceAction.Add:
                        // Add treats -1 and 0 as no priority and uses the second choice. A number
                        // above the choice count throws with the allowed range 1 to Count.
                        if (item.priority == -1 || item.priority == 0)
                        {
                            item.priority = 2;
                        }
                        else if (item.priority > field.Choices.Count)
                            throw new Exception(Localization.GetResourceString("SendTask_InvalidPriority").Replace("{0}", item.priority.ToString()).Replace("{1}", "1").Replace("{2}", field.Choices.Count.ToString())); //{0} is invalid priority value for this feild. Value is expected to be from {1} to {2}.
                        // Priority numbers are 1-based, so with three choices a priority of 3 maps
                        // to Choices[2]. A negative number other than -1 fails the index and
                        // reaches the catch.
                        item.priorityText = field.Choices[item.priority - 1];
                        break;
                    case ServiceAction.Update:
                        // In Update, 0 is checked here because the caller already handles -1 by
                        // clearing the field.
                        if (item.priority == -1 || item.priority == 0)
                        {
                            // When the caller's text equals the stored text, the INVALID_PRIORITY
                            // flag is set and nothing is rewritten. Otherwise the caller's own
                            // priorityText is kept and written. A null priorityText throws and
                            // reaches the catch.
                            if (item.priorityText.Equals(spItemToUpdate[PRIORITY_ID] + ""))
                            {
                                item.priority = -1; item.priorityText = INVALID_PRIORITY; //Just to serve as a flag that something wrong happens
                            }
                        }
                        else if (item.priority > field.Choices.Count)
                        {
                            // Out-of-range numbers do not throw on update: the message and
                            // UpdateItemFailure are set and the flag keeps the stored priority.
                            item.message = Localization.GetResourceString("SendTask_InvalidPriority").Replace("{0}", item.priority.ToString()).Replace("{1}", "1").Replace("{2}", field.Choices.Count.ToString()); //{0} is invalid priority value for this feild. Value is expected to be from {1} to {2}.
                            item.priority = -1; item.priorityText = INVALID_PRIORITY;
                            item.errorCode = (int)ErrorCode.UpdateItemFailure;
                        }
                        else
                            item.priorityText = field.Choices[item.priority - 1];
                        break;
                }
            }
            catch
            {
                // On Add the error is rethrown so the whole add fails. On Update the stored text
                // is copied back, so the field is written with its current value and does not
                // change.
                item.priority = -1;
                if (Action == ServiceAction.Add) throw;
                // spItemToUpdate is null only when the cast in the Update branch failed, and then
                // priorityText is left as the caller sent it.
                if (spItemToUpdate != null)
                    item.priorityText = spItemToUpdate[PRIORITY_ID] + "";
            }
        }//End of SetPriorityText

        /// <summary>
        /// A supplied status is returned unchanged. Otherwise the status comes from the completion
        /// value, read as a fraction where 1.0 means done, and the result is SharePoint's localized
        /// workflow status text.
        /// </summary>
        private string SetStatus(string status, double percentComplete)
        {
            if (string.IsNullOrEmpty(status))
            {
                // -1 means no completion value was given, and it gives not started.
                if (percentComplete == -1)
                {
                    return SPResource.GetString("WorkflowTaskStatusNotStarted");
                }
                else
                {
                    // Scaled to percent before comparison: 0 gives not started, 100 gives
                    // complete, and values between give in progress, so 0.22 gives in progress.
                    // Negative values other than -1 and values above 100 give null.
                    percentComplete = percentComplete * 100; //100.00%
                    if (percentComplete == 0)
                        return SPResource.GetString("WorkflowTaskStatusNotStarted");
                    else if (percentComplete == 100)
                        return SPResource.GetString("WorkflowTaskStatusComplete");
                    else if (percentComplete > 0 && percentComplete < 100)
                        return SPResource.GetString("WorkflowTaskStatusInProgress");
                    else
                        return null;
                }
            }
            else
            {
                return status;
            }
        }//End of SetStatus

        /// <summary>
        /// Resolves every field ID from the list by name through GetField in one pass. The first
        /// name that fails to resolve stops the remaining assignments, leaving those fields with
        /// their earlier values.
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
                END_DATE_ID = List.Fields.GetField(END_DATE).Id;
            }
            catch (Exception exp)
            {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
            }
        }//End of AssignFieldDisplayIDs

        /// <summary>
        /// Returns the supplied ID when the item's field collection holds it. The Guid indexer
        /// throws for an unknown ID, and only that path tries the name, so a list whose field has a
        /// different ID still resolves through GetField(FieldName).
        /// </summary>
        private Guid GetFieldID(SPListItem Item, string FieldName, Guid FieldID)
        {
            try
            {
                // Guid.Empty is never found by the indexer, so passing it forces the lookup by
                // name.
                if (Item.Fields[FieldID] != null) return FieldID;
            }
            catch
            {
                if (Common.THROW_ERR) throw;
                try
                {
                    // GetField matches the internal name or the display name. When THROW_ERR is
                    // set, the ID failure above has already rethrown and this fallback is not
                    // tried.
                    return Item.Fields.GetField(FieldName).Id;
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }
            }
            // Guid.Empty is the signal, checked by every caller, that the field is absent.
            return System.Guid.Empty;
        }//End of GetFieldID

        /// <summary>
        /// Same lookup order as the SPListItem overload, against the list's field collection.
        /// </summary>
        private Guid GetFieldID(SPList List, string FieldName, Guid FieldID)
        {
            try
            {
                if (List.Fields[FieldID] != null) return FieldID;
            }
            catch
            {
                if (Common.THROW_ERR) throw;
                try
                {
                    return List.Fields.GetField(FieldName).Id;
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }
            }
            return System.Guid.Empty;
        }//End of GetFieldID

        /// <summary>
        /// Turns a lookup failure into null unless THROW_ERR is set, so GetTaskItems can treat an
        /// absent item and a failed lookup alike.
        /// </summary>
        private SPListItem GetSPListItem(SPList spList, int spItemID)
        {
            try
            {
                return spList.GetItemById(spItemID);
            }
            catch (Exception)
            {
                if (Common.THROW_ERR) throw;
                return null;
            }
        }//End of GetSPListItem

        /// <summary>
        /// Runs the CAML built by SearchTasks against one list and appends the matching items to
        /// the shared result collection, updating the list entry's status along the way.
        /// </summary>
        private void AssignTasksToCollection(SPList spList, string Query, Collection<CSPTask> tasks, list _list)
        {
            SPQuery spQuery = new SPQuery();
            spQuery.ViewAttributes = "Scope=\"Recursive\"";
            // Recursive scope includes items inside folders, and the throttle override asks
            // SharePoint to allow queries above the list view threshold. RowLimit caps the result
            // at 2000 items per list.
            spQuery.QueryThrottleMode = SPQueryThrottleOption.Override;
            spQuery.RowLimit = 2000;
            spQuery.Query = Query;
            CSPTask task;
            // The context user is read before the loop. SearchTasks calls this inside elevated
            // code, where the list itself is opened with raised rights, so the per-item check
            // below is made against this user explicitly.
            SPUser currentUser = SPContext.Current.Web.CurrentUser;
            foreach (SPListItem item in spList.GetItems(spQuery))
            {
                // Items the user cannot view are skipped and count neither as found nor as failed.
                if (!item.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems))
                {
                    continue;
                }

                // Conversion is done by CSPTask.GetCSPTask, and its isSuccess decides whether the
                // item is added or reported as a failure.
                task = CSPTask.GetCSPTask(item);
                if (task.isSuccess)
                {
                    // Collection.Contains uses CSPTask's equality, so a task already present, for
                    // example from a list configured twice, is not added again.
                    if (!tasks.Contains(task))
                    {
                        tasks.Add(task);
                        _list.isSuccess = true;
                        _list.message = "";
                    }
                }
                else
                {
                    // Failures accumulate on the list entry as "[title:ID:message]" segments
                    // appended one after another.
                    _list.isSuccess = false;
                    _list.message += "[" + task.title + ":" + task.ID + ":" + task.message + "]";
                }
            }
        }//End of AssignTasksToCollection

        #endregion //End of Private Common Methods 

        #region SEARCH

        /// <summary>
        /// Searches the lists in the sites based on given search criterias 
        /// </summary>
        /// <param name="query">Search query</param>
        /// <returns>Collection of CSPTask</returns>
        public Collection<CSPTask> SearchTasks(searchquery query)
        {
            // Results and errors share this collection: site-level failures are added as CSPTask
            // entries with isSuccess false, and list-level failures are written on the caller's
            // list objects.
            Collection<CSPTask> tasks = new Collection<CSPTask>();
            // Saved outside the try so the finally block restores it even when reading the filter
            // fails.
            bool oldStatus = SPSecurity.CatchAccessDeniedException;

            try
            {
                SPSecurity.CatchAccessDeniedException = false;
                filter filters = query.filter;
                //some variables are used in the queries generated for Search
                List<site> sites = query.sites;
                #region Declare variables
                string assignedMode = filters.assignedMode;
                string sAssignedTo = filters.assignedTo;
                string dueMode = filters.dueMode;
                int dateRange = filters.dateRange ;
                //sPickedDate probably comes from dropdown, yyyy-mm-dd. 
                string sPickedDate = filters.pickedDate;
                string priority = filters.priority;
                string keyword = filters.keyword;
                int searchIn = filters.searchIn;
                bool useCompletionRange = filters.useCompletionRange;
                // The completion bounds are divided by 100 here, and GetPercentCompleteFilter
                // works from these scaled values.
                double sCompletePercentFrom = filters.completePercentFrom /100 ;
                double sCompletePercentTo = filters.completePercentTo /100 ;
                #endregion //Declare variables

                SPList splist = null;
                // Holds the site's own CatchAccessDeniedException setting while it is switched off
                // inside the delegate, for restoring in its finally block.
                bool catchAccessDeniedException = false; //for sites(not list.)
                // One condition list is reused for every list and cleared before and after each
                // one, so conditions never carry from one list's query into the next.
                ArrayList QueryConditionList = new ArrayList();
                foreach (site site in sites)
                {
                    try
                    {
                        // The delegate runs under RunWithElevatedPrivileges, so sites and lists
                        // open with raised rights, and access is limited by explicit checks
                        // against SPContext.Current.Web.CurrentUser.
                        SPSecurity.CodeToRunElevated searchSite = delegate()
                        {
                            try
                            {
                                // Opened without a token inside elevated code. A URL outside the
                                // farm throws FileNotFoundException, caught at the end of the
                                // delegate.
                                using (SPSite spSite = new SPSite(site.url))
                                {
                                    
                                    // This is the SPSite instance setting, distinct from the
                                    // SPSecurity one the method saved at the start.
                                    catchAccessDeniedException = spSite.CatchAccessDeniedException;
                                    spSite.CatchAccessDeniedException = false;
                                    try
                                    {
                                        Guid fieldId = Guid.Empty;//temporarily assigned
                                        // The web is searched only when the context user has
                                        // ViewListItems on it, and a web that fails this check is
                                        // skipped without any error entry.
                                        using (SPWeb web = spSite.OpenWeb())
                                        {
                                            //Allow our code access for current web app's lists. Though ListsForCurrentUser indicates
                                            // the SPList object in SPListCollection contains user permission info. But our code
                                            // can be run in system security context, which we agreed to.
                                            // with the following code, we should try catch when we use field 
                                            if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
                                            {
                                                // Set before the collection is read, so the lookups
                                                // below search only lists visible through this
                                                // collection.
                                                web.Lists.ListsForCurrentUser = true;
                                                SPListCollection SPLists = web.Lists;
                                                // With no configured lists, every Tasks or
                                                // GanttTasks list of the web is searched, and the
                                                // filled list is stored on the caller's site object.
                                                if (site.lists == null)
                                                    site.lists = GetAllListsFromWeb(web);
                                                foreach (list l in site.lists)
                                                {
                                                    try
                                                    {
                                                        try
                                                        {

                                                            // An unknown ID or a list the context user cannot
                                                            // view leaves splist null, and the list is then
                                                            // skipped with no change to its entry.
                                                            splist = SPLists[new Guid(l.id)];
                                                            if (!splist.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
                                                            {
                                                                splist = null;
                                                            }
                                                        }
                                                        catch (System.Threading.ThreadAbortException)
                                                        {
                                                            //do not set null. Use what we have right now.
                                                        }
                                                        catch (Exception)
                                                        {
                                                            splist = null;
                                                        }

                                                        //processing only if the configured lists are found in target web.

                                                        if (splist != null)
                                                        {
                                                            #region FILTERING
                                                            QueryConditionList.Clear(); //conditions left by a list that failed are not this list's

                                                            #region ASSIGNEDTO
                                                            //ASSIGNED TO FILTER VALUE: Myself | Explicit | All(Empty)
                                                            fieldId = GetFieldID(splist, ASSIGNED_TO, SPBuiltInFieldId.AssignedTo);
                                                            // Only "myself" and "explicit" add a condition; any
                                                            // other mode leaves assignees unfiltered. The
                                                            // AssignedTo field must exist only when filtering,
                                                            // and its absence fails just this list.
                                                            if (assignedMode == "myself" || assignedMode == "explicit")
                                                            {
                                                                if (fieldId.Equals(System.Guid.Empty))
                                                                    throw new Exception(Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", ASSIGNED_TO)); //Field {0} is missing. Please check if it exists in SharePoint server.
                                                                //Filter Condition for assignedMode
                                                                GetAssignedToCondition(splist.Fields[fieldId], assignedMode, sAssignedTo, QueryConditionList);
                                                            }
                                                            #endregion //ASSIGNEDTO

                                                            #region DUEDATE
                                                            // A dateRange of 0 means no due-date filter; any
                                                            // other value requires a due-date field and adds
                                                            // conditions through GetDueDateCondition.
                                                            if (dateRange != 0)
                                                            {
                                                                fieldId = GetFieldID(splist, DUE_DATE, SPBuiltInFieldId.TaskDueDate);
                                                                if (fieldId.Equals(System.Guid.Empty))
                                                                    throw new Exception(Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", DUE_DATE)); //Field {0} is missing. Please check if it exists in SharePoint server.

                                                                //pickedDate is the explicit dated selected from calendar popup/end_dropdown
                                                                GetDueDateCondition(splist.Fields[fieldId], dueMode, dateRange, sPickedDate, QueryConditionList);
                                                            }
                                                            #endregion //DUEDATE

                                                            #region PRIORITY
                                                            // The priority filter is the choice text, compared
                                                            // for exact equality by GetPriorityFilter.
                                                            if (!string.IsNullOrEmpty(priority))
                                                            {
                                                                fieldId = GetFieldID(splist, PRIORITY, SPBuiltInFieldId.Priority);
                                                                if (fieldId.Equals(System.Guid.Empty))
                                                                    throw new Exception(Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", PRIORITY)); //Field {0} is missing. Please check if it exists in SharePoint server.
                                                                //Filter Condition for PRIORITY
                                                                GetPriorityFilter((SPFieldMultiChoice)splist.Fields[fieldId], priority, QueryConditionList);

                                                            }
                                                            #endregion //PRIORITY

                                                            #region COMPLETION
                                                            // The completion range needs a PercentComplete field
                                                            // and may add one or two conditions.
                                                            if (useCompletionRange)
                                                            {
                                                                fieldId = GetFieldID(splist, PERCENT_COMPLETE, SPBuiltInFieldId.PercentComplete);
                                                                if (fieldId.Equals(System.Guid.Empty))
                                                                    throw new Exception(Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", PERCENT_COMPLETE)); //Field {0} is missing. Please check if it exists in SharePoint server.
                                                                //Filter condition for COMPLETION (percentFrom % to percentTo %
                                                                GetPercentCompleteFilter(splist.Fields[fieldId], sCompletePercentFrom, sCompletePercentTo, QueryConditionList);
                                                            }
                                                            #endregion //COMPLETION

                                                            #region KEYWORD
                                                            // The keyword condition depends on searchIn, and an
                                                            // unsupported searchIn value adds nothing.
                                                            if (!string.IsNullOrEmpty(keyword))
                                                            {
                                                                GetKeywordFilter(splist, searchIn, keyword, QueryConditionList);
                                                            }
                                                            #endregion KEYWORD

                                                            // An empty condition list leaves Query empty, so the
                                                            // list is queried without a Where clause and every
                                                            // item the user may view is returned, up to the row
                                                            // limit.
                                                            string Query = "";
                                                            if (QueryConditionList.Count > 0)
                                                            {
                                                                string Queries = "";
                                                                string QueriesEnd = "";
                                                                if (QueryConditionList.Count == 1)
                                                                {
                                                                    Queries = QueryConditionList[0].ToString();
                                                                }
                                                                else
                                                                {
                                                                    // CAML And takes two operands, so conditions nest
                                                                    // from the left. For A, B, C the result is
                                                                    // <And>A<And>B C</And></And>, with one closing tag
                                                                    // per opening tag.
                                                                    for (int p = 0; p < QueryConditionList.Count - 1; p++)
                                                                    {
                                                                        Queries = Queries + "<And>" + QueryConditionList[p];
                                                                        QueriesEnd = QueriesEnd + "</And>";
                                                                    }//End for p
                                                                    Queries = Queries + QueryConditionList[QueryConditionList.Count - 1] + QueriesEnd;
                                                                }
                                                                Query = "<Where>" + Queries + "</Where>";
                                                            }

                                                            QueryConditionList.Clear();
                                                            // Each list's tasks are added to the shared result
                                                            // collection, and the list entry's status is updated
                                                            // there.
                                                            AssignTasksToCollection(splist, Query, tasks,l); //Add tasks into collection

                                                            #endregion //FILTERING
                                                        }
                                                    }
                                                    catch (ThreadAbortException exp)
                                                    {
                                                        // Each catch records the failure on the configured
                                                        // list entry and moves on to the next list unless
                                                        // THROW_ERR is set.
                                                        l.isSuccess = false;
                                                        l.message = exp.Message;
                                                        if (Common.THROW_ERR) throw;
                                                    }
                                                    catch (System.IO.FileNotFoundException exp)
                                                    {
                                                        l.isSuccess = false;
                                                        l.message = exp.Message;
                                                        if (Common.THROW_ERR) throw;
                                                    }
                                                    catch (UnauthorizedAccessException exp)
                                                    {
                                                        l.isSuccess = false;
                                                        l.message = exp.Message;
                                                        if (Common.THROW_ERR) throw;
                                                    }
                                                    catch (Exception exp)
                                                    {
                                                        // Missing-field and unknown-user exceptions from the
                                                        // filter helpers end here. A warning event names the
                                                        // list's default view URL, when a list object is
                                                        // available.
                                                        l.isSuccess = false;
                                                        l.message = exp.Message;
                                                        if (splist != null)
                                                            EventProvider.WriteWarning(LogMessages.SEARCH_TOPIC_ERROR.Replace("{0}", splist.DefaultViewUrl).Replace("{1}", exp.ToString()), LogMessages.SVC_ERROR_EVENTID);
                                                        if (Common.THROW_ERR) throw;
                                                    }
                                                } //End of ForEachList
                                            }
                                        }//Dispose the web
                                    }
                                    catch (System.IO.FileNotFoundException)
                                    {
                                        // Web-level failures are returned as a placeholder CSPTask
                                        // with isSuccess false, so the caller finds the error
                                        // among the results.
                                        CSPTask invalidWebTask = new CSPTask();
                                        invalidWebTask.isSuccess = false;
                                        invalidWebTask.message = Localization.GetResourceString("SendTasks_InvalidWeb"); //The Web URL <{0}> specified is invalid in this SharePoint server.
                                        tasks.Add(invalidWebTask);
                                        if (Common.THROW_ERR) throw;
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        CSPTask noAccessTask = new CSPTask();
                                        noAccessTask.isSuccess = false;
                                        noAccessTask.message = Localization.GetResourceString("SendTasks_NoAccess");
                                        tasks.Add(noAccessTask);
                                        if (Common.THROW_ERR) throw;
                                    }
                                    catch (Exception exp)
                                    {
                                        CSPTask errorTask = new CSPTask();
                                        errorTask.isSuccess = false;
                                        errorTask.message = exp.Message;
                                        tasks.Add(errorTask);
                                        Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                                        if (Common.THROW_ERR) throw;
                                    }
                                    finally
                                    {
                                        // Restores the site's setting before the SPSite is
                                        // disposed, on both success and failure.
                                        spSite.CatchAccessDeniedException = catchAccessDeniedException;

                                    }
                                }
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                                // A site URL that cannot be opened is reported as an invalid-web
                                // placeholder task.
                                CSPTask invalidSiteTask = new CSPTask();
                                invalidSiteTask.isSuccess = false;
                                invalidSiteTask.message = Localization.GetResourceString("SendTasks_InvalidWeb"); //The Web URL <{0}> specified is invalid in this SharePoint server.
                                tasks.Add(invalidSiteTask);
                                if (Common.THROW_ERR) throw;
                            }
                            catch (Exception exp)
                            {
                                CSPTask siteErrorTask = new CSPTask();
                                siteErrorTask.isSuccess = false;
                                siteErrorTask.message = exp.Message;
                                tasks.Add(siteErrorTask);
                                if (Common.THROW_ERR) throw;
                            }
                        };
                        // Runs the delegate with the application pool identity. Exceptions
                        // rethrown inside it under THROW_ERR reach the catches below.
                        SPSecurity.RunWithElevatedPrivileges(searchSite);
                    }
                    catch (System.IO.FileNotFoundException exp)
                    {
                        // CrossDomain (9) marks a site that could not be opened, using the
                        // refresh-failed text with the site URL filled in.
                        AddErrorTask(tasks, Localization.GetResourceString("Search_RefreshFailed").Replace("{0}", site.url), (int)ErrorCode.CrossDomain); //site cannot be opened.
                        Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                        if (Common.THROW_ERR) throw;
                    }
                    catch (UnauthorizedAccessException exp)
                    {
                        AddErrorTask(tasks, Localization.GetResourceString("SendTask_NoAccess"), (int)ErrorCode.AccessIssue); //Your user account {0} doesn't have the authority to perform this action in the specified web site.
                        Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                        if (Common.THROW_ERR) throw;
                    }
                    catch (Exception exp)
                    {
                        // Other failures only write a warning event and add no error task.
                        EventProvider.WriteWarning(LogMessages.SEARCH_TOPIC_ERROR.Replace("{0}", site.url).Replace("{1}", exp.ToString()), LogMessages.SVC_ERROR_EVENTID);
                        if (Common.THROW_ERR) throw;
                    }
                }

            }
            catch (Exception exp)
            {
                // Top-level failures, such as a null filter or site list, become an error task
                // with ErrorCode.Unknown (-2).
                AddErrorTask(tasks, exp.Message, (int)ErrorCode.Unknown);
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
            }
            finally
            {
                query = null;
                SPSecurity.CatchAccessDeniedException = oldStatus;
                
            }
            return tasks;
        }//End of SearchTask

        /// <summary>
        /// Builds a placeholder task that only carries the failure, with isSuccess false, the
        /// message and the error code.
        /// </summary>
        private void AddErrorTask(Collection<CSPTask> tasks, string message, int errorCode)
        {
            CSPTask task = new CSPTask();
            task.isSuccess = false;
            task.message = message;
            task.errorCode = errorCode;
            tasks.Add(task);
        }

        /// <summary>
        /// Builds the assigned-to condition for the search
        /// </summary>
        /// <param name="AssignedToField">Assigned to field</param>
        /// <param name="assignedMode">Assigned to mode ("myself","all", "explicit")</param>
        /// <param name="sAssignedTo">user for explicit, otherwise this should be null</param>
        /// <param name="QueryConditionList">Condition list the condition is added to</param>
        private void GetAssignedToCondition(SPField AssignedToField, string assignedMode, string sAssignedTo, ArrayList QueryConditionList)
        {
            // "myself" matches the lookup ID of the context user within the target web's users,
            // and LookupId='true' makes CAML compare IDs rather than display text.
            if (assignedMode == "myself")
            {
                try
                {
                    // AllUsers throws when the login is not a user of that web. Without THROW_ERR
                    // no condition is then added, so the search is not narrowed by assignee.
                    QueryConditionList.Add("<Eq><FieldRef ID='" + AssignedToField.Id + "' LookupId='true' /><Value Type='" + AssignedToField.TypeAsString + "'>" + AssignedToField.ParentList.ParentWeb.AllUsers[SPContext.Current.Web.CurrentUser.LoginName].ID + "</Value></Eq>");
                }
                catch
                {
                    if (Common.THROW_ERR) throw;
                }
            }
            else if (assignedMode == "explicit")
            {
                // For "explicit", a value with "@" is looked up by e-mail, one with a backslash is
                // ensured as an account, and anything else, or a failed lookup, falls back to a
                // name search.
                SPUser spUser = null;
                ArrayList SpIDs = new ArrayList();
                // GetByEmail throws for an unknown address, which leaves spUser null and sends the
                // search to the name fallback.
                if (sAssignedTo.Contains("@"))
                {
                    try
                    {
                        SPUserCollection users = AssignedToField.ParentList.ParentWeb.AllUsers;
                        spUser = users.GetByEmail(sAssignedTo);
                        users = null;
                    }
                    catch (Exception)
                    {
                        if (Common.THROW_ERR) throw;
                    }

                }
                else if (sAssignedTo.Contains("\\"))
                {
                    try
                    {
                        // EnsureUser adds the account to the web's users when it is absent, and
                        // here that call runs with elevated rights.
                        spUser = AssignedToField.ParentList.ParentWeb.EnsureUser(sAssignedTo);
                    }
                    catch(Exception)
                    {
                        if (Common.THROW_ERR) throw;
                    }
                }
                if (spUser != null)
                {
                    SpIDs.Add(spUser.ID);
                }
                // The fallback scans up to 2000 entries of the site's user information list and
                // keeps every entry whose Name contains the text, ignoring case, so "ann" also
                // matches names that merely contain it.
                if (SpIDs.Count == 0)
                {
                    #region Query the user name info from hidden list UserInfoList.
                    SPQuery spQuery = new SPQuery();
                    spQuery.ViewAttributes = "Scope=\"Recursive\"";
                    spQuery.RowLimit = 2000;
                    SPListItemCollection SPUsers = AssignedToField.ParentList.ParentWeb.SiteUserInfoList.GetItems(spQuery);
                    foreach (SPListItem User in SPUsers)
                    {
                        if (User.Name.ToLower().Contains(sAssignedTo.ToLower()))
                        {
                            SpIDs.Add(User.ID);
                        }
                    }
                    spQuery = null;
                    #endregion //Query the user name info from UserInfoList.
                }

                // No match throws, and SearchTasks records the failure on that list only.
                if (SpIDs.Count == 0)
                {
                    throw new Exception(sAssignedTo + ":" + Localization.GetResourceString("SendTask_InvalidResource"));
                }
                else
                {
                    string Queries = "";
                    string QueriesEnd = "";
                    // Several IDs are ORed with left nesting: for IDs 3, 8, 12 the clause is
                    // <Or>Eq 3<Or>Eq 8 Eq 12</Or></Or>.
                    if (SpIDs.Count == 1)
                    {
                        Queries = "<Eq><FieldRef  ID='" + AssignedToField.Id + "' LookupId='true' /><Value Type='" + AssignedToField.TypeAsString + "'>" + SpIDs[0] + "</Value></Eq>";
                    }
                    else
                    {
                        for (int i = 0; i < SpIDs.Count - 1; i++)
                        {
                            Queries = Queries + "<Or><Eq><FieldRef  ID='" + AssignedToField.Id + "' LookupId='true' /><Value Type='" + AssignedToField.TypeAsString + "'>" + SpIDs[i] + "</Value></Eq>";
                            QueriesEnd = QueriesEnd + "</Or>";
                        }

                        Queries = Queries + "<Eq><FieldRef  ID='" + AssignedToField.Id + "' LookupId='true' /><Value Type='" + AssignedToField.TypeAsString + "'>" + SpIDs[SpIDs.Count - 1] + "</Value></Eq>" + QueriesEnd;
                    }
                    QueryConditionList.Add(Queries);
                    SpIDs.Clear(); SpIDs = null;
                }
            }
        }//End of GetAssignedToCondition

        /// <summary>
        /// Gets the dueDate condition for the search
        /// </summary>
        /// <param name="DueDateField">Due date field</param>
        /// <param name="dueMode">Due date mode</param>
        /// <param name="dateRange">Due Date range query option</param>
        /// <param name="sPickedDate">Pick date</param>
        /// <param name="QueryConditionList">Condition list the condition is added to</param>
        private void GetDueDateCondition(SPField DueDateField, string dueMode, int dateRange, string sPickedDate, ArrayList QueryConditionList)
        {
            if (dueMode == "relativeToPickedDate" &&
                !string.IsNullOrEmpty(sPickedDate))
            {
                // The picked date is XML-escaped before being put into the CAML text. Each
                // condition compares dates only, since IncludeTimeValue is FALSE.
                sPickedDate = System.Security.SecurityElement.Escape(sPickedDate);

                // In picked-date mode, values 1 to 5 select on, after, on or after, before, and on
                // or before that date. Any other value adds no condition.
                switch (dateRange)
                {
                    case 1://On the picked date
                        QueryConditionList.Add("<Eq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Eq>");
                        break;
                    case 2: //After the picked date
                        QueryConditionList.Add("<Gt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Gt>");
                        break;
                    case 3://On or after the picked date
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Geq>");
                        break;
                    case 4://Before the picked date
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Lt>");
                        break;
                    case 5://On or before the picked date
                        QueryConditionList.Add("<Leq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Leq>");
                        break;
                }//End of switch
            }//End of IF
            else
            {
                // When the mode is not picked-date, or the picked date is empty, the same numbers
                // are read relative to today, so 1 means last month rather than on the picked
                // date.
                DateTime sDate = DateTime.MinValue;
                string monthStart = "";
                switch (dateRange)
                {

                    case 1://Last month										
                        // Last month runs from the first day of the previous month up to, but not
                        // including, the first of the current month. AddMonths moves January back
                        // into December of the previous year, and month numbers are written
                        // without a leading zero.
                        sDate = DateTime.Today.AddMonths(-1);
                        monthStart = sDate.Year + "-" + sDate.Month + "-" + "01";
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + monthStart + "</Value></Geq>");

                        monthStart = DateTime.Today.Year + "-" + DateTime.Today.Month + "-" + "01";
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + monthStart + "</Value></Lt>");

                        break;

                    case 2://Last week
                        // Last week is the seven days before the start of the current week, with
                        // the week start taken from Common.GetFirstDayOfWeek: start minus 7
                        // inclusive up to start exclusive.
                        sDate = Common.GetFirstDayOfWeek(); //fristday
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(sDate) + "</Value></Lt>");
                        sDate = sDate.AddDays(-7);
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(sDate) + "</Value></Geq>"); break;


                    // Values 3 to 9 each compare with a single day, either today or the day before
                    // or after it, with a strict or inclusive comparison as the inline labels say.
                    case 3://Before today
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Lt>");
                        			break;

                    case 4://Up to today
                        QueryConditionList.Add("<Leq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Leq>");
                        break;
                    case 5://Yesterday
                        QueryConditionList.Add("<Eq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today.AddDays(-1)) + "</Value></Eq>");
                        break;
                    case 6://Today
                        QueryConditionList.Add("<Eq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Eq>");
                        break;
                    case 7://Tomorrow
                        QueryConditionList.Add("<Eq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today.AddDays(1)) + "</Value></Eq>");
                        break;
                    case 8://From today on
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Geq>");
                        break;
                    case 9://After today
                        QueryConditionList.Add("<Gt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Gt>");
                        break;
                    // This week runs from the week start up to the same day seven days later,
                    // exclusive.
                    case 10://This week
                        sDate = Common.GetFirstDayOfWeek(); //fristday
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(sDate) + "</Value></Geq>");
                        sDate = sDate.AddDays(+7); //first day of next week
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(sDate) + "</Value></Lt>");
                        break;
                    case 11://Next week
                        // Next week is shifted by seven days: start plus 7 inclusive up to start
                        // plus 14 exclusive.
                        sDate = Common.GetFirstDayOfWeek();
                        sDate = sDate.AddDays(+7);
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(sDate) + "</Value></Geq>");
                        sDate = sDate.AddDays(+7);
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(sDate) + "</Value></Lt>");
                        break;

                    // This month runs from the first of the current month up to the first of the
                    // next month, exclusive.
                    case 12://This month
                        sDate = DateTime.Today;
                        monthStart = sDate.Year + "-" + sDate.Month + "-" + "01";
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + monthStart + "</Value></Geq>");
                        sDate = DateTime.Today.AddMonths(+1);
                        monthStart = sDate.Year + "-" + sDate.Month + "-" + "01";
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + monthStart + "</Value></Lt>");
                        break;

                    // Next month runs from the first of the next month up to the first of the
                    // month after that; AddMonths handles the year change.
                    case 13://Next month
                        sDate = DateTime.Today.AddMonths(+1);
                        string monthString = sDate.Year + "-" + sDate.Month + "-" + "01";
                        QueryConditionList.Add("<Geq><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + monthString + "</Value></Geq>");
                        sDate = DateTime.Today.AddMonths(+2);
                        monthStart = sDate.Year + "-" + sDate.Month + "-" + "01";
                        QueryConditionList.Add("<Lt><FieldRef ID='" + DueDateField.Id + "' /><Value IncludeTimeValue='FALSE' Type='" + DueDateField.TypeAsString + "'>" + monthStart + "</Value></Lt>");
                        break;

                }//End of filter checks
            }//End of normal filter
        }//End of GetDueDateCondition

        /// <summary>
        /// Gets the priority condition for the search
        /// </summary>
        /// <param name="PriorityField">Priority Field</param>
        /// <param name="priority">Priority</param>
        /// <param name="QueryConditionList">Condition list the condition is added to</param>
        private void GetPriorityFilter(SPFieldMultiChoice PriorityField, string priority, ArrayList QueryConditionList)
        {
            try
            {
                // The priority text is XML-escaped and compared for exact equality with the
                // field's stored choice.
                QueryConditionList.Add("<Eq><FieldRef ID='" + PriorityField.Id + "' /><Value Type='" + PriorityField.TypeAsString + "'>" + System.Security.SecurityElement.Escape(priority) + "</Value></Eq>"); //this data we assigned is from key of the field value pairs, so must be valid. 
            }
            catch
            {
                // A failure, such as a null priority, becomes the invalid-priority message with
                // the choice count placed in {1}.
                throw new Exception(Localization.GetResourceString("SendTask_InvalidPriority").Replace("{0}", priority.ToString()).Replace("{1}", PriorityField.Choices.Count.ToString())); //{0} is invalid priority value for this feild. Value is expected to be from {1} to {2}.
            }
        }//End of GetPriorityFilter

        /// <summary>
        /// Gets the percent complete condition for the search
        /// </summary>
        /// <param name="PercentCompleteField">PercentComplete Field</param>
        /// <param name="sCompletePercentFrom">CompletePercentFrom</param>
        /// <param name="sCompletePercentTo">CompletePercentTo</param>
        /// <param name="QueryConditionList">Condition list the condition is added to</param>
        private void GetPercentCompleteFilter(SPField PercentCompleteField, double sCompletePercentFrom, double sCompletePercentTo, ArrayList QueryConditionList)
        {
            // Bounds arrive as fractions, as number fields store them. Any other field type is
            // compared in whole percent, so the bounds are scaled back, for example 0.5 to 50.
            double _from = sCompletePercentFrom;
            double _to = sCompletePercentTo;
            if (!(PercentCompleteField is SPFieldNumber))
            {
                _to = sCompletePercentTo * 100;
                _from = sCompletePercentFrom * 100;
            }
            // A lower bound of zero also matches items with no value. For example, from 0 and to
            // 0.5 on a number field gives IsNull OR (>= 0 AND <= 0.5), so unset progress counts as
            // 0 percent.
            if (sCompletePercentFrom == 0)
            {
                string exQueryString = "<Or><IsNull><FieldRef ID='" + PercentCompleteField.Id + "' /></IsNull>" +
                                        "<And><Geq><FieldRef ID='" + PercentCompleteField.Id + "' /><Value Type='" + PercentCompleteField.TypeAsString + "'>0</Value></Geq>" +
                                        "<Leq><FieldRef ID='" + PercentCompleteField.Id + "' /><Value Type='" + PercentCompleteField.TypeAsString + "'>" + Convert.ToString(_to, CultureInfo.InvariantCulture) + "</Value></Leq></And></Or>";
                QueryConditionList.Add(exQueryString);
            }//End if sCompletePercentFrom == 0
            else
            {
                // Any other lower bound gives two separate conditions, which SearchTasks joins
                // into the And chain with the other filters.
                QueryConditionList.Add("<Geq><FieldRef ID='" + PercentCompleteField.Id + "' /><Value Type='" + PercentCompleteField.TypeAsString + "'>" + Convert.ToString(_from, CultureInfo.InvariantCulture) + "</Value></Geq>");
                QueryConditionList.Add("<Leq><FieldRef ID='" + PercentCompleteField.Id + "' /><Value Type='" + PercentCompleteField.TypeAsString + "'>" + Convert.ToString(_to, CultureInfo.InvariantCulture) + "</Value></Leq>");
            }
        }//End of GetPercentCompleteFilter

        /// <summary>
        /// Gets the keyword condition for the search
        /// </summary>
        /// <param name="splist">List searched in</param>
        /// <param name="searchIn">searchIn</param>
        /// <param name="keyword">keyword</param>
        /// <param name="QueryConditionList">Condition list the condition is added to</param>
        private void GetKeywordFilter(SPList splist, int searchIn, string keyword, ArrayList QueryConditionList)
        {
            // The keyword is XML-escaped once, and every branch below uses the escaped text.
            Guid fieldId = Guid.Empty;
            keyword = System.Security.SecurityElement.Escape(keyword);
            switch (searchIn)
            {
                // searchIn values other than 0, 1 and 2 add no keyword condition.
                default:
                    break;
                // Description search requires the Body field, and its absence fails this list
                // only.
                case 0: //Description
                    fieldId = GetFieldID(splist, DESCRIPTION, SPBuiltInFieldId.Body);
                    if (fieldId.Equals(System.Guid.Empty))
                    {
                        throw new Exception(Localization.GetResourceString("SearchTask_MissingField").Replace("{0}", DESCRIPTION)); //Field {0} is missing. Please check if it exists in SharePoint server.
                    }
                    QueryConditionList.Add("<Contains><FieldRef ID='" + fieldId + "' /><Value Type='Note'>" + keyword + "</Value></Contains>");
                    break;

                // Subject search uses the built-in Title ID directly, without checking that the
                // list has it.
                case 1: //Subject
                    QueryConditionList.Add("<Contains><FieldRef ID='" + SPBuiltInFieldId.Title + "' /><Value Type='Text'>" + keyword + "</Value></Contains>"); //"SubjectKeywords"
                    break;

                // All-fields search ORs one Contains per visible, writable field whose type is
                // listed in the "textSearchTypes" app setting, using the same left nesting as the
                // other chains.
                case 2: //All Fields
                    fieldId = GetFieldID(splist, DESCRIPTION, SPBuiltInFieldId.Body);
                    ArrayList CONDITIONS = new ArrayList();
                    string[] supportedTypes = null;
                    try
                    {
                        // A missing setting throws here and, without THROW_ERR, the keyword filter
                        // is silently dropped. The type names are split on commas with empty
                        // entries removed.
                        supportedTypes = ConfigurationManager.AppSettings["textSearchTypes"].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        #region Tweak Check ContainsZone
                        foreach (SPField field in splist.Fields)
                        {
                            // Type names are matched exactly and case-sensitively against each
                            // field's TypeAsString.
                            if(!field.Hidden && !field.ReadOnlyField && supportedTypes.Contains(field.TypeAsString))
                                CONDITIONS.Add("<Contains><FieldRef ID='" + field.Id + "' /><Value Type='" + field.TypeAsString + "'>" + keyword + "</Value></Contains>");
                        }
                        #endregion //Tweak Check ContainsZone

                        // No matching fields means no keyword condition, so the list is searched
                        // without one.
                        if (CONDITIONS.Count > 0)
                        {
                            string Conditions = "";
                            string CondEnd = "";
                            if (CONDITIONS.Count == 1)
                            {
                                Conditions = CONDITIONS[0].ToString();   
                            }
                            else
                            {
                                for (int p = 0; p < CONDITIONS.Count - 1; p++)
                                {
                                    Conditions = Conditions + "<Or>" + CONDITIONS[p];
                                    CondEnd = CondEnd + "</Or>";
                                }
                                Conditions = Conditions + CONDITIONS[CONDITIONS.Count - 1] + CondEnd;
                            }
                            QueryConditionList.Add(Conditions);
                        }
                    }
                    catch (Exception exp)
                    {
                        Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                        if (Common.THROW_ERR) throw;
                    }
                    CONDITIONS.Clear(); CONDITIONS = null;
                    break;
            }
        }//End of GetKeywordFilter

        #endregion SEARCH

        /// <summary>
        /// Lists the web's Tasks and GanttTasks lists that pass a ViewListItems check. Each entry
        /// starts with isSuccess false and an empty message, which AssignTasksToCollection updates
        /// as items are found.
        /// </summary>
        private List<list> GetAllListsFromWeb(SPWeb spWeb)
        {
            SPListCollection SPLists = spWeb.Lists;
            List<list> lists = new List<list>();

            list l;
            foreach (SPList splist in SPLists)
            {
                // The same template filter as GetTasks, so a search with no configured lists
                // covers the same kinds of list.
                if (splist.BaseTemplate == SPListTemplateType.Tasks || splist.BaseTemplate == SPListTemplateType.GanttTasks)
                {

                    if (splist.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                    {
                        // New entries stay unsuccessful until at least one task from the list is
                        // added to the results.
                        l = new list();
                        l.id = splist.ID.ToString();
                        l.isSuccess = false;
                        l.message = "";
                        l.name = splist.Title;
                        lists.Add(l);
                    }
                }
            }
            return lists;
        }//End of GetAllListsFromWeb

        private bool IsItemInCurrentWebApplication(TaskItem item)
        {
            try
            {
                // The authority is the scheme, host and port of the current web's URL.
                string authority = new Uri(SPContext.Current.Web.Url).GetLeftPart(UriPartial.Authority);
                // The item URL must start with that authority followed by "/", ignoring case. A
                // different host or port is marked CrossDomain (9) with its message, and false is
                // returned.
                if (!item.spSiteURL.ToLower().StartsWith(authority.ToLower() + "/"))
                {
                    item.isSuccess = false;
                    item.errorCode = (int)ErrorCode.CrossDomain;
                    item.message = Localization.GetResourceString("SendTask_CrossDomainItem"); //This site belongs to different server, cross domain mode is not supported in part.
                    return false;
                }
                return true;
            }
            catch (Exception exp)
            {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
                return false;
            }
        }//End of IsItemInCurrentWebApplication

        private void AddMissingFieldInfo(TaskItems itemCollection, ServiceAction Action)
        {
            try
            {
                // Nothing is reported when no fields are missing, but the list is still cleared
                // and released in the finally block.
                if (SPFieldMissingList.Count > 0)
                {
                    itemCollection.errorCode = (int)ErrorCode.SPFieldMissing;
                    itemCollection.error = Localization.GetResourceString("SendTask_InvalidField");
                    itemCollection.missingFields = new List<string>();
                    // An update with exactly one missing field gets the specific
                    // Update_InvalidField message and leaves missingFields empty. Every other case
                    // keeps the generic text and lists each name.
                    if (Action == ServiceAction.Update && SPFieldMissingList.Count == 1)
                    {
                        itemCollection.error = Localization.GetResourceString("Update_InvalidField").Replace("{0}", SPFieldMissingList[0] + ""); //Update cannot be performed because of a missing field - {0}.
                    }
                    else
                    {
                        foreach (string field in SPFieldMissingList)
                        {
                            itemCollection.missingFields.Add(field);
                        }
                    }
                }
            }
            finally
            {
                // Releasing the list here ends missing-field tracking for this TaskManager, on
                // every path, whether or not anything was reported.
                SPFieldMissingList.Clear();
                SPFieldMissingList = null;
            }
        }//End of AddMissingFieldInfo


        private void AddMissingFieldInfo(TaskItem item, ServiceAction Action)
        {
            try
            {
                // errorCode becomes SPFieldMissing (4), replacing any code set earlier, such as
                // AddFailure.
                if (SPFieldMissingList.Count > 0)
                {
                    item.errorCode = (int)ErrorCode.SPFieldMissing;
                    // Adds append the generic text followed by an HTML list of the names, so the
                    // message is meant for an HTML display.
                    if (Action == ServiceAction.Add)
                    {
                        item.message += Localization.GetResourceString("SendTask_InvalidField"); //Impossible to perform the creation of this Topic because of one or more missing fields. Please see the missing fields below.
                        item.message += "<ul>";
                        foreach (string field in SPFieldMissingList)
                        {
                            item.message += "<li>" + field + "</li>";
                        }
                        item.message += "</ul>";
                    }
                    else
                    {
                        // Updates join the names with ", ", so "Priority" and "Due Date" become
                        // "Priority, Due Date" in the Update_InvalidField text.
                        string missingFields = "";
                        foreach (string field in SPFieldMissingList)
                        {
                            missingFields += string.IsNullOrEmpty(missingFields) ? field : ", " + field;
                        }
                        item.message += Localization.GetResourceString("Update_InvalidField").Replace("{0}", missingFields); //Update cannot be performed because of a missing field - {0}.

                    }
                }
            }
            finally
            {
                SPFieldMissingList.Clear();
                SPFieldMissingList = null;
            }
        }//End of AddMissingFieldInfo
    }//End of Class

}//End of Namespace
