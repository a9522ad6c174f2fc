/*
 * Defines the data contracts the services exchange: task batches, single tasks, search filters,
 * sites, lists, list items, search queries and priorities. Each type keeps its values in private
 * fields behind internal properties marked DataMember. The data contract serializer reads and
 * writes members marked this way even though they are not public, while code outside this assembly
 * cannot set them. Property names become the element or JSON key names exactly as written,
 * including case. searchquery holds site and filter, site holds list, and TaskItems holds
 * TaskItem.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    /// <summary>
    /// Groups a list of TaskItem values with status and error members, list-identification strings
    /// and a list of names in missingFields. Reference members start as null and serialize as null
    /// until assigned.
    /// </summary>
    [DataContract]
    public class TaskItems
    {

        private List<TaskItem> _items;
        private bool _isSuccess;
        private string _message;
        private string _error;
        private int _errorCode;
        private string _webUrl;
        private string _listName;
        private string _listID;
        private string _listUrl;
        private List<string> _missingFields;

        /// <summary>
        /// Data members without an Order are written in ordinal alphabetical order of their names,
        /// not in declaration order. In the XML form this type's members come out as error,
        /// errorCode, isSuccess, items, listID, listName, listUrl, message, missingFields, webUrl,
        /// and an XML reader has to follow that order.
        /// </summary>
        [DataMember]
        internal List<TaskItem> items { get { return _items; } set { _items = value; } }

        [DataMember]
        internal bool isSuccess { get { return _isSuccess; } set { _isSuccess = value; } }

        [DataMember]
        internal string message { get { return _message; } set { _message = value; } }

        [DataMember]
        internal string error { get { return _error; } set { _error = value; } }

        [DataMember]
        internal int errorCode { get { return _errorCode; } set { _errorCode = value; } }

        [DataMember]
        internal string webUrl { get { return _webUrl; } set { _webUrl = value; } }

        [DataMember]
        internal string listName { get { return _listName; } set { _listName = value; } }

        [DataMember]
        internal string listID { get { return _listID; } set { _listID = value; } }

        [DataMember]
        internal string listUrl { get { return _listUrl; } set { _listUrl = value; } }

        [DataMember]
        internal List<string> missingFields { get { return _missingFields; } set { _missingFields = value; } }
    }

    /// <summary>
    /// One task record. It combines members that locate the task (site URL, list name and ID, item
    /// ID, topicID), the task's own fields, creation and modification members, and a per-item
    /// isSuccess, message and errorCode.
    /// </summary>
    [DataContract]
    public class TaskItem
    {

        private string _topicID;
        private string _spSiteURL;
        private string _spListName;
        private string _spListID;
        private int _spItemID;
        private string _title;
        private string _description;
        /// <summary>
        /// Dates are held as strings, so no date conversion happens during serialization. The text
        /// keeps whatever format the code filling it writes.
        /// </summary>
        private string _startDate;
        private string _dueDate;
        private int _priority;
        private string _priorityText;
        /// <summary>
        /// Set to -1 so a TaskItem built in code whose percentage is never assigned serializes -1
        /// rather than 0. The deserializer creates objects without running field initializers, so a
        /// received TaskItem that lacks this member reads 0, not -1.
        /// </summary>
        private double _percentComplete = -1;
        private string _assignedTo;
        private string _Resource;
        private bool _isSuccess;
        private string _message;

        private string _spTaskLinkURL;
        private string _status;
        private bool _attachments;
        private string _createdBy;
        private string _createdOn;
        private string _contentType;
        private string _modifiedBy;
        private string _modifiedOn;
        private int _errorCode;

        private long _eventID;
        private string _spSiteName;

        [DataMember]
        internal string topicID { get { return _topicID; } set { _topicID = value; } }

        [DataMember]
        internal string spSiteURL { get { return _spSiteURL; } set { _spSiteURL = value; } }

        [DataMember]
        internal string spListName { get { return _spListName; } set { _spListName = value; } }

        [DataMember]
        internal string spListID { get { return _spListID; } set { _spListID = value; } }

        [DataMember]
        internal int spItemID { get { return _spItemID; } set { _spItemID = value; } }

        [DataMember]
        internal string title { get { return _title; } set { _title = value; } }

        [DataMember]
        internal string description { get { return _description; } set { _description = value; } }

        [DataMember]
        internal string startDate { get { return _startDate; } set { _startDate = value; } }

        [DataMember]
        internal string dueDate { get { return _dueDate; } set { _dueDate = value; } }

        [DataMember]
        internal int priority { get { return _priority; } set { _priority = value; } }

        [DataMember]
        internal string priorityText { get { return _priorityText; } set { _priorityText = value; } }

        [DataMember]
        internal double percentComplete { get { return _percentComplete; } set { _percentComplete = value; } }

        [DataMember]
        internal string assignedTo { get { return _assignedTo; } set { _assignedTo = value; } }

        /// <summary>
        /// This is the only capitalized member name in the type, so its key is "Resource", and a
        /// client that sends "resource" does not fill it.
        /// </summary>
        [DataMember]
        internal string Resource { get { return _Resource; } set { _Resource = value; } }

        [DataMember]
        internal bool isSuccess { get { return _isSuccess; } set { _isSuccess = value; } }

        [DataMember]
        internal string message { get { return _message; } set { _message = value; } }

        [DataMember]
        internal string spTaskLinkURL { get { return _spTaskLinkURL; } set { _spTaskLinkURL = value; } }

        [DataMember]
        internal string status { get { return _status; } set { _status = value; } }

        [DataMember]
        internal bool attachments { get { return _attachments; } set { _attachments = value; } }

        [DataMember]
        internal string createdBy { get { return _createdBy; } set { _createdBy = value; } }

        [DataMember]
        internal string createdOn { get { return _createdOn; } set { _createdOn = value; } }

        [DataMember]
        internal string contentType { get { return _contentType; } set { _contentType = value; } }

        [DataMember]
        internal string modifiedBy { get { return _modifiedBy; } set { _modifiedBy = value; } }

        [DataMember]
        internal string modifiedOn { get { return _modifiedOn; } set { _modifiedOn = value; } }

        [DataMember]
        internal int errorCode { get { return _errorCode; } set { _errorCode = value; } }

        /// <summary>
        /// The event ID is a long, while the other numeric identifiers in this type are int.
        /// </summary>
        [DataMember]
        internal long eventID { get { return _eventID; } set { _eventID = value; } }

        [DataMember]
        internal string spSiteName { get { return _spSiteName; } set { _spSiteName = value; } }
    }

    /// <summary>
    /// Search criteria carried inside searchquery. When a request leaves members out, numbers read
    /// as 0, strings as null and useCompletionRange as false, because deserialization runs no
    /// constructors or initializers.
    /// </summary>
    [DataContract]
    public class filter
    {

        private string _assignedMode;
        private string _assignedTo;
        private string _dueMode;
        private int _dateRange;
        private string _pickedDate;
        private string _priority;
        private string _keyword;
        private int _searchIn;
        private bool _useCompletionRange;
        private double _completePercentFrom;
        private double _completePercentTo;
        private int _timestamp;

        [DataMember]
        internal string assignedMode { get { return _assignedMode; } set { _assignedMode = value; } }

        [DataMember]
        internal string assignedTo { get { return _assignedTo; } set { _assignedTo = value; } }

        [DataMember]
        internal string dueMode { get { return _dueMode; } set { _dueMode = value; } }

        [DataMember]
        internal int dateRange { get { return _dateRange; } set { _dateRange = value; } }

        [DataMember]
        internal string pickedDate { get { return _pickedDate; } set { _pickedDate = value; } }

        [DataMember]
        internal string priority { get { return _priority; } set { _priority = value; } }

        [DataMember]
        internal string keyword { get { return _keyword; } set { _keyword = value; } }

        [DataMember]
        internal int searchIn { get { return _searchIn; } set { _searchIn = value; } }

        /// <summary>
        /// The flag is sent alongside the two percentage bounds below, which are doubles like
        /// TaskItem.percentComplete.
        /// </summary>
        [DataMember]
        internal bool useCompletionRange { get { return _useCompletionRange; } set { _useCompletionRange = value; } }

        [DataMember]
        internal double completePercentFrom { get { return _completePercentFrom; } set { _completePercentFrom = value; } }

        [DataMember]
        internal double completePercentTo { get { return _completePercentTo; } set { _completePercentTo = value; } }

        [DataMember]
        internal int timestamp { get { return _timestamp; } set { _timestamp = value; } }
    }

    /// <summary>
    /// Describes a site by url and id, together with a list of list entries and an isSuccess and
    /// message pair.
    /// </summary>
    [DataContract]
    public class site
    {
        private string _url;
        private string _id;
        private List<list> _lists;
        private bool _isSuccess;
        private string _message;

        /// <summary>
        /// Declared before url and id here, but still written after id and isSuccess and before
        /// message and url, because unordered data members are sorted by name.
        /// </summary>
        [DataMember]
        internal List<list> lists { get { return _lists; } set { _lists = value; } }

        [DataMember]
        internal string url { get { return _url; } set { _url = value; } }

        [DataMember]
        internal string id { get { return _id; } set { _id = value; } }

        [DataMember]
        internal bool isSuccess { get { return _isSuccess; } set { _isSuccess = value; } }

        [DataMember]
        internal string message { get { return _message; } set { _message = value; } }
    }

    /// <summary>
    /// Identifies one list by id and name, with its own isSuccess and message pair.
    /// </summary>
    [DataContract]
    public class list
    {
        private string _id;
        private string _name;
        private bool _isSuccess;
        private string _message;

        [DataMember]
        internal string id { get { return _id; } set { _id = value; } }

        [DataMember]
        internal string name { get { return _name; } set { _name = value; } }

        [DataMember]
        internal bool isSuccess { get { return _isSuccess; } set { _isSuccess = value; } }

        [DataMember]
        internal string message { get { return _message; } set { _message = value; } }

    }


    /// <summary>
    /// One row returned by List.GetItems. id is the SharePoint item ID. url is the link built
    /// there: the file itself in a document library, otherwise the display form with ?ID=. itemUrl
    /// is the item URL, made server-relative for folders. isFolder is set for direct subfolders of
    /// the requested folder.
    /// </summary>
    [DataContract]
    public class item
    {
        private int _id;
        private string _title;
        private string _url;
        private string _itemUrl;
        private bool _isFolder;

        [DataMember]
        internal int id { get { return _id; } set { _id = value; } }

        [DataMember]
        internal string title { get { return _title; } set { _title = value; } }

        [DataMember]
        internal string url { get { return _url; } set { _url = value; } }

        [DataMember]
        internal string itemUrl { get { return _itemUrl; } set { _itemUrl = value; } }

        [DataMember]
        internal bool isFolder { get { return _isFolder; } set { _isFolder = value; } }
    }

    /// <summary>
    /// Holds the sites to search, a filter and an isSuccess and message pair.
    /// </summary>
    [DataContract]
    public class searchquery
    {

        private List<site> _sites;
        private filter _filter;
        private bool _isSuccess;
        private string _message;

        [DataMember]
        internal List<site> sites { get { return _sites; } set { _sites = value; } }

        [DataMember]
        internal filter filter { get { return _filter; } set { _filter = value; } }

        [DataMember]
        internal bool isSuccess { get { return _isSuccess; } set { _isSuccess = value; } }

        [DataMember]
        internal string message { get { return _message; } set { _message = value; } }
    }

    /// <summary>
    /// Pairs a numeric id with display text. Its fields have no access modifier and are therefore
    /// private.
    /// </summary>
    [DataContract]
    public class priority
    {

        int _id;
        string _text;

        [DataMember]
        internal int id { get { return _id; } set { _id = value; } }

        [DataMember]
        internal string text { get { return _text; } set { _text = value; } }
    }

}
