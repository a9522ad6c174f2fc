// Stand-in for SharePoint 2010's object model (not the real product): meeting workspaces (there are none in the stand-in farm).
namespace Microsoft.SharePoint.Meetings
{
    public sealed partial class SPMeeting
    {
        private SPMeeting() { }
        /// <summary>
        /// Always false in this stub, unlike SharePoint, which reports true for meeting workspace
        /// webs.
        /// </summary>
        public static bool IsMeetingWorkspaceWeb(SPWeb web) { return false; }
        public static SPMeeting GetMeetingInformation(SPWeb web) { return new SPMeeting(); }
        public int InstanceId { get { return 0; } }
    }
}
