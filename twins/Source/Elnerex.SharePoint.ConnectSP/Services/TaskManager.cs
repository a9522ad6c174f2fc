/*
 * Reads, creates, updates and searches items in SharePoint task lists for the signed-in user.
 * Results are reported by setting success flags, messages and error codes on the passed TaskItem,
 * TaskItems, site and list objects; errors are rethrown only when Common.THROW_ERR is set. The add
 * and update paths open the target site with the current user's token, check list permissions and
 * resolve each field's ID through GetFieldID. They then write the values and copy the stored item
 * back through AssignItemInfoFromSP, while fields a list lacks are gathered in a shared instance
 * list. AddMissingFieldInfo turns that list into the final message and then releases it, so an
 * instance must not be reused for a second add or update. Search builds a CAML Where clause per
 * list from a filter and runs it with elevated privileges, checking the caller's own view rights
 * on each web, list and item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security;
using Microsoft.SharePoint.Utilities;
using System.Reflection;
using System.Linq;

namespace Elnerex.SharePoint.ConnectSP.Services
{
	/// <summary>
	/// Instance state is the cached field IDs and the missing-field list at the bottom of the
	/// class. Methods that resolve field IDs overwrite that cache, so an ID found for one list or
	/// item carries over to later calls on the same instance until GetFieldID replaces it.
	/// </summary>
	internal class TaskManager
	{
		#region Enums

		/// <summary>
		/// Numeric codes written into the errorCode of returned items: Success is 0, the next four
		/// count up from 1 to 4, and CrossDomain is fixed at 9.
		/// </summary>
		private enum ErrorCode { Unknown = -2, AccessIssue = -1, Success, UpdateFailure, AddFailure, UpdateItemFailure, SPFieldMissing, CrossDomain = 9 }
		/// <summary>
		/// Selects add or update behaviour in SetPriorityText and AddMissingFieldInfo.
		/// </summary>
		private enum ServiceAction { Add = 0, Update = 1, Search = 2 }

		#endregion

		#region Public Methods

		/// <summary>
		/// Gets the tasks.
		/// </summary>
		/// <param name="webUrl">The web URL.</param>
		/// <param name="requireEditPermissions">if set to <c>true</c> [require edit permissions].</param>
		/// <returns></returns>
		public Hashtable GetTasks(string webUrl, bool requireEditPermissions)
		{
			// Saved and switched off so that a denied access raises UnauthorizedAccessException
			// for the catch below, instead of being handled by SharePoint's access-denied
			// handling; the finally restores the caller's setting.
			bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;

			// Maps list ID text to list title. On failure, an entry with the empty-string key
			// carries the error message, possibly next to lists already added.
			Hashtable rTasks = new Hashtable();
			try
			{
				// The trailing slash is removed so the URL can be compared with web.Url, which has
				// none; a URL ending in /sites/team/ becomes /sites/team.
				if (webUrl.EndsWith(@"/")) webUrl = webUrl.Substring(0, webUrl.Length - 1);
				using (SPSite site = new SPSite(webUrl))
				{
					using (SPWeb web = site.OpenWeb())
					{
						// OpenWeb() opens the web that best matches the URL, so a URL pointing
						// below a web, such as at a list page, gives a different web.Url. That
						// case is rejected as an invalid web; the comparison ignores case.
						if (!web.Url.ToLower().Equals(webUrl.ToLower()))
						{
							throw new Exception(Localization.GetResourceString("SendTasks_InvalidWeb"));
						}

						SPListCollection taskLists = web.Lists;
						// Restricts the enumeration to lists the current user can see.
						taskLists.ListsForCurrentUser = true;
						foreach (SPList taskList in taskLists)
						{
							// Only these four task-type templates qualify.
							if (taskList.BaseTemplate == SPListTemplateType.AdminTasks ||
								taskList.BaseTemplate == SPListTemplateType.TasksWithTimelineAndHierarchy ||
								taskList.BaseTemplate == SPListTemplateType.Tasks ||
								taskList.BaseTemplate == SPListTemplateType.GanttTasks
								)
							{
								// When edit rights are required, only lists where the user may add
								// items are returned.
								if (requireEditPermissions == false || taskList.DoesUserHavePermissions(SPBasePermissions.AddListItems))
								{
									rTasks.Add(taskList.ID.ToString(), taskList.Title);
								}
							}
						}
					}
				}
			}
			catch (System.IO.FileNotFoundException ex)
			{
				// SPSite throws FileNotFoundException when no site exists at the URL; this is
				// reported as an invalid web.
				rTasks.Add(@"", Localization.GetResourceString("SendTasks_InvalidWeb"));
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				// Unless Common.THROW_ERR is set, the error stays in the returned table and the
				// method returns normally; the same pattern holds throughout the class.
				if (Common.THROW_ERR) throw;
			}
			catch (UnauthorizedAccessException ex)
			{
				rTasks.Add(@"", Localization.GetResourceString("SendTask_NoAccess"));
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
			}
			catch (Exception ex)
			{
				rTasks.Add(@"", ex.Message);
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
			}
			finally { SPSecurity.CatchAccessDeniedException = catchAccessDeniedException; }

			return rTasks;
		}

		/// <summary>
		/// Gets the task items.
		/// </summary>
		/// <param name="itemCollection">The item collection.</param>
		/// <returns></returns>
		public TaskItems GetTaskItems(TaskItems itemCollection)
		{
			// Items are grouped by spSiteURL so that each site and web is opened once for all of
			// its items.
			Hashtable tSiteHashTable = new Hashtable();
			ArrayList tArray = null;
			SPListItem spItem = null;

			bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;

			try
			{
				foreach (TaskItem tItem in itemCollection.items)
				{
					if (!tSiteHashTable.ContainsKey(tItem.spSiteURL))
					{
						tArray = new ArrayList();
						tArray.Add(tItem);
						tSiteHashTable.Add(tItem.spSiteURL, tArray);
					}
					else
					{
						tArray = (ArrayList)tSiteHashTable[tItem.spSiteURL];
						tArray.Add(tItem);
					}
				}

				// Every site is opened with the signed-in user's token, so permission checks run
				// as that user.
				SPUser cUser = GetCurrentUser();

				foreach (string tSiteURL in tSiteHashTable.Keys)
				{
					tArray = (ArrayList)tSiteHashTable[tSiteURL];
					try
					{
						using (SPSite spSite = new SPSite(tSiteURL, cUser.UserToken))
						using (SPWeb spWeb = spSite.OpenWeb())
						{
							spWeb.Lists.ListsForCurrentUser = true;

							foreach (object obj in tArray)
							{
								TaskItem tItem = (TaskItem)obj;
								try
								{
									// GetList looks the list up by ID. A malformed spListID throws
									// from the Guid constructor and ends in the generic catch
									// below with SendTask_NoAccess.
									SPList spList = spWeb.Lists.GetList(new Guid(tItem.spListID), false);
									if (spList is SPList)
									{
										try
										{
											try
											{
												// GetSPListItem returns null instead of throwing
												// when the item cannot be read. Both that null and
												// any throw end in the catch here, which tags the
												// item as an access issue and rethrows the not-found
												// message to the surrounding handler.
												spItem = GetSPListItem(spList, tItem.spItemID);

												if (spItem == null)
												{
													throw new Exception(Localization.GetResourceString("SendTask_ItemNotFound").Replace("{0}", tItem.title));
												}
											}
											catch
											{
												tItem.errorCode = (int)ErrorCode.AccessIssue;
												throw new Exception(Localization.GetResourceString("SendTask_ItemNotFound").Replace("{0}", tItem.title));
											}

											// On success, the TaskItem is overwritten with the
											// values stored in SharePoint.
											AssignItemInfoFromSP(spItem, tItem);
											tItem.isSuccess = true;
										}
										catch (Exception ex)
										{
											tItem.isSuccess = false;
											tItem.message = ex.Message;
											Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
											if (Common.THROW_ERR) throw;
										}
									}
									else
									{
										// Reached when GetList returns null; the user is told they
										// lack permission.
										tItem.isSuccess = false;
										tItem.message = Localization.GetResourceString("SendTask_NoPermission");
									}
								}
								catch (UnauthorizedAccessException ex)
								{
									tItem.isSuccess = false;
									tItem.message = Localization.GetResourceString("SendTask_NoPermission");
									Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
									if (Common.THROW_ERR) throw;
								}
								catch (Exception ex)
								{
									tItem.isSuccess = false;
									tItem.message = Localization.GetResourceString("SendTask_NoAccess");
									Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
									if (Common.THROW_ERR) throw;
								}
							}
						}
					}
					catch (System.Threading.ThreadAbortException ex)
					{
						// The other per-site handlers mark every item of the failed site. This one
						// touches only items not yet marked successful, so items read before the
						// abort keep their data.
						if (Common.THROW_ERR) throw;
						foreach (object obj in tArray)
						{
							TaskItem tItem = (TaskItem)obj;
							if (!tItem.isSuccess)
							{
								tItem.errorCode = (int)ErrorCode.AccessIssue;
								tItem.isSuccess = false;
								tItem.message = ex.Message;
								tItem.message = Localization.GetResourceString("SendTask_NoAccess");
							}
						}
					}
					catch (System.IO.FileNotFoundException)
					{
						// SPSite throws FileNotFoundException for a URL not served here, so every
						// item of that site is flagged CrossDomain.
						if (Common.THROW_ERR) throw;
						foreach (object obj in tArray)
						{
							TaskItem tItem = (TaskItem)obj;
							tItem.errorCode = (int)ErrorCode.CrossDomain;
							tItem.isSuccess = false;
							tItem.message = Localization.GetResourceString("SendTask_CrossDomainSiteUrl");
						}
					}
					catch (UnauthorizedAccessException)
					{
						if (Common.THROW_ERR) throw;
						foreach (object obj in tArray)
						{
							TaskItem tItem = (TaskItem)obj;
							tItem.isSuccess = false;
							tItem.message = Localization.GetResourceString("SendTask_NoAccess");
						}
					}
					catch (Exception ex)
					{
						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
						foreach (object obj in tArray)
						{
							TaskItem tItem = (TaskItem)obj;
							tItem.isSuccess = false;
							tItem.message = ex.Message;
						}
					}
					finally
					{
						// Each site's group is emptied after processing; tArray is reassigned at
						// the top of the next iteration.
						if (tArray is ArrayList)
						{
							tArray.Clear();
							tArray = null;
						}
					}
				}
				// The collection counts as successful even when single items failed, so callers
				// must check each item's isSuccess.
				itemCollection.isSuccess = true;
				itemCollection.message = "";
			}
			catch (Exception ex)
			{
				// Only errors outside the per-site handling reach here, such as GetCurrentUser
				// failing before any site is opened.
				itemCollection.isSuccess = false;
				itemCollection.message = ex.Message;
				itemCollection.error = ex.ToString();
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
			}
			finally
			{
				if (tSiteHashTable is Hashtable)
				{
					tSiteHashTable.Clear();
					tSiteHashTable = null;
				}

				SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
			}
			return itemCollection;
		}

		/// <summary>
		/// Collects the distinct Priority choices across the lists of the given sites, in
		/// first-seen order. Two lists offering High, Normal, Low and Critical, High give High,
		/// Normal, Low, Critical. An error on one list skips only that list, while an error opening
		/// a site ends the whole scan.
		/// </summary>
		internal List<string> GetPriorities(List<site> sites)
		{
			List<string> rPriorities = new List<string>();

			bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
			try
			{
				SPSecurity.CatchAccessDeniedException = false;
				foreach (site site in sites)
				{
					using (SPSite spSite = new SPSite(site.url))
					using (SPWeb spWeb = spSite.OpenWeb())
					{
						if (site.lists == null)
						{
							// When the caller sent no lists, the site's visible Tasks and Gantt
							// lists are discovered and stored back on the passed site object,
							// which the caller then sees.
							site.lists = GetAllListsFromWeb(spWeb);
						}

						foreach (list l in site.lists)
						{
							try
							{
								SPList spList = spWeb.Lists[new Guid(l.id)];
								try
								{
									// Guid.Empty means the list has no Priority field and is
									// skipped. A field that is not a choice field makes the cast
									// throw, and that list is skipped too.
									Guid FieldID = GetFieldID(spList, PRIORITY, SPBuiltInFieldId.Priority);

									if (!FieldID.Equals(Guid.Empty))
									{
										foreach (string s in ((SPFieldMultiChoice)spList.Fields[FieldID]).Choices)
										{
											if (!rPriorities.Contains(s))
											{
												rPriorities.Add(s);
											}
										}
									}
								}
								catch (Exception)
								{
									if (Common.THROW_ERR) throw;
								}

							}
							catch (Exception)
							{
								if (Common.THROW_ERR) throw;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				if (Common.THROW_ERR) throw;
			}
			finally { SPSecurity.CatchAccessDeniedException = catchAccessDeniedException; }

			return rPriorities;
		}

		/// <summary>
		/// Adds to share point.
		/// </summary>
		/// <param name="item">The item.</param>
		internal void AddToSharePoint(TaskItem item)
		{
			try
			{
				// A missing URL is reported as an invalid web before any SharePoint call.
				if (string.IsNullOrEmpty(item.spSiteURL))
				{
					throw new Exception(Localization.GetResourceString("SendTasks_InvalidWeb"));
				}
				if (item.spSiteURL.EndsWith(@"/"))
					item.spSiteURL = item.spSiteURL.Substring(0, item.spSiteURL.Length - 1);

				SPUser CurrentUser = GetCurrentUser();
				// The site is opened with the caller's token, so the permission check in
				// AddTaskItemToSharePoint runs as that user.
				using (SPSite _site = new SPSite(item.spSiteURL, CurrentUser.UserToken))
				using (SPWeb _web = _site.OpenWeb())
				{
					SPList tList = _web.Lists[new Guid(item.spListID)];

					// AllowUnsafeUpdates lets the write proceed on requests that carry no form
					// digest, such as web-service calls.
					_web.AllowUnsafeUpdates = true;
					// spListID and spSiteURL are rewritten with the values SharePoint reports
					// before the add, so the item carries them even if the add fails.
					item.spListID = tList.ID.ToString();
					item.spSiteURL = _web.Url;

					AddTaskItemToSharePoint(tList, item, CurrentUser);
				}
			}
			catch (Exception ex)
			{
				// The finally then appends any missing-field notice to this message, on success or
				// failure.
				item.isSuccess = false;
				item.message = ex.Message;
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
			}
			finally { AddMissingFieldInfo(item, ServiceAction.Add); }
		}

		/// <summary>
		/// Adds to share point.
		/// </summary>
		/// <param name="itemCollection">The item collection.</param>
		internal void AddToSharePoint(TaskItems itemCollection)
		{
			SPUser CurrentUser = null;

			try
			{
				if (string.IsNullOrEmpty(itemCollection.webUrl))
				{
					throw new Exception(Localization.GetResourceString("SendTasks_InvalidWeb"));
				}
				if (itemCollection.webUrl.EndsWith(@"/"))
					itemCollection.webUrl = itemCollection.webUrl.Substring(0, itemCollection.webUrl.Length - 1);

				CurrentUser = GetCurrentUser();
				using (SPSite site = new SPSite(itemCollection.webUrl, CurrentUser.UserToken))
				using (SPWeb web = site.OpenWeb())
				{
					SPList List = null;
					// Without a listID, the list is looked up by its title through listName.
					if (string.IsNullOrEmpty(itemCollection.listID))
					{
						List = web.Lists[itemCollection.listName];
					}
					else
					{
						List = web.Lists[new Guid(itemCollection.listID)];
					}

					web.AllowUnsafeUpdates = true;
					// listUrl is the web URL, a slash, and the list's root folder path.
					itemCollection.listUrl = web.Url + @"/" + List.RootFolder.Url;
					// Every item takes the collection's list and web. AddTaskItemToSharePoint
					// records per-item failures on the item, so one bad item does not stop the
					// rest.
					foreach (TaskItem tItem in itemCollection.items)
					{
						tItem.spListID = List.ID.ToString();
						tItem.spSiteURL = web.Url;
						AddTaskItemToSharePoint(List, tItem, CurrentUser);
					}
					itemCollection.isSuccess = true;
					itemCollection.message = "";
				}
			}
			catch (Exception ex)
			{
				itemCollection.isSuccess = false;
				itemCollection.message = ex.Message;
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
				// Items left unsuccessful and without a message of their own receive the
				// collection's message.
				try
				{
					foreach (TaskItem tItem in itemCollection.items)
					{
						if (!tItem.isSuccess && string.IsNullOrEmpty(tItem.message))
						{
							tItem.message = ex.Message;
						}
					}
				}
				catch (Exception)
				{
					if (Common.THROW_ERR) throw;
				}
			}
			finally
			{
				AddMissingFieldInfo(itemCollection, ServiceAction.Add);
				CurrentUser = null;
			}
		}

		/// <summary>
		/// Builds one new item from a TaskItem. It checks add permission and validates the
		/// assignee, then resolves each field's ID and either writes the value or records the
		/// field's display name in SPFieldMissingList. Finally it saves the item and reads it back,
		/// recording any error on the item and as an event-log warning.
		/// </summary>
		private void AddTaskItemToSharePoint(SPList List, TaskItem item, SPUser CurrentUser)
		{
			try
			{
				if (!List.DoesUserHavePermissions(SPBasePermissions.AddListItems))
				{
					throw new Exception(Localization.GetResourceString("SendTask_NoPermission")
						.Replace("{0}", CurrentUser.Name));
				}
				// ValidateUser throws for an assignee that cannot be resolved or that names
				// several accounts, so nothing is created in that case.
				ValidateUser(item.assignedTo ?? "");

				// The query result serves as the collection in which Add() creates the new item;
				// RowLimit 1 keeps the fetched rows to at most one.
				SPQuery sQuery = new SPQuery();
				sQuery.ViewAttributes = "Scope=\"Recursive\"";
				sQuery.RowLimit = 1;
				SPListItem spItem = List.GetItems(sQuery).Add();

				// Each GetFieldID call both checks the field and updates the cached ID, which
				// later calls reuse.
				TITLE_ID = GetFieldID(spItem, TITLE, TITLE_ID);
				spItem[TITLE_ID] = item.title;

				// Priority is stored as choice text. SetPriorityText turns the number into that
				// text and throws on an out-of-range number, which aborts the add.
				PRIORITY_ID = GetFieldID(spItem, PRIORITY, PRIORITY_ID);
				if (!PRIORITY_ID.Equals(Guid.Empty))
				{
					SetPriorityText(List, item, ServiceAction.Add);
					spItem[PRIORITY_ID] = item.priorityText;
				}
				else
				{
					if (!SPFieldMissingList.Contains(PrioFieldTitle)) SPFieldMissingList.Add(PrioFieldTitle);
				}

				try
				{
					START_DATE_ID = GetFieldID(spItem, START_DATE, START_DATE_ID);
					if (!START_DATE_ID.Equals(Guid.Empty))
					{
						if (item.startDate == null)
						{
							// A null start date defaults to today; an empty string is not null and
							// goes to ConvertToShortDate.
							spItem[START_DATE_ID] = DateTime.Today;
						}
						else
						{
							spItem[START_DATE_ID] = Common.ConvertToShortDate(item.startDate);
						}
					}
					else
					{
						// A missing start-date field is reported only when the client actually
						// sent a start date.
						if (item.startDate != null && !SPFieldMissingList.Contains(StartDateFieldTitle)) SPFieldMissingList.Add(StartDateFieldTitle);
					}
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				try
				{
					if (!string.IsNullOrEmpty(item.dueDate))
					{
						DUE_DATE_ID = GetFieldID(spItem, DUE_DATE, DUE_DATE_ID);
						if (!DUE_DATE_ID.Equals(Guid.Empty))
						{
							spItem[DUE_DATE_ID] = Common.ConvertToShortDate(item.dueDate);
						}
						else
						{
							if (!SPFieldMissingList.Contains(DueDateFieldTitle)) SPFieldMissingList.Add(DueDateFieldTitle);
						}
					}
				}
				catch
				{
					// A due date that fails to convert is cleared on the item, and the add
					// continues.
					item.dueDate = null;
					if (Common.THROW_ERR) throw;
				}

				// -1 means no percentage was sent.
				if (item.percentComplete != -1)
				{
					PERCENT_COMPLETE_ID = GetFieldID(spItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);
					if (!PERCENT_COMPLETE_ID.Equals(Guid.Empty))
					{
						//So if its an SPNumberField and ShowAsPercentage is checked then the client pct to SP pct conversion
						//is different
						if (spItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber && ((SPFieldNumber)spItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
						{
							// A number field shown as a percentage stores a fraction, so a client
							// value of 50 is stored as 0.5. The scaled value stays on the item and
							// also feeds SetStatus below.
							item.percentComplete = double.Parse(item.percentComplete.ToString()) / 100;
						}
						spItem[PERCENT_COMPLETE_ID] = item.percentComplete;
					}
					else
					{
						if (!SPFieldMissingList.Contains(PercentCompleteFieldTitle)) SPFieldMissingList.Add(PercentCompleteFieldTitle);
					}
				}

				// An empty status is derived from percentComplete by SetStatus.
				item.status = SetStatus(item.status, item.percentComplete);
				STATUS_ID = GetFieldID(spItem, STATUS, STATUS_ID);
				if (!STATUS_ID.Equals(Guid.Empty))
				{
					spItem[STATUS_ID] = item.status;
				}
				else
				{
					if (!SPFieldMissingList.Contains(StatusFieldTitle)) SPFieldMissingList.Add(StatusFieldTitle);
				}

				if (!string.IsNullOrEmpty(item.assignedTo))
				{
					ASSIGNED_TO_ID = GetFieldID(spItem, ASSIGNED_TO, ASSIGNED_TO_ID);
					if (!ASSIGNED_TO_ID.Equals(Guid.Empty))
					{
						spItem[ASSIGNED_TO_ID] = item.assignedTo.Contains(";#") ? item.assignedTo : "-1;#" + item.assignedTo;
					}
					else
					{
						if (!SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_Resource"))) SPFieldMissingList.Add(Localization.GetResourceString("SendTask_Resource"));
					}
				}

				if (!string.IsNullOrEmpty(item.description))
				{
					try
					{
						// The description passes through Common.SetSPHtml with span, div and an
						// inline style, and is HTML-decoded before storing. Any failure blanks the
						// description and lets the add continue.
						item.description = Common.SetSPHtml(item.description, "span", "div", "display:inline");
						DESCRIPTION_ID = GetFieldID(spItem, DESCRIPTION, DESCRIPTION_ID);
						if (!DESCRIPTION_ID.Equals(Guid.Empty))
						{
							spItem[DESCRIPTION_ID] = SPEncode.HtmlDecode(item.description);
						}
						else
						{
							if (!SPFieldMissingList.Contains(DescFieldTitle)) SPFieldMissingList.Add(DescFieldTitle);
						}
					}
					catch
					{
						item.description = "";
						if (Common.THROW_ERR) throw;
					}
				}

				try
				{
					// After Update, the item is read back so that its ID, link and created and
					// modified data reach the client.
					spItem.Update();
					item.isSuccess = true;
					AssignItemInfoFromSP(spItem, item);
				}
				catch (System.Threading.ThreadAbortException ex)
				{
					item.errorCode = (int)ErrorCode.AddFailure;
					item.isSuccess = false;
					item.message = ex.Message;
					Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
					if (Common.THROW_ERR) throw;
				}
				catch (Exception ex)
				{
					item.errorCode = (int)ErrorCode.AddFailure;
					item.isSuccess = false;
					item.message = ex.Message;
					Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
					if (Common.THROW_ERR) throw;
				}
			}
			catch (Exception ex)
			{
				// Failures from any step above end here. The item is marked failed, and a warning
				// naming the site URL, list ID and list name goes to the event log.
				item.isSuccess = false;
				item.message = ex.Message;
				string msg = "Error in sending topic to SharePoint list. Details below.\r\n{0}";
				EventProvider.WriteWarning(msg.Replace("{0}", item.spSiteURL + ":ListID-" + item.spListID + ":ListName-" + item.spListName)
					.Replace("{1}", ex.ToString()), LogMessages.SVC_ERROR_EVENTID);
				if (Common.THROW_ERR) throw;
			}
		}

		/// <summary>
		/// Updates to share point.
		/// </summary>
		/// <param name="item">The item.</param>
		internal void UpdateToSharePoint(TaskItem item)
		{
			// Same access-denied switch as GetTasks, restored in the outer finally.
			bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;

			SPUser CurrentUser = null;

			try
			{
				if (string.IsNullOrEmpty(item.spSiteURL))
				{
					throw new Exception(Localization.GetResourceString("SendTasks_InvalidWeb"));
				}
				CurrentUser = GetCurrentUser();

				try
				{
					using (SPSite site = new SPSite(item.spSiteURL, CurrentUser.UserToken))
					using (SPWeb web = site.OpenWeb())
					{
						SPList list = web.Lists[new Guid(item.spListID)];

						web.AllowUnsafeUpdates = true;
						UpdateTaskItemToSharePoint(list, item);
					}
				}
				catch (System.IO.FileNotFoundException ex)
				{
					// A FileNotFoundException from SPSite means no site exists at the URL.
					// IsItemInCurrentWebApplication flags items from other web applications as
					// CrossDomain itself, and only items inside this one get the invalid-web
					// message.
					if (this.IsItemInCurrentWebApplication(item))
					{
						item.isSuccess = false;
						item.message = Localization.GetResourceString("SendTasks_InvalidWeb");
					}

					Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
					if (Common.THROW_ERR) throw;
				}
				catch (UnauthorizedAccessException ex)
				{
					item.isSuccess = false;
					item.message = Localization.GetResourceString("SendTask_NoAccess");
					Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
					if (Common.THROW_ERR) throw;
				}
				catch (Exception ex)
				{
					// A message set earlier, for example by UpdateTaskItemToSharePoint, is kept;
					// only a failure that left no message gets the generic invalid-web text.
					if (string.IsNullOrEmpty(item.message))
					{
						item.isSuccess = false;
						item.message = Localization.GetResourceString("SendTasks_InvalidWeb");
					}

					Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
					if (Common.THROW_ERR) throw;
				}
				finally
				{
					CurrentUser = null;
				}
			}
			catch (Exception ex)
			{
				item.isSuccess = false;
				item.message = ex.Message;
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
			}
			finally
			{
				// Runs on every path, so the missing-field notice is appended even after a
				// failure. When Update() itself fails, the update method has already emptied the
				// list, so nothing is added.
				AddMissingFieldInfo(item, ServiceAction.Update);
				SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
			}
		}

		/// <summary>
		/// Updates to share point.
		/// </summary>
		/// <param name="itemCollection">The item collection.</param>
		internal void UpdateToSharePoint(TaskItems itemCollection)
		{
			// Each item is opened on its own site and web, unlike GetTaskItems, which groups items
			// by site.
			bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;

			SPUser CurrentUser = null;
			try
			{
				CurrentUser = GetCurrentUser();
				foreach (TaskItem tItem in itemCollection.items)
				{
					try
					{
						using (SPSite site = new SPSite(tItem.spSiteURL, CurrentUser.UserToken))
						using (SPWeb web = site.OpenWeb())
						{
							SPList list = web.Lists[new Guid(tItem.spListID)];

							web.AllowUnsafeUpdates = true;
							UpdateTaskItemToSharePoint(list, tItem);
							// The collection flag turns true after any item whose update call
							// returns, and later item failures do not reset it; per-item results
							// live on each item.
							itemCollection.isSuccess = true;
							itemCollection.message = "";
						}
					}
					catch (System.IO.FileNotFoundException ex)
					{
						if (this.IsItemInCurrentWebApplication(tItem))
						{
							tItem.isSuccess = false;
							tItem.message = Localization.GetResourceString("SendTasks_InvalidWeb");
						}

						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
					}
					catch (UnauthorizedAccessException ex)
					{
						tItem.isSuccess = false;
						tItem.message = Localization.GetResourceString("SPTopic_UpdateFailedNoAccess");
						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
					}
					catch (Exception ex)
					{
						if (string.IsNullOrEmpty(tItem.message))
						{
							tItem.isSuccess = false;
							tItem.message = Localization.GetResourceString("SendTasks_InvalidWeb");
						}

						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
					}
				}
			}
			catch (Exception ex)
			{
				// Reached only for failures outside the per-item handlers, such as GetCurrentUser
				// failing.
				itemCollection.isSuccess = false;
				itemCollection.message = ex.Message;

				try
				{
					foreach (TaskItem tItem in itemCollection.items)
					{
						if (!tItem.isSuccess && string.IsNullOrEmpty(tItem.message))
						{
							tItem.message = ex.Message;
						}
					}
				}
				catch { }

				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
			}
			finally
			{
				AddMissingFieldInfo(itemCollection, ServiceAction.Update);
				CurrentUser = null;
				SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
			}
		}

		/// <summary>
		/// Applies a TaskItem's values to an existing item. An empty start or due date, a null
		/// assignee, and -1 for priority or percentage clear the field, while a null title or
		/// description leaves it unchanged. A field that fails is noted on the item with
		/// UpdateItemFailure while the others are still written, and the finally always reads the
		/// stored item back into the TaskItem.
		/// </summary>
		private void UpdateTaskItemToSharePoint(SPList List, TaskItem item)
		{
			SPListItem spItem = null;
			SPUser cUser = null;
			try
			{
				string dispTitle, fileType;
				try
				{
					cUser = GetCurrentUser();
					// Updating needs EditListItems, whereas adding needs AddListItems.
					if (!List.DoesUserHavePermissions(SPBasePermissions.EditListItems))
					{
						throw new Exception(Localization.GetResourceString("SendTask_NoPermission")
							.Replace("{0}", cUser.Name));
					}
					ValidateUser(item.assignedTo ?? "");

					try
					{
						// Any lookup failure, including an unknown ID, becomes
						// SendTask_InvalidItem naming the item's title.
						spItem = List.GetItemById(item.spItemID);

						if (spItem == null)
						{
							throw new Exception(Localization.GetResourceString("SendTask_InvalidItem")
								.Replace("{0}", item.title));
						}
					}
					catch
					{
						throw new Exception(Localization.GetResourceString("SendTask_InvalidItem")
							.Replace("{0}", item.title));
					}

					// Special handling for hyperlink lists
					if (spItem.ParentList.BaseTemplate == (SPListTemplateType.Links))
					{
						// A Links item keeps its URL and description in one value, split at the
						// last comma, and the title replaces the part before it. A stored value of
						// A, B with title C becomes C, B, because the space stays with the kept
						// part.
						if (item.title != null)
						{
							dispTitle = spItem["URL"].ToString();
							fileType = dispTitle.Substring(dispTitle.LastIndexOf(",") + 1);
							spItem["URL"] = item.title + "," + fileType;
						}
					}
					else
					{
						if (item.title != null)
						{
							// Lists without a Title field fall back to the Name field; if neither
							// exists, Title is reported missing.
							TITLE_ID = GetFieldID(spItem, TITLE, TITLE_ID);
							if (!TITLE_ID.Equals(Guid.Empty))
							{
								spItem[TITLE_ID] = item.title;
							}
							else
							{
								NAME_ID = GetFieldID(spItem, NAME, NAME_ID);
								if (!NAME_ID.Equals(Guid.Empty))
								{
									spItem[NAME_ID] = item.title;
								}
								else
								{
									if (!SPFieldMissingList.Contains(TitleFieldTitle)) SPFieldMissingList.Add(TitleFieldTitle);
								}
							}
						}

						// Events lists hold the end in EndDate, so the due date maps there.
						DUE_DATE_ID = GetFieldID(spItem, DUE_DATE, DUE_DATE_ID);
						if (spItem.ParentList.BaseTemplate == SPListTemplateType.Events)
						{
							DUE_DATE_ID = GetFieldID(spItem, END_DATE, END_DATE_ID);
						}
					}

					// The remaining IDs are resolved up front; the cached values are also used by
					// AssignItemInfoFromSP in the finally.
					PRIORITY_ID = GetFieldID(spItem, PRIORITY, PRIORITY_ID);
					START_DATE_ID = GetFieldID(spItem, START_DATE, START_DATE_ID);
					PERCENT_COMPLETE_ID = GetFieldID(spItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);
					STATUS_ID = GetFieldID(spItem, STATUS, STATUS_ID);
					ASSIGNED_TO_ID = GetFieldID(spItem, ASSIGNED_TO, ASSIGNED_TO_ID);
					DESCRIPTION_ID = GetFieldID(spItem, DESCRIPTION, DESCRIPTION_ID);

					// A priority of -1 clears the field. Other values go through SetPriorityText,
					// which may return INVALID_PRIORITY to leave the stored choice alone.
					if (!PRIORITY_ID.Equals(Guid.Empty))
					{
						if (item.priority == -1)
						{
							spItem[PRIORITY_ID] = null;
						}
						else
						{
							SetPriorityText(spItem, item, ServiceAction.Update);
							if (item.priorityText != INVALID_PRIORITY) { spItem[PRIORITY_ID] = item.priorityText; }    //Skip update if priorityText is invalid
						}
					}
					else
					{
						if (!(item.priority == -1))
						{
							if (!SPFieldMissingList.Contains(PrioFieldTitle)) SPFieldMissingList.Add(PrioFieldTitle);
						}
					}

					try
					{
						if (!START_DATE_ID.Equals(Guid.Empty))
						{
							if (string.IsNullOrEmpty(item.startDate))
							{
								spItem[START_DATE_ID] = null;
							}
							else
							{
								spItem[START_DATE_ID] = Common.ConvertToShortDate(item.startDate);
							}
						}
						else
						{
							if (!string.IsNullOrEmpty(item.startDate))
							{
								if (!SPFieldMissingList.Contains(StartDateFieldTitle)) SPFieldMissingList.Add(StartDateFieldTitle);
							}
						}
					}
					catch
					{
						// A bad start date is recorded and the remaining fields are still written;
						// the UpdateItemFailure code later keeps isSuccess from being set.
						item.errorCode = (int)ErrorCode.UpdateItemFailure;
						item.message = item.message + " " + Localization
							.GetResourceString("SendTask_InvalidItemUpdate")
							.Replace("{0}", Localization.GetResourceString("SendTask_StartDate"))
							.Replace("{1}", item.startDate);
						if (Common.THROW_ERR) throw;
					}

					try
					{
						if (!DUE_DATE_ID.Equals(Guid.Empty))
						{
							if (string.IsNullOrEmpty(item.dueDate))
							{
								spItem[DUE_DATE_ID] = null;
							}
							else
							{
								spItem[DUE_DATE_ID] = Common.ConvertToShortDate(item.dueDate);
							}
						}
						else
						{
							if (!string.IsNullOrEmpty(item.dueDate))
							{
								if (!SPFieldMissingList.Contains(DueDateFieldTitle)) SPFieldMissingList.Add(DueDateFieldTitle);
							}
						}
					}
					catch
					{
						item.errorCode = (int)ErrorCode.UpdateItemFailure;
						item.message = item.message + " " + Localization
							.GetResourceString("SendTask_InvalidItemUpdate")
							.Replace("{0}", Localization.GetResourceString("SendTask_DueDate"))
							.Replace("{1}", item.dueDate);
						if (Common.THROW_ERR) throw;
					}

					try
					{
						if (!PERCENT_COMPLETE_ID.Equals(Guid.Empty))
						{
							if (item.percentComplete != -1)
							{
								//So if its an SPNumberField and ShowAsPercentage is checked then the client pct to SP pct conversion
								//is different
								if (spItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber && ((SPFieldNumber)spItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
								{
									// Same fraction scaling as the add path: 75 becomes 0.75.
									item.percentComplete = double.Parse(item.percentComplete.ToString()) / 100;
								}
								spItem[PERCENT_COMPLETE_ID] = item.percentComplete;
							}
							else
							{
								spItem[PERCENT_COMPLETE_ID] = null;
							}
						}
						else
						{
							// A missing percent field is reported only for values above zero.
							if (item.percentComplete > 0)
							{
								if (!SPFieldMissingList.Contains(PercentCompleteFieldTitle)) SPFieldMissingList.Add(PercentCompleteFieldTitle);
							}
						}
					}
					catch
					{
						item.errorCode = (int)ErrorCode.UpdateItemFailure;
						item.message += Localization
							.GetResourceString("SendTask_InvalidItemUpdate")
							.Replace("{0}", Localization.GetResourceString("SendTask_PercentComplete"))
							.Replace("{1}", item.percentComplete.ToString());
						if (Common.THROW_ERR) throw;
					}

					item.status = SetStatus(item.status, item.percentComplete);
					if (!STATUS_ID.Equals(Guid.Empty))
					{
						spItem[STATUS_ID] = item.status;
					}

					try
					{
						if (!ASSIGNED_TO_ID.Equals(Guid.Empty))
						{
							// Null clears the assignee; other values use the same id;#value form
							// as the add path.
							spItem[ASSIGNED_TO_ID] = item.assignedTo == null ? null : (item.assignedTo.Contains(";#") ? item.assignedTo : "-1;#" + item.assignedTo);
						}
						else
						{
							if (!string.IsNullOrEmpty(item.assignedTo))
							{
								if (!SPFieldMissingList.Contains(Localization.GetResourceString("SendTask_Resource"))) SPFieldMissingList.Add(Localization.GetResourceString("SendTask_Resource"));
							}
						}
					}
					catch
					{
						item.errorCode = (int)ErrorCode.UpdateItemFailure;
						item.message = item.message + " " + Localization
							.GetResourceString("SendTask_InvalidResource");
						if (Common.THROW_ERR) throw;
					}

					// A null description leaves the field untouched, while an empty string is
					// still passed through and written. A missing field is reported only for
					// non-empty text.
					if (item.description != null)
					{
						item.description = Common.SetSPHtml(item.description, "span", "div", "display:inline");
						if (!DESCRIPTION_ID.Equals(Guid.Empty))
						{
							spItem[DESCRIPTION_ID] = SPEncode.HtmlDecode(item.description);
						}
						else
						{
							if (!string.IsNullOrEmpty(item.description))
							{
								if (!SPFieldMissingList.Contains(DescFieldTitle)) SPFieldMissingList.Add(DescFieldTitle);
							}
						}
					}

					try
					{
						spItem.Update();
						// A field-level failure recorded above keeps isSuccess from becoming true,
						// even though the other fields were saved.
						if (item.errorCode != (int)ErrorCode.UpdateItemFailure)
						{
							item.isSuccess = true;
						}
					}
					catch (System.Threading.ThreadAbortException ex)
					{
						item.errorCode = (int)ErrorCode.UpdateFailure;
						item.isSuccess = false;
						item.message = ex.Message;
						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
					}
					catch (Exception ex)
					{
						// A failed save empties the missing-field list, so the error message is
						// not followed by a missing-field notice.
						SPFieldMissingList.Clear();
						item.errorCode = (int)ErrorCode.UpdateFailure;
						item.isSuccess = false;
						item.message = ex.Message;
						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
					}
				}
				catch (Exception ex)
				{
					item.errorCode = (int)ErrorCode.UpdateFailure;
					item.isSuccess = false;
					item.message = ex.Message;
					Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
					if (Common.THROW_ERR) throw;
				}
			}
			finally
			{
				// If the item was never fetched, for example because the permission or assignee
				// check failed first, it is fetched here so the TaskItem is still refreshed from
				// SharePoint.
				if (spItem is SPListItem == false)
				{
					spItem = List.GetItemById(item.spItemID);
				}
				if (spItem is SPListItem)
				{
					AssignItemInfoFromSP(spItem, item);
				}

				cUser = null;
				spItem = null;
			}
		}

		/// <summary>
		/// Gets the current user.
		/// </summary>
		/// <returns></returns>
		private SPUser GetCurrentUser()
		{
			try
			{
				// Needs a SharePoint request context; any failure here is rethrown as
				// SendTask_InvalidResource.
				return SPContext.Current.Web.CurrentUser;
			}
			catch
			{
				throw new Exception(Localization.GetResourceString("SendTask_InvalidResource"));
			}
		}

		/// <summary>
		/// Gets the user login.
		/// </summary>
		/// <param name="Web">The web.</param>
		/// <param name="user">The user.</param>
		/// <returns></returns>
		private string GetUserLogin(SPWeb Web, string user)
		{
			try
			{
				// Expects a user field value in id;#name form. A value of 12;#Display Name gives
				// ID 12, whose login is looked up in the web's AllUsers. A value without a
				// semicolon gives an empty string.
				if (string.IsNullOrEmpty(user) || user.IndexOf(";") == -1)
				{
					return "";
				}
				else
				{
					return Web.AllUsers.GetByID(int.Parse(user.Substring(0, user.IndexOf(";")))).LoginName;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
				return "";
			}
		}

		/// <summary>
		/// Gets the name of the user display.
		/// </summary>
		/// <param name="Web">The web.</param>
		/// <param name="user">The user.</param>
		/// <returns></returns>
		private string GetUserDisplayName(SPWeb Web, string user)
		{
			try
			{
				// Same parsing as GetUserLogin, but returns the user's display name.
				if (string.IsNullOrEmpty(user) || user.IndexOf(";") == -1)
				{
					return "";
				}
				else
				{
					return Web.AllUsers.GetByID(int.Parse(user.Substring(0, user.IndexOf(";")))).Name;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
				return "";
			}
		}

		/// <summary>
		/// Validates the user.
		/// </summary>
		/// <param name="UserLogin">The user login.</param>
		private void ValidateUser(string UserLogin)
		{
			try
			{
				if (!string.IsNullOrEmpty(UserLogin))
				{
					if (!(UserLogin.LastIndexOf("\\") == UserLogin.IndexOf("\\")))
					{
						throw new Exception(Localization.GetResourceString("SendTask_TooManyResource"));
					}
					try
					{
						// An id;#login value is cut down to the text after ;# before resolving.
						if (UserLogin.Contains(";#"))
							UserLogin = UserLogin.Substring(UserLogin.IndexOf(";#") + 2);
						// ResolvePrincipal searches every principal type and source, and null
						// means nothing matched. Any failure in this step is reported as
						// SendTask_InvalidResource.
						if (SPUtility.ResolvePrincipal(SPContext.Current.Web, UserLogin, SPPrincipalType.All,
							SPPrincipalSource.All, null, false) == null)
						{
							throw new Exception(Localization.GetResourceString("SendTask_InvalidResource"));
						}
					}
					catch
					{
						throw new Exception(Localization.GetResourceString("SendTask_InvalidResource"));
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				// Unlike most methods here, the error is always rethrown, regardless of THROW_ERR.
				throw;
			}
		}

		/// <summary>
		/// Assigns the item info from SP.
		/// </summary>
		/// <param name="spItem">The sp item.</param>
		/// <param name="item">The item.</param>
		private void AssignItemInfoFromSP(SPListItem spItem, TaskItem item)
		{
			// This 'item.Title' property has problems when the item name contains chars like # and ?
			try
			{
				item.title = spItem.Title;
			}
			catch (Exception ex)
			{
				SPDiagnosticsService.Local.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
						 new SPDiagnosticsCategory("Elnerex", TraceSeverity.Monitorable, EventSeverity.Error),
						 TraceSeverity.Monitorable, MethodBase.GetCurrentMethod().Name + ":" + ex.ToString(), ex);
				try
				{
					// Falls back to the item's file name.
					item.title = spItem.File.Name;
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				if (Common.THROW_ERR) throw;
			}

			try
			{
				// The content type label sent to the client depends on the list template. For
				// Events, DUE_DATE_ID is pointed at EndDate, and the due-date step below keeps it,
				// because GetFieldID returns a cached ID that the item has.
				switch (spItem.ParentList.BaseTemplate)
				{
					case SPListTemplateType.Links:
						// A hyperlink's title is the URL value up to its last comma.
						item.title = spItem["URL"].ToString().Substring(0, spItem["URL"].ToString().LastIndexOf(","));
						item.contentType = "Hyperlinks";
						break;
					case SPListTemplateType.Tasks:
					case SPListTemplateType.GanttTasks:
					case SPListTemplateType.AdminTasks:
						item.contentType = "Tasks";
						break;
					case SPListTemplateType.DocumentLibrary:
						item.contentType = "Documents";
						break;
					case SPListTemplateType.Events:
						DUE_DATE_ID = GetFieldID(spItem, END_DATE, END_DATE_ID);
						item.contentType = "Calendar";
						break;
					case SPListTemplateType.Announcements:
						item.contentType = "Announcements";
						break;
					case SPListTemplateType.IssueTracking:
						item.contentType = "Issues";
						break;
					case SPListTemplateType.PictureLibrary:
						item.contentType = "Image";
						break;
					default:
						// Other templates report the item's own content type name and re-check
						// DUE_DATE_ID against this item.
						item.contentType = spItem.ContentType.Name;

						DUE_DATE_ID = GetFieldID(spItem, DUE_DATE, DUE_DATE_ID);
						break;
				}

				//Priority
				try
				{
					// Priority is reported as a 1-based position in the field's choices: stored
					// text equal to the second choice gives 2, and text not among the choices
					// leaves -1.
					item.priority = -1;
					item.priorityText = null;
					PRIORITY_ID = GetFieldID(spItem, PRIORITY, PRIORITY_ID);
					if (!PRIORITY_ID.Equals(Guid.Empty))
					{
						item.priorityText = spItem[PRIORITY_ID] + "";
						// ;# markers are stripped from the stored text before matching.
						item.priority = ((SPFieldMultiChoice)spItem.ParentList.Fields.GetFieldByInternalName(PRIORITY)).Choices.IndexOf(item.priorityText.Replace(";#", ""));
						if (!(item.priority == -1)) item.priority = item.priority + 1;
					}
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//StartDate
				try
				{
					// Each section resets its value first, so a missing field or a failed read
					// leaves null or -1 rather than the client's old value.
					item.startDate = null;
					START_DATE_ID = GetFieldID(spItem, START_DATE, START_DATE_ID);
					if (!START_DATE_ID.Equals(Guid.Empty))
					{
						// An empty date cell makes the DateTime cast throw, which leaves startDate
						// null.
						item.startDate = Common.ConvertToShortDateTimeString((DateTime)spItem[START_DATE_ID]);
					}
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//DueDate
				try
				{
					item.dueDate = null;
					DUE_DATE_ID = GetFieldID(spItem, DUE_DATE, DUE_DATE_ID);
					if (!DUE_DATE_ID.Equals(Guid.Empty))
					{
						item.dueDate = Common.ConvertToShortDateTimeString((DateTime)spItem[DUE_DATE_ID]);
					}
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//PercentComplete
				try
				{
					item.percentComplete = -1;
					PERCENT_COMPLETE_ID = GetFieldID(spItem, PERCENT_COMPLETE, PERCENT_COMPLETE_ID);
					if (!PERCENT_COMPLETE_ID.Equals(Guid.Empty))
					{
						try
						{
							// Parsed through its string form. A number field shown as a percentage
							// holds a fraction, so 0.75 becomes 75.
							item.percentComplete = double.Parse(spItem[PERCENT_COMPLETE_ID].ToString());
							//So if its an SPNumberField and ShowAsPercentage is checked then the SP to client pct conversion
							//is different
							if (spItem.Fields[PERCENT_COMPLETE_ID] is SPFieldNumber && ((SPFieldNumber)spItem.Fields[PERCENT_COMPLETE_ID]).ShowAsPercentage)
							{
								item.percentComplete = item.percentComplete * 100;
							}
						}
						catch
						{
							item.percentComplete = -1;
							if (Common.THROW_ERR) throw;
						}
					}
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//AssignedTo
				try
				{
					// assignedTo receives the login and Resource the display name, both taken from
					// the field's id;#name value.
					item.assignedTo = null;
					item.Resource = null;
					ASSIGNED_TO_ID = GetFieldID(spItem, ASSIGNED_TO, ASSIGNED_TO_ID);
					if (!ASSIGNED_TO_ID.Equals(Guid.Empty))
					{
						item.assignedTo = GetUserLogin(spItem.ParentList.ParentWeb, spItem[ASSIGNED_TO_ID] + "");
						try
						{
							item.Resource = GetUserDisplayName(spItem.ParentList.ParentWeb, spItem[ASSIGNED_TO_ID] + "");
						}
						catch
						{
							item.Resource = null;
							if (Common.THROW_ERR) throw;
						}
					}
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//Description
				try
				{
					item.description = null;
					DESCRIPTION_ID = GetFieldID(spItem, DESCRIPTION, DESCRIPTION_ID);
					if (!DESCRIPTION_ID.Equals(Guid.Empty))
					{
						item.description = Common.GetXHTMLString(spItem[DESCRIPTION_ID] + "");
					}
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//TaskStatus
				try
				{
					// STATUS_ID is used as cached, without a GetFieldID check. If the read throws,
					// status keeps its previous value.
					item.status = spItem[STATUS_ID] + "";
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//ModifiedBy
				try
				{
					// The modified-by and created-by users are returned as login names.
					item.modifiedBy = GetUserLogin(spItem.ParentList.ParentWeb, spItem[MODIFIED_BY_ID] + "");
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//CreatedBy
				try
				{
					item.createdBy = GetUserLogin(spItem.ParentList.ParentWeb, spItem[CREATED_BY_ID] + "");
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//ModifiedOn
				try
				{
					item.modifiedOn = Common.ConvertToFullDateTimeString((DateTime)spItem[MODIFIED_DATE_ID]);
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//CreatedOn
				try
				{
					item.createdOn = Common.ConvertToFullDateTimeString((DateTime)spItem[CREATED_DATE_ID]);
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//Attachments
				try
				{
					item.attachments = spItem.Attachments.Count > 0;
				}
				catch
				{
					item.attachments = false;
					if (Common.THROW_ERR) throw;
				}

				//Link
				item.spItemID = spItem.ID;
				// The link is the web URL, a slash, the display form's URL, and ?ID= followed by
				// the item ID.
				item.spTaskLinkURL = spItem.ParentList.ParentWeb.Url + @"/" +
					spItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + spItem.ID;

				//ListID
				try
				{
					// The D format gives the hyphenated 32-digit form.
					item.spListID = spItem.ParentList.ID.ToString("D");
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//ListName
				try
				{
					item.spListName = spItem.ParentList.Title;
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//URL
				try
				{
					item.spSiteURL = spItem.ParentList.ParentWeb.Url;
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//Site Name
				try
				{
					item.spSiteName = spItem.ParentList.ParentWeb.Title;
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}

				//Error Message
				item.message = item.message ?? "";
			}
			catch (Exception ex)
			{
				// Errors outside the per-field guards are appended to any existing message.
				item.message = item.message + ex.Message;
				SPDiagnosticsService.Local.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
							 new SPDiagnosticsCategory("Elnerex", TraceSeverity.Monitorable, EventSeverity.Error),
							 TraceSeverity.Monitorable, MethodBase.GetCurrentMethod().Name + ":" + ex.ToString(), ex);
				if (Common.THROW_ERR) throw;
			}
		}

		/// <summary>
		/// Sets the priority text.
		/// </summary>
		/// <param name="SPObject">The SP object.</param>
		/// <param name="item">The item.</param>
		/// <param name="Action">The action.</param>
		private void SetPriorityText(object SPObject, TaskItem item, ServiceAction Action)
		{
			SPList sList = null;
			SPListItem sItem = null;

			try
			{
				// Add passes the list and Update passes the item; the item also supplies the
				// stored priority used for comparison.
				if (Action == ServiceAction.Add)
				{
					sList = (SPList)SPObject;
				}
				else
				{
					sItem = SPObject as SPListItem;
					sList = sItem.ParentList;
				}

				// Uses the cached PRIORITY_ID, which the caller resolved just before.
				SPFieldMultiChoice screenPrioFld = (SPFieldMultiChoice)(sList.Fields[PRIORITY_ID]);

				switch (Action)
				{
					case ServiceAction.Add:
						// Priority is numbered 1-N in the UI, where N is the number of choices in the dropdown.
						// When no priority is specified, 2 is used as the default.
						if (item.priority == -1 || item.priority == 0)
						{
							item.priority = 2;
						}
						else if (item.priority > screenPrioFld.Choices.Count)
						{
							// Numbers above the choice count abort the add: with three choices, 4
							// fails, while 3 gives the last choice.
							throw new Exception(Localization.GetResourceString("SendTask_InvalidPriority")
						.Replace("{0}", item.priority.ToString()).Replace("{1}", "1").Replace("{2}", screenPrioFld.Choices.Count.ToString()));
						}

						item.priorityText = screenPrioFld.Choices[item.priority - 1];
						break;


					case ServiceAction.Update:
						// The update caller skips this method when priority is -1, so this branch
						// is reached there with 0. A null priorityText throws here and ends in the
						// catch below.
						if (item.priority == -1 || item.priority == 0)
						{
							// If the priority text still matches the value in the list, skip the update
							if (item.priorityText.Equals(sItem[PRIORITY_ID] + ""))
							{
								item.priority = -1;
								item.priorityText = INVALID_PRIORITY;
							}
						}
						else if (item.priority > screenPrioFld.Choices.Count)
						{
							// An out-of-range update does not abort. The message and
							// UpdateItemFailure are set, and the sentinel leaves the stored
							// priority alone.
							item.message = Localization.GetResourceString("SendTask_InvalidPriority")
											.Replace("{0}", item.priority.ToString()).Replace("{1}", "1").Replace("{2}", screenPrioFld.Choices.Count.ToString());
							item.priority = -1;
							item.priorityText = INVALID_PRIORITY;
							item.errorCode = (int)ErrorCode.UpdateItemFailure;
						}
						else
						{
							item.priorityText = screenPrioFld.Choices[item.priority - 1];
						}
						break;
				}
			}
			catch
			{
				// Add rethrows so the item is not created. Update falls back to the stored text,
				// so the caller writes back the current value.
				item.priority = -1;
				if (Action == ServiceAction.Add)
				{
					throw;
				}
				else
				{
					if (sItem != null)
						item.priorityText = sItem[PRIORITY_ID] + "";
				}
			}
		}

		/// <summary>
		/// Sets the status.
		/// </summary>
		/// <param name="status">The status.</param>
		/// <param name="percentComplete">The percent complete.</param>
		/// <returns></returns>
		private string SetStatus(string status, double percentComplete)
		{
			// An explicit status wins. Otherwise percentComplete is treated as a fraction and
			// scaled by 100: -1 or 0 give not started, 1 gives complete, values strictly between
			// give in progress, and anything else gives null. For example, 0.4 becomes 40 and maps
			// to in progress.
			if (string.IsNullOrEmpty(status))
			{
				if (percentComplete == -1) return SPResource.GetString("WorkflowTaskStatusNotStarted");
				percentComplete = percentComplete * 100;
				if (percentComplete == 0)
				{
					return SPResource.GetString("WorkflowTaskStatusNotStarted");
				}
				else if (percentComplete == 100)
				{
					return SPResource.GetString("WorkflowTaskStatusComplete");
				}
				else if (percentComplete > 0 && percentComplete < 100)
				{
					return SPResource.GetString("WorkflowTaskStatusInProgress");
				}
				else
				{
					return null;
				}
			}
			else return status;
		}

		/// <summary>
		/// Assigns the field display IDs.
		/// </summary>
		/// <param name="List">The list.</param>
		private void AssignFieldDisplayIDs(SPList List)
		{
			try
			{
				// Resolves every cached ID by internal name from one list. The first field the
				// list lacks makes GetField throw, which leaves the later IDs as they were.
				TITLE_ID = List.Fields.GetField(TITLE).Id;
				DESCRIPTION_ID = List.Fields.GetField(DESCRIPTION).Id;
				START_DATE_ID = List.Fields.GetField(START_DATE).Id;
				DUE_DATE_ID = List.Fields.GetField(DUE_DATE).Id;
				PERCENT_COMPLETE_ID = List.Fields.GetField(PERCENT_COMPLETE).Id;
				ASSIGNED_TO_ID = List.Fields.GetField(ASSIGNED_TO).Id;
				PRIORITY_ID = List.Fields.GetField(PRIORITY).Id;
				CREATED_BY_ID = List.Fields.GetField(CREATED_BY).Id;
				MODIFIED_BY_ID = List.Fields.GetField(MODIFIED_BY).Id;
				CREATED_DATE_ID = List.Fields.GetField(CREATED_DATE).Id;
				MODIFIED_DATE_ID = List.Fields.GetField(MODIFIED_DATE).Id;
				STATUS_ID = List.Fields.GetField(STATUS).Id;
				END_DATE_ID = List.Fields.GetField(END_DATE).Id;
			}
			catch (Exception ex)
			{
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
			}
		}

		/// <summary>
		/// Gets list item field display ID.
		/// </summary>
		/// <param name="Item">The item.</param>
		/// <param name="FieldName">The field name.</param>
		/// <param name="FieldID">The field ID.</param>
		/// <returns></returns>
		private Guid GetFieldID(SPListItem Item, string FieldName, Guid FieldID)
		{
			try
			{
				// Returns the given ID when the item's fields contain it. A lookup that throws
				// falls back to the field with the given internal name, but only when THROW_ERR is
				// off. Guid.Empty signals that neither was found, and callers treat it as a
				// missing field.
				if (Item.Fields[FieldID] != null)
				{
					return FieldID;
				}
			}
			catch
			{
				if (Common.THROW_ERR) throw;
				try
				{
					return Item.Fields.GetField(FieldName).Id;
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}
			}

			return System.Guid.Empty;
		}

		/// <summary>
		/// Gets list item field display ID.
		/// </summary>
		/// <param name="List">The list.</param>
		/// <param name="FieldName">The field name.</param>
		/// <param name="FieldID">The field ID.</param>
		/// <returns></returns>
		private Guid GetFieldID(SPList List, string FieldName, Guid FieldID)
		{
			try
			{
				// Same rules as the item overload, checked against the list's fields.
				if (List.Fields[FieldID] != null)
				{
					return FieldID;
				}
			}
			catch
			{
				if (Common.THROW_ERR) throw;
				try
				{
					return List.Fields.GetField(FieldName).Id;
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}
			}

			return System.Guid.Empty;
		}

		private SPListItem GetSPListItem(SPList spList, int spItemID)
		{
			try
			{
				// Returns null instead of throwing when THROW_ERR is off.
				return spList.GetItemById(spItemID);
			}
			catch (Exception)
			{
				if (Common.THROW_ERR) throw;
				return null;
			}
		}

		private void AssignTasksToCollection(SPList spList, string Query, Collection<CSPTask> tasks, list _list)
		{
			// Recursive scope includes items inside folders. The throttle override and the
			// 2000-row limit allow up to 2000 items per list in one query.
			SPQuery squery = new SPQuery();
			squery.ViewAttributes = "Scope=\"Recursive\"";
			squery.QueryThrottleMode = SPQueryThrottleOption.Override;
			squery.RowLimit = 2000;
			squery.Query = Query;

			SPUser currentUser = SPContext.Current.Web.CurrentUser;

			foreach (SPListItem _li in spList.GetItems(squery))
			{
				// SearchTasks runs this under elevated privileges, so each item is checked against
				// the real user taken from SPContext, and items that user cannot view are skipped.
				if (!_li.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems))
				{
					continue;
				}

				CSPTask task = CSPTask.GetCSPTask(_li);
				if (task.isSuccess)
				{
					if (!tasks.Contains(task))
					{
						tasks.Add(task);
						_list.isSuccess = true;
						_list.message = "";
					}
				}
				else
				{
					// A failed conversion sets the list's flag to false and appends
					// [title:ID:message]. A later success resets both, so the flag reflects the
					// last item handled.
					_list.isSuccess = false;
					_list.message += "[" + task.title + ":" + task.ID + ":" + task.message + "]";
				}
			}
		}

		#endregion

		#region Search
		/// <summary>
		/// Searches the tasks.
		/// </summary>
		/// <param name="query">The query.</param>
		/// <returns></returns>
		public Collection<CSPTask> SearchTasks(searchquery query)
		{
			Collection<CSPTask> tasks = new Collection<CSPTask>();

			bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;

			try
			{
				SPSecurity.CatchAccessDeniedException = false;
				filter filter = query.filter;

				List<site> sites = query.sites;

				#region Filter parameters
				string assignedMode = filter.assignedMode;
				string sAssignedTo = filter.assignedTo;
				string dueMode = filter.dueMode;
				int dateRange = filter.dateRange;
				string sPickedDate = filter.pickedDate;
				string priority = filter.priority;
				string keyword = filter.keyword;
				int searchIn = filter.searchIn;
				bool useCompletionRange = filter.useCompletionRange;
				// The completion bounds arrive as whole percentages and become fractions, so 25
				// becomes 0.25.
				double sCompletePercentFrom = filter.completePercentFrom / 100d;
				double sCompletePercentTo = filter.completePercentTo / 100d;
				#endregion

				SPList splist = null;
				Guid FieldID = Guid.Empty;
				// These variables live outside the per-site delegate and are shared by all of its
				// runs; each list resets them before use.
				bool catchAccessDeniedException_Session = false;
				string cQuery = "";

				ArrayList QueryConditionList = new ArrayList();

				foreach (site s in sites)
				{
					SPSecurity.CodeToRunElevated del = null;
					// The delegate runs under SPSecurity.RunWithElevatedPrivileges below, so
					// SPSite here opens with the application pool account. The caller's own rights
					// are checked explicitly through SPContext.Current, which still refers to the
					// request.
					del = delegate()
					{
						try
						{
							using (SPSite site = new SPSite(s.url))
							{
								catchAccessDeniedException_Session = site.CatchAccessDeniedException;
								// Access failures on this elevated site raise exceptions for the
								// handlers below; the finally restores the site's setting.
								site.CatchAccessDeniedException = false;
								FieldID = Guid.Empty;

								try
								{
									try
									{
										using (SPWeb spWeb = site.OpenWeb())
										{
											// Webs the caller cannot view are skipped without any
											// error entry.
											if (spWeb.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.ViewListItems))
											{
												spWeb.Lists.ListsForCurrentUser = true;
												SPListCollection tSPLists = spWeb.Lists;

												if (s.lists == null)
												{
													s.lists = GetAllListsFromWeb(spWeb);
												}

												foreach (list _list in s.lists)
												{
													try
													{
														try
														{
															splist = tSPLists[new Guid(_list.id)];
															// Lists that cannot be opened, or that the caller
															// cannot view, are skipped without an error entry.
															if (!splist.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.ViewListItems))
															{
																splist = null;
															}
														}
														catch (System.Threading.ThreadAbortException) { }
														catch (Exception) { splist = null; }

														if (splist is SPList)
														{
															// Conditions for one list are collected here and
															// combined below. A filter whose field the list
															// lacks throws, so that list is marked failed rather
															// than searched without the filter.
															QueryConditionList.Clear();
															FieldID = GetFieldID(splist, ASSIGNED_TO, SPBuiltInFieldId.AssignedTo);

															if (assignedMode == "myself" || assignedMode == "explicit")
															{
																if (FieldID.Equals(Guid.Empty))
																{
																	throw new Exception(Localization.GetResourceString("SearchTask_MissingField")
																		.Replace("{0}", ASSIGNED_TO));
																}
																GetAssignedToCondition(splist.Fields[FieldID], assignedMode, sAssignedTo, QueryConditionList);
															}

															if (dateRange != (int)DateRange.dateRange_Any)
															{
																FieldID = GetFieldID(splist, DUE_DATE, SPBuiltInFieldId.TaskDueDate);
																if (FieldID.Equals(Guid.Empty))
																{
																	throw new Exception(Localization.GetResourceString("SearchTask_MissingField")
																		.Replace("{0}", DUE_DATE));
																}
																GetDueDateCondition(splist.Fields[FieldID], dueMode, dateRange, sPickedDate, QueryConditionList);
															}

															if (!string.IsNullOrEmpty(priority))
															{
																FieldID = GetFieldID(splist, PRIORITY, SPBuiltInFieldId.Priority);
																if (FieldID.Equals(Guid.Empty))
																{
																	throw new Exception(Localization.GetResourceString("SearchTask_MissingField")
																		.Replace("{0}", PRIORITY));
																}
																GetPriorityFilter((SPFieldMultiChoice)splist.Fields[FieldID], priority, QueryConditionList);
															}

															if (useCompletionRange == true)
															{
																FieldID = GetFieldID(splist, PERCENT_COMPLETE, SPBuiltInFieldId.PercentComplete);
																if (FieldID.Equals(Guid.Empty))
																{
																	throw new Exception(Localization.GetResourceString("SearchTask_MissingField")
																		.Replace("{0}", PERCENT_COMPLETE));
																}
																GetPercentCompleteFilter(splist.Fields[FieldID], sCompletePercentFrom, sCompletePercentTo, QueryConditionList);
															}

															if (!string.IsNullOrEmpty(keyword))
															{
																GetKeywordFilter(splist, searchIn, keyword, QueryConditionList);
															}

															cQuery = "";
															// Multiple conditions are nested into binary And
															// elements: A, B and C give
															// <And>A<And>BC</And></And>. No conditions means no
															// Where clause, which returns every item up to the
															// row limit.
															if (QueryConditionList.Count > 0)
															{
																string andQuery = "";
																string andQueryEnd = "";
																if (QueryConditionList.Count == 1)
																{
																	andQuery = (string)QueryConditionList[0];
																}
																else
																{
																	for (int i = 0; i < QueryConditionList.Count - 1; i++)
																	{
																		andQuery = andQuery + @"<And>" + (string)QueryConditionList[i];
																		andQueryEnd += "</And>";
																	}
																	andQuery = andQuery + (string)QueryConditionList[QueryConditionList.Count - 1] + andQueryEnd;
																}
																cQuery = @"<Where>" + andQuery + "</Where>";
															}
															QueryConditionList.Clear();

															AssignTasksToCollection(splist, cQuery, tasks, _list);
														}
													}
													catch (System.Threading.ThreadAbortException ex)
													{
														_list.isSuccess = false;
														_list.message = ex.Message;
														if (Common.THROW_ERR) throw;
													}
													catch (System.IO.FileNotFoundException ex)
													{
														_list.isSuccess = false;
														_list.message = ex.Message;
														if (Common.THROW_ERR) throw;
													}
													catch (UnauthorizedAccessException ex)
													{
														_list.isSuccess = false;
														_list.message = ex.Message;
														if (Common.THROW_ERR) throw;
													}
													catch (Exception ex)
													{
														// Unexpected list errors are also written to the
														// event log with the list's default view URL.
														_list.isSuccess = false;
														_list.message = ex.Message;
														if (splist is SPList)
														{
															EventProvider.WriteWarning("Searching topics for '{0}' failed with an exception. Details below.\r\n{1}"
																.Replace("{0}", splist.DefaultViewUrl)
																.Replace("{1}", ex.ToString()), LogMessages.SVC_ERROR_EVENTID);
														}

														if (Common.THROW_ERR) throw;
													}
												}
											}
										}
									}
									catch (System.IO.FileNotFoundException)
									{
										// Web-level failures are returned as error entries inside
										// the task collection itself.
										CSPTask task = new CSPTask();
										task.isSuccess = false;
										task.message = Localization.GetResourceString("SendTasks_InvalidWeb");
										tasks.Add(task);
										if (Common.THROW_ERR) throw;
									}
									catch (UnauthorizedAccessException)
									{
										CSPTask task = new CSPTask();
										task.isSuccess = false;
										task.message = Localization.GetResourceString("SendTasks_NoAccess");
										tasks.Add(task);
										if (Common.THROW_ERR) throw;
									}
									catch (Exception ex)
									{
										CSPTask task = new CSPTask();
										task.isSuccess = false;
										task.message = ex.Message;
										tasks.Add(task);
										Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
										if (Common.THROW_ERR) throw;
									}
								}
								finally
								{
									site.CatchAccessDeniedException = catchAccessDeniedException_Session;
								}
							}
						}
						catch (System.IO.FileNotFoundException)
						{
							CSPTask task = new CSPTask();
							task.isSuccess = false;
							task.message = Localization.GetResourceString("SendTasks_InvalidWeb");
							tasks.Add(task);
							if (Common.THROW_ERR) throw;
						}
						catch (Exception ex)
						{
							CSPTask task = new CSPTask();
							task.isSuccess = false;
							task.message = ex.Message;
							tasks.Add(task);
							if (Common.THROW_ERR) throw;
						}
					};

					try
					{
						if (del is SPSecurity.CodeToRunElevated)
							SPSecurity.RunWithElevatedPrivileges(del);
					}
					catch (System.IO.FileNotFoundException ex)
					{
						// Errors escaping the elevated block become error tasks carrying an
						// ErrorCode; a site that is not found is reported as CrossDomain with its
						// URL.
						AddErrorTask(tasks, Localization.GetResourceString("Search_RefreshFailed").Replace("{0}", s.url), (int)ErrorCode.CrossDomain);
						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
					}
					catch (UnauthorizedAccessException ex)
					{
						AddErrorTask(tasks, Localization.GetResourceString("SendTask_NoAccess"), (int)ErrorCode.AccessIssue);
						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
					}
					catch (Exception ex)
					{
						EventProvider.WriteWarning("Searching topics for '{0}' failed with an exception. Details below.\r\n{1}"
							.Replace("{0}", s.url)
							.Replace("{1}", ex.ToString()), LogMessages.SVC_ERROR_EVENTID);
						if (Common.THROW_ERR) throw;
					}
				}
			}
			catch (Exception ex)
			{
				AddErrorTask(tasks, ex.Message, (int)ErrorCode.Unknown);
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
			}
			finally
			{
				query = null;
				SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
			}

			return tasks;
		}

		/// <summary>
		/// Error entries share the result collection with real tasks and are recognised by
		/// isSuccess false.
		/// </summary>
		private void AddErrorTask(Collection<CSPTask> tasks, string message, int errorCode)
		{
			CSPTask task = new CSPTask();
			task.isSuccess = false;
			task.message = message;
			task.errorCode = errorCode;
			tasks.Add(task);
		}

		private void GetAssignedToCondition(SPField AssignedToField, string assignedMode, string sAssignedTo, ArrayList QueryConditionList)
		{
			// In myself mode, the field's lookup ID is compared with the caller's ID in the web's
			// user list; LookupId='true' makes CAML match on user IDs instead of names.
			if (assignedMode == "myself")
			{
				try
				{
					QueryConditionList.Add(@"<Eq><FieldRef ID='" + AssignedToField.Id + @"' LookupId='true' /><Value Type='" +
						AssignedToField.TypeAsString + "'>" + AssignedToField.ParentList.ParentWeb.AllUsers[SPContext.Current.Web.CurrentUser.LoginName].ID +
						"</Value></Eq>");
				}
				catch
				{
					if (Common.THROW_ERR) throw;
				}
			}
			else if (assignedMode == "explicit")
			{
				SPUser _user = null;
				ArrayList users = new ArrayList();

				// An email is looked up directly, and a login containing a backslash goes through
				// EnsureUser, which adds the account to the web if needed. Anything else, or a
				// failed lookup, falls back to the name search.
				if (sAssignedTo.Contains("@"))
				{
					try
					{
						SPUserCollection spUsers = AssignedToField.ParentList.ParentWeb.AllUsers;
						_user = spUsers.GetByEmail(sAssignedTo);
						spUsers = null;
					}
					catch (Exception) { if (Common.THROW_ERR) throw; }
				}
				else if (sAssignedTo.Contains("\\"))
				{
					try
					{
						_user = AssignedToField.ParentList.ParentWeb.EnsureUser(sAssignedTo);
					}
					catch (Exception) { if (Common.THROW_ERR) throw; }
				}

				if (_user is SPUser)
				{
					users.Add(_user.ID);
				}

				if (users.Count == 0)
				{
					// Scans up to 2000 entries of the site user list for names containing the
					// text, ignoring case; ops would match both Ops Team and Devops.
					SPQuery spQuery = new SPQuery();
					spQuery.RowLimit = 2000;
					spQuery.ViewAttributes = "Scope=\"Recursive\"";
					SPListItemCollection spUserInfoList = AssignedToField.ParentList.ParentWeb.SiteUserInfoList.GetItems(spQuery);

					foreach (SPListItem item in spUserInfoList)
					{
						if (item.Name.ToLower().Contains(sAssignedTo.ToLower()))
						{
							users.Add(item.ID);
						}
					}
					spQuery = null;
				}

				if (users.Count == 0)
				{
					// No match fails the whole list's search with an invalid-resource message.
					throw new Exception(sAssignedTo + ":" + Localization.GetResourceString("SendTask_InvalidResource"));
				}

				string condition="", conditionEnd="";
				if (users.Count == 1)
				{
					condition = @"<Eq><FieldRef  ID='" + AssignedToField.Id + @"' LookupId='true' /><Value Type='" +
						AssignedToField.TypeAsString + "'>" + users[0] + "</Value></Eq>";

				}
				else
				{
					// Several users are ORed with the same nesting as the And chain: IDs 5, 9 and
					// 14 give <Or>Eq5<Or>Eq9 Eq14</Or></Or>.
					for (int i = 0; i < users.Count - 1; i++)
					{
						condition = condition + @"<Or><Eq><FieldRef  ID='" + AssignedToField.Id + @"' LookupId='true' /><Value Type='" +
						AssignedToField.TypeAsString + "'>" + users[i] + "</Value></Eq>";

						conditionEnd += "</Or>";
					}
					condition = condition + @"<Eq><FieldRef  ID='" + AssignedToField.Id + @"' LookupId='true' /><Value Type='" +
						AssignedToField.TypeAsString + "'>" + users[users.Count - 1] + "</Value></Eq>" + conditionEnd;
				}

				QueryConditionList.Add(condition);

				users.Clear();
				users = null;
			}
		}

		private void GetDueDateCondition(SPField DueDateField, string dueMode, int dateRange, string sPickedDate, ArrayList QueryConditionList)
		{
			DateTime DueDate;
			string tempdate;
			// A picked date is used only in relativeToPickedDate mode and only when it is
			// non-empty; otherwise the range is computed from today. The date is XML-escaped
			// because it goes straight into the CAML.
			if (dueMode == "relativeToPickedDate" && !string.IsNullOrEmpty(sPickedDate))
			{
				sPickedDate = SecurityElement.Escape(sPickedDate);
				switch (dateRange)
				{
					case (int)DateRange.On:
						// IncludeTimeValue='FALSE' compares the date part only.
						QueryConditionList.Add(@"<Eq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Eq>");
						break;
					case (int)DateRange.NotOn:
						QueryConditionList.Add(@"<Gt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Gt>");
						break;
					case (int)DateRange.After:
						QueryConditionList.Add(@"<Geq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Geq>");
						break;
					case (int)DateRange.Before:
						QueryConditionList.Add(@"<Lt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Lt>");
						break;
					case (int)DateRange.notAfter:
						QueryConditionList.Add(@"<Leq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + sPickedDate + "</Value></Leq>");
						break;
				}
			}
			else
			{
				DueDate = DateTime.MinValue;
				tempdate = "";
				switch (dateRange)
				{
					case (int)DateRange.lastMonth:
						DueDate = DateTime.Today.AddMonths(-1);
						// Month bounds are built as year-month-01 text without zero padding. Last
						// month spans from the first of the previous month up to, but not
						// including, the first of the current one.
						tempdate = DueDate.Year + "-" + DueDate.Month + "-01";
						DueDate = DateTime.Today;
						QueryConditionList.Add(@"<Geq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + tempdate + "</Value></Geq>");
						tempdate = DueDate.Year + "-" + DueDate.Month + "-01";
						QueryConditionList.Add(@"<Lt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + tempdate + "</Value></Lt>");
						break;

					case (int)DateRange.lastWeek:
						// Weeks start at Common.GetFirstDayOfWeek; last week is the seven days
						// before that day.
						DueDate = Common.GetFirstDayOfWeek();
						QueryConditionList.Add(@"<Lt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DueDate) + "</Value></Lt>");
						DueDate = DueDate.AddDays(-7);
						QueryConditionList.Add(@"<Geq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DueDate) + "</Value></Geq>");
						break;

					case (int)DateRange.overdue:
						QueryConditionList.Add(@"<Lt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Lt>");
						break;

					case (int)DateRange.overdueByToday:
						QueryConditionList.Add(@"<Leq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Leq>");
						break;

					case (int)DateRange.yesterday:
						QueryConditionList.Add(@"<Eq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today.AddDays(-1)) + "</Value></Eq>");
						break;

					case (int)DateRange.today:
						QueryConditionList.Add(@"<Eq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Eq>");
						break;

					case (int)DateRange.tomorrow:
						QueryConditionList.Add(@"<Eq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today.AddDays(1)) + "</Value></Eq>");
						break;

					case (int)DateRange.todayAndFuture:
						QueryConditionList.Add(@"<Geq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Geq>");
						break;

					case (int)DateRange.futureByToday:
						QueryConditionList.Add(@"<Gt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DateTime.Today) + "</Value></Gt>");
						break;

					case (int)DateRange.thisWeek:
						DueDate = Common.GetFirstDayOfWeek();
						QueryConditionList.Add(@"<Geq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DueDate) + "</Value></Geq>");
						DueDate = DueDate.AddDays(7);
						QueryConditionList.Add(@"<Lt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DueDate) + "</Value></Lt>");
						break;

					case (int)DateRange.nextWeek:
						DueDate = Common.GetFirstDayOfWeek().AddDays(7);
						QueryConditionList.Add(@"<Geq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DueDate) + "</Value></Geq>");
						DueDate = DueDate.AddDays(7);
						QueryConditionList.Add(@"<Lt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + Common.ConvertToShortDateTimeString(DueDate) + "</Value></Lt>");
						break;

					case (int)DateRange.thisMonth:
						DueDate = DateTime.Today;
						// This month spans the first of the current month up to the first of the
						// next, exclusive; next month shifts both bounds by one month.
						tempdate = DueDate.Year + "-" + DueDate.Month + "-01";
						QueryConditionList.Add(@"<Geq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + tempdate + "</Value></Geq>");
						DueDate = DateTime.Today.AddMonths(1);
						tempdate = DueDate.Year + "-" + DueDate.Month + "-01";
						QueryConditionList.Add(@"<Lt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + tempdate + "</Value></Lt>");
						break;

					case (int)DateRange.nextMonth:
						DueDate = DateTime.Today.AddMonths(1);
						tempdate = DueDate.Year + "-" + DueDate.Month + "-01";
						QueryConditionList.Add(@"<Geq><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + tempdate + "</Value></Geq>");
						DueDate = DateTime.Today.AddMonths(2);
						tempdate = DueDate.Year + "-" + DueDate.Month + "-01";
						QueryConditionList.Add(@"<Lt><FieldRef ID='" + DueDateField.Id +
							@"' /><Value " + @"IncludeTimeValue='FALSE' " + "Type='" + DueDateField.TypeAsString + "'>" + tempdate + "</Value></Lt>");
						break;
				}
			}
		}

		private void GetPriorityFilter(SPFieldMultiChoice PriorityField, string priority, ArrayList QueryConditionList)
		{
			try
			{
				// Matches the choice text exactly; the text is escaped for XML.
				QueryConditionList.Add(@"<Eq><FieldRef ID='" + PriorityField.Id + @"' /><Value Type='" +
						PriorityField.TypeAsString + "'>" + SecurityElement.Escape(priority) + "</Value></Eq>");
			}
			catch
			{
				throw new Exception(Localization.GetResourceString("SendTask_InvalidPriority").Replace("{0}", priority.ToString()).Replace("{1}", PriorityField.Choices.Count.ToString()));
			}
		}

		private void GetPercentCompleteFilter(SPField PercentCompleteField, double sCompletePercentFrom, double sCompletePercentTo, ArrayList QueryConditionList)
		{
			double completePercentFrom = sCompletePercentFrom;
			double completePercentTo = sCompletePercentTo;

			// The bounds arrive as fractions. Fields that are not SPFieldNumber get them back as
			// whole percentages, so 0.25 and 0.8 become 25 and 80.
			if ((PercentCompleteField is SPFieldNumber) == false)
			{
				completePercentTo = sCompletePercentTo * 100;
				completePercentFrom = sCompletePercentFrom * 100;
			}

			// A lower bound of 0 also matches empty cells, giving IsNull OR (>= 0 AND <= upper).
			// Otherwise separate Geq and Leq conditions are added and later ANDed with the rest.
			// Numbers are written in invariant culture, so the decimal separator is always a
			// point.
			if (sCompletePercentFrom == 0)
			{
				string query = @"<Or><IsNull><FieldRef ID='" + PercentCompleteField.Id + @"' /></IsNull><And>" +
					@"<Geq><FieldRef ID='" + PercentCompleteField.Id + @"' /><Value Type='" + PercentCompleteField.TypeAsString + "'>0</Value></Geq>" +
					@"<Leq><FieldRef ID='" + PercentCompleteField.Id + @"' /><Value Type='" + PercentCompleteField.TypeAsString + @"'>" +
					Convert.ToString(completePercentTo, CultureInfo.InvariantCulture) + "</Value></Leq></And></Or>";
				QueryConditionList.Add(query);
			}
			else
			{
				QueryConditionList.Add(@"<Geq><FieldRef ID='" + PercentCompleteField.Id + @"' /><Value Type='" +
					PercentCompleteField.TypeAsString + @"'>" +
					Convert.ToString(completePercentFrom, CultureInfo.InvariantCulture) + "</Value></Geq>");

				QueryConditionList.Add(@"<Leq><FieldRef ID='" + PercentCompleteField.Id + @"' /><Value Type='" +
					PercentCompleteField.TypeAsString + @"'>" +
					Convert.ToString(completePercentTo, CultureInfo.InvariantCulture) + "</Value></Leq>");
			}
		}

		private void GetKeywordFilter(SPList splist, int searchIn, string keyword, ArrayList QueryConditionList)
		{
			Guid FieldID = Guid.Empty;
			// Escaped once for XML before being placed in any Contains condition.
			keyword = SecurityElement.Escape(keyword);

			switch (searchIn)
			{
				case (int)searchIn_Constants.description:
					FieldID = GetFieldID(splist, DESCRIPTION, SPBuiltInFieldId.Body);
					if (FieldID.Equals(Guid.Empty))
					{
						throw new Exception(Localization.GetResourceString("SearchTask_MissingField")
							.Replace("{0}", DESCRIPTION));
					}
					QueryConditionList.Add(@"<Contains><FieldRef ID='" + FieldID + @"' /><Value Type='Note'>" +
						keyword + "</Value></Contains>");
					break;

				case (int)searchIn_Constants.title:
					QueryConditionList.Add(@"<Contains><FieldRef ID='" + SPBuiltInFieldId.Title +
						@"' /><Value Type='Text'>" + keyword + "</Value></Contains>");
					break;

				case (int)searchIn_Constants.allTextFields:
					FieldID = GetFieldID(splist, DESCRIPTION, SPBuiltInFieldId.Body);
					ArrayList tempQuery = new ArrayList();
					string[] types = null;
					try
					{
						// The textSearchTypes app setting lists field type names separated by
						// commas, such as Text,Note. Every visible, writable field of those types
						// gets a Contains condition, and these are ORed together. Without the
						// setting, the Split fails and is traced, and no keyword condition is
						// added.
						types = System.Configuration.ConfigurationManager.AppSettings["textSearchTypes"].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
						foreach (SPField field in splist.Fields)
						{
							if (field.Hidden == false && field.ReadOnlyField == false && types.Contains(field.TypeAsString))
							{
								tempQuery.Add(@"<Contains><FieldRef ID='" + field.Id + @"' /><Value Type='" + field.TypeAsString + "'>" + keyword + "</Value></Contains>");
							}
						}

						if (tempQuery.Count > 0)
						{
							string query = "";
							string queryEnd = "";
							if (tempQuery.Count == 1)
							{
								query = (string)tempQuery[0];
							}
							else
							{
								for (int i = 0; i < tempQuery.Count - 1; i++)
								{
									query = query + @"<Or>" + (string)tempQuery[i];
									queryEnd += "</Or>";
								}
								query = query + (string)tempQuery[tempQuery.Count - 1] + queryEnd;
							}
							QueryConditionList.Add(query);
						}
					}
					catch (Exception ex)
					{
						Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
						if (Common.THROW_ERR) throw;
					}

					tempQuery.Clear();
					tempQuery = null;
					break;
			}
		}
		#endregion

		#region Misc Methods

		/// <summary>
		///Get all supported lists from an SPWeb
		/// </summary>
		/// <param name="spWeb">SPWeb reference</param>
		/// <returns>list of supported lists</returns>
		private List<list> GetAllListsFromWeb(SPWeb spWeb)
		{
			SPListCollection spLists = spWeb.Lists;
			List<list> lists = new List<list>();
			SPUser currentUser = SPContext.Current.Web.CurrentUser;

			foreach (SPList sp_list in spLists)
			{
				// Only Tasks and Gantt lists the caller can view are returned, whereas GetTasks
				// also accepts admin and timeline task lists. Each entry starts unsuccessful with
				// an empty message until the search sets it.
				if ((sp_list.BaseTemplate == SPListTemplateType.Tasks || sp_list.BaseTemplate == SPListTemplateType.GanttTasks) &&
					sp_list.DoesUserHavePermissions(currentUser, SPBasePermissions.ViewListItems))
				{
					list _list = new list();
					_list.id = sp_list.ID.ToString();
					_list.isSuccess = false;
					_list.message = "";
					_list.name = sp_list.Title;
					lists.Add(_list);
				}
			}

			return lists;
		}

		/// <summary>
		/// Determines whether [is item in current web application] [the specified item].
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>
		/// 	<c>true</c> if [is item in current web application] [the specified item]; otherwise, <c>false</c>.
		/// </returns>
		private bool IsItemInCurrentWebApplication(TaskItem item)
		{
			try
			{
				// GetLeftPart(Authority) keeps the scheme, host and port, and the item URL must
				// begin with that followed by a slash. Items elsewhere are marked CrossDomain
				// here, and false is returned.
				string uri = new Uri(SPContext.Current.Web.Url).GetLeftPart(UriPartial.Authority);

				if (!item.spSiteURL.ToLower().StartsWith(uri.ToLower() + "/"))
				{
					item.isSuccess = false;
					item.errorCode = (int)ErrorCode.CrossDomain;
					item.message = Localization.GetResourceString("SendTask_CrossDomainItem");
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteTrace(MethodBase.GetCurrentMethod().Name, ex);
				if (Common.THROW_ERR) throw;
				return false;
			}
		}

		/// <summary>
		/// Adds any fields that are missing in SharePoint.
		/// </summary>
		/// <param name="itemCollection">TaskItems being updated.</param>
		private void AddMissingFieldInfo(TaskItems itemCollection, ServiceAction Action)
		{
			try
			{
				// With missing fields, the collection gets SPFieldMissing and a generic error. A
				// single missing field on update gets a specific message naming it and leaves
				// missingFields empty; otherwise every name is copied into missingFields.
				if (SPFieldMissingList.Count > 0)
				{
					itemCollection.errorCode = (int)ErrorCode.SPFieldMissing;
					itemCollection.error = Localization.GetResourceString("SendTask_InvalidField");

					itemCollection.missingFields = new List<string>();
					if (Action == ServiceAction.Update && SPFieldMissingList.Count == 1)
					{
						itemCollection.error = Localization.GetResourceString("UpdateTask_InvalidField").Replace("{0}", (string)SPFieldMissingList[0]);
					}
					else
					{
						foreach (string msg in SPFieldMissingList)
						{
							itemCollection.missingFields.Add(msg);
						}

					}
				}
			}
			finally
			{
				// The list is emptied and set to null on every path, so this instance cannot
				// record missing fields again.
				SPFieldMissingList.Clear();
				SPFieldMissingList = null;
			}
		}

		/// <summary>
		/// Adds any fields that are missing in SharePoint.
		/// </summary>
		/// <param name="item">Taskitem being updated.</param>
		private void AddMissingFieldInfo(TaskItem item, ServiceAction Action)
		{
			try
			{
				if (SPFieldMissingList.Count > 0)
				{
					item.errorCode = (int)ErrorCode.SPFieldMissing;
					string msg, missingFields;
					// Add appends the names as an HTML bullet list. Update appends one message
					// with the names joined by commas, such as Priority, Due Date.
					if (Action == ServiceAction.Add)
					{
						item.message += Localization.GetResourceString("SendTask_InvalidField");
						item.message += @"<ul>";
						foreach (object obj in SPFieldMissingList)
						{
							msg = (string)obj;
							item.message = item.message + @"<li>" + msg + @"</li>";
						}
						item.message += "</ul>";
					}
					else
					{
						missingFields = "";
						foreach (object obj in SPFieldMissingList)
						{
							msg = (string)obj;
							missingFields += string.IsNullOrEmpty(missingFields) ? msg : (", " + msg);
						}

						item.message += Localization.GetResourceString("UpdateTask_InvalidField").Replace("{0}", missingFields);
					}
				}
			}
			finally
			{
				SPFieldMissingList.Clear();
				SPFieldMissingList = null;
			}
		}

		#endregion

		#region Private Variables

		/// <summary>
		/// The cached field IDs start at the built-in IDs and are replaced with whatever GetFieldID
		/// resolves, so they follow the last list or item handled.
		/// </summary>
		private Guid TITLE_ID = SPBuiltInFieldId.Title;
		private Guid DESCRIPTION_ID = SPBuiltInFieldId.Body;
		private Guid START_DATE_ID = SPBuiltInFieldId.StartDate;
		private Guid DUE_DATE_ID = SPBuiltInFieldId.TaskDueDate;
		private Guid PERCENT_COMPLETE_ID = SPBuiltInFieldId.PercentComplete;
		private Guid ASSIGNED_TO_ID = SPBuiltInFieldId.AssignedTo;
		private Guid PRIORITY_ID = SPBuiltInFieldId.Priority;
		private Guid CREATED_BY_ID = SPBuiltInFieldId.Author;
		private Guid MODIFIED_BY_ID = SPBuiltInFieldId.Editor;
		private Guid CREATED_DATE_ID = SPBuiltInFieldId.Created;
		private Guid MODIFIED_DATE_ID = SPBuiltInFieldId.Modified;
		private Guid STATUS_ID = SPBuiltInFieldId.TaskStatus;
		private Guid END_DATE_ID = SPBuiltInFieldId.EndDate;
		private Guid NAME_ID = SPBuiltInFieldId.Name;

		/// <summary>
		/// Display names used in missing-field messages; all but TitleFieldTitle are read from
		/// localized resources when the instance is created.
		/// </summary>
		private string TitleFieldTitle = "Title";
		private string StatusFieldTitle = Localization.GetResourceString("SendTask_Status");
		private string PrioFieldTitle = Localization.GetResourceString("SendTask_Priority");
		private string StartDateFieldTitle = Localization.GetResourceString("SendTask_StartDate");
		private string DueDateFieldTitle = Localization.GetResourceString("SendTask_DueDate");
		private string PercentCompleteFieldTitle = Localization.GetResourceString("SendTask_PercentComplete");
		private string DescFieldTitle = Localization.GetResourceString("SendTask_Description");
		/// <summary>
		/// Filled by the add and update paths, then emptied and released by AddMissingFieldInfo.
		/// </summary>
		private ArrayList SPFieldMissingList = new ArrayList();

		/// <summary>
		/// Internal field names, which GetFieldID uses as its fallback lookup.
		/// </summary>
		private const string TITLE = "Title";
		private const string DESCRIPTION = "Body";
		private const string START_DATE = "StartDate";
		private const string DUE_DATE = "DueDate";
		private const string PERCENT_COMPLETE = "PercentComplete";
		private const string ASSIGNED_TO = "AssignedTo";
		private const string PRIORITY = "Priority";
		private const string CREATED_BY = "Author";
		private const string MODIFIED_BY = "Editor";
		private const string CREATED_DATE = "Created";
		private const string MODIFIED_DATE = "Modified";
		private const string STATUS = "Status";
		private const string END_DATE = "EndDate";
		private const string NAME = "Name";
		/// <summary>
		/// Sentinel priority text that tells the update path to leave the stored priority
		/// unchanged.
		/// </summary>
		private const string INVALID_PRIORITY = "MJ-INVALID-PRIORITY-TAG";
		#endregion
	}
}
