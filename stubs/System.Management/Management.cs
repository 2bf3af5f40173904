// Stand-in for System.Management (WMI), through which the program reads the Windows print spooler.
// Mono's System.Management throws NotImplementedException for every query. This one holds only the
// members the program calls and answers "SELECT ... FROM Win32_PrintJob" and "SELECT ... FROM
// Win32_Printer" (columns ignored, every known column filled) from CUPS, the spooler here: it reads
// the queues by IPP over HTTP from localhost:631 (Get-Jobs, CUPS-Get-Printers) and cancels/resumes
// with the CUPS tools (cancel, lp -H resume, cupsenable).
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace System.Management
{
    public class ManagementScope
    {
        /// <summary>
        /// The path is ignored in this stub, whereas in System.Management it names the WMI
        /// namespace the queries run against.
        /// </summary>
        public ManagementScope(string path) { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; }
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
        /// <summary>
        /// In System.Management, ReturnImmediately and Rewindable both default to true. Here they
        /// default to false and nothing reads either of them.
        /// </summary>
        public bool ReturnImmediately { get; set; }
        public bool Rewindable { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        readonly int timeoutMs;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.query = query.QueryString;
            timeoutMs = (int)Math.Min(options.Timeout.TotalMilliseconds, int.MaxValue);
        }

        /// <summary>
        /// The WQL is never evaluated, unlike WMI. The selected columns and any WHERE clause are
        /// ignored. Because the class name is taken as everything after " FROM ", a WHERE clause
        /// makes it match neither class and throws.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            int from = query.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            string cls = from < 0 ? "" : query.Substring(from + 6).Trim();
            if (cls.Equals("Win32_PrintJob", StringComparison.OrdinalIgnoreCase)) return new ManagementObjectCollection(Cups.Jobs(timeoutMs));
            if (cls.Equals("Win32_Printer", StringComparison.OrdinalIgnoreCase)) return new ManagementObjectCollection(Cups.Printers(timeoutMs));
            throw new NotSupportedException("Only Win32_PrintJob and Win32_Printer are answered here: " + query);
        }

        /// <summary>
        /// An empty Dispose. The System.Management class releases the underlying WMI objects here.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal bool IsJob;
        internal int IppState;

        /// <summary>
        /// An unknown property name gives null in this stub, unlike System.Management, which throws
        /// a ManagementException ("Not found").
        /// </summary>
        public object this[string name] { get { return Props.TryGetValue(name, out var v) ? v : null; } }

        // Cancels the job in CUPS (a job already cancelled or aborted is left alone).
        public void Delete()
        {
            // Only Win32_PrintJob objects can be deleted here. WMI also deletes other instances,
            // such as a Win32_Printer.
            if (!IsJob) throw new NotSupportedException("Only print jobs can be deleted here");
            if (IppState < 7) Cups.Run("cancel", Props["JobId"].ToString());
        }

        // "Resume": a job is released (lp -H resume), a printer queue is enabled again (cupsenable).
        // Like the WMI method it answers with a return code (0 = done) instead of throwing.
        public object InvokeMethod(string method, object[] args)
        {
            // Any method other than Resume throws NotSupportedException in this stub. WMI runs any
            // method the class defines.
            if (method != "Resume") throw new NotSupportedException("Only Resume is answered here");
            try
            {
                if (IsJob) Cups.Run("lp", "-i " + Props["JobId"] + " -H resume");
                else Cups.Run("cupsenable", Cups.Quote((string)Props["Name"]));
                return 0u;
            }
            catch (Exception) { return 1u; }
        }

        public void Dispose() { }
    }

    static class Cups
    {
        // IPP job-state -> Win32_PrintJob.StatusMask: pending 0 (queued), held Paused, processing
        // Printing, processing-stopped (queue stopped mid-job) Paused, canceled Deleting, aborted
        // Error. Completed jobs are not listed; canceled/aborted ones stay listed for ~3 s so a
        // watcher sees them being removed, as Windows shows "Deleting".
        static readonly int[] Masks = { 0, 0, 0, 0, 0x1, 0x10, 0x1, 0x4, 0x2, 0 };
        // CUPS drops job-name from finished jobs: titles seen while they were queued, by job id.
        static readonly Dictionary<int, string> Titles = new Dictionary<int, string>();

        public static List<ManagementObject> Jobs(int timeoutMs)
        {
            var list = new List<ManagementObject>();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var active = Ipp(0x000A, timeoutMs, "not-completed", 0, "job-id", "job-name", "job-state", "job-printer-uri", "job-impressions", "job-impressions-completed");
            var done = Ipp(0x000A, timeoutMs, "completed", 20, "job-id", "job-name", "job-state", "job-printer-uri", "time-at-completed");
            foreach (var a in done)
                if ((int)Get(a, "job-state", 9) < 9 && now - Convert.ToInt64(Get(a, "time-at-completed", 0)) <= 3) active.Add(a);
            foreach (var a in active)
            {
                string uri = (string)Get(a, "job-printer-uri", "");
                int id = (int)Get(a, "job-id", 0), state = (int)Get(a, "job-state", 3);
                var o = new ManagementObject { IsJob = true, IppState = state };
                o.Props["Name"] = uri.Substring(uri.LastIndexOf('/') + 1) + ", " + id;
                o.Props["JobId"] = id;
                lock (Titles)
                {
                    if (a.ContainsKey("job-name")) Titles[id] = (string)a["job-name"] ?? "";
                    o.Props["Document"] = Titles.TryGetValue(id, out var title) ? title : "";
                }
                o.Props["StatusMask"] = Masks[Math.Min(state, 9)];
                o.Props["TotalPages"] = (int)Get(a, "job-impressions", 0);
                o.Props["PagesPrinted"] = (int)Get(a, "job-impressions-completed", 0);
                list.Add(o);
            }
            return list;
        }

        public static List<ManagementObject> Printers(int timeoutMs)
        {
            var list = new List<ManagementObject>();
            foreach (var a in Ipp(0x4002, timeoutMs, null, 0, "printer-name", "printer-state", "printer-state-reasons", "printer-type", "device-uri", "printer-make-and-model"))
            {
                string uri = (string)Get(a, "device-uri", ""), reasons = (string)Get(a, "printer-state-reasons", "");
                int state = (int)Get(a, "printer-state", 3);
                bool offline = reasons.Contains("offline");
                int status = offline ? 7 : state == 4 ? 4 : 3;
                var o = new ManagementObject();
                o.Props["Name"] = (string)Get(a, "printer-name", "");
                o.Props["Default"] = ((int)Get(a, "printer-type", 0) & 0x20000) != 0;   // CUPS_PRINTER_DEFAULT
                o.Props["WorkOffline"] = offline;
                o.Props["Network"] = System.Text.RegularExpressions.Regex.IsMatch(uri, "^(ipps?|https?|socket|lpd|smb|dnssd|mdns)://");
                o.Props["PrinterStatus"] = status;
                o.Props["ExtendedPrinterStatus"] = state == 5 ? 8 : status;   // 5 = stopped (cupsdisable) -> Paused
                o.Props["DriverName"] = (string)Get(a, "printer-make-and-model", "");
                o.Props["PortName"] = uri;
                list.Add(o);
            }
            return list;
        }

        static object Get(Dictionary<string, object> a, string name, object missing)
        {
            return a.TryGetValue(name, out var v) && v != null ? v : missing;
        }

        // One IPP request to the local CUPS; returns the job or printer groups of the answer.
        static List<Dictionary<string, object>> Ipp(int op, int timeoutMs, string whichJobs, int limit, params string[] wanted)
        {
            var b = new MemoryStream();
            void Put(int tag, string name, byte[] v)
            {
                b.WriteByte((byte)tag);
                b.WriteByte((byte)(name.Length >> 8)); b.WriteByte((byte)name.Length);
                b.Write(Encoding.ASCII.GetBytes(name), 0, name.Length);
                b.WriteByte((byte)(v.Length >> 8)); b.WriteByte((byte)v.Length);
                b.Write(v, 0, v.Length);
            }
            void Str(int tag, string name, string v) { Put(tag, name, Encoding.UTF8.GetBytes(v)); }
            b.Write(new byte[] { 2, 0, (byte)(op >> 8), (byte)op, 0, 0, 0, 1, 1 }, 0, 9);
            Str(0x47, "attributes-charset", "utf-8");
            Str(0x48, "attributes-natural-language", "en");
            Str(0x45, "printer-uri", "ipp://localhost/");
            Str(0x42, "requesting-user-name", Environment.UserName);
            if (whichJobs != null) Str(0x44, "which-jobs", whichJobs);
            if (limit > 0) Put(0x21, "limit", new byte[] { 0, 0, (byte)(limit >> 8), (byte)limit });
            for (int i = 0; i < wanted.Length; i++) Str(0x44, i == 0 ? "requested-attributes" : "", wanted[i]);
            b.WriteByte(3);

            byte[] r;
            using (var c = new TcpClient())
            {
                c.ReceiveTimeout = c.SendTimeout = timeoutMs;
                c.Connect("127.0.0.1", 631);
                var s = c.GetStream();
                var head = Encoding.ASCII.GetBytes("POST / HTTP/1.0\r\nHost: localhost\r\nContent-Type: application/ipp\r\nContent-Length: " + b.Length + "\r\n\r\n");
                s.Write(head, 0, head.Length);
                s.Write(b.GetBuffer(), 0, (int)b.Length);
                var m = new MemoryStream();
                s.CopyTo(m);
                r = m.ToArray();
            }
            string text = Encoding.ASCII.GetString(r);
            int p = text.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
            if (!text.StartsWith("HTTP/1.", StringComparison.Ordinal) || text.Substring(9, 3) != "200" || p < 4 || r.Length < p + 8)
                throw new IOException("CUPS answered: " + text.Split('\r')[0]);
            int status = r[p + 2] << 8 | r[p + 3];
            var groups = new List<Dictionary<string, object>>();
            if (status == 0x0406) return groups;   // not found: no printers
            if (status > 0xFF) throw new IOException("CUPS IPP error 0x" + status.ToString("x4"));

            Dictionary<string, object> g = null;
            string last = null;
            for (int i = p + 8; i < r.Length;)
            {
                int tag = r[i++];
                if (tag == 3) break;
                if (tag < 0x10) { g = tag == 2 || tag == 4 ? new Dictionary<string, object>() : null; if (g != null) groups.Add(g); continue; }
                int nl = r[i] << 8 | r[i + 1];
                string name = Encoding.ASCII.GetString(r, i + 2, nl);
                i += 2 + nl;
                int vl = r[i] << 8 | r[i + 1];
                i += 2;
                object v;
                if ((tag == 0x21 || tag == 0x23) && vl == 4) v = r[i] << 24 | r[i + 1] << 16 | r[i + 2] << 8 | r[i + 3];
                else if (tag < 0x20) v = null;   // no-value, unknown
                else if (tag == 0x35 || tag == 0x36) { int ll = r[i] << 8 | r[i + 1]; v = Encoding.UTF8.GetString(r, i + 4 + ll, r[i + 2 + ll] << 8 | r[i + 3 + ll]); }
                else v = Encoding.UTF8.GetString(r, i, vl);
                i += vl;
                if (g == null) continue;
                if (nl > 0) { last = name; g[name] = v; }
                else if (last != null && g[last] is string s0) g[last] = s0 + "," + v;   // further values of a set
            }
            return groups;
        }

        public static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        // Runs a CUPS tool; a non-zero exit becomes an exception with its message.
        public static void Run(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(tool + " " + args + ": " + err.Trim());
            }
        }
    }
}
