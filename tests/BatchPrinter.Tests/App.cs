using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BatchPrinter;
using Xunit;

// The tests share one UI thread and one CUPS queue, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatchPrinter.Tests {
    // Starts MainForm as Program does (new MainForm(args) in a message loop) on one STA thread that
    // every test shares, and lets a test click, read and answer its dialogs from outside.
    sealed class App : IDisposable {
        static Control marshal;
        public readonly MainForm Form;
        public const string Printer = "PDF";
        public const int LicensePort = 8765;

        // Started on first use, not in a static constructor: the UI thread itself reads marshal,
        // which would wait for that constructor to finish.
        static Control Marshal {
            get {
                lock (typeof(App)) {
                    if (marshal != null) return marshal;
                    var ready = new ManualResetEvent(false);
                    var t = new Thread(() => {
                        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                        var c = new Control(); c.CreateControl(); marshal = c;
                        ready.Set();
                        Application.Run();
                    });
                    t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start();
                    ready.WaitOne();
                    return marshal;
                }
            }
        }

        /// <summary>A clean settings, license and log state; mode null leaves the use type unset.</summary>
        public static void Reset(string mode = "personal", string settings = "") {
            foreach (string f in new[] { "settings.ini", "license.ini", "error.log" }) File.Delete(Path.Combine(Program.DataDir, f));
            if (Directory.Exists(Program.LogDir)) Directory.Delete(Program.LogDir, true);
            File.WriteAllText(Path.Combine(Program.DataDir, "settings.ini"), "licenseServer=http://127.0.0.1:" + LicensePort + "/validate\nprinter=" + Printer + "\n" + settings);
            if (mode != null) File.WriteAllText(Licensing.FilePath, "mode=" + mode + "\n");
            Licensing.Load();
        }

        public App(params string[] args) {
            var shown = new ManualResetEvent(false);
            Form = Ui(() => { var f = new MainForm(args); f.Shown += (s, e) => shown.Set(); f.Show(); return f; });
            Assert.True(shown.WaitOne(20000), "window not shown");
            Idle();
        }

        public static T Ui<T>(Func<T> f) { return (T)Marshal.Invoke(f); }
        public static void Ui(Action a) { Marshal.Invoke(a); }
        /// <summary>Runs on the UI thread without waiting: for clicks that open a modal dialog.</summary>
        public static void Post(Action a) { Marshal.BeginInvoke(a); }
        /// <summary>Lets the UI thread handle everything posted to it so far.</summary>
        public static void Idle() { Ui(() => Application.DoEvents()); }

        public T Get<T>(string field) {
            return Ui(() => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form));
        }
        public object Call(string method, params object[] args) {
            return Ui(() => typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).Invoke(Form, args));
        }
        public void Click(string button) { var b = Get<Button>(button); Post(() => b.PerformClick()); }

        public ListView List { get { return Get<ListView>("list"); } }
        public string[] Cells(int col) { var l = List; return Ui(() => l.Items.Cast<ListViewItem>().Select(i => i.SubItems[col].Text).ToArray()); }
        public string[] Names { get { return Cells(1); } }
        public string[] Status { get { return Cells(3); } }

        public static void WaitFor(Func<bool> cond, int ms = 30000, string what = "condition") {
            var sw = Stopwatch.StartNew();
            while (!Ui(cond)) {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        static Form Open(Func<Form, bool> match, int ms, string what) {
            Form found = null;
            WaitFor(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f))) != null, ms, what);
            return found;
        }

        public static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        /// <summary>Waits for a ChoiceDialog offering the button, clicks it and returns the dialog's title and text.</summary>
        public static string Answer(string button, int ms = 60000) {
            Form d = Open(f => All(f).OfType<Button>().Any(b => b.Text == button) && f.GetType().Name == "ChoiceForm", ms, "a dialog with '" + button + "'");
            string text = Ui(() => d.Text + "\n" + string.Join("\n", All(d).OfType<Label>().Select(l => l.Text)));
            Post(() => All(d).OfType<Button>().First(b => b.Text == button).PerformClick());
            WaitFor(() => !d.Visible, 10000, "the dialog to close");
            return text;
        }

        /// <summary>Waits for a message box (Mono's own form), closes it and returns its text.</summary>
        public static string MessageBoxText(int ms = 20000) {
            Form d = Open(f => f.GetType().Name == "MessageBoxForm", ms, "a message box");
            string text = Ui(() => (string)d.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d));
            Post(() => d.Close());
            WaitFor(() => !d.Visible, 10000, "the message box to close");
            return text;
        }

        /// <summary>Adds files the way every add path ends (the dialogs, drops and the command line).</summary>
        public void Add(params string[] paths) { Ui(() => Form.AddPaths(paths)); Idle(); }

        /// <summary>PRINT ALL (or Reprint failed), then answers the closing dialog; returns its text.</summary>
        public string PrintAndWait(string button = "printBtn", int ms = 180000) {
            Click(button);
            return Answer("OK", ms);
        }

        public void Dispose() {
            // A test that failed mid-batch: stop the batch and close without the "still printing" question.
            foreach (string f in new[] { "cancel", "busy" }) typeof(MainForm).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, f == "cancel");
            Ui(() => { foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList()) f.Dispose(); Form.Close(); Form.Dispose(); });
        }
    }

    // Test files made on the fly: PDFs with a line of text on each page, images, and a scratch folder.
    static class Files {
        public static string Dir() {
            string d = Path.Combine(Path.GetTempPath(), "bp-tests", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>A PDF whose page i shows texts[i] (Helvetica), so pdftotext can tell the pages apart.</summary>
        public static string Pdf(string path, params string[] texts) {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<string>();
            foreach (string t in texts) {
                string content = "BT /F1 36 Tf 72 700 Td (" + t + ") Tj ET";
                objs.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objs.Count + " 0 R >>");
                kids.Add(objs.Count + " 0 R");
            }
            objs[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + texts.Length + " >>";
            var sb = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
            return path;
        }

        public static string Png(string path) {
            using (var b = new System.Drawing.Bitmap(200, 120)) { using (var g = System.Drawing.Graphics.FromImage(b)) g.Clear(System.Drawing.Color.SteelBlue); b.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
            return path;
        }

        /// <summary>A TIFF with two frames, made by ImageMagick.</summary>
        public static string Tiff(string path) {
            string a = Png(path + ".a.png");
            Run("convert", "\"" + a + "\" \"" + a + "\" \"" + path + "\"");
            File.Delete(a);
            return path;
        }

        public static string Run(string exe, string args) {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
        }
    }
}
