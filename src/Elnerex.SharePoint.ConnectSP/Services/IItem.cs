/*
 * Declares a WCF contract for single list items over JSON POST: a boolean edit-permission check
 * for an item URL, and Update, which takes an item object and returns an item.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]
    public interface IItem
    {
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        Boolean HasEditPermissions(String itemurl);
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        item Update(item item);
    }
}
