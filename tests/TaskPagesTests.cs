using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace ConnectSP.Tests
{
    /// <summary>The task pages under _layouts/Elnerex: send tasks, search tasks and the site picker.</summary>
    public class TaskPagesTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture fixture;

        public TaskPagesTests(HostFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void SendTasksShowsTheFormWiredToTheTaskService()
        {
            Response page = fixture.Send("GET", "projects/_layouts/Elnerex/SendTasks.aspx", "CONTOSO\\bob");
            Assert.True(page.Status == 200, page.Body);
            Assert.Contains("Send topics as SharePoint tasks", page.Body);
            Assert.Contains("Selected topics with their subtopics", page.Body);
            Assert.Contains("var TasksServiceUrl = '" + fixture.Url("projects/_vti_bin/Elnerex/Tasks.svc") + "'", page.Body);
            Assert.Contains("loadJSONObject(&#39;SelectedTopicRadio&#39;,&#39;No topics were selected to send as tasks.&#39;,&#39;The request could not be processed.&#39;)", HttpUtility.HtmlDecode(page.Body).Replace("'", "&#39;"));

            Response debug = fixture.Send("GET", "projects/_layouts/Elnerex/SendTasks.aspx?debug=1", "CONTOSO\\bob");
            Assert.Contains(fixture.Url("projects/_layouts/Elnerex/scripts/sendtasks.js"), debug.Body);
            Assert.Contains("styles/sendtasks.css", debug.Body);
            Assert.Contains("loadTest()", debug.Body);
        }

        [Fact]
        public void SearchTasksRendersWithItsMessages()
        {
            Response page = fixture.Send("GET", "_layouts/Elnerex/SearchTasks.aspx", "CONTOSO\\bob");
            Assert.True(page.Status == 200, page.Body);
            Assert.Contains("var InvalidPercentMsg = 'Enter a percentage between 0 and 100.'", page.Body);
            Assert.DoesNotContain("jquery.jstree.js", page.Body);
            Assert.Contains(fixture.Url("_layouts/Elnerex/lib/jsTree/jquery.jstree.js"), fixture.Send("GET", "_layouts/Elnerex/SearchTasks.aspx?debug=1", "CONTOSO\\bob").Body);
        }

        [Fact]
        public void SiteTreeShowsTheWebsUnderTheGivenUrl()
        {
            Response page = fixture.Send("GET", "_layouts/Elnerex/SiteTree.aspx", "CONTOSO\\carol");
            Assert.True(page.Status == 200, page.Body);
            Assert.Contains("value=\"" + fixture.Url("").TrimEnd('/') + "\"", page.Body);
            Assert.Contains(">Team Site<", page.Body);
            Assert.Contains(">Projects<", page.Body);

            Response projects = PostUrl(page.Body, fixture.Url("projects"), "CONTOSO\\bob");
            Assert.Contains(">Board<", projects.Body);
            Assert.DoesNotContain(">Team Site<", projects.Body);

            Assert.Contains("<span id=\"ErrorLabel\">The Web URL <{0}> specified is invalid in this SharePoint server.</span>", PostUrl(page.Body, fixture.Url("projects/board"), "CONTOSO\\carol").Body);
            Assert.Contains("The request could not be processed.", PostUrl(page.Body, "no web at all", "CONTOSO\\carol").Body);
        }

        /// <summary>Posts the site picker back with another URL in its box.</summary>
        private Response PostUrl(string form, string url, string user)
        {
            string body = "urlInput=" + HttpUtility.UrlEncode(url);
            foreach (Match hidden in Regex.Matches(form, "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                body += "&" + hidden.Groups[1].Value + "=" + HttpUtility.UrlEncode(HttpUtility.HtmlDecode(hidden.Groups[2].Value));
            return fixture.Send("POST", "_layouts/Elnerex/SiteTree.aspx", user, body);
        }
    }
}
