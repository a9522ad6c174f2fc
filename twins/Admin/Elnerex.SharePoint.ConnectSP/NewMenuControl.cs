/*
 * Adds a New-map item to the menu of the list view that contains this control. It walks up the
 * control tree to the enclosing ListViewWebPart and reads that part's non-public rootFolder or
 * list field by reflection to find the folder being shown. The item links to CreateNewMmap.aspx
 * with that folder and the current page as Source, and Render writes only the child item.
 */
namespace Elnerex.SharePoint.ConnectSP {
	using System;
	using System.Web.UI;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.SharePoint.WebPartPages;

	public class NewMenuControl : System.Web.UI.WebControls.WebControl
	{
		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			ListViewWebPart webpart = FindListView(this.Parent);
			System.Reflection.FieldInfo fieldInfo = typeof(ListViewWebPart).GetField("rootFolder", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			string rootFolder = fieldInfo.GetValue(webpart) as string;
			string folderUrl = string.Empty;
			// An empty rootFolder means the list's root is shown, so the list's root folder URL is
			// used instead.
			if (string.IsNullOrEmpty(rootFolder))
			{
				fieldInfo = typeof(ListViewWebPart).GetField("list", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				SPList list = fieldInfo.GetValue(webpart) as SPList;
				folderUrl = SPContext.Current.Web.GetFolder(list.RootFolder.ServerRelativeUrl).Url;
			}
			else
			{
				folderUrl = SPContext.Current.Web.GetFolder(rootFolder).Url;
			}
			MenuItemTemplate newMapMenuItem = new MenuItemTemplate()
			{
				Text = Localization.GetResourceString("Menu_New_Name"),
				Description = Localization.GetResourceString("Menu_New_Description"),
				Permissions = SPBasePermissions.AddListItems,
				ImageUrl = "/_layouts/Elnerex/images/DocMMMap_32x32.png",
				ClientOnClickNavigateUrl = "~site/_layouts/Elnerex/CreateNewMmap.aspx?RootFolder=" + SPHttpUtility.UrlKeyValueEncode(folderUrl) + "&Source=" + SPHttpUtility.UrlKeyValueEncode(Page.Request.Url.ToString())
			};
			this.Controls.Add(newMapMenuItem);
		}
		protected override void Render(HtmlTextWriter writer)
		{
			this.RenderChildren(writer);
		}
		/// <summary>
		/// Recurses through Parent until it finds a ListViewWebPart, and returns null at the top of
		/// the tree.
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
			else
			{
				return FindListView(oParent.Parent);
			}
		}
	}
}
