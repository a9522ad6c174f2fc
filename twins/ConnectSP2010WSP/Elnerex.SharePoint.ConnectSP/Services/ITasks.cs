/*
 * Declares a WCF service contract for reading, adding, updating and searching task items, exposed
 * as JSON over HTTP through WebInvoke. Every operation uses POST, the WebInvoke default, and wraps
 * its request so the parameters arrive as named properties of one JSON object. Responses are not
 * wrapped, so each one is the returned value serialized directly. Several operations share types:
 * the site list from GetSites has the same type that GetPriorities accepts.
 */
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Collections;
using System.Web;
using System.Collections.ObjectModel;
using System.Collections.Generic;
namespace Elnerex.SharePoint.ConnectSP.Services{ 
    [ServiceContract()]
    public interface ITasks
    {
        /// <summary>
        /// Because the request is wrapped, the body must name the parameter, as in
        /// {"itemCollection": ...}, and the returned TaskItems comes back as the bare JSON value.
        /// </summary>
        [OperationContract()]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        TaskItems AddTaskItems(TaskItems itemCollection);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        [OperationContract()]
        TaskItem AddTaskItem(TaskItem item);
        /// <summary>
        /// Both arguments travel as properties of one JSON body, for example {"webUrl": "...",
        /// "requireEditPermissions": true}.
        /// </summary>
        [OperationContract()]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        Hashtable GetTasks(string webUrl, bool requireEditPermissions);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        [OperationContract()]
        TaskItem UpdateTaskItem(TaskItem item);
        [OperationContract()]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        TaskItems UpdateTaskItems(TaskItems itemCollection);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        [OperationContract()]
        TaskItems GetTaskItems(TaskItems itemCollection);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        [OperationContract()]
        Collection<CSPTask> SearchTaskItems(Elnerex.SharePoint.ConnectSP.Services.searchquery query);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        [OperationContract()]
        searchquery GetSeralizedInfo(string type);
        /// <summary>
        /// A client can pass the list returned by GetSites straight into this call, since both use
        /// the same site type.
        /// </summary>
        [OperationContract()]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        List<string> GetPriorities(List<Elnerex.SharePoint.ConnectSP.Services.site> sites);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat=WebMessageFormat.Json, ResponseFormat=WebMessageFormat.Json)]
        [OperationContract()]
        List<Elnerex.SharePoint.ConnectSP.Services.site> GetSites();
    }
}
