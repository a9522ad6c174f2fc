/*
 * Defines the contracts that Site.GetSiteData reads and returns: siteexplorer names a web URL,
 * which may be a server-relative path, and the categories to load, and gets back one listcategory
 * per category, each holding its lists keyed by web id and list id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Elnerex.SharePoint.ConnectSP.Services
{

    [System.Runtime.Serialization.DataContract]
    public class siteexplorer
    {
        /// <summary>
        /// Strings start empty instead of null, while categories and listcategories start null;
        /// GetSiteData replaces listcategories on every call.
        /// </summary>
        private Guid _id = Guid.Empty;
        private string _url = "";
        private string _title = "";
        private string _topicId = "";
        private Collection<string> _categories = null;
        private List<listcategory> _listcategories = null;
        private string _message = "";

        [DataMember]
        public string url { get { return _url; } set { _url = value; } }
        [DataMember]
        public string title { get { return _title; } set { _title = value; } }
        [DataMember]
        public string topicId { get { return _topicId; } set { _topicId = value; } }
        [DataMember]
        public Collection<string> categories { get { return _categories; } set { _categories = value; } }
        [DataMember]
        public List<listcategory> listcategories { get { return _listcategories; } set { _listcategories = value; } }
        [DataMember]
        public string message { get { return _message; } set { _message = value; } }
    }

    /// <summary>
    /// type is the requested category name, title a localized name set by the first web that
    /// matches, and message the last error met while loading this category.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class listcategory
    {
        private string _type;
        private string _title;
        private string _topicId;
        private string _message;
        private System.Collections.Generic.Dictionary<string, list> _lists;

        [DataMember]
        public string type { get { return _type; } set { _type = value; } }
        [DataMember]
        public string title { get { return _title; } set { _title = value; } }
        [DataMember]
        public string topicId { get { return _topicId; } set { _topicId = value; } }
        [DataMember]
        public string message { get { return _message; } set { _message = value; } }
        [DataMember]
        public System.Collections.Generic.Dictionary<string, list> lists { get { return _lists; } set { _lists = value; } }
    }
}
