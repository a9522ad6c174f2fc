/*
 * Manages the timer jobs of a feature whose parent is an SPWebService. Activation deletes any
 * existing jobs with the two names used here, schedules a one-time resource deployment job for
 * now, and pulls a future license install date back to today. It then registers a daily licensing
 * job. Deactivation deletes both named jobs, while install, uninstall and upgrade only write
 * traces. Activation and deactivation errors are traced to ULS and rethrown, so SharePoint reports
 * the feature action as failed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Security.Principal;
using System.Collections;
using System.Collections.Generic;
using Elnerex.SharePoint.ConnectSP;

namespace Elnerex.SharePoint.Features.ConnectSPAdmin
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
        /// LinkDemand requires the immediate caller to hold SharePoint object model permission.
        /// </summary>
        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                Trace.WriteTrace("ConnectSPAdmin.FeatureActivated-Start");

                //SETUP: Creates a timerjob to check when the license will expire
                SPWebService webService = properties.Feature.Parent as SPWebService;
                // When the parent is not an SPWebService, the cast yields null and
                // addJobDefinitions returns without changes.
                addJobDefinitions(webService);

                Trace.WriteTrace("ConnectSPAdmin.FeatureActivated-End");
            }
            catch (Exception ex)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Medium, EventSeverity.Error), TraceSeverity.Medium, "There was an error in MindManager Server Admin Feature Activation: " + ex.Message, ex.StackTrace);

                throw;
            }
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                Trace.WriteTrace("ConnectSPAdmin.FeatureDeActivating-Start");

                SPWebService webService = properties.Feature.Parent as SPWebService;
                // This path has no null check. A null webService makes deleteJobDefinitions throw,
                // and the error is traced and rethrown below.
                deleteJobDefinitions(webService);

                Trace.WriteTrace("ConnectSPAdmin.FeatureDeActivating-End");
            }
            catch (Exception ex)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Medium, EventSeverity.Error), TraceSeverity.Medium, "There was an error in MindManager Server Admin Feature Deactivation: " + ex.Message, ex.StackTrace);

                throw;
            }
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            Trace.WriteTrace("ConnectSPAdmin.FeatureInstalled-Start");
            Trace.WriteTrace("ConnectSPAdmin.FeatureInstalled-End");
        }


        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            Trace.WriteTrace("ConnectSPAdmin.FeatureUninstalling-Start");
            
            Trace.WriteTrace("ConnectSPAdmin.FeatureUninstalling-End");
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            

            // Only a start trace is written, and no upgrade actions run.
            Trace.WriteTrace("ConnectSPAdmin.FeatureUpgrading-Start");
        }

        #region "Timer jobs"

        #region private void addJobDefinitions(SPWebService webService)
        /// <summary>
        /// Schedules the resource deployment job to run once and registers the licensing timer job.
        /// </summary>
        private void addJobDefinitions(SPWebService webService)
        {
            if (webService == null)
                return;

            // Removing the old jobs first lets reactivation recreate them instead of meeting jobs
            // with the same names.
            deleteJobDefinitions(webService);

            try
            {
                ConnectSPResourceDeploymentJob deployJob = new ConnectSPResourceDeploymentJob("ConnectSP Resource Deployment Job", webService, null, SPJobLockType.None);

                // A one-time schedule at the current time makes the deployment job eligible to run
                // as soon as the timer service picks it up.
                SPOneTimeSchedule schedule = new SPOneTimeSchedule(DateTime.Now);
                deployJob.Schedule = schedule;
                deployJob.Update();

                //check to make sure that the installeddate on the license is not in the future
                //if it is in the future...then the timer wont get kicked off till that date
                ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense();
                DateTime installed = license.DateInstalled;

                //if the installed date is later than today...then the timer will not get kicked off
                //so...we set the installed date to today here.
                if (license.DateInstalled > DateTime.Today)
                {
                    // DateTime.Today is midnight, so an install date later today also counts as
                    // future and 10:00 today becomes 00:00 today. Any earlier date is left
                    // unchanged and not saved.
                    license.DateInstalled = DateTime.Today;
                    license.Update();
                }
            }
            catch (Exception es)
            {
                // Unless THROW_ERR rethrows, a failure here is only traced, and the licensing job
                // below is still registered.
                Trace.WriteTrace("ConnectSPAdmin.addJobDefinitions-Error:" + es.Message);
                if (Common.THROW_ERR)
                    throw;
            }

            RegisterLicensingTimerJob(webService);
        }
        #endregion

        #region private void deleteJobDefinitions(SPWebService webService)
        /// <summary>
        /// Deletes every job on the web service named either "ConnectSP Resource Deployment Job" or
        /// "ConnectSP Licensing Job". Errors are traced to ULS and always rethrown, whatever
        /// THROW_ERR holds.
        /// </summary>
        private void deleteJobDefinitions(SPWebService webService)
        {
            try
            {
                // Iterating a copy is needed because Delete changes the JobDefinitions collection,
                // which would otherwise break the enumeration.
                foreach (SPJobDefinition job in new List<SPJobDefinition>(webService.JobDefinitions))
                {
                    if (job.Name == "ConnectSP Resource Deployment Job" || job.Name == "ConnectSP Licensing Job")
                    {
                        job.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.Medium, EventSeverity.Error), TraceSeverity.Medium, "There was an error trying to remove Resource Deployment jobs: " + ex.Message, ex.StackTrace);
                throw;
            }
        }
        #endregion

        #region public static void RegisterLicensingTimerJob(SPWebService webService)
        /// <summary>
        /// Creates the licensing job on the given web service with a daily window from 00:00:00 to
        /// 01:00:00, within which the timer service picks the run time.
        /// </summary>
        public static void RegisterLicensingTimerJob(SPWebService webService)
        {
            ConnectSPLicensingTimerJob checkLicense = new ConnectSPLicensingTimerJob("ConnectSP Licensing Job", webService);

            // Run the licensing job daily, as early in the day as possible
            SPDailySchedule schedule = new SPDailySchedule();
            schedule.BeginHour = 0;
            schedule.BeginMinute = 0;
            schedule.BeginSecond = 0;
            schedule.EndHour = 1;
            schedule.EndMinute = 0;
            schedule.EndSecond = 0;

            checkLicense.Schedule = schedule;
            // Update persists the job and its schedule; without it the job would not be
            // registered.
            checkLicense.Update();
        }
        #endregion

        #endregion

    }
}
