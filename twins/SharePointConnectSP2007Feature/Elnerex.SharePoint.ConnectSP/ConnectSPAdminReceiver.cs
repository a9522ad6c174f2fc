/*
 * Feature receiver whose parent is the farm web service. Activation replaces the one-time resource
 * deployment timer job with a fresh one, moves an install date that lies in the future back to
 * today, and then unregisters and re-registers the licensing timer job. Deactivation removes only
 * the licensing job, not the deployment job. Jobs are found by their exact name, so the name
 * string used for deletion must match the one used for creation.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Elnerex.SharePoint.ConnectSP
{
    public class ConnectSPAdminReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPWebService service = properties.Feature.Parent as SPWebService;

            // Remove any existing jobs so we don't have duplicates
            foreach (SPJobDefinition job in new System.Collections.Generic.List<SPJobDefinition>(service.JobDefinitions))
            {
                if (job.Name == "ConnectSP Resource Deployment Job")
                {
                    job.Delete();
                }
            }
            // Add our timer job
            ConnectSPResourceDeploymentJob ResourceDeploymentJob = new ConnectSPResourceDeploymentJob(@"ConnectSP Resource Deployment Job", service, null, SPJobLockType.None);
            // A one-time schedule set to now makes the job run a single time, as soon as the timer
            // service picks it up.
            ResourceDeploymentJob.Schedule = new SPOneTimeSchedule(DateTime.Now);
            ResourceDeploymentJob.Update();

            ConnectSPLicense License = ConnectSPLicense.GetCurrentLicense();
            // Only a stored install date later than today is corrected; earlier dates are kept as
            // they are.
            if (License.DateInstalled > DateTime.Today)
            {
                License.DateInstalled = DateTime.Today;
                License.Update();
            }

            //Remove existing job if any and create new job

            ConnectSPLicense.UnregisterLicensingTimerJob(properties.Feature.Parent as SPWebService);
            ConnectSPLicense.RegisterLicensingTimerJob(properties.Feature.Parent as SPWebService);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            ConnectSPLicense.UnregisterLicensingTimerJob(properties.Feature.Parent as SPWebService);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {

        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {

        }

    }
}
