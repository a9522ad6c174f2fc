using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace ConnectSP.Tests
{
    /// <summary>The Tasks service (send, update, refresh and search tasks) and the GetTasks.ashx handler.</summary>
    public class TasksTests : IClassFixture<HostFixture>
    {
        private const string Svc = "_vti_bin/Elnerex/Tasks.svc";
        private readonly HostFixture fixture;

        public TasksTests(HostFixture fixture) { this.fixture = fixture; }

        private static string Day(int offset) { return DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        private Dictionary<string, object> Json(string operation, string user, string body)
        {
            Response response = fixture.Send("POST", Svc + "/json/" + operation, user, body, "application/json");
            Assert.True(response.Status == 200, response.Status + " " + response.Body);
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject("{\"d\":" + response.Body + "}");
        }

        private static string Serialize(object value) { return new JavaScriptSerializer().Serialize(value); }

        /// <summary>Sends topics to a list by name as bob; answers the items of the answer.</summary>
        private object[] Send(string listName, params object[] items)
        {
            var answer = (Dictionary<string, object>)Json("AddTaskItems", "CONTOSO\\bob",
                Serialize(new { itemCollection = new { webUrl = fixture.Url(""), listName, items } }))["d"];
            return (object[])answer["items"];
        }

        [Fact]
        public void GetTasksListsTheTaskListsOfAWeb()
        {
            XNamespace t = "http://tempuri.org/";
            Func<string, string, string, Dictionary<string, string>> lists = (user, web, edit) =>
            {
                string body = "<s:Envelope xmlns:s='http://schemas.xmlsoap.org/soap/envelope/'><s:Body><GetTasks xmlns='" + t + "'><webUrl>" + SecurityElement.Escape(web)
                    + "</webUrl><requireEditPermissions>" + edit + "</requireEditPermissions></GetTasks></s:Body></s:Envelope>";
                var request = (HttpWebRequest)WebRequest.Create(fixture.Url(Svc));
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Headers["SOAPAction"] = "\"http://tempuri.org/ITasks/GetTasks\"";
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x"));
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return XDocument.Parse(reader.ReadToEnd()).Descendants().Where(e => e.Name.LocalName == "Key")
                        .ToDictionary(k => k.Value, k => ((XElement)k.NextNode).Value);
            };
            Assert.Equal(new[] { "Project Tasks", "Tasks" }, lists("CONTOSO\\bob", fixture.Url(""), "true").Values.OrderBy(v => v));
            Assert.Empty(lists("CONTOSO\\carol", fixture.Url(""), "true"));
            Assert.Equal(2, lists("CONTOSO\\carol", fixture.Url(""), "false").Count);
            Assert.Equal("The Web URL <{0}> specified is invalid in this SharePoint server.", lists("CONTOSO\\bob", fixture.Url("nowhere"), "false")[""]);
        }

        [Fact]
        public void AddTaskItemsWritesTheTopicsAndReportsBadOnes()
        {
            object[] items = Send("Project Tasks",
                new { title = "Draw the map", priority = 1, startDate = Day(0), dueDate = Day(3), percentComplete = 50, assignedTo = "CONTOSO\\carol", description = "<span>Central topic</span>" },
                new { title = "Bad priority", priority = 9, percentComplete = -1 });
            var added = (Dictionary<string, object>)items[0];
            Assert.Equal(true, added["isSuccess"]);
            Assert.Equal("(1) High", added["priorityText"]);
            Assert.Equal(Day(3), added["dueDate"]);
            Assert.Equal(50m, Convert.ToDecimal(added["percentComplete"]));
            Assert.Equal("CONTOSO\\carol", added["assignedTo"]);
            Assert.Equal("In Progress", added["status"]);
            Assert.Equal("<div style=\"display:inline\">Central topic</div>", fixture.Host.Run(() =>
                (string)SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb.Lists["Project Tasks"].Items.Cast<SPListItem>().Single(i => i.Title == "Draw the map")["Body"]));
            Assert.Equal("9 is invalid priority value for this field. Value is expected to be from 1 to 3.", ((Dictionary<string, object>)items[1])["message"]);

            var notes = (Dictionary<string, object>)Json("AddTaskItems", "CONTOSO\\bob",
                Serialize(new { itemCollection = new { webUrl = fixture.Url(""), listName = "Notes", items = new[] { new { title = "A note", priority = 2, dueDate = Day(1), percentComplete = 10 } } } }))["d"];
            Assert.Equal(4, notes["errorCode"]);
            Assert.Contains("Priority", ((object[])notes["missingFields"]).Cast<string>());
        }
    }
}
