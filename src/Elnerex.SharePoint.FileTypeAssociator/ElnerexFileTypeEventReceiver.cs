/*
 * Schedules the icon timer jobs on the web service that is the feature's parent. Activation queues
 * a one-time deploy job, and deactivation queues a one-time retract job. Before each job is
 * created, any existing job definition with the same name is deleted, so repeated activation or
 * deactivation replaces the job instead of adding a second one. Scheduling failures are traced
 * under an Elnerex category and then rethrown.
 */
namespace Elnerex.SharePoint.FileTypeAssociator
{
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    using Microsoft.SharePoint.StsAdmin;
    using System.Security.Permissions;

    [Guid("8d41cfad-ff70-40fb-adbb-b7c1c912fef9")]
    public class ElnerexFileTypeEventReceiver : SPFeatureReceiver
    {
        
        /// <summary>
        /// When false, errors raised while listing or deleting old job definitions are swallowed.
        /// When true, they propagate to the caller.
        /// </summary>
        private bool ThrowError;

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                // The cast needs the feature's parent to be an SPWebService. For any other parent,
                // an InvalidCastException is thrown, then traced and rethrown by the catch below.
                SPWebService service = (SPWebService)properties.Feature.Parent;
                string jobName = "MindMapIcon Deploy Job";

                //if the job with this name already exists, delete it
                deleteJobDefinitions(properties, service, jobName);

                DeployMindMapIconJob job = new DeployMindMapIconJob(jobName, service);
                job.Title = jobName;
                // A one-time schedule at the current time lets the timer service run the job once
                // when it picks it up. Update persists the definition so it gets scheduled at all.
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update();
            }
            catch (Exception e)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.High, EventSeverity.ErrorCritical),
                                                                TraceSeverity.Medium,
                                                                "There was an error in FileTypeAssociator feature activation.  Details: " + e.Message,
                                                                e.StackTrace);

                // Rethrowing after tracing passes the failure on to whoever triggered the feature
                // activation.
                throw;
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPWebService service = (SPWebService)properties.Feature.Parent;
                string jobName = "MindMapIcon Retract Job";

                //if the job with this name already exists, delete it
                deleteJobDefinitions(properties, service, jobName);

                RetractMindMapIconJob job = new RetractMindMapIconJob(jobName, service);
                job.Title = jobName;
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update();
            }
            catch (Exception e)
            {
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Elnerex", TraceSeverity.High, EventSeverity.ErrorCritical),
                                                                TraceSeverity.Medium,
                                                                "There was an error in FileTypeAssociator feature Deactivation.  Details: " + e.Message,
                                                                e.StackTrace);

                throw;
            }
        }

        private void deleteJobDefinitions(SPFeatureReceiverProperties properties,
                                          SPWebService service,
                                          string jobName)
        {
            try
            {
                // The job collection is copied into a list first, because deleting definitions
                // while enumerating the live collection would change it during iteration.
                foreach (SPJobDefinition jobDef in new System.Collections.Generic.List<SPJobDefinition>(service.JobDefinitions))
                {
                    try
                    {
                        if (jobDef.Name == jobName)
                        {
                            jobDef.Delete();
                        }
                    }
                    catch (Exception)
                    {
                        // A failure on one definition is skipped when ThrowError is false, so the
                        // remaining definitions are still checked.
                        if (ThrowError)
                        {
                            throw;
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (ThrowError)
                {
                    throw;
                }
            }
        }
    }
}
