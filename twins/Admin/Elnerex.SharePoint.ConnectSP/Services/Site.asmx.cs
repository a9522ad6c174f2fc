/*
 * Serves two SharePoint lookups over WCF, reading from the current request's context. GetSubWebs
 * describes the current web and the subwebs the current user may see. GetSiteData takes a
 * siteexplorer request naming a URL and category names, and opens that web. For each category it
 * fills one listcategory by passing the web, then each of its direct child webs, to
 * LoadCategoryItemsFromWeb, which picks lists by template or base type and hands each one to
 * LoadListItemDataFromList. Errors are recorded in message fields and rethrown only when
 * Common.THROW_ERR is set.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Collections.Generic;
using MSAdmin = Microsoft.SharePoint.Administration;
using SP = Microsoft.SharePoint;
using System.Linq;
using System.Web;
using System.Data;
using System.Collections.ObjectModel;

namespace Elnerex.SharePoint.ConnectSP.Services
{
	[System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	[System.ServiceModel.ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	public partial class Site : ISite
	{
		#region Public interface
		public CSPSiteInfo GetSubWebs()
		{
			CSPSiteInfo siteInfo;
			try
			{
				siteInfo = new CSPSiteInfo();
				siteInfo.parent = CSPSite.GetCSPSite(SP.SPContext.Current.Web);

				// The new info object's children may be null, so a list is created before any
				// subwebs are added.
				if (siteInfo.children == null)
				{
					siteInfo.children = new List<CSPSite>();
				}

				foreach (SP.SPWeb web in SP.SPContext.Current.Web.GetSubwebsForCurrentUser())
				{
					// Each subweb from GetSubwebsForCurrentUser is disposed right after it is
					// converted, because this loop owns it.
					using (web)
					{
						siteInfo.children.Add(CSPSite.GetCSPSite(web));
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
			return siteInfo;
		}

		public siteexplorer GetSiteData(siteexplorer siteexplorer)
		{
			if (siteexplorer == null) { return null; }

			var url = siteexplorer.url;
			if (!url.ToLower().StartsWith("http"))
			{
				url = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + url;
			}

			siteexplorer.listcategories = new Collection<listcategory>();
			Collection<string> categories = siteexplorer.categories;

			// Switched off so that access-denied errors surface as exceptions the catches below
			// can record, rather than being handled by SharePoint itself.
			SP.SPSecurity.CatchAccessDeniedException = false;

			using (SP.SPSite site = new SP.SPSite(url))
			{
				site.CatchAccessDeniedException = false;
				using (SP.SPWeb web = site.OpenWeb())
				{
					try
					{
						listcategory csListCategory;
						foreach (string category in categories)
						{
							csListCategory = new listcategory();
							csListCategory.type = category;
							csListCategory.lists = new Dictionary<string, list>();
							try
							{
								try
								{
									LoadCategoryItemsFromWeb(web, category, csListCategory);
									// Only the web and its direct children are searched; webs
									// below that level are not visited, and each child is disposed
									// after loading.
									foreach (SP.SPWeb spweb in web.Webs)
									{
										using (spweb)
										{
											LoadCategoryItemsFromWeb(spweb, category, csListCategory);
										}
									}
								}
								catch (Exception exc)
								{
									csListCategory.message = exc.Message;
									if (Common.THROW_ERR) { throw; }
								}
							}
							catch (Exception exc)
							{
								csListCategory.message = exc.Message;
								if (Common.THROW_ERR) { throw; }
							}

							// The category is added even when loading failed, so the caller sees
							// its message along with any lists gathered before the error.
							siteexplorer.listcategories.Add(csListCategory);

						}
					}
					catch (Exception exc)
					{
						// With THROW_ERR off, an error here ends the category loop and is reported
						// on the explorer object instead.
						siteexplorer.message = exc.Message;
						if (Common.THROW_ERR) { throw; }
					}
				}
			}
			return siteexplorer;
		}
		#endregion
		#region Private methods
		/// <summary>
		/// Merges one site-data query result into an accumulating table. Columns missing from
		/// ExistingListData are first added with the same type, so a table with Title and a result
		/// with Title and Created has both columns before Merge copies the rows. AcceptChanges then
		/// marks all merged rows unchanged.
		/// </summary>
		private DataTable GetListData(SP.SPWeb Web, SP.SPSiteDataQuery Query, DataTable ExistingListData)
		{
			DataTable lstNewListData = Web.GetSiteData(Query);

			DataColumnCollection lstColumns = lstNewListData.Columns;
			DataColumnCollection lstExistingColumns = ExistingListData.Columns;

			foreach (DataColumn col in lstColumns)
			{
				if (!lstExistingColumns.Contains(col.ColumnName))
				{
					ExistingListData.Columns.Add(col.ColumnName, col.DataType);
				}
			}

			ExistingListData.Merge(lstNewListData);
			ExistingListData.AcceptChanges();

			return ExistingListData;
		}

		/// <summary>
		/// Builds one list record per list with up to 500 items each; every item's property bag
		/// gains an mj_suffix entry made of the web title and list title, such as "Team\Tasks".
		/// </summary>
		private System.Collections.Generic.List<list> GetListInfo(SP.SPListCollection Lists)
		{
			var lists = new List<list>();
			item itemInfo;
			foreach (SP.SPList spList in Lists)
			{
				list listInfo = new list();
				listInfo.id = spList.ID.ToString();
				listInfo.name = spList.Title;

				SP.SPQuery query = new SP.SPQuery();
				query.RowLimit = 500;

				SP.SPListItemCollection lstItems = spList.GetItems(query);

				foreach (SP.SPListItem item in lstItems)
				{
					itemInfo = new item();
					itemInfo.id = item.ID;
					itemInfo.title = item.Title;
					itemInfo.itemUrl = item.Url;

					itemInfo.contents = item.Properties;
					itemInfo.contents.Add("mj_suffix", Lists.Web.Title + "\\" + spList.Title);

					listInfo.items.Add(itemInfo);
				}
				lists.Add(listInfo);
			}

			return lists;
		}

		private void LoadCategoryItemsFromWeb(SP.SPWeb _Web, string _Category, listcategory _listcategory)
		{
			// _Web is the caller's: the caller disposes it
			{
				try
				{
					// Makes the enumeration of _Web.Lists below return only lists the current user
					// has rights to.
					_Web.Lists.ListsForCurrentUser = true;
					switch (_Category) // SharePoint "Core Slot" Content Web Parts
					{
						case "Documents":
							// The title comes from resources only while it is still empty, so when
							// the same listcategory is filled from several webs, the first web's
							// pass names it.
							if (string.IsNullOrEmpty(_listcategory.title)) { _listcategory.title = Localization.GetResourceString("SPListCategory_Documents"); }
							foreach (SP.SPList lstDocuments in _Web.Lists)
							{
								// MOSS 2007 / WSS 3.0 version Issue: Hidden lists (e.g., Site Collection Images, Style Library)
								// returning error while trying to query content.
								// Workaround: skipping list in the query if list is hidden
								if (!lstDocuments.Hidden)
								{
									// Document Library
									if (lstDocuments.BaseTemplate == SP.SPListTemplateType.DocumentLibrary ||
										lstDocuments.BaseTemplate == SP.SPListTemplateType.WebPageLibrary)
									{
										LoadListItemDataFromList(lstDocuments, _listcategory, _Category);
									}
								}
							}
							break;
						case "Tasks":
							if (string.IsNullOrEmpty(_listcategory.title)) { _listcategory.title = Localization.GetResourceString("SPListCategory_Tasks"); }
							foreach (SP.SPList lstTasks in _Web.Lists)
							{
								if (lstTasks.BaseTemplate == SP.SPListTemplateType.Tasks ||
									lstTasks.BaseTemplate == SP.SPListTemplateType.GanttTasks ||
									lstTasks.BaseTemplate == SP.SPListTemplateType.AdminTasks)
								{
									LoadListItemDataFromList(lstTasks, _listcategory, _Category);
								}
							}
							break;
						case "Calendar":
							if (string.IsNullOrEmpty(_listcategory.title)) { _listcategory.title = Localization.GetResourceString("SPListCategory_Calendar"); }
							foreach (SP.SPList lstCalendar in _Web.Lists)
							{
								// Calendar (including calendar events)
								if (lstCalendar.BaseTemplate == SP.SPListTemplateType.Events)
								{
									LoadListItemDataFromList(lstCalendar, _listcategory, _Category);
								}
							}
							break;
						case "Issues":
							if (string.IsNullOrEmpty(_listcategory.title)) { _listcategory.title = Localization.GetResourceString("SPListCategory_Issues"); }
							// Issue lists are chosen by base type rather than by template, so any
							// list built on the issue base type is included.
							foreach (SP.SPList lstIssues in _Web.GetListsOfType(SP.SPBaseType.Issue))
							{
								// Issue Tracking lists
								LoadListItemDataFromList(lstIssues, _listcategory, _Category);
							}
							break;
						case "Announcements":
							if (string.IsNullOrEmpty(_listcategory.title)) { _listcategory.title = Localization.GetResourceString("SPListCategory_Announcements"); }
							foreach (SP.SPList lstAnnouncements in _Web.Lists)
							{
								// Announcements
								if (lstAnnouncements.BaseTemplate == SP.SPListTemplateType.Announcements)
								{
									LoadListItemDataFromList(lstAnnouncements, _listcategory, _Category);
								}
							}
							break;
						case "Hyperlinks":
							if (string.IsNullOrEmpty(_listcategory.title)) { _listcategory.title = Localization.GetResourceString("SPListCategory_Hyperlinks"); }
							foreach (SP.SPList lstLinks in _Web.Lists)
							{
								if (lstLinks.BaseTemplate == SP.SPListTemplateType.Links)
								{
									LoadListItemDataFromList(lstLinks, _listcategory, _Category);
								}
							}
							break;
						case "Images":
							if (string.IsNullOrEmpty(_listcategory.title)) { _listcategory.title = Localization.GetResourceString("SPListCategory_Images"); }
							foreach (SP.SPList lstImages in _Web.Lists)
							{
								if (lstImages.BaseTemplate == SP.SPListTemplateType.PictureLibrary)
								{
									LoadListItemDataFromList(lstImages, _listcategory, _Category);
								}
							}
							break;
						// An unknown category name matches nothing and leaves the listcategory
						// without a title or lists.
						default:
							break;
					}
				}
				catch (Exception)
				{
					// With THROW_ERR off, a failure in one web stops only that web's lists, and
					// GetSiteData goes on with the next child web.
					if (Common.THROW_ERR) { throw; }
				}
			}
		}
		#endregion
	}

}
