using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace BatchPrinter {
    internal static class Program {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args) {
            // System DPI awareness: keep forms from being bitmap-stretched on a scaled display.
            try { SetProcessDPIAware(); } catch { }
            // CatchException routes UI-thread exceptions to ThreadException so the app can keep
            // running; it must be set before any control is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => ReportError(e.Exception, false);
            // Exceptions on other threads still end the process, so this handler reports them as
            // fatal.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => ReportError(e.ExceptionObject as Exception, true);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }

        /// <summary>
        /// Must stay declared before DataDir, since static fields initialize in text order and
        /// PickDataDir reads AppDir.
        /// </summary>
        public static readonly string AppDir = Path.GetDirectoryName(Application.ExecutablePath);

        // Everything the app writes at runtime (logs, error.log) normally goes next to the exe so
        // the whole program stays in one folder. If that folder isn't writable (e.g. the app sits in
        // Program Files), fall back to a per-user data folder instead of failing when a log or an
        // error needs to be written.
        public static readonly string DataDir = PickDataDir();

        /// <summary>
        /// Probes writability by actually creating and deleting a file; a failed create or delete
        /// both count as not writable.
        /// </summary>
        static string PickDataDir() {
            try {
                string test = Path.Combine(AppDir, ".write-test");
                File.WriteAllText(test, "");
                File.Delete(test);
                return AppDir;
            } catch {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALNETEC-BatchPrinter");
            }
        }

        /// <summary>
        /// Initialized after DataDir for the same text-order reason.
        /// </summary>
        public static readonly string LogDir = Path.Combine(DataDir, "logs");
        public static readonly string ErrorLog = Path.Combine(DataDir, "error.log");

        static void ReportError(Exception ex, bool fatal) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(ErrorLog));
                // The version text is fixed here and has to be kept in step by hand.
                File.AppendAllText(ErrorLog, "==== " + DateTime.Now + " v2.2.0" + (fatal ? " (FATAL)" : "") + Environment.NewLine + ex + Environment.NewLine);
            } catch { }
            // Runs even when writing error.log failed, so the live feed still shows the error.
            Log.Write("UNEXPECTED ERROR: " + (ex != null ? ex.ToString() : "unknown"));
            MessageBox.Show("Something went wrong" + (fatal ? " and ZALNETEC-Batch Printer has to close" : "") + ":\n\n" + (ex != null ? ex.Message : "unknown error") + "\n\nDetails were saved to:\n" + ErrorLog,
                "ZALNETEC-Batch Printer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
