/*
 * Intercepts each request just before its handler runs. For GET requests to .mmap or .xmmap paths
 * from clients whose user agent does not start with the Windows WebDAV mini-redirector name, it
 * redirects the browser to the ConnectSP.aspx layouts page instead of serving the file. The
 * handler collects the query-string keys, asks supportedBrowser whether to redirect, and builds
 * the redirect query with getRedirectQueryString. A request that fails any of these tests passes
 * on unchanged.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP
{
    public class MmapModule : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            // Subscribing here runs the check for every request the application handles, not only
            // for mind map files.
            context.PreRequestHandlerExecute += new EventHandler(context_PreRequestHandlerExecute);
        }

        private void context_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            var httpApp = sender as HttpApplication;
            if (httpApp != null)
            {
                if (!String.IsNullOrEmpty(httpApp.Context.Request.FilePath))
                {
                    var currentRequest = httpApp.Context.Request;
                    // A null user agent stops processing here, so such requests are served
                    // normally, as are all non-GET methods.
                    if (currentRequest.HttpMethod == "GET" && currentRequest.UserAgent != null && !currentRequest.UserAgent.StartsWith("Microsoft-WebDAV-MiniRedir"))
                    {
                        var url = currentRequest.FilePath;
                        // The comparison is case-sensitive, so a path ending in .MMAP is not
                        // redirected.
                        if ((VirtualPathUtility.GetExtension(url) == ".mmap") || (VirtualPathUtility.GetExtension(url) == ".xmmap"))
                        {
                            Dictionary<string, string> querystringValues = new Dictionary<string, string>();
                            foreach (string key in currentRequest.QueryString.Keys)
                            {
                                // Keys are stored with any "amp;" removed, so a key arriving as
                                // amp;_no_cache_ still matches the _no_cache_ test below.
                                if (!string.IsNullOrEmpty(key))
                                    querystringValues.Add(key.Replace("amp;", string.Empty), currentRequest.QueryString[key].Trim());
                            }
                            // Adding _no_cache_ to the query string skips the redirect and lets
                            // the file itself be fetched.
                            if (supportedBrowser(currentRequest.UserAgent) && !querystringValues.ContainsKey("_no_cache_"))
                            {
                                SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/Elnerex/ConnectSP.aspx", SPRedirectFlags.Default, httpApp.Context, getRedirectQueryString(sender, Uri.EscapeDataString(url)));
                            }
                        }
                    }
                }
            }
        }

        private string getRedirectQueryString(object sender, string filePath)
        {
            var httpApp = sender as HttpApplication;
            // Example: for /docs/plan.mmap the caller has already escaped the path, so the result
            // starts mindMapUrl=%2Fdocs%2Fplan.mmap&Source=.
            string queryString = "mindMapUrl=" + filePath + "&Source=";
            if (httpApp.Context.Request.UrlReferrer != null)
            {
                // The referrer is URL-encoded before it is appended. When there is no referrer,
                // the current site URL is appended as it is.
                queryString += httpApp.Context.Server.UrlEncode(httpApp.Context.Request.UrlReferrer.ToString());
            }
            else
            {
                queryString += SPContext.Current.Web.Url.ToString();
            }

            return queryString;
        }

        /// <summary>
        /// Returns false for a missing user agent, for agents containing MS Search, and for agents
        /// containing iPad, so these clients get no redirect.
        /// </summary>
        private bool supportedBrowser(string userAgent)
        {
            if (userAgent == null)
            {
                return false;
            }
            if (userAgent.Contains("MS Search"))
            {
                return false;
            }
            if (userAgent.Contains("iPad"))
            {
                return false;
            }
            return true;
        }
    }
}
