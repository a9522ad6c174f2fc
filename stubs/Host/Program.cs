// Stand-in for SharePoint and IIS (not the real products): the host program. It lays out a SharePoint root and a
// web application folder, loads the farm from farm.xml, installs and activates the features, runs the due timer
// jobs and serves HTTP on 127.0.0.1 through ASP.NET. Commands on standard input, as an administrator would give
// them with stsadm: "activate <feature> [url]", "deactivate <feature> [url]", "jobs" (run the due jobs),
// "job <name>" (run one job now), "quit".
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace ConnectSP.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = Setting(args, "--port", "CONNECTSP_PORT", 8090);
            string workDir = Path.GetFullPath(Setting(args, "--dir", "CONNECTSP_DIR", Path.Combine(Directory.GetCurrentDirectory(), ".run")));
            HostServer server = HostServer.Create(port, workDir);
            Console.WriteLine("ConnectSP host serving " + server.Url + " (log: " + server.LogFile + ")");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line.Trim();
                string[] words = command.Split(new[] { ' ' }, command.StartsWith("job ") ? 2 : 3, StringSplitOptions.RemoveEmptyEntries); // a job's name has spaces
                if (words.Length == 0) continue;
                if (words[0] == "quit") return 0;
                try
                {
                    Console.WriteLine(server.Command(words[0], words.Length > 1 ? words[1] : null, words.Length > 2 ? words[2] : null));
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite); // no console (a service): serve until stopped
            return 0;
        }

        private static T Setting<T>(string[] args, string name, string variable, T fallback)
        {
            int i = Array.IndexOf(args, name);
            string value = i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? fallback : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
