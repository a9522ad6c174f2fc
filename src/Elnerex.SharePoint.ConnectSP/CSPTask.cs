/*
 * Builds a serializable snapshot of a SharePoint task list item. GetCSPTask reads each built-in
 * task field through Value, which yields null for any field the item's list lacks, so any list
 * gives a task with those members left at their defaults. Errors do not escape unless
 * Common.THROW_ERR is set; instead they come back in isSuccess and message, along with whatever
 * was filled in before the failure. Equality and hashing use only ID and listID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.SharePoint;

namespace Elnerex.SharePoint.ConnectSP {
    /// <summary>
    /// A SharePoint task as the search and the tasks handler return it (WCF and JavaScriptSerializer alike).
    /// Two tasks are equal when they are the same item of the same list.
    /// </summary>
    [DataContract]
    public class CSPTask {
        /// <summary>
        /// Lists start empty and percentComplete starts at -1, so a task whose fields were not read
        /// still serializes empty arrays and a value no real percentage takes.
        /// </summary>
        public CSPTask() {
            assignedTo = new List<string>();
            assignedToID = new List<int>();
            percentComplete = -1;
        }

        [DataMember] public int ID { get; set; }
        [DataMember] public string title { get; set; }
        [DataMember] public string description { get; set; }
        [DataMember] public string startDate { get; set; }
        [DataMember] public string dueDate { get; set; }
        [DataMember] public int priority { get; set; }
        [DataMember] public string priorityText { get; set; }
        [DataMember] public double percentComplete { get; set; }
        [DataMember] public string status { get; set; }
        [DataMember] public List<string> assignedTo { get; set; }
        [DataMember] public List<int> assignedToID { get; set; }
        [DataMember] public string listID { get; set; }
        [DataMember] public string listName { get; set; }
        [DataMember] public string webUrl { get; set; }
        [DataMember] public string url { get; set; }
        [DataMember] public bool isSuccess { get; set; }
        [DataMember] public string message { get; set; }
        [DataMember] public int errorCode { get; set; }

        /// <summary>
        /// The task of a list item; what cannot be read is reported through isSuccess and message.
        /// </summary>
        public static CSPTask GetCSPTask(SPListItem item) {
            CSPTask task = new CSPTask();
            try {
                SPList list = item.ParentList;
                SPWeb web = list.ParentWeb;
                task.ID = item.ID;
                task.title = item.Title;
                task.listID = list.ID.ToString();
                task.listName = list.Title;
                task.webUrl = web.Url;
                task.url = web.Url + "/" + list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + item.ID;
                task.description = Value(item, SPBuiltInFieldId.Body) as string;
                task.status = Value(item, SPBuiltInFieldId.TaskStatus) as string;
                // Dates stay null unless the field holds a DateTime, so an empty date field is
                // sent as null, not as a default date.
                object start = Value(item, SPBuiltInFieldId.StartDate), due = Value(item, SPBuiltInFieldId.TaskDueDate);
                if (start is DateTime) task.startDate = Common.ConvertToShortDateTimeString((DateTime)start);
                if (due is DateTime) task.dueDate = Common.ConvertToShortDateTimeString((DateTime)due);

                task.priorityText = Value(item, SPBuiltInFieldId.Priority) as string;
                SPFieldMultiChoice priorityField = list.Fields.Contains(SPBuiltInFieldId.Priority) ? list.Fields[SPBuiltInFieldId.Priority] as SPFieldMultiChoice : null;
                // Priority is the 1-based position of the text among the field's choices: with
                // choices A, B, C and text B it is 2. Text not among the choices gives 0, and a
                // missing field or empty value gives -1.
                task.priority = priorityField == null || task.priorityText == null ? -1 : priorityField.Choices.IndexOf(task.priorityText) + 1;

                object percent = Value(item, SPBuiltInFieldId.PercentComplete);
                if (percent != null) {
                    task.percentComplete = Convert.ToDouble(percent);
                    SPFieldNumber percentField = list.Fields[SPBuiltInFieldId.PercentComplete] as SPFieldNumber;
                    // A field shown as a percentage stores fractions, so 0.5 becomes 50; otherwise
                    // the stored number is kept.
                    if (percentField != null && percentField.ShowAsPercentage) task.percentComplete *= 100;
                }

                // The assigned-to value is a string of id and name pairs joined by ;#. For
                // example, 7;#A;#12;#B gives ids 7 and 12. A null value becomes an empty string
                // and yields no pairs.
                string[] users = (Value(item, SPBuiltInFieldId.AssignedTo) + "").Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i + 1 < users.Length; i += 2) {
                    int id = int.Parse(users[i]);
                    // An id is looked up among the site groups first and only then among the web's
                    // users, so the principal added may be a group.
                    SPPrincipal user = web.SiteGroups.Cast<SPGroup>().FirstOrDefault(g => g.ID == id) ?? (SPPrincipal)web.AllUsers.GetByID(id);
                    task.assignedToID.Add(user.ID);
                    task.assignedTo.Add(user.LoginName);
                }
                task.isSuccess = true;
            } catch (Exception ex) {
                task.isSuccess = false;
                task.message = ex.Message;
                Trace.WriteTrace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                if (Common.THROW_ERR) throw;
            }
            return task;
        }

        private static object Value(SPListItem item, Guid field) {
            return item.ParentList.Fields.Contains(field) ? item[field] : null;
        }

        /// <summary>
        /// A date picked in the browser (milliseconds since 1970, UTC) as a local date.
        /// </summary>
        public static DateTime ConvertFromUnixTimestampMillis(long millis) {
            // Midnight UTC is shifted to local time before the date part is taken, so 0 gives 1
            // January 1970 east of UTC and 31 December 1969 west of it.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(millis).ToLocalTime().Date;
        }

        public override bool Equals(object obj) {
            CSPTask other = obj as CSPTask;
            return other != null && other.ID == ID && other.listID == listID;
        }

        public override int GetHashCode() {
            return ID ^ (listID ?? "").GetHashCode();
        }
    }
}
