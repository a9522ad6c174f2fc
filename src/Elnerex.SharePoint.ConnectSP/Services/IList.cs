/*
 * Declares a WCF contract whose one operation returns the items of a list, given site and list
 * URLs; with no Method set, WebInvoke defaults to POST.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Web;


namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]
    public interface IList
    {
        [OperationContract]
        [WebInvoke(BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ReadOnlyCollection<item> GetItems(String SiteUrl,String ListUrl);
        
    }

}
