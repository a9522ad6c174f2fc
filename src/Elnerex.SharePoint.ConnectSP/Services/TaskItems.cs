/*
 * Defines the data contracts used to return SharePoint task data: TaskItems is the envelope
 * holding a list of TaskItem records plus overall success, message, error code, list identity and
 * any missing field names, and TaskItem holds one task's fields and its own per-item result. The
 * properties are internal but carry [DataMember], so the data contract serializer still writes and
 * reads them while code in other assemblies cannot reach them. Dates and people are plain strings,
 * so their format is set by whatever fills them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    #region Serializables

    /// <summary>
    /// Envelope for a batch of task results; any member left unset is serialized with its default,
    /// null for lists and strings, 0 or false otherwise.
    /// </summary>
    [DataContract]
    public class TaskItems
    {
        /// <summary>
        /// Stays null until assigned, which serializes as null rather than as an empty array.
        /// </summary>
        [DataMember]
        internal List<TaskItem> items
        {
            get;
            set;
        }

        [DataMember]
        internal bool isSuccess
        {
            get;
            set;
        }

        [DataMember]
        internal string message
        {
            get;
            set;
        }

        [DataMember]
        internal string error
        {
            get;
            set;
        }

        /// <summary>
        /// 0 is the default when no code is set.
        /// </summary>
        [DataMember]
        internal int errorCode
        {
            get;
            set;
        }

        [DataMember]
        internal string webUrl
        {
            get;
            set;
        }

        [DataMember]
        internal string listName
        {
            get;
            set;
        }

        [DataMember]
        internal string listID
        {
            get;
            set;
        }

        [DataMember]
        internal string listUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Names of fields the caller expected but did not find on the list; null unless filled.
        /// </summary>
        [DataMember]
        internal List<string> missingFields
        {
            get;
            set;
        }
    }


    /// <summary>
    /// One task row together with the list and site it came from and the result of handling that
    /// row.
    /// </summary>
    [DataContract]
    public class TaskItem
    {
        [DataMember]
        internal string topicID
        {
            get;
            set;
        }

        [DataMember]
        internal string spSiteURL
        {
            get;
            set;
        }

        [DataMember]
        internal string spListName
        {
            get;
            set;
        }

        [DataMember]
        internal string spListID
        {
            get;
            set;
        }

        /// <summary>
        /// An int, matching SharePoint's numeric item IDs; 0 when not set.
        /// </summary>
        [DataMember]
        internal int spItemID
        {
            get;
            set;
        }

        [DataMember]
        internal string title
        {
            get;
            set;
        }

        [DataMember]
        internal string description
        {
            get;
            set;
        }

        /// <summary>
        /// Held as text, so no date parsing or time zone handling happens in this type.
        /// </summary>
        [DataMember]
        internal string startDate
        {
            get;
            set;
        }

        [DataMember]
        internal string dueDate
        {
            get;
            set;
        }

        /// <summary>
        /// Numeric priority is kept next to its display text in priorityText.
        /// </summary>
        [DataMember]
        internal int priority
        {
            get;
            set;
        }

        [DataMember]
        internal string priorityText
        {
            get;
            set;
        }

        /// <summary>
        /// The -1 initializer applies only to instances built with new; the data contract
        /// serializer does not run initializers, so a deserialized object that lacks this member
        /// gets 0.
        /// </summary>
        [DataMember]
        internal double percentComplete
        {
            get;
            set;
        } = -1;

        [DataMember]
        internal string assignedTo
        {
            get;
            set;
        }

        [DataMember]
        internal string Resource
        {
            get;
            set;
        }

        [DataMember]
        internal bool isSuccess
        {
            get;
            set;
        }

        [DataMember]
        internal string message
        {
            get;
            set;
        }

        [DataMember]
        internal string spTaskLinkURL
        {
            get;
            set;
        }

        [DataMember]
        internal string status
        {
            get;
            set;
        }

        [DataMember]
        internal bool attachments
        {
            get;
            set;
        }

        [DataMember]
        internal string createdBy
        {
            get;
            set;
        }

        [DataMember]
        internal string createdOn
        {
            get;
            set;
        }

        [DataMember]
        internal string contentType
        {
            get;
            set;
        }

        [DataMember]
        internal string modifiedBy
        {
            get;
            set;
        }

        [DataMember]
        internal string modifiedOn
        {
            get;
            set;
        }

        [DataMember]
        internal int errorCode
        {
            get;
            set;
        }

        /// <summary>
        /// A long, unlike the int errorCode.
        /// </summary>
        [DataMember]
        internal long eventID
        {
            get;
            set;
        }

        [DataMember]
        internal string spSiteName
        {
            get;
            set;
        }
    }
    #endregion // Serializables
}
