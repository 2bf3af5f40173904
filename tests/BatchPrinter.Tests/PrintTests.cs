/*
 * Prints for real through a CUPS PDF printer and checks what it wrote: page counts and text with
 * pdfinfo and pdftotext, image resolution with pdfimages. It also checks the rows' status text and
 * colour, the progress bar and the batch logs. Each test builds its files under a fresh folder
 * prefix, so output files can be found by title. App.PrintAndWait starts a print and returns the
 * end message. App.Answer clicks a dialog button and returns the dialog's text. The last tests
 * cover a paused queue and call private page-selection helpers by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using C = System.Drawing.Color;

namespace BatchPrinter.Tests {
    // PRINT ALL, Pause/Continue, Stop, Reprint failed and the printer-problem dialog.
    public class PrintTests {
        /// <summary>
        /// A queue made just for the paused-printer test and deleted again in its finally block.
        /// </summary>
        const string Q = "BPPaused";   // our own queue to pause, removed after use
        /// <summary>
        /// The six-character GUID prefix keeps each test's output names apart in the shared output
        /// folder.
        /// </summary>
        static string Dir() { return Files.Dir() + "/t" + Guid.NewGuid().ToString("N").Substring(0, 6); }
        static string Pdf(string n, params string[] pages) { return Files.Pdf(n + ".pdf", pages); }
        // The printer's PDFs of a file (title = name without ".pdf") or of a job id.
        static string[] Out(string n, object job = null) { return Directory.GetFiles("/var/spool/cups-pdf/out", Path.GetFileName(n) + "-job_" + (job ?? "*") + ".pdf"); }
        /// <summary>
        /// The number after "Pages:" in pdfinfo's output.
        /// </summary>
        static string Pages(string pdf) { return Regex.Match(Files.Run("pdfinfo", pdf), @"Pages:\s+(\d+)").Groups[1].Value; }
        /// <summary>
        /// The whole text on one line, with every run of white space reduced to a single space.
        /// </summary>
        static string Text(string pdf) { return Regex.Replace(Files.Run("pdftotext", pdf + " -"), @"\s+", " ").Trim(); }
        static T On<T>(App a, Func<ListView, T> f) { var l = a.List; return App.Ui(() => f(l)); }
        /// <summary>
        /// Sets any public property by name on the UI thread, such as Value, SelectedItem, Text or
        /// Checked.
        /// </summary>
        static void Set(App a, string field, string prop, object v) { var c = a.Get<Control>(field); App.Ui(() => c.GetType().GetProperty(prop).SetValue(c, v)); }
        static string Rows(App a) { return string.Join(" | ", a.Status); }

        [Fact]
        public void PrintAllPrintsImagesAndPdfAndWritesTheLogs() {
            App.Reset();
            string t = Dir();
            using (var app = new App(Files.Png(t + "a.png"), Files.Tiff(t + "b.tif"), Pdf(t + "c", "one", "two", "three"))) {
                var status = app.Get<Label>("statusLabel");
                var seen = new HashSet<string>();
                app.Click("printBtn");
                // Stops only once the status reads "Finished" and has been polled at least twice
                // without a new file number, so each "File n of 3" shown is recorded in seen.
                App.WaitFor(() => !seen.Add(Regex.Match(status.Text, "^File (.) of 3").Groups[1].Value) && status.Text.StartsWith("Finished"), 120000);
                Assert.Contains("Everything printed.", App.Answer("OK"));
                Assert.Subset(seen, new HashSet<string> { "1", "2", "3" });
                // Every row ends as "Printed" in dark green.
                Assert.All(On(app, l => l.Items.Cast<ListViewItem>().ToList()), i => Assert.Equal("Printed DarkGreen", i.SubItems[3].Text + " " + i.ForeColor.Name));
                var bar = app.Get<SmoothProgress>("progress");
                Assert.Equal("3/3", App.Ui(() => bar.Value + "/" + bar.Maximum));
                string log = Directory.GetFiles(Program.LogDir, "batch-*.log").Single();
                // The CSV beside the single batch log has four lines for three files.
                Assert.Equal(4, File.ReadAllLines(Path.ChangeExtension(log, ".csv")).Length);
                // Image jobs are "Untitled" under Mono: found by the row's job ids. Each page's image fills
                // the margin box's width (200 px on 11.19 in, landscape = 18 ppi).
                for (int i = 0; i < 2; i++) Assert.Equal(Enumerable.Repeat("18", i + 1), On(app, l => ((RowData)l.Items[i].Tag).JobIds)
                    .SelectMany(j => Regex.Matches(Files.Run("pdfimages", "-list " + Out("*", j)[0]), @" (\d+) +\d+ +[\d.]+[BKM] ").Cast<Match>()).Select(m => m.Groups[1].Value));
                // The PDF job is titled by its file name, so it is found directly. It keeps all
                // three pages and their text.
                string pdf = Out(t + "c").Single();
                Assert.Equal("3 one two three", Pages(pdf) + " " + Text(pdf));
            }
        }

        [Fact]
        public void CopiesAndACustomRangeInReverse() {
            App.Reset();
            string t = Dir();
            using (var app = new App(Pdf(t + "one", "single"))) {
                Set(app, "copiesBox", "Value", 2m);
                app.PrintAndWait();
                Assert.Equal("Printed (2 copies)", app.Status[0]);
                Assert.Equal(2, Out(t + "one").Length);
                // Two copies are sent as two queued jobs, and the log has one "queued" line for
                // each.
                Assert.Equal(2, Regex.Matches(File.ReadAllText(Directory.GetFiles(Program.LogDir, "*.log").Single()), @"Windows job #\d+ queued").Count);

                app.Add(Pdf(t + "three", "one", "two", "three"));
                Set(app, "copiesBox", "Value", 1m);
                Set(app, "pagesBox", "SelectedItem", "Custom range...");
                // A blank range and one with a non-number are both refused before anything is
                // sent, so row 1 stays Ready.
                foreach (string bad in new[] { " ", "2-x" }) {
                    Set(app, "rangeBox", "Text", bad);
                    app.Click("printBtn");
                    Assert.Contains("The page range is empty or can't be read", App.MessageBoxText());
                }
                Assert.Equal("Ready", app.Status[1]);
                Set(app, "rangeBox", "Text", "2-3");
                Set(app, "reversePagesBox", "Checked", true);
                app.PrintAndWait();
                // The 1-page file has no page in 2-3 and is skipped, not failed. The 3-page file
                // prints pages 3 then 2, because Reverse is checked.
                Assert.Equal("Skipped - none of its 1 pages are in the chosen range | Printed (2 of 3 pages)", Rows(app));
                Assert.Equal("three two", Text(Out(t + "three").Single()));
            }
        }

        [Fact]
        public void FailedRowsAreRedAndReprintSendsOnlyThem() {
            App.Reset();
            string t = Dir(), gone = Pdf(t + "gone", "x");
            File.WriteAllText(t + "note.txt", "text");
            using (var app = new App(Pdf(t + "ok", "fine"), t + "note.txt", gone)) {
                // Deleted after being added, so it fails as not found, while the .txt fails for
                // lack of a program.
                File.Delete(gone);
                Assert.Contains("Failed: 2", app.PrintAndWait());
                Assert.Matches("^Printed [|] ERROR: No installed program can print this file type.* [|] ERROR: File not found", Rows(app));
                Assert.Equal(new[] { C.Red, C.Red }, On(app, l => new[] { l.Items[1].ForeColor, l.Items[2].ForeColor }));
                // Recreating the file lets Reprint failed succeed for it. The .txt fails again,
                // and the row that printed is not sent a second time.
                Pdf(t + "gone", "x");
                Assert.Contains("Failed: 1", app.PrintAndWait("retryBtn"));
                Assert.Equal("Printed", app.Status[2]);
                Assert.Single(Out(t + "ok")); Assert.Single(Out(t + "gone"));
            }
        }

        [Fact]
        public void PauseHoldsTheNextFileAndStopSkipsTheRest() {
            App.Reset();
            string t = Dir();
            // Four one-page files, each a single quick job.
            using (var app = new App(Enumerable.Range(1, 4).Select(i => Pdf(t + i, "page")).ToArray())) {
                app.Click("printBtn");
                // Pausing as soon as row 0 starts lets that file finish but holds row 1.
                App.WaitFor(() => app.Status[0] != "Waiting...");
                app.Click("pauseBtn");
                App.WaitFor(() => app.Status[0] == "Printed");
                // Three seconds later, row 1 must still be waiting and the button must offer
                // Continue.
                System.Threading.Thread.Sleep(3000);
                Assert.Equal("Waiting...", app.Status[1]);
                Assert.Equal("Continue", App.Ui(() => app.Get<Button>("pauseBtn").Text));
                app.Click("pauseBtn");
                App.WaitFor(() => app.Status[1] != "Waiting...");
                // Paused again while row 1 prints, so Stop comes before rows 2 and 3 start.
                app.Click("pauseBtn");
                App.WaitFor(() => app.Status[1] == "Printed");
                app.Click("stopBtn");
                Assert.Contains("Skipped: 2", App.Answer("OK"));
                Assert.Equal("Printed | Printed | Skipped (stopped) | Skipped (stopped)", Rows(app));
                // Stopped rows are grey.
                Assert.Equal(C.Gray, On(app, l => l.Items[3].ForeColor));
            }
        }

        [Fact]
        public void PausedQueueDialogSkipsResendsOrResumes() {
            App.Reset();
            string t = Dir();
            // Creates the extra queue and sets the normal test printer back as default. Disabling
            // the new queue keeps jobs sent to it waiting, so the printer-problem dialog appears.
            Files.Run("sh", "-c 'bash " + Program.AppDir + "/../../stubs/setup-printer.sh " + Q + " 2>&1; lpadmin -d " + App.Printer + "; cupsdisable " + Q + "'");
            try {
                using (var app = new App(Pdf(t + "a", "a"), Pdf(t + "b", "b"), Pdf(t + "c", "c"))) {
                    Set(app, "printerBox", "SelectedItem", Q);
                    app.Click("printBtn");
                    // The first question names the paused queue and the printer. The first file is
                    // skipped.
                    Assert.Matches("(?s)^Printer needs attention.*queue for this printer is PAUSED.*Printer: " + Q, App.Answer("Skip this file"));
                    // Each "Send this file again" asks about b.pdf again. After the third the
                    // program gives up on it and moves on.
                    for (int i = 0; i < 3; i++) Assert.Contains("b.pdf", App.Answer("Send this file again"));
                    Assert.Contains("c.pdf", App.Answer("I fixed it - keep waiting"));
                    App.Answer("OK");
                    // Expected end state: a skipped by the user, b given up after 3 attempts, c
                    // printed.
                    Assert.Matches("^ERROR: Skipped by you - The Windows print queue .* PAUSED[.] [|] ERROR: Gave up after 3 attempts.* [|] Printed$", Rows(app));
                    // A job deleted by hand while asked is not taken as printed.
                    Files.Run("cupsdisable", Q);
                    // Reprint failed sends a and b again to the still-paused queue.
                    app.Click("retryBtn");
                    App.WaitFor(() => Files.Run("lpstat", "-o " + Q) != "", 20000, "a job");
                    // The waiting job is removed by hand while the question is open, so "keep
                    // waiting" must report it cancelled, not printed.
                    Files.Run("cancel", "-a " + Q);
                    App.Answer("I fixed it - keep waiting");
                    App.Answer("OK");
                    Assert.Matches(@"^ERROR: Job #\d+ was cancelled in the Windows queue before it printed [|] Printed [|]", Rows(app));
                    // a never reached the printer output, and b printed once.
                    Assert.Empty(Out(t + "a")); Assert.Single(Out(t + "b"));
                }
            } finally { Files.Run("lpadmin", "-x " + Q); }
        }

        [Fact]
        public void NameFilterPrintsOnlyOrSkipsTheMatchingRows() {
            App.Reset();
            string t = Dir();
            var names = new[] { "Invoice-1", "receipt-2", "letter-3" };
            using (var app = new App(names.Select(n => Pdf(t + n, n)).ToArray())) {
                Set(app, "filterBox", "Text", "zzz");
                app.Click("printBtn");
                // A filter that matches nothing is refused before any job is sent.
                Assert.Contains("The name filter leaves no file to print", App.MessageBoxText());
                Set(app, "filterBox", "Text", "invoice, RECEIPT");
                Assert.Equal("2 of 3 will print", App.Ui(() => app.Get<Label>("summaryLabel").Text));
                app.PrintAndWait();
                // Only the two matching rows print; the third stays Ready.
                Assert.Equal("Printed | Printed | Ready", Rows(app));
                Set(app, "filterModeBox", "SelectedItem", "Skip matching");
                // With "Skip matching", only letter-3 is sent, and the earlier rows are not
                // printed a second time.
                app.PrintAndWait();
                Assert.Equal("Printed", app.Status[2]);
                // Across both runs, each file was printed exactly once.
                Assert.All(names, n => Assert.Single(Out(t + n)));
            }
        }

        [Fact]
        public void PageSelectionRules() {
            App.Reset();
            using (var app = new App()) {
                // The pages one-sided | by hand double-sided (never reversed there).
                Func<string, string, bool, int, string> sel = (mode, range, rev, total) => {
                    // PrintOptions is a private nested type, so it is built and filled through
                    // reflection by field name.
                    var o = Activator.CreateInstance(typeof(MainForm).GetNestedType("PrintOptions", System.Reflection.BindingFlags.NonPublic));
                    Action<string, object> f = (n, v) => o.GetType().GetField(n).SetValue(o, v);
                    f("PageMode", mode); f("Range", range); f("ReversePages", rev);
                    // SelectPages is called with true for one-sided and false for double-sided by
                    // hand, and the two results are joined with "|".
                    return string.Join(" ", (List<int>)app.Call("SelectPages", total, o, true)) + "|" + string.Join(" ", (List<int>)app.Call("SelectPages", total, o, false));
                };
                // " 3-1, 2 ,5-99" of 6 gives 3 2 1, then 2 dropped as a repeat, then 5-99 cut to 5
                // 6: that is 3 2 1 5 6, reversed one-sided to 6 5 1 2 3. "9-4" of 5 is cut to 5 4.
                // "7-9" of 5 gives nothing. Odd and even pages follow the same rule.
                Assert.Equal(new[] { "6 5 1 2 3|3 2 1 5 6", "5 4|5 4", "|", "5 3 1|1 3 5", "2 4|2 4" }, new[] {
                    sel("custom", " 3-1, 2 ,5-99", true, 6), sel("custom", "9-4", false, 5), sel("custom", "7-9", true, 5),
                    sel("odd", "", true, 5), sel("even", "", false, 5) });
                // Each of these is refused with null: no numbers, 0, a double dash, an open end, a
                // decimal, and a space instead of a comma.
                Assert.All(new[] { " , ", "0", "1-2-3", "3-", "1.5", "2 3" }, r => Assert.Null(app.Call("ParseRange", r)));
                // Runs of pages stepping by one are joined, up or down: 9 8 7 becomes "9-7" and
                // the following 8 9 becomes "8-9".
                Assert.Equal("1-3,5,9-7,8-9", app.Call("CompactPages", new List<int> { 1, 2, 3, 5, 9, 8, 7, 8, 9 }));
                var nums = new List<int> { 2, 4, 5, 6, 7, 9, 10 };
                // Positions 1-5 of nums are 2 4 5 6 7; taking every second gives 2,5,7. Positions
                // 3-9, cut to 3-7, are 5 6 7 9 10; that gives 5,7,10, reversed to 10,7,5.
                Assert.Equal("2,5,7|10,7,5", app.Call("PageList", nums, 1, 5, false) + "|" + app.Call("PageList", nums, 3, 9, true));
            }
        }
    }
}
