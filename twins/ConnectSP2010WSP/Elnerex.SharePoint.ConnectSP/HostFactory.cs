/*
 * Builds the WCF hosts for the service classes and gives each host endpoints defined in code.
 * CreateServiceHost picks the base addresses and hands them to CustomHost: either one address from
 * the Common settings, or every address it was given. When the host applies its configuration,
 * CustomHost adds two endpoints for each http or https base address. One is a SOAP endpoint at the
 * address itself and the other is a web-style endpoint at the relative address json. Both use a
 * client credential type read from the current request's logon identity. Common.THROW_ERR decides
 * whether a caught exception is rethrown or logged and replaced by a fallback.
 */
using System;
using System.ComponentModel;
using System.Web;
using Microsoft.SharePoint;
using System.Web.Script.Serialization;
using Microsoft.SharePoint.Utilities;
using System.ServiceModel.Activation;
using System.ServiceModel;
using System.Linq;

namespace Elnerex.SharePoint.ConnectSP
{
    public class HostFactory : WebScriptServiceHostFactory
    {
        
        /// <summary>
        /// When multiple bindings are disabled, slot 0 of the supplied array is overwritten with
        /// Common.GetBaseAddress() and only that one address is used. Otherwise every address
        /// passed in is kept. An empty array fails at index 0 and ends in the catch.
        /// </summary>
        protected override ServiceHost CreateServiceHost(Type t, Uri[] baseAddresses)
        {
            try
            {
                if (!Common.MultipleBindingsEnabled)
                {
                    baseAddresses[0] = Common.GetBaseAddress();
                    return new CustomHost(t, baseAddresses[0]);
                }
                return new CustomHost(t, baseAddresses);
            }
            catch (Exception ex)
            {
                // The failure goes to the event log. Unless THROW_ERR is set, a host is still
                // built from the array as it stands at that point, which already holds the
                // replaced address if the failure came after the assignment to slot 0.
                EventProvider.WriteError("Custom host factory adding failed. Exception details below.\r\n{0}".Replace("{0}", ex.ToString()), LogMessages.FACTORY_ERROR_EVENTID);
                if (Common.THROW_ERR) throw;
                return new CustomHost(t, baseAddresses);
            }
            
        }
    }

    public class CustomHost : ServiceHost
    {
        /// <summary>
        /// 100 * 1024 * 1024 = 104,857,600 bytes. It is the message size limit on every binding
        /// built here, and also the string content quota on the web and WS2007 bindings.
        /// </summary>
        private const int MAX_MSG_SIZE = 100 * 1024 * 1024;
            
        public CustomHost(Type t, params Uri[] baseAddresses)
            : base(t, baseAddresses)
        { }

        /// <summary>
        /// ServiceHost calls this while the base constructor runs, after the base addresses are
        /// recorded. BaseAddresses is therefore already filled, but anything assigned in a
        /// CustomHost constructor body would not be yet. Endpoints from the config file load first,
        /// and the endpoints built in code are added next to them.
        /// </summary>
        protected override void ApplyConfiguration()
        {
            base.ApplyConfiguration();
            ApplyEndPoints();
        }

        /// <summary>
        /// Returns the metadata behavior already on the description, or adds a new one, so the
        /// description carries at most one instance and callers can change its settings in place.
        /// </summary>
        private System.ServiceModel.Description.ServiceMetadataBehavior ApplyMexBehavior()
        {
            System.ServiceModel.Description.ServiceMetadataBehavior mexBehavior = this.Description.Behaviors.Find<System.ServiceModel.Description.ServiceMetadataBehavior>();

            // Add MEX support if it isn't already there.
            if (mexBehavior == null)
            {
                mexBehavior = new System.ServiceModel.Description.ServiceMetadataBehavior();
                this.Description.Behaviors.Add(mexBehavior);
            }
            return mexBehavior;
        }

        private void ApplyEndPoints(Uri baseAddress)
        {
            if (baseAddress.Scheme == Uri.UriSchemeHttp)
            {
                AddBasicHttpEndPoint(BasicHttpSecurityMode.TransportCredentialOnly);
                AddWebHttpEndPoint(WebHttpSecurityMode.TransportCredentialOnly, "json");
            }
            else if (baseAddress.Scheme == Uri.UriSchemeHttps)
            {
                AddBasicHttpEndPoint(BasicHttpSecurityMode.Transport);
                AddWebHttpEndPoint(WebHttpSecurityMode.Transport, "json");
            }
        }

