/*
 * Contract for the list service: one JSON POST operation that takes a site URL and a list URL and
 * returns that list's items as a read-only collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract(Namespace = "http://Elnerex.SharePoint.ConnectSP.Services")]
    public partial interface IList
    {
        [OperationContract()]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        ReadOnlyCollection<item> GetItems(string SiteUrl, string ListUrl);
    }
}
