/*
 * Contract for the site service: two JSON POST operations. GetSubWebs describes the context web
 * and its subwebs, and GetSiteData returns a siteexplorer filled with lists grouped by category.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract(Namespace = "http://Elnerex.SharePoint.ConnectSP.Services")]
    public interface ISite
    {
        [OperationContract()]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        CSPSiteInfo GetSubWebs();

        [OperationContract()]
        [WebInvoke(Method = "POST", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        siteexplorer GetSiteData(siteexplorer siteexplorer);
    }
}
