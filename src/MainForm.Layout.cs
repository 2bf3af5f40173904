/*
 * Builds the main window's whole control tree in code and connects each control's events to
 * MainForm methods that print, pause, stop, reorder, filter, preview and open external windows.
 * BuildUI creates the header, footer, activity log, right-hand settings column and central files
 * area, and calls BuildFilesCard and the card builders for the right column. The controls it
 * creates are kept in MainForm fields such as list, logBox, statusLabel, progress, printerBox and
 * the action buttons, so other methods can update them later. Docking depends on the order
 * controls are added, so several Add and BringToFront calls must stay in their current order.
 * BuildPrinterCard runs before BuildDuplexCard, which is why the printer selection handler checks
 * duplexBox for null.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace BatchPrinter
{
    internal partial class MainForm : Form
    {
        // ============================================================== UI
        private void BuildUI()
        {
            // Colours are set on the form first so child controls that do not set their own
            // colours use these themed values.
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;

            // ---- header bar -----------------------------------------------
            var header = new HeaderBar { Dock = DockStyle.Top, Height = S(76) };

            // Docked right and auto-sized, this strip grows to fit its five controls and stays
            // against the header's right edge, left to right in the order they are added below.
            var tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Color.Transparent,
                Padding = new Padding(0, S(20), S(16), 0)
            };
            // The pills are clickable status badges; Cursors.Hand marks them as clickable, since
            // they do not look like buttons.
            printerPill = new Pill { Glyph = "\uE749", Margin = new Padding(S(4), S(2), S(4), 0), Cursor = Cursors.Hand };
            licensePill = new Pill { Glyph = "\uE8D7", Margin = new Padding(S(4), S(2), S(10), 0), Cursor = Cursors.Hand };
            // Both the license pill and the License button call ShowLicense, so the same dialog
            // opens from either control.
            printerPill.Click += (s, e) => OpenQueue();
            licensePill.Click += (s, e) => ShowLicense();
            tips.SetToolTip(printerPill, "Selected printer - click to open its print queue");
            tips.SetToolTip(licensePill, "License - click for details");
            helpBtn = new FlatButton("Help", "\uE897", BtnKind.OnDark) { AutoSize = true, Margin = new Padding(S(3), 0, S(3), 0) };
            licenseBtn = new FlatButton("License", "\uE8D7", BtnKind.OnDark) { AutoSize = true, Margin = new Padding(S(3), 0, S(3), 0) };
            aboutBtn = new FlatButton("About", "\uE946", BtnKind.OnDark) { AutoSize = true, Margin = new Padding(S(3), 0, 0, 0) };
            helpBtn.Click += (s, e) => ShowHelp();
            licenseBtn.Click += (s, e) => ShowLicense();
            aboutBtn.Click += (s, e) => ShowAbout();
            // The AddRange order sets the left-to-right order inside the flow panel.
            tools.Controls.AddRange(new Control[] { printerPill, licensePill, helpBtn, licenseBtn, aboutBtn });
            header.Controls.Add(tools);

            // ---- footer ---------------------------------------------------
            var footer = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = S(30), ColumnCount = 2, BackColor = Theme.Bg,
                Padding = new Padding(S(16), 0, S(12), 0)
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var copy = new Label
            {
                AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Font(8.5f), Anchor = AnchorStyles.Left,
                Text = "ZALNETEC-Batch Printer 2.2.0   © 2026 ZALNETEC   Free for personal use"
            };
            // Anchored right inside the auto-sized column, this flow panel keeps the viewer label,
            // locate button and download link together at the footer's right edge.
            var right = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new Padding(0) };
            sumatraLabel = new Label { AutoSize = true, Font = Theme.Font(8.5f), Margin = new Padding(0, S(7), S(6), 0) };
            sumatraBtn = new FlatButton("Locate SumatraPDF...", null, BtnKind.Ghost)
            {
                AutoSize = true, Font = Theme.Font(8.5f), Height = S(26), Margin = new Padding(0, S(2), 0, 0)
            };
            sumatraBtn.Click += (s, e) => BrowseSumatra();
            // The link sits beside the locate button so the viewer can be downloaded when it has
            // not been installed yet.
            downloadLink = new LinkLabel
            {
                Text = "Download SumatraPDF", AutoSize = true, Font = Theme.Font(8.5f),
                Margin = new Padding(S(4), S(7), 0, 0), LinkColor = Theme.Accent
            };
            downloadLink.LinkClicked += (s, e) => OpenUrl("https://www.sumatrapdfreader.org/download-free-pdf-viewer");
            right.Controls.AddRange(new Control[] { sumatraLabel, sumatraBtn, downloadLink });
            footer.Controls.Add(copy, 0, 0);
            footer.Controls.Add(right, 1, 0);

            // ---- log panel ------------------------------------------------
            logPanel = new Panel
            {
                Dock = DockStyle.Bottom, Height = S(160),
                Padding = new Padding(S(16), 0, S(16), S(4)), BackColor = Theme.Bg
            };
            // The rounded panel fills logPanel, and logPanel's padding leaves a margin around it
            // on the left, right and bottom.
            var logIn = new RoundPanel(Theme.LogBg)
            {
                Dock = DockStyle.Fill, Padding = new Padding(S(14), S(4), S(8), S(10))
            };
            // The title takes the stretching first column, and the auto-sized second column holds
            // the log buttons on the right.
            var logHead = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = S(38), ColumnCount = 2, BackColor = Theme.LogBg
            };
            logHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            logHead.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var logTitle = new Label
            {
                AutoSize = true, ForeColor = Color.White, Font = Theme.Semi(9.5f),
                Anchor = AnchorStyles.Left, Text = "Activity log", BackColor = Theme.LogBg
            };
            var logTools = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, BackColor = Theme.LogBg,
                Anchor = AnchorStyles.Right, Margin = new Padding(0)
            };
            logsBtn = new FlatButton("Logs folder", "\uE838", BtnKind.OnDark) { AutoSize = true, Font = Theme.Font(8.5f) };
            logsBtn.Click += (s, e) => OpenLogs();
            var logClear = new FlatButton("Clear", "\uE894", BtnKind.OnDark) { AutoSize = true, Font = Theme.Font(8.5f) };
            // Clear only empties the text box on screen; it does not touch the logs folder.
            logClear.Click += (s, e) => logBox.Clear();
            logToggleBtn = new FlatButton("Hide", "\uE70D", BtnKind.OnDark) { AutoSize = true, Font = Theme.Font(8.5f) };
            // The button flips the logOpen flag through SetLogOpen, so the button's state and the
            // panel's state are both changed in one place.
            logToggleBtn.Click += (s, e) => SetLogOpen(!logOpen);
            // One margin is set on all three buttons here so they stay evenly spaced.
            foreach (var b in new[] { logsBtn, logClear, logToggleBtn }) { b.Margin = new Padding(S(3), S(3), 0, 0); }
            logTools.Controls.AddRange(new Control[] { logsBtn, logClear, logToggleBtn });
            logHead.Controls.Add(logTitle, 0, 0);
            logHead.Controls.Add(logTools, 1, 0);
            // WordWrap is off and the font is monospaced, so each log entry stays on one line and
            // scrolls horizontally instead of wrapping.
            logBox = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                WordWrap = false, BorderStyle = BorderStyle.None, BackColor = Theme.LogBg, ForeColor = Theme.LogText,
                Font = new Font("Consolas", 9f)
            };
            logBody = new Panel { Dock = DockStyle.Fill, BackColor = Theme.LogBg };
            logBody.Controls.Add(logBox);
            // logBody (Fill) is added before logHead (Top). WinForms lays out docking from the end
            // of the Controls collection, so the header claims the top strip first and the body
            // fills what is left.
            logIn.Controls.Add(logBody);
            logIn.Controls.Add(logHead);
            logPanel.Controls.Add(logIn);

            // ---- right column ---------------------------------------------
            var rightColumn = new Panel { Dock = DockStyle.Right, Width = S(396), Padding = new Padding(0, S(16), S(16), S(12)), BackColor = Theme.Bg };
            // The action area is docked to the bottom of the right column, so the print buttons
            // stay visible while the cards above scroll.
            var actions = new Panel { Dock = DockStyle.Bottom, Height = S(118), BackColor = Theme.Bg, Padding = new Padding(0, S(10), 0, 0) };
            printBtn = new FlatButton("PRINT ALL", "\uE749", BtnKind.Big) { Dock = DockStyle.Top, Height = S(56) };
            // Passing false starts a normal run; the Reprint failed button passes true instead.
            printBtn.Click += (s, e) => StartPrinting(false);
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = S(44), ColumnCount = 3, BackColor = Theme.Bg, Margin = new Padding(0)
            };
            // Three equal 33.3 percent columns give Pause, Stop and Reprint failed the same width.
            for (int i = 0; i < 3; i++) { row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f)); }
            pauseBtn = new FlatButton("Pause", "\uE769", BtnKind.Warning) { Dock = DockStyle.Fill, Enabled = false, Margin = new Padding(0, S(4), S(4), 0) };
            pauseBtn.Click += (s, e) => TogglePause();
            stopBtn = new FlatButton("Stop", "\uE71A", BtnKind.Danger) { Dock = DockStyle.Fill, Enabled = false, Margin = new Padding(S(2), S(4), S(2), 0) };
            // Stop does not end the run at once. It sets cancel so the current file finishes and
            // the remaining files are skipped, as the status text and log entry say.
            stopBtn.Click += (s, e) =>
            {
                cancel = true;
                // paused is cleared together with cancel, so after Stop the two flags are never
                // both set.
                paused = false;
                // Both buttons are disabled so Stop cannot be pressed again and Pause cannot set
                // paused again while the run is winding down.
                stopBtn.Enabled = false;
                pauseBtn.Enabled = false;
                statusLabel.Text = "Stopping after the current file...";
                Log.Write("Stop pressed - finishing the current file, the rest will be skipped.");
            };
            retryBtn = new FlatButton("Reprint failed", "\uE8EE", BtnKind.Secondary) { Dock = DockStyle.Fill, Margin = new Padding(S(4), S(4), 0, 0) };
            retryBtn.Click += (s, e) => StartPrinting(true);
            tips.SetToolTip(pauseBtn, "Pause after the current file (click again to continue)");
            tips.SetToolTip(stopBtn, "Stop after the current file");
            tips.SetToolTip(retryBtn, "Send the failed and skipped files again");
            row.Controls.Add(pauseBtn, 0, 0);
            row.Controls.Add(stopBtn, 1, 0);
            row.Controls.Add(retryBtn, 2, 0);
            // row (Bottom) and printBtn (Top) dock to opposite edges, so the big button sits at
            // the top of the area and the three-button row at the bottom.
            actions.Controls.Add(row);
            actions.Controls.Add(printBtn);

            // AutoScroll on this fill panel shows a vertical scrollbar when the stacked cards are
            // taller than the space above the action buttons.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg };
            // The top-down flow panel stacks the cards without wrapping and sizes itself to them,
            // so the scroll panel knows how far to scroll.
            var stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                BackColor = Theme.Bg, Location = new Point(0, 0), Margin = new Padding(0)
            };
            // Card width is the column width minus its right padding, the vertical scrollbar width
            // and a further S(4). For example, if the S calls return 396, 16 and 4 and the
            // scrollbar is 17 pixels wide, each card is 359 pixels wide and never needs a
            // horizontal scrollbar.
            int cardWidth = S(396) - S(16) - SystemInformation.VerticalScrollBarWidth - S(4);
            // The printer card must be built before the duplex card, because the printer box's
            // change handler skips OnDuplexChanged while duplexBox is still null.
            stack.Controls.Add(BuildPrinterCard(cardWidth));
            stack.Controls.Add(BuildOptionsCard(cardWidth));
            stack.Controls.Add(BuildDuplexCard(cardWidth));
            scroll.Controls.Add(stack);
            rightColumn.Controls.Add(scroll);
            rightColumn.Controls.Add(actions);

            // ---- files card -----------------------------------------------
            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(16), S(16), S(14), S(12)), BackColor = Theme.Bg };
            // BuildFilesCard also assigns list, filterBox, statusLabel, progress and the other
            // file-pane fields that the rest of BuildUI and the handlers use.
            filesCard = BuildFilesCard();
            filesCard.Dock = DockStyle.Fill;

            // ---- preview (right of the card) -------------------------------
            previewCard = new Card("Preview", "\uE8FF");
            previewCard.Dock = DockStyle.Right;
            previewCard.Width = S(300);
            previewCard.Margin = new Padding(0);
            // The Card's own Body panel is hidden and the preview pane is added straight to the
            // card, so it fills the card instead of sitting in the Body layout.
            previewCard.Body.Visible = false;
            preview = new PreviewPane { Dock = DockStyle.Fill };
            previewCard.Controls.Add(preview);
            // The spacer is a S(14) gap between the files card and the preview card. It is a field
            // so it can be changed together with the preview card.
            previewSpacer = new Panel { Dock = DockStyle.Right, Width = S(14), BackColor = Theme.Bg };

            // previewCard is added last, so it docks first at the far right, the spacer docks to
            // its left, and the files card fills the rest.
            content.Controls.Add(filesCard);
            content.Controls.Add(previewSpacer);
            content.Controls.Add(previewCard);

            // header is added last, so it docks first and spans the full width; footer, log panel
            // and right column follow. BringToFront keeps content at the front of the collection,
            // so its Fill is laid out last and takes only the remaining centre.
            Controls.Add(content);
            Controls.Add(rightColumn);
            Controls.Add(logPanel);
            Controls.Add(footer);
            Controls.Add(header);
            content.BringToFront();

            // KeyPreview sends key presses to the form before the focused control, so OnShortcut
            // sees shortcuts such as Ctrl+O even when focus is in the list or filter box.
            KeyPreview = true;
            KeyDown += OnShortcut;
        }

        // ============================================================== Files pane
        private Card BuildFilesCard()
        {
            // The Card's Body is hidden and the toolbar, filter row, list and status are docked
            // straight onto the card. The S(46) top padding keeps them that far below the card's
            // top edge.
            var card = new Card("Files to print", "\uE8A5");
            card.Body.Visible = false;
            card.Padding = new Padding(S(14), S(46), S(14), S(12));

            // WrapContents is on, so on a narrow window the toolbar buttons wrap onto a second
            // line, and the auto-sized panel grows taller to fit.
            var tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Theme.Card,
                Margin = new Padding(0), Padding = new Padding(0, 0, 0, S(4))
            };
            // Tool creates each button, attaches its tooltip and click handler, and gives
            // icon-only buttons a fixed size.
            addFilesBtn = Tool("Add files", "\uE710", BtnKind.Primary, "Add files (Ctrl+O)", (s, e) => AddFilesDialog());
            addFolderBtn = Tool("Add folder", "\uE838", BtnKind.Secondary, "Add everything in a folder (Ctrl+Shift+O)", (s, e) => AddFolderDialog());
            removeBtn = Tool("Remove", "\uE74D", BtnKind.Secondary, "Remove the selected files from the list (Delete)", (s, e) => RemoveSelected());
            clearBtn = Tool("Clear", "\uE894", BtnKind.Secondary, "Remove all files from the list", (s, e) => ClearAll());
            // An empty caption gives an icon-only button. Passing -1 or 1 tells MoveSelected to
            // move the selection one row up or down.
            upBtn = Tool("", "\uE74A", BtnKind.Secondary, "Move the selected files up", (s, e) => MoveSelected(-1));
            downBtn = Tool("", "\uE74B", BtnKind.Secondary, "Move the selected files down", (s, e) => MoveSelected(1));
            sortBtn = Tool("Sort A-Z", "\uE8CB", BtnKind.Secondary, "Sort by file name (1, 2, 10 in number order)", (s, e) => SortByName());
            reverseBtn = Tool("Reverse", "\uE8AB", BtnKind.Secondary, "Reverse the order of the list", (s, e) => ReverseList());
            previewBtn = Tool("Preview", "\uE8FF", BtnKind.Ghost, "Show or hide the preview", (s, e) => SetPreviewOpen(!previewOpen));
            // Sep() creates a thin divider that separates the add, remove and reorder groups.
            tools.Controls.AddRange(new Control[] { addFilesBtn, addFolderBtn, Sep(), removeBtn, clearBtn, Sep(), upBtn, downBtn, sortBtn, reverseBtn, previewBtn });

            var filterRow = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = S(48), ColumnCount = 3, BackColor = Theme.Card,
                Padding = new Padding(0, 0, 0, S(4))
            };
            // A single 100 percent row lets the search box, mode box and toggle centre vertically
            // in the S(48) row.
            filterRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Left and right anchors stretch the search box across the first column, which takes
            // all the width the two auto-sized columns leave.
            filterSearch = new SearchBox("Filter by name, e.g.  invoice, receipt")
            {
                Height = S(36), Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(S(3), 0, S(8), 0)
            };
            // filterBox is the inner text box of the SearchBox, so other code can read the filter
            // text without knowing the SearchBox wrapper.
            filterBox = filterSearch.Box;
            // Re-apply the filter on every keystroke (recolours without rebuilding the list).
            filterBox.TextChanged += (s, e) => { list.Invalidate(); UpdateSummary(); };
            // DropDownList lets the user pick only FilterOnly or FilterSkip and not type free
            // text. Index 0 makes FilterOnly the starting mode.
            filterModeBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = S(170),
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, S(12), 0)
            };
            filterModeBox.Items.AddRange(new object[] { FilterOnly, FilterSkip });
            filterModeBox.SelectedIndex = 0;
            // Changing the mode repaints the list and recounts the summary, the same as typing in
            // the filter box.
            filterModeBox.SelectedIndexChanged += (s, e) => { list.Invalidate(); UpdateSummary(); };
            subfoldersBox = new Toggle("Subfolders too")
            {
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, S(4), 0)
            };
            tips.SetToolTip(subfoldersBox, "When adding a folder, also add the files in its subfolders");
            filterRow.Controls.Add(filterSearch, 0, 0);
            filterRow.Controls.Add(filterModeBox, 1, 0);
            filterRow.Controls.Add(subfoldersBox, 2, 0);

            // The status area has two rows: the status text and summary on top, and a progress bar
            // spanning both columns underneath.
            var status = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = S(58), ColumnCount = 2, RowCount = 2, BackColor = Theme.Card,
                Padding = new Padding(S(2), S(8), S(2), 0)
            };
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Absolute row heights of S(26) and S(16), plus the S(8) top padding, fill the panel's
            // S(58) height, so the layout does not move as the status text changes.
            status.RowStyles.Add(new RowStyle(SizeType.Absolute, S(26)));
            status.RowStyles.Add(new RowStyle(SizeType.Absolute, S(16)));
            // AutoEllipsis cuts off a long status message with an ellipsis instead of letting it
            // push the summary label out of view.
            statusLabel = new Label
            {
                Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Theme.Text, Font = Theme.Font(9.5f),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Drag files or folders onto the window, or use Add files / Add folder."
            };
            summaryLabel = new Label
            {
                AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Semi(9f),
                Anchor = AnchorStyles.Right, Margin = new Padding(S(10), S(5), 0, 0)
            };
            progress = new SmoothProgress { Dock = DockStyle.Fill, Margin = new Padding(0, S(4), 0, 0) };
            status.Controls.Add(statusLabel, 0, 0);
            status.Controls.Add(summaryLabel, 1, 0);
            status.Controls.Add(progress, 0, 1);
            status.SetColumnSpan(progress, 2);

            var listWrap = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = new Padding(0, S(6), 0, 0) };
            // An ImageList's image height sets the row height of a details-view ListView, so this
            // one-pixel-wide list gives rows S(38) tall without drawing any icons.
            list = new FileListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                BorderStyle = BorderStyle.None, OwnerDraw = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = Theme.Font(9.5f), ForeColor = Theme.Text, SmallImageList = new ImageList { ImageSize = new Size(1, S(38)) }
            };
            // Column positions here must match the indexes the drawing code uses, such as ColFile.
            list.Columns.Add("#", S(40));
            list.Columns.Add("File", S(300));
            list.Columns.Add("Pages", S(56), HorizontalAlignment.Center);
            list.Columns.Add("Status", S(210));
            list.Columns.Add("Folder", S(140));

            list.DrawColumnHeader += DrawListHeader;
            // Setting DrawDefault to false on DrawItem leaves all painting to DrawListCell, which
            // the list calls for each cell in details view.
            list.DrawItem += (s, e) => e.DrawDefault = false;
            list.DrawSubItem += DrawListCell;
            list.Resize += (s, e) => StretchLastColumn();
            // Changes to any column except ColFile re-run StretchLastColumn; changes to ColFile do
            // not.
            list.ColumnWidthChanged += (s, e) => { if (e.ColumnIndex != ColFile) { StretchLastColumn(); } }; // "File" stays elastic
            // Selection changes update the preview pane for the newly selected file.
            list.SelectedIndexChanged += (s, e) => ShowSelectedPreview();
            list.ItemDrag += (s, e) => DragRows();
            list.DoubleClick += (s, e) =>
            {
                var item = list.FocusedItem;
                if (item != null)
                {
                    // Process.Start opens the row's file with the program registered for its type;
                    // the using block releases the returned Process object at once.
                    try { using (Process.Start(Row(item).Path)) { } } catch { }
                }
            };
            list.KeyDown += (s, e) =>
            {
                // Delete is ignored while busy, so rows cannot be removed during a print run.
                if (e.KeyCode == Keys.Delete && !busy) { RemoveSelected(); }
                // Ctrl+A selects every row, whether or not it matches the current filter.
                if (e.Control && e.KeyCode == Keys.A) { foreach (ListViewItem it in list.Items) { it.Selected = true; } }
            };

            // The drop zone has its own Add files and Add folder buttons that open the same
            // dialogs as the toolbar.
            dropZone = new DropZone { Dock = DockStyle.Fill };
            dropZone.AddFiles.Click += (s, e) => AddFilesDialog();
            dropZone.AddFolder.Click += (s, e) => AddFolderDialog();
            listWrap.Controls.Add(list);
            listWrap.Controls.Add(dropZone);
            // The drop zone and the list both fill listWrap; BringToFront draws the drop zone over
            // the list whenever it is visible.
            dropZone.BringToFront();

            // listWrap is added first and brought to the front, so tools, filterRow and status
            // dock to their edges first and the list area fills the space between them.
            card.Controls.Add(listWrap);
            card.Controls.Add(status);
            card.Controls.Add(filterRow);
            card.Controls.Add(tools);
            listWrap.BringToFront();
            return card;
        }

        /// <summary>
        /// Each toolbar button gets the same font and margin, its click handler and its tooltip, so
        /// every call builds a button that is ready to add.
        /// </summary>
        private FlatButton Tool(string text, string glyph, BtnKind kind, string tip, EventHandler click)
        {
            var b = new FlatButton(text, glyph, kind)
            {
                AutoSize = true, Font = Theme.Semi(9f), Margin = new Padding(S(2), S(2), S(2), S(2))
            };
            // An empty caption marks an icon-only button. Auto-sizing is turned off and a fixed
            // S(36) by S(34) size matches the height of the captioned buttons.
            if (text == "")
            {
                b.AutoSize = false;
                b.Size = new Size(S(36), S(34));
            }
            b.Click += click;
            tips.SetToolTip(b, tip);
            return b;
        }

        /// <summary>
        /// Returns a one-pixel-wide, S(24)-tall vertical line in the border colour, with side
        /// margins that space the button groups apart.
        /// </summary>
        private Control Sep()
        {
            return new Panel { Width = 1, Height = S(24), BackColor = Theme.Border, Margin = new Padding(S(6), S(9), S(6), 0) };
        }

        // ============================================================== Printer pane
        private Card BuildPrinterCard(int width)
        {
            var card = new Card("Printer", "\uE749");
            printerBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Changing printer updates the status and paper info. The duplex check runs only once
            // duplexBox exists, because BuildUI builds this card before the duplex card.
            printerBox.SelectedIndexChanged += (s, e) => { UpdatePrinterStatus(); UpdatePaperInfo(); if (duplexBox != null) { OnDuplexChanged(); } };
            card.Full(printerBox);

            // An auto-sized label with a maximum width wraps long status text onto more lines
            // instead of growing past the card, which is width less S(40).
            printerStatusLabel = new Label { AutoSize = true, Font = Theme.Semi(9f), MaximumSize = new Size(width - S(40), 0) };
            card.Full(printerStatusLabel);

            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Theme.Card, Margin = new Padding(0, S(2), 0, 0) };
            refreshPrintersBtn = new FlatButton("Refresh", "\uE72C", BtnKind.Ghost) { AutoSize = true, Font = Theme.Font(9f), Margin = new Padding(0, 0, S(2), 0) };
            // LoadPrinters gets the name of the printer selected now, or null if none is selected,
            // when it reloads the list.
            refreshPrintersBtn.Click += (s, e) => LoadPrinters((string)printerBox.SelectedItem);
            queueBtn = new FlatButton("Queue", "\uE8FD", BtnKind.Ghost) { AutoSize = true, Font = Theme.Font(9f), Margin = new Padding(0, 0, S(2), 0) };
            queueBtn.Click += (s, e) => OpenQueue();
            addPrinterBtn = new FlatButton("Add printer", "\uE710", BtnKind.Ghost) { AutoSize = true, Font = Theme.Font(9f), Margin = new Padding(0) };
            addPrinterBtn.Click += (s, e) => OpenPrinterSettings();
            tips.SetToolTip(refreshPrintersBtn, "Look for printers again");
            tips.SetToolTip(queueBtn, "Open the Windows print queue of this printer");
            tips.SetToolTip(addPrinterBtn, "Open Windows printer settings");
            row.Controls.AddRange(new Control[] { refreshPrintersBtn, queueBtn, addPrinterBtn });
            card.Full(row);
            // SetWidth fixes the card to the width BuildUI worked out, so it fits the scrolling
            // column without horizontal scrolling.
            card.SetWidth(width);
            return card;
        }
    }
}
