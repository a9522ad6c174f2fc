// Stand-in for SharePoint 2010's object model (not the real product): namespaces the project names in `using` lines only.
namespace Microsoft.SharePoint.Workflow { internal static class CoreStandInNamespaceMarker { } }
namespace Microsoft.SharePoint.Navigation { internal static class CoreStandInNamespaceMarker { } }
namespace Microsoft.SharePoint.Diagnostics { internal static class CoreStandInNamespaceMarker { } }
namespace Microsoft.SharePoint.StsAdmin { internal static class CoreStandInNamespaceMarker { } }
namespace Microsoft.SharePoint.Client { internal static class CoreStandInNamespaceMarker { } }
