// Stand-in for SharePoint 2010's object model (not the real product): timer job definitions, their schedules,
// and the timer that runs the due ones (SharePoint's timer service; the host calls SPTimer.RunDueJobs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType { None, ContentDatabase, Job }

    public abstract class SPSchedule
    {
        /// <summary>Stand-in: whether the job is due at <paramref name="now"/>, given its last run.</summary>
        internal abstract bool IsDue(DateTime now, DateTime? lastRun);
    }

    public class SPOneTimeSchedule : SPSchedule
    {
        public SPOneTimeSchedule() : this(DateTime.Now) { }
        public SPOneTimeSchedule(DateTime time) { Time = time; }
        public DateTime Time { get; set; }
        internal override bool IsDue(DateTime now, DateTime? lastRun) { return lastRun == null && Time <= now; }
    }

    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndSecond { get; set; }
        internal override bool IsDue(DateTime now, DateTime? lastRun)
        {
            DateTime begin = now.Date + new TimeSpan(BeginHour, BeginMinute, BeginSecond);
            return now >= begin && (lastRun == null || lastRun.Value < begin);
        }
    }

    public class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        internal readonly List<SPJobDefinition> Jobs = new List<SPJobDefinition>();
        public int Count { get { return Jobs.Count; } }
        public SPJobDefinition this[string name] { get { return Jobs.FirstOrDefault(j => j.Name == name); } }
        // SharePoint lets a job be deleted while its collection is enumerated: enumerate a copy.
        public IEnumerator<SPJobDefinition> GetEnumerator() { return Jobs.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPService
    {
        private SPJobDefinitionCollection jobDefinitions;
        public SPJobDefinitionCollection JobDefinitions
        {
            get { return jobDefinitions ?? (jobDefinitions = new SPJobDefinitionCollection()); }
        }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : base(name, service)
        {
            Service = service;
            Server = server;
            LockType = lockType;
        }

        public SPService Service { get; private set; }
        public SPServer Server { get; private set; }
        public SPJobLockType LockType { get; private set; }
        public string Title { get; set; }
        public SPSchedule Schedule { get; set; }
        public DateTime? LastRunTime { get; internal set; }

        public virtual void Execute(Guid targetInstanceId) { }

        /// <summary>Saves the job: it joins its service's job definitions, where the timer finds it.</summary>
        public override void Update()
        {
            base.Update();
            if (Service != null && !Service.JobDefinitions.Jobs.Contains(this))
                Service.JobDefinitions.Jobs.Add(this);
        }

        public override void Delete()
        {
            if (Service != null) Service.JobDefinitions.Jobs.Remove(this);
            base.Delete();
        }
    }

    /// <summary>Stand-in for the SharePoint timer service: runs the jobs whose schedule is due.</summary>
    public static class SPTimer
    {
        /// <summary>Runs every due job of the farm's services; one-time jobs are deleted after their run, as SharePoint does.
        /// Returns the names of the jobs run.</summary>
        public static List<string> RunDueJobs() { return Run(j => j.Schedule != null && j.Schedule.IsDue(DateTime.Now, j.LastRunTime)); }

        /// <summary>Runs the named job now, whatever its schedule (stsadm's execadmsvcjobs / "Run now").</summary>
        public static List<string> RunJob(string name) { return Run(j => j.Name == name); }

        private static List<string> Run(Func<SPJobDefinition, bool> due)
        {
            var ran = new List<string>();
            foreach (SPService service in SPFarm.Local.Services.ToList())
            {
                foreach (SPJobDefinition job in service.JobDefinitions.Where(due).ToList())
                {
                    job.LastRunTime = DateTime.Now;
                    try
                    {
                        job.Execute(Guid.Empty);
                    }
                    catch (Exception e)
                    {
                        SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Timer", TraceSeverity.Unexpected, EventSeverity.Error),
                            TraceSeverity.Unexpected, "Job {0} failed: {1}", job.Name, e);
                    }
                    if (job.Schedule is SPOneTimeSchedule) job.Delete();
                    ran.Add(job.Name);
                }
            }
            return ran;
        }
    }
}
