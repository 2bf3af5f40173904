/*
 * Runs a batch print on a background worker: each listed file is sent to the chosen printer, its
 * Windows print job is watched until it leaves the queue, and the row's outcome is recorded.
 * Worker picks the manual-duplex or one-sided flow and, in a finally block, always writes the
 * summary, ends the batch log and shows the closing dialog. RunOneSided walks the files,
 * PrintAndVerify handles page selection and copies, SendAndConfirm submits and retries, and
 * WaitForNewJobs and WaitForJobs poll the job watcher. Submit sends images to a PrintDocument,
 * PDFs to SumatraPDF when it is configured, and everything else to the shell print verb. The
 * shared cancel flag is checked between files, copies and polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BatchPrinter
{
    internal partial class MainForm : Form
    {
        // ===== Print loop =====

        // Change one row from the background thread (thread-safe)
        void SetRow(ListViewItem item, string text, Color? color)
        {
            // A null colour leaves the row's current colour unchanged; only the item's own area is
            // repainted.
            UI(() => {
                item.SubItems[ColStatus].Text = text;
                if (color.HasValue) item.ForeColor = color.Value;
                // An item that has been removed from its list has no ListView, so the repaint is
                // skipped.
                if (item.ListView != null) item.ListView.Invalidate(item.Bounds);
            });
        }

        // Show a popup and wait for the answer, callable from the background thread
        int AskFromWorker(string title, string text, params string[] buttons)
        {
            // Invoke runs the dialog and blocks this worker until a button is chosen. If Invoke
            // throws, -1 is returned, and WaitForJobs treats that like "Stop the batch" because it
            // matches none of 0, 1 or 2.
            int result = -1;
            try { Invoke(new Action(() => { result = ChoiceDialog.Ask(this, title, text, MessageBoxIcon.Warning, buttons); })); }
            catch { result = -1; }
            return result;
        }

        /// <summary>
        /// The counters are passed by reference into the run methods, so the finally block can
        /// still report them after an unexpected exception.
        /// </summary>
        void Worker(List<ListViewItem> items, PrintOptions o, string stamp)
        {
            int printed = 0, unconfirmed = 0, failed = 0, skipped = 0;
            var batchTimer = Stopwatch.StartNew();
            // The CSV sits beside the batch log with the same name (for example batch.log becomes
            // batch.csv). With no batch log, csv is null and AppendCsv writes nothing.
            string csv = Log.BatchFile != null ? Path.ChangeExtension(Log.BatchFile, ".csv") : null;
            AppendCsv(csv, "#,File,Folder,Result,Details,Windows jobs,Seconds");
            try
            {
                // Every mode except manual duplex prints each file once, in list order. The same
                // list serves as the work list and as the numbering list, and the progress bar
                // starts at 0.
                if (o.Duplex == DuplexMode.Manual)
                    RunManualDuplex(items, o, csv, batchTimer, ref printed, ref unconfirmed, ref failed, ref skipped);
                else
                    RunOneSided(items, o, csv, batchTimer, items, 0, ref printed, ref unconfirmed, ref failed, ref skipped);
            }
            catch (Exception e) { Log.Write("UNEXPECTED ERROR in print loop: " + e); }
            finally
            {
                // Example: 8 printed, 1 failed, 125 s gives "Printed and confirmed: 8\nFailed:
                // 1\nTime: 2:05". The unconfirmed and skipped lines appear only when their counts
                // are nonzero.
                string summary = "Printed and confirmed: " + printed + (unconfirmed > 0 ? "\nSent but not confirmed: " + unconfirmed : "")
                               + "\nFailed: " + failed + (skipped > 0 ? "\nSkipped: " + skipped : "")
                               + "\nTime: " + FormatTime(batchTimer.Elapsed);
                Log.Write("===== Batch finished. " + summary.Replace("\n", "; ") + " =====");
                // The path is captured before EndBatch, so the "Open log" choice below uses this
                // batch's log whatever EndBatch does to Log.BatchFile.
                string logFile = Log.BatchFile; Log.EndBatch();
                UI(() => {
                    busy = false; SetBusy(false);
                    statusLabel.Text = "Finished: " + printed + " printed" + (unconfirmed > 0 ? ", " + unconfirmed + " not confirmed" : "")
                                       + ", " + failed + " failed" + (skipped > 0 ? ", " + skipped + " skipped" : "") + ".";
                    bool problems = failed > 0 || unconfirmed > 0 || skipped > 0;
                    int choice = ChoiceDialog.Ask(this, "Batch complete",
                        summary + (problems ? "\n\nCheck the Status column. 'Reprint Failed' sends the failed/skipped files again." : "\n\nEverything printed."),
                        problems ? MessageBoxIcon.Warning : MessageBoxIcon.Information, "OK", "Open log");
                    // Button index 1 is "Open log". A failure to start Notepad is ignored, and the
                    // process handle is disposed at once.
                    if (choice == 1 && logFile != null) { try { using (Process.Start("notepad.exe", "\"" + logFile + "\"")) { } } catch { } }
                });
            }
        }

        // One file after another (used for simplex, duplex paper and duplex feeder)
        void RunOneSided(List<ListViewItem> todo, PrintOptions o, string csv, Stopwatch batchTimer,
                         List<ListViewItem> all, int progressStart, ref int printed, ref int unconfirmed, ref int failed, ref int skipped)
        {
            // Only a first pass (progressStart 0) resets the bar. A later pass keeps the existing
            // bar and advances it from progressStart.
            if (progressStart == 0) UI(() => { progress.Maximum = Math.Max(1, todo.Count); progress.Value = 0; });
            // avgTimer is never restarted, so avg is the total elapsed time divided by the number
            // of files handled so far.
            var avgTimer = Stopwatch.StartNew();   // for the "about X left" estimate
            for (int n = 0; n < todo.Count; n++)
            {
                var item = todo[n]; var row = Row(item);
                WaitIfPaused();
                // After a stop, every remaining file is still passed to Finish as Skipped with 0
                // seconds. The loop continues rather than breaking, so each row and the CSV get a
                // result.
                if (cancel) { Finish(item, new Outcome(RowState.Skipped, "Skipped (stopped)"), csv, 0, ref printed, ref unconfirmed, ref failed, ref skipped, all); continue; }
                var sw = Stopwatch.StartNew();
                double avg = n > 0 ? avgTimer.Elapsed.TotalSeconds / n : 0;
                // Example: 4 files done in 80 s gives avg 20; with 10 files, 6 remain (counting
                // the current one), so the estimate is "about 2:00 left".
                string eta = n > 0 ? " - about " + FormatTime(TimeSpan.FromSeconds(avg * (todo.Count - n))) + " left" : "";
                // The for-loop variable n is shared by all iterations, so the lambda captures pos,
                // a per-iteration copy.
                int pos = n + 1;
                UI(() => { item.EnsureVisible(); statusLabel.Text = "File " + pos + " of " + todo.Count + " - " + FormatTime(batchTimer.Elapsed) + " elapsed" + eta; });
                Log.Write("[" + pos + "/" + todo.Count + "] " + row.Path);
                Outcome oc;
                // Interim statuses show in blue. Any exception becomes a Failed row. The full
                // exception text is logged only for types other than IOException and plain
                // Exception, because this file's own error messages are thrown as plain Exception.
                try { oc = PrintAndVerify(row, o, s => SetRow(item, s, Color.Blue)); }
                catch (Exception e) { oc = new Outcome(RowState.Failed, "ERROR: " + e.Message); Log.Write("  FAILED: " + e.Message); if (!(e is IOException) && e.GetType() != typeof(Exception)) Log.Write("  detail: " + e); }
                Finish(item, oc, csv, sw.Elapsed.TotalSeconds, ref printed, ref unconfirmed, ref failed, ref skipped, all);
                // Example: a second pass with progressStart 10 at pos 3 sets the bar to 13, capped
                // at Maximum.
                int step = progressStart + pos;
                UI(() => progress.Value = Math.Min(progress.Maximum, step));
                // o.Delay seconds are slept in 100 ms slices (Delay 3 gives 30 slices), so a stop
                // ends the pause within about 0.1 s. No pause follows the last file.
                if (o.Delay > 0 && n < todo.Count - 1)
                    for (int i = 0; i < o.Delay * 10 && !cancel; i++) Thread.Sleep(100);   // cancel waits the short way
            }
        }

        /// <summary>
        /// Any state other than Printed, Unconfirmed or Skipped is counted as failed and shown in
        /// red.
        /// </summary>
        void Finish(ListViewItem item, Outcome oc, string csv, double secs, ref int printed, ref int unconfirmed, ref int failed, ref int skipped, List<ListViewItem> all)
        {
            var row = Row(item);
            row.State = oc.State;
            if (oc.State == RowState.Printed) printed++;
            else if (oc.State == RowState.Unconfirmed) unconfirmed++;
            else if (oc.State == RowState.Skipped) skipped++;
            else failed++;
            Color color = oc.State == RowState.Printed ? Color.DarkGreen : oc.State == RowState.Unconfirmed ? Color.DarkOrange :
                          oc.State == RowState.Skipped ? Color.Gray : Color.Red;
            SetRow(item, oc.Text, color);
            // The check mark is kept in the list view but removed from the log and the CSV.
            string plain = oc.Text.Replace("✓ ", "");
            // Rows with 0 seconds, such as those skipped after a stop, get no time in the log.
            Log.Write("  result: " + Path.GetFileName(row.Path) + ": " + plain + (secs > 0 ? " (" + secs.ToString("0.0") + " s)" : ""));
            // The row number is the file's position in the whole batch list, so a later pass
            // numbers files as the first did. The job ids from every copy and attempt are joined
            // with spaces.
            AppendCsv(csv, Csv(all.IndexOf(item) + 1, row.Path, oc.State.ToString(), plain, string.Join(" ", row.JobIds), secs));
        }

        static string FormatTime(TimeSpan t)
        {
            // Example: 3725 s gives "1:02:05"; 125 s gives "2:05". Hours are shown only from one
            // hour up.
            return t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00")
                                     : t.Minutes + ":" + t.Seconds.ToString("00");
        }

        static string Csv(int n, string path, string result, string detail, string jobs, double secs)
        {
            // Wraps each field in quotes, doubles inner quotes and turns null into an empty field.
            // For example, say "hi" becomes "say ""hi""".
            Func<string, string> q = s => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
            // Seconds use the invariant culture, so the decimal separator stays "." and a comma
            // culture can't split the column.
            return n + "," + q(Path.GetFileName(path)) + "," + q(Path.GetDirectoryName(path)) + "," + q(result) + ","
                 + q(detail) + "," + q(jobs) + "," + secs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        static void AppendCsv(string file, string line)
        {
            // With no CSV path, nothing is written.
            if (file == null) return;
            try
            {
                if (!File.Exists(file)) File.WriteAllText(file, "", new UTF8Encoding(true));   // BOM makes Excel read it as UTF-8
                // Appends use no BOM, so the mark appears only once, at the start. Any write error
                // is swallowed so CSV problems never stop the printing.
                File.AppendAllText(file, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        // ===== Print one file and confirm it (with re-send if the printer stalls) =====
        Outcome PrintAndVerify(RowData row, PrintOptions o, Action<string> status)
        {
            // A missing file throws, which RunOneSided turns into a Failed row. An empty page
            // selection returns Skipped. Each copy is sent and confirmed on its own, and one copy
            // that can't be seen in the queue makes the whole file Unconfirmed.
            string path = row.Path;
            if (!File.Exists(path)) throw new Exception("File not found (moved, renamed or deleted?)");
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // This decides how long to wait for the job to appear in the queue: 90 s when slowApp
            // is true, 20 s otherwise.
            bool slowApp = !IsImage(path) && !(ext == ".pdf" && o.Sumatra != null);   // Word etc render first, slow
            int lost = 0;   // copies that could not be confirmed in the Windows queue

            // A null pages value means all pages; it stays null for everything except Sumatra PDFs
            // with a page choice.
            string pages = null;    // only needed for the Sumatra part
            string pagesInfo = "";
            if (ext == ".pdf" && o.Sumatra != null && o.ChoosesPages)
            {
                int total = row.Pages;
                // The cached page count is used first; a freshly read count is stored only when it
                // is positive.
                if (total <= 0) { total = PdfInfo.PageCount(path, out string how); if (total > 0) row.Pages = total; }
                if (total <= 0) throw new Exception("Could not read how many pages this PDF has, so the page selection can't be applied");
                var chosen = SelectPages(total, o, first: true);
                // If the selection contains none of this file's pages, the file is skipped rather
                // than failed.
                if (chosen.Count == 0) { Log.Write("  no pages of this " + total + "-page file are in the chosen range - skipped"); return new Outcome(RowState.Skipped, "Skipped - none of its " + total + " pages are in the chosen range"); }
                pages = CompactPages(chosen);
                // pagesInfo is empty only when every page prints in normal order. Otherwise it
                // reads, for example, ", 3 of 10 pages".
                pagesInfo = chosen.Count == total && !o.ReversePages ? "" : ", " + chosen.Count + " of " + total + " pages";
                Log.Write("  pages: " + (pages.Length > 120 ? pages.Substring(0, 120) + "..." : pages));
            }

            for (int copy = 1; copy <= o.Copies; copy++)
            {
                // The first copy isn't paused here because RunOneSided has just waited.
                if (copy > 1) WaitIfPaused();
                // A stop between copies gives Unconfirmed, not Skipped, because earlier copies
                // were already sent. Copy 1 was already checked by RunOneSided.
                if (cancel && copy > 1) { Log.Write("  stopped before copy " + copy); return new Outcome(RowState.Unconfirmed, "Stopped after " + (copy - 1) + " of " + o.Copies + " copies"); }
                string tag = o.Copies > 1 ? " [copy " + copy + "/" + o.Copies + "]" : "";
                try
                {
                    // A false return (no job seen) counts the copy as lost. Other exceptions
                    // propagate and end as a Failed row.
                    if (!SendAndConfirm(row, o, () => Submit(path, o, pages), path, slowApp, status, tag)) lost++;
                }
                catch (StopWaitingException)
                { return new Outcome(RowState.Unconfirmed, "Sent - you stopped before it finished (still in the queue)"); }
            }
            // Examples: 2 copies with ", 3 of 10 pages" give "Printed (2 copies, 3 of 10 pages)";
            // 1 copy gives "Printed (3 of 10 pages)"; 1 copy of all pages gives "Printed".
            if (lost == 0) return new Outcome(RowState.Printed, "Printed" + (o.Copies > 1 || pagesInfo != "" ? " (" + (o.Copies > 1 ? o.Copies + " copies" : "") + (o.Copies > 1 && pagesInfo != "" ? pagesInfo : pagesInfo.TrimStart(',', ' ')) + ")" : ""));
            return new Outcome(RowState.Unconfirmed, "Sent - not confirmed (see log)");
        }

        // Send the file and watch until Windows has printed it; re-send a couple of times if the printer stalls
        bool SendAndConfirm(RowData row, PrintOptions o, Func<string> submit, string matchName, bool slowApp, Action<string> status, string tag)
        {
            // The loop has no bound of its own; it ends by returning, or by the throw on the third
            // RetryException, so at most 3 sends happen.
            for (int attempt = 1; ; attempt++)
            {
                // A new watcher is opened before each send and disposed when the attempt ends,
                // including before a retry.
                using (var w = new JobWatcher(o.Printer))
                {
                    status("Sending to Windows" + tag + "...");
                    var sendSw = Stopwatch.StartNew();
                    string via = submit();
                    Log.Write("  sent" + tag + " via " + via + " (" + sendSw.ElapsedMilliseconds + " ms)");
                    status("Waiting for Windows to queue it" + tag + "...");
                    // If nothing appears in the queue, the copy counts as unconfirmed rather than
                    // going into the retry loop.
                    var ids = WaitForNewJobs(w, matchName, slowApp ? 90000 : 20000);
                    if (ids.Count == 0)
                    {
                        Log.Write("  WARNING: no print job appeared in the Windows queue" + (w.LastError != "" ? " (queue read error: " + w.LastError + ")" : "")
                                  + " - it may have printed too fast to see, or the program did not print it.");
                        return false;   // cannot confirm - do not treat as failure-with-retries
                    }
                    // Job ids from every copy and attempt accumulate on the row for the CSV.
                    if (row != null) row.JobIds.AddRange(ids);
                    Log.Write("  Windows job #" + string.Join(", #", ids) + " queued");
                    // A normal return means every job left the queue. RetryException comes from
                    // "Send this file again". Skip, stop and cancelled-job errors propagate to the
                    // caller.
                    try { WaitForJobs(w, ids, o, matchName, status, tag); return true; }
                    catch (RetryException)
                    {
                        // Example: on the third attempt a retry request throws, and the file
                        // becomes Failed.
                        if (attempt >= 3) throw new Exception("Gave up after 3 attempts - check the printer");
                        Log.Write("  re-sending (attempt " + (attempt + 1) + ")");
                    }
                }
            }
        }

        string Submit(string path, PrintOptions o, string pages)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Images are checked first, whatever other route their extension might suggest.
            if (IsImage(path)) { PrintImage(path, o); return "image printer"; }
            if (ext == ".pdf" && o.Sumatra != null)
            {
                // The engine path is checked again on every send, so a deleted engine fails the
                // file with a clear message.
                if (!File.Exists(o.Sumatra)) throw new Exception("PDF engine missing (SumatraPDF folder deleted?) - extract ZALNETEC-Batch Printer again");
                PrintWithSumatra(path, o, pages);
                // The returned text only goes into the log; the page list is cut to 60 characters
                // there.
                return "SumatraPDF" + (pages != null ? " pages " + (pages.Length > 60 ? pages.Substring(0, 60) + "..." : pages) : "");
            }
            return ShellPrint(path, o);
        }

        List<int> WaitForNewJobs(JobWatcher w, string path, int timeoutMs)
        {
            // Jobs are matched by file name only, because the path isn't part of a job's document
            // name.
            string file = Path.GetFileName(path);
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var seen = w.Seen();
                // A job matches when its document name contains the file name, ignoring case.
                var match = seen.Where(j => j.Document.IndexOf(file, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (match.Count > 0) return match.Select(j => j.Id).ToList();
                // After 3 s with no name match, any job the watcher has seen is taken as ours.
                if (seen.Count > 0 && sw.ElapsedMilliseconds > 3000) return seen.Select(j => j.Id).ToList();   // queue isn't empty, so something IS printing
                // During a stop, the wait gives up after 5 s instead of the full timeout.
                if (cancel && sw.ElapsedMilliseconds > 5000) break;
                Thread.Sleep(100);
            }
            // On timeout or stop, whatever the watcher holds is returned; an empty list makes
            // SendAndConfirm report the copy unconfirmed.
            var now = w.Seen();
            return now.Select(j => j.Id).ToList();
        }

        void WaitForJobs(JobWatcher w, List<int> ids, PrintOptions o, string path, Action<string> status, string copyTag)
        {
            // sw measures time since the job's state last changed (for the 5-minute stall).
            // queueCheck throttles the queue-pause check. problemSince spaces repeated prompts one
            // minute apart.
            var sw = Stopwatch.StartNew();
            var queueCheck = Stopwatch.StartNew();
            var problemSince = Stopwatch.StartNew();
            bool asked = false;
            string last = null; bool queueWasPaused = false;

            while (true)
            {
                // What is left of OUR jobs - by Id, never by name (a queued job's name can change to "Printing" later)
                var mine = ids.Where(w.IsPresent).Select(w.Latest).Where(j => j != null).ToList();
                // When none of our ids is still present, all our jobs have left the queue.
                if (mine.Count == 0)
                {
                    foreach (int id in ids)
                    {
                        // A job last seen as deleting that never reached a progressed state was
                        // cancelled before printing; the exception makes the row Failed.
                        var info = w.Latest(id);
                        // Progressed = printing, printed, complete or retained at some point
                        if (info != null && (info.Mask & Spooler.Deleting) != 0 && (info.EverMask & Spooler.Progressed) == 0)
                            throw new Exception("Job #" + id + " was cancelled in the Windows queue before it printed");
                    }
                    Log.Write("  job #" + string.Join(", #", ids) + " finished - Windows has handed it to the printer");
                    return;
                }
                // The first remaining job drives the status text and the problem checks.
                var job = mine[0];
                // Example: queue ids 40, 41 and 45, with our job 45 and 40 also ours, gives ahead
                // = 1 (job 41).
                int ahead = w.Queue().Count(q => q.Id < job.Id && !ids.Contains(q.Id));

                // Example: "mask/2/10/0". Any change in the flags, page counts or jobs ahead
                // counts as progress and resets sw.
                string sig = job.Mask + "/" + job.PagesPrinted + "/" + job.TotalPages + "/" + ahead;   // log only real changes
                if (sig != last)
                {
                    Log.Write("  job #" + job.Id + ": " + Spooler.Describe(job.Mask)
                              + (job.TotalPages > 0 ? ", pages " + job.PagesPrinted + "/" + job.TotalPages : "")
                              + (ahead > 0 ? ", " + ahead + " job(s) ahead" : ""));
                    last = sig; sw.Restart();
                }
                // The pause state is refreshed at most every 3 s, so the first check happens 3 s
                // into the wait.
                if (queueCheck.ElapsedMilliseconds > 3000)
                {
                    queueWasPaused = Spooler.IsQueuePaused(o.Printer);
                    queueCheck.Restart();
                }

                // Show what is happening
                string stage;
                // Example: 2 of 5 pages printed shows "page 3 of 5". The page number is capped so
                // a finished job shows "page 5 of 5", not 6.
                if ((job.Mask & Spooler.Printing) != 0) stage = "Printing" + (job.TotalPages > 0 ? " page " + Math.Min(job.PagesPrinted + 1, job.TotalPages) + " of " + job.TotalPages : "");
                else if ((job.Mask & Spooler.Spooling) != 0) stage = "Preparing pages";
                else if (ahead > 0) stage = "Waiting in queue (" + ahead + " ahead)";
                else stage = "Queued";
                status(stage + " - job #" + job.Id + copyTag);

                // Is it stuck (error / offline / paper out / blocked / needs the user, queue paused, no progress)?
                // Problem = error, offline, paper out, blocked, user intervention
                string problem = null;
                // Checks run in priority order: printer-reported flags, then a paused queue, then
                // 5 minutes with no change.
                if ((job.Mask & Spooler.Problem) != 0) problem = "The printer reported: " + Spooler.Describe(job.Mask & Spooler.Problem) + ".";
                else if (queueWasPaused) problem = "The Windows print queue for this printer is PAUSED.";
                else if (sw.Elapsed.TotalMinutes >= 5) problem = "No progress for " + (int)sw.Elapsed.TotalMinutes + " minutes.";

                if (problem != null)
                {
                    // The first problem prompts at once. While a problem persists, the prompt
                    // repeats at most once a minute after the last answer.
                    if (!asked || problemSince.Elapsed.TotalSeconds >= 60)
                    {
                        asked = true;
                        Log.Write("  PRINTER PROBLEM on job #" + job.Id + ": " + problem);
                        status("PRINTER NEEDS ATTENTION - " + problem);
                        int choice = AskFromWorker("Printer needs attention", problem + "\n\nFile: " + Path.GetFileName(path) + copyTag + "\nPrinter: " + o.Printer
                            + "\n\nPlease check the printer: paper loaded (and the paper size set on the printer matches " + o.Paper.Name + "),\nno paper jam, ink OK, and that it is switched on and connected.\n\nThen choose:",
                            "I fixed it - keep waiting", "Send this file again", "Skip this file", "Stop the batch");
                        Log.Write("  you chose: " + (choice == 0 ? "keep waiting" : choice == 1 ? "send again" : choice == 2 ? "skip file" : "stop batch"));
                        // Both timers restart, so a new 5-minute stall counts from the user's
                        // answer.
                        problemSince.Restart(); sw.Restart();
                        // 0 resumes the queue and jobs. 1 cancels and re-sends. 2 cancels and
                        // fails the row with "Skipped by you". Any other value, including -1, sets
                        // cancel, so the remaining files become Skipped.
                        if (choice == 0) { if (queueWasPaused) { Spooler.ResumeQueue(o.Printer); Log.Write("  resumed the print queue"); } Spooler.ResumeJobs(o.Printer, ids); }
                        else if (choice == 1) { Spooler.CancelJobs(o.Printer, ids); throw new RetryException(); }
                        else if (choice == 2) { Spooler.CancelJobs(o.Printer, ids); throw new Exception("Skipped by you - " + problem); }
                        else { cancel = true; Spooler.CancelJobs(o.Printer, ids); throw new Exception("Batch stopped by you - " + problem); }
                    }
                }

                // A stop with no pending problem gives an Unconfirmed row, and the jobs are left
                // to print.
                if (cancel) { Log.Write("  stopped waiting for job #" + job.Id + " (it stays in the Windows queue)"); throw new StopWaitingException(); }
                // The queue is polled four times a second.
                Thread.Sleep(250);
            }
        }

        void PrintWithSumatra(string path, PrintOptions o, string pages)
        {
            // Example: pages "1-3,5" with automatic duplex gives settings "1-3,5,shrink,1x" +
            // paper + ",duplexlong".
            var psi = new ProcessStartInfo(o.Sumatra,
                "-print-to \"" + o.Printer + "\" -print-settings \"" + ((pages != null ? pages + "," : "") + "shrink,1x" + SumatraPaper(o.Paper) + (o.Duplex == DuplexMode.Auto ? ",duplexlong" : "")) + "\" -silent -exit-when-done \"" + path + "\"")
            { UseShellExecute = false, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                // 300000 ms is 5 minutes. A failed Kill is ignored, and the timeout still throws.
                if (!p.WaitForExit(300000)) { try { p.Kill(); } catch { } throw new Exception("SumatraPDF took over 5 minutes and was stopped (very large or password-protected PDF?)"); }
                // Any nonzero exit code fails the file.
                if (p.ExitCode != 0) throw new Exception("SumatraPDF could not print this file (exit code " + p.ExitCode + ") - the PDF may be damaged or password-protected");
            }
        }

        // Delegates Word/Excel/HTML/... printing to Windows
        string ShellPrint(string path, PrintOptions o)
        {
            // The available verbs come from the program registered for this file type.
            var psi = new ProcessStartInfo(path) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            var verbs = psi.Verbs.Select(v => v.ToLowerInvariant()).ToList();
            string defaultPrinter = "";
            // If the default printer can't be read, the name stays empty and the plain "print"
            // verb can't match.
            try { defaultPrinter = new PrinterSettings().PrinterName; } catch { }
            // "printto" receives the target printer's name. Plain "print" is used only when the
            // target is already the default printer; otherwise the file fails with advice.
            if (verbs.Contains("printto")) { psi.Verb = "printto"; psi.Arguments = "\"" + o.Printer + "\""; }
            else if (verbs.Contains("print") && string.Equals(defaultPrinter, o.Printer, StringComparison.OrdinalIgnoreCase)) { psi.Verb = "print"; }
            else if (verbs.Contains("print"))
                throw new Exception("This file type can only print to the Windows default printer (\"" + defaultPrinter + "\"). Save it as PDF, or make \"" + o.Printer + "\" the default");
            else throw new Exception(Path.GetExtension(path).ToLowerInvariant() == ".pdf" ? "No silent PDF printer - extract ZALNETEC-Batch Printer again so SumatraPDF is included" : "No installed program can print this file type - save it as PDF");

            // Process.Start may return null for shell launches, which using accepts; the handle is
            // released at once.
            using (Process.Start(psi)) { }   // the job watcher confirms the rest
            return "\"" + psi.Verb + "\" command of the program that opens " + Path.GetExtension(path) + " files";
        }

        // ===== Image path =====
        // Honour the EXIF orientation tag - phone photos are stored sideways with a flag saying which way is up.
        internal static void ApplyExifOrientation(Image img)
        {
            try
            {
                // 0x0112 is the EXIF Orientation tag.
                if (Array.IndexOf(img.PropertyIdList, 0x0112) < 0) return;   // no orientation tag
                // Only the first byte of the tag's value is read.
                int o = img.GetPropertyItem(0x0112).Value[0];
                RotateFlipType f;
                // Values 2 to 8 map to flips and rotations; 1 and unknown values leave the image
                // unchanged.
                switch (o)
                {
                    case 2: f = RotateFlipType.RotateNoneFlipX; break;
                    case 3: f = RotateFlipType.Rotate180FlipNone; break;
                    case 4: f = RotateFlipType.Rotate180FlipX; break;
                    case 5: f = RotateFlipType.Rotate90FlipX; break;
                    case 6: f = RotateFlipType.Rotate90FlipNone; break;
                    case 7: f = RotateFlipType.Rotate270FlipX; break;
                    case 8: f = RotateFlipType.Rotate270FlipNone; break;
                    default: return;   // 1 = normal
                }
                // RotateFlip changes the image in place. Any error leaves it as loaded.
                img.RotateFlip(f);
            }
            catch { }
        }

        static PaperSize FindPaperSize(PrinterSettings ps, PaperChoice want)
        {
            // A Kind of 0 returns null, which keeps the printer's default paper size.
            if (want.Kind == 0) return null;
            foreach (PaperSize p in ps.PaperSizes)
            {
                // Sizes are compared regardless of orientation, shorter side to W and longer side
                // to H. A tolerance of 8 hundredths of an inch is about 2 mm, so a stored 827 x
                // 1169 matches a wanted 827 x 1169 exactly and 830 x 1165 too.
                int w = Math.Min(p.Width, p.Height), h = Math.Max(p.Width, p.Height);
                if (Math.Abs(w - want.W) <= 8 && Math.Abs(h - want.H) <= 8) return p;   // inside a couple of mm
            }
            return null;
        }

        void PrintImage(string path, PrintOptions o)
        {
            Image img;
            // GDI+ reports unreadable or unsupported files as OutOfMemoryException.
            try { img = Image.FromFile(path); }
            catch (OutOfMemoryException) { throw new Exception("This image can't be read (damaged or unsupported format)"); }
            using (img)
            {
                // How many frames/pages (GIF and TIFF can have several)
                int frames = 1; FrameDimension fd = null;
                // GIFs keep one frame, so only their first frame prints. Multi-frame formats such
                // as TIFF print one page per frame, and any error falls back to 1.
                try { if (!img.RawFormat.Equals(ImageFormat.Gif)) { fd = new FrameDimension(img.FrameDimensionsList[0]); frames = img.GetFrameCount(fd); } } catch { frames = 1; }
                if (frames == 1) ApplyExifOrientation(img);   // single photo: fix the sideways phone shot
                // frame is shared by both event handlers and counts the pages already printed.
                int frame = 0;

                using (var doc = new PrintDocument())
                {
                    doc.PrinterSettings.PrinterName = o.Printer;
                    // Setting an unknown printer name makes IsValid false, so the image fails
                    // before anything prints.
                    if (!doc.PrinterSettings.IsValid) throw new Exception("Printer not available");
                    doc.DocumentName = Path.GetFileName(path);
                    doc.PrintController = new StandardPrintController();   // no print dialog
                    // Margins are in hundredths of an inch, so 25 gives a quarter inch on each
                    // side.
                    doc.DefaultPageSettings.Margins = new Margins(25, 25, 25, 25);
                    var picked = FindPaperSize(doc.PrinterSettings, o.Paper);
                    if (picked != null) doc.DefaultPageSettings.PaperSize = picked;
                    // This runs before every page. Frame 0 is already active, so later pages
                    // select their frame first and then choose orientation from that frame's
                    // shape.
                    doc.QueryPageSettings += (s, ev) => {
                        if (fd != null && frame > 0) img.SelectActiveFrame(fd, frame);
                        ev.PageSettings.Landscape = img.Width > img.Height;   // landscape photo -> landscape page
                    };
                    doc.PrintPage += (s, ev) =>
                    {
                        var area = ev.MarginBounds;
                        // Example: an area of 1050 x 800 and an image of 3000 x 2000 give scale
                        // min(0.35, 0.4) = 0.35, so the image is drawn 1050 x 700, 50 units down
                        // to centre it.
                        float scale = Math.Min((float)area.Width / img.Width, (float)area.Height / img.Height);
                        float w = img.Width * scale, h = img.Height * scale;
                        float x = area.Left + (area.Width - w) / 2, y = area.Top + (area.Height - h) / 2;
                        ev.Graphics.DrawImage(img, x, y, w, h);   // the page unit stays hundredths of an inch, as MarginBounds
                        // The page count comes from frames; after the last frame, HasMorePages is
                        // false and printing ends.
                        frame++; ev.HasMorePages = frame < frames;
                    };
                    // Print returns after all pages are handed to the spooler; the job watcher
                    // then confirms the job.
                    doc.Print();
                }
            }
        }
    }

}
