/*
 * HTTP handler for .mmap and .xmmap files on GET. Browsers that pass supportedBrowser and send no
 * _no_cache_ key are redirected to the ConnectSP.aspx layouts page, with the escaped file path and
 * a return URL. Any other client gets the file read from the current SharePoint web, with its
 * bytes written to the response. Other methods and other extensions get a response with nothing
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using System.Web;
using System.Web.Caching;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP
{
    class MmapHandler : IHttpHandler
    {
        #region IHttpHandler Members
        /// <summary>
        /// This is false by default, so ASP.NET does not reuse a handler instance unless the
        /// property is set to true.
        /// </summary>
        private bool _IsReusable = false;

        /// <summary>
        /// Clear up whatever we are keeping track of
        /// </summary>
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
        }

        /// <summary>
        /// Is the HTTP Handler reusable (singleton)
        /// </summary>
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

        /// <summary>
        /// If we have a request that we need to handle, handle it
        /// </summary>
        public void ProcessRequest(HttpContext CurrentContext)
        {
            if (CurrentContext != null)
            {
                if (!String.IsNullOrEmpty(CurrentContext.Request.FilePath))
                {
                    var currentRequest = CurrentContext.Request;
                    if (currentRequest.HttpMethod == "GET")
                    {
                        var url = currentRequest.FilePath;
                        if ((VirtualPathUtility.GetExtension(url) == ".mmap") || (VirtualPathUtility.GetExtension(url) == ".xmmap"))
                        {
                            Dictionary<string, string> querystringValues = new Dictionary<string, string>();
                            // The same "amp;" stripping as the module applies, so amp;_no_cache_
                            // also skips the redirect.
                            foreach (string key in currentRequest.QueryString.Keys)
                            {
                                if (!string.IsNullOrEmpty(key))
                                    querystringValues.Add(key.Replace("amp;", string.Empty), currentRequest.QueryString[key].Trim());
                            }

                            // The WebDAV check lives inside supportedBrowser here, so WebDAV
                            // clients and requests with no user agent fall through to the file
                            // branch.
                            if (supportedBrowser(currentRequest.UserAgent) && !querystringValues.ContainsKey("_no_cache_"))
                            {
                                SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/Elnerex/ConnectSP.aspx", SPRedirectFlags.Default, CurrentContext, getRedirectQueryString(CurrentContext, Uri.EscapeDataString(url)));
                                // Returning here keeps the file bytes from being written after the
                                // redirect.
                                return;
                            }
                            else
                            {
                                // Example: a GET for /docs/plan.mmap?_no_cache_=1 reaches this
                                // branch and receives the stored bytes. No content type is set
                                // here.
                                var file = SPContext.Current.Web.GetFile(CurrentContext.Request.FilePath);
                                Stream stream = file.OpenBinaryStream();
                                byte[] byteFile;
                                using (BinaryReader br = new BinaryReader(stream))
                                {
                                    // The whole stream is read in one call, using its length as
                                    // the byte count. Disposing the reader also closes the stream.
                                    byteFile = br.ReadBytes((int)stream.Length);
                                }
                                CurrentContext.Response.OutputStream.Write(byteFile, 0, byteFile.Length);
                            }
                        }
                    }
                }
            }
        }
        #endregion


        private string getRedirectQueryString(HttpContext CurrentContext, string filePath)
        {
            string queryString = "mindMapUrl=" + filePath + "&Source=";
            if (CurrentContext.Request.UrlReferrer != null)
            {
                queryString += CurrentContext.Server.UrlEncode(CurrentContext.Request.UrlReferrer.ToString());
            }
            else
            {
                queryString += SPContext.Current.Web.Url.ToString();
            }

            return queryString;
        }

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
            // This case returns false, so such clients receive the raw file.
            if (userAgent.StartsWith("Microsoft-WebDAV-MiniRedir"))
            {
                return false;
            }
            return true;
        }
    }
}
