/*
 * Writes timestamped lines to one file per batch and raises Line for every message. Messages are
 * still raised when no batch is active or the file can't be written.
 */
using System;
using System.IO;
using System.Linq;

namespace BatchPrinter {
    // One log file per batch, plus a live feed for the UI. Runs on worker threads.
    static class Log {
        static readonly object gate = new object();
        public static string BatchFile;

        public static event Action<string> Line;

        public static void StartBatch(string stamp) {
            lock (gate) {
                try {
                    Directory.CreateDirectory(Program.LogDir);
                    BatchFile = Path.Combine(Program.LogDir, "batch-" + stamp + ".log");
                    // keep 100 logs
                    var old = new DirectoryInfo(Program.LogDir).GetFiles("batch-*.*").OrderByDescending(f => f.Name).Skip(100);
                    foreach (FileInfo f in old) { try { f.Delete(); } catch { } }
                } catch { BatchFile = null; }
            }
        }

        public static void EndBatch() { lock (gate) { BatchFile = null; } }

        public static void Write(string msg) {
            string stamped = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg;
            lock (gate) {
                if (BatchFile != null) { try { File.AppendAllText(BatchFile, stamped + Environment.NewLine); } catch { } }
            }
            // The local copy keeps an unsubscribe from landing between the null check and the
            // call. The handler runs outside the lock, so a slow UI handler doesn't stall other
            // writers.
            Action<string> h = Line;
            if (h != null) { try { h(stamped); } catch { } }
        }
    }
}
