/*
 * Feature events hand the icon change to timer jobs: activation schedules a one-time deploy job,
 * and deactivation schedules a one-time retract job. Both jobs run against the web service that
 * the feature belongs to. Before scheduling, any job definition with the same name is deleted, so
 * repeated activations leave only one pending job of that name. Failures are logged and then
 * rethrown, so SharePoint sees the activation or deactivation fail.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Elnerex.SharePoint.ULSLogger;

namespace Elnerex.SharePoint.FileTypeAssociator
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    class MindMapIcon : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                // The cast throws if the feature's parent is not an SPWebService; that error
                // reaches the catch below and is rethrown.
                SPWebService service = (SPWebService)properties.Feature.Parent;
                string jobName = "MindMapIcon Deploy Job";

                deleteJobDefinitions(properties, service, jobName);

                DeployMindMapIconJob job = new DeployMindMapIconJob(jobName, service);
                job.Title = jobName;
                // A one-time schedule at the current time makes the timer service run the job
                // once, as soon as it picks it up. Update stores the definition; without it
                // nothing is scheduled.
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update();
            }
            catch (Exception ex)
            {
                LogError("There was an error in FileTypeAssociator feature activation.  Details: " + ex.Message, TraceSeverity.High);
                // The bare throw keeps the exception's stack trace after logging.
                throw;
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWebService service = (SPWebService)properties.Feature.Parent;
                string jobName = "MindMapIcon Retract Job";

                deleteJobDefinitions(properties, service, jobName);

                RetractMindMapIconJob job = new RetractMindMapIconJob(jobName, service);
                job.Title = jobName;
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update();
            }
            catch (Exception ex)
            {
                LogError("There was an error in FileTypeAssociator feature deactivation.  Details: " + ex.Message, TraceSeverity.High);
                throw;
            }
        }


        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        private void deleteJobDefinitions(SPFeatureReceiverProperties properties, SPWebService service, string jobName)
        {
            // The collection is copied into a list first because deleting a job while enumerating
            // the live collection would change it mid-loop.
            foreach (SPJobDefinition job in new System.Collections.Generic.List<SPJobDefinition>(service.JobDefinitions))
            {
                if (job.Name == jobName)
                {
                    job.Delete();
                }
            }

        }

        /// <summary>
        /// The logger is registered only for this call, and any logging failure is swallowed, so a
        /// broken logger cannot replace the exception that the caller is about to rethrow.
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
