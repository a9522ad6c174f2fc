/*
 * Requests the send-tasks, search-tasks and site-tree pages and checks fragments of their HTML.
 * With debug=1 the pages reference their individual script and style files, and the plain pages do
 * not. PickSite posts the site-tree form back the way a browser does: it GETs the page, takes
 * __VIEWSTATE and __EVENTVALIDATION from the hidden inputs through Hidden, and posts them with
 * urlInput. Tree flattens the rendered node texts so a whole tree compares as one string.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace ConnectSP.Tests
{
    public class TaskPagesTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture fixture;

        public TaskPagesTests(HostFixture fixture) { this.fixture = fixture; }

        private static string Hidden(string body, string name)
        {
            // The pattern needs the attributes in the order name, id, value; when nothing matches,
            // Groups[1].Value is "" and an empty field is posted.
            return Regex.Match(body, "name=\"" + name + "\" id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        /// <summary>Types a url into the site picker and posts the form back.</summary>
        private Response PickSite(string user, string url)
        {
            const string page = "/_layouts/Elnerex/SiteTree.aspx";
            string form = fixture.Send("GET", page, user).Body;
            // An empty __EVENTTARGET makes a plain postback, and the state fields must come from
            // the same GET, because ASP.NET event validation rejects state that does not belong to
            // the form.
            return fixture.Send("POST", page, user, "__EVENTTARGET=&__EVENTARGUMENT=&__VIEWSTATE=" + HttpUtility.UrlEncode(Hidden(form, "__VIEWSTATE")) +
                "&__EVENTVALIDATION=" + HttpUtility.UrlEncode(Hidden(form, "__EVENTVALIDATION")) + "&urlInput=" + HttpUtility.UrlEncode(url));
        }

        [Fact]
        public void SendTasksShowsTheLocalizedFormWiredToTheTaskServiceOfItsWeb()
        {
            Response page = fixture.Send("GET", "/projects/_layouts/Elnerex/SendTasks.aspx");
            Assert.Equal(200, page.Status);
            Assert.Contains("<span id=\"PageHeaderLabel\">Send Tasks to SharePoint</span>", page.Body);
            Assert.Contains("<label for=\"SelectedTopicRadio_1\">Selected topics and their subtopics</label>", page.Body);
            // The button starts out disabled, and its arguments are HTML-encoded, with apostrophes
            // written as &#39;.
            Assert.Contains("disabled=\"disabled\" onclick=\"javascript:return loadJSONObject(&#39;SelectedTopicRadio&#39;,&#39;No tasks were found in the selected topics.&#39;,", page.Body);
            // The service URL is built from the web of the request (/projects), not from the root
            // web.
            Assert.Contains("'" + fixture.Url("projects/_vti_bin/Elnerex/Tasks.svc") + "'", page.Body);
            Assert.DoesNotContain("sendtasks.js", page.Body);

            Response debug = fixture.Send("GET", "/projects/_layouts/Elnerex/SendTasks.aspx?debug=1");
            Assert.Contains("<script src=\"" + fixture.Url("projects/_layouts/Elnerex/scripts/sendtasks.js") + "\"", debug.Body);
            Assert.Contains("href=\"styles/sendtasks.css\"", debug.Body);
            Assert.Contains("onclick=\"javascript:return loadTest();\"", debug.Body);
        }

        [Fact]
        public void SearchTasksRendersItsMessagesAndInDebugModeTheScripts()
        {
            Response page = fixture.Send("GET", "/_layouts/Elnerex/SearchTasks.aspx");
            Assert.Equal(200, page.Status);
            Assert.Contains("'Enter a percentage between 0 and 100.'", page.Body);
            Assert.DoesNotContain("jquery.jstree.js", page.Body);
            Assert.Contains("<script src=\"" + fixture.Url("_layouts/Elnerex/lib/jsTree/jquery.jstree.js") + "\"",
                fixture.Send("GET", "/_layouts/Elnerex/SearchTasks.aspx?debug=1").Body);
        }

        private static string Tree(Response page)
        {
            // This takes the text after each tag with an attribute ending in `_txt"`, joined with
            // "|", for example "Team Site|Projects|Private Projects"; no nodes gives "".
            return string.Join("|", Regex.Matches(page.Body, "_txt\"[^>]*>([^<]*)<").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void SiteTreeShowsTheTreeOfTheTypedWebOrTheErrorWhenItCannotBeOpened()
        {
            Response own = fixture.Send("GET", "/_layouts/Elnerex/SiteTree.aspx");
            // Without a posted URL, the input holds the current web's URL.
            Assert.Contains("value=\"" + fixture.Host.Url.TrimEnd('/') + "\" name=\"urlInput\"", own.Body);
            Assert.Equal("Team Site|Projects|Private Projects", Tree(own));

            // A typed subweb URL roots the tree at that web.
            Assert.Equal("Projects|Private Projects", Tree(PickSite(null, fixture.Url("projects"))));

            // carol has but limited access there (she may open it, not view its pages)
            Response limited = PickSite("CONTOSO\\carol", fixture.Url("projects/private"));
            // The error text is written with its {0} placeholder unfilled, and the tree panel is
            // left out.
            Assert.Contains("<span id=\"ErrorLabel\">The Web URL <{0}> specified is invalid in this SharePoint server.</span>", limited.Body);
            Assert.DoesNotContain("SiteTreePanel", limited.Body);

            // no site collection at that url: SPSite throws before the page's own catches, its last catch answers
            Response none = PickSite(null, "http://nohost.invalid/");
            Assert.Contains("<span id=\"ErrorLabel\">An error occurred while communicating with SharePoint. Please try again.</span>", none.Body);
            // After an error no tree nodes are rendered.
            Assert.Equal("", Tree(none));
        }
    }
}
