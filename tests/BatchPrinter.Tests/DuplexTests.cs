/*
 * Checks double-sided printing end to end by reading what reaches the printer. Each test resets
 * settings through App.Reset and notes the last job number. It then drives MainForm through its
 * dialogs via App, and afterwards reads the job PDFs written after that number. Printed turns
 * those PDFs into "title: page|page" lines, so the expected arrays list jobs in order, with blank
 * back pages showing as untitled jobs with no text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace BatchPrinter.Tests {
    // Double-sided printing by hand, automatic, and the test print.
    public class DuplexTests {
        /// <summary>
        /// The folder where the printer's job PDFs land, named "title-job_N.pdf".
        /// </summary>
        const string Out = "/var/spool/cups-pdf/out";
        // Mono's printing to CUPS (blank back pages, test pages, images) sends no job title.
        const string Doc = "Untitled";

        /// <summary>
        /// A name without the "-job_N.pdf" suffix leaves the group empty, TryParse fails and the
        /// result is 0.
        /// </summary>
        static int JobId(string pdf) { int n; int.TryParse(Regex.Match(pdf, @"-job_(\d+)\.pdf$").Groups[1].Value, out n); return n; }
        /// <summary>
        /// With no PDFs yet, DefaultIfEmpty makes this 0, so every later job counts as new.
        /// </summary>
        static int LastJob() { return Directory.GetFiles(Out, "*.pdf").Select(JobId).DefaultIfEmpty(0).Max(); }

        // The printer's PDFs after job `after`, in job order, titled with one of the names or untitled
        // without images (other helpers' untitled jobs are pictures), as "title: page|page".
        static string[] Printed(int after, params string[] names) {
            // pdftotext ends each page with a form feed, so splitting on '\f' leaves an empty last
            // piece, which Reverse/Skip(1)/Reverse drops. A blank page therefore yields "Untitled:
            // ".
            return Directory.GetFiles(Out, "*.pdf").Where(f => JobId(f) > after).OrderBy(JobId)
                .Select(f => new { f, n = Regex.Replace(Path.GetFileName(f), @"-job_\d+\.pdf$", "") })
                .Where(x => names.Contains(x.n) || x.n == Doc && !Files.Run("pdfimages", "-list \"" + x.f + "\"").Contains("image"))
                .Select(x => x.n + ": " + string.Join("|", Files.Run("pdftotext", "\"" + x.f + "\" -").Split('\f').Select(p => Regex.Replace(p, @"\s+", " ").Trim()).Reverse().Skip(1).Reverse()))
                .ToArray();
        }

        /// <summary>
        /// Takes the batch log whose path sorts last.
        /// </summary>
        static string BatchLog() { return File.ReadAllText(Directory.GetFiles(Program.LogDir, "batch-*.log").Max()); }

        // Named PDFs in a fresh folder: "x" + tag gets pages X1..Xn.
        static string[] Pdfs(string tag, params int[] pages) {
            string d = Files.Dir();
            // Index 0 gets letter 'p', 1 gets 'q', 2 gets 'r'. For example, Pdfs(t, 5, 3) gives
            // p{t}.pdf with pages P1..P5 and q{t}.pdf with Q1..Q3.
            return pages.Select((n, i) => { string c = ((char)('p' + i)).ToString(); return Files.Pdf(Path.Combine(d, c + tag + ".pdf"), Enumerable.Range(1, n).Select(p => c.ToUpper() + p).ToArray()); }).ToArray();
        }

        /// <summary>
        /// A fresh tag per test keeps job titles unique, so Printed picks only this run's documents
        /// from the shared output folder.
        /// </summary>
        static string Tag() { return Guid.NewGuid().ToString("N").Substring(0, 6); }

        [Fact]
        public void ByHandPrintsFrontsThenBacksStackByStack() {
            // Two sheets per stack: P has 5 pages, making 3 sheets, and Q has 3 pages, making 2.
            // Those 5 sheets need 3 stacks, and the PNG prints on its own afterwards.
            App.Reset("personal", "duplex=Manual\nsheets=2\nbackOrder=reverse\nturn=top\n");
            string t = Tag(), p = "p" + t, q = "q" + t;
            string[] f = Pdfs(t, 5, 3);
            string png = Files.Png(Path.Combine(Files.Dir(), "r" + t + ".png"));
            int before = LastJob();
            using (var app = new App(f[0], f[1], png)) {
                app.Click("printBtn");
                string load = App.Answer("Print front sides");
                Assert.Contains("Load paper - stack 1 of 3", load);
                Assert.Contains("Put at least 2 blank sheets", load);
                string turn = App.Answer("Print back sides");
                Assert.Contains("Turn the paper over - stack 1 of 3", turn);
                Assert.Contains("Turn them over from top to bottom", turn);
                Assert.Contains("just as they came out", turn);
                Assert.Contains("Put at least 2 blank sheets", App.Answer("Print front sides"));
                App.Answer("Print back sides");
                // The trailing space matches the singular "sheet", not "sheets": the last stack
                // holds only Q's second sheet.
                Assert.Contains("Put at least 1 blank sheet ", App.Answer("Print front sides"));
                App.Answer("Print back sides");
                App.Answer("OK");
                Assert.Equal(new[] { "Printed double-sided (3 sheets)", "Printed double-sided (2 sheets)", "Printed" }, app.Status);
            }
            string log = BatchLog();
            Assert.Contains("Double-sided by hand: 2 document(s) = 5 sheet(s) in 3 stack(s) of up to 2", log);
            // The image row is logged after the last stack's back sides.
            Assert.Matches("stack 3 of 3: 1 sheet\\(s\\) - BACK sides(.|\n)*\\[1/1\\] .*r" + t + ".png", log);
            // Fronts 1,3 | backs 4,2; then 5 and Q1 | Q2 and the blank behind 5; Q3 | blank.
            Assert.Equal(new[] { p + ": P1|P3", p + ": P4|P2", p + ": P5", q + ": Q1", q + ": Q2", Doc + ": ", q + ": Q3", Doc + ": " }, Printed(before, p, q));
        }

        [Fact]
        public void SkippedBacksAndAStopAtLoadPaperShowInTheRows() {
            // One sheet per stack, so each 2-page PDF fills one stack. Skipping P's backs prints
            // only P1, and stopping at Q's stack skips Q and the PNG.
            App.Reset("personal", "duplex=Manual\nsheets=1\n");
            string t = Tag();
            string[] f = Pdfs(t, 2, 2);
            int before = LastJob();
            using (var app = new App(f[0], f[1], Files.Png(Path.Combine(Files.Dir(), "r" + t + ".png")))) {
                app.Click("printBtn");
                App.Answer("Print front sides");
                App.Answer("Skip back sides");
                Assert.Contains("Load paper - stack 2 of 2", App.Answer("Stop the batch"));
                App.Answer("OK");
                Assert.Equal(new[] { "Front sides only - back sides were skipped", "Skipped (stopped)", "Skipped (stopped)" }, app.Status);
            }
            Assert.Equal(new[] { "p" + t + ": P1" }, Printed(before, "p" + t, "q" + t));
        }

        [Fact]
        public void AutomaticSendsTwoSidedLongEdgeToThePrinter() {
            // No per-stack dialogs here: the whole document goes out as one job with the sides
            // attribute set.
            App.Reset("personal", "duplex=Auto\n");
            string t = Tag();
            string[] f = Pdfs(t, 3);
            int before = LastJob();
            using (var app = new App(f)) {
                app.PrintAndWait();
                Assert.Equal(new[] { "Printed" }, app.Status);
            }
            Assert.Equal(new[] { "p" + t + ": P1|P2|P3" }, Printed(before, "p" + t));
            // Single also checks that the 3 pages went out as exactly one job.
            string job = Directory.GetFiles(Out, "p" + t + "-job_*.pdf").Single();
            // ipptool queries the finished job by the number taken from its file name.
            Assert.Contains("sides (keyword) = two-sided-long-edge", Files.Run("ipptool", "-tv ipp://localhost/jobs/" + JobId(job) + " get-job-attributes.test"));
        }

        [Fact]
        public void TestPrintLearnsTheBackOrderAndTheTurn() {
            App.Reset("personal", "duplex=Manual\n");
            int before = LastJob();
            using (var app = new App()) {
                // One test-print round: start, capture the turn instructions, give the answer,
                // then read the result box. It waits until busy clears, so the next round can
                // start.
                Func<string, string> run = answer => {
                    app.Click("duplexTestBtn");
                    App.Answer("Start");
                    string turn = App.Answer("Print back sides");
                    App.Answer(answer);
                    string msg = App.MessageBoxText();
                    App.WaitFor(() => !app.Get<bool>("busy"));
                    return turn + "\n" + msg;
                };
                // Each answer changes what the next round prints. That is why three rounds print
                // the back sides first as 4,2 and then as 2,4.
                Assert.Contains("Back sides print in: same order", run("Wrong sheet (2 is behind 3)"));
                Assert.Contains("Turn the stack: top to bottom", run("Upside down"));
                string ok = run("Both correct");
                Assert.Contains("Turn them over from top to bottom", ok);
                Assert.Contains("the FIRST printed sheet is fed in first", ok);
                Assert.Contains("Double-sided printing is set up", ok);
                Assert.StartsWith("Tested:", App.Ui(() => app.Get<Label>("duplexHint").Text));
            }
            Assert.Contains("hasTestedDuplex=true", File.ReadAllText(Path.Combine(Program.DataDir, "settings.ini")));
            // Fronts 1,3; backs 4,2 in reverse order, then 2,4 once "Wrong sheet" chose the same order.
            Assert.Equal("1f|3f 4b|2b 1f|3f 2b|4b 1f|3f 2b|4b", Regex.Replace(string.Join(" ", Printed(before)), @"Untitled: |TOP OF PAGE (\d) Double-sided test This is the (\w)\w+ side\.", "$1$2"));
        }

        [Fact]
        public void BacksLandOnTheirSheetsInBothOrdersWithACustomRange() {
            // Range 2-6 gives P 5 pages, making 3 sheets. Q's single page is out of range. R's
            // pages 2-6 make 3 sheets. That is 6 sheets, or 3 stacks of 2.
            App.Reset("personal", "duplex=Manual\nsheets=2\nbackOrder=same\npages=custom\nrange=2-6\n");
            string t = Tag(), p = "p" + t, r = "r" + t;
            string[] f = Pdfs(t, 7, 1, 6);
            int before = LastJob();
            using (var app = new App(f)) {
                Action<int> print = stacks => {
                    app.Click("printBtn");
                    for (int i = 0; i < stacks; i++) { App.Answer("Print front sides"); App.Answer("Print back sides"); }
                    App.Answer("OK");
                };
                print(3);
                Assert.Equal(new[] { "Printed double-sided (3 sheets)", "Skipped - none of its 1 pages are in the chosen range", "Printed double-sided (3 sheets)" }, app.Status);
                // Same order: pages 2-6 of each, P split 4+1 and R 1+2 sheets; a blank goes after its segment's backs.
                Assert.Equal(new[] { p + ": P2|P4", p + ": P3|P5", p + ": P6", r + ": R2", Doc + ": ", r + ": R3", r + ": R4|R6", r + ": R5", Doc + ": " }, Printed(before, p, r));
                // Restarts the count so the second Printed call sees only the second run's jobs.
                before = LastJob();
                // Index 0 is the order the expected output below shows as reverse. With 3 sheets
                // per stack, the 6 sheets need 2 stacks, one per document.
                App.Ui(() => { app.Get<ComboBox>("backOrderBox").SelectedIndex = 0; app.Get<NumericUpDown>("sheetsBox").Value = 3; });
                print(2);
            }
            // Reverse order: the blank behind the last sheet comes first, then the backs last to first.
            Assert.Equal(new[] { p + ": P2|P4|P6", Doc + ": ", p + ": P5|P3", r + ": R2|R4|R6", Doc + ": ", r + ": R5|R3" }, Printed(before, p, r));
        }
    }
}
