/*
 * Renders a single menu entry that navigates to the CreateNewMmap.aspx layouts page, passing the
 * current list's root folder and the current page URL as encoded query values. FindListView walks
 * up the control tree to the nearest ListViewWebPart.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP
{
    public class NewMenuControl : WebControl
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            

            // Requires a list in the current SharePoint context. On a page without one,
            // SPContext.Current.List is null and this throws.
            string rootFolder = SPContext.Current.List.RootFolder.Url;

            MenuItemTemplate menuItem = new MenuItemTemplate
            {
                Text = Localization.GetResourceString("Menu_New_Name"),
                Description = Localization.GetResourceString("Menu_New_Description"),
                ImageUrl = "/_layouts/15/Elnerex/images/DocMMMap_32x32.png",
				ClientOnClickNavigateUrl = "~site/_layouts/15/Elnerex/CreateNewMmap.aspx?RootFolder=" + SPHttpUtility.UrlKeyValueEncode(rootFolder) + "&Source=" + SPHttpUtility.UrlKeyValueEncode(this.Page.Request.Url.ToString())
            };
        
            Controls.Add( menuItem);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Only the children are written, so the control emits no wrapping tag of its own.
            this.RenderChildren(writer);
        }
        
        /// <summary>
        /// The starting control itself is tested first, and null is returned once a control with no
        /// parent is reached.
        /// </summary>
        protected ListViewWebPart FindListView(Control oParent)
        {
            ListViewWebPart oListView = oParent as ListViewWebPart;
            if (oListView != null)
                return oListView;

            if (oParent.Parent == null)
                return null;

            return FindListView(oParent.Parent);
        }
    }
}
