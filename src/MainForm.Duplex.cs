/*
 * Prints a batch double-sided on a printer without automatic duplex, by having the operator turn
 * the paper over between passes. RunManualDuplex counts each PDF's pages and makes one DuplexDoc
 * per copy. PlanStacks cuts these into Segments grouped into stacks. Each stack then goes through
 * the same steps: load paper, send the front pages, ask the operator to turn the stack, and send
 * the back pages in the configured order. A per-row RowTally collects results across copies and
 * stacks. Files that can't be split print one-sided afterwards. StartDuplexTest prints four
 * numbered pages on a worker thread, and ApplyTestResult changes the back-order and turn settings
 * from the operator's answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;

namespace BatchPrinter {
    internal partial class MainForm : Form {

        static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        static readonly string[] DocExt = { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf" };

        /// <summary>
        /// W and H match each paper's portrait size in hundredths of an inch, the unit
        /// System.Drawing paper sizes use; Letter's 8.5 × 11 in gives 850 × 1100.
        /// </summary>
        static readonly PaperChoice[] KnownPapers = {
            new PaperChoice { Kind = PaperKind.Letter,    Name = "Letter",    W = 850,  H = 1100 },
            new PaperChoice { Kind = PaperKind.A4,        Name = "A4",        W = 827,  H = 1169 },
            new PaperChoice { Kind = PaperKind.Legal,     Name = "Legal",     W = 850,  H = 1400 },
            new PaperChoice { Kind = PaperKind.A5,        Name = "A5",        W = 583,  H = 827 },
            new PaperChoice { Kind = PaperKind.A3,        Name = "A3",        W = 1169, H = 1654 },
            new PaperChoice { Kind = PaperKind.Statement, Name = "Statement", W = 550,  H = 850 },
            new PaperChoice { Kind = PaperKind.Tabloid,   Name = "Tabloid",   W = 1100, H = 1700 },
        };

        /// <summary>
        /// Facts about one installed printer; IsDefaultPrinter reads IsDefault by printer name.
        /// </summary>
        sealed class PrinterInfo {
            public bool IsDefault, Offline, Network, Virtual;
            public int Status;
            public string Driver = "", Port = "";
        }

        sealed class PrintOptions {
            public string Printer, Sumatra;
            public int Copies, Delay;
            public bool Fit, Rotate;
            /// <summary>
            /// True when pages must be picked one by one, either because a range mode other than
            /// "all" is set or because the order is reversed.
            /// </summary>
            public bool ChoosesPages { get { return PageMode != "all" || ReversePages; } }
            public PaperChoice Paper;

            /// <summary>How pages on both sides of the paper are printed.</summary>
            public DuplexMode Duplex;

            /// <summary>Manual double-sided only: sheets printed per go (none are stacked higher than this), and
            /// how the paper in the tray is turned over when the backs are printed.</summary>
            public int SheetsPerStack = MaxSheetsPerStack;
            /// <summary>
            /// True by default, so backs go out last-to-first unless the settings turn this off.
            /// </summary>
            public bool ReverseBacks = true;
            public bool TurnTopToBottom;

            /// <summary>
            /// "all" is the page mode that prints every page; Range is only read in the other
            /// modes.
            /// </summary>
            public string PageMode = "all", Range = "";

            /// <summary>Print the pages in reverse order within the document.</summary>
            public bool ReversePages;
        }

        /// <summary>
        /// The final state and status text for one list row, handed to Finish.
        /// </summary>
        sealed class Outcome {
            public RowState State;
            public string Text;

            public Outcome(RowState s, string t) {
                State = s;
                Text = t;
            }
        }

        sealed class RetryException : Exception { }

        /// <summary>
        /// Caught below as a send that went out but was never confirmed: the side counts as printed
        /// and the row as unconfirmed.
        /// </summary>
        sealed class StopWaitingException : Exception { }

        /// <summary>
        /// One copy of one PDF. Nums holds the selected page numbers in print order, and Pages is
        /// their count. Copies of the same row share Row and Nums.
        /// </summary>
        sealed class DuplexDoc {
            public ListViewItem Item;
            public RowData Row;
            public int Pages, Copy;
            public List<int> Nums;
        }

        /// <summary>
        /// A run of a document's pages that fits into one stack. First and Last are 1-based
        /// positions into Doc.Nums, not page numbers.
        /// </summary>
        sealed class Segment {
            public DuplexDoc Doc;
            public int First, Last;
            public bool FrontOk, BackOk;

            /// <summary>
            /// Two pages per sheet, rounded up: positions 1 to 5 give (5 - 1) / 2 + 1 = 3 sheets,
            /// and 1 to 6 also give 3.
            /// </summary>
            public int Sheets { get { return (Last - First) / 2 + 1; } }

            /// <summary>
            /// An odd page count leaves the segment's last sheet without a back page; that is where
            /// a blank is sent.
            /// </summary>
            public bool HasBlankBack { get { return (Last - First + 1) % 2 == 1; } }

            public string Tag {
                get {
                    // With Nums = [3,4,5,6], First = 2, Last = 3 and Copy = 2, this gives " (pages
                    // 4-5 of 6, copy 2)". "of" uses the highest selected page, not the file's page
                    // count.
                    return " (pages " + Doc.Nums[First - 1] + (Last > First ? "-" + Doc.Nums[Last - 1] : "") + " of " + Doc.Nums.Max() + (Doc.Copy > 1 ? ", copy " + Doc.Copy : "") + ")";
                }
            }
        }

        /// <summary>
        /// Totals for one row summed over all its copies and segments. The final loop turns these
        /// into the row's outcome.
        /// </summary>
        sealed class RowTally {
            public int Segments, BothSides, FrontOnly, Failed, Unconfirmed, Sheets;
            public List<string> Errors = new List<string>();
            public Stopwatch Timer = new Stopwatch();
        }

        /// <summary>
        /// Prints the batch double-sided by hand: the PDFs are split into stacks of at most SheetsPerStack sheets;
        /// for each stack the front sides are printed, the operator turns the paper over, and the back sides are
        /// printed in the chosen order, with a blank page behind a last page that has a sheet to itself. Files
        /// whose pages can't be counted print one-sided afterwards.
        ///
        /// Every copy of a document gets its own entry, so a document can be spread over several stacks.
        /// </summary>
        void RunManualDuplex(List<ListViewItem> items, PrintOptions o, string csv, Stopwatch batchTimer, ref int printed, ref int unconfirmed, ref int failed, ref int skipped) {

            var docs = new List<DuplexDoc>();
            var leftover = new List<ListViewItem>();
            var tally = new Dictionary<RowData, RowTally>();

            foreach (var it in items) {
                RowData row = Row(it);
                // Only PDFs that exist, with a Sumatra path set, can be split into pages; every
                // other file falls through to leftover.
                if (Path.GetExtension(row.Path).ToLowerInvariant() == ".pdf" && o.Sumatra != null && File.Exists(row.Path)) {
                    SetRow(it, "Counting pages...", Color.Blue);
                    string src = "counted when added";
                    int pages = row.Pages;
                    // A count stored on the row when it was added is reused; the file is only read
                    // again when that count is zero or less.
                    if (pages <= 0) pages = PdfInfo.PageCount(row.Path, out src);
                    Log.Write("  " + Path.GetFileName(row.Path) + ": " + (pages > 0 ? pages + " page(s)" : "page count unknown - will print one-sided") + " [" + src + "]");
                    if (pages > 0) {
                        var pageNums = SelectPages(pages, o, false);
                        // When the range selects none of the pages, the row is finished here with
                        // no tally entry, so the summary loop below passes over it.
                        if (pageNums.Count == 0) {
                            Finish(it, new Outcome(RowState.Skipped, "Skipped - none of its " + pages + " pages are in the chosen range"), csv, 0, ref printed, ref unconfirmed, ref failed, ref skipped, items);
                            continue;
                        }
                        if (pageNums.Count < pages) Log.Write("    printing " + pageNums.Count + " of its " + pages + " pages: " + CompactPages(pageNums));
                        // Each copy gets its own DuplexDoc, so copies can land in different
                        // stacks; the single tally entry per row adds them all up.
                        for (int copy = 1; copy <= o.Copies; copy++)
                            docs.Add(new DuplexDoc { Item = it, Row = row, Pages = pageNums.Count, Nums = pageNums, Copy = copy });
                        tally[row] = new RowTally();
                        SetRow(it, "Waiting (" + pageNums.Count + " page" + (pageNums.Count == 1 ? "" : "s") + ")", SystemColors.WindowText);
                        continue;
                    }
                }
                leftover.Add(it);
            }

            List<List<Segment>> stacks = PlanStacks(docs, o.SheetsPerStack);
            // Segments and Sheets are counted before printing so the summary can tell whether
            // every segment got both sides.
            foreach (Segment g in stacks.SelectMany(s => s)) { tally[g.Doc.Row].Segments++; tally[g.Doc.Row].Sheets += g.Sheets; }

            int totalSheets = stacks.Sum(s => s.Sum(g => g.Sheets));
            Log.Write("Double-sided by hand: " + docs.Count + " document(s) = " + totalSheets + " sheet(s) in " + stacks.Count + " stack(s) of up to " + o.SheetsPerStack + ". Backs in " + (o.ReverseBacks ? "reverse" : "same") + " order, turn " + (o.TurnTopToBottom ? TurnTop : "like a book") + ". " + leftover.Count + " other file(s) print one-sided.");

            // Each segment counts twice, once for its front pass and once for its back pass, and
            // each leftover file once; two stacks of three segments plus four leftovers give 16.
            // done is later passed to RunOneSided so the bar carries on.
            int units = stacks.Sum(s => s.Count) * 2 + leftover.Count, done = 0;
            UI(() => UpdateGlobalProgress(0, units));
            Action progress = () => UpdateGlobalProgress(++done, units);

            for (int si = 0; si < stacks.Count && !cancel; si++) {
                List<Segment> stack = stacks[si];
                int sheets = stack.Sum(g => g.Sheets);
                string where = "stack " + (si + 1) + " of " + stacks.Count;
                // Only the first prompt gives the whole batch's sheet and stack counts.
                string intro = si == 0 ? "Double-sided printing: " + totalSheets + " sheet" + (totalSheets == 1 ? "" : "s") + " in " + stacks.Count + " stack" + (stacks.Count == 1 ? "" : "s") + " (at most " + o.SheetsPerStack + " sheets each).\n\n" : "";
                // Any answer other than the first button stops the whole batch before this stack's
                // paper is used.
                if (AskFromWorker("Load paper - " + where,
                        intro + "Put at least " + sheets + " blank sheet" + (sheets == 1 ? "" : "s") + " of " + o.Paper.Name + " paper in the paper tray, then click 'Print front sides'.",
                        new[] { "Print front sides", "Stop the batch" }) != 0) { cancel = true; Log.Write("Stopped before " + where + "."); break; }

                Log.Write("--- " + where + ": " + sheets + " sheet(s) - FRONT sides");
                foreach (Segment g in stack) {
                    if (cancel) break;
                    RowTally rt = tally[g.Doc.Row];
                    rt.Timer.Start();
                    StatusLine(where + " - front sides - " + Path.GetFileName(g.Doc.Row.Path), batchTimer, g.Doc.Item);
                    Log.Write("[" + where + " front] " + g.Doc.Row.Path + g.Tag);
                    WaitIfPaused(); if (cancel) break;

                    string pages = PageList(g.Doc.Nums, g.First, g.Last, false);
                    try {
                        // A false result means the job was sent but not confirmed. The front still
                        // counts as printed, so its backs are sent later.
                        bool ok = SendAndConfirm(g.Doc.Row, o, () => SendPages(g.Doc.Row, o, pages), g.Doc.Row.Path, false, (s) => SetRow(g.Doc.Item, s, null), " - front sides" + g.Tag);
                        if (!ok) rt.Unconfirmed++;
                        g.FrontOk = true;
                        SetRow(g.Doc.Item, "Front sides done - waiting to turn paper over (" + where + ")", Color.DarkOrange);
                    }
                    catch (StopWaitingException) { g.FrontOk = true; rt.Unconfirmed++; }
                    catch (Exception ex) { rt.Failed++; rt.Errors.Add(ex.Message); Log.Write("  FAILED: " + ex.Message); SetRow(g.Doc.Item, "ERROR: " + ex.Message, Color.Red); }
                    // The row's timer only runs while its own segments are sent, so the time
                    // passed to Finish covers just that row's work.
                    rt.Timer.Stop(); progress();
                }

                // Only segments whose fronts went out need backs; backSheets is the paper the
                // operator has to turn.
                var fronted = stack.Where(g => g.FrontOk).ToList();
                if (fronted.Count == 0) continue;
                int backSheets = fronted.Sum(g => g.Sheets);

                if (fronted.Count < stack.Count) Log.Write("  Note: " + (stack.Count - fronted.Count) + " part(s) of this stack did not print; their back sides will be left out.");
                bool batchStopped = cancel;
                int ask = AskFromWorker("Turn the paper over - " + where, (batchStopped ? "The batch was stopped. You can still print the back sides of the sheets already printed.\n\n" : "") + FlipInstructions(o, backSheets), new[] { "Print back sides", "Skip back sides", "Stop the batch" });
                // Answer 1 skips only this stack's backs and carries on with the next stack; any
                // other answer besides 0 also stops the batch.
                if (ask != 0) {
                    Log.Write("  Back sides of " + where + " skipped by you.");
                    foreach (Segment g in fronted) tally[g.Doc.Row].FrontOnly++;
                    if (ask != 1) cancel = true;
                    continue;
                }
                cancel = false;

                Log.Write("--- " + where + ": " + backSheets + " sheet(s) - BACK sides");
                // With reversed backs the segments go out last-first, and the page list inside
                // each segment is reversed too.
                List<Segment> backOrder = o.ReverseBacks ? fronted.AsEnumerable().Reverse().ToList() : fronted;
                foreach (Segment g in backOrder) {
                    if (cancel) break;
                    RowTally rt = tally[g.Doc.Row];
                    rt.Timer.Start();
                    StatusLine(where + " - back sides - " + Path.GetFileName(g.Doc.Row.Path), batchTimer, g.Doc.Item);
                    Log.Write("[" + where + " back] " + g.Doc.Row.Path + g.Tag);
                    WaitIfPaused(); if (cancel) break;

                    // Back pages start one position after First. A one-page segment has no back
                    // page, so evens stays empty and only the blank is sent.
                    string evens = g.First + 1 <= g.Last ? PageList(g.Doc.Nums, g.First + 1, g.Last, o.ReverseBacks) : "";
                    Action<string> status = (s) => SetRow(g.Doc.Item, s, null);

                    try {
                        bool ok = true;
                        if (g.HasBlankBack && o.ReverseBacks) ok &= SendBlank(g.Doc.Row, o, status, g.Tag);
                        if (evens != "") ok &= SendAndConfirm(g.Doc.Row, o, () => SendPages(g.Doc.Row, o, evens), g.Doc.Row.Path, false, status, " - back sides" + g.Tag);
                        if (g.HasBlankBack && !o.ReverseBacks) ok &= SendBlank(g.Doc.Row, o, status, g.Tag);
                        // Several unconfirmed sends in one segment still add only one to
                        // Unconfirmed.
                        if (!ok) rt.Unconfirmed++;
                        g.BackOk = true;
                        rt.BothSides++;
                        SetRow(g.Doc.Item, "Both sides sent (" + where + ")", Color.DarkOrange);
                    }
                    catch (StopWaitingException) { rt.Unconfirmed++; rt.BothSides++; }
                    catch (Exception ex) { rt.Failed++; rt.Errors.Add("back side: " + ex.Message); Log.Write("  FAILED: " + ex.Message); SetRow(g.Doc.Item, "ERROR: " + ex.Message, Color.Red); }
                    rt.Timer.Stop(); progress();
                }
                if (batchStopped) cancel = true;
            }

            // Rows are finished in list order. Any failure wins and shows the first error.
            // "Printed" needs every segment of every copy on both sides and all sends confirmed.
            // For example, two copies with the second copy's backs skipped give BothSides 1 and
            // FrontOnly 1, so the row reads "Front sides only".
            foreach (ListViewItem it in items) {
                RowData row = Row(it);
                RowTally rt;
                if (!tally.TryGetValue(row, out rt)) continue;        // left over - handled below
                Outcome sum;
                if (rt.Failed > 0) sum = new Outcome(RowState.Failed, "ERROR: " + rt.Errors[0]);
                else if (rt.BothSides == rt.Segments && rt.Segments > 0) sum = rt.Unconfirmed == 0 ? new Outcome(RowState.Printed, "Printed double-sided (" + rt.Sheets + " sheet" + (rt.Sheets == 1 ? "" : "s") + (o.Copies > 1 ? ", " + o.Copies + " copies" : "") + ")") : new Outcome(RowState.Unconfirmed, "Double-sided - sent, not fully confirmed (see log)");
                else if (rt.BothSides + rt.FrontOnly > 0) sum = new Outcome(RowState.Unconfirmed, "Front sides only - back sides were skipped");
                else sum = new Outcome(RowState.Skipped, "Skipped (stopped)");
                Finish(it, sum, csv, rt.Timer.Elapsed.TotalSeconds, ref printed, ref unconfirmed, ref failed, ref skipped, items);
            }

            if (leftover.Count > 0) {
                Log.Write("--- " + leftover.Count + " file(s) that can't be double-sided by hand (not PDF, or page count unknown) - printing one-sided");
                // Non-split files print after every stack is done, so they don't mix into a stack
                // the operator has to turn.
                RunOneSided(leftover, o, csv, batchTimer, items, done, ref printed, ref unconfirmed, ref failed, ref skipped);
            }
        }

        /// <summary>
        /// Runs on the UI thread; it scrolls the row into view and shows the batch's elapsed time.
        /// </summary>
        void StatusLine(string what, Stopwatch batchTimer, ListViewItem item) {
            UI(() => { item.EnsureVisible(); statusLabel.Text = what + " - " + FormatTime(batchTimer.Elapsed) + " elapsed"; });
        }

        /// <summary>Sends a page that is blank but for a tiny light-grey dot in the top-left corner.</summary>
        bool SendBlank(RowData row, PrintOptions o, Action<string> status, string tag) {
            // The result is SendAndConfirm's confirmation flag for the blank job, which is sent
            // under BlankDocName.
            Log.Write("  blank back side for the last page" + tag);
            return SendAndConfirm(row, o, () => { PrintBlankPage(o); return "blank page"; }, BlankDocName, false, status, " - blank back" + tag);
        }

        /// <summary>Prints one nearly blank page with the same paper settings as the rest of the job.</summary>
        void PrintBlankPage(PrintOptions o) {
            using (PrintDocument pd = NewPrintDocument(o, BlankDocName)) {
                pd.PrintPage += (s, e) => {
                    // A 2 × 2 light-grey square at the page origin, then no more pages, so the job
                    // is a single sheet.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(242, 242, 242))) e.Graphics.FillRectangle(b, 0, 0, 2, 2);
                    e.HasMorePages = false;
                };
                pd.Print();
            }
        }

        /// <summary>A PrintDocument set up with the batch's printer and paper, in portrait orientation.</summary>
        PrintDocument NewPrintDocument(PrintOptions o, string name) {
            // Throws before any printing if the printer name is not valid, disposing the document
            // first.
            PrintDocument pd = new PrintDocument();
            pd.PrinterSettings.PrinterName = o.Printer;
            if (!pd.PrinterSettings.IsValid) { pd.Dispose(); throw new Exception("Printer not available"); }
            pd.DocumentName = name;
            // A StandardPrintController prints without showing the progress dialog.
            pd.PrintController = new StandardPrintController();
            // When the printer has no match for the chosen paper, the page keeps the printer's
            // default size.
            var ps = FindPaperSize(pd.PrinterSettings, o.Paper);
            if (ps != null) pd.DefaultPageSettings.PaperSize = ps;
            pd.DefaultPageSettings.Landscape = false;
            return pd;
        }

        /// <summary>
        /// Prints the given test page numbers, one per page, each marked with the top edge of the page and
        /// whether it is a front or a back side.
        /// </summary>
        void PrintTestPages(PrintOptions o, string[] numbers, bool backs) {
            using (PrintDocument pd = NewPrintDocument(o, TestDocName)) {
                // i is shared by every PrintPage call, so each page draws the next number, and
                // printing stops once all numbers are used.
                int i = 0;
                pd.PrintPage += (s, e) => {
                    // The fonts are created for every page and disposed once it is drawn.
                    Font num = new Font("Arial", 96, FontStyle.Bold);
                    Font big = new Font("Arial", 18, FontStyle.Bold);
                    Font small = new Font("Arial", 10);
                    e.Graphics.DrawString(numbers[i], num, Brushes.Black, 60, 120);
                    e.Graphics.DrawString("TOP OF PAGE", big, Brushes.Black, 60, 60);
                    e.Graphics.DrawString("Double-sided test\nThis is the " + (backs ? "back" : "front") + " side.", small, Brushes.Black, 60, 300);
                    num.Dispose(); big.Dispose(); small.Dispose();
                    i++;
                    e.HasMorePages = i < numbers.Length;
                };
                pd.Print();
            }
        }

        /// <summary>
        /// The dialog runs on the UI thread, and the printing runs on a background STA thread. busy
        /// blocks other work until the finally block clears it, which also happens when the
        /// operator cancels at the turn prompt.
        /// </summary>
        void StartDuplexTest() {
            string printer = printerBox.SelectedItem as string;
            if (printer == null) { MessageBox.Show(this, "Choose a printer first."); return; }
            if (ChoiceDialog.Ask(this, "Test double-sided printing", "This prints 4 numbered pages on 2 sheets of paper, to find out how the paper has to be turned over on \"" + printer + "\".\n\nPut at least 2 blank sheets in the paper tray, then click Start.",
                    MessageBoxIcon.Question, "Start", "Cancel") != 0) return;

            PrintOptions o = new PrintOptions { Printer = printer, Copies = 1, Paper = ResolvePaper(printer, (string)paperBox.SelectedItem) };
            FillDuplexOptions(o);
            busy = true; cancel = false;
            SetBusy(true);
            Action<string> status = (st) => UI(() => statusLabel.Text = "Double-sided test: " + st);

            Thread t = new Thread(delegate () {
                try {
                    Log.Write("Double-sided test on " + printer + " (backs in " + (o.ReverseBacks ? "reverse" : "same") + " order, turn " + (o.TurnTopToBottom ? TurnTop : "like a book") + ")");
                    // Fronts carry pages 1 and 3, so the test checks the same stacking as a real
                    // two-sheet job.
                    SendAndConfirm(null, o, () => { PrintTestPages(o, new[] { "1", "3" }, false); return "test pages"; }, TestDocName, false, status, " - test front sides");

                    if (AskFromWorker("Turn the paper over - test", FlipInstructions(o, 2),
                        new[] { "Print back sides", "Cancel test" }) != 0) return;

                    // Backs go out as 4 then 2 when ReverseBacks is on, otherwise 2 then 4,
                    // matching how real back passes are ordered.
                    SendAndConfirm(null, o, () => { PrintTestPages(o, o.ReverseBacks ? new[] { "4", "2" } : new[] { "2", "4" }, true); return "test pages"; }, TestDocName, false, status, " - test back sides");

                    int answer = AskFromWorker("Check the test sheets",
                        "When the printer has finished, look at the 2 sheets:\n\n" +
                        "- Is page 2 on the back of page 1 (and 4 on the back of 3)?\n" +
                        "- Is \"TOP OF PAGE\" at the same edge on both sides?\n\n" +
                        "(If a back side printed on top of a front side, the stack was not turned over - run the test again.)",
                        new[] { "Both correct", "Wrong sheet (2 is behind 3)", "Upside down", "Both wrong" });

                    // The answer index 0–3 lines up with the buttons, and anything else is logged
                    // as no answer.
                    Log.Write("Double-sided test result: " + (answer == 0 ? "correct" : answer == 1 ? "wrong order" : answer == 2 ? "upside down" : answer == 3 ? "both wrong" : "no answer"));
                    UI(() => ApplyTestResult(answer));
                }
                catch (Exception ex) { Log.Write("Double-sided test failed: " + ex.Message); UI(() => MessageBox.Show(this, "The test could not print:\n\n" + ex.Message, "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Warning)); }
                finally { UI(() => { busy = false; SetBusy(false); statusLabel.Text = "Double-sided test finished."; }); }
            });
            t.IsBackground = true; t.Name = "duplex-test"; t.SetApartmentState(ApartmentState.STA); t.Start();
        }

        /// <summary>
        /// r is the button index from the test. Below zero nothing changes. 0 marks the printer as
        /// tested and saves. 1 flips the back order, 2 flips the turn direction, and 3 flips both,
        /// then the operator is asked to run the test again.
        /// </summary>
        void ApplyTestResult(int r) {
            if (r < 0) return;
            if (r == 0) {
                hasTestedDuplex = true;
                OnDuplexChanged();
                SaveSettings();
                MessageBox.Show(this, "Double-sided printing is set up for this printer.\n\nBack sides: " + backOrderBox.SelectedItem + "\nTurn the stack: " + turnBox.SelectedItem, "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Any current value other than BackSame becomes BackSame, and BackSame becomes
            // BackReverse.
            if (r == 1 || r == 3) backOrderBox.SelectedItem = ((string)backOrderBox.SelectedItem == BackSame) ? BackReverse : BackSame;
            if (r == 2 || r == 3) turnBox.SelectedItem = ((string)turnBox.SelectedItem == TurnTop) ? TurnBook : TurnTop;
            SaveSettings();
            MessageBox.Show(this, "Settings changed to:\n\nBack sides print in: " + backOrderBox.SelectedItem + "\nTurn the stack: " + turnBox.SelectedItem + "\n\nPlease run 'Test double-sided...' once more to confirm.", "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Gives 1 to virtual printers and 0 to all others, so an ascending sort on it puts real
        /// printers first.
        /// </summary>
        int VirtualRank(string n) { return IsVirtual(n) ? 1 : 0; }
        static string SortName(string n) { return n; }
        /// <summary>
        /// False for names missing from printerInfo, instead of a lookup failure.
        /// </summary>
        bool IsDefaultPrinter(string n) { return printerInfo.ContainsKey(n) && printerInfo[n].IsDefault; }
        bool IsRealPrinter(string n) { return !IsVirtual(n); }
    }
}
