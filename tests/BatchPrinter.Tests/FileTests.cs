/*
 * Drives the running program through its list of files to print: adding files and folders through
 * the file dialog, the keyboard shortcuts, the command line and simulated drops, then removing,
 * moving, sorting and filtering the rows. Each test calls Reset, starts a fresh App and reads the
 * results back from the row names, the first column and the on-screen labels. UI work goes through
 * Ui, which returns a value, or through Post, which does not. Post is followed by Idle so that
 * queued messages run before the next step checks anything. Pick and Drop imitate the parts a
 * person would do outside the form: typing into the dialog and dropping files from outside.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;
using static BatchPrinter.Tests.App;

namespace BatchPrinter.Tests {
    // Adding the files to print and arranging them in the list.
    public class FileTests {
        /// <summary>
        /// Title prefixes of the two dialogs, and the text typed into the folder dialog after the
        /// folder path to pick that whole folder.
        /// </summary>
        const string AddFiles = "Choose files to print", AddFolder = "Open the folder", Whole = "Add this whole folder";

        // One-page PDFs of these names (sub/paths allowed) in dir.
        static string[] Make(string dir, params string[] names) {
            // The parent folder is created first so that names such as "sub/inner.pdf" work. The
            // name is also the page text, and the full paths come back in the order given.
            return names.Select(n => { string p = Path.Combine(dir, n); Directory.CreateDirectory(Path.GetDirectoryName(p)); return Files.Pdf(p, n); }).ToArray();
        }
        static string Names(App a) => string.Join(" ", a.Names);
        /// <summary>
        /// Column 0 holds the row numbers, so after a removal or a drag this shows whether the rows
        /// were renumbered.
        /// </summary>
        static string Nums(App a) => string.Join(" ", a.Cells(0));
        static string Text(App a, string field) => Ui(() => a.Get<Control>(field).Text);
        static void Select(App a, params int[] rows) {
            // Sets Selected on every row, so any row not listed is deselected; with no rows given,
            // the selection is cleared.
            var l = a.List; Ui(() => { foreach (ListViewItem i in l.Items) i.Selected = rows.Contains(i.Index); });
        }
        /// <summary>
        /// Idle lets the click's messages run before the caller reads the list.
        /// </summary>
        static void Press(App a, string button) { a.Click(button); Idle(); }
        static void Key(Control c, Keys k) {
            // OnKeyDown is protected, so it is called through reflection. It is posted rather than
            // run with Ui, so the test thread is not blocked if the handler opens a dialog.
            Post(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new KeyEventArgs(k) }));
            Idle();
        }

        // Types each text into Mono's file dialog and clicks Open; with none, closes it.
        static void Pick(string title, params string[] typed) {
            Form d = null;
            // Polls for up to 20 s for a visible form whose title starts with the given text. The
            // same wait fails the test if a shortcut opened the wrong dialog.
            WaitFor(() => (d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.StartsWith(title))) != null, 20000, title);
            foreach (string t in typed) Ui(() => {
                // Matches the exact type, so subclasses of ComboBox are passed over; the last such
                // box takes the typed text.
                All(d).OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = t;
                // Each typed text is confirmed with its own press of the button whose caption ends
                // in "Open".
                All(d).OfType<Button>().First(b => b.Text.EndsWith("Open")).PerformClick();
            });
            // With nothing to type, the dialog is closed unanswered, which only checks that it
            // opened.
            if (typed.Length == 0) Ui(() => d.Close());
            // Waits for the dialog to hide, so the next assertion does not run while it is still
            // open.
            WaitFor(() => !d.Visible, 10000, "the dialog to close");
            Idle();
        }

        // WM_DROPFILES with a DROPFILES block (UTF-16 names), as Explorer sends it.
        static void Drop(Control target, params string[] paths) {
            // The first 20 bytes form the DROPFILES header. The names follow as UTF-16, separated
            // by NULs, and the list ends with a double NUL.
            byte[] b = new byte[20].Concat(System.Text.Encoding.Unicode.GetBytes(string.Join("\0", paths) + "\0\0")).ToArray();
            // The first field, pFiles, is set to 20: the list starts right after the header. The
            // fWide field at offset 16 is set to 1, which marks the names as wide characters.
            b[0] = 20; b[16] = 1;
            IntPtr h = Marshal.AllocHGlobal(b.Length);
            Marshal.Copy(b, 0, h, b.Length);
            // The message goes through Mono's internal XplatUI.SendMessage, the overload with four
            // parameters, found by reflection.
            var send = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .First(m => m.Name == "SendMessage" && m.GetParameters().Length == 4);
            IntPtr hwnd = Ui(() => target.Handle);
            // The message id is converted to that parameter's own enum type. The memory block is
            // passed as wParam, as Explorer does.
            Post(() => send.Invoke(null, new object[] { hwnd, Enum.ToObject(send.GetParameters()[1].ParameterType, 0x233), h, IntPtr.Zero }));
            Idle();
        }

        [Fact]
        public void AddFolderInNaturalOrderWithoutHiddenAndLockFiles() {
            Reset();
            string dir = Files.Dir();
            // The hidden file, the "~$" lock file and the zip are the ones that must not appear.
            // The inner PDF appears only once subfolders are included.
            Make(dir, "page10.pdf", "page2.pdf", "Page1.PNG", ".hidden.pdf", "~$draft.docx", "notes.zip", "sub/inner.pdf");
            using var app = new App();
            Post(() => app.Get<DropZone>("dropZone").AddFolder.PerformClick());
            Pick(AddFolder, dir, Whole);
            // Natural, case-free order: 1 < 2 < 10, so Page1.PNG comes first even though its name
            // is upper case.
            Assert.Equal("Page1.PNG page2.pdf page10.pdf", Names(app));
            Ui(() => app.Get<CheckBox>("subfoldersBox").Checked = true);
            app.Add(dir);
            // Adding the same folder again with subfolders on adds only the new inner.pdf, at the
            // end.
            Assert.Equal("Page1.PNG page2.pdf page10.pdf inner.pdf", Names(app));
            app.Click("addFolderBtn");
            Pick(AddFolder, dir, Whole);
            // The four rows already listed (three top files plus inner.pdf) are all counted as
            // skipped, with none added twice.
            Assert.Contains("Added 0 file(s), skipped 4 already in the list.", Text(app, "logBox"));
        }

        [Fact]
        public void AddFilesAndTheShortcutsOpenTheFileDialogs() {
            Reset();
            string dir = Files.Dir();
            Make(dir, "b.pdf", "a.pdf");
            using var app = new App();
            app.Click("addFilesBtn");
            // Both quoted names are taken in one go, and the rows keep the typed order, b before
            // a, with no sorting.
            Pick(AddFiles, dir, "\"b.pdf\" \"a.pdf\"");
            Assert.Equal("b.pdf a.pdf", Names(app));
            // Ctrl+O must open the add-files dialog and Ctrl+Shift+O the folder dialog. Each Pick
            // fails on timeout if the other dialog opens instead.
            Key(app.Form, Keys.Control | Keys.O);
            Pick(AddFiles);
            Key(app.Form, Keys.Control | Keys.Shift | Keys.O);
            Pick(AddFolder);
        }

        [Fact]
        public void FilesNamedOnTheCommandLineOpenAsRows() {
            Reset();
            using var app = new App(Make(Files.Dir(), "a.pdf", "b.png"));
            Assert.Equal("a.pdf b.png", Names(app));
            Assert.Equal("2 files", Text(app, "summaryLabel"));
        }

        [Fact]
        public void DroppedFilesAndFoldersAddedMissingReported() {
            Reset();
            string dir = Files.Dir();
            var f = Make(dir, "one.pdf", "in/two.pdf", "in/three.pdf", "four.pdf");
            using var app = new App();
            // The drop zone, the form and the list each accept drops.
            Drop(app.Get<DropZone>("dropZone"), f[0]);
            // A folder with a file from it: that file is added once.
            Drop(app.Form, f[1], Path.GetDirectoryName(f[1]));
            Assert.Equal("one.pdf two.pdf three.pdf", Names(app));
            // A missing path is reported in a message box, but the readable file in the same drop
            // is still added.
            Drop(app.List, dir + "/gone.pdf", f[3]);
            Assert.Contains("1 item(s) could not be read", MessageBoxText());
            Assert.Equal("one.pdf two.pdf three.pdf four.pdf", Names(app));
        }

        [Fact]
        public void RemoveDeleteCtrlAClearAndTheDropZone() {
            Reset();
            using var app = new App();
            var zone = app.Get<DropZone>("dropZone");
            Assert.True(Ui(() => zone.Visible));
            app.Add(Make(Files.Dir(), "a", "b", "c", "d", "e"));
            // The drop zone is shown only while the list is empty.
            Assert.False(Ui(() => zone.Visible));
            // Rows 1 and 2 (b, c) are removed. The Delete key then does the same for row 0 (a).
            Select(app, 1, 2); Press(app, "removeBtn");
            Assert.Equal("a d e", Names(app));
            Select(app, 0); Key(app.List, Keys.Delete);
            Assert.Equal("d e", Names(app));
            // The remaining rows are renumbered 1 2, not left as 4 5.
            Assert.Equal("1 2", Nums(app));
            // Ctrl+A selects every row, so Delete then empties the list.
            Key(app.List, Keys.Control | Keys.A); Key(app.List, Keys.Delete);
            Assert.Empty(app.Names);
            app.Add(Make(Files.Dir(), "f"));
            Press(app, "clearBtn");
            Assert.Empty(app.Names);
            Assert.True(Ui(() => zone.Visible));
        }

        [Fact]
        public void UpDownSortReverseAndDragRearrangeTheRows() {
            Reset();
            using var app = new App();
            app.Add(Make(Files.Dir(), "x10", "x2", "x1", "x3"));
            // Rows x2 and x1 move up together as a block. Because they stay selected, the two Down
            // presses move the same block, to the bottom.
            Select(app, 1, 2); Press(app, "upBtn");
            Assert.Equal("x2 x1 x10 x3", Names(app));
            Press(app, "downBtn"); Press(app, "downBtn");
            Assert.Equal("x10 x3 x2 x1", Names(app));
            // Sorting is natural, so x10 comes after x3, and Reverse flips that order exactly.
            Press(app, "sortBtn");
            Assert.Equal("x1 x2 x3 x10", Names(app));
            Press(app, "reverseBtn");
            Assert.Equal("x10 x3 x2 x1", Names(app));
            // The top two rows dragged onto the lower half of the third.
            Select(app, 0, 1);
            var l = app.List;
            // A screen point 3 px above the bottom of row 2 (x2), so it lies in the row's lower
            // half and the drop goes after that row.
            Point at = Ui(() => l.PointToScreen(new Point(10, l.Items[2].Bounds.Bottom - 3)));
            // Drag-over gets a data object in the program's own row format. OnRowDrop gets null,
            // so the drop must rely on the place stored by drag-over: x10 and x3 land after x2.
            app.Call("OnRowDragOver", l, new DragEventArgs(new DataObject("BatchPrinter.Rows", true), 0, at.X, at.Y, DragDropEffects.Move, 0));
            app.Call("OnRowDrop", l, null);
            Assert.Equal("x2 x10 x3 x1", Names(app));
            Assert.Equal("1 2 3 4", Nums(app));
        }

        [Fact]
        public void TheFilterGreysOutRowsThatWillNotPrint() {
            Reset();
            using var app = new App();
            app.Add(Make(Files.Dir(), "invoice-7.pdf", "letter.pdf", "photo.pdf"));
            Select(app);
            Ui(() => app.Get<TextBox>("filterBox").Text = "invoice");
            Assert.Equal("1 of 3 will print", Text(app, "summaryLabel"));
            // Only the matching invoice row is drawn dark; the two rows that will not print are
            // greyed.
            Assert.Equal("+--", Dark(app));
            // Switching to "Skip matching" inverts which rows print, and the shading follows.
            Ui(() => app.Get<ComboBox>("filterModeBox").SelectedItem = "Skip matching");
            Assert.Equal("2 of 3 will print", Text(app, "summaryLabel"));
            Assert.Equal("-++", Dark(app));
        }

        // Per row: + when its name is drawn dark on screen, - when greyed.
        static string Dark(App app) {
            // The sleep between two Idle calls gives the list time to repaint before the screen is
            // read.
            Idle(); System.Threading.Thread.Sleep(300); Idle();
            var l = app.List;
            return Ui(() => string.Concat(l.Items.Cast<ListViewItem>().Select(i => {
                // Only the name cell (subitem 1) is captured from the screen.
                Rectangle r = l.RectangleToScreen(i.SubItems[1].Bounds);
                using (var b = new Bitmap(r.Width, r.Height)) {
                    using (var g = Graphics.FromImage(b)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    // A row counts as dark when its darkest pixel's green value is below 130, so a
                    // single dark text stroke is enough.
                    return Enumerable.Range(0, r.Width * r.Height).Min(k => b.GetPixel(k % r.Width, k / r.Width).G) < 130 ? '+' : '-';
                }
            })));
        }

        [Fact]
        public void NaturalOrderAFoldersFilesFirstHiddenFoldersSkipped() {
            Reset();
            string dir = Files.Dir();
            Make(dir, "p10.pdf", "P3.pdf", "p001.pdf", "p2a.pdf", "p02.pdf", "z.pdf", "a10/x.pdf", "a9/y.pdf", ".cache/c.pdf");
            using var app = new App();
            Ui(() => app.Get<CheckBox>("subfoldersBox").Checked = true);
            app.Add(dir);
            // Numbers compare by value (001 < 02 < 2a < 3 < 10), and case is ignored for P3. A
            // folder's files come before its subfolders', and a9 sorts before a10, so y.pdf
            // precedes x.pdf. The hidden .cache folder adds nothing.
            Assert.Equal("p001.pdf p02.pdf p2a.pdf P3.pdf p10.pdf z.pdf y.pdf x.pdf", Names(app));
        }

        [Fact]
        public void FilterWordsCommaSeparatedCaseFreeNameOnly() {
            Reset();
            using var app = new App();
            app.Add(Make(Files.Dir() + "/invoices", "Invoice-1.pdf", "receipt.pdf", "letter.pdf", "memo.pdf"));
            // Each case reads text|mode index|expected count. Blanks and empty words around the
            // commas are ignored, and matching ignores case. Mode 1 skips the matches: "memo"
            // leaves 3 of 4. A text with no words filters nothing. The "invoices" folder in every
            // path does not match, because only the name is tested.
            foreach (string c in new[] { " INVOICE , ,receipt |0|2 of 4", "memo|1|3 of 4", " , |0|4 of 4" }) {
                string[] p = c.Split('|');
                Ui(() => { app.Get<TextBox>("filterBox").Text = p[0]; app.Get<ComboBox>("filterModeBox").SelectedIndex = int.Parse(p[1]); });
                Assert.Equal(p[2] + " will print", Text(app, "summaryLabel"));
            }
        }

        [Fact]
        public void MovesStopAtTheEdgesOfTheList() {
            Reset();
            using var app = new App();
            app.Add(Make(Files.Dir(), "a", "b", "c", "d"));
            // Each row moves only if the row above it is free. In a b c d, a stays at the top
            // while c steps over b once; the second press changes nothing.
            Select(app, 0, 2); Press(app, "upBtn"); Press(app, "upBtn");
            Assert.Equal("a c b d", Names(app));
            // Downwards d is pinned at the bottom, so c stops above it, and the moved rows stay
            // selected at 2 and 3.
            Select(app, 1, 3); Press(app, "downBtn"); Press(app, "downBtn");
            Assert.Equal("a b c d", Names(app));
            Assert.Equal("2 3", Ui(() => string.Join(" ", app.List.SelectedIndices.Cast<int>())));
            // A target past the end puts the selected rows (a, c) last.
            Select(app, 0, 2); app.Call("MoveSelectedTo", 99);
            Assert.Equal("b d a c", Names(app));
            // Target 2 is the slot of the row that stood there (a), so the selected b and c are
            // put just before a.
            Select(app, 0, 3); app.Call("MoveSelectedTo", 2);
            Assert.Equal("d b c a", Names(app));
        }
    }
}
