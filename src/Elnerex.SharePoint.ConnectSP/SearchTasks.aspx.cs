/*
 * Code-behind for the task search page. On every load it sets one localized validation message for
 * the markup. When the request carries a debug parameter, it also registers the separate client
 * script files from the layouts folder.
 */
using System;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using System.Security.Permissions;
using Microsoft.SharePoint.WebControls;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// SearchTasks
    /// This class implements the code-behind for the SearchTasks.aspx
    /// </summary>
    public class SearchTasks : UnsecuredLayoutsPageBase
    {

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void CreateChildControls()
        {
            // Any debug value turns this on, even an empty one; without it this method registers
            // no scripts.
            if (Request["debug"] != null)
            {
                // An absolute base built from the current web URL and the layouts path, so the
                // scripts load from that web's layouts folder wherever this page is served from.
                string layoutsUrl = SPContext.Current.Web.Url + "/" + Common.ELNEREX_LAYOUTS_PATH;
                Page.ClientScript.RegisterClientScriptInclude("jquery.js", ResolveClientUrl(layoutsUrl + "lib/jQuery/js/jquery.js"));
                Page.ClientScript.RegisterClientScriptInclude("jquery-ui.js", ResolveClientUrl(layoutsUrl + "lib/jQuery/js/jquery-ui.js"));
                Page.ClientScript.RegisterClientScriptInclude("jquery-ui-i18n.js", ResolveClientUrl(layoutsUrl + "lib/jQuery/js/jquery-ui-i18n.js"));
                // jsTree is registered after jQuery because it is a jQuery plugin.
                Page.ClientScript.RegisterClientScriptInclude("jquery.jstree.js", ResolveClientUrl(layoutsUrl + "lib/jsTree/jquery.jstree.js"));
                Page.ClientScript.RegisterClientScriptInclude("json2.js", ResolveClientUrl(layoutsUrl + "lib/json2.js"));
                Page.ClientScript.RegisterClientScriptInclude("splCommon.js", ResolveClientUrl(layoutsUrl + "scripts/splCommon.js"));
                Page.ClientScript.RegisterClientScriptInclude("spLinker.js", ResolveClientUrl(layoutsUrl + "scripts/spLinker.js"));
            }
        }

        protected readonly string ELNEREX_LAYOUTS_PATH = Common.ELNEREX_LAYOUTS_PATH;
        protected readonly string ELNEREX_VTIBIN_PATH = Common.ELNEREX_VTIBIN_PATH;

        protected HtmlContainerControl select;
        protected HtmlContainerControl filter;
        /// <summary>
        /// Set in Page_Load on every request, postbacks included, so the markup always has the
        /// invalid-percentage message.
        /// </summary>
        protected string InvalidPercentMsg;
        protected global::Microsoft.SharePoint.WebControls.DelegateControl ClientScripts;

        /// <summary>
        /// OnInit
        /// </summary>
        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        /// <summary>
        /// Load
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Unlike SendTasks, this is not limited to the first request, so the field is never
            // null when the markup renders.
            InvalidPercentMsg = Localization.GetResourceString("SearchTask_InvalidPercent");
        }

    }
}
