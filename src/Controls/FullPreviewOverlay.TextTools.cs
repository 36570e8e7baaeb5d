using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NiceExplorer.Services;
using ICSharpCode.AvalonEdit.Document;

namespace NiceExplorer.Controls;

// Balloon comic editing on the expanded preview: select / move the balloon or drag
// its tail; double-click on empty space adds a balloon with focus in its text.
// They live as vectors, not baked into the bitmap: RenderBalloons bakes them for
// Save / print of the image / sharing a copy.
//
// Chapters (Markdown '#' headings) of the expanded editor: colour shaded by level +
// a "Chapters" menu to jump straight to that line.
//
// Text & code tools in the expanded editor: toolbar based on the mode, 'check',
// re-indent of the edited selection/file, CSV editing.
public partial class FullPreviewOverlay
{
    void BalloonMouseDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(ImgHost);
        var (hit, onTail) = HitBalloon(p);
        if (hit == null)
        {
            // double-click on empty space = new balloon with text (edit right away)
            if (e.ClickCount == 2) AddBalloon(HostToImage(p)); else SelectBalloon(null);
            e.Handled = true; return;
        }
        // The balloon is only re-selected when it is a different one, so pressing on the current
        // balloon keeps its selection state.
        if (hit != BalloonView.Selected) SelectBalloon(hit);
        balloonDrag = onTail ? BalloonDrag.Tip : BalloonDrag.Move;
        balloonGrab = HostToImage(p);
        balloonOrigCenter = hit.Center; balloonOrigTip = hit.Tip;
        balloonDragging = true; ImgHost.CaptureMouse();
        // A double-click on an existing balloon starts a drag and also puts its text into edit
        // mode.
        if (e.ClickCount == 2) { BalloonText.Focus(); BalloonText.SelectAll(); }
        e.Handled = true;
    }

    void BalloonMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(ImgHost);
        if (!balloonDragging)
        {
            var (hit, tail) = HitBalloon(p);
            ImgHost.Cursor = tail ? Cursors.Cross : hit != null ? Cursors.SizeAll : Cursors.Arrow;
            return;
        }
        var b = BalloonView.Selected; if (b == null) return;
        var ip = HostToImage(p);
        // Using at least 1 avoids a zero-sized range while the image size is not yet known.
        double w = Math.Max(1, curPixelW), h = Math.Max(1, curPixelH);
        if (balloonDrag == BalloonDrag.Tip)
        {
            b.Tip = new Point(Math.Clamp(ip.X, 0, w), Math.Clamp(ip.Y, 0, h));
        }
        else
        {
            var d = ip - balloonGrab;
            // keep both the centre and the tip inside the image
            double dx = Math.Clamp(d.X, -Math.Min(balloonOrigCenter.X, balloonOrigTip.X), w - Math.Max(balloonOrigCenter.X, balloonOrigTip.X));
            double dy = Math.Clamp(d.Y, -Math.Min(balloonOrigCenter.Y, balloonOrigTip.Y), h - Math.Max(balloonOrigCenter.Y, balloonOrigTip.Y));
            b.Center = new Point(balloonOrigCenter.X + dx, balloonOrigCenter.Y + dy);
            b.Tip = new Point(balloonOrigTip.X + dx, balloonOrigTip.Y + dy);
        }
        SetImgDirty(true);
        SyncBalloonView();
    }

    void BalloonMouseUp()
    {
        balloonDragging = false; balloonDrag = BalloonDrag.None;
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
    }

    // image + balloons rendered at pixel actual size (handles and selection are overlay
    // only: never recorded here)
    BitmapSource RenderBalloons(BitmapSource src)
    {
        int w = src.PixelWidth, h = src.PixelHeight;
        // This is the ratio of real pixels to the displayed width. For example, a 2000 px wide
        // image shown 500 px wide gives s = 4, so the balloons are drawn four times larger.
        double s = curPixelW > 0 ? w / curPixelW : 1; // screen px -> image px
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(src, new Rect(0, 0, w, h));
            foreach (var b in BalloonView.Items) BalloonArt.Draw(dc, b, s, 1);
        }
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }

    // before Save / print / sharing: make the vector balloons bitmap again, so each path
    // only handles the image (and doesn't duplicate the balloons)
    void BakeBalloons()
    {
        if (!HasBalloons || imgWork == null) return;
        var merged = RenderBalloons(imgWork);
        // The balloons must be cleared before SetWork. Otherwise the merged bitmap would be shown
        // with the same vector balloons still drawn on top of it.
        ClearBalloons();              // before SetWork: no longer keep vectors as overlay
        SetWork(merged);
    }

    static bool IsMarkdownLike(string? path)
    {
        if (path == null) return false;
        // A file with no extension is treated as Markdown-like, so it can get chapters.
        return Path.GetExtension(path).ToLowerInvariant() is ".md" or ".markdown" or ".mdx" or ".txt" or ".text" or "";
    }

    void InitChapters()
    {
        Editor.TextArea.TextView.LineTransformers.Add(new HeadingColorizer(line =>
            headingLevels.TryGetValue(line, out int l) ? l : 0));
        // recompute when the editor shows up, and with a debounce while typing
        Editor.IsVisibleChanged += (_, _) => ScheduleChapters(0);
        Editor.TextChanged += (_, _) => ScheduleChapters(500);
    }

    void ScheduleChapters(int ms)
    {
        chapterTimer ??= new DispatcherTimer();
        chapterTimer.Stop();
        // A delay of 0 becomes 1 ms, so a refresh on visibility change still goes through the
        // dispatcher and runs after the layout.
        chapterTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, ms));
        // Removing the handler before adding it keeps exactly one Tick subscription, however many
        // times ScheduleChapters runs.
        chapterTimer.Tick -= ChapterTick;
        chapterTimer.Tick += ChapterTick;
        chapterTimer.Start();
    }

    void ChapterTick(object? s, EventArgs e) { chapterTimer?.Stop(); RefreshChapters(); }

    void RefreshChapters()
    {
        chapters = new List<Chapter>();
        if (Editor.IsVisible && Editor.Document != null && IsMarkdownLike(CurrentImagePath))
        {
            bool fence = false;
            foreach (var line in Editor.Document.Lines)
            {
                string t = Editor.Document.GetText(line.Offset, line.Length);
                string trim = t.TrimStart();
                // A line opening or closing a ``` or ~~~ fence toggles the state. '#' lines inside
                // a fence are code, not chapters.
                if (trim.StartsWith("```") || trim.StartsWith("~~~")) { fence = !fence; continue; }
                if (fence) continue;
                var m = HeadingRx.Match(t);
                if (m.Success) chapters.Add(new Chapter(line.LineNumber, m.Groups[1].Length, m.Groups[2].Value.Trim()));
            }
        }
        ChapterRow.Visibility = chapters.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        var levels = chapters.ToDictionary(c => c.Line, c => c.Level);
        // The editor is redrawn only when some heading line or level has changed. Typing that
        // leaves the headings alone causes no repaint.
        if (levels.Count != headingLevels.Count || levels.Any(kv => !headingLevels.TryGetValue(kv.Key, out int v) || v != kv.Value))
        {
            headingLevels = levels;
            Editor.TextArea.TextView.Redraw();
        }
    }

    void Chapters_Click(object sender, RoutedEventArgs e)
    {
        RefreshChapters();
        if (chapters.Count == 0) return;
        int topLine = 1;
        try { topLine = Editor.TextArea.TextView.GetDocumentLineByVisualTop(Editor.VerticalOffset)?.LineNumber ?? 1; }
        catch { }
        // The +1 lets a heading sitting just below the top visible line count as the current
        // chapter. The result is -1 when the view is above the first heading, and then no item
        // gets the check mark.
        int cur = chapters.FindLastIndex(c => c.Line <= topLine + 1);
        var menu = new ContextMenu { MaxHeight = 460 };
        int baseLevel = chapters.Min(c => c.Level);
        for (int k = 0; k < chapters.Count; k++)
        {
            var ch = chapters[k];
            int idx = k;
            var mi = new MenuItem
            {
                Header = (k == cur ? "✓ " : "   ") + new string(' ', 3 * (ch.Level - baseLevel)) + ch.Title,
                FontWeight = ch.Level == baseLevel ? FontWeights.SemiBold : FontWeights.Normal,
                ToolTip = LanguageManager.T("Riga") + " " + ch.Line,
            };
            mi.Click += (_, _) => GoToChapter(chapters[idx]);
            menu.Items.Add(mi);
        }
        PopupMenu.Show(menu, BtnChapters, PlacementMode.Top);
    }

    // Jump the editor to the chapter's line: caret at its start, line at the top.
    void GoToChapter(Chapter c)
    {
        try
        {
            // A chapter line past the end of the text, for example after deleting lines, is
            // clamped to the last line.
            var dl = Editor.Document.GetLineByNumber(Math.Min(c.Line, Editor.Document.LineCount));
            Editor.TextArea.Caret.Offset = dl.Offset;
            Editor.ScrollToVerticalOffset(Editor.TextArea.TextView.GetVisualTopByDocumentLine(dl.LineNumber));
            Editor.TextArea.Focus();
        }
        catch { }
    }

    // Show the right buttons for the current mode: Summarize / Read aloud on read-only
    // text, AI on the editor, Check/Format only on code, the HTML button on HTML.
    void UpdateTextToolbar()
    {
        string path = CurrentImagePath;
        bool codeLike = CodeTools.IsCodeFile(path);
        bool textMode = TextHost.IsVisible;          // text file in read-only mode (not editor)
        bool editing = Editor.IsVisible;             // Edit tab right here? (text or code)
        BtnSummarize.Visibility = textMode && !codeLike && path != null && SummaryText.CanSummarize(path)
            ? Visibility.Visible : Visibility.Collapsed;
        BtnReadAloud.Visibility = textMode && !codeLike && !viewerMode && path != null && ReadAloudDialog.CanRead(path)
            ? Visibility.Visible : Visibility.Collapsed;
        // 'AI editing' on plain-text documents; on code files the Check/Format buttons
        // take its place.
        BtnTextAi.Visibility = editing && !codeLike ? Visibility.Visible : Visibility.Collapsed;
        BtnAiHelp.Visibility = editing && editorEditable ? Visibility.Visible : Visibility.Collapsed;
        // HTML button: while editing or while HTML mode lives, only on editable HTML.
        BtnHtml.Visibility = (editing || htmlMode) && editorEditable && htmlLike ? Visibility.Visible : Visibility.Collapsed;
        BtnCheck.Visibility = BtnFormat.Visibility = editing && codeLike ? Visibility.Visible : Visibility.Collapsed;
    }

    string CurrentExt => Path.GetExtension(CurrentImagePath ?? "").ToLowerInvariant();

    async void Check_Click(object sender, RoutedEventArgs e)
    {
        if (Editor.Visibility != Visibility.Visible) return;
        bool sel = Editor.SelectionLength > 0;
        string text = sel ? Editor.SelectedText : Editor.Text;
        int firstLine = sel ? Editor.Document.GetLineByOffset(Editor.SelectionStart).LineNumber : 1;
        string name = Path.GetFileName(CurrentImagePath ?? "");
        // The last line number is the first line plus the number of newlines. For example, a
        // selection starting on line 10 that contains 2 newlines is reported as lines 10-12.
        string? scope = sel ? $"{LanguageManager.T("righe")} {firstLine}-{firstLine + text.Count(c => c == '\n')}" : null;
        BtnCheck.IsEnabled = false; var old = BtnCheck.Content; BtnCheck.Content = LanguageManager.T("Controllo...");
        try
        {
            var res = await CodeTools.CheckAsync(text, CurrentExt, firstLine, sel);
            var doc = Editor.Document;
            string srcOf(int ln) => ln >= 1 && ln <= doc.LineCount
                ? doc.GetText(doc.GetLineByNumber(ln).Offset, doc.GetLineByNumber(ln).Length).Trim() : "";
            new CodeCheckDialog(OwnerWindow, name, scope, res, GoToLine, srcOf,
                    // free explanation: open the sidebar chat and ask
                    msg => { NicyShared.Open = true; NicyShared.Panel.Ask(msg); })
                .Show();
        }
        catch (Exception ex) { LocMessageBox.Show(OwnerWindow, LanguageManager.T("Controllo non riuscito: ") + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { BtnCheck.IsEnabled = true; BtnCheck.Content = old; }
    }

    void GoToLine(int line)
    {
        try
        {
            var dl = Editor.Document.GetLineByNumber(Math.Max(1, Math.Min(line, Editor.Document.LineCount)));
            // Scrolling 80 units above the target line leaves some context visible over the
            // highlighted line. Out-of-range numbers are clamped to the first or last line.
            Editor.ScrollToVerticalOffset(Math.Max(0, Editor.TextArea.TextView.GetVisualTopByDocumentLine(dl.LineNumber) - 80));
            Editor.Select(dl.Offset, dl.Length);
            Editor.TextArea.Caret.Offset = dl.Offset;
        }
        catch { }
    }

    void Format_Click(object sender, RoutedEventArgs e)
    {
        if (Editor.Visibility != Visibility.Visible) return;
        if (!editorEditable) { LocMessageBox.Show(OwnerWindow, LanguageManager.T("Questo file non si puo' modificare."), "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var doc = Editor.Document;
        int selStart = Editor.SelectionStart, selLen = Editor.SelectionLength;
        int start, end;
        if (selLen > 0)
        {
            // whole lines covered by the selection
            var first = doc.GetLineByOffset(selStart);
            var last = doc.GetLineByOffset(selStart + selLen);
            // A selection that ends exactly at the start of a line does not include that line.
            // Without this step, selecting three full lines would re-indent a fourth.
            if (selStart + selLen == last.Offset && last.LineNumber > first.LineNumber) last = doc.GetLineByNumber(last.LineNumber - 1);
            start = first.Offset; end = last.EndOffset;
        }
        else { start = 0; end = doc.TextLength; }
        string chunk = doc.GetText(start, end - start);
        // base level: indentation already present on the first not-empty line of the selection
        int baseLevel = 0;
        if (selLen > 0)
            foreach (var l in chunk.Split('\n'))
                if (l.Trim().Length > 0)
                {
                    int tabs = 0, sp = 0;
                    foreach (char c in l) { if (c == '\t') tabs++; else if (c == ' ') sp++; else break; }
                    // Four spaces count as one level and leftover spaces are dropped. For example,
                    // 2 tabs plus 6 spaces gives level 3.
                    baseLevel = tabs + sp / 4;
                    break;
                }
        string formatted = CodeTools.Reindent(chunk, CurrentExt, baseLevel);
        // When nothing would change, the document is left alone, so the undo stack gets no entry.
        if (formatted == chunk) { LocMessageBox.Show(OwnerWindow, LanguageManager.T("I rientri sono gia' in ordine."), "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        doc.Replace(start, end - start, formatted);
        // The re-indented lines are re-selected, so Format can be run again on the same block.
        if (selLen > 0) Editor.Select(start, formatted.Length);
    }

    // ---- CSV editing (as a grid; save exports CSV back) ----
    // only files up to MaxEditableCsvBytes open as an editable table
    static bool CsvEditable(string path)
    {
        // A file that cannot be read for its size is treated as not editable.
        try { return new FileInfo(path).Length <= MaxEditableCsvBytes; }
        catch { return false; }
    }

    async Task LoadCsvTableAsync(string path, CancellationTokenSource cts)
    {
        try
        {
            // the parse leaves the UI thread
            var (rows, enc, delim, eol, trailing) = await Task.Run(() =>
            {
                var (text, enc) = ReadTextFile(path);
                // The delimiter is detected from the first line only, or from the whole text when
                // there is no line break.
                int d = text.IndexOfAny(new[] { '\r', '\n' });
                char delim = PreviewService.DetectDelimiter(d < 0 ? text : text[..d], Path.GetExtension(path));
                // If any CRLF appears anywhere in the file, CRLF is used for the whole export.
                return (ParseCsv(text, delim), enc, delim, text.Contains("\r\n") ? "\r\n" : "\n", text.EndsWith('\n'));
            }, cts.Token);
            // The Task.Run token only stops a task that has not started yet. A parse that finishes
            // after a newer file was opened must be dropped here.
            if (cts.IsCancellationRequested) return;
            // The table always has at least one column, even for an empty file. Rows shorter than
            // the widest row leave their extra cells empty.
            int cols = Math.Max(1, rows.Count == 0 ? 1 : rows.Max(r => r.Length));
            csvHeaders = new string[cols];
            // The first row only supplies the headers and is skipped when rows are added below. An
            // empty or missing header cell falls back to "Col n".
            for (int c = 0; c < cols; c++) csvHeaders[c] = rows.Count > 0 && c < rows[0].Length && rows[0][c].Length > 0 ? rows[0][c] : $"Col {c + 1}";
            var dt = new DataTable();
            for (int c = 0; c < cols; c++) dt.Columns.Add("c" + c, typeof(string));
            loadingTable = true;
            foreach (var r in rows.Skip(1))
            {
                var row = dt.NewRow();
                for (int c = 0; c < r.Length && c < cols; c++) row[c] = r[c];
                dt.Rows.Add(row);
            }
            // The loadingTable flag is already set and the Row handlers are attached only after
            // this point. Because of that, the rows added during load never mark the table dirty.
            dt.AcceptChanges();    // loaded data is not a change: Changed must mean "the user edited"
            loadingTable = false;
            dt.RowChanged += (s, e) => { if (!loadingTable) SetTableDirty(true); };
            dt.RowDeleted += (s, e) => { if (!loadingTable) SetTableDirty(true); };
            csvTable = dt; csvDelim = delim; csvEol = eol; csvTrailingNewline = trailing; csvEncoding = enc;
            tablePath = path; csvPath = path; rawText = null;
            tableEditable = true; tableMode = true; editorEditable = false;
            Editor.Visibility = Visibility.Collapsed; TextHost.Visibility = Visibility.Visible;
            // ItemsSource is reset first so the grid drops the old view before IsReadOnly and the
            // add/delete flags change.
            TableContent.ItemsSource = null;
            TableContent.IsReadOnly = false; TableContent.CanUserAddRows = true; TableContent.CanUserDeleteRows = true;
            TableContent.ItemsSource = dt.DefaultView;
            TableContent.Visibility = Visibility.Visible;
            // switching between text and table = ToggleButton; the table gets find back
            ToggleButton.Content = LanguageManager.T("Testo"); ToggleButton.Visibility = Visibility.Visible;
            BtnSearch.Visibility = Visibility.Visible; SearchBar.Visibility = Visibility.Collapsed;
            tableHitRow = tableHitCol = -1; SearchInfo.Text = ""; SetHighlight(null);
            EditorBar.Visibility = Visibility.Visible; SetTableDirty(false);
        }
        catch (OperationCanceledException) { /* replaced by another file: no error */ }
        catch (Exception ex) { TextHost.Visibility = Visibility.Visible; ShowReadOnlyText("Impossibile aprire " + Path.GetFileName(path) + ": " + ex.Message); }
    }

    void TableContent_LoadingRow(object sender, DataGridRowEventArgs e)
    {
        // Row header: a grip on the left and the row number
        var head = new Grid { Background = Brushes.Transparent };   // the whole area fires
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(11) });  // grip
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(MakeGrip("▶", "Seleziona tutta la riga", null));
        var num = new TextBlock { Text = (e.Row.GetIndex() + 1).ToString(), Margin = new Thickness(5, 0, 5, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(num, 1);
        head.Children.Add(num);
        e.Row.Header = head;
    }

    // mini-grip of the table: shows its arrow and turns blue on hover; click runs
    // onClick, entering it runs onDragEnter
    Border MakeGrip(string arrow, string tip, Action? onClick, Action? onDragEnter = null)
    {
        var arrowText = new TextBlock { Text = arrow, FontSize = 8, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Hidden, IsHitTestVisible = false };
        var b = new Border { Background = GripBrush, Cursor = Cursors.Hand, ToolTip = tip, Child = arrowText };
        b.MouseEnter += (s, e) => { arrowText.Visibility = Visibility.Visible; b.Background = new SolidColorBrush(Color.FromRgb(58, 134, 255)); };
        b.MouseLeave += (s, e) => { arrowText.Visibility = Visibility.Hidden; b.Background = GripBrush; };
        if (onClick != null) b.MouseLeftButtonDown += (s, e) => { onClick(); e.Handled = true; };
        // The callback runs on mouse enter, so dragging across several grips with the button held
        // reaches each one in turn.
        if (onDragEnter != null) b.MouseEnter += (s, e) => onDragEnter();
        return b;
    }

    // theme's LineBrush, dark grey as a fallback
    Brush GripBrush => TryFindResource("LineBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(59, 63, 72));

    void SelectColumns(DataGridColumn from, DataGridColumn to)
    {
        TableContent.Focus();
        int a = TableContent.Columns.IndexOf(from), b = TableContent.Columns.IndexOf(to);
        if (a < 0 || b < 0) return;
        // Columns are selected the same way whichever direction the drag went.
        if (a > b) { (a, b) = (b, a); }
        var cells = new List<DataGridCellInfo>();
        foreach (var item in TableContent.Items)
            if (item != System.Windows.Data.CollectionView.NewItemPlaceholder)
                for (int k = a; k <= b; k++) cells.Add(new DataGridCellInfo(item, TableContent.Columns[k]));
        TableContent.SelectedCells.Clear();
        foreach (var c in cells) TableContent.SelectedCells.Add(c);
    }
}
