/*
 * Contract for the item service: two JSON POST operations, one reporting whether the caller may
 * edit the item at a URL, and one writing an item's field values and returning it.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract(Namespace = "http://Elnerex.SharePoint.ConnectSP.Services")]
    public interface IItem
    {
        [OperationContract()]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        bool HasEditPermissions(string itemurl);


        [OperationContract()]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        item Update(item item);
    }
}
