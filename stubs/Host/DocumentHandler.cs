// Stand-in for SharePoint (not the real product): answers GETs of a web (a plain home page naming it) and of the
// documents of its libraries, from the in-memory farm, as SharePoint's own handler does; files of the web
// application folder (the hive's images, scripts, styles) are sent as they are.
using System.IO;
using System.Web;
using Microsoft.SharePoint;

namespace ConnectSP.Host
{
    public class DocumentHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            string physical = context.Request.PhysicalPath;
            if (File.Exists(physical))
            {
                context.Response.ContentType = MimeMapping.GetMimeMapping(physical);
                context.Response.WriteFile(physical);
                return;
            }
            SPWeb web = SPContext.Current.Web;
            SPFile file = web.GetFile(context.Request.Url.AbsolutePath);
            if (file != null && file.Exists)
            {
                context.Response.ContentType = MimeMapping.GetMimeMapping(file.Name);
                context.Response.BinaryWrite(file.OpenBinary());
            }
            else if (context.Request.Url.AbsolutePath.TrimEnd('/') == web.ServerRelativeUrl.TrimEnd('/'))
            {
                context.Response.Write("<html><body><h1>" + HttpUtility.HtmlEncode(web.Title) + "</h1></body></html>");
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }
    }
}
