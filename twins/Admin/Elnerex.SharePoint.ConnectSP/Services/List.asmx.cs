/*
 * Returns the items directly inside one SharePoint list or folder as flat records with id, link,
 * title and folder flag. GetItems only wraps GetListItems. GetListItems builds an absolute URL
 * from the host part of the site URL plus the server-relative list URL, opens that web, queries
 * the folder and maps each row. Failures are logged and, unless Common.THROW_ERR is set,
 * swallowed, so callers may get an empty or partial collection.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Collections.ObjectModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using Elnerex.SharePoint.ConnectSP;

namespace Elnerex.SharePoint.ConnectSP.Services
{
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	[ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
	public class List : IList
	{
		#region Public API
		#region IList Members

		public ReadOnlyCollection<item> GetItems(string SiteUrl, string ListUrl)
		{
			return GetListItems(SiteUrl, ListUrl).AsReadOnly();
		}
		#endregion
		#endregion
		#region Private methods

		private List<item> GetListItems(string SiteUrl, string ListUrl)
		{
			List<item> items = new List<item>();
			item csItem = null;

			if (string.IsNullOrEmpty(SiteUrl))
			{
				SiteUrl = SPContext.Current.Site.Url.ToString();
			}
			SiteUrl = SiteUrl.EndsWith("/") ? SiteUrl.Substring(0, SiteUrl.Length - 1) : SiteUrl;
			ListUrl = ListUrl.StartsWith("/") ? ListUrl : "/" + ListUrl;

			var uri = new Uri(SiteUrl);
			SiteUrl = uri.GetLeftPart(UriPartial.Authority);
			uri = null;

			string fullUrl = SiteUrl + ListUrl;
			// The process-wide flag is saved here and restored in the outer finally, so switching
			// it off below lasts only for this call.
			var catchAccessDenied = SPSecurity.CatchAccessDeniedException;
			try
			{
				SPSecurity.CatchAccessDeniedException = false;
				using (SPSite site = new SPSite(fullUrl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						// Unique ids of the folder's direct subfolders, used at the end of the
						// loop to tell which returned items are folders.
						var subFoldersIds = new System.Collections.ArrayList();
						try
						{
							SPFolder parentFolder = web.GetFolder(ListUrl);
							// Add subfolders Ids into list
							foreach (SPFolder subfolder in parentFolder.SubFolders)
							{
								subFoldersIds.Add(subfolder.UniqueId);
							}
							SPList list = web.GetList(ListUrl);
							SPQuery query = new SPQuery();
							// Setting Query.Folder limits results to the folder's direct contents,
							// and at most 2000 rows come back.
							query.RowLimit = 2000;
							query.Folder = parentFolder;

							bool isDocLib = false;
							if (list.BaseType == SPBaseType.DocumentLibrary) { isDocLib = true; }
							SPListItemCollection listItems = list.GetItems(query);

							foreach (SPListItem item in listItems)
							{
								csItem = new item();

								csItem.id = item.ID;

								if (isDocLib && item.File != null)
								{
									csItem.url = web.Url + "/" + item.File.Url;
								}
								else
								{
									csItem.url = web.Url + "/" + list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + item.ID;
								}

								csItem.itemUrl = item.Url;
								csItem.isFolder = subFoldersIds.Contains(item.UniqueId);

								if (csItem.isFolder)
								{
									// Folder URLs are made server-relative by prefixing the web's
									// path; a root web's "/" is trimmed, so "Shared Documents/Sub"
									// becomes "/Shared Documents/Sub".
									csItem.itemUrl = list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + item.Url;
								}
								csItem.title = string.IsNullOrEmpty(item.Title) ? item.Name : item.Title;

								items.Add(csItem);
							}
						}
						catch (Exception exc)
						{
							EventProvider.WriteWarning("Get items from the list '{0}' failed. Details below.\r\n{1}".Replace("{0}", SiteUrl + ListUrl).Replace("{1}", exc.ToString()), LogMessages.SVC_ERROR_EVENTID);
							if (Common.THROW_ERR) { throw; }
						}
						finally
						{
							subFoldersIds.Clear();
							subFoldersIds = null;
						}
					}
				}
			}
			catch (Exception)
			{
				if (Common.THROW_ERR) { throw; }
			}
			finally
			{
				SPSecurity.CatchAccessDeniedException = catchAccessDenied;
			}

			return items;
		}
		#endregion
	}
}
