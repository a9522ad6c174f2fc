/*
 * Two WCF script service host factories run the same logic to build a CustomHost for the requested
 * service type. Common.MultipleBindingsEnabled decides whether the host gets one base address from
 * Common or every base address the hosting environment passes in.
 */
namespace Elnerex.SharePoint.ConnectSP
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Activation;

    public class TaskHostFactory : WebScriptServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type t, Uri[] baseAddresses)
        {
            // When multiple bindings are off, element zero of the supplied array is overwritten in
            // place and only that address is used, so the array needs at least one element.
            if (!Common.MultipleBindingsEnabled)
            {
                //Create Base Address
                baseAddresses[0] = Common.GetBaseAddress();
                return new CustomHost(t, baseAddresses[0]);
            }
            else
                return new CustomHost(t, baseAddresses);
            
        }
    }

    public class CommonHostFactory : WebScriptServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type t, Uri[] baseAddresses)
        {
            if (!Common.MultipleBindingsEnabled)
            {
                //Create Base Address
                baseAddresses[0] = Common.GetBaseAddress();
                return new CustomHost(t, baseAddresses[0]);
            }
            else
                return new CustomHost(t, baseAddresses);
        }
    }
}
