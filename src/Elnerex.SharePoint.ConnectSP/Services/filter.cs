/*
 * Declares the WCF data contracts for a search request and its result tree: a searchquery holds a
 * filter and a list of site, each site a list of list, each list a list of item, and priority
 * pairs an id with text. The classes hold no logic, and every member is a field-backed property
 * marked DataMember. The list and item types are also filled by Site.BuildListCategory and serve
 * as values of listcategory.lists. site, list and searchquery carry isSuccess and message so each
 * level can report its own outcome.
 */
using System.Collections.Generic;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    /// <summary>
    /// The properties are internal, but DataContractSerializer reads DataMember members whatever
    /// their access, so all of them are serialized under their property names, not the underscore
    /// field names.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class filter
    {
        /// <summary>
        /// Fields start at their defaults (null strings, 0, false, 0.0), so a member absent from
        /// incoming data keeps that value.
        /// </summary>
        private string _assignedMode;
        private string _assignedTo;
        private string _dueMode;
        private int _dateRange;
        private string _pickedDate;
        private string _priority;
        private string _keyword;
        private int _searchIn;
        private bool _useCompletionRange;
        /// <summary>
        /// The completion bounds are kept apart from the useCompletionRange flag, so they are
        /// carried even when the flag is false.
        /// </summary>
        private double _completePercentFrom;
        private double _completePercentTo;
        private int _timestamp;
        private bool _isNewQuery;
        [System.Runtime.Serialization.DataMember]
        internal string assignedMode { get { return _assignedMode; } set { _assignedMode = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string assignedTo { get { return _assignedTo; } set { _assignedTo = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string dueMode { get { return _dueMode; } set { _dueMode = value; } }
        [System.Runtime.Serialization.DataMember]
        internal int dateRange { get { return _dateRange; } set { _dateRange = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string pickedDate { get { return _pickedDate; } set { _pickedDate = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string priority { get { return _priority; } set { _priority = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string keyword { get { return _keyword; } set { _keyword = value; } }
        [System.Runtime.Serialization.DataMember]
        internal int searchIn { get { return _searchIn; } set { _searchIn = value; } }
        [System.Runtime.Serialization.DataMember]
        internal bool useCompletionRange { get { return _useCompletionRange; } set { _useCompletionRange = value; } }
        [System.Runtime.Serialization.DataMember]
        internal double completePercentFrom { get { return _completePercentFrom; } set { _completePercentFrom = value; } }
        [System.Runtime.Serialization.DataMember]
        internal double completePercentTo { get { return _completePercentTo; } set { _completePercentTo = value; } }
        [System.Runtime.Serialization.DataMember]
        internal int timestamp { get { return _timestamp; } set { _timestamp = value; } }
        [System.Runtime.Serialization.DataMember]
        internal bool isNewQuery { get { return _isNewQuery; } set { _isNewQuery = value; } }
    }
    /// <summary>
    /// One site in a search request or result; lists holds its lists, and isSuccess with message
    /// report this site's outcome.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class site
    {
        private string _url;
        private string _id;
        private List<list> _lists;
        private bool _isSuccess;
        private string _message;
        [System.Runtime.Serialization.DataMember]
        internal List<list> lists { get { return _lists; } set { _lists = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string url { get { return _url; } set { _url = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string id { get { return _id; } set { _id = value; } }
        [System.Runtime.Serialization.DataMember]
        internal bool isSuccess { get { return _isSuccess; } set { _isSuccess = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string message { get { return _message; } set { _message = value; } }
    }
    /// <summary>
    /// Also the value type of listcategory.lists. BuildListCategory sets name from the SharePoint
    /// list title, leaving it null when the list cannot be opened, and items from the query rows;
    /// it sets neither id nor sitename.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class list
    {
        private string _id;
        private string _name;
        private bool _isSuccess;
        private string _message;
        private string _sitename;
        /// <summary>
        /// Null until filled; an entry whose item pass failed keeps it null.
        /// </summary>
        private List<item> _items;
        [System.Runtime.Serialization.DataMember]
        internal string id { get { return _id; } set { _id = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string name { get { return _name; } set { _name = value; } }
        [System.Runtime.Serialization.DataMember]
        internal bool isSuccess { get { return _isSuccess; } set { _isSuccess = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string message { get { return _message; } set { _message = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string sitename { get { return _sitename; } set { _sitename = value; } }
        [System.Runtime.Serialization.DataMember]
        internal List<item> items { get { return _items; } set { _items = value; } }
    }
    /// <summary>
    /// One list item. In BuildListCategory id comes from the ID column, url from EncodedAbsUrl plus
    /// the FileRef tail, and contents from every column of the row.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class item
    {
        private int _id;
        private string _title;
        private string _url;
        private string _itemUrl;
        private string _message;
        private bool _isFolder;
        /// <summary>
        /// Keys are column names and values the raw cell values, so the entries depend on which
        /// columns the query returned.
        /// </summary>
        private System.Collections.Hashtable _contents;
        [System.Runtime.Serialization.DataMember]
        internal int id { get { return _id; } set { _id = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string title { get { return _title; } set { _title = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string url { get { return _url; } set { _url = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string message { get { return _message; } set { _message = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string itemUrl { get { return _itemUrl; } set { _itemUrl = value; } }
        [System.Runtime.Serialization.DataMember]
        internal bool isFolder { get { return _isFolder; } set { _isFolder = value; } }
        [System.Runtime.Serialization.DataMember]
        internal System.Collections.Hashtable contents { get { return _contents; } set { _contents = value; } }
    }
    /// <summary>
    /// Top of the request tree: the filter plus the sites to search, with an overall isSuccess and
    /// message.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class searchquery
    {
        private List<site> _sites;
        private filter _filter;
        private bool _isSuccess;
        private string _message;
        [System.Runtime.Serialization.DataMember]
        internal List<site> sites { get { return _sites; } set { _sites = value; } }
        [System.Runtime.Serialization.DataMember]
        internal filter filter { get { return _filter; } set { _filter = value; } }
        [System.Runtime.Serialization.DataMember]
        internal bool isSuccess { get { return _isSuccess; } set { _isSuccess = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string message { get { return _message; } set { _message = value; } }
    }
    /// <summary>
    /// An id paired with its display text.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class priority
    {
        private int _id;
        private string _text;
        [System.Runtime.Serialization.DataMember]
        internal int id { get { return _id; } set { _id = value; } }
        [System.Runtime.Serialization.DataMember]
        internal string text { get { return _text; } set { _text = value; } }
    }
}
