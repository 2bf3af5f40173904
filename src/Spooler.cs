/*
 * Reads and changes the Windows print queue through WMI. Query runs a WQL query against root\cimv2
 * and returns the objects as a list. The other methods filter Win32_PrintJob rows to one printer
 * with IsFor, or find its Win32_Printer row by name. GetJobs builds JobInfo snapshots sorted by
 * job id, while CancelJobs and ResumeJobs re-query and act on the chosen jobs as they are at that
 * moment. Each caller of Query disposes the objects it received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace BatchPrinter
{
    // Live state of each Windows print job on our printer.

    /* ------------------------------------------------- reading the Windows print queue */

    // Win32_PrintJob.StatusMask: https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-printjob
    class JobInfo
    {
        public int Id;
        public string Document = "";
        public int Mask;          // current status bits
        public int EverMask;      // accumulated across polls - Windows can blink Error/Offline
                                  // off while recovering from a job it could not print
        public int TotalPages;
        public int PagesPrinted;
    }

    static class Spooler
    {
        /// <summary>
        /// Problem is Error, Offline, PaperOut, Blocked and UserIntervention combined
        /// (0x2+0x20+0x40+0x200+0x400). Progressed is Printing, Printed, Complete and Retained
        /// (0x10+0x80+0x1000+0x2000).
        /// </summary>
        public const int Paused = 0x1, Error = 0x2, Deleting = 0x4, Spooling = 0x8, Printing = 0x10,
                         Offline = 0x20, PaperOut = 0x40, Printed = 0x80, Deleted = 0x100,
                         Blocked = 0x200, UserIntervention = 0x400, Restart = 0x800, Complete = 0x1000,
                         Retained = 0x2000, Problem = 0x662, Progressed = 0x3090;

        public static List<ManagementObject> Query(string wql)
        {
            // ToList reads the forward-only results once before the searcher is disposed. The
            // 10-second timeout bounds a WMI call that stalls.
            var en = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = true, Rewindable = false };
            using (var s = new ManagementObjectSearcher(new ManagementScope(@"root\cimv2"), new ObjectQuery(wql), en))
                return s.Get().Cast<ManagementObject>().ToList();
        }

        // A job's Name is "<printer>, <job id>". Match the part before the last "," exactly,
        // so a printer whose name merely starts with ours is not counted as ours.
        static bool IsFor(string jobName, string printer)
        {
            if (jobName == null) return false;
            // For "Office Laser, 12" the name part is "Office Laser". A name with no comma, or
            // starting with one, is rejected.
            int comma = jobName.LastIndexOf(',');
            return comma > 0 && string.Equals(jobName.Substring(0, comma).Trim(), printer, StringComparison.OrdinalIgnoreCase);
        }

        public static List<JobInfo> GetJobs(string printer)
        {
            var list = new List<JobInfo>();
            // All jobs are fetched and filtered in code, so matching uses the exact-name rule in
            // IsFor.
            foreach (var j in Query("SELECT Name, JobId, Document, StatusMask, TotalPages, PagesPrinted FROM Win32_PrintJob"))
            using (j)
            {
                if (!IsFor((string)j["Name"], printer)) continue;
                // A missing property counts as 0 instead of throwing.
                int mask = Convert.ToInt32(j["StatusMask"] ?? 0);
                list.Add(new JobInfo
                {
                    Id = Convert.ToInt32(j["JobId"] ?? 0),
                    Document = (string)j["Document"] ?? "",
                    Mask = mask, EverMask = mask,
                    TotalPages = Convert.ToInt32(j["TotalPages"] ?? 0),
                    PagesPrinted = Convert.ToInt32(j["PagesPrinted"] ?? 0)
                });
            }
            return list.OrderBy(j => j.Id).ToList();
        }

        // Delete jobs we cancelled from the spooler so they do not turn up later.
        // ids == null removes every job for the printer.
        public static void CancelJobs(string printer, ICollection<int> ids)
        {
            foreach (var j in Query("SELECT Name, JobId FROM Win32_PrintJob"))
            using (j)
            {
                if (!IsFor((string)j["Name"], printer)) continue;
                int id = Convert.ToInt32(j["JobId"] ?? 0);
                // With ids null, every job for the printer passes this check.
                if (ids != null && !ids.Contains(id)) continue;
                // A failed delete is logged, and the loop goes on with the remaining jobs.
                try { j.Delete(); Log.Write("  cancelled Windows job #" + id); }
                catch (Exception ex) { Log.Write("  could not cancel job #" + id + ": " + ex.Message); }
            }
        }

        public static void ResumeJobs(string printer, ICollection<int> ids)
        {
            foreach (var j in Query("SELECT Name, JobId FROM Win32_PrintJob"))
            using (j)
            {
                if (!IsFor((string)j["Name"], printer)) continue;
                if (!ids.Contains(Convert.ToInt32(j["JobId"] ?? 0))) continue;
                // Resume failures are ignored, so one job that cannot resume does not stop the
                // others.
                try { j.InvokeMethod("Resume", null); } catch { }
            }
        }

        static ManagementObject FindPrinter(List<ManagementObject> all, string printer)
        {
            // Exact name match ignoring case. Returns null when no printer has that name.
            return all.FirstOrDefault(p => string.Equals((string)p["Name"], printer, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsQueuePaused(string printer)
        {
            try
            {
                var all = Query("SELECT Name, ExtendedPrinterStatus FROM Win32_Printer");
                var p = FindPrinter(all, printer);
                // Only an ExtendedPrinterStatus of 8 counts as paused, and any WMI failure is
                // reported as not paused.
                bool r = p != null && Convert.ToInt32(p["ExtendedPrinterStatus"] ?? 0) == 8; // Paused
                foreach (var q in all) q.Dispose();
                return r;
            }
            catch { return false; }
        }

        public static void ResumeQueue(string printer)
        {
            var all = Query("SELECT * FROM Win32_Printer");
            var p = FindPrinter(all, printer);
            try { if (p != null) p.InvokeMethod("Resume", null); }
            finally { foreach (var q in all) q.Dispose(); }
        }

        public static string Describe(int mask)
        {
            var parts = new List<string>();
            // The order of checks sets the word order, with problems before progress, so mask 0x12
            // gives "ERROR, printing". Deleted and Retained have no words here, and a mask with
            // none of the listed bits reads "queued".
            if ((mask & Error) != 0) parts.Add("ERROR");
            if ((mask & PaperOut) != 0) parts.Add("out of paper");
            if ((mask & Offline) != 0) parts.Add("printer offline");
            if ((mask & UserIntervention) != 0) parts.Add("printer needs attention");
            if ((mask & Blocked) != 0) parts.Add("blocked");
            if ((mask & Paused) != 0) parts.Add("paused");
            if ((mask & Spooling) != 0) parts.Add("preparing");
            if ((mask & Printing) != 0) parts.Add("printing");
            if ((mask & Printed) != 0) parts.Add("printed");
            if ((mask & Complete) != 0) parts.Add("complete");
            if ((mask & Deleting) != 0) parts.Add("removing");
            if ((mask & Restart) != 0) parts.Add("restarting");
            return parts.Count > 0 ? string.Join(", ", parts) : "queued";
        }
    }
}
