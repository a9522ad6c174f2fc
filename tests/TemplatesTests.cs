/*
 * Drives the templates feature end to end. It first checks the New-map dialog before the site
 * feature exists, then activates the feature twice and inspects the templates library through the
 * object model. It adds a template whose name has an apostrophe and checks the rendered dialog.
 * The shared HostFixture carries the host and its URLs, so the library and files created here stay
 * in place for the rest of the class.
 */
using System.Linq;
using Microsoft.SharePoint;
using Xunit;

namespace ConnectSP.Tests
{
    /// <summary>The site feature ConnectSPTemplates and the New-map dialog CreateNewMmap.aspx, through the host.</summary>
    public class TemplatesTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture fixture;

        public TemplatesTests(HostFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void ActivatingTheSiteFeatureFillsOneHiddenTemplatesLibraryAndTheDialogListsItsMapsBlankFirst()
        {
            // Before activation the dialog still answers 200 and shows its empty-state message
            // instead of failing.
            Response before = fixture.Send("GET", "/_layouts/Elnerex/CreateNewMmap.aspx");
            Assert.Equal(200, before.Status);
            Assert.Contains("No templates are available", before.Body);

            fixture.Host.Command("activate", "ConnectSPTemplates", fixture.Url("/"));
            // The second activation checks that activating again is harmless: the library count
            // asserted below must still be 1.
            fixture.Host.Command("activate", "ConnectSPTemplates", fixture.Url("/"));
            // The expected string is the library count, its OnQuickLaunch flag and its sorted file
            // names; blank.mmap has no matching .png preview.
            Assert.Equal("1 False blank.mmap;Project Plan.mmap;Project Plan.png", fixture.Host.Run(() =>
            {
                SPWeb web = new SPSite(Microsoft.SharePoint.Administration.SPWebService.ContentService.WebApplications.First().Url).RootWeb;
                SPList[] libraries = web.Lists.Cast<SPList>().Where(l => l.Title == "ElnerexTemplates").ToArray();
                return libraries.Length + " " + libraries[0].OnQuickLaunch + " "
                    + string.Join(";", libraries[0].RootFolder.Files.Cast<SPFile>().Select(f => f.Name).OrderBy(n => n));
            }));
            fixture.Host.Run(() =>
            {
                SPFolder library = new SPSite(Microsoft.SharePoint.Administration.SPWebService.ContentService.WebApplications.First().Url).RootWeb.Lists["ElnerexTemplates"].RootFolder;
                // A one-byte map and preview with an apostrophe in the name test how the dialog
                // encodes labels and image URLs.
                library.Files.Add("Bob's Plan.mmap", new byte[] { 1 });
                return library.Files.Add("Bob's Plan.png", new byte[] { 1 }).Name;
            });

            Response dialog = fixture.Send("GET", "/_layouts/Elnerex/CreateNewMmap.aspx");
            Assert.Contains("var serviceUrl = '" + fixture.Url("/_vti_bin/Elnerex/Common.svc") + "'", dialog.Body);
            int blank = dialog.Body.IndexOf("value=\"ElnerexTemplates/blank.mmap\""), plan = dialog.Body.IndexOf("value=\"ElnerexTemplates/Project Plan.mmap\"");
            // Index 0 is rejected as well as -1, and the plan option must come later in the page,
            // so blank is listed first.
            Assert.True(blank > 0 && plan > blank);
            Assert.Contains("<img src='" + fixture.Url("/ElnerexTemplates/Project Plan.png") + "'", System.Net.WebUtility.HtmlDecode(dialog.Body));
            Assert.DoesNotContain("blank.png", dialog.Body);
            // The apostrophe appears as &#39; in both the label and the image URL, and the label
            // drops the .mmap extension.
            Assert.Contains("<span class='uitemplateLabel'>Bob&#39;s Plan</span><br /><img src='" + fixture.Url("/ElnerexTemplates/Bob&#39;s Plan.png") + "'", dialog.Body);
        }
    }
}
