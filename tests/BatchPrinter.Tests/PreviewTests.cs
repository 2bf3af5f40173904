/*
 * Checks the Pages column and the preview pane by reading private fields of the pane ("preview")
 * and its canvas through reflection. Shown waits until the canvas's loading flag clears, then
 * returns the page label and the canvas message. A real render is compared pixel by pixel with
 * pdftoppm's output at the canvas's requested width. TIFF test files come from ImageMagick's
 * convert with one solid-colour frame per page. The page counts come from a background thread held
 * in "countThread", which is null once it has no more work.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BatchPrinter.Tests {
    // The Pages column and the preview pane.
    public class PreviewTests {
        /// <summary>
        /// Reads an instance field of any visibility, by name.
        /// </summary>
        static object F(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        static object P(App app, string name) => F(app.Get<object>("preview"), name);
        static object C(App app, string name) => F(P(app, "canvas"), name);
        /// <summary>
        /// The canvas's current image, or null when it shows a message instead.
        /// </summary>
        static Bitmap Img(App app) => App.Ui(() => (Bitmap)C(app, "img"));
        static void Press(App app, string btn) => App.Ui(() => ((Button)P(app, btn)).PerformClick());
        /// <summary>
        /// Clears the selection first, so exactly one row is selected and previewed.
        /// </summary>
        static void Select(App app, int row) { var l = app.List; App.Ui(() => { l.SelectedItems.Clear(); l.Items[row].Selected = true; }); }

        // Waits for the render to land; returns "label|message".
        static string Shown(App app) {
            // Waits up to 30 s for loading to clear, then lets the UI apply the result before
            // reading it.
            App.WaitFor(() => !(bool)C(app, "loading"), 30000, "the preview");
            App.Idle();
            return App.Ui(() => ((Label)P(app, "pageLabel")).Text + "|" + C(app, "message"));
        }
        // "<" when Previous can be pressed, ">" when Next can.
        static string Nav(App app) => App.Ui(() => (((Button)P(app, "prevBtn")).Enabled ? "<" : "") + (((Button)P(app, "nextBtn")).Enabled ? ">" : ""));

        // The drawn image is what pdftoppm renders for that page number at the same width.
        static void AssertPage(App app, string pdf, int page) {
            // pdftoppm adds ".png" itself with -singlefile, so the file lands at pdf + page +
            // ".png". With page 2, n reads "2 -l 2", giving "-f 2 -l 2".
            string png = pdf + page, n = page + " -l " + page;
            // -scale-to-y -1 keeps the aspect ratio at the canvas's requested width, so the sizes
            // can match.
            Files.Run("pdftoppm", "-f " + n + " -scale-to-x " + App.Ui(() => C(app, "RequestedWidth")) + " -scale-to-y -1 -png -singlefile \"" + pdf + "\" \"" + png + "\"");
            using (var want = new Bitmap(png + ".png")) App.Ui(() => {
                var img = Img(app);
                Assert.Equal(want.Size, img.Size);
                // Every seventh pixel must match exactly.
                for (int i = 0; i < img.Width * img.Height; i += 7)
                    Assert.True(want.GetPixel(i % img.Width, i / img.Width) == img.GetPixel(i % img.Width, i / img.Width), "not page " + page);
            });
        }

        static string Tiff(string dir) {
            string t = Path.Combine(dir, "frames.tiff");
            // Two 200x120 frames, the first steel blue and the second orange.
            Files.Run("convert", "-size 200x120 xc:steelblue xc:orange \"" + t + "\"");
            return t;
        }
        /// <summary>
        /// The centre pixel of the preview, as an ARGB value to compare with a known colour.
        /// </summary>
        static int Middle(App app) { var b = Img(app); return App.Ui(() => b.GetPixel(b.Width / 2, b.Height / 2).ToArgb()); }
        static void CountsDone(App app) { App.WaitFor(() => app.Get<Thread>("countThread") == null, 30000, "page counts"); App.Idle(); }

        [Fact]
        public void PagesColumnCountsPdfPagesAndImageFrames() {
            App.Reset();
            string d = Files.Dir(), docx = Path.Combine(d, "letter.docx");
            File.WriteAllText(docx, "not really word");
            using (var app = new App()) {
                app.Add(Files.Pdf(Path.Combine(d, "three pages.pdf"), "One", "Two", "Three"));
                // Waits for the PDF's count before the next add, so that add must start the
                // counting again.
                App.WaitFor(() => app.Cells(2)[0] == "3", 30000, "the PDF's count");
                // A second add after the counting thread ran out of work starts it again.
                CountsDone(app);
                app.Add(Tiff(d), Files.Png(Path.Combine(d, "pic.png")), docx);
                CountsDone(app);
                // The TIFF counts its two frames and the PNG one. The text file named .docx gets
                // no count and stays blank.
                Assert.Equal(new[] { "3", "2", "1", "" }, app.Cells(2));
            }
        }

        [Fact]
        public void PdfPreviewTurnsPagesAndStopsAtTheEnds() {
            App.Reset();
            string pdf = Files.Pdf(Path.Combine(Files.Dir(), "turn.pdf"), "Apples", "Bananas", "Cherries");
            using (var app = new App()) {
                app.Add(pdf);
                // The first page of a PDF is shown first. Only Next is enabled on page 1, and only
                // Previous on the last page.
                Assert.Equal("Page 1 of 3|", Shown(app));
                Assert.Equal(">", Nav(app));
                AssertPage(app, pdf, 1);
                Press(app, "nextBtn");
                Assert.Equal("Page 2 of 3|", Shown(app));
                AssertPage(app, pdf, 2);
                Press(app, "nextBtn");
                Assert.Equal("Page 3 of 3|", Shown(app));
                Assert.Equal("<", Nav(app));
                AssertPage(app, pdf, 3);
                // Waits for page 2's render between the two presses, so the second press starts
                // from page 2.
                Press(app, "prevBtn"); Shown(app); Press(app, "prevBtn");
                Assert.Equal("Page 1 of 3|", Shown(app));
                Assert.Equal(">", Nav(app));
                AssertPage(app, pdf, 1);
            }
        }

        [Fact]
        public void TiffShowsEachFrameAndOtherFilesSayWhyNot() {
            App.Reset();
            string d = Files.Dir(), docx = Path.Combine(d, "letter.docx");
            File.WriteAllText(docx, "not really word");
            using (var app = new App()) {
                app.Add(Tiff(d), docx);
                Assert.Equal("Page 1 of 2|", Shown(app));
                // The frames are told apart by their colour at the centre.
                Assert.Equal(Color.SteelBlue.ToArgb(), Middle(app));
                Press(app, "nextBtn");
                Assert.Equal("Page 2 of 2|", Shown(app));
                Assert.Equal(Color.Orange.ToArgb(), Middle(app));
                Select(app, 1);
                // A type with no previewer gets a message instead of an image.
                Assert.Equal("|No preview for DOCX files.\nIt prints with the program installed for it.", Shown(app));
                Assert.Null(Img(app));
            }
        }

        [Fact]
        public void PreviewButtonHidesTheCardAndShowsTheSelectionAgain() {
            App.Reset();
            string d = Files.Dir();
            using (var app = new App()) {
                app.Add(Files.Png(Path.Combine(d, "pic.png")), Tiff(d));
                Assert.Equal("Page 1 of 1|", Shown(app));
                app.Click("previewBtn"); App.Idle();
                // The preview button hides the card.
                Assert.False(App.Ui(() => app.Get<Control>("previewCard").Visible));
                Select(app, 1);
                app.Click("previewBtn"); App.Idle();
                // Pressing it again shows the card and previews the row selected while it was
                // hidden.
                Assert.True(App.Ui(() => app.Get<Control>("previewCard").Visible));
                Assert.Equal("Page 1 of 2|", Shown(app));
            }
        }

        [Fact]
        public void DamagedMissingAndShrunkPdfsAndStaleRenders() {
            App.Reset();
            string d = Files.Dir(), bad = Path.Combine(d, "damaged.pdf"), gone = Files.Pdf(Path.Combine(d, "gone.pdf"), "X");
            File.WriteAllText(bad, "just some text, renamed");
            string pdf = Files.Pdf(Path.Combine(d, "shrinks.pdf"), "One", "Two");
            using (var app = new App()) {
                app.Add(bad, gone, pdf);
                string msg = Shown(app);
                // A damaged PDF gets a message that says why in brackets and that it can still
                // print. The raw library error text is not shown.
                Assert.StartsWith("|No preview (", msg);
                Assert.EndsWith(").\nIt can still print.", msg);
                Assert.DoesNotContain("errors occurred", msg);
                CountsDone(app);
                // The deleted file was counted while it still existed, and the damaged one has no
                // count.
                Assert.Equal(new[] { "", "1", "2" }, app.Cells(2));

                File.Delete(gone);
                Select(app, 1);
                // A file deleted after being added shows "File not found" when it is selected.
                Assert.Equal("|File not found", Shown(app));

                // The file loses a page while it is shown: Next asks for a page it no longer has.
                Select(app, 2);
                Assert.Equal("Page 1 of 2|", Shown(app));
                // The file is rewritten with one page while page 1 of 2 is on screen.
                Files.Pdf(pdf, "Only");
                Press(app, "nextBtn");
                // Next still asks for page 2, which the new file lacks. The message names both
                // numbers, and only Previous stays enabled.
                Assert.EndsWith("|No preview (page 2 is not in this 1-page PDF).\nIt can still print.", Shown(app));
                Assert.Equal("<", Nav(app));
                Press(app, "prevBtn");
                // Going back re-reads the file and shows the new page count.
                Assert.Equal("Page 1 of 1|", Shown(app));
                int count = 0;
                // Even when the render throws for page -1, the page count is set through the out
                // parameter.
                Assert.ThrowsAny<Exception>(() => PdfInfo.RenderPage(pdf, -1, 400, out count));
                Assert.Equal(1, count);

                // A render that finishes after another file was selected is not shown.
                App.Ui(() => { Select(app, 0); Select(app, 2); Select(app, 0); });
                // Gives the PDF render for row 2 time to finish; its late result must be dropped.
                Thread.Sleep(1500);
                Assert.StartsWith("|No preview (", Shown(app));
                Assert.Null(Img(app));
            }
        }
    }
}
