/*
 * Copies every mj.connectsp resource file from the SharePoint root's Resources folder into the
 * App_GlobalResources folder of each IIS zone. This covers all content and Central Administration
 * web applications, written to the disk of the server that runs the job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// One-time job of the ConnectSPAdmin feature: copies the mj.connectsp resources of the SharePoint root into the
    /// App_GlobalResources folder of every web application (Central Administration included), so that page markup
    /// can use &lt;%$Resources:mj.connectsp,Key%&gt;.
    /// </summary>
    public class ConnectSPResourceDeploymentJob : SPJobDefinition
    {
        public ConnectSPResourceDeploymentJob()
            : base()
        {
        }

        public ConnectSPResourceDeploymentJob(string jobName, SPService service, SPServer server, SPJobLockType lockType)
            : base(jobName, service, server, lockType)
        {
            this.Title = jobName;
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void Execute(Guid targetInstanceId)
        {
            string resources = SPUtility.GetGenericSetupPath("Resources");
            List<SPWebApplication> webApps = new List<SPWebApplication>(SPWebService.ContentService.WebApplications);
            webApps.AddRange(SPWebService.AdministrationService.WebApplications);
            foreach (SPWebApplication webApp in webApps)
            {
                // Each zone of a web application has its own physical folder, so each one gets its
                // own copy.
                foreach (SPIisSettings settings in webApp.IisSettings.Values)
                {
                    string target = Path.Combine(settings.Path.FullName, "App_GlobalResources");
                    Directory.CreateDirectory(target);
                    // The pattern takes the neutral file and each culture's file, such as
                    // mj.connectsp.de-DE.resx.
                    foreach (string file in Directory.GetFiles(resources, "mj.connectsp*.resx"))
                    {
                        // Overwrite is on, so rerunning replaces older copies instead of throwing
                        // on existing files; CreateDirectory above does nothing when the folder
                        // already exists.
                        File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                    }
                    Trace.WriteTrace("ConnectSPResourceDeploymentJob: resources copied to " + target);
                }
            }
        }
    }
}
