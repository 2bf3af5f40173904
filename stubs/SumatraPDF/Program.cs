// Stand-in for SumatraPDF.exe (the Windows PDF viewer the program prints PDFs with). It takes
//   -print-to <printer> -print-settings "<list>" -silent -exit-when-done <file>
// where <list> is comma separated: page ranges in print order ("1-3,5,9-7"), shrink, Nx (copies),
// paper=<name>, duplexlong. qpdf picks and orders the pages into a temporary PDF and lp hands it to
// CUPS, with the file's name as job title. Exits non-zero, saying why on stderr, when it could not.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

static class Program
{
    static int Main(string[] args)
    {
        string printer = null, settings = "", file = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-print-to" && i + 1 < args.Length) printer = args[++i];
            else if (args[i] == "-print-settings" && i + 1 < args.Length) settings = args[++i];
            else if (args[i] == "-silent" || args[i] == "-exit-when-done") { }
            else file = args[i];
        }
        if (printer == null || file == null) return Fail("usage: SumatraPDF -print-to <printer> [-print-settings <list>] [-silent] [-exit-when-done] <file>");
        if (!File.Exists(file)) return Fail("file not found: " + file);

        var pages = new List<string>();
        var lp = new List<string> { "-d", Quote(printer), "-t", Quote(Path.GetFileName(file)) };
        foreach (string s in settings.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string t = s.Trim();
            if (Regex.IsMatch(t, @"^\d+(-\d+)?$")) pages.Add(t);
            else if (Regex.IsMatch(t, @"^\d+x$")) { if (t != "1x") lp.AddRange(new[] { "-n", t.TrimEnd('x') }); }
            else if (t.StartsWith("paper=")) lp.AddRange(new[] { "-o", Quote("media=" + t.Substring(6)) });
            else if (t == "duplexlong") lp.AddRange(new[] { "-o", "sides=two-sided-long-edge" });
        }

        string tmp = Path.Combine(Path.GetTempPath(), "sumatra-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            // qpdf exit 3 = warnings only (damage it could repair): the PDF is still written.
            string range = pages.Count > 0 ? string.Join(",", pages) : "1-z";
            int code = Run("qpdf", "--empty --pages " + Quote(Path.GetFullPath(file)) + " " + range + " -- " + Quote(tmp), out string err);
            if (code != 0 && code != 3) return Fail("qpdf could not read the pages " + range + " of " + file + ": " + err);
            lp.Add(Quote(tmp));
            if (Run("lp", string.Join(" ", lp), out err) != 0) return Fail("lp failed: " + err);
            return 0;
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    static int Fail(string why)
    {
        Console.Error.WriteLine("SumatraPDF: " + why.Trim());
        return 1;
    }

    static string Quote(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

    static int Run(string tool, string args, out string err)
    {
        var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        try
        {
            using (var p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        catch (Exception ex) { err = ex.Message; return -1; }
    }
}
