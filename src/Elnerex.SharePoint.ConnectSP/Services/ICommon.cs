/*
 * Declares a WCF contract for general helper calls sent as JSON POSTs: a file-existence check,
 * single and batch localized-string lookups, and two operations that each return a string from a
 * file name, root folder and source, one of them also taking a template path. With WrappedRequest,
 * the JSON body is an object whose member names are the parameter names, e.g. {"Key":"x"}, so
 * renaming a parameter changes the wire format that clients must send.
 */
using System;
using System.Collections;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]
    public interface ICommon
    {
        [OperationContract]
        [WebInvoke(Method = "POST",BodyStyle=WebMessageBodyStyle.WrappedRequest,RequestFormat=WebMessageFormat.Json,ResponseFormat=WebMessageFormat.Json)]
        bool IsFileExists(String FileUrl);
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        String GetLocalizedString(String Key);
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        String GetLocalizedStrings(ArrayList strings);
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        String CreateMmap(string filename, string rootfolder, string source,string templatePath);
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        [OperationContract]
        String CreateDefaultMmap(string filename, string rootfolder, string source);
        

    }
    
}
