using System;
using System.Collections.Generic;
using System.Web;
using System.Text;
using Microsoft.SharePoint;

namespace Elnerex.SharePoint.ConnectSP
{
/// <summary>
/// GetChildSiteUrls
/// This class implements the IHttpHandler interface which is the interface required when creating an ASHX file.
/// It retrieves the current site and the subsites the current user can access and returns them back to the client in JSON
/// </summary>
    public class GetChildSiteUrls : IHttpHandler
    {

        /// <summary>
        /// Writes the current web plus the subwebs the current user can access as JSON, or as JSONP
        /// when a valid callback is supplied.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            try
            {
                CSPSiteInfo csp = new CSPSiteInfo();
                csp.parent = CSPSite.GetCSPSite(SPContext.Current.Web);

                if (csp.children == null)
                {
                    csp.children = new List<CSPSite>();
                }
                foreach (SPWeb web in SPContext.Current.Web.GetSubwebsForCurrentUser())
                {
                    // Each subweb returned by GetSubwebsForCurrentUser is disposed once it has
                    // been converted. The context web belongs to SPContext and is left open.
                    using (web)
                    {
                        csp.children.Add(CSPSite.GetCSPSite(web));
                    }
                }
                // Serialize the object to JSON
                StringBuilder sbJson = Common.Serialize(csp);

                // Determine whether we're calling back with a function (for JSONP)
                string callback = Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(context.Request["callback"]);

                // The callback must look like a JavaScript identifier or dotted path, for example
                // "app.cb". Anything else gets plain JSON, so no arbitrary script is written into
                // the response.
                if (!string.IsNullOrEmpty(callback) && System.Text.RegularExpressions.Regex.IsMatch(callback, @"^[A-Za-z_$][\w$.]*$"))
                {
                    // Format as a callback method for JSONP
                    context.Response.ContentType = "text/javascript";
                    context.Response.Write(callback + "(" + sbJson.ToString() + ");");
                }
                else
                {
                    // Format as JSON
                    context.Response.ContentType = "application/json";
                    context.Response.Write(sbJson.ToString());
                }
            }
            catch (Exception exp)
            {
                // The client receives only a localized generic message. Details go to the trace,
                // and the exception is rethrown only when THROW_ERR is set.
                context.Response.ContentType = "text/plain";
                context.Response.Write(Localization.GetResourceString("Client_GeneralError"));
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, exp);
                if (Common.THROW_ERR) throw;
            }
        }

        public bool IsReusable
        {
            // False, so ASP.NET creates a new handler instance for each request.
            get { return false; }
        }
    }
}
