/*
 * Shows one file at a time as a rendered page. PreviewPane holds the current path and page. Each
 * Load starts a background thread that calls Render, then hands the result back to the UI thread
 * with BeginInvoke. A request counter ties each result to the call that started it, so a result
 * that arrives after a newer Show or Load is disposed instead of painted. PreviewCanvas owns the
 * shown image and disposes the old one when a new image or message replaces it. It paints either
 * the fitted page with a shadow or a glyph with a message.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BatchPrinter
{
    // ---------------------------------------------------- preview tile pane
    // Shows the selected file as a white page on a grey canvas, with page navigation
    // and an "open in its own program" button below it. Renders happen on a
    // background thread and paint only when they finish, so a slow PDF never blocks typing.
    class PreviewPane : Panel
    {
        readonly PreviewCanvas canvas = new PreviewCanvas { Dock = DockStyle.Fill };
        readonly FlatButton prevBtn, nextBtn, openBtn;
        readonly Label pageLabel;
        string path;
        /// <summary>
        /// page is zero-based. pageCount stays 0 until a render reports a count, which keeps the
        /// page label empty. request is bumped by every Load and by Show(null), which makes older
        /// renders stale.
        /// </summary>
        int page, pageCount, request;

        public PreviewPane()
        {
            BackColor = Theme.Card;
            canvas.DoubleClick += delegate { OpenFile(); };
            // Re-renders only when the canvas has grown enough that the last render, made for
            // RequestedWidth, would look soft.
            canvas.Resize += delegate { if (path != null && canvas.NeedsSharper) Load(); };

            var nav = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = Theme.S(44), ColumnCount = 4,
                BackColor = Theme.Card,
                Padding = new Padding(0, Theme.S(6), 0, 0)
            };
            // Columns hold, in order, the previous button, the page label taking the remaining
            // width, the next button and the open button.
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            prevBtn = new FlatButton("", "\uE76B", BtnKind.Secondary) { Size = new Size(Theme.S(34), Theme.S(34)) };
            nextBtn = new FlatButton("", "\uE76C", BtnKind.Secondary) { Size = new Size(Theme.S(34), Theme.S(34)) };
            // Open the current file with its own program (Photos / Acrobat / Paint / ...).
            openBtn = new FlatButton("", "\uE8A7", BtnKind.Secondary) { Size = new Size(Theme.S(34), Theme.S(34)) };
            pageLabel = new Label
            {
                Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                ForeColor = Theme.Muted, Font = Theme.Semi(9f)
            };
            // Bounds use pageCount from the last finished render, so while it is still 0 neither
            // button moves the page.
            prevBtn.Click += delegate { if (page > 0) { page--; Load(); } };
            nextBtn.Click += delegate { if (page < pageCount - 1) { page++; Load(); } };
            openBtn.Click += delegate { OpenFile(); };

            var tip = new ToolTip();
            tip.SetToolTip(prevBtn, "Previous page");
            tip.SetToolTip(nextBtn, "Next page");
            tip.SetToolTip(openBtn, "Open in its own program");
            tip.SetToolTip(canvas, "Double-click to open the file");

            nav.Controls.Add(prevBtn, 0, 0);
            nav.Controls.Add(pageLabel, 1, 0);
            nav.Controls.Add(nextBtn, 2, 0);
            nav.Controls.Add(openBtn, 3, 0);

            Controls.Add(canvas);
            Controls.Add(nav);
            canvas.SetMessage("\uE8FF", "Select a file to preview it");
            UpdateNav();
        }

        public string CurrentPath { get { return path; } }

        public void Show(string file)
        {
            // The same path, including null twice, does nothing, so reselecting the current file
            // keeps its page and starts no new render.
            if (file == path) return;
            path = file; page = 0; pageCount = 0;
            if (file == null)
            {
                request++;                        // cancel any render still in flight
                canvas.SetMessage("\uE8FF", "Select a file to preview it");
                UpdateNav();
                return;
            }
            Load();
        }

        void Load()
        {
            // unchecked makes the counter wrap instead of throwing even under overflow checking.
            // Only equality with request matters.
            int id = unchecked(++request);
            // Snapshots path and page, so the worker renders what was asked for even if the user
            // moves on before it finishes.
            string file = path;
            int want = page;
            // Oversample at ~2x the canvas width so the page stays sharp when enlarged.
            // Cap it so a huge TIFF cannot run away with memory.
            int width = Math.Min(1800, Math.Max(400, canvas.Width * 2));
            // For example, a 300-pixel canvas asks for 600, a 100-pixel one is raised to 400 and a
            // 1200-pixel one is capped at 1800. NeedsSharper compares later sizes against this
            // stored value.
            canvas.RequestedWidth = width;
            // Any image already shown stays up, veiled, until the new result arrives.
            canvas.SetLoading(Path.GetFileName(file));
            UpdateNav();

            var worker = new Thread(delegate()
            {
                Image img = null;
                int count = 0;
                string error = null;
                // An exception from Render becomes the message shown in place of the page.
                try { img = Render(file, want, width, out count); }
                catch (Exception ex) { error = ex.Message; }

                try
                {
                    BeginInvoke(new Action(delegate()
                    {
                        // A newer Load or Show(null) has run since this render began, so its image
                        // is dropped and disposed here.
                        if (id != request) { if (img != null) img.Dispose(); return; }
                        pageCount = count;
                        if (img != null) canvas.SetImage(img);
                        else canvas.SetMessage("\uE8A5", error ?? "No preview available");
                        UpdateNav();
                    }));
                }
                catch { if (img != null) img.Dispose(); }
            });
            // A background thread, so an unfinished render does not keep the process alive on
            // exit.
            worker.IsBackground = true;
            worker.Name = "preview";
            worker.Start();
        }

        // Runs on a background thread. Returns one still frame of the file.
        static Image Render(string file, int index, int width, out int count)
        {
            // Starts at 0, so files that fail before decoding report no pages.
            count = 0;
            if (!File.Exists(file)) throw new Exception("File not found");
            string ext = Path.GetExtension(file).ToLowerInvariant();

            if (ext == ".pdf")
            {
                try { return PdfInfo.RenderPage(file, index, width, out count); }
                catch (Exception ex)
                {
                    // Unwraps an AggregateException so the message names the inner cause. A cause
                    // "Bad header." becomes "No preview (Bad header).".
                    var cause = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
                    throw new Exception("No preview (" + cause.Message.Trim().TrimEnd('.') + ").\nIt can still print.");
                }
            }

            // Only these extensions are decoded here. Others get a message naming the extension,
            // so a .docx gives "No preview for DOCX files.".
            if (Array.IndexOf(new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" }, ext) < 0)
                throw new Exception("No preview for " + ext.TrimStart('.').ToUpperInvariant() + " files.\nIt prints with the program installed for it.");

            // FileShare.ReadWrite lets the file open even while another program has it open for
            // writing.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var src = Image.FromStream(fs))
            {
                count = 1;
                try
                {
                    // GIFs skip frame selection and always count as one page. Other formats page
                    // through the frames of their first frame dimension, such as multi-page TIFFs.
                    if (!src.RawFormat.Equals(ImageFormat.Gif))
                    {
                        var dim = new FrameDimension(src.FrameDimensionsList[0]);
                        count = src.GetFrameCount(dim);
                        // The requested index is clamped to 0..count-1 before selecting the frame.
                        if (count > 1) src.SelectActiveFrame(dim, Math.Max(0, Math.Min(count - 1, index)));
                    }
                } catch { count = 1; }
                // EXIF orientation is applied only to single-frame images.
                if (count == 1) MainForm.ApplyExifOrientation(src);

                // With width 800, a 4000x3000 image gets scale min(1, 800/4000*1.4) = 0.28, giving
                // 1120x840. A 500x400 image would get 2.24, capped to 1, so it is never enlarged.
                float scale = Math.Min(1f, width / (float)Math.Max(src.Width, src.Height) * 1.4f);
                // Max(1, ...) keeps each side at least one pixel for extremely thin images.
                var bmp = new Bitmap(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale)));
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, bmp.Width, bmp.Height);
                }
                // The returned copy outlives the stream and source image, which are disposed on
                // return.
                return bmp;
            }
        }

        void UpdateNav()
        {
            prevBtn.Enabled = path != null && page > 0;
            nextBtn.Enabled = path != null && page < pageCount - 1;
            openBtn.Enabled = path != null;
            // With page 0 and pageCount 3 the label reads "Page 1 of 3". It stays empty until a
            // count is known.
            pageLabel.Text = path == null ? "" : (pageCount > 0 ? "Page " + (page + 1) + " of " + pageCount : "");
        }

        void OpenFile()
        {
            if (path == null) return;
            // Hands the path to Process.Start. The returned Process, if any, is disposed at once
            // because nothing tracks it.
            try { using (Process.Start(path)) { } }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not open the file:\n" + ex.Message, "ZALNETEC-Batch Printer");
            }
        }
    }

    /// <summary>
    /// Owns at most one image and disposes it when it is replaced or the control is disposed. A
    /// caller must not use an image after passing it to SetImage.
    /// </summary>
    class PreviewCanvas : Control
    {
        Image img;
        string glyph, message;
        bool loading;
        /// <summary>
        /// Width in pixels the current image was rendered for, set by the pane before each render.
        /// </summary>
        public int RequestedWidth;

        public PreviewCanvas()
        {
            // User paint with double buffering avoids flicker, and ResizeRedraw repaints the
            // centred page on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Soft;
        }

        /// <summary>
        /// True once twice the width exceeds 1.3 times the requested width. With RequestedWidth
        /// 800, a width of 521 gives 1042 &gt; 1040.
        /// </summary>
        public bool NeedsSharper { get { return img != null && Width * 2 > RequestedWidth * 1.3; } }

        public void SetImage(Image i) { Replace(i); message = null; loading = false; Invalidate(); }
        public void SetMessage(string g, string m) { Replace(null); glyph = g; message = m; loading = false; Invalidate(); }
        public void SetLoading(string name)
        {
            loading = true;
            // The loading message appears only when there is no image. Otherwise OnPaint veils the
            // existing page.
            if (img == null) { glyph = "\uE895"; message = "Loading preview..."; }
            Invalidate();
        }

        /// <summary>
        /// The ReferenceEquals check stops a SetImage call with the image already held from
        /// disposing it.
        /// </summary>
        void Replace(Image i) { if (img != null && !ReferenceEquals(img, i)) img.Dispose(); img = i; }
        protected override void Dispose(bool disposing) { if (disposing) Replace(null); base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset keeps the antialiased rounded edge inside the control.
            var panel = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, Theme.Soft, panel, Theme.S(10));

            if (img != null)
            {
                int pad = Theme.S(16);
                // Fits the whole image inside the padded area, keeping its aspect ratio. The
                // smaller of the two ratios wins.
                float scale = Math.Min((Width - 2 * pad) / (float)img.Width,
                                       (Height - 2 * pad) / (float)img.Height);
                // A canvas smaller than its margins gives a zero or negative scale, so only the
                // background is drawn.
                if (scale <= 0) return;
                float w = img.Width * scale, h = img.Height * scale;
                float x = (Width - w) / 2f, y = (Height - h) / 2f;

                // Four translucent rectangles, each one step larger, overlap into a soft shadow
                // that is darker in the middle and offset down and right.
                for (int d = 4; d >= 1; d--)
                    using (var sh = new SolidBrush(Color.FromArgb(10, 20, 24, 60)))
                        g.FillRectangle(sh, x - d + Theme.S(2), y - d + Theme.S(4), w + 2 * d, h + 2 * d);

                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The white fill shows through transparent areas, so they read as paper.
                g.FillRectangle(Brushes.White, x, y, w, h);
                g.DrawImage(img, x, y, w, h);
                using (var p = new Pen(Theme.Border)) g.DrawRectangle(p, x, y, w, h);
                // While a new render is pending, a translucent white layer dims the old page.
                if (loading)
                    using (var veil = new SolidBrush(Color.FromArgb(90, 255, 255, 255)))
                        g.FillRectangle(veil, x, y, w, h);
                return;
            }

            // The glyph circle sits just above the vertical centre, with the wrapped message below
            // it.
            var gcr = new Rectangle((Width - Theme.S(56)) / 2, Height / 2 - Theme.S(60), Theme.S(56), Theme.S(56));
            using (var b = new SolidBrush(Theme.AccentLight)) g.FillEllipse(b, gcr);
            Theme.Glyph(g, glyph, 18f, Theme.Accent, gcr);
            TextRenderer.DrawText(g, message ?? "", Theme.Font(9.5f),
                new Rectangle(Theme.S(14), gcr.Bottom + Theme.S(12), Width - Theme.S(28), Theme.S(80)),
                Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }
}
