/*
 * Checks how the mind-map icon jobs edit the ByExtension section of DOCICON.XML. The first test
 * drives the running host through its activate and deactivate commands and reads the host's own
 * copy of the file. The second builds a private copy in the temp directory, points
 * SPUtility.SetupRoot at it and runs the deploy and retract jobs directly, so it controls the
 * starting order and can plant an outdated entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Elnerex.SharePoint.FileTypeAssociator;
using Microsoft.SharePoint.Utilities;
using Xunit;

namespace ConnectSP.Tests
{
    public class FileTypeIconTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture fixture;

        public FileTypeIconTests(HostFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Returns the Value of each Mapping under ByExtension whose Key equals the given key
        /// exactly (case-sensitive), in document order. An empty array means there is no mapping;
        /// more than one means a duplicate.
        /// </summary>
        private static string[] Mappings(string docIcon, string key)
        {
            return XDocument.Load(docIcon).Root.Element("ByExtension").Elements("Mapping")
                .Where(m => (string)m.Attribute("Key") == key).Select(m => (string)m.Attribute("Value")).ToArray();
        }

        [Fact]
        public void ActivatingTheFarmFeatureMapsTheMapIconsAndDeactivatingRemovesThem()
        {
            string docIcon = Path.Combine(fixture.Host.RootDir, "TEMPLATE", "XML", "DOCICON.XML");
            // The seed activates the farm feature at start; its one-time job has run.
            Assert.Equal(new[] { "DocMMMap_16x16.png" }, Mappings(docIcon, "mmap"));
            Assert.Equal(new[] { "DocMMMap_16x16.png" }, Mappings(docIcon, "xmmap"));
            Assert.Equal(200, fixture.Send("GET", "/").Status);

            fixture.Host.Command("deactivate", "FileTypeAssociator", null);
            Assert.Empty(Mappings(docIcon, "mmap"));
            Assert.Empty(Mappings(docIcon, "xmmap"));
            // Deactivation removes only the two map keys; an unrelated mapping such as pdf stays.
            Assert.NotEmpty(Mappings(docIcon, "pdf"));

            fixture.Host.Command("activate", "FileTypeAssociator", null);
            // Reactivating adds exactly one mmap entry, so activating a second time leaves no
            // duplicate.
            Assert.Single(Mappings(docIcon, "mmap"));
        }

        [Fact]
        public void TheDeployJobInsertsInKeyOrderAndUpdatesAnExistingMappingAndTheRetractJobRemovesBoth()
        {
            string root = Path.Combine(Path.GetTempPath(), "connectsp-docicon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "TEMPLATE", "XML"));
            string docIcon = Path.Combine(root, "TEMPLATE", "XML", "DOCICON.XML");
            File.WriteAllText(docIcon, "<DocIcons><ByExtension><Mapping Key='doc' Value='icdoc.png' OpenControl='x' />" +
                "<Mapping Key='mmap' Value='old.png' OpenControl='x' /><Mapping Key='pdf' Value='icpdf.png' /><Mapping Key='zip' Value='iczip.png' />" +
                "</ByExtension></DocIcons>");
            // The jobs below are expected to read this static root, so they edit the temporary
            // file and not the host's.
            SPUtility.SetupRoot = root;

            new DeployMindMapIconJob().Execute(Guid.Empty);
            var keys = XDocument.Load(docIcon).Root.Element("ByExtension").Elements().Select(m => (string)m.Attribute("Key")).ToArray();
            // The stale mmap entry keeps its place and gets the new icon, while xmmap goes after
            // pdf and before zip, its place in key order.
            Assert.Equal(new[] { "doc", "mmap", "pdf", "xmmap", "zip" }, keys);
            Assert.Equal(new[] { "DocMMMap_16x16.png" }, Mappings(docIcon, "mmap"));

            new RetractMindMapIconJob().Execute(Guid.Empty);
            keys = XDocument.Load(docIcon).Root.Element("ByExtension").Elements().Select(m => (string)m.Attribute("Key")).ToArray();
            Assert.Equal(new[] { "doc", "pdf", "zip" }, keys);
        }
    }
}
