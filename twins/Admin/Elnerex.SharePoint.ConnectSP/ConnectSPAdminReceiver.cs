/*
 * Handles activation of a feature whose parent is a web service. Activation deletes earlier
 * deployment and licensing timer jobs, schedules a one-time resource deployment job to run
 * immediately, pulls a future install date back to today and re-registers the licensing timer job.
 * Deactivation only unregisters the licensing job.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace Elnerex.SharePoint.ConnectSP {
	public class ConnectSPAdminReceiver : SPFeatureReceiver {
		public override void FeatureActivated(SPFeatureReceiverProperties properties) {
			SPWebService webService = properties.Feature.Parent as SPWebService;

			//clean up job definitions retained from earlier activations
			deleteJobDefinitions(webService);
			ConnectSPResourceDeploymentJob job = new ConnectSPResourceDeploymentJob("ConnectSP Resource Deployment Job", webService, null, SPJobLockType.None);
			job.Schedule = new SPOneTimeSchedule(DateTime.Now);
			job.Update();

			// Make sure that the installation date has not been modified to a later date
			ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense();
			DateTime initialInstallDate = license.DateInstalled;
			// Only a date later than today is changed; earlier dates are left as they are and
			// nothing is saved.
			if (license.DateInstalled > DateTime.Today)
			{
				license.DateInstalled = DateTime.Today;
				license.Update();
			}

			// Unregistering first means repeated activations leave a single licensing job instead
			// of adding another.
			ConnectSPLicense.UnregisterLicensingTimerJob(properties.Feature.Parent as SPWebService);
			ConnectSPLicense.RegisterLicensingTimerJob(properties.Feature.Parent as SPWebService);
		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
			ConnectSPLicense.UnregisterLicensingTimerJob(properties.Feature.Parent as SPWebService);
		}

		public override void FeatureInstalled(SPFeatureReceiverProperties properties) {
		}


		public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {
		}

		private void deleteJobDefinitions(SPWebService webService)
		{
			try{
				// The job collection is copied to a list first, so deleting jobs does not change
				// the collection being enumerated.
				foreach (SPJobDefinition job in new List<SPJobDefinition>(webService.JobDefinitions))
				{
					if (job.Name == "ConnectSP Resource Deployment Job" || job.Name == "ConnectSP Licensing Job")
					{
						job.Delete();
					}
				}
			}catch(Exception){
				throw;
			}
		}
	}
}
