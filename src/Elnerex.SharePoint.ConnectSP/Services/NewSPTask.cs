/*
 * Data contract describing one task: its URL, numeric id, name, an integer error value, the name
 * and URL of its list, and two integer list flags. Every member is an internal property over a
 * private field, and [DataMember] lets DataContractSerializer include each one despite its access
 * level, under the property name.
 */
using System.Runtime.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;

namespace Elnerex.SharePoint.ConnectSP.Services
{
    [DataContract]
    public class NewSPTask
    {
        private string _url;
        private int _id;
        private int _error;
        private string _name;
        private string _listName;
        private string _listUrl;
        /// <summary>
        /// The flags and the error value are ints, not bools, and stay 0 until set; no range is
        /// checked here.
        /// </summary>
        private int _isPrivateList;
        private int _isSharedList;

        [DataMember]
        internal string url
        {
            get { return _url; }
            set { _url = value; }
        }

        [DataMember]
        internal int id
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember]
        internal int error
        {
            get { return _error; }
            set { _error = value; }
        }

        [DataMember]
        internal string name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        internal string listName
        {
            get { return _listName; }
            set { _listName = value; }
        }

        [DataMember]
        internal string listUrl
        {
            get { return _listUrl; }
            set { _listUrl = value; }
        }

        [DataMember]
        internal int isPrivateList
        {
            get { return _isPrivateList; }
            set { _isPrivateList = value; }
        }

        [DataMember]
        internal int isSharedList
        {
            get { return _isSharedList; }
            set { _isSharedList = value; }
        }
    }
}
