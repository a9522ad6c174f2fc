/*
 * Feature receiver that expects its parent to be an SPWebService. Activation deletes any existing
 * ConnectSP resource-deployment and licensing job definitions by name, schedules a one-time
 * resource deployment job, clamps a future install date on the stored license to today, and
 * unregisters then registers the licensing timer job. Deactivation only unregisters the licensing
 * job. Each handler traces its start and end, and any failure is traced and rethrown so the
 * feature operation fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Elnerex.SharePoint.ConnectSP;

namespace Elnerex.SharePoint.ConnectSP.Features.ConnectSPAdmin
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("b4025d22-495d-48ae-80d3-da4dc9f53d45")]
    public class ConnectSPAdminEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// JobDefinitions is copied into a List first so that deleting jobs does not change the
        /// collection being enumerated. Matching uses the exact job name, so every definition with
        /// either name is removed.
        /// </summary>
        private void deleteJobDefinitions(SPWebService webService)
        {
            try
            {
                foreach (SPJobDefinition job in new System.Collections.Generic.List<SPJobDefinition>(webService.JobDefinitions))
                {
                    if (job.Name == "ConnectSP Resource Deployment Job" || job.Name == "ConnectSP Licensing Job")
                    {
                        job.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory(
                        "Elnerex",
                        TraceSeverity.Medium,
                        EventSeverity.Error),
                    TraceSeverity.Medium,
                    "There was an error trying to remove old Connect SP Resource Deployment jobs: " + e.Message,
                    e.StackTrace);
                throw;
            }

        }


        /// <summary>
        /// The LinkDemand requires the immediate caller to hold SharePoint object-model permission.
        /// </summary>
        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory(
                        "Elnerex",
                        TraceSeverity.Monitorable,
                        EventSeverity.Information),
                    TraceSeverity.Monitorable,
                    "ConnectSPAdmin.EventReceiver.FeatureActivated-Start");

                // Old job conflicts with scripts to add/remove library columns.
                var service = properties.Feature.Parent as SPWebService;
                // If the parent is not an SPWebService, no old jobs are removed and the job below
                // is built with a null service.
                if (service != null)
                    deleteJobDefinitions(service);

                // Lock type None takes no lock, so the job may run on each server where its
                // service is provisioned. The one-time schedule at DateTime.Now makes it due at
                // once, and Update stores the definition.
                ConnectSPResourceDeploymentJob job = new ConnectSPResourceDeploymentJob("ConnectSP Resource Deployment Job", service, null, SPJobLockType.None) {Schedule = new SPOneTimeSchedule(DateTime.Now)};
                job.Update();

                // need to make sure the installation date isn't in the future - will cause problems with license expiration date calc
                ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense();
                if (license.DateInstalled > DateTime.Today)
                {
                    license.DateInstalled = DateTime.Today;
                    license.Update();
                }

                // This runs after the name-based deletion above, which also matched the licensing
                // job, and it unregisters before registering again.
                ConnectSPLicense.UnregisterLicensingTimerJob(properties.Feature.Parent as SPWebService);
                ConnectSPLicense.RegisterLicensingTimerJob(properties.Feature.Parent as SPWebService);

                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory(
                        "Elnerex",
                        TraceSeverity.Monitorable,
                        EventSeverity.Information),
                    TraceSeverity.Monitorable,
                    "ConnectSPAdmin.EventReceiver.FeatureActivated-End");
            }
            catch (Exception exception)
            {
                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory(
                        "Elnerex",
                        TraceSeverity.Medium,
                        EventSeverity.Error),
                    TraceSeverity.Medium,
                    "There was an error in Connect SP Admin Feature Activation: " + exception.Message,
                    exception.StackTrace);
                // Rethrowing after the trace makes the activation itself fail.
                throw;
            }
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            //Remove registered job definitions here.
            try
            {
                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory(
                        "Elnerex",
                        TraceSeverity.Monitorable,
                        EventSeverity.Information),
                    TraceSeverity.Monitorable,
                    "ConnectSPAdmin.EventReceiver.FeatureDeActivating-Start");

                // Only the licensing job is unregistered here; the resource deployment job
                // definition is not touched.
                ConnectSPLicense.UnregisterLicensingTimerJob(properties.Feature.Parent as SPWebService);

                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory(
                        "Elnerex",
                        TraceSeverity.Monitorable,
                        EventSeverity.Information),
                    TraceSeverity.Monitorable,
                    "ConnectSPAdmin.EventReceiver.FeatureDeActivating-End");
            }
            catch (Exception exception)
            {
                SPDiagnosticsService.Local.WriteTrace(
                    0,
                    new SPDiagnosticsCategory(
                        "Elnerex",
                        TraceSeverity.Medium,
                        EventSeverity.Error),
                    TraceSeverity.Medium,
                    "There was an error in Connect SP Admin Feature Deactivation: " + exception.Message,
                    exception.StackTrace);
                throw;
            }
        }


        /// <summary>
        /// Install and uninstall do no work, but they carry the same permission demand as the other
        /// overrides.
        /// </summary>
        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
