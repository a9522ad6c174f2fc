/*
 * Declares a WCF service contract whose operations are each called by HTTP POST with a JSON body
 * and answered in JSON. WrappedRequest means the body is one JSON object whose member names match
 * the parameter names, for example {"FileUrl": "..."} for IsFileExists, while the response is the
 * bare return value.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Collections;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceContract]
    
    public interface ICommon
    {
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Boolean IsFileExists(string FileUrl);
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetLocalizedString(string Key);
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string GetLocalizedStrings(System.Collections.ArrayList strings);
        /// <summary>
        /// Both creation operations take a file name, a root folder and a source; only CreateMmap
        /// also takes a template path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string CreateMmap(string filename, string rootfolder, string source, string templatePath);
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string CreateDefaultMmap(string filename, string rootfolder, string source);
    }
}
