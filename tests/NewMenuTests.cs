using System;
using System.Net;
using Xunit;

namespace ConnectSP.Tests
{
    /// <summary>The "New MindManager map" item of a library's New menu (NewMenuControl by the ConnectSPTemplates
    /// feature's CustomAction), through the host's list view page.</summary>
    public class NewMenuTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture fixture;

        public NewMenuTests(HostFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void ALibrarysNewMenuLinksToTheNewMapDialogWithRootFolderAndSourceEncoded()
        {
            // The feature is activated on the root web before the view is read.
            fixture.Host.Command("activate", "ConnectSPTemplates", fixture.Url("/"));
            Response view = fixture.Send("GET", "/Shared Documents/Forms/AllItems.aspx?View=all&Paged=TRUE");
            Assert.Equal(200, view.Status);
            string source = fixture.Url("/Shared Documents/Forms/AllItems.aspx?View=all&Paged=TRUE");
            // The body is HTML-decoded first, so an encoded & in the href compares as &. Source is
            // the whole view address including its query, escaped by EscapeDataString (& as %26, =
            // as %3D).
            Assert.Contains("href=\"" + fixture.Url("/_layouts/Elnerex/CreateNewMmap.aspx?RootFolder=Shared%20Documents&Source=")
                + Uri.EscapeDataString(source) + "\"", WebUtility.HtmlDecode(view.Body));
            Assert.Contains(">New MindManager map</a>", view.Body);
        }
    }
}
