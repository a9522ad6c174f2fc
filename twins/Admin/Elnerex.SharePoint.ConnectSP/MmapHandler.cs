/*
 * Serves .mmap and .xmmap requests. A browser GET is redirected to the ConnectSP.aspx player, with
 * the map path and a return Source in the query. Non-GET requests, non-browser clients and
 * requests carrying _no_cache_ get the raw file bytes as an attachment. ProcessRequest chooses the
 * path, getRedirectQueryString builds the player query, and RenderMapFile reads the file through
 * the current SPContext web.
 */
namespace Elnerex.SharePoint.ConnectSP {
	using System;
	using System.Collections.Generic;
	using System.Web;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;
	using System.IO;

	/// <summary>
	/// This class listens for requests for mmap files and streams the file to the browser if it is requested. 
	/// </summary>
	internal class MmapHandler : IHttpHandler
	{
		private bool _IsReusable;

		#region IHttpHandler Members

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
			if (CurrentContext !=null && !String.IsNullOrEmpty(CurrentContext.Request.FilePath))
			{
				HttpRequest Request = CurrentContext.Request;
				// A GET from a non-browser client, or any non-GET request, falls to the else
				// branch and is streamed directly.
				if(Request.HttpMethod=="GET" && supportedBrowser(Request.UserAgent)){
					string filePath = Request.FilePath;
					// A browser GET for any other extension falls through with nothing written.
					if (VirtualPathUtility.GetExtension(filePath) == ".mmap" || VirtualPathUtility.GetExtension(filePath) == ".xmmap")
					{
						// Get the Query String into a Dictionary
						Dictionary<string, string> QSDictionary = new Dictionary<string, string>();
						foreach (String key in Request.QueryString.Keys)
						{
							if (!String.IsNullOrEmpty(key))
							{
								// A key written as amp;name, left over from a double-encoded
								// ampersand, is stored as name; values are trimmed.
								QSDictionary.Add(key.Replace("amp;", string.Empty), Request.QueryString[key].Trim());
							}
						}
						// When _no_cache_ is present the redirect is skipped and the file is
						// served, so the file can be fetched without being sent back to the
						// player.
						if (!QSDictionary.ContainsKey("_no_cache_"))
						{
							Microsoft.SharePoint.Utilities.SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/Elnerex/ConnectSP.aspx",SPRedirectFlags.Default, CurrentContext, getRedirectQueryString(CurrentContext,filePath));
							return;
						}
						RenderMapFile(CurrentContext);
					}
				//webpart or data feed request
				} else {
					RenderMapFile(CurrentContext);
				}
			}
		}

		private string getRedirectQueryString(HttpContext CurrentContext, string filePath)
		{
			// Example: query ?a=1, file /Docs/P.mmap and no referrer give
			// a=1&mindMapUrl=%2FDocs%2FP.mmap&Source= followed by the web URL.
			string returnVal = CurrentContext.Request.Url.Query;
			if (returnVal.StartsWith("?"))
			{
				returnVal = returnVal.Substring(1);
			}
			if (returnVal != "")
			{
				returnVal = returnVal + "&";
			}
			returnVal = returnVal + "mindMapUrl=" + Uri.EscapeDataString(filePath) + "&Source=";
			if (CurrentContext.Request.UrlReferrer != null)
			{
				returnVal = returnVal + Uri.EscapeDataString(CurrentContext.Request.UrlReferrer.ToString());
			}
			else
			{
				// The web URL fallback is appended unescaped, unlike the referrer.
				returnVal = returnVal + SPContext.Current.Web.Url.ToString();
			}
			return returnVal;
		}

		/// <summary>
		/// Returns true for any User-Agent except null, one containing MS Search or iPad, or one
		/// starting with Microsoft-WebDAV-MiniRedir; those clients are sent the file itself.
		/// </summary>
		private bool supportedBrowser(String userAgent)
		{
			if(userAgent == null){
				return false;
			}
			//Webpart and File listing
			if (userAgent.Contains("MS Search"))
			{
				return false;
			}
			//IPad / 3G
			if (userAgent.Contains("iPad"))
			{
				return false;
			}
			//Windows XP and above
			if(userAgent.StartsWith("Microsoft-WebDAV-MiniRedir"))
			{
				return false;
			}
			return true;
		}

        
		private void RenderMapFile(HttpContext CurrentContext)
		{
			string filePath = CurrentContext.Request.FilePath;
			// FilePath is server-relative, and GetFile resolves it against the current web.
			SPFile MindManagerFile = SPContext.Current.Web.GetFile(filePath);
			// Stream the .mmap file
			using (MemoryStream st = new MemoryStream(MindManagerFile.OpenBinary()))
			{
				CurrentContext.Response.Clear();
				CurrentContext.Response.ClearContent();
				CurrentContext.Response.ClearHeaders();
				CurrentContext.Response.BufferOutput = true;
				// Content-Length comes from the SPFile; the response is buffered, then flushed and
				// closed, so nothing else follows the bytes.
				CurrentContext.Response.AddHeader("Content-Disposition", "attachment; filename=" + MindManagerFile.Name);
				CurrentContext.Response.AddHeader("Content-Length", MindManagerFile.Length.ToString());
				CurrentContext.Response.ContentType = "application/octet-stream";
				//Write the RAW Map File to the Response Stream
				st.WriteTo(CurrentContext.Response.OutputStream);
				CurrentContext.Response.Flush();
				CurrentContext.Response.Close();
			}
		}
		#endregion
	}
}
