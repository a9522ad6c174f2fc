/*
 * Declares the WCF contract for a JSON task service. Every operation is exposed as a POST over web
 * HTTP, with a wrapped JSON request body and a bare JSON response. Callers can add, update and
 * fetch task items one at a time or in batches, read tasks by web URL, search tasks, and read
 * priorities and sites for a list of sites. Without a UriTemplate, each operation is reached at
 * the service address followed by its method name.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.ObjectModel;
using System.ServiceModel.Channels;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;



namespace Elnerex.SharePoint.ConnectSP.Services
{
	[ServiceContract]
	public interface ITasks
	{
        /// <summary>
        /// With WrappedRequest, the body must be a JSON object whose property names match the
        /// parameter names, such as {"itemCollection": {...}}. The response is not wrapped, because
        /// only the request side is wrapped.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        TaskItems AddTaskItems(TaskItems itemCollection);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItem AddTaskItem(TaskItem item);

        /// <summary>
        /// Both arguments travel in one wrapped body, for example {"webUrl": "...",
        /// "requireEditPermissions": true}.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        Hashtable GetTasks(string webUrl, bool requireEditPermissions);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItem UpdateTaskItem(TaskItem item);


        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        TaskItems UpdateTaskItems(TaskItems itemCollection);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItems GetTaskItems(TaskItems itemCollection);

        /// <summary>
        /// The parameter name is query, so the body's key must be "query".
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Collection<CSPTask> SearchTaskItems(searchquery query);

        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        searchquery GetSeralizedInfo(string type);

        /// <summary>
        /// The site list is sent as a JSON array under the key "sites", and the same applies to
        /// GetSites below.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ReadOnlyCollection<string> GetPriorities(List<site> sites);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ReadOnlyCollection<site> GetSites(List<site> sites);
	}
}
