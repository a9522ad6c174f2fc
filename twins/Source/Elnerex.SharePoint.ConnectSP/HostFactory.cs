/*
 * Builds WCF service hosts whose endpoints are added in code rather than read from configuration.
 * HostFactory picks the base addresses: when Common.MultipleBindingsEnabled is false it swaps in
 * the single address from Common.GetBaseAddress, otherwise it keeps every address IIS supplied.
 * CustomHost then adds, for each base address, a SOAP endpoint at the base and a web HTTP endpoint
 * at "json", with transport security chosen by the address scheme. The client credential type is
 * copied from how the current request was authenticated. Factory errors are logged and, unless
 * THROW_ERR is set, a host over the original addresses is returned anyway.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Web;
using Microsoft.SharePoint.Administration;
using System.ServiceModel.Description;

namespace Elnerex.SharePoint.ConnectSP
{
    public class HostFactory : WebScriptServiceHostFactory
    {
        /// <summary>
        /// Overrides the WebScriptServiceHostFactory host creation so the custom endpoints below
        /// replace the factory's own defaults.
        /// </summary>
        protected override ServiceHost CreateServiceHost(Type t, Uri[] baseAddresses)
        {
            try
            {
                if (!Common.MultipleBindingsEnabled)
                {
                    // Writes into the caller's array before copying that one address into a new
                    // single-element array.
                    baseAddresses[0] = Common.GetBaseAddress();
                    return new CustomHost(t, new Uri[] { baseAddresses[0] });
                }
                return new CustomHost(t, baseAddresses);
            }
            catch (Exception ex)
            {
                EventProvider.WriteError("Custom host factory adding failed. Exception details below.\r\n{0}"
                    .Replace(@"{0}", ex.ToString()),
                    LogMessages.FACTORY_ERROR_EVENTID);
                if (Common.THROW_ERR) throw;
                return new CustomHost(t, baseAddresses);
            }
        }
    }


    public class CustomHost : ServiceHost
    {
        /// <summary>
        /// 104857600 bytes is 100 × 1024 × 1024, i.e. 100 MiB, used for both message size and
        /// string content length.
        /// </summary>
        private const int MAX_MSG_SIZE = 104857600;

        public CustomHost(Type t, params Uri[] baseAddresses) : base(t, baseAddresses)
        {
        }

        /// <summary>
        /// base.ApplyConfiguration runs first so endpoints and behaviors from configuration are
        /// loaded, then the code endpoints are added on top; this runs while the host is being
        /// built, once BaseAddresses are set.
        /// </summary>
        protected override void ApplyConfiguration()
        {
            base.ApplyConfiguration();
            ApplyEndPoints();
        }

        /// <summary>
        /// Returns the existing ServiceMetadataBehavior or adds a new one, so the behavior
        /// collection never holds two of them.
        /// </summary>
        private ServiceMetadataBehavior ApplyMexBehavior()
        {
            ServiceMetadataBehavior metadataBehavior =
              this.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (metadataBehavior == null)
            {
                metadataBehavior = new ServiceMetadataBehavior();
                this.Description.Behaviors.Add(metadataBehavior);
            }
            return metadataBehavior;
        }

        /// <summary>
        /// Same scheme rule as the loop overload below, applied to one given address.
        /// </summary>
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
        /// An http address gets TransportCredentialOnly (credentials over plain HTTP), https gets
        /// full Transport; any other scheme gets no endpoints. With both an http and an https
        /// address, two endpoint pairs are added, and WCF resolves each relative address against
        /// the base address whose scheme matches the binding.
        /// </summary>
        private void ApplyEndPoints()
        {
            foreach (var baseAddress in BaseAddresses)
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
        /// The empty relative address puts the SOAP endpoint at the base address itself; the
        /// contract is the first implemented contract, so each service is taken to expose one.
        /// </summary>
        private void AddBasicHttpEndPoint(BasicHttpSecurityMode basicHttpSecurityMode)
        {
            BasicHttpBinding binding = new BasicHttpBinding(basicHttpSecurityMode);
            binding.Name = "MyBasicHttpBinding";
            binding.MaxReceivedMessageSize = MAX_MSG_SIZE;
            binding.Security.Transport.ClientCredentialType = GetCurrentCredential();
            AddServiceEndpoint(
              ImplementedContracts.Keys.First(),
              binding, "");
        }

        /// <summary>
        /// WebHttpBinding with WebHttpBehavior gives the REST-style endpoint at the relative
        /// address, here "json"; the string quota is raised too so large text fields are not cut
        /// off by the default reader limit.
        /// </summary>
        private void AddWebHttpEndPoint(WebHttpSecurityMode webHttpSecurityMode, string address)
        {
            WebHttpBinding binding = new WebHttpBinding(webHttpSecurityMode);
            binding.Name = "MyHttpBinding";
            binding.MaxReceivedMessageSize = MAX_MSG_SIZE;
            binding.ReaderQuotas.MaxStringContentLength = MAX_MSG_SIZE;
            binding.Security.Transport.ClientCredentialType = GetCurrentCredential();
            ServiceEndpoint endpoint = AddServiceEndpoint(
              ImplementedContracts.Keys.First(),
              binding, address);
            WebHttpBehavior behavior = new WebHttpBehavior();
            endpoint.Behaviors.Add(behavior);
        }

        /// <summary>
        /// Unlike the other helpers, this leaves the transport client credential type at the
        /// binding default.
        /// </summary>
        private void AddWSHttpEndPoint(SecurityMode securityMode)
        {
            WS2007HttpBinding binding = new WS2007HttpBinding(securityMode);
            binding.Name = "MyWS2007Binding";
            binding.MaxReceivedMessageSize = MAX_MSG_SIZE;
            binding.ReaderQuotas.MaxStringContentLength = MAX_MSG_SIZE;
            AddServiceEndpoint(
              ImplementedContracts.Keys.First(),
              binding, "");
        }

        /// <summary>
        /// Maps the request's authentication type onto the WCF credential type, e.g. "Negotiate"
        /// gives Windows and "Federation" gives None; any other value, or an exception such as when
        /// there is no HttpContext, leaves the default Ntlm unless THROW_ERR rethrows.
        /// </summary>
        private HttpClientCredentialType GetCurrentCredential()
        {
            HttpClientCredentialType auth = HttpClientCredentialType.Ntlm;
            try
            {
                switch (HttpContext.Current.Request.LogonUserIdentity.AuthenticationType)
                {
                    case "Basic":
                        auth = HttpClientCredentialType.Basic;
                        break;
                    case "Certificate":
                        auth = HttpClientCredentialType.Certificate;
                        break;
                    case "Digest":
                        auth = HttpClientCredentialType.Digest;
                        break;
                    case "Federation":
                        auth = HttpClientCredentialType.None;
                        break;
                    case "Negotiate":
                        auth = HttpClientCredentialType.Windows;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                if (Common.THROW_ERR) throw;
            }
            return auth;
        }
    }
}
