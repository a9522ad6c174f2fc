/*
 * Declares a WCF contract with one POST operation that takes an item URL in a wrapped JSON body
 * and returns a JSON boolean.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]

    public interface IItem
    {
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Boolean HasEditPermissions(string itemurl);
    }
}
