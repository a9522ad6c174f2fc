using System;
using System.Web;
using Microsoft.SharePoint;

namespace Elnerex.SharePoint.ConnectSP
{
/// <summary>
/// GetPermission
/// This class implements the IHttpHandler interface which is the interface required when creating an ASHX file.
/// It retrieves the current user's permissions and returns them back to the client in XML
/// </summary>
    public class GetPermission : IHttpHandler
    {
        public bool IsReusable
        {
            // ASP.NET may reuse one instance across requests, so keep no per-request state in
            // fields.
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                using (SPSite site = new SPSite(context.Request["url"]))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // The one "url" value both opens the site and locates the item, so it must
                        // be an absolute list-item URL.
                        SPListItem item = web.GetListItem(context.Request["url"]);
                        string xml = "<GetPermissionCollection>" + item.AllRolesForCurrentUser.Xml + "</GetPermissionCollection>";
                        context.Response.ContentType = "text/plain";
                        context.Response.Write(xml);
                    }
                }
            }
            catch (Exception exp)
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write(Localization.GetResourceString("Client_GeneralError"));
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, exp);
                // Otherwise the client gets only the localized error text.
                if (Common.THROW_ERR) throw;
            }
        }


    }
}
