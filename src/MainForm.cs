/*
 * Main window of a batch printing tool. The constructor scales the layout to the screen DPI,
 * builds the controls, routes log lines and drag-and-drop into the form, then loads licensing and
 * settings and finds a PDF viewer executable. When first shown, the window warns if it is running
 * from a temp folder, runs the licensing prompts and adds any paths given on the command line.
 * Dialogs, drops and arguments all feed AddPaths, which expands folders in natural order, skips
 * duplicates and adds rows whose RowData tag holds each file's state. While printing, the busy
 * flag blocks list edits, and background threads report back through UI, which posts work to the
 * window's thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BatchPrinter
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Natural string comparison from the Windows shell, which compares runs of digits by
        /// value, so "scan2.pdf" sorts before "scan10.pdf". It is used for folder contents,
        /// subfolders and Sort by name.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] private static extern int StrCmpLogicalW(string a, string b);

        private const string PaperDefault = "Printer's default paper";
        /// <summary>
        /// Indexes of the list's sub-item columns, in the same order that AddFile adds the
        /// sub-items.
        /// </summary>
        private const int ColNum = 0, ColFile = 1, ColPages = 2, ColStatus = 3, ColFolder = 4;

        private const string PagesAll = "All pages", PagesFirst = "First page only", PagesOdd = "Odd pages (1, 3, 5...)", PagesEven = "Even pages (2, 4, 6...)", PagesCustom = "Custom range...";
        private const string FilterOnly = "Only print matching", FilterSkip = "Skip matching";
        private const string DuplexOff = "Off (one-sided)", DuplexManual = "Yes - by hand (I turn the paper over)", DuplexAuto = "Yes - automatic (printer does it)";
        private const string BackReverse = "reverse order", BackSame = "same order", TurnBook = "like a book page (left/right)", TurnTop = "top to bottom";
        private const string BlankDocName = "ZALNETEC-Batch Printer blank back side";
        private const string TestDocName = "ZALNETEC-Batch Printer double-sided test";
        private const int MaxSheetsPerStack = 20;
        /// <summary>
        /// Settings are stored in an ini file inside the program's data folder, which is read again
        /// on every access.
        /// </summary>
        private string SettingsFile { get { return Path.Combine(Program.DataDir, "settings.ini"); } }

        private FileListView list;
        private TextBox logBox, filterBox, rangeBox;
        private ComboBox printerBox, paperBox, pagesBox, filterModeBox;
        private NumericUpDown copiesBox, delayBox;
        private Toggle fitBox, rotateBox, subfoldersBox, reversePagesBox;
        private FlatButton addFilesBtn, addFolderBtn, removeBtn, clearBtn, upBtn, downBtn, sortBtn, reverseBtn, retryBtn;
        private FlatButton licenseBtn, helpBtn, aboutBtn, printBtn, stopBtn, pauseBtn, sumatraBtn, refreshPrintersBtn, addPrinterBtn, queueBtn, logsBtn, previewBtn;
        private FlatButton logToggleBtn;
        private SmoothProgress progress;
        private Label statusLabel, sumatraLabel, printerStatusLabel, paperInfoLabel, summaryLabel;
        private Pill printerPill, licensePill;
        private LinkLabel downloadLink;
        /// <summary>
        /// These flags are read and written across threads. cancel asks a running print to stop,
        /// and busy blocks list edits and triggers the prompt when the window is closed.
        /// </summary>
        private volatile bool cancel, paused, busy;
        private string sumatraPath;
        private readonly string[] startupArgs;
        /// <summary>
        /// The lookup is keyed by printer name and ignores case.
        /// </summary>
        private Dictionary<string, PrinterInfo> printerInfo = new Dictionary<string, PrinterInfo>(StringComparer.OrdinalIgnoreCase);

        private Card filesCard, previewCard;
        private Panel previewSpacer, logPanel, logBody;
        private readonly List<DropTarget> dropTargets = new List<DropTarget>();
        private bool logOpen = true, previewOpen = true;
        private DropZone dropZone;
        private PreviewPane preview;
        private SearchBox filterSearch;
        private float scale = 1.0f;
        private Thread countThread;
        /// <summary>
        /// Rows that are waiting for a page count. countThread works through them off the UI
        /// thread.
        /// </summary>
        private readonly Queue<RowData> countQueue = new Queue<RowData>();
        private int dropIndex = -1;
        private readonly ToolTip tips = new ToolTip();
        private ComboBox duplexBox, backOrderBox, turnBox;
        private NumericUpDown sheetsBox;
        private FlatButton duplexTestBtn;
        private Label sheetsLabel, backLabel, turnLabel, duplexHint;
        private bool hasTestedDuplex;

        public MainForm(string[] args)
        {
            // Blank or whitespace-only arguments are dropped, so a lone empty argument does not
            // count as a path in OnShown.
            startupArgs = (args ?? new string[0]).Where(a => !string.IsNullOrWhiteSpace(a)).ToArray();
            // The scale factor is the screen DPI divided by 96. For example, 144 DPI gives 1.5,
            // and S() multiplies every pixel size by that factor.
            using (Graphics g = CreateGraphics()) { scale = g.DpiX / 96f; }
            Theme.Scale = scale;
            Font = Theme.Font(9.5f);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // The window is clamped to the primary working area minus a margin. At scale 1.5, the
            // preferred width is S(1420)=2130, but on a 1920-wide work area it becomes
            // 1920-S(30)=1875.
            Size = new Size(Math.Min(S(1420), wa.Width - S(30)), Math.Min(S(920), wa.Height - S(30)));
            MinimumSize = new Size(Math.Min(S(1060), wa.Width), Math.Min(S(680), wa.Height));
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Theme.TitleBar(this, Theme.Header1);

            BuildUI();

            // Log lines can be raised from worker threads, so each one is posted to the UI thread
            // before it is appended to the text box.
            Log.Line += delegate(string line) { UI(delegate { AppendLog(line); }); };
            dropTargets.Add(new DropTarget(this, p => AddPaths(p)));
            dropTargets.Add(new DropTarget(list, p => AddPaths(p)));
            dropTargets.Add(new DropTarget(dropZone, p => AddPaths(p)));

            Licensing.Load();
            // Settings must be loaded before the viewer search below, because they may supply a
            // saved viewer path.
            LoadSettings();
            string bundled = BundledSumatra();
            // A viewer copy shipped beside the program always wins. A saved path is kept only if
            // that file still exists; otherwise the known install locations are searched.
            if (bundled != null) sumatraPath = bundled;
            else if (sumatraPath == null || !File.Exists(sumatraPath)) sumatraPath = FindSumatra();
            UpdateSumatraLabel();
            UpdateTitle();
            UpdateRetryButton();
            UpdateSummary();
            FormClosing += OnClosing;
            Shown += OnShown;
        }

        /// <summary>
        /// The result is truncated toward zero. For example, at scale 1.25, S(15) is 18.75, which
        /// becomes 18.
        /// </summary>
        private int S(int v) { return (int)(v * scale); }

        private void OnShown(object sender, EventArgs e)
        {
            Log.Write("ZALNETEC-Batch Printer 2.2.0 started. " + Licensing.StatusText);
            // A program folder under a Temp directory, with no bundled viewer, means the program
            // is probably running straight from inside a zip file.
            if (BundledSumatra() == null && Program.AppDir.IndexOf("\\Temp\\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MessageBox.Show(this, "It looks like ZALNETEC-Batch Printer was opened directly from the zip file.\n\nPlease right-click the zip > Extract All..., then run the program from the extracted folder.\nOtherwise PDF printing will not work.",
                    "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            LicenseStartupCheck();
            // Command-line paths are added only after the licensing prompts have finished.
            if (startupArgs.Length > 0) AddPaths(startupArgs);
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // The prompt appears only when the user closes the window during a print. Other close
            // reasons go straight to saving settings.
            if (busy && e.CloseReason == CloseReason.UserClosing)
            {
                DialogResult r = MessageBox.Show(this, "Printing is still in progress.\n\nStop and close? Files already sent stay in the Windows print queue; the rest will not print.",
                    "ZALNETEC-Batch Printer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) { e.Cancel = true; return; }
                // The print loop sees this cancel flag and stops. Settings are still saved below.
                cancel = true; Log.Write("Window closed during printing.");
            }
            SaveSettings();
        }

        private void UI(Action a)
        {
            // BeginInvoke queues the action and returns without waiting. Exceptions are swallowed,
            // for example when the handle is destroyed between the check and the call.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
            catch { }
        }

        private void AppendLog(string line)
        {
            // This keeps the log box bounded. Once it passes 300000 characters, the first 150000
            // are cut, so a 300001-character log keeps its newest 150001 characters.
            if (logBox.TextLength > 300000) logBox.Text = logBox.Text.Substring(150000);
            logBox.AppendText(line + Environment.NewLine);
        }

        private void UpdateTitle()
        {
            string lic = Licensing.StatusText;
            // The licence status is added to the title only when it is not empty.
            Text = "ZALNETEC-Batch Printer 2.2.0" + (lic != "" ? "  -  " + lic : "");
            UpdateHeaderPills();
        }

        private static void OpenUrl(string url)
        {
            // The using block disposes the returned Process handle, and a null result is allowed.
            try { using (Process.Start(url)) { } }
            catch (Exception ex) { MessageBox.Show("Could not open " + url + "\n\n" + ex.Message); }
        }

        private void OpenPrinterSettings()
        {
            // If the modern Settings page cannot be opened, the classic Control Panel printers
            // view is tried, and failure there is ignored.
            try { using (Process.Start("ms-settings:printers")) { } }
            catch { try { using (Process.Start("control", "printers")) { } } catch { } }
        }

        private void OpenQueue()
        {
            string name = printerBox.SelectedItem as string;
            if (name == null) return;
            // The printer name is quoted so that names containing spaces reach the print-queue
            // dialog as one argument.
            try { using (Process.Start("rundll32.exe", "printui.dll,PrintUIEntry /o /n \"" + name + "\"")) { } }
            catch (Exception ex) { MessageBox.Show(this, "Could not open the print queue:\n" + ex.Message); }
        }

        private void OpenLogs()
        {
            try
            {
                Directory.CreateDirectory(Program.LogDir);
                using (Process.Start("explorer.exe", "\"" + Program.LogDir + "\"")) { }
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not open the logs folder:\n" + ex.Message); }
        }

        /// <summary>
        /// Every row's Tag must be a RowData, which AddFile sets. A row without one would throw
        /// here.
        /// </summary>
        private static RowData Row(ListViewItem i) { return (RowData)i.Tag; }

        #region Licensing flow

        private void LicenseStartupCheck()
        {
            if (Licensing.Mode == UseMode.Unset)
            {
                // The returned index follows the order of the buttons: 0 is personal use, 1 starts
                // the trial, and 2 also starts the trial and then opens the key dialog. Any other
                // value leaves the mode unchanged.
                int choice = ChoiceDialog.Ask(this, "Welcome to ZALNETEC-Batch Printer",
                    "How will you use ZALNETEC-Batch Printer?\n\n" +
                    "- Personal / non-commercial use is free.\n" +
                    "- Business (commercial) use is free for a " + 30 + "-day trial; after that a license is required.\n\n" +
                    "You can change this later under License / About.",
                    MessageBoxIcon.Question,
                    "Personal / non-commercial (free)", "Business use - start " + 30 + "-day free trial", "I have a license key");
                if (choice == 2) { Licensing.Mode = UseMode.Commercial; Licensing.StartTrialIfNeeded(); Licensing.Save(); ShowLicense(); }
                else if (choice == 1) { Licensing.Mode = UseMode.Commercial; Licensing.StartTrialIfNeeded(); Licensing.Save(); }
                else if (choice == 0) { Licensing.Mode = UseMode.Personal; Licensing.Save(); }
                Log.Write("Use type chosen: " + Licensing.StatusText);
            }
            else if (Licensing.TrialExpired)
            {
                // For an expired trial, only choices 0 and 1 act. "Remind me later" or any other
                // value just continues.
                int choice = ChoiceDialog.Ask(this, "Commercial license required",
                    "Your " + 30 + "-day commercial trial of ZALNETEC-Batch Printer has ended.\n\n" +
                    "The program keeps working, but continued business use requires a license.\nThank you for supporting the software!",
                    MessageBoxIcon.Information,
                    "Buy a license", "Enter license key", "Remind me later");
                if (choice == 0) BuyLicense();
                else if (choice == 1) ShowLicense();
            }
            UpdateTitle();
            BackgroundServerCheck();
        }

        private void BackgroundServerCheck()
        {
            // The server is contacted only for a valid licence, and at most once every 7 days. For
            // example, if the last check was 5 days ago, the method returns here.
            if (!LicenseServer.Enabled || Licensing.License == null || !Licensing.License.Valid) return;
            if ((DateTime.Today - Licensing.LastServerCheck).TotalDays < 7) return;
            // The key is read on the UI thread before the worker starts, so the thread never
            // touches the licensing state directly.
            string key = Licensing.License.Key;
            var t = new Thread(delegate()
            {
                LicenseServer.Result r = LicenseServer.Validate(key);
                // If the server cannot be reached, nothing changes, so the previous status and
                // check date are kept and the check runs again next start.
                if (!r.Reachable) return; // quietly ignore - offline is allowed
                UI(delegate()
                {
                    // Only "revoked" or "denied" mark the licence as revoked. Any other reply from
                    // the server counts as ok.
                    Licensing.ServerStatus = (r.Status == "revoked" || r.Status == "denied") ? "revoked" : "ok";
                    Licensing.LastServerCheck = DateTime.Today;
                    Licensing.Save();
                    Log.Write("License server check: " + r.Status + (r.Message != "" ? " - " + r.Message : ""));
                    UpdateTitle();
                });
            });
            // As a background thread, a slow server call does not keep the process alive after the
            // window closes.
            t.IsBackground = true;
            t.Start();
        }

        private void BuyLicense()
        {
            OpenUrl("https://licenses.example/buy");
        }

        private void ShowLicense()
        {
            using (LicenseForm lf = new LicenseForm(BuyLicense)) { lf.ShowDialog(this); }
            UpdateTitle();
        }
        #endregion

        #region Files list

        private void AddFilesDialog()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Multiselect = true;
                d.Title = "Choose files to print";
                d.Filter = "Printable files|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.txt;*.rtf|PDF files|*.pdf|Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|All files|*.*";
                if (d.ShowDialog(this) == DialogResult.OK) AddPaths(d.FileNames);
            }
        }

        private void AddFolderDialog()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Open the folder, then click Open to add EVERYTHING in it (or select specific files)";
                d.Filter = "Printable files|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.txt;*.rtf|All files|*.*";
                d.Multiselect = true;
                // Turning off existence and name checks and pre-filling a placeholder name lets
                // the user press Open inside a folder without picking a file.
                d.CheckFileExists = false;
                d.ValidateNames = false;
                d.FileName = "Add this whole folder";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // If real files were selected, only those are added. Otherwise the folder
                // containing the placeholder name is added whole.
                string[] picked = d.FileNames.Where(File.Exists).ToArray();
                if (picked.Length > 0) AddPaths(picked);
                else AddPaths(new[] { Path.GetDirectoryName(d.FileName) });
            }
        }

        /// <summary>
        /// A path is printable when its extension is in the image table or the document table.
        /// </summary>
        private static bool IsPrintable(string f)
        {
            // Extensions are lower-cased before the lookup because the tables only hold lower-case
            // entries; ".PDF" is not in either table, so it is looked up as ".pdf".
            return IsImage(f) || DocExt.Contains(Path.GetExtension(f).ToLowerInvariant());
        }

        /// <summary>
        /// Files in a folder are added before its subfolders, each group in natural order. Errors
        /// are recorded in problems instead of thrown, so one unreadable entry does not stop the
        /// scan.
        /// </summary>
        private static void CollectFolder(string dir, bool recurse, List<string> into, List<string> problems)
        {
            string[] direct;
            try { direct = Directory.GetFiles(dir); }
            catch (Exception ex) { problems.Add(dir + ": " + ex.Message); return; }
            List<string> here = new List<string>();
            foreach (string f in direct)
            {
                try
                {
                    string name = Path.GetFileName(f);
                    if (name.StartsWith("~$")) continue; // Office temp/lock files
                    FileAttributes attr = File.GetAttributes(f);
                    // Hidden and system files are skipped.
                    if ((attr & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    if (IsPrintable(f)) here.Add(f);
                }
                catch (Exception ex) { problems.Add(f + ": " + ex.Message); }
            }
            here.Sort((a, b) => StrCmpLogicalW(a, b));
            into.AddRange(here);
            if (!recurse) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch (Exception ex) { problems.Add(dir + ": " + ex.Message); return; }
            Array.Sort(subs, (a, b) => StrCmpLogicalW(a, b));
            foreach (string sub in subs)
            {
                // A subfolder that is hidden, system or has unreadable attributes is skipped
                // without being added to problems.
                try { if ((File.GetAttributes(sub) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; } catch { continue; }
                CollectFolder(sub, true, into, problems);
            }
        }

        public void AddPaths(IEnumerable<string> paths)
        {
            // The list cannot change while a print is running.
            if (busy) { MessageBox.Show(this, "Please wait until printing has finished before adding files."); return; }
            // Duplicate checks ignore case and cover rows already in the list as well as files
            // added earlier in this same call.
            HashSet<string> existing = new HashSet<string>(list.Items.Cast<ListViewItem>().Select(i => Row(i).Path), StringComparer.OrdinalIgnoreCase);
            int added = 0, duplicates = 0;
            List<string> problems = new List<string>();
            Cursor = Cursors.WaitCursor;
            list.BeginUpdate();
            try
            {
                foreach (string p in paths)
                {
                    List<string> found = new List<string>();
                    // Folders are expanded according to the subfolder toggle. A path that is
                    // neither a file nor a folder is reported as not found.
                    if (Directory.Exists(p)) CollectFolder(p, subfoldersBox.Checked, found, problems);
                    else if (File.Exists(p)) found.Add(p);
                    else problems.Add(p + ": not found");
                    foreach (string f in found)
                    {
                        if (!existing.Add(f)) { duplicates++; continue; }
                        AddFile(f); added++;
                    }
                }
            }
            finally { list.EndUpdate(); Cursor = Cursors.Default; }
            Renumber();
            // The first newly added row is selected only when nothing is selected. For example,
            // with 5 existing rows and 3 added, row index 5 is selected.
            if (added > 0 && list.SelectedItems.Count == 0) list.Items[list.Items.Count - added].Selected = true;
            Log.Write("Added " + added + " file(s)" + (duplicates > 0 ? ", skipped " + duplicates + " already in the list" : "") + (problems.Count > 0 ? ", " + problems.Count + " problem(s)" : "") + ".");
            // At most 20 problems are written to the log, but the message box reports the full
            // count.
            foreach (string pr in problems.Take(20)) Log.Write("  could not read: " + pr);
            if (problems.Count > 0)
                MessageBox.Show(this, problems.Count + " item(s) could not be read (see the activity log). Everything else was added.",
                    "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            UpdateRetryButton();
        }

        /// <summary>
        /// The number column starts empty and is filled by Renumber. The page column is filled once
        /// the queued page count finishes.
        /// </summary>
        private void AddFile(string path)
        {
            ListViewItem it = new ListViewItem("");
            it.SubItems.Add(Path.GetFileName(path));
            it.SubItems.Add("");
            it.SubItems.Add("Ready");
            it.SubItems.Add(Path.GetDirectoryName(path));
            RowData data = new RowData { Path = path };
            it.Tag = data;
            list.Items.Add(it);
            QueuePageCount(data);
        }

        private void Renumber()
        {
            // Row numbers start at 1 and follow the current display order.
            for (int i = 0; i < list.Items.Count; i++) list.Items[i].Text = (i + 1).ToString();
            // The status line is left alone during printing, because the print progress owns it
            // then.
            if (!busy) statusLabel.Text = list.Items.Count == 0
                ? "Drag files or folders onto the window, or use Add files / Add folder."
                : "Ready. Click PRINT ALL when you are ready.";
            UpdateSummary();
        }

        private void RemoveSelected()
        {
            foreach (ListViewItem i in list.SelectedItems) list.Items.Remove(i);
            Renumber(); UpdateRetryButton();
        }

        /// <summary>
        /// dir is -1 for up and +1 for down. When moving down, the rows are processed bottom-first
        /// so that a selected row never lands on a neighbour that has not moved yet.
        /// </summary>
        private void MoveSelected(int dir)
        {
            List<ListViewItem> sel = list.SelectedItems.Cast<ListViewItem>().OrderBy(i => i.Index).ToList();
            if (sel.Count == 0) return;
            if (dir > 0) sel.Reverse();
            list.BeginUpdate();
            foreach (ListViewItem i in sel)
            {
                int cur = i.Index, target = cur + dir;
                if (target < 0 || target >= list.Items.Count) continue;
                // A selected row blocked by another selected row stays put, so a block at the edge
                // keeps its shape. For example, with rows 0 and 1 selected, moving up does
                // nothing: row 0 has no target, and row 1's target is row 0.
                if (list.Items[target].Selected) continue; // group move handled by order of iteration
                list.Items.RemoveAt(cur);
                list.Items.Insert(target, i);
                i.Selected = true;
            }
            list.EndUpdate();
            Renumber();
        }

        private void SortByName()
        {
            List<ListViewItem> all = list.Items.Cast<ListViewItem>().ToList();
            // Rows are sorted by file name only, so files with the same name from different
            // folders keep no particular order between them.
            all.Sort((a, b) => StrCmpLogicalW(Path.GetFileName(Row(a).Path), Path.GetFileName(Row(b).Path)));
            list.BeginUpdate(); list.Items.Clear(); list.Items.AddRange(all.ToArray()); list.EndUpdate();
            Renumber();
        }

        private void UpdateRetryButton()
        {
            // Retry becomes available once any row has failed or been skipped, and never during
            // printing.
            retryBtn.Enabled = !busy && list.Items.Cast<ListViewItem>().Any(i => Row(i).State == RowState.Failed || Row(i).State == RowState.Skipped);
        }

        private static bool IsImage(string path) { return ImageExt.Contains(Path.GetExtension(path).ToLowerInvariant()); }
        #endregion

        #region SumatraPDF

        private static string BundledSumatra()
        {
            // A 64-bit system tries the 64-bit viewer build first and then the 32-bit one. A
            // 32-bit system looks only for the 32-bit build.
            string[] names = Environment.Is64BitOperatingSystem
                ? new[] { "SumatraPDF.exe", "SumatraPDF-32.exe" } : new[] { "SumatraPDF-32.exe" };
            foreach (string n in names)
            {
                string p = Path.Combine(Program.AppDir, "SumatraPDF", n);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        private string FindSumatra()
        {
            // The per-user install location is checked first, then both Program Files folders.
            string[] candidates =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SumatraPDF", "SumatraPDF.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SumatraPDF", "SumatraPDF.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SumatraPDF", "SumatraPDF.exe")
            };
            foreach (string c in candidates) if (File.Exists(c)) return c;
            try
            {
                // As a last resort, any matching executable in the program folder is used. The
                // first one listed is returned, and errors while listing the folder are ignored.
                string[] any = Directory.GetFiles(Program.AppDir, "SumatraPDF*.exe");
                if (any.Length > 0) return any[0];
            }
            catch { }
            return null;
        }

        private void BrowseSumatra()
        {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "SumatraPDF|SumatraPDF*.exe|Programs|*.exe", Title = "Locate SumatraPDF.exe" })
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    sumatraPath = d.FileName;
                    UpdateSumatraLabel();
                    // A path that was browsed to is saved immediately, not only when the window
                    // closes.
                    SaveSettings();
                }
            }
        }
        #endregion
    }
}
