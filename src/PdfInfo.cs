using System;
using System.Drawing;
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BatchPrinter
{
    // Reads PDFs through the PDF reader built into Windows (Windows.Data.Pdf), so no PDF library
    // ships with the program. The WinRT calls are awaited synchronously; their errors arrive wrapped
    // in an AggregateException.
    static class PdfInfo
    {
        // 0 when the count is unknown; how tells where the count came from, or why it is missing.
        public static int PageCount(string path, out string how)
        {
            try
            {
                int count = (int)Load(path).PageCount;
                how = "Windows PDF reader";
                return count;
            }
            catch (Exception ex)
            {
                var cause = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
                how = "Windows PDF reader could not read it: " + cause.Message.Trim();
                return 0;
            }
        }

        // Renders page index (0-based) at width pixels wide. count is set before a page past the end
        // fails, so the preview still learns how many pages there are.
        public static Image RenderPage(string path, int index, int width, out int count)
        {
            PdfDocument doc = Load(path);
            count = (int)doc.PageCount;
            if (index < 0 || index >= count) throw new Exception("page " + (index + 1) + " is not in this " + count + "-page PDF");
            using (PdfPage page = doc.GetPage((uint)index))
            using (var stream = new InMemoryRandomAccessStream())
            {
                page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = (uint)width }).AsTask().Wait();
                using (Stream s = stream.AsStream())
                {
                    s.Position = 0;
                    // A copy, because an Image from a stream needs that stream for as long as it lives.
                    using (var img = Image.FromStream(s)) return new Bitmap(img);
                }
            }
        }

        static PdfDocument Load(string path)
        {
            StorageFile file = StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask().Result;
            return PdfDocument.LoadFromFileAsync(file).AsTask().Result;
        }
    }
}
