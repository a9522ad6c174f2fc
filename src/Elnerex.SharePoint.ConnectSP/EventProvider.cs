/*
 * Writes messages to the Windows Application event log under one fixed source name. The three
 * public methods differ only in the entry type they hand to Write. Write runs under SharePoint
 * elevated privileges, has Create register the source in the Application log when it is missing,
 * and then writes the entry. Failures are swallowed unless Common.THROW_ERR is set.
 */
using System;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Elnerex.SharePoint.ConnectSP
{
    public static class EventProvider
    {
        private static string SOURCE = "Elnerex";

        /// <summary>
        /// Returns true when the source already exists or was just created. It returns false only
        /// when the check or creation threw and THROW_ERR is off. Log has an effect only on the
        /// first registration.
        /// </summary>
        private static bool Create(string Log)
        {
            try
            {
                if (!EventLog.SourceExists(SOURCE))
                {
                    EventLog.CreateEventSource(SOURCE, Log);
                    return true;
                }
                return true;
            }
            catch (Exception)
            {
                if (Common.THROW_ERR)
                    throw;
                return false;
            }
        }

        private static void Write(string Message, EventLogEntryType entryType, int ApplicationEventId)
        {
            try
            {
                SPSecurity.CodeToRunElevated writeEntry = delegate
                    {
                        if (Create("Application"))
                        {
                            EventLog.WriteEntry(SOURCE,
                                Message,
                                entryType, ApplicationEventId);
                        }
                    };

                // Elevation runs the delegate under the process account's rights instead of the
                // calling user's, for both the source check and the write.
                SPSecurity.RunWithElevatedPrivileges(writeEntry);
            }
            catch (Exception)
            {
                if (Common.THROW_ERR)
                    throw;
            }
        }

        public static void WriteError(string Message, int ApplicationEventId)
        {
            Write(Message, EventLogEntryType.Error, ApplicationEventId);
        }

        public static void WriteInformation(string Message, int ApplicationEventId)
        {
            Write(Message, EventLogEntryType.Information, ApplicationEventId);
        }

        public static void WriteWarning(string Message, int ApplicationEventId)
        {
            Write(Message, EventLogEntryType.Warning, ApplicationEventId);
        }
    }
}
