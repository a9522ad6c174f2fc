using System;
using System.Collections.ObjectModel;
using System.Collections;
using System.Web;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.Reflection;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    /// <summary>
    /// AddressFilterMode.Any accepts messages whatever their To address. ASP.NET compatibility is
    /// allowed but not required, so the service runs either way.
    /// </summary>
    [ServiceBehaviorAttribute(AddressFilterMode = AddressFilterMode.Any)]
    [AspNetCompatibilityRequirementsAttribute(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Tasks : ITasks
    {
        #region public TaskItem AddTaskItem(TaskItem TaskItem)
        /// <summary>
        /// Adds a task item to a SharePoint list.
        /// </summary>
        /// <param name="item">Item to send to the host.</param>
        /// <returns>TaskItem object  with isSuccess and message properties.</returns>
        public TaskItem AddTaskItem(TaskItem item)
        {
            TaskManager mgr = new TaskManager();
            try
            {
                if (item == null)
                {
                    // Replace a null argument before throwing so the catch block below has an
                    // object to mark as failed and return. Without this, the catch would fail with
                    // a NullReferenceException.
                    item = new TaskItem();
                    throw new System.Exception(Localization.GetResourceString("SendTask_ClientError"));
                }
                else
                {
                    mgr.AddToSharePoint(item);
                }
            }
            catch (Exception ex)
            {
                item.isSuccess = false;
                item.message = ex.Message;

                // GetCurrentMethod gives this method's own name for the trace, here "AddTaskItem".
                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                // When Common.THROW_ERR is set, the original exception goes back to the caller
                // after the item is marked and traced. Otherwise the caller gets the item back
                // with isSuccess false and the exception text in message.
                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                mgr = null;
            }
            return item;
        }
        #endregion public TaskItem AddTaskItem(TaskItem TaskItem)

        #region public TaskItems AddTaskItems(TaskItems itemCollection)
        /// <summary>
        /// Adds TaskItem objects to the designated SharePoint lists.
        /// </summary>
        /// <param name="itemCollection">Collection of items to send to the host.</param>
        /// <returns>TaskItems object with isSuccess, message, and Error properties.</returns>
        public TaskItems AddTaskItems(TaskItems itemCollection)
        {
            TaskManager mgr = new TaskManager();
            try
            {
                if (itemCollection == null)
                {
                    // Same as AddTaskItem: a non-null collection must exist before the throw so
                    // the catch can record the error on it.
                    itemCollection = new TaskItems();
                    throw new System.Exception(Localization.GetResourceString("SendTask_ClientError"));
                }
                else
                {
                    mgr.AddToSharePoint(itemCollection);
                }
            }
            catch (Exception ex)
            {
                itemCollection.isSuccess = false;
                // Collection calls put a fixed text in message and the exception text in error.
                // Single-item calls put the exception text in message.
                itemCollection.message = "System error";
                itemCollection.error = ex.Message;

                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                mgr = null;
            }
            return itemCollection;
        }
        #endregion public TaskItems AddTaskItems(TaskItems itemCollection)

        #region public TaskItem UpdateTaskItem(TaskItem item)
        /// <summary>
        /// Updates the specified task item.
        /// </summary>
        /// <param name="item">Item to send to the host.</param>
        /// <returns>Updated TaskItem object with isSuccess and message properties.</returns>
        public TaskItem UpdateTaskItem(TaskItem item)
        {
            TaskManager mgr = new TaskManager();
            try
            {
                if (item == null)
                {
                    // A non-null item must exist before the throw, or setting isSuccess in the
                    // catch would itself throw.
                    item = new TaskItem();
                    throw new System.Exception(Localization.GetResourceString("SendTask_ClientError"));
                }
                else
                {
                    mgr.UpdateToSharePoint(item);
                }
            }
            catch (Exception ex)
            {
                item.isSuccess = false;
                item.message = ex.Message;

                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                mgr = null;
            }
            return item;
        }
        #endregion public TaskItem UpdateTaskItem(TaskItem item)

        #region public TaskItems UpdateTaskItems(TaskItems itemCollection)
        /// <summary>
        /// Updates the collection of TaskItems in the appropriate lists.
        /// </summary>
        /// <param name="itemCollection">TaskItems object that represent the tasks to update.</param>
        /// <returns>TaskItems object with success or error information.</returns>
        public TaskItems UpdateTaskItems(TaskItems itemCollection)
        {
            TaskManager mgr = new TaskManager();
            try
            {
                if (itemCollection == null)
                {
                    // A non-null collection must exist before the throw so the catch can fill in
                    // isSuccess, message and error.
                    itemCollection = new TaskItems();
                    throw new System.Exception(Localization.GetResourceString("SendTask_ClientError"));
                }
                else
                {
                    mgr.UpdateToSharePoint(itemCollection);
                }
            }
            catch (Exception ex)
            {
                itemCollection.isSuccess = false;
                itemCollection.message = "System error";
                itemCollection.error = ex.Message;

                Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR)
                    throw;
            }
            finally
            {
                mgr = null;
            }
            return itemCollection;
        }
        #endregion

        #region public Hashtable GetTasks(string webUrl, bool requireEditPermissions)
        /// <summary>
        /// Information used to populate the Destination Picker.
        /// </summary>
        /// <param name="webUrl">The URL of the particular Windows SharePoint Services web site collection. Filters the output to only those subwebs below this URL.</param>
        /// <param name="requireEditPermissions">True if only those web sites with user edit permissions should be returned.</param>
        /// <returns>A Hashtable with the information for the Destination Picker.</returns>
        public Hashtable GetTasks(string webUrl, bool requireEditPermissions)
        {
            TaskManager mgr = new TaskManager();
            try
            {
                // There is no catch here, so exceptions always reach the caller whatever
                // Common.THROW_ERR says.
                return mgr.GetTasks(webUrl, requireEditPermissions);
            }
            finally
            {
                mgr = null;
            }
        }
        #endregion public Hashtable GetTasks(string webUrl, bool requireEditPermissions)

        #region public TaskItems GetTaskItems(TaskItems itemCollection)
        /// <summary>
        /// Gets task items for each task in a collection of task items.
        /// </summary>
        /// <param name="itemCollection">The list of task items.</param>
        /// <returns>Items filled in with details for each task item.</returns>
        public TaskItems GetTaskItems(TaskItems itemCollection)
        {
            TaskManager mgr = new TaskManager();
            try
            {
                // itemCollection goes to the manager unchecked, so a null collection is not
                // replaced here as it is in the Add and Update methods.
                return mgr.GetTaskItems(itemCollection);
            }
            finally
            {
                mgr = null;
            }
        }
        #endregion GetTaskItems(TaskItems itemCollection)

        #region public Collection<CSPTask> SearchTaskItems(SearchQuery query)
        /// <summary>
        /// Search Task items in one or multiple SharePoint sites and lists based on the given query criteria
        /// </summary>
        /// <param name="query">query which defines the SPSearchQuery parameters to be used for the search operation</param>
        /// <returns>Task Items based on the search criteria.</returns>
        public Collection<CSPTask> SearchTaskItems(searchquery query)
        {
            TaskManager mgr = new TaskManager();
            try
            {
                return mgr.SearchTasks(query);
            }
            finally
            {
                mgr = null;
            }
        }
        #endregion public Collection<CSPTask> SearchTaskItems(SearchQuery query)

        /// <summary>
        /// Only "searchquery" fills in a sample query. Any other value, including null, returns a
        /// new searchquery with sites and filter not set here.
        /// </summary>
        public searchquery GetSeralizedInfo(string type)
        {
            searchquery query = new searchquery();
            switch (type)
            {
                case "searchquery":
                    {
                        query.sites = new List<site>();
                        site site = new site();
                        site.id = string.Empty;
                        site.url = "http://server.example/sites/demo";
                        site.lists = new List<list>();

                        list list1 = new list();
                        list1.id = "56CAE1B8-FADB-497B-A671-AA9A5F475733";
                        list1.name = "Tasks";

                        list list2 = new list();
                        list2.id = "4BEB6F26-1B2F-4AFA-8A84-B85E02514F4B";
                        list2.name = "MyTask1";

                        site.lists.Add(list1);
                        site.lists.Add(list2);

                        query.sites.Add(site);

                        filter filter = new filter();
                        filter.assignedMode = "anyone";
                        filter.assignedTo = "";
                        filter.priority = "(1) High";
                        filter.keyword = "";
                        filter.pickedDate = null;
                        filter.completePercentFrom = 0;
                        filter.completePercentTo = 0;
                        filter.dueMode = "relativeToPickedDate";
                        filter.dateRange = 0;
                        filter.searchIn = 1;
                        filter.useCompletionRange = false;
                        filter.timestamp = 0;

                        query.filter = filter;
                        break;
                    }
            }
            return query;
        }

        #region GetSites(List<site> sites)
        /// <summary>
        /// The result wraps the given list rather than copying it, so later changes to sites show
        /// through. A null list throws NullReferenceException.
        /// </summary>
        public ReadOnlyCollection<site> GetSites(List<site> sites)
        {
            return sites.AsReadOnly();
        }
        #endregion

        #region GetPriorities(List<site> sites)
        public ReadOnlyCollection<string> GetPriorities(List<site> sites)
        {
            TaskManager taskManager = new TaskManager();
            try
            {
                return taskManager.GetPriorities(sites).AsReadOnly();
            }
            finally
            {
                taskManager = null;
            }
        }
        #endregion
    }
}
