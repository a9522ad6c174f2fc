/*
 * Models licensed users as plain objects that JavaScriptSerializer can rebuild from JSON. Each
 * User carries a login ID, a last-access time kept as a string, a lock flag and its sites keyed by
 * URL. A new user starts unlocked with one site, and both are stamped with the current local time.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Reflection;

namespace Elnerex.SharePoint.ConnectSP
{
    public class User
    {
        private string _ID;

        public string ID
        {
            get { return _ID; }
            set { _ID = value; }
        }

        private string _LastAccessed;

        public string LastAccessed
        {
            get { return _LastAccessed; }
            set { _LastAccessed = value; }
        }

        private bool _IsLocked;

        public bool IsLocked
        {
            get { return _IsLocked; }
            set { _IsLocked = value; }
        }
        private Dictionary<string, Site> _Sites;

        public Dictionary<string, Site> Sites
        {
            get { return _Sites; }
            set { _Sites = value; }
        }

        /// <summary>
        /// Parameterless constructor lets JavaScriptSerializer create users, and it pre-creates
        /// Sites so JSON without Sites still leaves a non-null map.
        /// </summary>
        public User()
        {
            IsLocked = false;
            this.Sites = new Dictionary<string,ConnectSP.Site>();
        }

        public User(string LoginName, string SiteUrl)
        {
            ID = LoginName;
            LastAccessed = Common.ConvertToFullDateTimeString(DateTime.Now);
            IsLocked = false;
            Sites = new Dictionary<string, Site>();
            // The URL serves as both key and Site value; a null URL makes Add throw.
            Sites.Add(SiteUrl, new Site(SiteUrl));
        }

        public static Dictionary<string, User> DeSerialize(string SerializedInput)
        {
            JavaScriptSerializer deserializer = new JavaScriptSerializer();
            try
            {
                // Expects a JSON object mapping keys to users, e.g. {"u1":{"ID":"u1"}} yields one
                // entry under "u1".
                return deserializer.Deserialize<Dictionary<string, User>>(SerializedInput);
            }
            catch (Exception ex)
            {
                Trace.WriteTrace(MethodInfo.GetCurrentMethod().Name, ex);
                // Rethrows after tracing, keeping the original stack trace.
                throw;
            }
        }
    }

    public class Site
    {
        private string _Url;

        public string Url
        {
            get { return _Url; }
            set { _Url = value; }
        }

        private string _LastAccessed;

        public string LastAccessed
        {
            get { return _LastAccessed; }
            set { _LastAccessed = value; }
        }

        public Site()
        {
        }

        public Site(string SiteUrl)
        {
            Url = SiteUrl;
            LastAccessed = Common.ConvertToFullDateTimeString(DateTime.Now);
        }
    }
}
