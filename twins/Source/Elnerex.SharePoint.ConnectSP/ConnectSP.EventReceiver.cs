/*
 * Registers two IIS handler entries in a web application's web.config when the feature is
 * activated there, and removes them on deactivation. Both entries carry one owner string, so
 * deactivation finds them again by that owner alone rather than by name. Each change is stored on
 * the SPWebApplication, saved with Update, then written to the servers' config files by
 * ApplyWebConfigModifications. Install, uninstall and upgrade only write trace messages. Errors in
 * activation and deactivation are traced and rethrown so SharePoint sees the failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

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
        const String ELNEREX = "Elnerex";
        /// <summary>
        /// Each entry uses EnsureChildNode. Path selects the handlers element, Name is the XPath
        /// used to find an existing child so the node is not added twice, and Value is the XML
        /// written. Sequence orders the two entries, 0 before 1. The static initializer can read
        /// WebConfigModificationOwner even though it is declared below, because that value is a
        /// compile-time constant.
        /// </summary>
        static readonly SPWebConfigModification[] Modifications =
            new[] {
                new SPWebConfigModification()
                 {
                     Owner = WebConfigModificationOwner,
                     Name = @"add[@name='mmapHandler']",
                     Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                     Path = "configuration/system.webServer/handlers",
                     Sequence = 0,
                     Value = @"<add name='mmapHandler' path='*.mmap' verb='GET' type='Elnerex.SharePoint.ConnectSP.MmapHandler, Elnerex.SharePoint.2013, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />"
                 },
                new SPWebConfigModification()
                {
                    Owner = WebConfigModificationOwner,
                    Name = @"add[@name='xmmapHandler']",
                    Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                    Path = "configuration/system.webServer/handlers",
                    Sequence = 1,
                    Value = @"<add name='xmmapHandler' path='*.xmmap' verb='GET' type='Elnerex.SharePoint.MmapHandler, Elnerex.SharePoint.2013, Version=1.0.0.0, Culture=neutral, PublicKeyToken=6346446dbb20e6e3' />"
                }
        };
        /// <summary>
        /// Shared key between activation and deactivation: removal picks up any modification on the
        /// web application whose Owner equals this string, so changing it would leave entries added
        /// under the old value in place.
        /// </summary>
        private const String WebConfigModificationOwner = "Elnerex.SharePoint";

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.FeatureActivated-Start");
                // Parent is an SPWebApplication only for a web-application-scoped feature; for any
                // other scope the cast yields null and no web.config change is made.
                var webApp = properties.Feature.Parent as SPWebApplication;
                if (webApp != null)
                {
                    AddWebConfigModifications(webApp, Modifications);
                }
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.FeatureActivated-End");
            }
            catch (Exception exception)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected,
                    "There was an error in Connect SP Feature Activation: " + exception.Message, exception.StackTrace);
                // A bare throw keeps the original stack trace and lets SharePoint report the
                // activation as failed after the error has been traced.
                throw;
            }
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.FeatureDeactivating-Start");
                var webApp = properties.Feature.Parent as SPWebApplication;
                if (webApp != null)
                {
                    RemoveWebConfigModificationsByOwner(webApp, WebConfigModificationOwner);
                }
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.FeatureDeactivating-End");
            }
            catch (Exception exception)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected,
                       "There was an error in Connect SP Feature Deactivation: " + exception.Message, exception.StackTrace);
                throw;
            }
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.FeatureInstalled");
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.FeatureUninstalling");
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(ELNEREX, TraceSeverity.Verbose, EventSeverity.Information), TraceSeverity.Verbose, "ConnectSP.FeatureUpgrading-Start");
        }

        #region Utility methods

        /// <summary>
        /// Adds every given entry to the web application's collection, saves the collection with
        /// Update, then calls ApplyWebConfigModifications so the changes reach web.config on the
        /// servers.
        /// </summary>
        private void AddWebConfigModifications(SPWebApplication webApp, IEnumerable<SPWebConfigModification> modifications)
        {
            foreach (var modification in modifications)
            {
                webApp.WebConfigModifications.Add(modification);
            }

            webApp.Update();
            webApp.WebService.ApplyWebConfigModifications();
        }

        /// <summary>
        /// Works in two passes: matching entries are first copied into a separate collection and
        /// only then removed, so the indexed loop never runs over a collection that is shrinking
        /// under it. With no match, nothing is updated or applied. Example: three entries, two of
        /// them with this owner, leave one entry and cause a single Update and apply.
        /// </summary>
        private void RemoveWebConfigModificationsByOwner(SPWebApplication webApp, string owner)
        {
            var currentModifications = webApp.WebConfigModifications;
            Collection<SPWebConfigModification> modificationsToRemove = new Collection<SPWebConfigModification>();
            int nrModifications = currentModifications.Count;
            for (int i = 0; i < nrModifications; i++)
            {
                SPWebConfigModification mod = currentModifications[i];
                // Null entries are skipped, and the owner test is ordinal, case-sensitive string
                // equality.
                if (mod != null && mod.Owner == owner) {modificationsToRemove.Add(mod);}
            }

            if (modificationsToRemove.Count > 0)
            {
                foreach (SPWebConfigModification mod in modificationsToRemove)
                {
                    webApp.WebConfigModifications.Remove(mod);
                }

                webApp.Update();
                webApp.WebService.ApplyWebConfigModifications();
            }
        }

        #endregion
    }

    /// <summary>
    /// Explicit values fix each member's integer, so a stored or sent number keeps its meaning if
    /// members are reordered: 0 is BlockAccess, 1 ReOpenAsReadOnly, 2 Continue.
    /// </summary>
    public enum RedirectAction
    {
        BlockAccess = 0,
        ReOpenAsReadOnly = 1,
        Continue = 2
    }
}
