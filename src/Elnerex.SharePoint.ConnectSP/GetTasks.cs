/*
 * Serves task items of the current SharePoint site as JSON or JSONP over HTTP. ProcessRequest
 * reads filter parameters from the request, walks the task lists of the current web, converts each
 * item with CSPTask.GetCSPTask and runs a chain of independent filters (assignee, due date,
 * priority, keyword, completion). Each filter can only clear a shared matches flag, so a task is
 * kept when none of them rejects it. Matching tasks are gathered in memory, serialized once by
 * Common.Serialize, and written either plain or wrapped in a validated callback. Any exception
 * ends the request with localized error text instead of data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using System.Collections.Specialized;
using System.Text;
using Microsoft.SharePoint.Utilities;


namespace Elnerex.SharePoint.ConnectSP
{
    public class GetTasks : IHttpHandler
    {
        /// <summary>
        /// Used when no assignedMode is sent: the empty collection returns null for every key, so
        /// every filter below is skipped and all task items are returned.
        /// </summary>
        private NameValueCollection DummyParams()
        {
            // Dummy request
            return new NameValueCollection();
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                NameValueCollection p;
                // Only assignedMode decides the source; when it is missing or empty, every other
                // parameter in the request is ignored too, even if present.
                if (!string.IsNullOrEmpty(context.Request.Params["assignedMode"]))
                {
                    p = context.Request.Params;
                }
                else
                {
                    p = DummyParams();
                }
                
                string assignedMode = p["assignedMode"];
                string assignedTo = p["assignedTo"];
                string dueMode = p["dueMode"];
                string dateRange = p["dateRange"];
                string pickedDate = p["pickedDate"];
                string priority = p["priority"];
                string keyword = p["keyword"];
                string searchIn = p["searchIn"];
                string useCompletionRange = p["useCompletionRange"];
                string completePercentFrom = p["completePercentFrom"];
                string completePercentTo = p["completePercentTo"];

                List<CSPTask> tasks = new List<CSPTask>();
                SPQuery query = new SPQuery();
                query.RowLimit = 2000;// list threshold is 20,000 by default - of course this would only work if the tasks per user are way smaller than that.
                // Only lists directly in the current web are scanned, and the RowLimit applies to
                // each GetItems call, so every task list can contribute up to 2000 items.
                foreach(SPList list in SPContext.Current.Web.Lists)
                {
                    if((list.BaseTemplate == SPListTemplateType.Tasks) || list.BaseTemplate == SPListTemplateType.TasksWithTimelineAndHierarchy)
                    {                        
                        foreach(SPListItem item in list.GetItems(query))
                        {
                            // Filters below only ever set this to false and none stops the others,
                            // so later parse steps still run, and can throw, for a task already
                            // rejected.
                            bool matches = true;

                            CSPTask csptask = CSPTask.GetCSPTask(item);

                            //assigned
                            if (assignedMode == "myself")
                            {
                                // 'myself' keeps tasks whose assignee IDs include the signed-in
                                // user's ID.
                                if (!csptask.assignedToID.Contains(SPContext.Current.Web.CurrentUser.ID))
                                {
                                    matches = false;
                                }
                            }
                            else if (assignedMode == "explicit")
                            {
                                bool foundAssignedUser = false;
                                // For 'explicit', assignedTo is matched case-insensitively as a
                                // substring of the stored login name, the resolved user's email or
                                // the resolved user's login name; one hit is enough. Example:
                                // 'ann' matches an assignee whose email contains 'Ann'.
                                foreach (string currentAssignedUserLoginName in csptask.assignedTo)
                                {
                                    // An exception at any step here, such as a failed user lookup,
                                    // skips the remaining checks for that name only; unless
                                    // Common.THROW_ERR is set, the loop moves on to the next
                                    // assignee.
                                    try
                                    {
                                        SPUser user = SPContext.Current.Web.AllUsers[currentAssignedUserLoginName];
                                        if (currentAssignedUserLoginName.ToLower().Contains(assignedTo.ToLower()))
                                        {
                                            foundAssignedUser = true;
                                        }
                                        if (user.Email.ToLower().Contains(assignedTo.ToLower()))
                                        {
                                            foundAssignedUser = true;
                                        }
                                         if (user.LoginName.ToLower().Contains(assignedTo.ToLower()))
                                        {
                                            foundAssignedUser = true;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                                        if (Common.THROW_ERR) { throw; }
                                    }
                                }
                                if (!foundAssignedUser)
                                {
                                    matches = false;
                                }
                            }

                            // due
                            if (dueMode == "relativeToPickedDate" && pickedDate != "null")
                            {
                                // The literal string 'null' from the client means no date was
                                // picked and turns this branch off. An unparsable due date rejects
                                // the task, and the switch then runs on DateTime.MinValue without
                                // changing that.
                                DateTime itaskDate; if (!DateTime.TryParse(csptask.dueDate, out itaskDate)) matches = false; // no due date: in no range
                                // pickedDate is Unix time in milliseconds; a non-numeric value
                                // makes long.Parse throw, which sends the whole request to the
                                // outer catch.
                                DateTime pickedNET = CSPTask.ConvertFromUnixTimestampMillis(long.Parse(pickedDate));
                                // Codes against the picked moment: 1 equal, 2 strictly after, 3 on
                                // or after, 4 strictly before, 5 on or before; other codes apply
                                // no date filter. Full DateTime values are compared, so code 1
                                // also needs the time of day to match.
                                switch(dateRange)
                            {
                                    case "1":
                                        if (itaskDate != pickedNET)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "2":
                                        if (itaskDate <= pickedNET)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "3":
                                        if (itaskDate < pickedNET)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "4":
                                        if (itaskDate >= pickedNET)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "5":
                                        if (itaskDate > pickedNET)
                                        {
                                            matches = false;
                                        }
                                        break;
                            }
                        }
                            else if(dueMode == "relativeToToday")
                            {
                                DateTime itaskDate; if (!DateTime.TryParse(csptask.dueDate, out itaskDate)) matches = false; // no due date: in no range
                                // Codes are measured from DateTime.Today, midnight of the server's
                                // current day: 1 and 2 keep dates from one month or seven days ago
                                // onward, 3 before today, 4 up to today's midnight, 5 to 7 exactly
                                // yesterday, today or tomorrow at midnight, 8 today onward, 9
                                // after today's midnight, and 10 to 13 are inclusive windows.
                                // Unknown codes filter nothing.
                                switch(dateRange)
                                {
                                    case "1":
                                        if(itaskDate < DateTime.Today.AddMonths(-1))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "2":
                                        if (itaskDate < DateTime.Today.AddDays(-7))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "3":
                                        if (itaskDate >= DateTime.Today)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "4":
                                        if (itaskDate > DateTime.Today)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "5":
                                        if (itaskDate != DateTime.Today.AddDays(-1))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "6":
                                        if (itaskDate != DateTime.Today)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "7":
                                        if (itaskDate != DateTime.Today.AddDays(1))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "8":
                                        if (itaskDate < DateTime.Today)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "9":
                                        if (itaskDate <= DateTime.Today)
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "10":
                                        // Example: with today as day D, this keeps D through D+7
                                        // inclusive, and code 11 keeps D+7 through D+14, so a task
                                        // due at midnight of D+7 passes both.
                                        if (itaskDate < DateTime.Today || itaskDate > DateTime.Today.AddDays(7))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "11":
                                        if (itaskDate < DateTime.Today.AddDays(7) || itaskDate > DateTime.Today.AddDays(14))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "12":
                                        if (itaskDate < DateTime.Today || itaskDate > DateTime.Today.AddMonths(1))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "13":
                                        if (itaskDate < DateTime.Today.AddMonths(1) || itaskDate > DateTime.Today.AddMonths(2))
                                        {
                                            matches = false;
                                        }
                                        break;
                                }
                            }

                            //priority
                            if(((priority ?? "0") != "0") && (csptask.priority != int.Parse(priority)))
                            {
                                // A missing priority or '0' means any priority; otherwise the
                                // value must parse as an integer, or the request fails, and must
                                // equal the task's priority exactly.
                                matches = false;
                            }

                            // keyword search
                            string lowerCaseKeyword = keyword;
                            // Keyword and fields are both lower-cased, so matching ignores case.
                            // searchIn '0' checks the description, '1' the title and '2' either;
                            // any other value applies no keyword filter. A task without a
                            // description never matches under '0'.
                            if (!string.IsNullOrEmpty(lowerCaseKeyword))
                            {
                                lowerCaseKeyword = lowerCaseKeyword.ToLower();
                                switch (searchIn)
                                {
                                    case "0":
                                        if (csptask.description == null || !csptask.description.ToLower().Contains(lowerCaseKeyword))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "1":
                                        if (!csptask.title.ToLower().Contains(lowerCaseKeyword))
                                        {
                                            matches = false;
                                        }
                                        break;
                                    case "2":
                                        if (!(csptask.title.ToLower().Contains(lowerCaseKeyword) || (csptask.description != null && csptask.description.ToLower().Contains(lowerCaseKeyword))))
                                        {
                                            matches = false;
                                        }
                                        break;
                                }
                            }

                            // Completion
                            if (useCompletionRange == "true")
                            {
                                // Only the exact string 'true' enables this; both bounds must then
                                // parse as doubles, and a value equal to either bound is kept.
                                double dcompletePercentFrom = double.Parse(completePercentFrom);
                                double dcompletePercentTo = double.Parse(completePercentTo);
                                if (csptask.percentComplete < dcompletePercentFrom || csptask.percentComplete > dcompletePercentTo)
                                {
                                    matches = false;
                                }
                            }

                            // Strip out non-XHTML Compliant Code (for JSONP)
                            if (!string.IsNullOrEmpty(csptask.description))
                            {
                                // Runs for every task, kept or not, before the match check; the
                                // same object is added to the list, so the serialized description
                                // is the converted one.
                                csptask.description = Common.GetXHTMLString(csptask.description);
                            }
                            if (matches)
                            {
                                tasks.Add(csptask);
                            }
                        }
                    }                    
                }

                // JSON Response
                {
                    // Serialization runs once, after all lists are scanned, so nothing is written
                    // to the response until every filter has finished.
                    StringBuilder json = Common.Serialize(tasks);

                    // HANDLE JSONP
                    {
                        // The callback is HTML-encoded and then must be a plain JavaScript
                        // identifier (letter, underscore or $ first, then word characters or $).
                        // Example: 'cb_1' yields 'cb_1([...]);' as text/javascript, while 'a.b' or
                        // no callback gives plain JSON.
                        string callback = SPEncode.HtmlEncode(context.Request["callback"]);
                        if (!string.IsNullOrEmpty(callback) && System.Text.RegularExpressions.Regex.IsMatch(callback, @"^[A-Za-z_$][\w$]*$"))
                        {
                            context.Response.ContentType = "text/javascript";
                            context.Response.Write(callback + "(" + json.ToString() + ");");
                        }
                        else
                        {
                            context.Response.ContentType = "application/json";
                            context.Response.Write(json.ToString());
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Output is only written after serialization, so an exception raised while
                // filtering leaves just this error text in the response.
                context.Response.ContentType = "text/plain";
                context.Response.Write("<b>" + Localization.GetResourceString("Client_GeneralError") + "</b>");
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                if(Common.THROW_ERR) { throw; }
            }
        }   
        
        public bool IsReusable
        {
            get
            {
                // False makes ASP.NET create a new handler instance for each request.
                return false;
            }
        }
    }
}
