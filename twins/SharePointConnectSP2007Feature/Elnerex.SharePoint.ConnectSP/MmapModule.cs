/*
 * HTTP module form of the mind-map redirect. It hooks PreRequestHandlerExecute and handles GET
 * requests for .mmap or .xmmap paths whose user agent is present and is not the search crawler.
 * Those requests are redirected to ConnectSP.aspx under _layouts unless the query carries a
 * "_no_cache_" key. The module never writes the file itself, so any request it does not redirect
 * continues to whatever handler is mapped. Its redirect drops the original query and passes only
 * mindMapUrl and Source.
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
        #region IHttpModule Members

        public void Dispose()
        {
            
        }

        public void Init(HttpApplication context)
        {
            // This event fires once per request, just before the mapped handler executes, so the
            // redirect decision is made ahead of the handler.
            context.PreRequestHandlerExecute += new EventHandler(context_PreRequestHandlerExecute);
        }

        private void context_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            
            if (!(string.IsNullOrEmpty(((HttpApplication)sender).Context.Request.FilePath)))
            {

                HttpRequest Request = ((HttpApplication)sender).Context.Request;
                if (Request.HttpMethod == "GET")
                {
                    string vpath = Request.FilePath;

                    if (VirtualPathUtility.GetExtension(vpath) == ".mmap" || VirtualPathUtility.GetExtension(vpath) == ".xmmap")
                    {
                        Dictionary<string, string> QueryStringItems = new Dictionary<string, string>();

                        // Keys lose any "amp;" text, so "&amp;_no_cache_" still counts as the
                        // marker. Null keys are skipped.
                        foreach (string key in Request.QueryString.Keys)
                        {
                            if (!string.IsNullOrEmpty(key))
                                QueryStringItems.Add(key.Replace("amp;", string.Empty), Request.QueryString[key].Trim());
                        }

                        if (supportedBrowser(Request.UserAgent))
                        {
                            if (!QueryStringItems.ContainsKey("_no_cache_"))
                            {
                                SPUtility.Redirect(SPContext.Current.Web.Url+"/_layouts/Elnerex/ConnectSP.aspx", SPRedirectFlags.Default, ((HttpApplication)sender).Context, getRedirectQueryString(sender, Uri.EscapeDataString(vpath)));
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Only two parameters are sent. For example, "/docs/a.mmap" gives
        /// "mindMapUrl=%2Fdocs%2Fa.mmap&amp;Source=" plus the encoded referrer, or the raw web URL
        /// when there is no referrer.
        /// </summary>
        private string getRedirectQueryString(object sender, string filePath)
        {
            String currentQS = "mindMapUrl=" + filePath + "&Source=";
            if (((HttpApplication)sender).Context.Request.UrlReferrer != null)
                currentQS += ((HttpApplication)sender).Context.Server.UrlEncode(((HttpApplication)sender).Context.Request.UrlReferrer.ToString());
            else
                currentQS += SPContext.Current.Web.Url.ToString(); 
            return currentQS;

        }

        /// <summary>
        /// Here only the "MS Search" crawler and a missing user agent are excluded; iPad agents are
        /// redirected.
        /// </summary>
        private bool supportedBrowser(string userAgent)
        {
            if (userAgent == null)
                return false;

            if (userAgent.Contains("MS Search"))
                return false;

            return true;

        }
        #endregion

    }
}
