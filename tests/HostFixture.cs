/*
 * Starts a separate HostServer for each test class that takes this as a class fixture, on a
 * loopback port that was free at construction and in a fresh directory under the temp path. The
 * host stops when xUnit disposes the fixture after the class's last test. Send is how tests reach
 * the host over HTTP, and it returns the status, Location and body whatever the status is.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ConnectSP.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectSP.Tests
{
    /// <summary>A host of its own (farm from stubs/Host/farm.xml) for one test class, on a free port.</summary>
    public class HostFixture : IDisposable
    {
        public HostFixture()
        {
            // Binding to port 0 makes the system pick an unused port; the listener is stopped at
            // once only to release that number for the host.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = HostServer.Create(port, Path.Combine(Path.GetTempPath(), "connectsp-tests", Guid.NewGuid().ToString("N")));
        }

        public HostServer Host { get; private set; }

        /// <summary>
        /// Leading slashes are dropped before appending, so "/_admin/x" and "_admin/x" give the
        /// same URL.
        /// </summary>
        public string Url(string path) { return Host.Url + path.TrimStart('/'); }

        /// <summary>An HTTP request as the given user (Basic authentication); answers status and body.</summary>
        public Response Send(string method, string path, string user = null, string body = null, string contentType = null, string userAgent = "Mozilla/5.0", params (string Name, string Value)[] headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : Url(path));
            request.Method = method;
            // Redirects are not followed, so a 302 comes back with its Location header for the
            // tests to check.
            request.AllowAutoRedirect = false;
            request.UserAgent = userAgent;
            // The password sent is always x; only the user name varies between callers.
            if (user != null)
                request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x"));
            foreach (var header in headers)
                request.Headers[header.Name] = header.Value;
            if (body != null)
            {
                // Without an explicit type the body is sent as a form post, which the page
                // postbacks rely on.
                request.ContentType = contentType ?? "application/x-www-form-urlencoded";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            // HttpWebRequest throws on 4xx and 5xx statuses. The response carried by the exception
            // is used instead, so tests can assert on statuses such as 403. Failures that have no
            // response still throw.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new Response((int)response.StatusCode, response.Headers["Location"], reader.ReadToEnd());
        }

        public void Dispose() { Host.Stop(); }
    }

    public class Response
    {
        public Response(int status, string location, string body) { Status = status; Location = location; Body = body; }
        public int Status { get; private set; }
        public string Location { get; private set; }
        public string Body { get; private set; }
    }
}
