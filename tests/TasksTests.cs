/*
 * Drives the Tasks service through its JSON endpoint and one raw SOAP call, and the GetTasks.ashx
 * handler through GET queries. Json wraps each reply as {"d": ...} before deserializing, so any
 * JSON value comes back under the key "d". Send posts AddTaskItems to the root web as one fixed
 * account and also seeds the tasks used for searching. Dates travel as yyyy-MM-dd strings built by
 * Day relative to today, so expectations move with the run date. Tasks added here stay in the
 * shared lists, which is why the search filters keep only "Zeta" and "Secret" titles.
 */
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

        /// <summary>
        /// The invariant culture keeps the yyyy-MM-dd text free of culture-specific digits or
        /// calendars.
        /// </summary>
        private static string Day(int offset) { return DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        private Dictionary<string, object> Json(string operation, string user, string body)
        {
            Response response = fixture.Send("POST", Svc + "/json/" + operation, user, body, "application/json");
            Assert.True(response.Status == 200, response.Status + " " + response.Body);
            // The wrapper makes a bare array or primitive reply parse as an object, for example
            // "[1]" becomes {"d":[1]}.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject("{\"d\":" + response.Body + "}");
        }

        /// <summary>
        /// Anonymous objects serialize with their property names as JSON keys, so those names must
        /// match the service's member names.
        /// </summary>
        private static string Serialize(object value) { return new JavaScriptSerializer().Serialize(value); }

        /// <summary>Sends topics to a list by name as bob; answers the items of the answer.</summary>
        private object[] Send(string listName, params object[] items)
        {
            // The projection names listName and items after the variables, giving
            // {"itemCollection":{"webUrl":...,"listName":...,"items":[...]}}.
            var answer = (Dictionary<string, object>)Json("AddTaskItems", "CONTOSO\\bob",
                Serialize(new { itemCollection = new { webUrl = fixture.Url(""), listName, items } }))["d"];
            return (object[])answer["items"];
        }

        [Fact]
        public void GetTasksListsTheTaskListsOfAWeb()
        {
            XNamespace t = "http://tempuri.org/";
            // GetTasks is called with a hand-built request that sets the SOAPAction and a Basic
            // Authorization header of the user with the password "x". The reply is read as Key
            // elements, each paired with the element right after it.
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
            // With requireEditPermissions true, the account that can edit sees both task lists.
            Assert.Equal(new[] { "Project Tasks", "Tasks" }, lists("CONTOSO\\bob", fixture.Url(""), "true").Values.OrderBy(v => v));
            // An account without edit rights gets no lists when edit rights are required, and both
            // lists when they are not.
            Assert.Empty(lists("CONTOSO\\carol", fixture.Url(""), "true"));
            Assert.Equal(2, lists("CONTOSO\\carol", fixture.Url(""), "false").Count);
            // An unknown web answers one entry under the empty key, holding the error message.
            Assert.Equal("The Web URL <{0}> specified is invalid in this SharePoint server.", lists("CONTOSO\\bob", fixture.Url("nowhere"), "false")[""]);
        }

        [Fact]
        public void AddTaskItemsWritesTheTopicsAndReportsBadOnes()
        {
            // The second topic is invalid: priority 9 lies outside 1..3.
            object[] items = Send("Project Tasks",
                new { title = "Draw the map", priority = 1, startDate = Day(0), dueDate = Day(3), percentComplete = 50, assignedTo = "CONTOSO\\carol", description = "<span>Central topic</span>" },
                new { title = "Bad priority", priority = 9, percentComplete = -1 });
            var added = (Dictionary<string, object>)items[0];
            Assert.Equal(true, added["isSuccess"]);
            // Priority 1 is answered as the choice text "(1) High", and 50% complete gives the
            // status "In Progress".
            Assert.Equal("(1) High", added["priorityText"]);
            Assert.Equal(Day(3), added["dueDate"]);
            Assert.Equal(50m, Convert.ToDecimal(added["percentComplete"]));
            Assert.Equal("CONTOSO\\carol", added["assignedTo"]);
            Assert.Equal("In Progress", added["status"]);
            // The description's span is stored in the Body field as an inline div.
            Assert.Equal("<div style=\"display:inline\">Central topic</div>", fixture.Host.Run(() =>
                (string)SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb.Lists["Project Tasks"].Items.Cast<SPListItem>().Single(i => i.Title == "Draw the map")["Body"]));
            Assert.Equal("9 is invalid priority value for this field. Value is expected to be from 1 to 3.", ((Dictionary<string, object>)items[1])["message"]);

            // The Notes list lacks the task fields, so the answer carries errorCode 4 and names
            // the missing fields, Priority among them.
            var notes = (Dictionary<string, object>)Json("AddTaskItems", "CONTOSO\\bob",
                Serialize(new { itemCollection = new { webUrl = fixture.Url(""), listName = "Notes", items = new[] { new { title = "A note", priority = 2, dueDate = Day(1), percentComplete = 10 } } } }))["d"];
            Assert.Equal(4, notes["errorCode"]);
            Assert.Contains("Priority", ((object[])notes["missingFields"]).Cast<string>());
        }
            /// <summary>
            /// One task is added to the list by its ID through AddTaskItem, then updated, read back
            /// and sent bad updates.
            /// </summary>
            [Fact]
        public void UpdateTaskItemChangesAndClearsFieldsAndReportsBadItems()
        {
            string listId = fixture.Host.Run(() => SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb.Lists["Project Tasks"].ID.ToString());
            var sent = (Dictionary<string, object>)Json("AddTaskItem", "CONTOSO\\bob", Serialize(new { item = new { spSiteURL = fixture.Url(""), spListID = listId,
                title = "Update me", priority = 2, dueDate = Day(2), percentComplete = 0 } }))["d"];
            Assert.True((bool)sent["isSuccess"], (string)sent["message"]);
            // update wraps the given anonymous object as {"item": ...} and returns the "d"
            // dictionary.
            Func<object, Dictionary<string, object>> update = item => (Dictionary<string, object>)Json("UpdateTaskItem", "CONTOSO\\bob", Serialize(new { item }))["d"];
            // An empty dueDate clears the field, which is answered as null, and 100% complete
            // gives the status "Completed".
            var updated = update(new { spSiteURL = sent["spSiteURL"], spListID = sent["spListID"], spItemID = sent["spItemID"], title = "Updated", priority = 3, dueDate = "", percentComplete = 100 });
            Assert.True((bool)updated["isSuccess"], (string)updated["message"]);
            Assert.Equal("(3) Low", updated["priorityText"]);
            Assert.Null(updated["dueDate"]);
            Assert.Equal("Completed", updated["status"]);

            // GetTaskItems reads the item back by site, list and item id, here as a different
            // account from the one that wrote it.
            var refreshed = (Dictionary<string, object>)((object[])((Dictionary<string, object>)Json("GetTaskItems", "CONTOSO\\carol",
                Serialize(new { itemCollection = new { items = new[] { new { spSiteURL = sent["spSiteURL"], spListID = sent["spListID"], spItemID = sent["spItemID"] } } } }))["d"])["items"])[0];
            Assert.Equal("Updated", refreshed["title"]);

            // an assignee that does not resolve stops the whole update
            var unknown = update(new { spSiteURL = sent["spSiteURL"], spListID = sent["spListID"], spItemID = sent["spItemID"], title = "Renamed", assignedTo = "CONTOSO\\nobody" });
            Assert.Equal("Invalid Resource ID.", unknown["message"]);
            Assert.Equal("Updated", unknown["title"]);

            // A missing item id is reported with the title that was sent.
            Assert.Equal("Item Nothing here cannot be found", update(new { spSiteURL = sent["spSiteURL"], spListID = sent["spListID"], spItemID = 999, title = "Nothing here" })["message"]);
            // A site URL on another host is refused before any item is looked up.
            Assert.Equal("This site belongs to different server, cross domain mode is not supported in part.",
                update(new { spSiteURL = "http://elsewhere.example/", spListID = sent["spListID"], spItemID = sent["spItemID"], title = "Elsewhere" })["message"]);
        }

        [Fact]
        public void SearchTaskItemsAppliesEachRule()
        {
            // month is the first day of this month. week is the first day of this week under the
            // current culture: adding 7 keeps the modulo non-negative, so on a Wednesday (3) with
            // Monday (1) first, (3-1+7)%7 = 2 and week is two days back.
            DateTime today = DateTime.Today, month = new DateTime(today.Year, today.Month, 1);
            DateTime week = today.AddDays(-(((int)today.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7));
            // one task is due on the first day of next week
            int[] offsets = new[] { -35, -8, -1, 0, 1, 8, 35, (week.AddDays(7) - today).Days }.Distinct().ToArray();
            // Titles are "Zeta <offset>", with " Omega" added on offset 1. Past tasks get priority
            // 1 and one assignee, while the rest get priority 2 and another assignee. Only offset
            // 0 has 60% and the description "Omega".
            Send("Project Tasks", offsets.Select(o => (object)new { title = "Zeta " + o + (o == 1 ? " Omega" : ""), priority = o < 0 ? 1 : 2, dueDate = Day(o),
                percentComplete = o == 0 ? 60 : 0, assignedTo = o < 0 ? "CONTOSO\\bob" : "CONTOSO\\carol", description = o == 0 ? "Omega" : "notes" }).ToArray());
            object[] sites = { new { url = fixture.Url("") } };
            // The search keeps only "Zeta" and "Secret" titles, sorted and joined with spaces, so
            // tasks left by other tests do not change the result.
            Func<string, object, string> search = (user, filter) => string.Join(" ", ((object[])Json("SearchTaskItems", user,
                Serialize(new { query = new { sites, filter } }))["d"])
                .Cast<Dictionary<string, object>>().Select(t => (string)t["title"]).Where(t => t.StartsWith("Zeta") || t.StartsWith("Secret")).OrderBy(t => t));
            // expected applies a C# predicate to the same offsets to produce the title string the
            // service should return.
            Func<Func<DateTime, bool>, string> expected = rule =>
                string.Join(" ", offsets.Where(o => rule(DateTime.Today.AddDays(o))).Select(o => "Zeta " + o + (o == 1 ? " Omega" : "")).OrderBy(t => t));

            // The predicates define each dateRange code, for example 1 is last month, 5 is
            // yesterday, 10 is this week and 13 is next month.
            var relative = new Dictionary<int, Func<DateTime, bool>>
            {
                { 1, d => d >= month.AddMonths(-1) && d < month }, { 2, d => d >= week.AddDays(-7) && d < week }, { 3, d => d < today },
                { 4, d => d <= today }, { 5, d => d == today.AddDays(-1) }, { 6, d => d == today }, { 7, d => d == today.AddDays(1) },
                { 8, d => d >= today }, { 9, d => d > today }, { 10, d => d >= week && d < week.AddDays(7) },
                { 11, d => d >= week.AddDays(7) && d < week.AddDays(14) }, { 12, d => d >= month && d < month.AddMonths(1) },
                { 13, d => d >= month.AddMonths(1) && d < month.AddMonths(2) },
            };
            // Assert.True is used with a message so that a failure names the failing range code.
            foreach (var range in relative)
                Assert.True(expected(range.Value) == search("CONTOSO\\bob", new { dueMode = "relativeToToday", dateRange = range.Key, keyword = "Zeta", searchIn = 1 }), "range " + range.Key);
            // These codes compare the due date with pickedDate, which is today here, so the same
            // predicates apply.
            var picked = new Dictionary<int, Func<DateTime, bool>>
            {
                { 1, d => d == today }, { 2, d => d > today }, { 3, d => d >= today }, { 4, d => d < today }, { 5, d => d <= today },
            };
            foreach (var range in picked)
                Assert.True(expected(range.Value) == search("CONTOSO\\bob", new { dueMode = "relativeToPickedDate", dateRange = range.Key, pickedDate = Day(0), keyword = "Zeta", searchIn = 1 }), "picked " + range.Key);

            // searchIn 0 matches the description (Zeta 0), 1 matches the title (Zeta 1 Omega) and
            // 2 matches either.
            Assert.Equal("Zeta 0", search("CONTOSO\\bob", new { keyword = "Omega", searchIn = 0 }));
            Assert.Equal("Zeta 1 Omega", search("CONTOSO\\bob", new { keyword = "Omega", searchIn = 1 }));
            Assert.Equal("Zeta 0 Zeta 1 Omega", search("CONTOSO\\bob", new { keyword = "Omega", searchIn = 2 }));
            // "myself" returns the tasks assigned to the caller, which are the three past ones.
            Assert.Equal("Zeta -1 Zeta -35 Zeta -8", search("CONTOSO\\bob", new { assignedMode = "myself", keyword = "Zeta", searchIn = 1 }));
            Assert.Equal(expected(d => d >= today), search("CONTOSO\\bob", new { assignedMode = "explicit", assignedTo = "CONTOSO\\carol", keyword = "Zeta", searchIn = 1 }));
            Assert.Equal(expected(d => d < today), search("CONTOSO\\bob", new { priority = "(1) High", keyword = "Zeta", searchIn = 1 }));
            // The completion range 50–70 finds only the task at 60%.
            Assert.Equal("Zeta 0", search("CONTOSO\\bob", new { useCompletionRange = true, completePercentFrom = 50, completePercentTo = 70, keyword = "Zeta", searchIn = 1 }));
            // The "Secret plan" task is hidden from this account and found by the next one.
            Assert.Equal("", search("CONTOSO\\bob", new { keyword = "Secret", searchIn = 1 }));
            Assert.Equal("Secret plan", search("CONTOSO\\alice", new { keyword = "Secret", searchIn = 1 }));

            // a list without a Priority field fails alone; the next list is searched with none of its conditions
            string[] ids = fixture.Host.Run(() =>
            {
                // "Dated Notes" gets a DueDate field but no Priority field, and its ID is listed
                // before the task list's.
                SPWeb web = SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb;
                SPList dated = web.Lists[web.Lists.Add("Dated Notes", "", SPListTemplateType.GenericList)];
                dated.Fields.Add("DueDate", SPFieldType.DateTime, false);
                return dated.ID + " " + web.Lists["Project Tasks"].ID;
            }).Split(' ');
            // Giving lists restricts the search to these two lists, in this order.
            sites = new object[] { new { url = fixture.Url(""), lists = ids.Select(id => new { id }).ToArray() } };
            // Only the task due today with priority "(2) Normal" comes from Project Tasks, and the
            // list without Priority adds nothing.
            Assert.Equal("Zeta 0", search("CONTOSO\\bob", new { dueMode = "relativeToToday", dateRange = 6, priority = "(2) Normal", keyword = "Zeta", searchIn = 1 }));
        }

        [Fact]
        public void PrioritiesSitesAndTheSampleQuery()
        {
            string sites = Serialize(new { sites = new[] { new { url = fixture.Url("") } } });
            // Mono's WCF writes a ReadOnlyCollection as {"list":[...]}
            Func<string, object[]> list = operation => (object[])((Dictionary<string, object>)Json(operation, "CONTOSO\\bob", sites)["d"])["list"];
            // Priorities come back in choice order.
            Assert.Equal(new object[] { "(1) High", "(2) Normal", "(3) Low" }, list("GetPriorities"));
            Assert.Equal(fixture.Url(""), ((Dictionary<string, object>)list("GetSites")[0])["url"]);
            // GetSeralizedInfo with type "searchquery" answers a sample query whose object has a
            // "filter" key.
            Assert.True(((Dictionary<string, object>)Json("GetSeralizedInfo", "CONTOSO\\bob", "{\"type\":\"searchquery\"}")["d"]).ContainsKey("filter"));
        }

        [Fact]
        public void GetTasksHandlerGivesTheWebsTasksAsJsonOrJsonp()
        {
            // titlesOf GETs the handler as one fixed account with the given query and parses the
            // reply as a JSON array of tasks.
            Func<string, List<string>> titlesOf = query => ((object[])new JavaScriptSerializer().DeserializeObject(fixture.Send("GET", "_layouts/Elnerex/GetTasks.ashx" + query, "CONTOSO\\alice").Body))
                .Cast<Dictionary<string, object>>().Select(t => (string)t["title"]).ToList();
            List<string> titles = titlesOf("");
            Assert.Contains("Write the project plan", titles);
            Assert.Contains("Secret plan", titles);
            Assert.Contains("Write the project plan", titlesOf("?callback=my-list")); // not a plain function name: plain JSON

            // callback=show is a plain function name, so the reply is wrapped as show([...]), and
            // assignedMode=myself keeps only the caller's tasks.
            Response mine = fixture.Send("GET", "_layouts/Elnerex/GetTasks.ashx?assignedMode=myself&priority=0&callback=show", "CONTOSO\\alice");
            Assert.StartsWith("show([", mine.Body);
            Assert.Contains("Review the ideas map", mine.Body);
            Assert.DoesNotContain("Write the project plan", mine.Body);

            // due on or before today: a task without a due date is in no range
            List<string> dueTitles = titlesOf("?assignedMode=all&dueMode=relativeToToday&dateRange=4");
            // A task due on or before today is listed, while one without a due date is not.
            Assert.Contains("Review the ideas map", dueTitles);
            Assert.DoesNotContain("Secret plan", dueTitles);

            // The "Secret plan" task is absent from the reply for an account that cannot see it.
            Assert.DoesNotContain("Secret plan", fixture.Send("GET", "_layouts/Elnerex/GetTasks.ashx", "CONTOSO\\carol").Body);
        }

        [Fact]
        public void ATaskAssignedToAGroupListsTheGroup()
        {
            fixture.Host.Run(() =>
            {
                SPWeb web = SPWebService.ContentService.WebApplications.First().Sites[0].RootWeb;
                SPListItem item = web.Lists["Tasks"].Items.Add();
                item["Title"] = "Team review";
                // AssignedTo is set to a site group's ID rather than a user.
                item["AssignedTo"] = web.SiteGroups["Team Site Visitors"].ID;
                item.Update();
                return "";
            });
            var task = ((object[])new JavaScriptSerializer().DeserializeObject(fixture.Send("GET", "_layouts/Elnerex/GetTasks.ashx", "CONTOSO\\alice").Body))
                .Cast<Dictionary<string, object>>().Single(t => (string)t["title"] == "Team review");
            Assert.Equal(true, task["isSuccess"]);
            // assignedTo is answered as an array of names, here holding the group's name.
            Assert.Equal(new object[] { "Team Site Visitors" }, task["assignedTo"]);
        }
}
}
