/*
 * Runs the daily licensing pass. Execute loads the farm licence, merges the licensed-user lists of
 * all web applications and writes the merged set back to each, then logs and mails an expiry
 * warning once the trial is over. Any error is written to the event log instead of failing the
 * job, unless Common.THROW_ERR is set.
 */
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Daily job of the ConnectSPAdmin feature: redistributes the licensed users (the lists of all web applications,
    /// merged, written back to each of them and to Central Administration) and, once the licence has expired, logs
    /// it and mails the contact address.
    /// </summary>
    public class ConnectSPLicensingTimerJob : SPJobDefinition
    {
        public ConnectSPLicensingTimerJob()
            : base()
        {
        }

        public ConnectSPLicensingTimerJob(string jobName, SPWebService service)
            : base(jobName, service, null, SPJobLockType.Job)
        {
            this.Title = jobName;
        }

        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense();
                // A clock earlier than the install date skips the whole run, redistribution
                // included.
                if (DateTime.Today < license.DateInstalled.Date)
                    return;

                // Redistribution runs before the expiry check, so users keep being merged after
                // the trial ends. Its own catch lets the check run even if the merge fails.
                Redistribute();

                // With 30 trial days from an install on day D, the warning starts on day D + 31
                // and repeats on every later run.
                if (DateTime.Today > license.DateExpires)
                {
                    EventProvider.WriteWarning(LogMessages.LIC_EXPIRED, LogMessages.LIC_EXPIRY_EVENTID);
                    SendWarning(license);
                }
            }
            catch (Exception ex)
            {
                EventProvider.WriteError(ex.Message + "\r\n" + ex.StackTrace, LogMessages.LIC_TIMER_EROR_EVENTID);
                if (Common.THROW_ERR)
                    throw;
            }
        }

        private static void Redistribute()
        {
            try
            {
                Dictionary<string, User> users = ConnectSPLicense.GetAllUsers();
                // Central Administration gets the same merged set as every content web
                // application, so later reads see all users on each of them.
                ConnectSPLicense.SetLicensedUsers(SPAdministrationWebApplication.Local, users);
                foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications)
                {
                    ConnectSPLicense.SetLicensedUsers(webApp, users);
                }
            }
            catch (Exception ex)
            {
                EventProvider.WriteError(String.Format(LogMessages.LIC_REDIST_FAILED, ex), LogMessages.LIC_TIMER_EROR_EVENTID);
                if (Common.THROW_ERR)
                    throw;
            }
        }

        private static void SendWarning(ConnectSPLicense license)
        {
            if (String.IsNullOrEmpty(license.ContactEmail))
            {
                EventProvider.WriteWarning(LogMessages.LIC_CONTACT_EMAIL_EMPTY, LogMessages.LIC_EXPIRY_EVENTID);
                return;
            }

            string subject = "ConnectSP license expired";
            string body = LogMessages.LIC_EXPIRED;
            bool sent;
            // Mail goes out through the root web of Central Administration's first site
            // collection; both are disposed once the mail is sent.
            using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
            using (SPWeb web = site.RootWeb)
            {
                sent = SPUtility.SendEmail(web, true, true, license.ContactEmail, subject, body);
            }
            // The send result is logged either way, so a failed send shows as False here rather
            // than as an error.
            EventProvider.WriteInformation(String.Format(LogMessages.LIC_EMAIL_SENT, sent, license.ContactEmail, DateTime.Now, subject, body), LogMessages.LIC_EXPIRY_EVENTID);
        }
    }
}
