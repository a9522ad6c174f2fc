/*
 * Plain title-and-URL records for a web, and for a parent web paired with its child webs.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Elnerex.SharePoint.ConnectSP {
     public class CSPSite {
        public string Title { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Copies both strings out of the SPWeb, so the caller may dispose the web afterwards.
        /// </summary>
        public static CSPSite GetCSPSite(SPWeb web) {
            return new CSPSite() { Title = web.Title, Url = web.Url };
        }
    }

    public class CSPSiteInfo {
        public CSPSite parent {
            get;
            set;
        }
        public List<CSPSite> children {
            get;
            set;
        }
    }
}
