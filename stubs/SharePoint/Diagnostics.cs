// Stand-in for SharePoint 2010's object model (not the real product): the ULS trace log, written to the
// host's log file (SPDiagnosticsService.LogFile) and to the console.
using System;
using System.IO;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity { None = 0, Verbose = 5, VerboseEx = 6, Medium = 50, Monitorable = 15, High = 20, Unexpected = 10 }

    public enum EventSeverity { None = 0, ErrorCritical = 1, Error = 2, Warning = 3, Information = 4, Verbose = 5 }

    public class SPDiagnosticsCategory
    {
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity)
        {
            Name = name;
        }
        public string Name { get; private set; }
    }

    public abstract class SPDiagnosticsServiceBase : SPService
    {
        private static readonly object sync = new object();

        /// <summary>Stand-in setting: the file the trace lines are appended to (the host's log).</summary>
        public static string LogFile { get; set; }

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            string text = output;
            if (data != null && data.Length > 0)
                text = output.Contains("{0}") ? string.Format(output, data) : output + " " + string.Join(" ", data);
            Log(string.Format("{0:HH:mm:ss} {1} {2} {3}", DateTime.Now, category == null ? "" : category.Name, severity, text));
        }

        /// <summary>Stand-in: appends one line to the host's log.</summary>
        public static void Log(string line)
        {
            lock (sync)
            {
                Console.WriteLine(line);
                if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }
    }

    public sealed class SPDiagnosticsService : SPDiagnosticsServiceBase
    {
        private static readonly SPDiagnosticsService local = new SPDiagnosticsService();
        public static SPDiagnosticsService Local { get { return local; } }
    }
}
