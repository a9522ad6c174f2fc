/*
 * Declares a WCF contract for site data over JSON POST: GetSubWebs takes no parameters and returns
 * a CSPSiteInfo, while GetSiteData receives a siteexplorer object and returns one.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]
    public interface ISite
    {
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        CSPSiteInfo GetSubWebs();
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        siteexplorer GetSiteData( siteexplorer siteexplorer);
        
    }
}
