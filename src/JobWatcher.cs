using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BatchPrinter
{
    // Watches one printer's Windows queue from its creation on, so a job that comes and goes
    // between two looks of the print worker is still seen.
    class JobWatcher : IDisposable
    {
        readonly string printer;
        readonly object gate = new object();
        readonly HashSet<int> before = new HashSet<int>();                     // jobs queued at creation
        readonly Dictionary<int, JobInfo> latest = new Dictionary<int, JobInfo>();
        List<JobInfo> queue = new List<JobInfo>();
        string lastError = "";
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        readonly Thread thread;

        public JobWatcher(string printer)
        {
            this.printer = printer;
            // The first poll runs here, so what is queued already is the baseline and never counts
            // as new.
            Poll(true);
            thread = new Thread(() => { while (!stop.WaitOne(100)) Poll(false); }) { IsBackground = true, Name = "JobWatcher" };
            thread.Start();
        }

        void Poll(bool first)
        {
            List<JobInfo> jobs;
            try { jobs = Spooler.GetJobs(printer); }
            catch (Exception ex) { lock (gate) lastError = ex.Message; return; }
            lock (gate)
            {
                foreach (var j in jobs)
                {
                    if (first) before.Add(j.Id);
                    // Windows can blink a status bit off again, so the bits of every poll are kept.
                    if (latest.TryGetValue(j.Id, out var old)) j.EverMask |= old.EverMask;
                    latest[j.Id] = j;
                }
                queue = jobs;
            }
        }

        // Jobs that appeared since creation (latest state of each, also after they left), by id.
        public List<JobInfo> Seen()
        {
            lock (gate) return latest.Values.Where(j => !before.Contains(j.Id)).OrderBy(j => j.Id).ToList();
        }

        public bool IsPresent(int id)
        {
            lock (gate) return queue.Any(j => j.Id == id);
        }

        // Last state seen for the job, kept after it left the queue; null if never seen.
        public JobInfo Latest(int id)
        {
            lock (gate) return latest.TryGetValue(id, out var j) ? j : null;
        }

        public List<JobInfo> Queue()
        {
            lock (gate) return queue.ToList();
        }

        // "" or the message of the last failed queue read.
        public string LastError
        {
            get { lock (gate) return lastError; }
        }

        public void Dispose()
        {
            stop.Set();
            thread.Join();
            stop.Close();
        }
    }
}
