using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace BatchPrinter {
    internal partial class MainForm : Form {

        // ===== Starting, pausing and the busy state =====

        void StartPrinting(bool retryFailedOnly) {
            if (busy) return;
            if (list.Items.Count == 0) { MessageBox.Show(this, "The list is empty. Add files or a folder first.", "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string printer = printerBox.SelectedItem as string;
            if (printer == null) { MessageBox.Show(this, "Choose a printer first.", "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            string pagesItem = pagesBox.SelectedItem as string;
            string mode = pagesItem == PagesFirst ? "first" : pagesItem == PagesOdd ? "odd" : pagesItem == PagesEven ? "even" : pagesItem == PagesCustom ? "custom" : "all";
            // The range is read here with the same parser SelectPages uses, so a range that passes
            // this check is one every file can be printed with.
            if (mode == "custom" && ParseRange(rangeBox.Text) == null) {
                MessageBox.Show(this, "The page range is empty or can't be read.\n\nWrite page numbers and ranges separated by commas, for example:  1-3, 7, 10-12", "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Reprint failed takes only the failed and skipped rows among those the filter lets
            // through.
            List<ListViewItem> items = list.Items.Cast<ListViewItem>()
                .Where(i => WillPrint(Row(i)) && (!retryFailedOnly || Row(i).State == RowState.Failed || Row(i).State == RowState.Skipped)).ToList();
            if (items.Count == 0) {
                MessageBox.Show(this, retryFailedOnly ? "There are no failed or skipped files to print again (among the files the name filter lets through)." : "The name filter leaves no file to print. Change or clear the filter.",
                    "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            PrintOptions o = new PrintOptions {
                Printer = printer,
                Sumatra = sumatraPath != null && File.Exists(sumatraPath) ? sumatraPath : null,
                Copies = (int)copiesBox.Value,
                Delay = (int)delayBox.Value,
                Paper = ResolvePaper(printer, paperBox.SelectedItem as string),
                PageMode = mode,
                Range = rangeBox.Text,
                ReversePages = reversePagesBox.Checked
            };
            FillDuplexOptions(o);

            foreach (ListViewItem it in items) {
                RowData row = Row(it);
                row.State = RowState.Ready;
                row.JobIds.Clear();
                it.SubItems[ColStatus].Text = "Waiting...";
                it.ForeColor = list.ForeColor;
            }
            list.Invalidate();

            busy = true; cancel = false; paused = false;
            SetBusy(true);
            progress.Maximum = items.Count; progress.Value = 0;
            statusLabel.Text = "Printing " + items.Count + " file" + (items.Count == 1 ? "" : "s") + "...";

            // The stamp names the batch .log and the .csv beside it, which Worker finds through
            // Log.BatchFile.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            Log.StartBatch(stamp);
            Log.Write("===== Batch started: " + items.Count + " file(s) to \"" + printer + "\"" + (retryFailedOnly ? " (reprint of failed/skipped files)" : "") + " =====");
            Log.Write("Options: " + o.Copies + (o.Copies == 1 ? " copy" : " copies") + ", paper " + o.Paper.Name
                      + ", pages " + (mode == "custom" ? o.Range.Trim() : pagesItem ?? PagesAll) + (o.ReversePages ? " (reversed)" : "")
                      + ", double-sided " + (duplexBox.SelectedItem ?? DuplexOff)
                      + (o.Duplex == DuplexMode.Manual ? " (" + o.SheetsPerStack + " sheets per stack, backs in " + (o.ReverseBacks ? "reverse" : "same") + " order, turn " + (o.TurnTopToBottom ? TurnTop : "like a book") + ")" : "")
                      + ", delay " + o.Delay + " s, PDFs via " + (o.Sumatra ?? "Windows (no SumatraPDF)"));
            if (filterBox.Text.Trim() != "") Log.Write("Name filter: " + filterModeBox.SelectedItem + " \"" + filterBox.Text.Trim() + "\"");

            // STA because the worker prints images and blank pages through Windows Forms.
            Thread t = new Thread(() => Worker(items, o, stamp));
            t.IsBackground = true; t.Name = "print-batch"; t.SetApartmentState(ApartmentState.STA); t.Start();
        }

        void SetBusy(bool on) {
            foreach (Control c in new Control[] { printBtn, addFilesBtn, addFolderBtn, removeBtn, clearBtn, upBtn, downBtn, sortBtn, reverseBtn, retryBtn, printerBox, refreshPrintersBtn })
                if (c != null) c.Enabled = !on;
            // The option cards are switched off as a whole, so each input keeps the enabled state
            // its card logic gave it (a range box only for a custom range and so on).
            foreach (Control c in new Control[] { paperBox, duplexBox, duplexTestBtn })
                if (c != null) CardOf(c).Enabled = !on;
            pauseBtn.Enabled = on;
            stopBtn.Enabled = on;
            if (!on) { pauseBtn.Text = "Pause"; UpdateRetryButton(); }
        }

        // The card holding a control, or the control itself when it sits in no card.
        static Control CardOf(Control c) {
            for (Control p = c; p != null; p = p.Parent) if (p is Card) return p;
            return c;
        }

        // Called on the worker thread; Stop clears paused, so a stop never waits here.
        void WaitIfPaused() {
            while (paused && !cancel) Thread.Sleep(200);
        }

        void TogglePause() {
            if (!busy) return;
            paused = !paused;
            pauseBtn.Text = paused ? "Continue" : "Pause";
            statusLabel.Text = paused ? "Paused - the file being printed finishes, then printing waits. Click Continue to go on." : "Continuing...";
            Log.Write(paused ? "Paused by you." : "Continued.");
        }

        void UpdateGlobalProgress(int done, int total) {
            if (InvokeRequired) { UI(() => UpdateGlobalProgress(done, total)); return; }
            progress.Maximum = Math.Max(1, total);
            progress.Value = Math.Max(0, Math.Min(progress.Maximum, done));
        }

        // ===== Options from the cards =====

        PaperChoice ResolvePaper(string printer, string item) {
            PaperChoice known = item == null || item == PaperDefault ? null : KnownPapers.FirstOrDefault(p => p.Name == item);
            if (known != null) return known;
            // Kind 0 keeps the printer's own paper; the name is only for messages.
            return new PaperChoice { Kind = 0, Name = DefaultPaperName(SettingsOf(printer)) ?? "the printer's default" };
        }

        // The printer's settings, or null when there is no such printer.
        static PrinterSettings SettingsOf(string printer) {
            try {
                if (printer == null) return null;
                PrinterSettings ps = new PrinterSettings { PrinterName = printer };
                return ps.IsValid ? ps : null;
            }
            catch { return null; }
        }

        // The name of the paper the printer uses by default, or null when it can't be read.
        static string DefaultPaperName(PrinterSettings ps) {
            try { return ps != null && !string.IsNullOrEmpty(ps.DefaultPageSettings.PaperSize.PaperName) ? ps.DefaultPageSettings.PaperSize.PaperName : null; }
            catch { return null; }
        }

        void FillDuplexOptions(PrintOptions o) {
            string d = duplexBox.SelectedItem as string;
            o.Duplex = d == DuplexManual ? DuplexMode.Manual : d == DuplexAuto ? DuplexMode.Auto : DuplexMode.Off;
            o.SheetsPerStack = Math.Max(1, (int)sheetsBox.Value);
            o.ReverseBacks = (backOrderBox.SelectedItem as string) != BackSame;
            o.TurnTopToBottom = (turnBox.SelectedItem as string) == TurnTop;
        }

        // The name filter: comma-separated words, any of them found in the file name (ignoring
        // case) is a match; no words lets every row print.
        bool WillPrint(RowData row) {
            string[] words = filterBox.Text.Split(',').Select(w => w.Trim()).Where(w => w != "").ToArray();
            if (words.Length == 0) return true;
            string name = Path.GetFileName(row.Path);
            bool match = words.Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
            return (filterModeBox.SelectedItem as string) == FilterSkip ? !match : match;
        }

        // ===== Page selection =====

        /// <summary>
        /// Reads a range like "1-3, 7, 10-12" into from/to pairs; "5-3" counts down. Null when the
        /// text is empty or a part is not a page number (from 1) or two joined by a dash.
        /// </summary>
        static List<int[]> ParseRange(string text) {
            List<int[]> parts = new List<int[]>();
            foreach (string raw in (text ?? "").Split(',')) {
                string part = raw.Trim();
                if (part == "") continue;
                string[] ends = part.Split('-');
                if (ends.Length > 2) return null;
                int a, b;
                if (!int.TryParse(ends[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out a) || a < 1) return null;
                b = a;
                if (ends.Length == 2 && (!int.TryParse(ends[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out b) || b < 1)) return null;
                parts.Add(new[] { a, b });
            }
            return parts.Count > 0 ? parts : null;
        }

        /// <summary>
        /// The page numbers (1..total) to print, in print order. A custom range keeps the order it
        /// is written in; a page named twice prints once and pages past the end are dropped.
        /// </summary>
        // first: true when this list is the order the pages come out in (one-sided), so Reverse
        // pages applies; false by hand double-sided, where the stacks and the back order decide
        // the sheet order and the pages stay in reading order.
        List<int> SelectPages(int total, PrintOptions o, bool first) {
            List<int> nums = new List<int>();
            if (o.PageMode == "first") { if (total >= 1) nums.Add(1); }
            else if (o.PageMode == "odd") { for (int p = 1; p <= total; p += 2) nums.Add(p); }
            else if (o.PageMode == "even") { for (int p = 2; p <= total; p += 2) nums.Add(p); }
            else if (o.PageMode == "custom") {
                HashSet<int> seen = new HashSet<int>();
                foreach (int[] r in ParseRange(o.Range) ?? new List<int[]>()) {
                    // Only the part inside 1..total is walked, so "1-99999" on a short file stays quick.
                    if (r[0] <= r[1]) { for (int p = r[0]; p <= Math.Min(r[1], total); p++) if (seen.Add(p)) nums.Add(p); }
                    else { for (int p = Math.Min(r[0], total); p >= r[1]; p--) if (seen.Add(p)) nums.Add(p); }
                }
            }
            else { for (int p = 1; p <= total; p++) nums.Add(p); }
            if (first && o.ReversePages) nums.Reverse();
            return nums;
        }

        /// <summary>Writes pages the short way for SumatraPDF: 1,2,3,5,9,8,7 gives "1-3,5,9-7".</summary>
        static string CompactPages(List<int> list) {
            List<string> parts = new List<string>();
            int i = 0;
            while (i < list.Count) {
                int j = i;
                // A run goes on while each page is one more (or one less) than the page before.
                if (i + 1 < list.Count && Math.Abs(list[i + 1] - list[i]) == 1) {
                    int step = list[i + 1] - list[i];
                    while (j + 1 < list.Count && list[j + 1] - list[j] == step) j++;
                }
                parts.Add(j > i ? list[i] + "-" + list[j] : list[i].ToString());
                i = j + 1;
            }
            return string.Join(",", parts);
        }

        /// <summary>The pages at positions first, first+2, ... last (1-based) of nums, compacted.</summary>
        static string PageList(List<int> nums, int first, int last, bool reverse) {
            List<int> pick = new List<int>();
            for (int pos = first; pos <= last && pos <= nums.Count; pos += 2) pick.Add(nums[pos - 1]);
            if (reverse) pick.Reverse();
            return CompactPages(pick);
        }

        // ===== SumatraPDF =====

        // Appended right after "shrink,1x"; the printer's default paper adds nothing.
        static string SumatraPaper(PaperChoice paper) {
            return paper == null || paper.Kind == 0 ? "" : ",paper=" + paper.Name;
        }

        // Only PDFs with SumatraPDF reach the stacks, so Submit sends them through SumatraPDF.
        string SendPages(RowData row, PrintOptions o, string pages) {
            return Submit(row.Path, o, pages);
        }

        // ===== Double-sided by hand =====

        /// <summary>
        /// Fills stacks of at most sheetsPerStack sheets with the documents in order; a document that
        /// does not fit is carried on in the next stack. Every segment but a document's last one
        /// holds an even number of pages, so each starts on an odd position and fronts and backs pair.
        /// </summary>
        List<List<Segment>> PlanStacks(List<DuplexDoc> docs, int sheetsPerStack) {
            int size = Math.Max(1, sheetsPerStack);
            List<List<Segment>> stacks = new List<List<Segment>>();
            List<Segment> stack = new List<Segment>();
            int room = size;
            foreach (DuplexDoc doc in docs) {
                int pos = 1;
                while (pos <= doc.Pages) {
                    if (room == 0) { stacks.Add(stack); stack = new List<Segment>(); room = size; }
                    int sheets = Math.Min(room, (doc.Pages - pos) / 2 + 1);
                    int last = Math.Min(doc.Pages, pos + 2 * sheets - 1);
                    stack.Add(new Segment { Doc = doc, First = pos, Last = last });
                    room -= sheets;
                    pos = last + 1;
                }
            }
            if (stack.Count > 0) stacks.Add(stack);
            return stacks;
        }

        string FlipInstructions(PrintOptions o, int sheets) {
            string them = sheets == 1 ? "it" : "them";
            return "The front sides are printed on " + sheets + " sheet" + (sheets == 1 ? "" : "s") + ".\n\n"
                 + "1. Take the printed sheet" + (sheets == 1 ? "" : "s") + " out of the output tray" + (o.ReverseBacks && sheets > 1 ? " as one stack, without changing the order" : "") + ".\n"
                 + "2. Turn " + them + " over " + (o.TurnTopToBottom
                        ? "from top to bottom (flip over the top edge, so the top edge ends up at the bottom)"
                        : "like a book page, left to right (the top edge stays at the top)") + ".\n"
                 + "3. " + (sheets == 1 ? "Put it back in the paper tray."
                        : o.ReverseBacks ? "Put them back in the paper tray just as they came out - do not re-sort the sheets."
                        : "Put them back in the paper tray so that the FIRST printed sheet is fed in first (re-sort the stack if needed).") + "\n\n"
                 + "Do not add any other paper, then click 'Print back sides'.";
        }
    }
}
