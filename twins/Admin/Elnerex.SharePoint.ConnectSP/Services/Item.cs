/*
 * Per-call WCF service that reports whether the current user may edit the list item at a given
 * absolute URL.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using Microsoft.SharePoint;

namespace Elnerex.SharePoint.ConnectSP.Services {
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Item : IItem {

        public bool HasEditPermissions(string itemurl) {
            bool canEdit = false;
            try {
                // The site and web opened from the item URL are disposed here. Any failure, such
                // as a URL that cannot be resolved to a list item, yields false.
                using (SPSite site = new SPSite(itemurl)) {
                    using (SPWeb web = site.OpenWeb()) {
                        SPListItem item = web.GetListItem(itemurl);
                        canEdit = item.DoesUserHavePermissions(SPBasePermissions.EditListItems);
                    }
                }
            } catch (Exception) {
                canEdit = false;
            }
            return canEdit;
        }
    }
}
