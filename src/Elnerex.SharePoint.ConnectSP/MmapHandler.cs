/*
 * Serves requests for .mmap and .xmmap files stored in SharePoint. A GET from an agent that
 * supportedBrowser accepts is redirected to ConnectSP.aspx under the layouts path, with the
 * escaped file path and a Source built by getRedirectQueryString. If the query string has a
 * _no_cache_ key, RenderMapFile streams the file as a download instead. Non-GET requests and
 * excluded agents are always streamed directly. An accepted GET for any other extension gets no
 * output from this handler.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP
{
    class MmapHandler :IHttpHandler
    {
        /// <summary>
        /// Starts false, so ASP.NET does not reuse an instance across requests unless this is set.
        /// </summary>
        private bool _IsReusable;

        public void Dispose()
        {
            
        }

        public void Init(HttpApplication context)
        {
            
        }

        public bool IsReusable
        {
            get { return _IsReusable; }
            set { _IsReusable = value; }

        }
        public void ProcessRequest(HttpContext CurrentContext)
        {
            if (CurrentContext != null)
            {
                if (!String.IsNullOrEmpty(CurrentContext.Request.FilePath))
                {
                    HttpRequest currentRequest = CurrentContext.Request;
                    if ((currentRequest.HttpMethod == "GET") && supportedBrowser(currentRequest.UserAgent))
                    {
                        string FilePath = currentRequest.FilePath;
                        // The extension check ignores case: "/Docs/Plan.MMAP" yields ".mmap" after
                        // lowering.
                        if (VirtualPathUtility.GetExtension(FilePath).ToLowerInvariant() == ".mmap" || VirtualPathUtility.GetExtension(FilePath).ToLowerInvariant() == ".xmmap")
                        {
                            Dictionary<string, string> qryString = new Dictionary<string, string>();
                            foreach (string sKey in currentRequest.QueryString.Keys)
                            {
                                // A key left as "amp;name" by an HTML-encoded "&amp;" separator is
                                // stored as "name". If both "name" and "amp;name" are present, Add
                                // throws ArgumentException.
                                if (!String.IsNullOrEmpty(sKey))
                                    qryString.Add(sKey.Replace("amp;", string.Empty), currentRequest.QueryString[sKey].Trim());
                            }
                            // Only the key's presence matters, so "_no_cache_=" with an empty
                            // value also selects streaming.
                            if (!qryString.ContainsKey("_no_cache_"))
                            {
                                // EscapeDataString encodes slashes and spaces, so
                                // "/sites/a/Docs/My Map.mmap" becomes
                                // "%2Fsites%2Fa%2FDocs%2FMy%20Map.mmap".
                                SPUtility.Redirect(SPContext.Current.Web.Url + "/" + Common.ELNEREX_LAYOUTS_PATH+ "ConnectSP.aspx", SPRedirectFlags.Default, CurrentContext, getRedirectQueryString(CurrentContext, Uri.EscapeDataString(FilePath)));
                            }
                            else
                            {
                                RenderMapFile(CurrentContext);
                            }
                        }
                    }
                    else
                    {
                        RenderMapFile(CurrentContext);
                    }
                }
            }
        }

        /// <summary>
        /// Appends mindMapUrl and Source to the request's own query. For "?x=1" with referrer
        /// "/sites/a/Docs/Forms/AllItems.aspx" the result is "x=1&amp;mindMapUrl=&lt;escaped
        /// path&gt;&amp;Source=%2fsites%2fa%2fDocs%2fForms%2fAllItems.aspx". With no query, the
        /// result starts at "mindMapUrl=".
        /// </summary>
        private string getRedirectQueryString(HttpContext CurrentContext, string filePath )
        {

            string queryString = CurrentContext.Request.Url.Query;
            if (queryString.StartsWith("?"))
                queryString = queryString.Substring(1);
            if (!String.IsNullOrEmpty(queryString))
                queryString += "&";

            queryString += "mindMapUrl=" + filePath + "&Source=";

            // Lowercasing both sides makes the match ignore case. A missing referrer, one under
            // the swf path, or ConnectSP.aspx itself falls back to the current web's URL.
            if (CurrentContext.Request.UrlReferrer != null && 
                !CurrentContext.Request.UrlReferrer.AbsoluteUri.ToLower().Contains("/Elnerex/swf/MindManager.swf".ToLower())
                && !CurrentContext.Request.UrlReferrer.AbsoluteUri.ToLower().Contains((Common.ELNEREX_LAYOUTS_PATH + "ConnectSP.aspx").ToLower()))
            {
                try
                {
                    if (HttpContext.Current != null)
                    {
                        queryString += HttpContext.Current.Server.UrlEncode(CurrentContext.Request.UrlReferrer.PathAndQuery);
                    }
                    else
                    {
                        queryString += CurrentContext.Request.UrlReferrer.PathAndQuery;
                    }
                }
                catch
                {
                    // If encoding fails, the full referrer URL is appended without encoding.
                    queryString += CurrentContext.Request.UrlReferrer.ToString();
                }
            }
            else
            {
                // A root web's "/" becomes empty, which leaves "Source=" with no value.
                queryString += SPContext.Current.Web.ServerRelativeUrl.Equals("/") ? "" : SPContext.Current.Web.ServerRelativeUrl;
            }

            return queryString;
        }

        /// <summary>
        /// Null agents, search crawlers, iPads and the WebDAV mini-redirector get false, which
        /// sends them down the direct streaming branch. The matches are case-sensitive.
        /// </summary>
        private bool supportedBrowser(string userAgent)
        {
            if (userAgent == null)
                return false;

            else if (userAgent.Contains("MS Search"))
                return false;
            else if (userAgent.Contains("iPad"))
                return false;
            else if (userAgent.StartsWith("Microsoft-WebDAV-MiniRedir"))
                return false;

            else
                return true;
        }

        /// <summary>
        /// Loads the whole file into memory with OpenBinary, discards any buffered output and
        /// headers, and sends the bytes as an attachment.
        /// </summary>
        private void RenderMapFile(HttpContext CurrentContext)
        {
            string mmapFilePath = CurrentContext.Request.FilePath;
            try
            {
                SPFile mapFile = SPContext.Current.Web.GetFile(mmapFilePath);
                // stream the data to the browser
                using (MemoryStream docStream = new MemoryStream(mapFile.OpenBinary()))
                {
                    CurrentContext.Response.Clear();
                    CurrentContext.Response.ClearContent();
                    CurrentContext.Response.ClearHeaders();
                    CurrentContext.Response.BufferOutput = true;

                    // Alongside the plain quoted name, filename* carries the UTF-8 percent-encoded
                    // name, so "Plan ü.mmap" is sent as "Plan%20%C3%BC.mmap".
                    CurrentContext.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + mapFile.Name + "\"; filename*=UTF-8''" + Uri.EscapeDataString(mapFile.Name));
                    CurrentContext.Response.AddHeader("Content-Length", mapFile.Length.ToString());
                    CurrentContext.Response.ContentType = "application/octet-stream";
                    docStream.WriteTo(CurrentContext.Response.OutputStream);
                    CurrentContext.Response.Flush();
                    CurrentContext.Response.Close();
                }
            }
            catch (Exception ex)
            {
                // Logs the path and the full exception text under the map-open event id, then
                // swallows the failure unless THROW_ERR is set.
                EventProvider.WriteError(LogMessages.MAP_HANDLER_ERROR.Replace("{0}", mmapFilePath).Replace("{1}", ex.ToString()), LogMessages.MAP_OPEN_ERROR_EVENTID);
                if (Common.THROW_ERR)
                    throw;
            }
        }
    }
}
