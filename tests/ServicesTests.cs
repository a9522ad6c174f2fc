/*
 * Calls the services under _vti_bin/Elnerex over HTTP in two styles. Soap builds a SOAP 1.1
 * envelope in the tempuri.org namespace, sends the matching SOAPAction header and returns the
 * single <operation>Result element. Json posts a JSON body to <svc>/json/<operation> and
 * deserializes the reply into dictionaries, arrays and primitives. Both helpers assert status 200
 * first, with the body in the failure message. Side effects are then cross-checked by reading
 * SharePoint objects through fixture.Host.Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Elnerex.SharePoint.ConnectSP;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security;
using System.Xml.Linq;
using Xunit;

namespace ConnectSP.Tests
{
    /// <summary>The WCF services under _vti_bin/Elnerex, called as the desktop client and the page scripts call them.</summary>
    public class ServicesTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture fixture;

        public ServicesTests(HostFixture fixture) { this.fixture = fixture; }

        /// <summary>A SOAP 1.1 call (BasicHttp endpoint at the .svc address); answers the result element.</summary>
        private XElement Soap(string svc, string contract, string operation, string user, params (string Name, string Value)[] args)
        {
            XNamespace t = "http://tempuri.org/";
            // Each argument becomes a child element named after Name, in the order given. Its
            // value passes through SecurityElement.Escape, so &, <, > and quotes in URLs or names
            // keep the envelope well-formed.
            string body = "<s:Envelope xmlns:s='http://schemas.xmlsoap.org/soap/envelope/'><s:Body><" + operation + " xmlns='" + t + "'>"
                + string.Concat(args.Select(a => "<" + a.Name + ">" + SecurityElement.Escape(a.Value) + "</" + a.Name + ">")) + "</" + operation + "></s:Body></s:Envelope>";
            Response response = fixture.Send("POST", svc, user, body, "text/xml; charset=utf-8", headers: ("SOAPAction", "\"" + t + contract + "/" + operation + "\""));
            Assert.True(response.Status == 200, response.Status + " " + response.Body);
            // Single throws when the reply holds no Result element or several, so a fault body
            // fails here even though its status was 200.
            return XDocument.Parse(response.Body).Descendants(t + operation + "Result").Single();
        }

        /// <summary>A JSON call of a one-parameter (or parameterless) operation at &lt;svc&gt;/json/&lt;operation&gt;.</summary>
        private object Json(string svc, string operation, string user, string body)
        {
            Response response = fixture.Send("POST", svc + "/json/" + operation, user, body, "application/json");
            Assert.True(response.Status == 200, response.Status + " " + response.Body);
            // DeserializeObject yields bool, string, Dictionary<string, object> or object[], which
            // is why callers compare with true/false directly and cast to dictionaries and arrays.
            return new JavaScriptSerializer().DeserializeObject(response.Body);
        }

        private const string Common = "_vti_bin/Elnerex/Common.svc", File = "_vti_bin/Elnerex/File.svc", Item = "_vti_bin/Elnerex/Item.svc";

        [Fact]
        public void CommonFindsFilesAndLocalizes()
        {
            // IsFileExists takes a web-relative FileUrl and answers a bare JSON boolean.
            Assert.Equal(true, Json(Common, "IsFileExists", "CONTOSO\\alice", "{\"FileUrl\":\"Shared Documents/readme.txt\"}"));
            Assert.Equal(false, Json(Common, "IsFileExists", "CONTOSO\\alice", "{\"FileUrl\":\"Shared Documents/missing.txt\"}"));
            Assert.Equal("Documents", Json(Common, "GetLocalizedString", null, "{\"Key\":\"SPListCategory_Documents\"}"));
            // GetLocalizedStrings answers a JSON string whose content is itself a JSON object, so
            // the reply is deserialized twice.
            var strings = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject((string)Json(Common, "GetLocalizedStrings", null,
                "{\"strings\":[\"SPListCategory_Tasks\",\"NewForm_Validation_ExistingName\"]}"));
            Assert.Equal("Tasks", strings["SPListCategory_Tasks"]);
            // A value containing a comma comes back as a two-element array, split at the comma,
            // with the second part keeping its leading space.
            Assert.Equal(new object[] { "A map with this name already exists", " please choose another name." }, strings["NewForm_Validation_ExistingName"]);
        }

        [Fact]
        public void CreateMmapValidatesCopiesAndStopsAfterTheTrial()
        {
            string source = fixture.Url("Shared Documents/Forms/AllItems.aspx");
            // create calls CreateDefaultMmap when template is null and CreateMmap with
            // templatePath otherwise. Both answer a string that is either an error message or the
            // URL to open.
            Func<string, string, string> create = (name, template) => template == null
                ? Soap(Common, "ICommon", "CreateDefaultMmap", "CONTOSO\\bob", ("filename", name), ("rootfolder", "Shared Documents"), ("source", source)).Value
                : Soap(Common, "ICommon", "CreateMmap", "CONTOSO\\bob", ("filename", name), ("rootfolder", "Shared Documents"), ("source", source), ("templatePath", template)).Value;
            // The checks run in order: a blank name, a slash, an existing name, and then
            // "bad|name", which passes those checks but fails at creation with the generic prefix.
            Assert.Equal("Please enter a name for the map.", create(" ", null));
            Assert.Equal("The name contains characters that are not allowed in a file name.", create("a/b", null));
            Assert.Equal("A map with this name already exists, please choose another name.", create("Project Plan", null));
            Assert.StartsWith("The map could not be created: ", create("bad|name", null));
            // The failed creation must leave no file behind.
            Assert.Equal(false, Json(Common, "IsFileExists", null, "{\"FileUrl\":\"Shared Documents/bad|name.mmap\"}"));

            // On success the answer is the relative player URL. The map path is escaped data-style
            // ("%20", "%2F"), Mode=Edit is set, and Source is form-encoded with lower-case "%2f"
            // and "+" for spaces.
            Assert.Equal("/_layouts/Elnerex/ConnectSP.aspx?mindMapUrl=Shared%20Documents%2FNew%20Map.mmap&Mode=Edit&Source=%2fShared+Documents%2fForms%2fAllItems.aspx", create("New Map", null));
            // The default map's bytes start with "PK", the signature of a ZIP archive.
            Assert.StartsWith("PK", fixture.Send("GET", "Shared Documents/New Map.mmap?_no_cache_=1").Body);
            Assert.Contains("mindMapUrl=Shared%20Documents%2FFrom%20Template.mmap", create("From Template", "/Service Maps/Templates/Plan Template.mmap"));
            // A map created from a template must be byte-for-byte the template file.
            Assert.Equal("True", fixture.Host.Run(() =>
            {
                SPWeb web = SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb;
                return web.GetFile("Shared Documents/From Template.mmap").OpenBinary().SequenceEqual(web.GetFile("Service Maps/Templates/Plan Template.mmap").OpenBinary()).ToString();
            }));

            fixture.Host.Run(() =>
            {
                ConnectSPLicense license = ConnectSPLicense.GetCurrentLicense();
                // Back-dating the install date to TRIAL_DAYS + 1 days ago ends the trial for the
                // rest of this test.
                license.DateInstalled = DateTime.Today.AddDays(-ConnectSPLicense.TRIAL_DAYS - 1);
                license.Update();
                return "";
            });
            Assert.StartsWith("The map could not be created: ", create("Too Late", null));
            Assert.Equal(false, Json(Common, "IsFileExists", null, "{\"FileUrl\":\"Shared Documents/Too Late.mmap\"}"));
        }

        [Fact]
        public void FileLocksUnlocksAndChecksIn()
        {
            // state reads Locked.mmap's lock and Draft.mmap's check-out as "LockId
            // LockType|CheckOutType", so each step compares a single string.
            Func<string> state = () => fixture.Host.Run(() =>
            {
                SPWeb web = SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb;
                SPFile locked = web.GetFile("Service Maps/Locked.mmap");
                return locked.LockId + " " + locked.LockType + "|" + web.GetFile("Service Maps/Draft.mmap").CheckOutType;
            });
            Assert.Equal("true", Soap(File, "IFile", "Lock", "CONTOSO\\bob", ("url", fixture.Url("Service Maps/Locked.mmap"))).Value);
            // Lock places an exclusive lock with the id "MapEditLock"; Draft.mmap is still checked
            // out Online before CheckIn.
            Assert.Equal("MapEditLock Exclusive|Online", state());
            Assert.Equal("true", Soap(File, "IFile", "Unlock", "CONTOSO\\bob", ("url", fixture.Url("Service Maps/Locked.mmap"))).Value);
            Assert.Equal("true", Soap(File, "IFile", "CheckIn", "CONTOSO\\bob", ("url", fixture.Url("Service Maps/Draft.mmap")), ("comment", "done")).Value);
            // After Unlock the LockId is empty, hence the leading space, and after CheckIn the
            // check-out type is None.
            Assert.Equal(" None|None", state());
        }

        [Fact]
        public void ItemChecksEditRightsAndUpdatesFields()
        {
            // The item is addressed by the URL of its display form with ID=2.
            string body = "{\"itemurl\":\"" + fixture.Url("Lists/Tasks/DispForm.aspx?ID=2") + "\"}";
            Assert.Equal(true, Json(Item, "HasEditPermissions", "CONTOSO\\bob", body));
            // The same item answers false for an account without edit rights on it.
            Assert.Equal(false, Json(Item, "HasEditPermissions", "CONTOSO\\carol", body));

            // Update takes the item URL and Key/Value pairs that name fields and their new values.
            Json(Item, "Update", "CONTOSO\\bob", "{\"item\":{\"itemUrl\":\"" + fixture.Url("Lists/Tasks/DispForm.aspx?ID=2")
                + "\",\"contents\":[{\"Key\":\"Title\",\"Value\":\"Review the ideas map again\"}]}}");
            Assert.Equal("Review the ideas map again", fixture.Host.Run(() =>
                SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb.Lists["Tasks"].GetItemById(2).Title));
        }

        [Fact]
        public void ListGivesTheItemsOfAFolder()
        {
            XElement result = Soap("_vti_bin/Elnerex/List.svc", "IList", "GetItems", "CONTOSO\\alice", ("SiteUrl", fixture.Url("")), ("ListUrl", "Service Maps"));
            // Items are recognised as elements that have an isFolder child. Each becomes a map
            // from child local name to text, sorted by title so the index checks below are stable.
            var items = result.Descendants().Where(i => i.Element(i.Name.Namespace + "isFolder") != null).Select(i => i.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value)).OrderBy(i => i["title"]).ToList();
            Assert.Equal(new[] { "Draft.mmap", "Locked.mmap", "Templates" }, items.Select(i => i["title"]));
            // A file's url is absolute, while the folder's itemUrl below is server-relative.
            Assert.Equal(fixture.Url("Service Maps/Locked.mmap"), items[1]["url"]);
            Assert.Equal(new[] { "false", "false", "true" }, items.Select(i => i["isFolder"]));
            Assert.Equal("/Service Maps/Templates", items[2]["itemUrl"]);
        }

        [Fact]
        public void SiteGivesSubwebsAndListsPerCategory()
        {
            // GetSubWebs takes an empty object and answers the current web as "parent" plus an
            // array of "children".
            var webs = (Dictionary<string, object>)Json("_vti_bin/Elnerex/Site.svc", "GetSubWebs", "CONTOSO\\alice", "{}");
            Assert.Equal("Team Site", ((Dictionary<string, object>)webs["parent"])["Title"]);
            Assert.Equal(fixture.Url("projects"), ((Dictionary<string, object>)((object[])webs["children"])[0])["Url"]);

            // The site URL and category names go inside a "siteexplorer" object, and
            // listcategories comes back in the order the categories were asked for.
            var data = (Dictionary<string, object>)Json("_vti_bin/Elnerex/Site.svc", "GetSiteData", "CONTOSO\\alice",
                "{\"siteexplorer\":{\"url\":\"" + fixture.Url("") + "\",\"categories\":[\"Documents\",\"Tasks\"]}}");
            var categories = ((object[])data["listcategories"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal("Documents", categories[0]["title"]);
            // Each list entry is a Key/Value pair whose Value holds the list's data.
            var lists = ((object[])categories[0]["lists"]).Cast<Dictionary<string, object>>().Select(l => (Dictionary<string, object>)l["Value"]).ToList();
            // The Documents category also lists a subweb's library, and its sitename gives the
            // title of the web that owns it.
            Assert.Equal(new[] { "Shared Documents", "Service Maps", "Project Documents" }, lists.Select(l => l["name"]));
            Assert.Equal("Projects", lists[2]["sitename"]);
            var tasks = ((object[])categories[1]["lists"]).Cast<Dictionary<string, object>>().Select(l => (Dictionary<string, object>)l["Value"]).Single(l => (string)l["name"] == "Tasks");
            Assert.Contains("Write the project plan", ((object[])tasks["items"]).Cast<Dictionary<string, object>>().Select(i => i["title"]));
            // a server-relative site url is read on the request's host
            data = (Dictionary<string, object>)Json("_vti_bin/Elnerex/Site.svc", "GetSiteData", "CONTOSO\\alice", "{\"siteexplorer\":{\"url\":\"/\",\"categories\":[\"Documents\"]}}");
            // Asking with "/" finds the same three document libraries as the absolute URL.
            Assert.Equal(3, ((object[])((Dictionary<string, object>)((object[])data["listcategories"])[0])["lists"]).Length);
        }
    }
}
