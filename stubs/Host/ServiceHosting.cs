// Stand-in for IIS (not the real product): activates the WCF services of ISAPI/Elnerex/*.svc for every web, through
// the factory each .svc names, and gives every call the ASP.NET context (HttpContext.Current) IIS would give it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ConnectSP.Host
{
    internal static class ServiceHosting
    {
        private static readonly List<ServiceHostBase> hosts = new List<ServiceHostBase>();

        /// <summary>Opens each .svc of &lt;root&gt;/ISAPI/Elnerex at &lt;web&gt;/_vti_bin/Elnerex/X.svc for the webs
        /// of the content web applications, on the host's port (Mono's HttpListener shares it with the ASP.NET prefix).</summary>
        public static void Open(string rootDir)
        {
            string dir = Path.Combine(rootDir, "ISAPI", "Elnerex");
            if (!Directory.Exists(dir)) return;
            var webUrls = SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites).SelectMany(s => s.AllWebs).Select(w => w.Url).ToList();
            foreach (string svc in Directory.GetFiles(dir, "*.svc"))
            {
                string text = File.ReadAllText(svc);
                Type service = Type.GetType(Attribute(text, "Service"), true);
                var factory = (ServiceHostFactory)Activator.CreateInstance(Type.GetType(Attribute(text, "Factory"), true));
                MethodInfo create = factory.GetType().GetMethod("CreateServiceHost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(Type), typeof(Uri[]) }, null);
                foreach (string webUrl in webUrls)
                {
                    var address = new Uri(webUrl.TrimEnd('/') + "/_vti_bin/Elnerex/" + Path.GetFileName(svc));
                    ServiceHost host;
                    // IIS activates a service on its first request: the factory and the host read that request.
                    HttpContext.Current = new HttpContext(new MessageRequest(address, new WebHeaderCollection()));
                    try { host = (ServiceHost)create.Invoke(factory, new object[] { service, new[] { address } }); }
                    finally { HttpContext.Current = null; }
                    Prepare(host);
                    host.Open();
                    hosts.Add(host);
                }
            }
        }

        public static void Close()
        {
            foreach (ServiceHostBase host in hosts)
                try { host.Abort(); } catch (Exception) { }
            hosts.Clear();
        }

        private static string Attribute(string directive, string name)
        {
            return Regex.Match(directive, name + "\\s*=\\s*\"([^\"]*)\"").Groups[1].Value;
        }

        /// <summary>What IIS decides for the service: anonymous transport (the host serves Basic logins without
        /// checking them, and Mono's listener has no NTLM), the host name as bound (a wildcard prefix would bind the
        /// port a second time), the JSON endpoint before the SOAP one (with the SOAP endpoint first Mono answers SOAP
        /// posts with 404), and the ASP.NET context on each call.</summary>
        private static void Prepare(ServiceHost host)
        {
            var endpoints = host.Description.Endpoints.OrderBy(e => e.Binding is WebHttpBinding ? 0 : 1).ToList();
            host.Description.Endpoints.Clear();
            foreach (ServiceEndpoint endpoint in endpoints)
            {
                var basic = endpoint.Binding as BasicHttpBinding;
                if (basic != null && basic.Security.Mode == BasicHttpSecurityMode.TransportCredentialOnly) basic.Security.Mode = BasicHttpSecurityMode.None;
                if (basic != null) { basic.Security.Transport.ClientCredentialType = HttpClientCredentialType.None; basic.HostNameComparisonMode = HostNameComparisonMode.Exact; }
                var web = endpoint.Binding as WebHttpBinding;
                if (web != null && web.Security.Mode == WebHttpSecurityMode.TransportCredentialOnly) web.Security.Mode = WebHttpSecurityMode.None;
                if (web != null) { web.Security.Transport.ClientCredentialType = HttpClientCredentialType.None; web.HostNameComparisonMode = HostNameComparisonMode.Exact; }
                endpoint.Behaviors.Add(new AspNetContextBehavior());
                host.Description.Endpoints.Add(endpoint);
            }
        }

        /// <summary>Runs each operation with HttpContext.Current built from the message's URL and HTTP headers
        /// (ASP.NET compatibility mode), holding the farm lock as every request does.</summary>
        private class AspNetContextBehavior : IEndpointBehavior
        {
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                if (endpoint.Binding is WebHttpBinding) endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new JsonErrorHandler());
                foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
                    operation.Invoker = new ContextInvoker(operation.Invoker);
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }

        /// <summary>A JSON call that fails (e.g. a misspelled parameter) is answered 400 with the error's text, as IIS
        /// answers it; Mono's own fault cannot be written as JSON and its writer's exception would end the process.</summary>
        private class JsonErrorHandler : IErrorHandler
        {
            public bool HandleError(Exception error) { return false; }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                fault = Message.CreateMessage(version, null, error.Message, new DataContractJsonSerializer(typeof(string)));
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                fault.Properties.Add(HttpResponseMessageProperty.Name, new HttpResponseMessageProperty { StatusCode = HttpStatusCode.BadRequest });
            }
        }

        private class ContextInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker inner;

            public ContextInvoker(IOperationInvoker inner) { this.inner = inner; }

            public bool IsSynchronous { get { return true; } }
            public object[] AllocateInputs() { return inner.AllocateInputs(); }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                OperationContext operation = OperationContext.Current;
                object property;
                var headers = operation.IncomingMessageProperties.TryGetValue(HttpRequestMessageProperty.Name, out property)
                    ? ((HttpRequestMessageProperty)property).Headers : new WebHeaderCollection();
                Uri url = operation.IncomingMessageProperties.Via ?? operation.IncomingMessageHeaders.To;
                lock (HostServer.FarmLock)
                {
                    HttpContext.Current = new HttpContext(new MessageRequest(url, headers));
                    RequestCulture.Set();
                    try { return inner.Invoke(instance, inputs, out outputs); }
                    finally { HttpContext.Current = null; }
                }
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) { throw new NotSupportedException(); }
        }

        /// <summary>The ASP.NET request of a service call: its URL and headers; it writes nothing.</summary>
        private class MessageRequest : SimpleWorkerRequest
        {
            private readonly Uri url;
            private readonly WebHeaderCollection headers;

            public MessageRequest(Uri url, WebHeaderCollection headers)
                : base(url.AbsolutePath.TrimStart('/'), url.Query.TrimStart('?'), TextWriter.Null)
            {
                this.url = url;
                this.headers = headers;
            }

            public override string GetUriPath() { return Uri.UnescapeDataString(url.AbsolutePath); }
            public override string GetFilePath() { return GetUriPath(); }
            public override string GetPathInfo() { return ""; }
            public override string GetRawUrl() { return url.PathAndQuery; }
            public override string GetQueryString() { return url.Query.TrimStart('?'); }
            public override string GetHttpVerbName() { return "POST"; }
            public override string GetServerName() { return url.Host; }
            public override int GetLocalPort() { return url.Port; }
            public override string GetKnownRequestHeader(int index) { return headers[GetKnownRequestHeaderName(index)]; }
            public override string GetUnknownRequestHeader(string name) { return headers[name]; }
            public override string[][] GetUnknownRequestHeaders()
            {
                return headers.AllKeys.Where(n => GetKnownRequestHeaderIndex(n) < 0).Select(n => new[] { n, headers[n] }).ToArray();
            }
        }
    }
}
