/*
 * Adds a menu item for creating a mind map in the folder a list view is showing. It climbs the
 * control tree to the enclosing ListViewWebPart and reads that part's non-public root folder or
 * list fields through reflection to find the folder. It then builds a MenuItemTemplate that opens
 * CreateNewMmap.aspx, passing that folder as RootFolder and the current page URL as Source. Render
 * emits only the child controls, so the control adds no wrapping markup of its own.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Reflection;
using Microsoft.SharePoint.WebPartPages;

namespace Elnerex.SharePoint.ConnectSP
{
    public class NewMenuControl : WebControl
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            
            ListViewWebPart listview = FindListView(this.Parent);
            // The fields are looked up by their private names on ListViewWebPart, and GetField
            // returns null when no field with that name exists.
            FieldInfo rootFolderinfo = typeof(ListViewWebPart).GetField("rootFolder", BindingFlags.Instance | BindingFlags.NonPublic);
            String rootfolderpath = rootFolderinfo.GetValue(listview) as String;

            String serverrelativepath = String.Empty;
            // An empty rootFolder makes the item target the list's root folder; otherwise it
            // targets the folder path held by the web part.
            if (String.IsNullOrEmpty(rootfolderpath))
            {
                FieldInfo listinfo = typeof(ListViewWebPart).GetField("list", BindingFlags.Instance | BindingFlags.NonPublic);
                SPList list = listinfo.GetValue(listview) as SPList;
                serverrelativepath = SPContext.Current.Web.GetFolder(list.RootFolder.ServerRelativeUrl).Url;

            }
            else
            {
                serverrelativepath = SPContext.Current.Web.GetFolder(rootfolderpath).Url;
            }
            MenuItemTemplate item = new MenuItemTemplate()
            {
                Text = Localization.GetResourceString("Menu_New_Name"),
                Description = Localization.GetResourceString("Menu_New_Description"),
                ImageUrl= "/_layouts/Elnerex/images/DocMMMap_32x32.png",
                ClientOnClickNavigateUrl="~site/_layouts/Elnerex/CreateNewMmap.aspx?RootFolder=" + SPHttpUtility.UrlKeyValueEncode(serverrelativepath)+"&Source="+SPHttpUtility.UrlKeyValueEncode(this.Page.Request.Url.ToString())
            };

            this.Controls.Add(item);

        }

        protected override void Render(HtmlTextWriter writer)
        {

            
            RenderChildren(writer);

        }
        /// <summary>
        /// Checks the given control first and then climbs Parent links recursively. It returns null
        /// when it reaches a control with no parent and no ListViewWebPart was found on the way.
        /// </summary>
        protected ListViewWebPart FindListView(Control oParent)
        {
            if (oParent is ListViewWebPart)
            {
                return oParent as ListViewWebPart;
            }
            if (oParent.Parent == null)
            {
                return null;
            }
            return FindListView(oParent.Parent);
        }

    }
}
