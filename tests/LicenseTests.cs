/*
 * Tests the trial licensing in ConnectSPLicense at two levels. LicenseRuleTests load the farm
 * in-process and call the licence methods directly, moving DateInstalled inside or past the trial.
 * LicenseAdminTests share one running host: they change licence state inside it through Host.Run
 * and trigger the farm feature and the licensing job through host commands. They then check the
 * job list, the Application event log, the mail outbox and the licence page over HTTP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Elnerex.SharePoint.ConnectSP;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ConnectSP.Tests
{
    /// <summary>The trial rules of ConnectSPLicense, on a farm loaded from the seed in the test's own domain.</summary>
    public class LicenseRuleTests
    {
        /// <summary>
        /// Each rules test calls this first. It loads farm.xml from the test output folder on port
        /// 8080 and opens the root web of the site at that port.
        /// </summary>
        private static SPWeb TeamSite()
        {
            SPFarm.LoadSeed(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farm.xml"), 8080);
            return new SPSite("http://127.0.0.1:8080/").OpenWeb();
        }

        [Fact]
        public void DuringTheTrialAUserPassesAndIsRecordedWithTheSite()
        {
            SPWeb web = TeamSite();
            ConnectSPLicense.ApplyLicense(web.EnsureUser("CONTOSO\\bob"), web);
            // Applying twice for the same account must add neither a second record nor a second
            // site.
            ConnectSPLicense.ApplyLicense(web.EnsureUser("CONTOSO\\bob"), web);

            // User keys are the lowercased account name.
            User bob = ConnectSPLicense.GetAllUsers()["contoso\\bob"];
            Assert.False(bob.IsLocked);
            Assert.Equal(new[] { web.Url }, bob.Sites.Keys.ToArray());
            Assert.Equal(DateTime.Today, ConnectSPLicense.GetAllLicensedUsers()["contoso\\bob"].Date);
            Assert.Equal(DateTime.Today.AddDays(ConnectSPLicense.TRIAL_DAYS), ConnectSPLicense.GetCurrentLicense().DateExpires);
        }

        [Fact]
        public void AfterTheTrialUsersAreRefusedAsExpiredAndAdministratorsAsExpiredAdminUser()
        {
            SPWeb web = TeamSite();
            ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense();
            // Installed exactly TRIAL_DAYS ago, the farm expires today, and ApplyLicense still
            // lets the user through: the last day counts as inside the trial.
            license.DateInstalled = DateTime.Today.AddDays(-ConnectSPLicense.TRIAL_DAYS);
            license.Update();
            ConnectSPLicense.ApplyLicense(web.EnsureUser("CONTOSO\\bob"), web); // the last day of the trial

            // One day further back the expiry is yesterday. An ordinary user is refused with
            // Expired and the farm administrator with ExpiredAdminUser, both carried as the
            // ErrorCode of an SPException.
            license.DateInstalled = DateTime.Today.AddDays(-ConnectSPLicense.TRIAL_DAYS - 1);
            license.Update();
            var expired = Assert.Throws<SPException>(() => ConnectSPLicense.ApplyLicense(web.EnsureUser("CONTOSO\\carol"), web));
            Assert.Equal((int)LicenseError.Expired, expired.ErrorCode);
            var admin = Assert.Throws<SPException>(() => ConnectSPLicense.ApplyLicense(web.EnsureUser("CONTOSO\\alice"), web));
            Assert.Equal((int)LicenseError.ExpiredAdminUser, admin.ErrorCode);
            Assert.False(ConnectSPLicense.GetAllUsers().ContainsKey("contoso\\carol"));

            bool showExpiry, showOverLimit, compatibility;
            ConnectSPLicense.GetFlags(out showExpiry, out showOverLimit, out compatibility);
            // After expiry the expiry and over-limit warnings are both on and compatibility is
            // off.
            Assert.True(showExpiry && showOverLimit && !compatibility);
        }

        [Fact]
        public void NoKeyIsValidSoTheFarmStaysATrial()
        {
            TeamSite();
            // An empty key just returns false, while a non-empty key throws SPException; either
            // way the licence keeps no company and zero licences.
            Assert.False(ConnectSPLicense.IsLicenseKeyValid(""));
            Assert.Throws<SPException>(() => ConnectSPLicense.IsLicenseKeyValid("ELNEREX-1234-5678-9ABC"));
            ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense();
            Assert.Equal("", license.CompanyName);
            Assert.Equal(0, license.TotalLicenses);
        }
    }

    /// <summary>The farm feature ConnectSPAdmin, its jobs and the Central Administration licence page, through the host.</summary>
    public class LicenseAdminTests : IClassFixture<HostFixture>
    {
        private const string Page = "/_admin/ConnectSP/ConnectSPAdmin.aspx";
        private readonly HostFixture fixture;

        public LicenseAdminTests(HostFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Joins each Application event log entry as its InstanceId, a space and its message, one
        /// per line. Tests can then search for "50001 " followed by a known message; they call this
        /// through Host.Run so the log is read inside the host.
        /// </summary>
        private static string Events()
        {
            return string.Join("\n", new EventLog("Application").Entries.Cast<EventLogEntry>().Select(e => e.InstanceId + " " + e.Message));
        }

        [Fact]
        public void ActivatingTheAdminFeatureDeploysTheResourcesAndSchedulesTheLicensingJobAndDeactivatingRemovesIt()
        {
            // A future install date is set first, so the check below shows that activation resets
            // it to today.
            fixture.Host.Run(() =>
            {
                var license = ConnectSPLicense.GetCurrentLicense();
                license.DateInstalled = DateTime.Today.AddDays(10);
                license.Update();
                return "";
            });
            // The activate output names the resource deployment job, yet the job list read next no
            // longer holds it, while the licensing job stays scheduled.
            Assert.Contains("ConnectSP Resource Deployment Job", fixture.Host.Command("activate", "ConnectSPAdmin", null));
            string jobs = fixture.Host.Run(() => string.Join(";", SPWebService.ContentService.JobDefinitions.Select(j => j.Name)));
            Assert.Contains("ConnectSP Licensing Job", jobs);
            Assert.DoesNotContain("ConnectSP Resource Deployment Job", jobs);
            Assert.Equal(DateTime.Today.ToString("s"), fixture.Host.Run(() => ConnectSPLicense.GetCurrentLicense().DateInstalled.ToString("s")));
            Assert.True(File.Exists(Path.Combine(fixture.Host.RootDir, "..", "web", "App_GlobalResources", "mj.connectsp.resx")));

            fixture.Host.Command("deactivate", "ConnectSPAdmin", null);
            Assert.DoesNotContain("ConnectSP", fixture.Host.Run(() => string.Join(";", SPWebService.ContentService.JobDefinitions.Select(j => j.Name))));
        }

        [Fact]
        public void TheLicensingJobMergesTheUserListsAndOnceExpiredLogsAndMailsTheContact()
        {
            // Before the job runs, one user is recorded through ApplyLicense on the first content
            // web application and another exists only in the administration application's list.
            // The install date is moved 40 days back and the contact address is left empty.
            fixture.Host.Run(() =>
            {
                SPWeb web = new SPSite(SPWebService.ContentService.WebApplications.First().Url).OpenWeb();
                ConnectSPLicense.ApplyLicense(web.EnsureUser("CONTOSO\\bob"), web);
                ConnectSPLicense.SetLicensedUsers(SPAdministrationWebApplication.Local, new Dictionary<string, User> { { "contoso\\carol", new User { ID = "contoso\\carol", IsLocked = true } } });
                var license = ConnectSPLicense.GetCurrentLicense();
                license.DateInstalled = DateTime.Today.AddDays(-40);
                license.ContactEmail = "";
                license.Update();
                return "";
            });
            fixture.Host.Command("activate", "ConnectSPAdmin", null);
            string events = fixture.Host.Run(Events);
            // Activation runs the licensing job, which logs the expiry and the missing address as
            // event 50001 and writes the union of both user lists to both web applications.
            Assert.Contains("50001 " + LogMessages.LIC_EXPIRED, events);
            Assert.Contains("50001 " + LogMessages.LIC_CONTACT_EMAIL_EMPTY, events);
            string merged = "contoso\\bob;contoso\\carol";
            Assert.Equal(merged + " " + merged, fixture.Host.Run(() => string.Join(" ", new[] { SPAdministrationWebApplication.Local, SPWebService.ContentService.WebApplications.First() }
                .Select(a => string.Join(";", User.DeSerialize((string)a.Properties["ConnectSPLicensedUsers"]).Keys.OrderBy(k => k))))));

            fixture.Host.Run(() => { var l = ConnectSPLicense.GetCurrentLicense(); l.ContactEmail = "admin@contoso.com"; l.Update(); return ""; });
            // With an address set, running the job again writes a mail to the outbox beside the
            // root directory; Single fails unless exactly one .eml exists.
            fixture.Host.Command("job", "ConnectSP Licensing Job", null);
            string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(fixture.Host.RootDir, "..", "outbox"), "*.eml").Single());
            Assert.Contains("To: admin@contoso.com", mail);
            Assert.Contains("Email Sent?: True", fixture.Host.Run(Events));
        }

        /// <summary>Posts the page back with its hidden state and the given controls' values (controls named by their ids).</summary>
        private Response Post(Response form, params string[] idsAndValues)
        {
            // Collects the hidden fields whose names start with two underscores, which include
            // ASP.NET's view state. Values are HTML-encoded in the markup, so they are decoded and
            // then URL-encoded for the body. The pattern needs the attributes in the order type,
            // name, id, value.
            var fields = Regex.Matches(form.Body, "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(m.Groups[2].Value))).ToList();
            for (int i = 0; i < idsAndValues.Length; i += 2)
            {
                // A posted name carries its naming containers' prefix, so the full name that ends
                // with the id is looked up, for example ui_License matching a name such as
                // ...$ui_License. The raw id is used when nothing matches.
                Match name = Regex.Match(form.Body, "name=\"([^\"]*\\b" + idsAndValues[i] + ")\"");
                fields.Add(HttpUtility.UrlEncode(name.Success ? name.Groups[1].Value : idsAndValues[i]) + "=" + HttpUtility.UrlEncode(idsAndValues[i + 1]));
            }
            return fixture.Send("POST", Page, "CONTOSO\\alice", string.Join("&", fields));
        }

        [Fact]
        public void ThePageShowsTheTrialToFarmAdministratorsOnlyAndRefusesEveryKey()
        {
            // A user who is not a farm administrator gets 403. The administrator sees the trial
            // and the expiry date in the en-US short date format.
            Assert.Equal(403, fixture.Send("GET", Page, "CONTOSO\\bob").Status);
            Response page = fixture.Send("GET", Page, "CONTOSO\\alice");
            Assert.Equal(200, page.Status);
            Assert.Contains("Licensed to: Trial", page.Body);
            Assert.Contains("Expiration date: " + fixture.Host.Run(() => ConnectSPLicense.GetCurrentLicense().DateExpires.ToString("d", CultureInfo.GetCultureInfo(1033))), page.Body);

            Response refused = Post(page, "ui_License", "ELNEREX-1234", "ui_ContactEmailAddress", "new@contoso.com", "btnSubmitTop", "OK");
            Assert.Contains("The license key is invalid.", refused.Body);
            Assert.DoesNotContain("Enter a license key.", refused.Body);
            // An invalid key is shown on the page and logged as event 50006. The contact address
            // posted with it is not saved either.
            Assert.Contains("50006 " + LogMessages.LIC_KEY_INVALID, fixture.Host.Run(Events));
            Assert.Equal("saved nothing", fixture.Host.Run(() => ConnectSPLicense.GetCurrentLicense().LicenseKey == null && ConnectSPLicense.GetCurrentLicense().ContactEmail != "new@contoso.com" ? "saved nothing" : "saved"));

            Assert.Contains("Enter a license key.", Post(page, "ui_License", "", "ui_ContactEmailAddress", "admin@contoso.com", "btnSubmitTop", "OK").Body);

            // the group holds a group that holds it again: each member once
            Response added = Post(page, "Picker", "CONTOSO\\mapusers", "AddNewUserButton", "Add users");
            // The hidden field the picker fills lists each member once, with a semicolon after
            // each.
            Assert.Matches("id=\"NewUsersHidden\"[^>]*value=\"contoso\\\\bob;contoso\\\\carol;\"", added.Body);

            // Cancel answers with a redirect to the site root, read from Location because Send
            // does not follow redirects.
            Assert.Equal("/", Post(page, "btnCancelTop", "Cancel").Location);
        }
    }
}
