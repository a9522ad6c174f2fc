/*
 * Implements the task operations as a WCF service that hands each request to a new TaskManager
 * created for that call. The add and update methods share one pattern: a null body is replaced by
 * an empty result object and turned into a localized error, any exception is written to the
 * result's status fields and traced, and it is rethrown only when Common.THROW_ERR is set. The
 * read and search methods have no catch, so their exceptions always reach the caller.
 * GetSeralizedInfo and GetSites do not use TaskManager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using Microsoft.SharePoint;
using System.Collections;
using Elnerex.SharePoint.ConnectSP;
using Microsoft.SharePoint.Administration;
using System.Web.UI.WebControls;


namespace Elnerex.SharePoint.ConnectSP.Services
{
    /// <summary>
    /// Allowed lets the service run whether or not the host enables ASP.NET compatibility;
    /// AddressFilterMode.Any dispatches messages even when their To address does not match the
    /// endpoint address, so the service answers under whatever URL it is mapped to.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    public class Tasks : ITasks
    {
        public TaskItem AddTaskItem(TaskItem item)
        {
            TaskManager taskManager = new TaskManager();
            try
            {               
                // The empty TaskItem is created before throwing so the catch block has an object
                // to mark as failed; without it, item.isSuccess would dereference null. The
                // localized SendTask_ClientError text becomes the message returned to the client.
                if (item == null)
                {
                    item = new TaskItem();
                    throw new Exception(Localization.GetResourceString("SendTask_ClientError"));
                }
                taskManager.AddToSharePoint(item);
            }
            catch (Exception ex)
            {
                // On failure the input object itself is returned with isSuccess false and the
                // exception text in message; for a null body that means isSuccess false and the
                // SendTask_ClientError string.
                item.isSuccess = false;
                item.message = ex.Message;
                // GetCurrentMethod().Name resolves to AddTaskItem here, which tags the trace entry
                // with the failing operation.
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                // When THROW_ERR is false the error is reported only through the returned object.
                // When it is true, throw; rethrows the original exception with its stack trace,
                // and the status fields set above never reach the caller.
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR)
                {
                    throw;
                }
            }
            finally
            {
                taskManager = null;
            }
            return item;
        }
        public TaskItems AddTaskItems(TaskItems itemCollection)
        {
            TaskManager taskManager = new TaskManager();
            try
            {
               // Same null handling as AddTaskItem: the placeholder collection exists only so the
               // catch block can fill in its status.
               if (itemCollection == null)
                {
                    itemCollection = new TaskItems();
                    throw new Exception(Localization.GetResourceString("SendTask_ClientError"));
                }
                taskManager.AddToSharePoint(itemCollection);
            }
            catch (Exception ex)
            {
                // Unlike the single-item methods, the collection gets a generic message and the
                // exception text goes in error, so clients must read error to find the cause.
                itemCollection.isSuccess = false;
                itemCollection.message ="System error";
                itemCollection.error = ex.Message;
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR)
                {
                    throw;
                }
            }
            finally
            {
                taskManager = null;
            }
            return itemCollection;
        }     
        public TaskItem UpdateTaskItem(TaskItem item)
        {
            TaskManager taskManager = new TaskManager();
            
            try
            {
                // The null check runs before UpdateToSharePoint so that a missing body takes the
                // same failure path as AddTaskItem and returns a TaskItem marked as failed.
                if (item == null)
                {
                    item = new TaskItem();
                    throw new Exception(Localization.GetResourceString("SendTask_ClientError"));
                }

                taskManager.UpdateToSharePoint(item);
            }
            catch (Exception ex)
            {
                item.isSuccess = false;
                item.message = ex.Message;
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR)
                {
                    throw;
                }
            }
            finally
            {
                taskManager = null;
            }
            return item;
        }
        public TaskItems UpdateTaskItems(TaskItems itemCollection)
        {
            TaskManager taskManager = new TaskManager();
            try
            {
                if (itemCollection == null)
                {
                    itemCollection = new TaskItems();
                    throw new Exception(Localization.GetResourceString("SendTask_ClientError"));
                }

                taskManager.UpdateToSharePoint(itemCollection);
            }
            catch (Exception ex)
            {
                // Same status layout as AddTaskItems: a generic message, with the detail in error.
                itemCollection.isSuccess = false;
                itemCollection.message = "System error";
                itemCollection.error = ex.Message;
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                if (Elnerex.SharePoint.ConnectSP.Common.THROW_ERR)
                {
                    throw;
                }
            }
            finally
            {
                taskManager = null;
            }
            return itemCollection;
        }
        /// <summary>
        /// There is no catch here, so any exception from TaskManager.GetTasks propagates to the WCF
        /// caller regardless of THROW_ERR.
        /// </summary>
        public Hashtable GetTasks(string webUrl, bool requireEditPermissions)
        {
            TaskManager taskManager = new TaskManager();
            try
            {
                return taskManager.GetTasks(webUrl, requireEditPermissions);
            }
            finally
            {
                taskManager = null;
            }
        }
        /// <summary>
        /// Passes the posted collection to TaskManager and returns what it produces; exceptions
        /// propagate as in GetTasks.
        /// </summary>
        public TaskItems GetTaskItems(TaskItems itemCollection)
        {
            TaskManager taskManager = new TaskManager();
            try
            {
                return taskManager.GetTaskItems(itemCollection);
            }
            finally
            {
                taskManager = null;
            }
        }
       
        /// <summary>
        /// Search results come straight from TaskManager.SearchTasks, and failures are not caught.
        /// </summary>
        public Collection<CSPTask> SearchTaskItems(searchquery query)
        {
            TaskManager taskManager = new TaskManager();
            try
            {
                return taskManager.SearchTasks(query);
            }
            finally
            {
                taskManager = null;
            }
        }
        /// <summary>
        /// Returns a populated sample only for the exact, case-sensitive type "searchquery": one
        /// site with an empty id and two lists named Tasks and MyTask1, plus a filter for tasks
        /// assigned to anyone with priority "(1) High" and a completion range of 0 to 0 that is
        /// switched off. Any other type, including null, matches no case and returns a searchquery
        /// with default field values.
        /// </summary>
        public searchquery GetSeralizedInfo(string type)
        {
            searchquery query = new searchquery();
            switch (type)
            {
                case "searchquery":
                    query.sites = new List<site>();
                    site sampleSite = new site();
                    sampleSite.id = string.Empty;
                    sampleSite.url = "http://tasks-host.example/sites/demo";
                    sampleSite.lists = new List<list>();
                    list tasksList = new list();
                    tasksList.id = "56CAE1B8-FADB-497B-A671-AA9A5F475733";
                    tasksList.name = "Tasks";
                    list myTaskList = new list();
                    myTaskList.id = "4BEB6F26-1B2F-4AFA-8A84-B85E02514F4B";
                    myTaskList.name = "MyTask1";
                    sampleSite.lists.Add(tasksList);
                    sampleSite.lists.Add(myTaskList);
                    query.sites.Add(sampleSite);
                    filter sampleFilter = new filter();
                    sampleFilter.assignedMode = "anyone";
                    sampleFilter.assignedTo = "";
                    sampleFilter.priority = "(1) High";
                    sampleFilter.keyword = "";
                    sampleFilter.pickedDate = null;
                    sampleFilter.completePercentFrom = 0.00;
                    sampleFilter.completePercentTo = 0.00;
                    sampleFilter.dueMode = "relativeToPickedDate";
                    sampleFilter.dateRange = 0;
                    sampleFilter.searchIn = 1;
                    sampleFilter.useCompletionRange = false;
                    sampleFilter.timestamp = 0;
                    query.filter = sampleFilter;
                    break;
            }
            return query;

        }
        /// <summary>
        /// Returns the posted list as a read-only wrapper over that same list, without contacting
        /// SharePoint.
        /// </summary>
        public ReadOnlyCollection<site> GetSites(List<site> sites)
        {
            return sites.AsReadOnly();
        }

        /// <summary>
        /// Wraps the priority list from TaskManager as read-only; as with the other read methods,
        /// exceptions propagate uncaught.
        /// </summary>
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

    }
}
