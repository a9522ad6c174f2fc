// Stand-in for SharePoint 2010's object model (not the real product): the Central Administration page base (GlobalAdminPageBase).
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.ApplicationPages
{
    /// <summary>Base of Central Administration pages: only a farm administrator may open them; anyone else gets 403.</summary>
    public partial class GlobalAdminPageBase : UnsecuredLayoutsPageBase
    {
        protected override void OnPreInit(EventArgs e)
        {
            if (!CurrentUserIsFarmAdministrator())
            {
                // Answer 403 and stop the request here (an HttpException would reach the client as 500).
                Response.Clear();
                Response.StatusCode = 403;
                Response.StatusDescription = "Forbidden";
                Response.ContentType = "text/html";
                Response.Write("<html><head><title>Access denied</title></head><body><h1>Access denied</h1>" +
                    "<p>Only farm administrators may open this page.</p></body></html>");
                Response.End();
                return;
            }
            base.OnPreInit(e);
        }

        /// <summary>True when the request's user is a farm administrator (SPFarm.Local.CurrentUserIsAdministrator()).</summary>
        protected virtual bool CurrentUserIsFarmAdministrator()
        {
            SPFarm farm = SPFarm.Local;
            return farm != null && farm.CurrentUserIsAdministrator();
        }
    }
}
