using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace selvino.Helpers
{
    /// <summary>
    /// Named jobs that repeat: each run awaits Action, then waits Interval. A job stops when it is
    /// paused or when its Action returns false; ResumeAllJobs starts every stopped job again.
    /// </summary>
    public static class JobHelper
    {
        public class Job
        {
            public string Name { get; set; }
            public Func<Task<bool>> Action { get; set; }
            public TimeSpan Interval { get; set; }

            /// <summary>
            /// Set while a run loop belongs to the job; a loop that no longer owns it ends.
            /// </summary>
            internal object Run;
        }

        private static readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();

        /// <summary>
        /// Replaces a job of the same name and starts the new one at once.
        /// </summary>
        public static void CreateNewJob(Job job)
        {
            lock (jobs)
            {
                if (jobs.TryGetValue(job.Name, out var old))
                {
                    old.Run = null;
                }

                jobs[job.Name] = job;
            }

            Start(job);
        }

        public static bool IsJobRunning(string name)
        {
            lock (jobs)
            {
                return jobs.TryGetValue(name, out var job) && job.Run != null;
            }
        }

        public static void PauseAllJobs()
        {
            lock (jobs)
            {
                foreach (var job in jobs.Values)
                {
                    job.Run = null;
                }
            }
        }

        public static void ResumeAllJobs()
        {
            Job[] all;
            lock (jobs)
            {
                all = jobs.Values.ToArray();
            }

            foreach (var job in all.Where(j => j.Run == null))
            {
                Start(job);
            }
        }

        private static async void Start(Job job)
        {
            var run = new object();
            job.Run = run;
            while (job.Run == run)
            {
                if (!await job.Action())
                {
                    if (job.Run == run)
                    {
                        job.Run = null;
                    }

                    return;
                }

                await Task.Delay(job.Interval);
            }
        }
    }
}
