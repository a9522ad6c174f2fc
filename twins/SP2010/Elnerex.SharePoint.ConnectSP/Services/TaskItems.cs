/*
 * Data contract bundling a list of TaskItem records with status fields: a success flag, message,
 * error text and a numeric error code. It also carries the web URL, the list's name, id and URL,
 * and a string list named missingFields. Every member is an internal property over a private field
 * with [DataMember], which DataContractSerializer honours regardless of access level, using the
 * property names on the wire.
 */
using System.Collections.Generic;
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
        public class TaskItems
        {
            /// <summary>
            /// No field is initialised, so items and missingFields stay null until assigned and
            /// then serialize as null rather than as empty lists.
            /// </summary>
            private List<TaskItem> _items;
            /// <summary>
            /// Defaults to false, so a new instance reads as unsuccessful until isSuccess is set.
            /// </summary>
            private bool _isSuccess;
            private string _message;
            private string _error;
            /// <summary>
            /// errorCode defaults to 0; no code values are defined or checked here.
            /// </summary>
            private int _errorCode;
            private string _webUrl;
            private string _listName;
            /// <summary>
            /// The list id travels as a string, not a Guid.
            /// </summary>
            private string _listID;
            private string _listUrl;
            private List<string> _missingFields;

            [DataMember]
            internal List<TaskItem> items
            {
                get { return _items; }
                set { _items = value; }
            }

            [DataMember]
            internal bool isSuccess
            {
                get { return _isSuccess; }
                set { _isSuccess = value; }
            }

            [DataMember]
            internal string message
            {
                get { return _message; }
                set { _message = value; }
            }

            [DataMember]
            internal string error
            {
                get { return _error; }
                set { _error = value; }
            }

            [DataMember]
            internal int errorCode
            {
                get { return _errorCode; }
                set { _errorCode = value; }
            }

            [DataMember]
            internal string webUrl
            {
                get { return _webUrl; }
                set { _webUrl = value; }
            }

            [DataMember]
            internal string listName
            {
                get { return _listName; }
                set { _listName = value; }
            }

            [DataMember]
            internal string listID
            {
                get { return _listID; }
                set { _listID = value; }
            }

            [DataMember]
            internal string listUrl
            {
                get { return _listUrl; }
                set { _listUrl = value; }
            }

            [DataMember]
            internal List<string> missingFields
            {
                get { return _missingFields; }
                set { _missingFields = value; }
            }
        }
}
