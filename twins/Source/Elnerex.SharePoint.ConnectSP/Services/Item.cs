/*
 * Reports whether the current user may edit the list item at a given full URL, by opening the site
 * and web from that URL and checking EditListItems on the item itself. Any failure, such as a URL
 * that does not resolve to a list item, is written to the SharePoint diagnostics log and gives
 * false.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Reflection;
using Microsoft.SharePoint.Administration;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class Item : IItem
    {
        public bool HasEditPermissions(string itemurl)
        {
            bool canEdit = false;

            try
            {
                using (SPSite site = new SPSite(itemurl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPListItem item = web.GetListItem(itemurl);
                        // The check runs for the user the SPSite was opened as, which here is the
                        // calling request's user because no user token is passed.
                        canEdit = item.DoesUserHavePermissions(SPBasePermissions.EditListItems);
                        
                    }
                }
            }
            catch (Exception ex)
            {
                canEdit = false;
                SPDiagnosticsService diagSvc = SPDiagnosticsService.Local;
                // Logs under the "Elnerex" category at Monitorable severity with the method name
                // and the full exception text; no exception leaves this method.
                diagSvc.WriteTrace(LogMessages.EXECUTION_ERROR_ID, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Monitorable, EventSeverity.Error),TraceSeverity.Monitorable, MethodBase.GetCurrentMethod().Name + ":" + ex.ToString(), ex);

            }

            return canEdit;
        }
    }
}
