namespace Elnerex.SharePoint.ConnectSP
{
    using System;
    using System.Diagnostics;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    /// <summary>
    /// Error messages to give context on event id and what may have caused errors.
    /// </summary>
    public sealed class LogMessages
    {
        #region Public Members

        /// <summary>
        /// Elnerex
        /// Source of the event logs.
        /// </summary>
        public const string SOURCE = "Elnerex";

        /// <summary>
        /// License Error
        /// </summary>
        public const int LIC_ERROR_EVENTID = 50000;

        /// <summary>
        /// License Expiry
        /// </summary>
        public const int LIC_EXPIRY_EVENTID = 50001;

        /// <summary>
        /// License Timer Error
        /// </summary>
        public const int LIC_TIMER_EROR_EVENTID = 50002;

        /// <summary>
        /// Map Failed
        /// </summary>
        public const int MAP_FAILED_EVENTID = 50003;

        /// <summary>
        /// Map Open Error
        /// </summary>
        public const int MAP_OPEN_ERROR_EVENTID = 50004;

        /// <summary>
        /// Factory Error
        /// </summary>
        public const int FACTORY_ERROR_EVENTID = 50005;

        /// <summary>
        /// Service Error
        /// </summary>
        public const int SVC_ERROR_EVENTID = 50006;

        /// <summary>
        /// ULS (Unified Logging Service)
        /// </summary>
        public const uint FEATURE_EVENTID = 50007;

        /// <summary>
        /// Job Event ID.
        /// </summary>
        public const uint JOB_EVENTID = 50008;

        /// <summary>
        /// Execution Error ID.
        /// </summary>
        public const uint EXECUTION_ERROR_ID = 50009;

        /// <summary>
        /// License Error messages 
        /// </summary>
        public const string LIC_EXPIRED = "License expired. Contact www.vendor.example to renew license.";
        /// <summary>
        /// {n} placeholders are positional. Callers fill them by formatting or by Replace, as
        /// HostFactory does with "{0}", so keep the indexes when rewording.
        /// </summary>
        public const string LIC_CONTACT_EMAIL_EMPTY = "Elnerex contact email address is empty";
        /// <summary>
        /// {0} user, {1} location checked, {2} exception details.
        /// </summary>
        public const string LIC_ADD_USR_FAILED = "Adding user ({0}) to license failed. Please check app pool account permissions on {1}. Details below.\r\n {2}";
        public const string LIC_GET_USRS_FAILED = "Getting licensed users failed. Please check app pool account permissions on {0}. Details below.\r\n{1}";
        public const string LIC_OVER_LIMIT = "No more licensed users can be added. Contact www.vendor.example to add more licensed users.";
        /// <summary>
        /// Multi-line entry with five placeholders, {0} through {4}, in the order listed.
        /// </summary>
        public const string LIC_EMAIL_SENT = "Tried sending Elnerex license email warning to Elnerex contact. Details below\r\nEmail Sent?: {0}\r\nTo: {1}\r\nDate: {2}\r\nSubject: {3}\r\nBody: {4}\r\n";
        public const string LIC_REDIST_FAILED = "License redistribution failed. More information below.\r\n{0}";
        public const string LIC_KEY_INVALID = "New license key entered is invalid. Please check MindManager Server admin page.";

        /// <summary>
        /// Custom service messages
        /// </summary>
        public const string SVC_FACTORY_FAIL = "Custom host factory adding failed. Exception details below.\r\n{0}";

        /// <summary>
        /// Application Service Messages
        /// </summary>
        public const string NEW_BLANK_MAP_FAILED = "New blank map '{0}' configuration failed. Exception details below.\r\n{1}";
        /// <summary>
        /// {0} map name, {1} template, {2} exception details.
        /// </summary>
        public const string NEW_MAP_FAILED = "New map '{0}' creation from template ({1}) failed. Please deactivate/activate Elnerex templates feature under Site collection features. If problem persists, make sure user has proper access to ElnerexTemplates library. Exception details below.\r\n{2}";
        public const string GET_LISTITEMS_FAILED = "Get items from the list '{0}' failed. Details below.\r\n{1}";
        public const string MAP_OPEN_ERROR = "Map '{0}' cannot be opened by {1}. Details below.\r\n{2}";
        public const string MAP_HANDLER_ERROR = "Cannot render map '{0}' via UNC path or explorer view failed. Details below.\r\n{1}";
        public const string SEND_TOPIC_ERROR = "Error in sending topic to SharePoint list. Details below.\r\n{0}";
        public const string SEARCH_TOPIC_ERROR = "Searching topics for '{0}' failed with an exception. Details below.\r\n{1}";

        #endregion

        /// <summary>
        /// The private constructor keeps this constants-only class from being instantiated.
        /// </summary>
        private LogMessages() { }
    }

    /// <summary>
    /// Writes to the SharePoint ULS log through the local diagnostics service, under one category
    /// named by SOURCE.
    /// </summary>
    public static class Trace
    {
        /// <summary>
        /// Same text as LogMessages.SOURCE; keep the two equal so all entries share one category.
        /// </summary>
        private static string SOURCE = "Elnerex";

        /// <summary>
        /// Write Trace details --> ULS log
        /// </summary>
        /// <param name="Message"></param>
        public static void WriteTrace(string Message)
        {
            // Informational entries at Monitorable severity with trace ID 0.
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(SOURCE, TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, Message);
        }
        /// <summary>
        /// Write Trace details --> ULS log
        /// </summary>
        /// <param name="Message"></param>
        public static void WriteTrace(string Origin, Exception ex)
        {
            // Logs the message and stack trace of the outer exception only, at Unexpected
            // severity.
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(SOURCE, TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, Origin + ": " + ex.Message + ":" + ex.StackTrace);
        }

        /// <summary>
        /// Write Trace details --> ULS log
        /// </summary>
        /// <param name="Message"></param>
        public static void WriteTrace(string Origin, string Message)
        {
            // Message-only error entry at Unexpected severity, prefixed with the origin.
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(SOURCE, TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, Origin + ": " + Message);
        }
    }
}
