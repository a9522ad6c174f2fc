/*
 * Declares a WCF contract for JSON POST operations on a document addressed by URL: check-in with a
 * comment, lock and unlock, each answering with a boolean. Wrapped requests carry parameters by
 * name, e.g. {"url":"...","comment":"..."}, so the parameter names are part of the wire format.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]
    public interface IFile
    {
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        bool CheckIn(String url, String comment);
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        Boolean Unlock(string url);
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Boolean Lock(string url);
    }
}
