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
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    public class Tasks : ITasks
    {
        public TaskItem AddTaskItem(TaskItem item)
        {
            TaskManager obj = new TaskManager();
            try
            {               
                if (item == null)
                {
                    item = new TaskItem();
                    throw new Exception(Localization.GetResourceString("SendTask_ClientError"));
                }
                obj.AddToSharePoint(item);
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
                obj = null;
            }
            return item;
        }
        public TaskItems AddTaskItems(TaskItems itemCollection)
        {
            TaskManager obj = new TaskManager();
            try
            {
               if (itemCollection == null)
                {
                    itemCollection = new TaskItems();
                    throw new Exception(Localization.GetResourceString("SendTask_ClientError"));
                }
                obj.AddToSharePoint(itemCollection);
            }
            catch (Exception ex)
            {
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
                obj = null;
            }
            return itemCollection;
        }     
        public TaskItem UpdateTaskItem(TaskItem item)
        {
            TaskManager obj = new TaskManager();
            
            try
            {
                if (item == null)
                {
                    item = new TaskItem();
                    throw new Exception(Localization.GetResourceString("SendTask_ClientError"));
                }

                obj.UpdateToSharePoint(item);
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
                obj = null;
            }
            return item;
        }
        public TaskItems UpdateTaskItems(TaskItems itemCollection)
        {
            TaskManager obj = new TaskManager();
            try
            {
                if (itemCollection == null)
                {
                    itemCollection = new TaskItems();
                    throw new Exception(Localization.GetResourceString("SendTask_ClientError"));
                }

                obj.UpdateToSharePoint(itemCollection);
            }
            catch (Exception ex)
            {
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
                obj = null;
            }
            return itemCollection;
        }
        public Hashtable GetTasks(string webUrl, bool requireEditPermissions)
        {
            TaskManager obj = new TaskManager();
            try
            {
                return obj.GetTasks(webUrl, requireEditPermissions);
            }
            finally
            {
                obj = null;
            }
        }
        public TaskItems GetTaskItems(TaskItems itemCollection)
        {
            TaskManager obj = new TaskManager();
            try
            {
                return obj.GetTaskItems(itemCollection);
            }
            finally
            {
                obj = null;
            }
        }
       
        public Collection<CSPTask> SearchTaskItems(searchquery query)
        {
            TaskManager obj = new TaskManager();
            try
            {
                return obj.SearchTasks(query);
            }
            finally
            {
                obj = null;
            }
        }
        public searchquery GetSeralizedInfo(string type)
        {
            searchquery obj = new searchquery();
            string ltype=type;
            switch (ltype)
            {
                case "searchquery":
                    obj.sites = new List<site>();
                    site s1 = new site();
                    s1.id = string.Empty;
                    s1.url = "http://tasks-host.example/sites/demo";
                    s1.lists = new List<list>();
                    list l1 = new list();
                    l1.id = "56CAE1B8-FADB-497B-A671-AA9A5F475733";
                    l1.name = "Tasks";
                    list l2 = new list();
                    l2.id = "4BEB6F26-1B2F-4AFA-8A84-B85E02514F4B";
                    l2.name = "MyTask1";
                    s1.lists.Add(l1);
                    s1.lists.Add(l2);
                    obj.sites.Add(s1);
                    filter f1 = new filter();
                    f1.assignedMode = "anyone";
                    f1.assignedTo = "";
                    f1.priority = "(1) High";
                    f1.keyword = "";
                    f1.pickedDate = null;
                    f1.completePercentFrom = 0.00;
                    f1.completePercentTo = 0.00;
                    f1.dueMode = "relativeToPickedDate";
                    f1.dateRange = 0;
                    f1.searchIn = 1;
                    f1.useCompletionRange = false;
                    f1.timestamp = 0;
                    obj.filter = f1;
                    break;
            }
            return obj;

        }
        public ReadOnlyCollection<site> GetSites(List<site> sites)
        {
            return sites.AsReadOnly();
        }

        public ReadOnlyCollection<string> GetPriorities(List<site> sites)
        {
            TaskManager obj = new TaskManager();
            try
            {
                return obj.GetPriorities(sites).AsReadOnly();
            }
            finally
            {
                obj = null;
            }
        }

    }
}
