using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Linq;
using System.ServiceModel.Web;
using System.Web;

namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Hosts the service with endpoints built in code for each base address, so binding sizes and
    /// credential types do not depend on the configuration file.
    /// </summary>
    public class CustomHost : ServiceHost
    {
        /// <summary>
        /// Limit in bytes: 100 * 1024 * 1024 = 104857600. It caps both whole messages and single
        /// string values.
        /// </summary>
        private const int MAX_MSG_SIZE = 104857600; //100MB

        public CustomHost(Type t, params Uri[] baseAddresses)
            : base(t, baseAddresses)
        {
        }

        protected override void ApplyConfiguration()
        {
            base.ApplyConfiguration(); //Applies endpoints already defined in the WCF configuration file
            this.ApplyEndPoints(); //Apply endpoints defined in code, overriding those in the configuration file
        }

        private ServiceMetadataBehavior ApplyMexBehavior()
        {
            //This will let us generate the service metadata
            ServiceMetadataBehavior metadataBehavior = Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (metadataBehavior == null)
            {
                metadataBehavior = new ServiceMetadataBehavior();
                Description.Behaviors.Add(metadataBehavior);
            }
            return metadataBehavior;
        }

        private void ApplyEndPoints(Uri baseAddress)
        {
            if (baseAddress.Scheme == Uri.UriSchemeHttp)
            {
                AddBasicHttpEndPoint(BasicHttpSecurityMode.TransportCredentialOnly); // Used for legacy web services (Web.settings only), supports SOAP 1.1 only
                AddWebHttpEndPoint(WebHttpSecurityMode.TransportCredentialOnly, "json"); // Used for JSON
            }
            else if (baseAddress.Scheme == Uri.UriSchemeHttps)
            {
                AddBasicHttpEndPoint(BasicHttpSecurityMode.Transport); // Used for legacy web services (Web.settings only), supports SOAP 1.1 only
                AddWebHttpEndPoint(WebHttpSecurityMode.Transport, "json"); // Used for JSON
            }
        }

        /// <summary>
        /// Only http and https base addresses get endpoints, and any other scheme is skipped. Each
        /// address gets a SOAP endpoint at its root and a JSON endpoint under the relative address
        /// json, so the two never share a URI.
        /// </summary>
        private void ApplyEndPoints()
        {
            //Metadata is already handled at the virtual service level.

            foreach (Uri baseAddress in base.BaseAddresses)
            {
                if (baseAddress.Scheme == Uri.UriSchemeHttp)
                {
                    // TransportCredentialOnly authenticates the caller over plain HTTP without
                    // encrypting messages; Transport would demand TLS.
                    AddBasicHttpEndPoint(BasicHttpSecurityMode.TransportCredentialOnly); // Used for legacy web services (Web.settings only), supports SOAP 1.1 only
                    AddWebHttpEndPoint(WebHttpSecurityMode.TransportCredentialOnly, "json"); // Used for JSON
                }
                else if (baseAddress.Scheme == Uri.UriSchemeHttps)
                {
                    // Over https the full Transport mode both encrypts and authenticates.
                    AddBasicHttpEndPoint(BasicHttpSecurityMode.Transport); // Used for legacy web services (Web.settings only), supports SOAP 1.1 only
                    AddWebHttpEndPoint(WebHttpSecurityMode.Transport, "json"); // Used for JSON
                }
            }
        }

        /// <summary>
        /// Adds BasicHttpBinding enpoint for legacy web service (Web.settings only), supports SOAP 1.1 only
        /// </summary>
        /// <param name="basicHttpSecurityMode">BasicHttpSecurityMode value
        /// or None, Transport, Message, TransportCredentialOnly</param>
        private void AddBasicHttpEndPoint(BasicHttpSecurityMode basicHttpSecurityMode)
        {
            var basicHttpBinding = new BasicHttpBinding(basicHttpSecurityMode);
            basicHttpBinding.Name = "MyBasicHttpBinding";
            // Raised from the binding default so messages up to MAX_MSG_SIZE are accepted. The
            // endpoint below binds to the first implemented contract only.
            basicHttpBinding.MaxReceivedMessageSize = MAX_MSG_SIZE;

            //security client credentials type - taken from current client authentication machanism
            basicHttpBinding.Security.Transport.ClientCredentialType = GetCurrentCredential();

            // address is passed as empty string since base address already conains v4/
            base.AddServiceEndpoint(ImplementedContracts.Keys.First(), basicHttpBinding, "");
        }

        /// <summary>
        /// Adds WebHttpBinding enpoint for use of passing and returning JSON data
        /// </summary>
        /// <param name="webHttpSecurityMode">WebHttpSecurityMode value
        /// or None, Transport, Message, TransportCredentialOnly</param>
        private void AddWebHttpEndPoint(WebHttpSecurityMode webHttpSecurityMode, string address)
        {
            var webHttpBinding = new WebHttpBinding(webHttpSecurityMode);
            webHttpBinding.Name = "MyHttpBinding";
            webHttpBinding.MaxReceivedMessageSize = MAX_MSG_SIZE;
            // Also raised because the reader quota limits each string on its own; a long string
            // value would otherwise fail even when the message fits.
            webHttpBinding.ReaderQuotas.MaxStringContentLength = MAX_MSG_SIZE;

            //security client credentials type - taken from current client authentication machanism
            webHttpBinding.Security.Transport.ClientCredentialType = GetCurrentCredential();

            // Enable AJAX support
            ServiceEndpoint sepHttp = base.AddServiceEndpoint(ImplementedContracts.Keys.First(), webHttpBinding, address);
            // Without WebHttpBehavior the WebInvoke attributes and JSON formats are not applied,
            // and the endpoint cannot dispatch requests.
            var webHttpBehavior = new WebHttpBehavior();
            sepHttp.Behaviors.Add(webHttpBehavior);
        }

        /// <summary>
        /// Add WSHttpBinding enpoint for use by version 4 api dll newly referenced web services
        /// </summary>
        /// <param name="securityMode">SecurityMode value
        /// or None, Transport, Message, TransportCredentialOnly</param>
        private void AddWSHttpEndPoint(SecurityMode securityMode)
        {
            var wsHttpBinding = new WS2007HttpBinding(securityMode);
            wsHttpBinding.Name = "MyWS2007Binding";
            wsHttpBinding.MaxReceivedMessageSize = MAX_MSG_SIZE;
            wsHttpBinding.ReaderQuotas.MaxStringContentLength = MAX_MSG_SIZE;

            // address is passed as empty string since base address already conains v4/
            base.AddServiceEndpoint(ImplementedContracts.Keys.First(), wsHttpBinding, "");
        }

        /// <summary>
        /// Gets clientcredentialtype property that corresponds to current client authentication
        /// type determined by HttpContext.Current.Request.LogonUserIdentity.AuthenticationType
        /// </summary>
        /// <returns>clientcredentialtype property that is supported by web services [Http]BasicHttpBinding,
        /// WebHttpBinding, WS[2007]HttpBinding</returns>
        private HttpClientCredentialType GetCurrentCredential()
        {
            //default value applicable to multi-client and multi-metod system.
            //If authentication type is not identified, just will continue serving request.
            //In some cases, end user might not see desired response, but will not be stopped
            //for app error, or dealy
            var credential = HttpClientCredentialType.Ntlm;
            try
            {
                // HttpContext.Current is null when no ASP.NET request is active, and the resulting
                // exception is caught below. The value is read once while endpoints are built, so
                // it reflects the request that opened the host, not later callers. Unlisted types
                // such as NTLM or Kerberos keep the Ntlm default.
                switch (HttpContext.Current.Request.LogonUserIdentity.AuthenticationType)
                {
                    case "Basic":
                        credential = HttpClientCredentialType.Basic;
                        break;
                    case "Certificate":
                        credential = HttpClientCredentialType.Certificate;
                        break;
                    case "Digest":
                        credential = HttpClientCredentialType.Digest;
                        break;
                    case "Federation":
                        // Federation maps to None, so the transport asks for no client credential.
                        credential = HttpClientCredentialType.None;
                        break;
                    case "Negotiate":
                        // Negotiate maps to Windows, which lets the client use Kerberos or NTLM.
                        credential = HttpClientCredentialType.Windows;
                        break;
                }
            }
            catch (Exception)
            {
                // When Common.THROW_ERR is false the error is swallowed and the Ntlm default is
                // returned.
                if (Common.THROW_ERR)
                    throw;
            }
            return credential;
        }
    }
}
