using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Elnerex.SharePoint.ULSLogger;

namespace Elnerex.SharePoint.FileTypeAssociator
{
    /// <summary>
    /// Event Receiver for all Events related to Mind Map file type and its assiciation with Mind Mapper ap[plication in WSS.
    /// </summary>
    /// <seealso cref="Microsoft.SharePoint.SPFeatureReceiver"/>
    class MindMapIcon : SPFeatureReceiver
    {
        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event handler.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The outer try logs any error and rethrows it, so activation fails whenever the new
            // job cannot be created or saved.
            try
            {
                // The feature's parent must be an SPWebService; any other scope throws
                // InvalidCastException, which is logged and rethrown.
                SPWebService parentWebService = (SPWebService)properties.Feature.Parent;
                string jobName = "MindMapIcon Deploy Job";

                // Failure to delete earlier definitions is ignored so the new job is still
                // scheduled; an older definition with the same name may then remain.
                try
                {
                    deleteJobDefinitions(properties, parentWebService, jobName);
                }
                catch
                {
                }

                DeployMindMapIconJob job = new DeployMindMapIconJob(jobName, parentWebService);
                job.Title = jobName;
                // A one-time schedule at the current time runs the job once, on the timer
                // service's next pass.
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update();
            }
            catch (Exception ex)
            {
                LogError("There was an error in FileTypeAssociator feature activation.  Details: " + ex.Message, TraceSeverity.High);
                // Rethrowing after logging makes activation itself fail instead of passing
                // silently.
                throw;
            }

        }

        /// <summary>
        /// Occurs before a Feature is deactivated.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event handler.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Runs before deactivation completes and follows the same pattern as activation, but
            // queues the retract job.
            try
            {
                SPWebService parentWebService = (SPWebService)properties.Feature.Parent;
                string jobName = "MindMapIcon Retract Job";

                try
                {
                    // Errors here are ignored so deactivation can still schedule the retract job.
                    deleteJobDefinitions(properties, parentWebService, jobName);
                }
                catch
                {
                }

                RetractMindMapIconJob job = new RetractMindMapIconJob(jobName, parentWebService);
                job.Title = jobName;
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update();
            }
            catch (Exception ex)
            {
                LogError("There was an error in FileTypeAssociator feature deactivation.  Details: " + ex.Message, TraceSeverity.High);
                // Rethrowing makes deactivation fail when the retract job cannot be scheduled.
                throw;
            }
        }

        /// <summary>
        /// Occurs after a feature has been installed.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event handler.</param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Occurs when a feature is uninstalling.
        /// </summary>
        /// <param name="properties">An <see cref="T:Microsoft.SharePoint.SPFeatureReceiverProperties"/> object that represents the properties of the event handler.</param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Helper method. Deletes any job definitions having the passed-in job name.
        /// </summary>
        private void deleteJobDefinitions(SPFeatureReceiverProperties properties, SPWebService service, string jobName)
        {
            // The definitions are copied into a list first because Delete changes the live
            // collection. Each delete has its own try, so one failure does not stop the rest.
            foreach (SPJobDefinition jobDef in new System.Collections.Generic.List<SPJobDefinition>(service.JobDefinitions))
            {
                try
                {
                    if (jobDef.Name == jobName)
                    {
                        jobDef.Delete();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Logging failures are swallowed so they never replace the exception being rethrown.
        /// </summary>
        private void LogError(string message, TraceSeverity severity)
        {
            try
            {
                Logger.RegisterLogger();
                Logger.LogError(message, severity);
                Logger.UnregisterLogger();
            }
            catch
            {
            }
        }
    }
}
