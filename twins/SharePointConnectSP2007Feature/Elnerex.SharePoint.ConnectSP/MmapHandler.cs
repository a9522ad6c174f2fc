/*
 * Serves mind-map requests from the current SharePoint web. A GET for a .mmap or .xmmap path from
 * a supported browser is redirected to ConnectSP.aspx under _layouts. The redirect carries the
 * original query, the escaped file path and a return Source. A GET that has a "_no_cache_" query
 * key, or that comes from the search crawler or an iPad, gets the stored file bytes written to the
 * response. Non-GET requests, requests without a user agent and WebDAV mini-redirector requests
 * also get the raw bytes.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP
{
    class MmapHandler : IHttpHandler
    {
        #region IHttpHandler Members

        /// <summary>
        /// With IsReusable false, ASP.NET creates a new handler instance for each request.
        /// </summary>
        private bool _IsReusable=false;
        public void Dispose()
        {
            
        }

        public void Init(HttpApplication context)
        {
            
        }

        public bool IsReusable
        {
            get
            {
                return _IsReusable;
            }
            set
            {
                _IsReusable = value;
            }
        }

        public void ProcessRequest(HttpContext CurrentContext)
        {
            if (CurrentContext != null && !(string.IsNullOrEmpty(CurrentContext.Request.FilePath)))
            {
                HttpRequest Request = CurrentContext.Request;
                // A null user agent or a WebDAV mini-redirector client falls to the else branch
                // below, so that client receives the file instead of a redirect.
                if (Request.HttpMethod == "GET" && Request.UserAgent!=null && !Request.UserAgent.StartsWith("Microsoft-WebDAV-MiniRedir"))
                {
                    string vpath = Request.FilePath;

                    if (VirtualPathUtility.GetExtension(vpath) == ".mmap" || VirtualPathUtility.GetExtension(vpath) == ".xmmap")
                    {
                        Dictionary<string, string> QueryStringItems = new Dictionary<string, string>();

                        // Removing "amp;" lets a query written as "a=1&amp;_no_cache_=1" still
                        // produce the key "_no_cache_". A null key, which comes from a value with
                        // no "=", is skipped. Two keys that become equal after stripping, such as
                        // "x" and "amp;x", make Add throw.
                        foreach (string key in Request.QueryString.Keys)
                        {
                            if (!string.IsNullOrEmpty(key))
                                QueryStringItems.Add(key.Replace("amp;", string.Empty), Request.QueryString[key].Trim());
                        }

                        if (supportedBrowser(Request.UserAgent))
                        {
                            if (!QueryStringItems.ContainsKey("_no_cache_"))
                            {
                                SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/Elnerex/ConnectSP.aspx", SPRedirectFlags.Default, CurrentContext, getRedirectQueryString(CurrentContext, Uri.EscapeDataString(vpath)));
                            }
                            else
                            {
                                RenderMapFile(CurrentContext);
                            }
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

        /// <summary>
        /// Builds the new query from the current one. The leading "?" is dropped and "&amp;" is
        /// appended, then mindMapUrl and Source follow. For example, "?id=3" with the path
        /// "/docs/a.mmap" gives "id=3&amp;mindMapUrl=%2Fdocs%2Fa.mmap&amp;Source=", followed by the
        /// URL-encoded referrer, or the unencoded web URL when there is no referrer.
        /// </summary>
        private string getRedirectQueryString(HttpContext CurrentContext, string filePath)
        {
            String currentQS = CurrentContext.Request.Url.Query;
            if (currentQS.StartsWith("?"))
                currentQS = currentQS.Substring(1);
            if (currentQS != "")
                currentQS += "&";
            currentQS += "mindMapUrl=" + filePath + "&Source=";
            if (CurrentContext.Request.UrlReferrer!=null)
                currentQS += CurrentContext.Server.UrlEncode(CurrentContext.Request.UrlReferrer.ToString());
            else
                currentQS += SPContext.Current.Web.Url.ToString(); 
            return currentQS;

        }

        /// <summary>
        /// The "MS Search" crawler and iPad user agents are sent the file directly instead of a
        /// redirect.
        /// </summary>
        private bool supportedBrowser(string userAgent)
        {
            if (userAgent == null)
                return false;

            if (userAgent.Contains("MS Search"))
                return false;
            if (userAgent.Contains("iPad"))
                return false;

            return true;

        }

        /// <summary>
        /// The file is resolved from the request path against the current web, and its entire
        /// content is read into memory. The length is cast to int for ReadBytes, so the file size
        /// must fit in an int.
        /// </summary>
        private void RenderMapFile(HttpContext CurrentContext)
        {
            SPFile mindMapFile = SPContext.Current.Web.GetFile(CurrentContext.Request.FilePath);
            Stream mapStream = mindMapFile.OpenBinaryStream();
            byte[] mapContents;
            using (BinaryReader rd = new BinaryReader(mapStream))
            {
                mapContents = rd.ReadBytes((int)mapStream.Length);
            }
            CurrentContext.Response.OutputStream.Write(mapContents, 0, mapContents.Length);
        }
        #endregion
    }
}
