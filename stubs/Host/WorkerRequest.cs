// Stand-in for IIS and SharePoint (not the real products): hands one HttpListener request to ASP.NET and writes
// ASP.NET's answer back; runs each request in the culture of its web, as SharePoint's request module does.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint;

namespace ConnectSP.Host
{
    internal class WorkerRequest : HttpWorkerRequest
    {
        private readonly HttpListenerContext context;
        private readonly string appPhysicalPath;
        private readonly byte[] body;
        private readonly ManualResetEvent done = new ManualResetEvent(false);

        public WorkerRequest(HttpListenerContext context, string appPhysicalPath)
        {
            this.context = context;
            this.appPhysicalPath = appPhysicalPath;
            using (var buffer = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
        }

        /// <summary>Processes the request through ASP.NET and waits until the answer is sent.</summary>
        public void Process()
        {
            HttpRuntime.ProcessRequest(this);
            done.WaitOne();
        }

        private HttpListenerRequest Request { get { return context.Request; } }

        public override string GetUriPath() { return Uri.UnescapeDataString(Request.Url.AbsolutePath); }
        public override string GetQueryString() { return Request.Url.Query.TrimStart('?'); }
        public override string GetRawUrl() { return Request.RawUrl; }
        public override string GetHttpVerbName() { return Request.HttpMethod; }
        public override string GetHttpVersion() { return "HTTP/" + Request.ProtocolVersion; }
        public override string GetRemoteAddress() { return Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return Request.RemoteEndPoint.Port; }
        public override string GetLocalAddress() { return Request.LocalEndPoint.Address.ToString(); }
        public override int GetLocalPort() { return Request.LocalEndPoint.Port; }
        public override string GetServerName() { return Request.Url.Host; }
        public override string GetProtocol() { return Request.Url.Scheme; }
        /// <summary>
        /// Always gives false, even for an https request, unlike IIS, which reports a secure
        /// connection as secure; so ASP.NET's Request.IsSecureConnection is false here.
        /// </summary>
        public override bool IsSecure() { return false; }
        public override string GetAppPath() { return "/"; }
        public override string GetAppPathTranslated() { return appPhysicalPath; }
        public override string GetFilePath() { return GetUriPath(); }
        public override string GetFilePathTranslated() { return MapPath(GetFilePath()); }
        /// <summary>
        /// Always empty, unlike IIS, which returns the part of the path after the file, such as
        /// "/extra" for "/page.aspx/extra"; here the whole path counts as the file path.
        /// </summary>
        public override string GetPathInfo() { return ""; }

        public override string MapPath(string virtualPath)
        {
            return Path.Combine(appPhysicalPath, virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        public override string GetKnownRequestHeader(int index) { return Request.Headers[GetKnownRequestHeaderName(index)]; }
        public override string GetUnknownRequestHeader(string name) { return Request.Headers[name]; }
        public override string[][] GetUnknownRequestHeaders()
        {
            var headers = new System.Collections.Generic.List<string[]>();
            foreach (string name in Request.Headers.AllKeys)
                if (GetKnownRequestHeaderIndex(name) < 0) headers.Add(new[] { name, Request.Headers[name] });
            return headers.ToArray();
        }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) return;
            context.Response.Headers[name] = value;
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            if (length > 0) context.Response.OutputStream.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename)) SendResponseFromStream(file, offset, length);
        }

        /// <summary>
        /// The handle is ignored and nothing is written, unlike IIS, which sends the given range of
        /// that file.
        /// </summary>
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }

        private void SendResponseFromStream(Stream stream, long offset, long length)
        {
            var buffer = new byte[length < 0 ? stream.Length - offset : length];
            stream.Position = offset;
            int read = stream.Read(buffer, 0, buffer.Length);
            SendResponseFromMemory(buffer, read);
        }

        public override void FlushResponse(bool finalFlush) { }

        public override void EndOfRequest()
        {
            try { context.Response.OutputStream.Close(); } catch (Exception) { }
            done.Set();
        }
    }

    /// <summary>SharePoint's request module, as far as the host needs it: each request (and service call) runs in the
    /// culture and UI culture of its web's language (1033: en-US).</summary>
    public class RequestCulture : IHttpModule
    {
        public void Init(HttpApplication application) { application.BeginRequest += (sender, e) => Set(); }
        public void Dispose() { }

        internal static void Set()
        {
            SPContext context = SPContext.Current;
            if (context != null) Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = context.Web.Locale;
        }
    }
}
