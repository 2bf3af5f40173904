// Stand-in for the WinRT PDF API (Windows.Data.Pdf, Windows.Storage, Windows.Storage.Streams,
// Windows.Foundation and the AsTask / AsStream bridges of System.Runtime.WindowsRuntime), which
// exists only on Windows 10+. It holds only the members PdfInfo calls and hands the work on to
// poppler-utils: pdfinfo counts the pages, pdftoppm renders one page as PNG.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
        Task Task { get; }
    }

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    sealed class AsyncAction : IAsyncAction
    {
        public Task Task { get; set; }
    }

    sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public Task<TResult> Task { get; set; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) { return source.Task; }
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) { return source.Task; }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream)
        {
            return ((InMemoryRandomAccessStream)windowsRuntimeStream).Data;
        }
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        internal string Path;

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new AsyncOperation<StorageFile>
            {
                Task = Task.Run(() =>
                {
                    if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
                    return new StorageFile { Path = System.IO.Path.GetFullPath(path) };
                })
            };
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Data = new MemoryStream();
        public void Dispose() { Data.Dispose(); }
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        string path;
        public uint PageCount { get; private set; }

        // pdfinfo prints "Pages:  N"; it exits non-zero on a damaged file, and its message becomes the error.
        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return new AsyncOperation<PdfDocument>
            {
                Task = Task.Run(() =>
                {
                    var output = new MemoryStream();
                    Poppler.Run("pdfinfo", Poppler.Quote(file.Path), output);
                    string info = System.Text.Encoding.UTF8.GetString(output.ToArray());
                    Match m = Regex.Match(info, @"^Pages:\s*(\d+)", RegexOptions.Multiline);
                    if (!m.Success) throw new Exception("pdfinfo found no page count");
                    return new PdfDocument { path = file.Path, PageCount = uint.Parse(m.Groups[1].Value) };
                })
            };
        }

        public PdfPage GetPage(uint pageIndex) { return new PdfPage(path, pageIndex); }
    }

    public sealed class PdfPage : IDisposable
    {
        readonly string path;
        readonly uint index;

        internal PdfPage(string path, uint index) { this.path = path; this.index = index; }

        // Writes the page as PNG into the stream, leaving the stream positioned at its end as WinRT does.
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            var data = ((InMemoryRandomAccessStream)outputStream).Data;
            string n = (index + 1).ToString();
            return new AsyncAction
            {
                Task = Task.Run(() =>
                {
                    Poppler.Run("pdftoppm", "-f " + n + " -l " + n + " -scale-to-x " + options.DestinationWidth +
                        " -scale-to-y -1 -png " + Poppler.Quote(path), data);
                })
            };
        }

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }

    static class Poppler
    {
        public static string Quote(string path) { return "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        // Runs a poppler tool, copying its stdout into output. A non-zero exit throws with the
        // last line the tool wrote to stderr (its final error; earlier lines are warnings).
        public static void Run(string tool, string args, Stream output)
        {
            var psi = new ProcessStartInfo(tool, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    string[] lines = err.Result.Trim().Split('\n');
                    string msg = lines[lines.Length - 1].Trim();
                    throw new Exception(msg.Length > 0 ? msg : tool + " failed (exit code " + p.ExitCode + ")");
                }
            }
        }
    }
}
