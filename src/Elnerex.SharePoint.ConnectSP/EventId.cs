namespace Elnerex.SharePoint.ConnectSP
{
    /// <summary>
    /// Event ids of the Elnerex event source; the numbers are those of LogMessages.
    /// </summary>
    public static class EventId
    {
        /// <summary>
        /// Kept equal to LogMessages.MAP_FAILED_EVENTID so both places name the same event.
        /// </summary>
        public const int eNewMapBlankConfigurationFailed = LogMessages.MAP_FAILED_EVENTID;
    }
}
