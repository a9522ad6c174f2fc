// Stand-in for SharePoint (not the real product): serves the .aspx pages kept in the farm's libraries (web part pages
// such as SitePages/Map.aspx) through ASP.NET, as SharePoint's SPVirtualPathProvider does.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ConnectSP.Host
{
    internal class FarmPages : VirtualPathProvider
    {
        public static void Register() { HostingEnvironment.RegisterVirtualPathProvider(new FarmPages()); }

        private static byte[] Page(string virtualPath)
        {
            // Only .aspx files are served from the farm, and only from the first content web
            // application, whatever host the request names; SharePoint's provider resolves pages
            // against the web application that serves the request.
            if (!virtualPath.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                string url = SPWebService.ContentService.WebApplications.First().Url.TrimEnd('/') + VirtualPathUtility.ToAbsolute(virtualPath);
                using (var site = new SPSite(url))
                using (SPWeb web = site.OpenWeb())
                {
                    SPFile file = web.GetFile(VirtualPathUtility.ToAbsolute(virtualPath));
                    return file != null && file.Exists ? file.OpenBinary() : null;
                }
            }
            catch (Exception) { return null; }
        }

        public override bool FileExists(string virtualPath) { return Previous.FileExists(virtualPath) || Page(virtualPath) != null; }

        public override VirtualFile GetFile(string virtualPath)
        {
            if (Previous.FileExists(virtualPath)) return Previous.GetFile(virtualPath);
            byte[] page = Page(virtualPath);
            return page == null ? null : new FarmPage(virtualPath, page);
        }

        public override CacheDependency GetCacheDependency(string virtualPath, IEnumerable dependencies, DateTime utcStart)
        {
            return Previous.FileExists(virtualPath) ? Previous.GetCacheDependency(virtualPath, dependencies, utcStart) : null;
        }

        private class FarmPage : VirtualFile
        {
            private readonly byte[] content;
            public FarmPage(string virtualPath, byte[] content) : base(virtualPath) { this.content = content; }
            public override Stream Open() { return new MemoryStream(content); }
        }
    }
}
