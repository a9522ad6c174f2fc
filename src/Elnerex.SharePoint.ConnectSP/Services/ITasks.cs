/*
 * Declares the WCF contract implemented by the Tasks service for creating, updating, reading and
 * searching task items from JSON clients. None of the WebInvoke attributes name a method, so each
 * operation answers POST, the attribute's default, and wrapped requests carry parameters by name.
 * Add and update come in single-item and collection forms, and each collection form takes and
 * returns a TaskItems object so that status can be reported on it.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]
    public interface ITasks
    {
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItems AddTaskItems(TaskItems itemCollection);
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItem AddTaskItem(TaskItem item);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        Hashtable GetTasks(string webUrl, bool requireEditPermissions);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        TaskItem UpdateTaskItem(TaskItem item);
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        TaskItems UpdateTaskItems(TaskItems itemCollection);
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TaskItems GetTaskItems(TaskItems itemCollection);

        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Collection<CSPTask> SearchTaskItems(searchquery query);

        /// <summary>
        /// Returns a filled example of the named request type, which shows the JSON shape that
        /// SearchTaskItems expects.
        /// </summary>
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        searchquery GetSeralizedInfo(string type);

        /// <summary>
        /// Both site-based operations take a list of site objects in the body rather than URLs.
        /// </summary>
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        ReadOnlyCollection<string> GetPriorities(List<site> sites);


        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ReadOnlyCollection<site> GetSites(List<site> sites);


    }

  


}
