/*
 * Creates a CustomHost for each service activation. With multiple bindings disabled, the first
 * base address is replaced by Common.GetBaseAddress() and the host gets only that address;
 * otherwise every base address is passed through. On failure it logs an event and rethrows if
 * Common.THROW_ERR is set. Otherwise it retries with the same array, whose first entry may already
 * have been replaced.
 */
using System;
using System.ServiceModel.Activation;
using Microsoft.SharePoint.Administration;

namespace Elnerex.SharePoint.ConnectSP
{
    public class HostFactory : WebScriptServiceHostFactory
    {
        protected override System.ServiceModel.ServiceHost CreateServiceHost(Type t, Uri[] baseAddresses)
        {
            try
            {
                if (!Common.MultipleBindingsEnabled) // For deployment troubleshooting
                {
                    baseAddresses[0] = Common.GetBaseAddress();
                    // Will only make a difference for sites with a custom port number
                    return new CustomHost(t, baseAddresses[0]);
                }

                return new CustomHost(t, baseAddresses);
            }
            catch (Exception ex)
            {
                EventProvider.WriteError(LogMessages.SVC_FACTORY_FAIL.Replace("{0}", ex.ToString()),
                                         LogMessages.FACTORY_ERROR_EVENTID);

                if (Common.THROW_ERR)
                    throw;

                return new CustomHost(t, baseAddresses);
            }
        }
    }
}