        /// <summary>
        /// The security mode is chosen by each base address's scheme. An http address gets
        /// TransportCredentialOnly, which authenticates at the HTTP level without transport
        /// encryption. An https address gets Transport. Any other scheme adds nothing. The endpoint
        /// addresses are relative ("" and json), so each endpoint resolves against the base address
        /// whose scheme matches its binding.
        /// </summary>
        private void ApplyEndPoints()
        {
            foreach (Uri baseAddress in this.BaseAddresses)
            {
                if (baseAddress.Scheme == Uri.UriSchemeHttp)
                {
                    AddBasicHttpEndPoint(BasicHttpSecurityMode.TransportCredentialOnly);
                    AddWebHttpEndPoint(WebHttpSecurityMode.TransportCredentialOnly, "json");
                }
                else if (baseAddress.Scheme == Uri.UriSchemeHttps)
                {
                    AddBasicHttpEndPoint(BasicHttpSecurityMode.Transport);
                    AddWebHttpEndPoint(WebHttpSecurityMode.Transport, "json");
                }
            }
        }


        /// <summary>
        /// Adds a SOAP 1.1 endpoint at the base address itself for the first key in
        /// ImplementedContracts. If the service has no contract, First throws.
        /// </summary>
        private void AddBasicHttpEndPoint(BasicHttpSecurityMode basicHttpSecurityMode)
        {
            BasicHttpBinding bind = new BasicHttpBinding(basicHttpSecurityMode);
            bind.Name = "MyBasicHttpBinding";
            bind.MaxReceivedMessageSize = MAX_MSG_SIZE;
            bind.Security.Transport.ClientCredentialType = GetCurrentCredential();
            base.AddServiceEndpoint(ImplementedContracts.Keys.First(), bind, "");
        }

        /// <summary>
        /// Adds an endpoint under the given relative address, which callers pass as json. The
        /// attached WebHttpBehavior lets the contract's web-invoked operations be called with plain
        /// HTTP requests instead of SOAP envelopes.
        /// </summary>
        private void AddWebHttpEndPoint(WebHttpSecurityMode webHttpSecurityMode, string address)
        {
            WebHttpBinding bind = new WebHttpBinding(webHttpSecurityMode);
            bind.Name = "MyHttpBinding";
            bind.MaxReceivedMessageSize = MAX_MSG_SIZE;
            bind.ReaderQuotas.MaxStringContentLength = MAX_MSG_SIZE;
            bind.Security.Transport.ClientCredentialType = GetCurrentCredential();
            System.ServiceModel.Description.ServiceEndpoint endPoint = base.AddServiceEndpoint(ImplementedContracts.Keys.First(), bind, address);
            System.ServiceModel.Description.WebHttpBehavior behavior = new System.ServiceModel.Description.WebHttpBehavior();
            endPoint.Behaviors.Add(behavior);
        }

        private void AddWSHttpEndPoint(SecurityMode securityMode)
        {
            WS2007HttpBinding binder = new WS2007HttpBinding(securityMode);
            binder.Name = "MyWS2007Binding";
            binder.MaxReceivedMessageSize = MAX_MSG_SIZE;
            binder.ReaderQuotas.MaxStringContentLength = MAX_MSG_SIZE;
            base.AddServiceEndpoint(ImplementedContracts.Keys.First(), binder, "");
        }

        /// <summary>
        /// Maps the request's logon authentication type to a WCF transport credential type. The
        /// names are matched case-sensitively, and any other value, such as NTLM or Kerberos, keeps
        /// the Ntlm default.
        /// </summary>
        private HttpClientCredentialType GetCurrentCredential()
        {
            HttpClientCredentialType type = HttpClientCredentialType.Ntlm;
            try
            {
                switch (HttpContext.Current.Request.LogonUserIdentity.AuthenticationType)
                {
                    case "Basic":
                        type = HttpClientCredentialType.Basic;
                        break;
                    case "Certificate":
                        type = HttpClientCredentialType.Certificate;
                        break;
                    case "Digest":
                        type = HttpClientCredentialType.Digest;
                        break;
                    case "Federation":
                        // Federation maps to None, so the transport asks the client for no
                        // credential.
                        type = HttpClientCredentialType.None;
                        break;
                    case "Negotiate":
                        type = HttpClientCredentialType.Windows;
                        break;
                }
            }
            catch (Exception)
            {
                // Outside a request, HttpContext.Current is null and the dereference above throws.
                // Unless THROW_ERR is set, the result stays Ntlm.
                if (Common.THROW_ERR) throw;
            }
            return type;
        }
    }
}
