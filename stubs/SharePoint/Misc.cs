// Stand-in for SharePoint 2010's object model (not the real product): exceptions and SharePoint's own resource strings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Microsoft.SharePoint
{
    [Serializable]
    public partial class SPException : ExternalException
    {
        public SPException() { }
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>Stand-in constructor (the real class has none): sets ErrorCode.</summary>
        public SPException(string message, int errorCode) : base(message, errorCode) { }
        protected SPException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public partial class SPFileCheckOutException : SPException
    {
        public SPFileCheckOutException() { }
        public SPFileCheckOutException(string message) : base(message) { }
    }

    [Serializable]
    public partial class SPFileLockException : SPException
    {
        public SPFileLockException() { }
        public SPFileLockException(string message) : base(message) { }
    }

    /// <summary>SharePoint's own localized strings (en-US), the few the project asks for.</summary>
    public static partial class SPResource
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "WorkflowTaskStatusNotStarted", "Not Started" },
            { "WorkflowTaskStatusInProgress", "In Progress" },
            { "WorkflowTaskStatusComplete", "Completed" },
            { "WorkflowTaskStatusDeferred", "Deferred" },
            { "WorkflowTaskStatusWaiting", "Waiting on someone else" },
        };

        public static string GetString(string name, params object[] values)
        {
            string s;
            if (name == null || !strings.TryGetValue(name, out s)) s = name;
            return values != null && values.Length > 0 ? string.Format(CultureInfo.CurrentCulture, s, values) : s;
        }

        /// <summary>
        /// This stub ignores the culture argument, so the en-US strings above come back for any
        /// culture. SharePoint looks the string up in the culture it is given.
        /// </summary>
        public static string GetString(CultureInfo culture, string name, params object[] values) { return GetString(name, values); }
    }
}
