/*
 * Exercises the map player page, the web part pages that embed it, the map upload form and the
 * opener popup through the fixture's HTTP sender. Each test asserts on fragments of the rendered
 * HTML and script. All tests in the class share one HostFixture, so changes made through
 * fixture.Host.Run persist for later requests. Those changes include a checked-out file, a renamed
 * user, forced check-out and a back-dated licence install date, and several are undone afterwards.
 * Host.Run runs a delegate inside the host and returns its string, which lets assertions read
 * SharePoint object state directly.
 */
using System;
using System.Linq;
using Elnerex.SharePoint.ConnectSP;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ConnectSP.Tests
{
    public class MapPlayerTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// The list view path is already percent-encoded, and Query appends it verbatim, so the
        /// page receives it escaped as a library link would send it.
        /// </summary>
        private const string Source = "%2FShared%20Documents%2FForms%2FAllItems.aspx";
        private readonly HostFixture fixture;

        public MapPlayerTests(HostFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// The trailing slash is trimmed so that "Web + /_layouts/..." builds the same absolute
        /// URLs the page emits, without a doubled slash.
        /// </summary>
        private string Web { get { return fixture.Host.Url.TrimEnd('/'); } }

        /// <summary>
        /// The map path goes through EscapeDataString, so "Project Plan.mmap" travels as
        /// "%2FShared%20Documents%2FProject%20Plan.mmap".
        /// </summary>
        private static string Query(string map) { return "mindMapUrl=" + Uri.EscapeDataString("/Shared Documents/" + map) + "&Source=" + Source; }

        /// <summary>
        /// mode is appended raw after the query, so callers pass its leading "&amp;" themselves
        /// (for example "&amp;Mode=Edit"); the empty default requests the plain view.
        /// </summary>
        private string Player(string map, string user, string mode = "")
        {
            return fixture.Send("GET", "/_layouts/Elnerex/ConnectSP.aspx?" + Query(map) + mode, user).Body;
        }

        [Fact]
        public void TheViewRendersTheReadOnlyPlayerWithItsScriptsAndVariables()
        {
            string body = Player("Project Plan.mmap", "CONTOSO\\carol");
            Assert.Contains("<script src=\"" + Web + "/_layouts/Elnerex/lib/jQuery/js/jquery.js\"", body);
            Assert.Contains("<script src=\"" + Web + "/_layouts/Elnerex/scripts/swf/mmwWebPartUtilities.js\"", body);
            Assert.Contains("var fullWebUrl = \"" + Web + "\";", body);
            Assert.Contains("var taskSvcUrl = \"" + Web + "/_vti_bin/Elnerex/Tasks.svc\";", body);
            Assert.Contains("var mjLayoutsPath = \"_layouts/Elnerex/\";", body);
            Assert.Contains("var mapUrl = \"" + Web + "/Shared Documents/Project Plan.mmap\";", body);
            // The two flags after freeTrialUrl tell the modes apart: "true","true" here in the
            // plain view, and "true","false" in the edit request below.
            Assert.Contains("mapUrl, \"true\", freeTrialUrl, \"true\", \"true\", sourceUrl, saveUrl", body);

            // without a Source the player goes back to the web
            Assert.Contains("var sourceUrl = \"" + Web + "\";", fixture.Send("GET", "/_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=" + Uri.EscapeDataString("/Shared Documents/Project Plan.mmap"), "CONTOSO\\carol").Body);
        }

        [Fact]
        public void EditLocksTheMapOrSendsTheBrowserAwayByCheckOutLockAndLicence()
        {
            // The SPSite is opened with the other account's UserToken, so CheckOut records that
            // account as the holder of Out.mmap; Run needs a string result, hence the empty
            // return.
            fixture.Host.Run(() =>
            {
                using (var site = new SPSite(SPWebService.ContentService.WebApplications.First().Url, new SPSite(SPWebService.ContentService.WebApplications.First().Url).RootWeb.AllUsers["CONTOSO\\bob"].UserToken))
                    site.RootWeb.GetFolder("Shared Documents").Files.Add("Shared Documents/Out.mmap", new byte[] { 1 }, true).CheckOut();
                return "";
            });
            // The Source sent as "%2FShared%20Documents%2F..." is decoded once to this form, and
            // the page writes that form into its redirect scripts.
            const string back = "/Shared%20Documents/Forms/AllItems.aspx";
            // This is the redirect written when editing is refused: the same player URL without
            // Mode, so the map reopens read-only and keeps its Source.
            string readOnlyView = "location.href =\"" + Web + "/_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=/Shared%20Documents/Project%20Plan.mmap&Source=" + back + "\";";

            // The trial licence passes: the player is editable and the map locked for bob.
            Assert.Contains("mapUrl, \"true\", freeTrialUrl, \"true\", \"false\", sourceUrl, saveUrl", Player("Project Plan.mmap", "CONTOSO\\bob", "&Mode=Edit"));
            // Login and LockType are joined into one string so a single Equal checks both that the
            // lock is exclusive and that the editing account holds it.
            Assert.Equal("CONTOSO\\bob Exclusive", fixture.Host.Run(() => { SPFile map = new SPSite(SPWebService.ContentService.WebApplications.First().Url).RootWeb.GetFile("Shared Documents/Project Plan.mmap"); return map.LockedByUser.LoginName + " " + map.LockType; }));

            // Locked by bob: alice is told and opens it read-only; checked out to bob: alice is told and sent back.
            string locked = Player("Project Plan.mmap", "CONTOSO\\alice", "&Mode=Edit");
            // The message shows the holder's display Name rather than the login, and the same
            // request also carries the read-only redirect.
            Assert.Contains("alert(\"The map Project Plan.mmap is being edited by Bob Builder. It opens read-only.\"); ", locked);
            Assert.Contains(readOnlyView, locked);

            // a name in quotes stays inside the message's script string
            fixture.Host.Run(() => { new SPSite(SPWebService.ContentService.WebApplications.First().Url).RootWeb.AllUsers["CONTOSO\\bob"].Name = "Robert \"Bob\" Builder"; return ""; });
            // The rename is reverted in finally, so a failed assertion cannot leave the quoted
            // name in place for the later messages that expect the original one.
            try
            {
                // In the expected script the quotes of the name appear as \", which keeps the
                // JavaScript string literal closed only at its end.
                Assert.Contains("alert(\"The map Project Plan.mmap is being edited by Robert \\\"Bob\\\" Builder. It opens read-only.\"); ", Player("Project Plan.mmap", "CONTOSO\\alice", "&Mode=Edit"));
            }
            finally
            {
                fixture.Host.Run(() => { new SPSite(SPWebService.ContentService.WebApplications.First().Url).RootWeb.AllUsers["CONTOSO\\bob"].Name = "Bob Builder"; return ""; });
            }
            // A file checked out to someone else gets its own message and sends the browser
            // straight back to Source instead of to the read-only view.
            Assert.Contains("alert(\"This map is checked out to another user and cannot be edited.\");location.href ='" + back + "';",
                Player("Out.mmap", "CONTOSO\\alice", "&Mode=Edit"));

            // A library that requires check-out: the map is checked out to alice and she is sent back.
            fixture.Host.Run(() => { new SPSite(SPWebService.ContentService.WebApplications.First().Url).RootWeb.Lists["Shared Documents"].ForceCheckout = true; return ""; });
            // With ForceCheckout on, an edit request checks the map out to the requester, and the
            // response is only a redirect back to Source.
            Assert.Contains("<script lang='javascript'>location.href ='" + back + "';</script>", Player("Maps/Ideas.mmap", "CONTOSO\\alice", "&Mode=Edit"));
            Assert.Equal("CONTOSO\\alice", fixture.Host.Run(() => new SPSite(SPWebService.ContentService.WebApplications.First().Url).RootWeb.GetFile("Shared Documents/Maps/Ideas.mmap").CheckedOutByUser.LoginName));
            // ForceCheckout is switched off again so later edit requests in the shared fixture see
            // the library as before.
            fixture.Host.Run(() => { new SPSite(SPWebService.ContentService.WebApplications.First().Url).RootWeb.Lists["Shared Documents"].ForceCheckout = false; return ""; });

            // After the trial the licence refuses: the browser goes to the read-only view.
            fixture.Host.Run(() => { ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense(); license.DateInstalled = DateTime.Today.AddDays(-ConnectSPLicense.TRIAL_DAYS - 1); license.Update(); return ""; });
            try
            {
                // Even the account that could edit before is now sent to the read-only view,
                // inside a script tag.
                Assert.Contains("<script lang='javascript'>" + readOnlyView, Player("Project Plan.mmap", "CONTOSO\\bob", "&Mode=Edit"));
            }
            finally
            {
                // DateInstalled is reset to today in finally so the remaining tests run inside the
                // trial again.
                fixture.Host.Run(() => { ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense(); license.DateInstalled = DateTime.Today; license.Update(); return ""; });
            }
        }

        [Fact]
        public void AWebPartPageShowsItsDefaultMapAndFallsBackToTheDefaultMapForAnotherDocument()
        {
            // The web part on Map.aspx renders the player with its configured map as an absolute
            // URL.
            Assert.Contains("var mapUrl = \"" + Web + "/Shared Documents/Project Plan.mmap\";", fixture.Send("GET", "/SitePages/Map.aspx", "CONTOSO\\bob").Body);
            string fallback = fixture.Send("GET", "/SitePages/NoMap.aspx", "CONTOSO\\bob").Body;
            // For a document that is not a map, the player falls back to the server-relative
            // default map.
            Assert.Contains("var mapUrl = \"/_layouts/Elnerex/swf/DefaultMap.xml\"", fallback);
            // The notice depends on the requesting user: absent for this account, present for the
            // one on the next line.
            Assert.DoesNotContain("window.alert(", fallback);
            Assert.Contains("window.alert(\"The document is not a MindManager map: the default map is shown.\");", fixture.Send("GET", "/SitePages/NoMap.aspx", "CONTOSO\\alice").Body);
        }

        [Fact]
        public void MapShareFormSavesTheUploadedMapOrAnswersTheError()
        {
            // This is a multipart body with boundary "b": a "filename" field filled in by
            // string.Format with the target URL, and a "file" part whose content is the text
            // "saved map".
            string form = "--b\r\nContent-Disposition: form-data; name=\"filename\"\r\n\r\n{0}\r\n--b\r\nContent-Disposition: form-data; name=\"file\"; filename=\"m.mmap\"\r\n" +
                "Content-Type: application/octet-stream\r\n\r\nsaved map\r\n--b--\r\n";
            Response saved = fixture.Send("POST", "/_layouts/Elnerex/MapShareForm.aspx", "CONTOSO\\bob", string.Format(form, fixture.Url("Shared Documents/Saved.mmap")), "multipart/form-data; boundary=b");
            // A successful save answers with an empty body.
            Assert.Equal("", saved.Body);
            // The file is read back over HTTP and must hold exactly the uploaded content.
            Assert.Equal("saved map", fixture.Send("GET", "/Shared%20Documents/Saved.mmap?_no_cache_=1").Body);
            // A target that lies in no document library is refused, with the reason in the
            // response body.
            Assert.Contains("not in a document library", fixture.Send("POST", "/_layouts/Elnerex/MapShareForm.aspx", "CONTOSO\\bob", string.Format(form, fixture.Url("Nowhere/Saved.mmap")), "multipart/form-data; boundary=b").Body);
            // the page of another web (here a subweb) saves no map outside its web
            Assert.Contains("not in the current Web", fixture.Send("POST", "/projects/_layouts/Elnerex/MapShareForm.aspx", "CONTOSO\\bob", string.Format(form, fixture.Url("Shared Documents/Elsewhere.mmap")), "multipart/form-data; boundary=b").Body);
            // This confirms that the refused save from the subweb's page wrote nothing into the
            // root web's library.
            Assert.Equal("False", fixture.Host.Run(() => SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb.GetFile("Shared Documents/Elsewhere.mmap").Exists.ToString()));
        }

        [Fact]
        public void TheOpenerPopupRendersWithItsScripts()
        {
            // The script path is relative, so it resolves against the page's own _layouts/Elnerex
            // folder.
            string body = fixture.Send("GET", "/_layouts/Elnerex/MindManagerOpenerPopup.aspx").Body;
            Assert.Contains("<script src=\"lib/jQuery/js/jquery-ui-i18n.js\" type=\"text/javascript\"></script>", body);
        }
    }
}
