/*
 * Declares a WCF contract for task operations, all exchanged as JSON with wrapped requests, so
 * each body is an object keyed by parameter name, such as {"item": {...}} for AddTaskItem. No
 * operation sets Method, so WebInvoke's default of POST applies to every one. Adding and updating
 * each come in a single form and a batch form, taking TaskItem or TaskItems and returning the same
 * type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]
    
    public interface ITasks
    {
        [OperationContract]
        [WebInvoke( BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItems AddTaskItems(TaskItems itemCollection);
        [OperationContract]
        [WebInvoke( BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItem AddTaskItem(TaskItem item);
        /// <summary>
        /// Takes a web URL and a flag for requiring edit permissions, and returns an untyped
        /// Hashtable rather than a named data type.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Hashtable GetTasks(string webUrl, Boolean requireEditPermissions);
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItem UpdateTaskItem(TaskItem item);
        [OperationContract]
        [WebInvoke( BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItems UpdateTaskItems(TaskItems itemCollection);
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItems GetTaskItems(TaskItems itemCollection);
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Collection<CSPTask> SearchTaskItems(searchquery query);
        /// <summary>
        /// Returns a searchquery built from a type string; this is the same type that
        /// SearchTaskItems accepts.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        searchquery GetSeralizedInfo(string type);
        /// <summary>
        /// GetPriorities and GetSites both take a list of site objects; they return read-only
        /// collections, of strings and of sites respectively.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ReadOnlyCollection<String> GetPriorities(List<site> sites);
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ReadOnlyCollection<site> GetSites(List<site> sites);
    }
}
