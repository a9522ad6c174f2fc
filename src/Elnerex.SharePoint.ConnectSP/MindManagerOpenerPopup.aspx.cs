/*
 * Code-behind for a popup page. It only registers jQuery, jQuery UI and the jQuery UI i18n script
 * for the markup; its load and init handlers add nothing beyond the base behavior.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Used to display client opener application that does not have http support.
    /// Once opened, client shall report callback to the server
    /// </summary>
    public class MindManagerOpenerPopup : UnsecuredLayoutsPageBase
    {
        protected readonly string ELNEREX_LAYOUTS_PATH = Common.ELNEREX_LAYOUTS_PATH;
        protected readonly string ELNEREX_VTIBIN_PATH = Common.ELNEREX_VTIBIN_PATH;

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void CreateChildControls()
        {
            // Paths resolve relative to this page's folder. Core jQuery is registered before the
            // UI scripts that build on it.
            Page.ClientScript.RegisterClientScriptInclude("jquery.js", ResolveClientUrl("lib/jQuery/js/jquery.js"));
            Page.ClientScript.RegisterClientScriptInclude("jquery-ui.js", ResolveClientUrl("lib/jQuery/js/jquery-ui.js"));
            Page.ClientScript.RegisterClientScriptInclude("jquery-ui-i18n.js", ResolveClientUrl("lib/jQuery/js/jquery-ui-i18n.js"));
        }

        protected void Page_Load(object sender, EventArgs e)
        { }

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }
    }



}
