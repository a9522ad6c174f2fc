/*
 * Exercises the web-application feature through real HTTP requests to the host and direct reads of
 * its web.config. Activation and deactivation are driven by host commands and checked by the
 * entries they add to or remove from web.config. A modification owned by another party must
 * survive those changes. Tests that alter the configuration reactivate ConnectSP afterwards,
 * because the fixture and its web.config are shared by every test in the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ConnectSP.Tests
{
    public class WebApplicationFeatureTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// Server-relative URL of the seeded map, already percent-encoded as it goes on the wire.
        /// </summary>
        private const string Map = "/Shared%20Documents/Project%20Plan.mmap";
        private readonly HostFixture fixture;

        public WebApplicationFeatureTests(HostFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// web.config lives in a web folder beside the host root directory; it is reread on each
        /// call so applied modifications are seen.
        /// </summary>
        private string WebConfig() { return File.ReadAllText(Path.Combine(Path.GetDirectoryName(fixture.Host.RootDir), "web", "web.config")); }

        private static string MapBytes() { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files", "Project Plan.mmap")); }

        /// <summary>A browser GET with a referrer: status, Location and Content-Disposition.</summary>
        private string[] Get(string path, string referrer, string userAgent = "Mozilla/5.0")
        {
            var request = (HttpWebRequest)WebRequest.Create(fixture.Url(path));
            // Redirects are not followed, so the 302 and its Location header can be asserted.
            request.AllowAutoRedirect = false;
            // A null userAgent sends no User-Agent header at all, so the request is treated as
            // coming from a non-browser client.
            if (userAgent != null) request.UserAgent = userAgent;
            if (referrer != null) request.Referer = fixture.Url(referrer);
            using (var response = (HttpWebResponse)request.GetResponse())
                return new[] { ((int)response.StatusCode).ToString(), response.Headers["Location"], response.Headers["Content-Disposition"] };
        }

        [Fact]
        public void ActivatingRegistersTheHandlersAndTheModuleAndDeactivatingRemovesOnlyThem()
        {
            fixture.Host.Run(() =>
            {
                SPWebApplication app = SPWebService.ContentService.WebApplications.First();
                // A modification with a different Owner is added first, so deactivation can be
                // shown to remove only the feature's own entries.
                app.WebConfigModifications.Add(new SPWebConfigModification("add[@key='other']", "configuration/appSettings") { Owner = "Other", Value = "<add key='other' value='1' />" });
                app.WebService.ApplyWebConfigModifications();
                return "";
            });
            // The seed activates the feature at start.
            Assert.Contains("name=\"mmapHandler\" path=\"*.mmap\"", WebConfig());
            Assert.Contains("name=\"xmmapHandler\" path=\"*.xmmap\"", WebConfig());
            Assert.Contains("<add name=\"MmapModule\" type=\"Elnerex.SharePoint.ConnectSP.MmapModule, Elnerex.SharePoint.ConnectSP.2010", WebConfig());
            Assert.Contains("multipleSiteBindingsEnabled=\"true\"", WebConfig());
            Assert.Equal(302, fixture.Send("GET", Map).Status);

            fixture.Host.Command("deactivate", "ConnectSP", null);
            string config = WebConfig();
            Assert.DoesNotContain("mmap", config);
            Assert.DoesNotContain("multipleSiteBindingsEnabled", config);
            Assert.Contains("<add key=\"other\" value=\"1\" />", config);
            // After deactivation the last httpHandlers entry is the host's own DocumentHandler,
            // which serves the map plainly with 200.
            Assert.Equal("ConnectSP.Host.DocumentHandler, ConnectSP.Host",
                (string)XDocument.Parse(config).Root.Element("system.web").Element("httpHandlers").Elements("add").Last().Attribute("type"));
            Assert.Equal(200, fixture.Send("GET", Map).Status);

            // Reactivating puts the handlers and module back, and the browser GET is redirected
            // again.
            fixture.Host.Command("activate", "ConnectSP", null);
            Assert.Equal(302, fixture.Send("GET", Map).Status);
        }

        [Fact]
        public void ABrowserIsSentToThePlayerByTheModuleAndOtherClientsGetTheMap()
        {
            // With no Referer, Source falls back to the web URL, and the a=1 query is not carried
            // into this Location.
            Response redirect = fixture.Send("GET", Map + "?a=1");
            Assert.Equal(302, redirect.Status);
            Assert.Equal(fixture.Url("_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=%2FShared%20Documents%2FProject%20Plan.mmap&Source=") + fixture.Host.Url.TrimEnd('/'), redirect.Location);
            string referrer = "/Lists/Tasks/AllItems.aspx?View=1&Paged=TRUE";
            // With a referrer, Source decodes back to the full referrer URL, its query included.
            Assert.Equal(fixture.Url(referrer), HttpUtility.ParseQueryString(new Uri(Get(Map, referrer)[1]).Query)["Source"]);

            // The _no_cache_ parameter bypasses the redirect and returns the file content
            // unchanged.
            Assert.Equal(MapBytes(), fixture.Send("GET", Map + "?_no_cache_=1").Body);
            // The WebDAV redirector and a client with no User-Agent both receive the file as an
            // attachment with a 200.
            foreach (string userAgent in new[] { "Microsoft-WebDAV-MiniRedir/10.0", null })
                Assert.Equal(new[] { "200", null, "attachment; filename=\"Project Plan.mmap\"; filename*=UTF-8''Project%20Plan.mmap" }, Get(Map, null, userAgent));
            // The upper-case extension is still redirected, and mindMapUrl keeps the path's
            // original casing.
            Assert.StartsWith(fixture.Url("_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=%2FShared%20Documents%2FProject%20Plan.MMAP&Source="), Get("/Shared%20Documents/Project%20Plan.MMAP", null)[1]);
        }

        [Fact]
        public void WithoutTheModuleTheHandlerRedirectsKeepingTheQueryAndNeverBackToThePlayer()
        {
            fixture.Host.Run(() =>
            {
                SPWebApplication app = SPWebService.ContentService.WebApplications.First();
                // ToList copies the matches first, because removing items from the collection
                // while enumerating it would break the enumeration.
                foreach (SPWebConfigModification module in app.WebConfigModifications.Where(m => m.Name.Contains("MmapModule")).ToList())
                    app.WebConfigModifications.Remove(module);
                app.WebService.ApplyWebConfigModifications();
                return "";
            });
            // The finally block reactivates the feature, so the module is back for the other tests
            // even when an assertion fails.
            try
            {
                string player = fixture.Url("_layouts/Elnerex/ConnectSP.aspx?a=1&mindMapUrl=%2FShared%20Documents%2FProject%20Plan.mmap&Source=");
                // Only the handler answers here: the request's a=1 stays in front of mindMapUrl
                // and the referrer path is encoded into Source.
                Assert.Equal(player + "%2fLists%2fTasks%2fAllItems.aspx", Get(Map + "?a=1", "/Lists/Tasks/AllItems.aspx")[1]);
                // A referrer that is the player page itself leaves Source empty, so the player
                // never returns to itself.
                Assert.Equal(player, Get(Map + "?a=1", "/_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=x")[1]);
            }
            finally
            {
                fixture.Host.Command("activate", "ConnectSP", null);
            }
        }

        [Fact]
        public void GetChildSiteUrlsAnswersTheWebAndItsSubwebsAsJsonOrJsonp()
        {
            // The expected JSON has the web as parent and its single subweb, Projects, as the only
            // child.
            string json = "{\"parent\":{\"Title\":\"Team Site\",\"Url\":\"" + fixture.Host.Url.TrimEnd('/') + "\"},\"children\":[{\"Title\":\"Projects\",\"Url\":\"" + fixture.Url("projects") + "\"}]}";
            Assert.Equal(json, fixture.Send("GET", "/_layouts/Elnerex/GetChildSiteUrls.ashx").Body);
            Assert.Equal("cspReceive(" + json + ");", fixture.Send("GET", "/_layouts/Elnerex/GetChildSiteUrls.ashx?callback=cspReceive").Body);
            // A callback that is not a plain name is ignored, and bare JSON is returned.
            Assert.Equal(json, fixture.Send("GET", "/_layouts/Elnerex/GetChildSiteUrls.ashx?callback=alert(1)").Body);
        }

        [Fact]
        public void GetPermissionAnswersTheCurrentUsersRolesOnTheItemOrTheGeneralError()
        {
            // The request is sent as a named domain user, with the map's absolute URL escaped into
            // the url parameter.
            string body = fixture.Send("GET", "/_layouts/Elnerex/GetPermission.ashx?url=" + Uri.EscapeDataString(fixture.Url(Map)), "CONTOSO\\bob").Body;
            Assert.StartsWith("<GetPermissionCollection><RoleDefinitions><RoleDefinition ", body);
            Assert.Contains("Name=\"Contribute\"", body);
            Assert.EndsWith("</GetPermissionCollection>", body);
            // An unusable url yields the fixed general error text instead of an error page.
            Assert.Equal("An error occurred. Please try again or contact your administrator.", fixture.Send("GET", "/_layouts/Elnerex/GetPermission.ashx?url=nonsense").Body);
        }
    }
}
