/*
 * Registers and removes web.config changes for a SharePoint web application when this feature is
 * activated or deactivated. On activation, the entries in the static Modifications array are added
 * to the web application's modification collection. The collection is then persisted with Update
 * and pushed out with ApplyWebConfigModifications. On deactivation, every entry whose Owner equals
 * WebConfigModificationOwner is collected and removed, followed by the same persist-and-apply
 * pair. The owner string links the two paths: entries are found for removal only because each one
 * in Modifications carries it. Both receivers do nothing when the feature's parent is not an
 * SPWebApplication, and both trace and rethrow any failure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using System.Collections.ObjectModel;
using System.Linq;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("0acc70c9-4f61-4ac3-aeb3-ece4be1799b9")]
    public class ConnectSPEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Owner tag stamped on each entry in Modifications and later matched by
        /// RemoveWebConfigModificationsByOwner; changing it would leave entries added under the old
        /// value behind on deactivation.
        /// </summary>
        private const string WebConfigModificationOwner = "Elnerex.SharePoint.ConnectSP";

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Any exception is written to the ULS trace at Unexpected severity and then rethrown
            // with a bare throw, so the original stack is kept and activation fails instead of
            // appearing to succeed.
            try {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.EventReceiver.FeatureActivated-Start");
            // The as-cast yields null for any parent that is not a web application, such as a site
            // collection, and in that case no web.config entries are touched.
            var webApp = properties.Feature.Parent as SPWebApplication;

            if (webApp != null)
            {
                AddWebConfigModifications(webApp, Modifications);
            }
                
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.EventReceiver.FeatureActivated-End");
            } catch (Exception e) {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, "There was an error in Connect SP Feature Activation: " + e.Message, e.StackTrace);
                throw;
            }
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.EventReceiver.FeatureDeactivating-Start");

            // Same scope rule as activation: only a web application parent leads to any removal.
            var webApp = properties.Feature.Parent as SPWebApplication;

            if (webApp != null)
            {
                // Removal is keyed on the owner string rather than on the Modifications array, so
                // any entry carrying this owner is removed, including ones not listed in the
                // current array.
                RemoveWebConfigModificationsByOwner(webApp, WebConfigModificationOwner);
            }
            
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.EventReceiver.FeatureDeactivating-End");
            } catch (Exception e) {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, "There was an error in Connect SP Feature Deactivation: " + e.Message, e.StackTrace);
                throw;
            }
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
        #region IIS WebConfig modifications

        /// <summary>
        /// List of Config Modifications that are required to run the Connect SP Mobile.
        /// This will be modified during the deployment / activation / deactivation of the feature
        /// </summary>
        private static readonly SPWebConfigModification[] Modifications =
            new[]
                {
                    new SPWebConfigModification
                        {
                        // All four entries carry this owner. Each Name is an XPath expression that
                        // SharePoint uses to find an existing node, so EnsureChildNode and
                        // EnsureAttribute keep a single copy on repeated activation instead of
                        // adding duplicates. Sequence 0 to 3 gives the order in which they are
                        // applied. The first two entries map *.mmap and *.xmmap requests to the
                        // same handler type, the third sets multipleSiteBindingsEnabled to true,
                        // and the fourth registers a module.
                        Owner = WebConfigModificationOwner,
                        Name = @"add[@name='mmapHandler']",
                        Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                        Path = @"configuration/system.webServer/handlers",
                        Sequence = 0,
                        Value =
                            @"<add name='mmapHandler' path='*.mmap' verb='*' type='Elnerex.SharePoint.ConnectSP.MmapHandler, Elnerex.SharePoint.ConnectSP.2010, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />"
                        },
                        new SPWebConfigModification
                        {
                            Owner = WebConfigModificationOwner,
                            Name = @"add[@name='xmmapHandler']",
                            Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                            Path = @"configuration/system.webServer/handlers",
                            Sequence = 1,
                            Value =
                            @"<add name='xmmapHandler' path='*.xmmap' verb='*' type='Elnerex.SharePoint.ConnectSP.MmapHandler, Elnerex.SharePoint.ConnectSP.2010, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />"
                       },
                       new SPWebConfigModification
                       {
                            Owner = WebConfigModificationOwner,
                            Name = @"multipleSiteBindingsEnabled",
                            Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute,
                            Path = @"configuration/system.serviceModel/serviceHostingEnvironment",
                            Sequence = 2,
                            Value = @"true"
                      },
                      new SPWebConfigModification
                      {
                            Owner = WebConfigModificationOwner,
                            Name = @"add[@name='MmapModule']",
                            Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                            Path = @"configuration/system.webServer/modules",
                            Sequence = 3,
                            Value =
                            @"<add name='MmapModule' type='Elnerex.SharePoint.ConnectSP.MmapModule, Elnerex.SharePoint.ConnectSP.2010, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />"
                      }
        };
                    /// <summary>
        /// Add in all the necessary web.config modifications
        /// </summary>
        private void AddWebConfigModifications(SPWebApplication webApp,
                                               IEnumerable<SPWebConfigModification> modifications)
        {
            // Entries are only queued in the collection here; nothing reaches web.config until the
            // apply call below.
            foreach (var modification in modifications)
            {
                webApp.WebConfigModifications.Add(modification);
            }

            // Update persists the changed collection, and ApplyWebConfigModifications then pushes
            // the registered entries into the web.config files.
            webApp.Update();
            webApp.WebService.ApplyWebConfigModifications();
        }

        private void RemoveWebConfigModificationsByOwner(SPWebApplication webApp, string owner)
        {

            // mods and webApp.WebConfigModifications are the same collection, and its Count is
            // read once before the loop.
            var mods = webApp.WebConfigModifications;
            // Matches are gathered into a separate collection first because removing from mods
            // inside the indexed loop would shift later entries down. For example, removing index
            // 1 of 4 moves the old index 2 to index 1, which the loop has already passed.
            var remove = new Collection<SPWebConfigModification>();

            // These lines only log the contents of the collection before any removal; they do not
            // change what is removed.
            Common.LogError("**************************");
            var modCount = mods.Count;
            Common.LogError("modification count:" + modCount);

            //iterate over the collection - it defaults to IEnumerable which doesn't behave nicely
            for (int i = 0; i < modCount; i++)
            {
                var modification = mods[i];
                // A null entry is logged and is never selected for removal.
                if (modification == null)
                {
                    Common.LogError("null modification found");
                }
                else
                {
                    Common.LogError(modification.Name + "\t" + modification.Owner);
                }

                //of the modifications - check to see if this is one of ours
                if (modification != null && modification.Owner == owner)
                {
                    // The owner comparison is an exact, case-sensitive string match.
                    remove.Add(modification);
                }
            }

            Common.LogError("**************************");

            // When nothing matches, neither Update nor ApplyWebConfigModifications runs, so
            // deactivating with no owned entries leaves the web application untouched.
            if (remove.Count > 0)
            {
                Common.LogError("found modifications to remove..." + remove.Count);
                foreach (var m in remove)
                {
                    Common.LogError("modification:" + m.Name);
                    webApp.WebConfigModifications.Remove(m);
                }

                Common.LogError("**************************");

                // As in AddWebConfigModifications, persisting comes before applying so that the
                // removals reach the web.config files.
                webApp.Update();
                webApp.WebService.ApplyWebConfigModifications();
            }

        }
        #endregion
    }
}
