/*
 * Renders a single menu item that opens the CreateNewMmap.aspx layouts page. The item passes the
 * current list's root folder and the current page URL as RootFolder and Source.
 * CreateChildControls builds the item, and Render writes only the children, so no outer WebControl
 * tag is emitted.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP
{
    using System.Web.UI;
    public class NewMenuControl : System.Web.UI.WebControls.WebControl
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // This needs a list in the current SharePoint context. The folder URL is key-value
            // encoded before it goes into the link.
            string path = SPContext.Current.List.RootFolder.Url;

            Microsoft.SharePoint.WebControls.MenuItemTemplate miTemplate = new Microsoft.SharePoint.WebControls.MenuItemTemplate
            {
                Text = Localization.GetResourceString("Menu_New_Name"),
                Description = Localization.GetResourceString("Menu_New_Description"),
                ImageUrl = "/TEMPLATE/images/Elnerex/images/icon_application_mm.png",
                ClientOnClickNavigateUrl = "~site/_layouts/Elnerex/CreateNewMmap.aspx?RootFolder=" + SPHttpUtility.UrlKeyValueEncode(path) + "&Source=" + SPHttpUtility.UrlKeyValueEncode(Page.Request.Url.ToString())
            }; 
            this.Controls.Add(miTemplate);  
        }
        
        protected override void Render(HtmlTextWriter writer)
        {
            RenderChildren(writer);       
        }

        /// <summary>
        /// Walks up the Parent chain and returns oParent itself or the nearest enclosing
        /// ListViewWebPart, or null once the top of the control tree is reached.
        /// </summary>
        protected ListViewWebPart FindListView(Control oParent)
        {
            ListViewWebPart wPart = oParent as ListViewWebPart;

            if (wPart != null)
            {
                return wPart;
            }
            else if (oParent.Parent == null)
            {
                return null;
            }
            else
            {
                return FindListView(oParent.Parent);
            }
        }

    }
}
