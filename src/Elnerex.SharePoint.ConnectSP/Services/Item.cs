/*
 * Operations on one SharePoint list item addressed by its full URL: a check of the caller's edit
 * permission, and a write of field values. Each call gets a fresh instance, and each operation
 * opens and disposes its own SPSite and SPWeb. Errors go to the SharePoint diagnostic trace. The
 * permission check swallows them unless Common.THROW_ERR is set, while Update reports field and
 * save failures in the returned item's message.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Reflection;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Item : IItem
    {
        /// <summary>
        /// Opens the site and web from the item URL and asks SharePoint whether the calling user
        /// holds EditListItems on that item; any exception leaves the result false unless
        /// Common.THROW_ERR rethrows it.
        /// </summary>
        public bool HasEditPermissions(string itemurl)
        {
            bool hasEditPermissions = false;

            try
            {
                using (SPSite site = new SPSite(itemurl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPListItem item = web.GetListItem(itemurl);
                        hasEditPermissions = item.DoesUserHavePermissions(SPBasePermissions.EditListItems);
                    }
                }
            }
            catch (Exception ex)
            {
                SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;
                diagnosticsService.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
                                              new SPDiagnosticsCategory("Elnerex",
                                                                        TraceSeverity.Unexpected,
                                                                        EventSeverity.ErrorCritical),
                                              TraceSeverity.Unexpected,
                                              MethodBase.GetCurrentMethod().Name + ":" +
                                              ex, new object[] { ex });

                if (Common.THROW_ERR)
                    throw;
            }

            return hasEditPermissions;
        }

        public item Update(item item)
        {
            try
            {
                // With CatchAccessDeniedException off, an access-denied error is raised to this
                // code as an exception instead of being handled by SharePoint's own access-denied
                // redirect.
                SPSecurity.CatchAccessDeniedException = false;
                using (SPSite site = new SPSite(item.itemUrl))
                {
                    site.CatchAccessDeniedException = false;
                    using (SPWeb web = site.OpenWeb())
                    {
                        // Allows the write on this web without a form digest check; the finally
                        // block switches it back off even when the update fails.
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            SPListItem spItem = web.GetListItem(item.itemUrl);

                            // Each key in contents is written as a field value. A failing field
                            // stores "key: error" in item.message and the loop moves on, so only
                            // the last failing field is reported and the other fields are still
                            // saved.
                            foreach (string key in item.contents.Keys)
                            {
                                try
                                {
                                    spItem[key] = item.contents[key];
                                }
                                catch (Exception ex)
                                {
                                    item.message = key + ": " + ex.Message;

                                    if (Common.THROW_ERR)
                                        throw;
                                }
                            }

                            spItem.Update();
                        }
                        catch (Exception ex)
                        {
                            // Catches GetListItem and Update failures, and a field error rethrown
                            // under THROW_ERR, replacing message with the bare exception text.
                            item.message = ex.Message;

                            if (Common.THROW_ERR)
                                throw;
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }

                return item;
            }
            catch (Exception ex)
            {
                SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;
                diagnosticsService.WriteTrace(LogMessages.EXECUTION_ERROR_ID,
                                              new SPDiagnosticsCategory("Elnerex",
                                                                        TraceSeverity.Unexpected,
                                                                        EventSeverity.ErrorCritical),
                                              TraceSeverity.Unexpected,
                                              MethodBase.GetCurrentMethod().Name + ":" +
                                              ex, new object[] { ex });

                // Failures from outside the inner try, such as opening the site, and errors
                // rethrown under THROW_ERR are traced here and always rethrown.
                throw;
            }
        }
    }
}
