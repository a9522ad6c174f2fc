/*
 * Answers an HTTP request with the current web and the subwebs the current user can see, as JSON.
 * Each web is copied into a CSPSite and the copies are gathered in a CSPSiteInfo. That object is
 * serialized through Common.Serialize, and the result is wrapped in a JSONP call when a usable
 * callback name is supplied. A failure anywhere writes a localized plain-text error instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP {
    public class GetChildSiteUrls : IHttpHandler {

        public void ProcessRequest(HttpContext context) {
            try {
                //  retrieve parent information
                CSPSiteInfo info = new CSPSiteInfo();
                info.parent = CSPSite.GetCSPSite(SPContext.Current.Web);
                
                //  retrieve children information
                if (info.children == null) {
                    // A freshly created CSPSiteInfo has no list yet, so one is made before
                    // children are added.
                    info.children = new List<CSPSite>();
                }

                SPWebCollection webs = SPContext.Current.Web.GetSubwebsForCurrentUser();
                foreach (SPWeb web in webs) {
                    // Each enumerated SPWeb is disposed right after its title and URL are copied.
                    using (web) {
                        info.children.Add(CSPSite.GetCSPSite(web));
                    }
                }

                //  serialize info for response
                StringBuilder json = Common.Serialize(info);

                //  encode callback in response to protect from script injection danger
                string funcName = SPEncode.HtmlEncode(context.Request["callback"]);
                // After HTML encoding, the name must still look like a JavaScript identifier or a
                // dotted path. For example, "cb.done" passes and yields "cb.done({...});", while
                // "alert(1)" fails and falls back to plain JSON.
                if (!String.IsNullOrEmpty(funcName) && !System.Text.RegularExpressions.Regex.IsMatch(funcName, @"^[A-Za-z_$][\w$.]*$")) {
                    funcName = "";
                }

                //  for cross domain access, let the response be wrapped in a custom function, e.g. cspReceiveSubwebUrls.
                if (!String.IsNullOrEmpty(funcName)) {
                    context.Response.ContentType = "text/javascript";
                    context.Response.Write(funcName + "(" + json.ToString() + ");");
                }
                else {
                    context.Response.ContentType = "application/json";
                    context.Response.Write(json.ToString());
                }

            } catch (Exception ex) {
                context.Response.ContentType = "text/plain";
                context.Response.Write(Localization.GetResourceString("Client_GeneralError"));
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                // With THROW_ERR set, the exception propagates after the error text has already
                // been written to the response.
                if (Common.THROW_ERR) {
                    throw;
                }
            }
        }

        public bool IsReusable {
            get {
                // Each request gets its own handler instance.
                return false;
            }
        }
    }
}
