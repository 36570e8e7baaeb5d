/*
 * Collects video files in an ordered list that the user can extend, reorder and prune, then passes
 * their paths with a chosen width and quality to VideoMerger.MergeAsync to write a single MP4. The
 * items list is the single source of truth, and every change to it ends in Rebuild, which
 * regenerates all rows, refills the width menu and recomputes the summary and whether the create
 * button is enabled. Files are added at once with only their byte size, and LoadInfoAsync then
 * fills in duration, size, fps and a thumbnail in the background before rebuilding again. While a
 * merge runs, busy blocks edits, and closing the window cancels the merge through cts.
 */
using NiceExplorer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace NiceExplorer.Controls;

/// <summary>Unisce piu video in un file MP4 unico, nell'ordine dell'elenco.</summary>
internal sealed class VideoMergeDialog : Window
{
    /// <summary>
    /// Compared case-insensitively by IsVideoFile, and also joined into the open dialog filter as
    /// "*.mp4;*.m4v;...".
    /// </summary>
    static readonly string[] Extensions = { ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".mpg", ".mpeg", ".3gp", ".mts", ".m2ts" };
    /// <summary>
    /// Example: if the first video is 1280 wide, FillWidths offers only 854 and 640, because equal
    /// or larger widths are skipped.
    /// </summary>
    static readonly int[] AbsoluteWidths = { 1920, 1280, 854, 640 };   // le larghezze standard, solo se piu' strette del primo

    /// <summary>Apre la finestra; <paramref name="created"/> riceve il percorso del video creato,
    /// <paramref name="reveal"/> lo mostra nella cartella.</summary>
    public static void Show(Window owner, IEnumerable<string> files, Action<string> created, Action<string>? reveal = null)
        => new VideoMergeDialog(owner, files, created, reveal).Show();

    /// <summary>
    /// Checks only the extension, not the contents: "clip.MP4" passes, and a file with no extension
    /// fails because GetExtension returns an empty string.
    /// </summary>
    public static bool IsVideoFile(string path)
        => Extensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The list order is the order in the merged video, and row i in listPanel is built from
    /// items[i].
    /// </summary>
    readonly List<Item> items = new();
    readonly Action<string> onCreated;
    readonly Action<string>? reveal;

    readonly StackPanel listPanel = new();
    readonly ScrollViewer scroll;
    readonly TextBlock emptyHint = new() { Text = "Nessun video. Trascina qui i video da unire oppure premi \"Aggiungi video...\".",
        Foreground = DlgUi.Dim, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20) };
    readonly ComboBox widthBox = new() { Width = 250 };
    readonly Slider qualityBox = new() { Minimum = 1, Maximum = 100, Value = 80, Width = 180, SmallChange = 1, LargeChange = 10, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock qualityText = new() { Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), MinWidth = 150 };
    readonly TextBlock summary = new() { Foreground = DlgUi.Text, FontWeight = FontWeights.SemiBold, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBlock warn = new() { Foreground = Brushes.Orange, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100, Height = 6, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    readonly TextBlock status = new() { Foreground = DlgUi.Dim, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    readonly Button add, go, close, show;

    /// <summary>
    /// Exists only while a merge runs. The finally block of CreateAsync disposes it and sets it to
    /// null, and Closing cancels it if present.
    /// </summary>
    CancellationTokenSource? cts;
    /// <summary>
    /// True for the whole of CreateAsync. Adding, dropping, moving, removing and row dragging are
    /// ignored, and UpdateSummary leaves the create button as CreateAsync set it.
    /// </summary>
    bool busy;
    /// <summary>
    /// Raised while FillWidths clears and refills widthBox, so the SelectionChanged handler does
    /// not recompute the summary against a half-built menu.
    /// </summary>
    bool fillingWidth;
    /// <summary>
    /// The path returned by the last successful merge, opened by the show button and cleared when a
    /// new merge starts.
    /// </summary>
    string? lastFile;
    Point dragStart;
    /// <summary>
    /// Armed by a press on a row and cleared on release or when a drag actually starts, so only the
    /// pressed row can begin a drag.
    /// </summary>
    Item? dragCandidate;
    /// <summary>
    /// Parallel to widthBox.Items: menu entry i maps to widthValues[i], and entry 0 always holds 0.
    /// </summary>
    readonly List<int> widthValues = new();      // la larghezza (0 = come il primo video) della voce scelta in widthBox

    VideoMergeDialog(Window owner, IEnumerable<string> files, Action<string> created, Action<string>? revealFile)
    {
        onCreated = created; reveal = revealFile;
        var frame = FileToolUi.Frame(owner, "Unisci video", 820, 720);
        Title = frame.Title; Width = frame.Width; Height = frame.Height; MinWidth = 640; MinHeight = 520;
        ShowInTaskbar = false; Owner = owner; WindowStartupLocation = frame.WindowStartupLocation;
        Background = DlgUi.Bg1; Foreground = DlgUi.Text;

        var root = new DockPanel { Margin = new Thickness(14) };
        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Bottom is docked first, so it sits at the very bottom, and prefs, docked to the bottom
        // later, stacks above it. The list border is added last and fills the space left over.
        DockPanel.SetDock(bottom, Dock.Bottom);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        add = FileToolUi.Btn("Aggiungi video...", 150);
        go = FileToolUi.Btn("Crea il video unito", 170); go.FontWeight = FontWeights.SemiBold; go.IsEnabled = false;
        close = FileToolUi.Btn("Chiudi", 100);
        show = FileToolUi.Btn("Mostra il video nella cartella", 210); show.Visibility = Visibility.Collapsed;
        actions.Children.Add(add); actions.Children.Add(go); actions.Children.Add(close); actions.Children.Add(show);
        bottom.Children.Add(actions);
        bottom.Children.Add(bar);
        bottom.Children.Add(status);
        root.Children.Add(bottom);
        var hint = new TextBlock { Text = "L'ordine dell'elenco e' l'ordine nel video finale. Trascina le righe per spostarle (o usa le frecce), la X toglie un video. Puoi trascinare altri video dentro questa finestra.",
            Foreground = DlgUi.Dim, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);
        // dimensione e qualita' del video finale, con la stima del peso
        var prefs = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(prefs, Dock.Bottom);
        var prefRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        prefRow.Children.Add(new TextBlock { Text = "Dimensione", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        prefRow.Children.Add(widthBox);
        prefRow.Children.Add(new TextBlock { Text = "Qualita'", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 6, 0) });
        prefRow.Children.Add(qualityBox);
        prefRow.Children.Add(qualityText);
        prefs.Children.Add(prefRow);
        prefs.Children.Add(summary);
        prefs.Children.Add(warn);
        root.Children.Add(prefs);

        // AllowDrop on the scroll area lets drops below the last row append at the end, because
        // its Drop handler passes items.Count as the index.
        scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = listPanel, AllowDrop = true };
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(12, 13, 16)),
            BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1),
            Child = new Grid
            {
                Children = { scroll, emptyHint }
            },
            MinHeight = 200
        };
        root.Children.Add(border);
        Content = root;

        scroll.DragOver += (_, e) =>
        {
            // Accepts both file drops from outside and row drags from this window.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        scroll.Drop += (_, e) => HandleDrop(e, items.Count);
        qualityBox.ValueChanged += (_, _) => UpdateSummary();
        // The guard avoids a summary recompute during FillWidths. Rebuild calls UpdateSummary
        // right after FillWidths anyway.
        widthBox.SelectionChanged += (_, _) => { if (!fillingWidth) UpdateSummary(); };
        add.Click += (_, _) => PickFiles();
        go.Click += async (_, _) => await CreateAsync();
        close.Click += (_, _) => Close();
        show.Click += (_, _) => { if (lastFile != null) reveal?.Invoke(lastFile); };
        // The merge sees the cancelled token and CreateAsync reports it as cancelled.
        Closing += (_, _) => cts?.Cancel();
        // FillWidths runs first so the menu already has its "same as the first video" entry.
        // AddFiles rebuilds only when it accepts something, so the final Rebuild covers an empty
        // start, showing the hint and disabling create.
        FillWidths();
        AddFiles(files, items.Count);
        Rebuild();
    }

    void PickFiles()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Aggiungi video",
            Multiselect = true,
            Filter = "Video|" + string.Join(";", Extensions.Select(x => "*" + x)) + "|Tutti i file|*.*"
        };
        // Starts in the folder of the last listed video. The catch ignores a path that
        // GetDirectoryName rejects.
        if (items.Count > 0) try { dlg.InitialDirectory = System.IO.Path.GetDirectoryName(items[^1].Path); } catch { }
        if (dlg.ShowDialog(this) == true)
            AddFiles(dlg.FileNames, items.Count);
    }

    /// <summary>
    /// index is an insertion position in the current list. For an internal row drag, the item is
    /// removed first and index is shifted back when the item came from above. Example with 4 rows:
    /// dragging row 0 onto the bottom half of row 2 gives index 3, which becomes 2 after removal,
    /// so the item lands just after the former row 2.
    /// </summary>
    void HandleDrop(DragEventArgs e, int index)
    {
        e.Handled = true;
        if (busy) return;
        if (e.Data.GetDataPresent(DragFormat) && e.Data.GetData(DragFormat) is Item it)
        {
            var from = items.IndexOf(it);
            // The dragged item is not in this list, so the drop is ignored.
            if (from < 0) return;
            items.RemoveAt(from);
            if (from < index) index--;
            items.Insert(Math.Clamp(index, 0, items.Count), it);
            Rebuild();
            return;
        }
        // Dropped folders expand to their direct files only, not subfolders, sorted by name.
        // Non-video files among them are counted as rejected by AddFiles.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            AddFiles(paths.SelectMany(p => Directory.Exists(p) ? SafeFiles(p) : new[] { p }), index);
    }

    static IEnumerable<string> SafeFiles(string dir)
    {
        // ToList forces the enumeration inside the try, so an unreadable folder yields an empty
        // result instead of an exception.
        try { return Directory.GetFiles(dir).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Inserts the accepted files as one block at the clamped index, keeping their input order. A
    /// missing file or one with a non-video extension only increments rejected.
    /// </summary>
    void AddFiles(IEnumerable<string> files, int index)
    {
        if (busy) return;
        var list = new List<Item>();
        int rejected = 0;
        foreach (var p in files)
        {
            if (!File.Exists(p) || !IsVideoFile(p)) { rejected++; continue; }
            // If the size cannot be read it stays 0.
            long sz = 0; try { sz = new FileInfo(p).Length; } catch { }
            list.Add(new Item { Path = p, Bytes = sz });
        }
        if (list.Count > 0)
        {
            items.InsertRange(Math.Clamp(index, 0, items.Count), list);
            Rebuild();
            // Each new item is probed concurrently and without awaiting. Each probe rebuilds the
            // list on its own when it finishes.
            foreach (var it in list) _ = LoadInfoAsync(it);
        }
        // The status line is changed only when something was rejected, so any earlier message
        // stays otherwise.
        if (rejected > 0) status.Text = rejected == 1 ? "Un file non e' un video e non e' stato aggiunto." : $"{rejected} file non sono video e non sono stati aggiunti.";
    }

    /// <summary>
    /// Always ends with Loaded set, whether the probe succeeded or not. Error is set when the video
    /// cannot be opened or reports 100 ms or less. A failed thumbnail only leaves Thumb null, and
    /// the row then shows "?".
    /// </summary>
    async Task LoadInfoAsync(Item it)
    {
        try
        {
            var src = await Services.VideoSource.OpenAsync(it.Path);
            it.Duration = src.Duration; it.W = src.Width; it.H = src.Height; it.Fps = src.Fps;
            try
            {
                // The frame is taken at half a second, or at half the duration for shorter clips:
                // a 0.6 s clip gives 0.3 s, and a 10 s clip gives 0.5 s.
                var png = await src.FrameAsync(TimeSpan.FromSeconds(Math.Min(0.5, src.Duration.TotalSeconds / 2)), 192);
                // OnLoad makes EndInit read the whole stream at once, and Freeze makes the bitmap
                // immutable so it can be used from any thread.
                var bmp = new BitmapImage(); bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = new MemoryStream(png); bmp.EndInit(); bmp.Freeze();
                it.Thumb = bmp;
            }
            catch { }
            if (it.Duration <= TimeSpan.FromMilliseconds(100)) it.Error = "durata non leggibile";
        }
        catch (Exception)
        {
            it.Error = "Windows non legge questo video (manca il codec)";
        }
        it.Loaded = true;
        // Rebuilds on the UI thread, and only if the item was not removed from the list while it
        // was being probed.
        Dispatcher.BeginInvoke(() => { if (items.Contains(it)) Rebuild(); });
    }

    /// <summary>
    /// delta is -1 or +1 from the arrow buttons. A move past either end is ignored.
    /// </summary>
    void Move(Item it, int delta)
    {
        if (busy) return;
        int from = items.IndexOf(it), to = from + delta;
        if (from < 0 || to < 0 || to >= items.Count) return;
        items.RemoveAt(from); items.Insert(to, it);
        Rebuild();
        // Deferred to Loaded priority so the rebuilt row is laid out before it is scrolled into
        // view.
        Dispatcher.BeginInvoke(() => { if (to < listPanel.Children.Count) (listPanel.Children[to] as FrameworkElement)?.BringIntoView(); }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void Remove(Item it)
    {
        if (busy) return;
        items.Remove(it);
        Rebuild();
    }

    /// <summary>
    /// Example: 3725 s gives "1:02:05" and 125 s gives "2:05". Minutes are zero-padded only when
    /// hours are shown.
    /// </summary>
    static string Fmt(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";

    /// <summary>
    /// Regenerates every row, so row numbers and arrow-button states stay correct after any change.
    /// Per-row visuals such as drag opacity or drop highlighting are not kept.
    /// </summary>
    void Rebuild()
    {
        listPanel.Children.Clear();
        emptyHint.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        for (int i = 0; i < items.Count; i++)
            listPanel.Children.Add(BuildRow(items[i], i));

        FillWidths();
        UpdateSummary();
    }

    /// <summary>
    /// Four columns: a 34-pixel row number, the thumbnail, the name and details filling the rest,
    /// and the buttons.
    /// </summary>
    FrameworkElement BuildRow(Item it, int index)
    {
        var border = new Border
        {
            Background = DlgUi.Bg3, BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 4, 6, 0), Padding = new Thickness(6), AllowDrop = true,
            Cursor = Cursors.SizeAll, ToolTip = it.Path   // si trascina per spostarlo nell'elenco
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new TextBlock { Text = (index + 1).ToString(), Foreground = DlgUi.Dim, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });

        // miniatura
        var thumb = new Border { Width = 96, Height = 54, Background = Brushes.Black, Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(thumb, 1);
        if (it.Thumb != null) thumb.Child = new System.Windows.Controls.Image { Source = it.Thumb, Stretch = Stretch.Uniform };
        else thumb.Child = new TextBlock { Text = it.Loaded ? "?" : "...", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(thumb);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 2);
        info.Children.Add(new TextBlock { Text = System.IO.Path.GetFileName(it.Path), Foreground = DlgUi.Text, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // Priority order is the error, then a loading note, then duration, size, fps and file
        // size.
        var detail = it.Error != null ? it.Error
            : !it.Loaded ? "Leggo il video..."
            : $"{Fmt(it.Duration)}  ·  {it.W} x {it.H}  ·  {it.Fps:0.##} fps  ·  {FileToolUi.Size(it.Bytes)}";
        info.Children.Add(new TextBlock { Text = detail, Foreground = it.Error != null ? Brushes.IndianRed : DlgUi.Dim, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
        grid.Children.Add(info);

        // The arrow cursor overrides the row's move cursor over the buttons.
        var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Arrow };
        Grid.SetColumn(btns, 3);
        // Up is disabled on the first row and down on the last.
        btns.Children.Add(Btn("▲", "Sposta su", index > 0, () => Move(it, -1)));
        btns.Children.Add(Btn("▼", "Sposta giu'", index < items.Count - 1, () => Move(it, 1)));
        btns.Children.Add(Btn("✕", "Togli dall'elenco", true, () => Remove(it)));
        grid.Children.Add(btns);

        border.Child = grid;

        // trascinamento: si prende da qualsiasi punto della riga (esclusi i pulsanti) e si
        // sposta muovendo il mouse fino a un'altra riga, sopra o sotto; si puo' anche rilasciarvi file dall'esplora risorse
        border.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A press that starts on a button must stay a click, so it does not arm a drag.
            if (IsInsideButton(e.OriginalSource as DependencyObject)) { dragCandidate = null; return; }
            dragStart = e.GetPosition(this);
            dragCandidate = it;
        };
        border.PreviewMouseLeftButtonUp += (_, _) => dragCandidate = null;
        border.PreviewMouseMove += (_, e) =>
        {
            if (busy || dragCandidate != it || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(this);
            // The drag starts only after the mouse has moved beyond the system drag threshold on
            // at least one axis.
            if (Math.Abs(p.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            dragCandidate = null;
            border.Opacity = 0.5;
            // DoDragDrop blocks until the drop ends. The drop usually rebuilds the list and
            // replaces this border, and finally restores opacity in any case.
            try { DragDrop.DoDragDrop(border, new DataObject(DragFormat, it), DragDropEffects.Move); }
            finally { border.Opacity = 1; }
        };
        border.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DragFormat) || e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
            // The top half means insert before this row and the bottom half means insert after it.
            // The thicker top or bottom border shows which.
            bool top = e.GetPosition(border).Y < border.ActualHeight / 2;
            border.BorderBrush = FileToolUi.Accent;
            border.BorderThickness = top ? new Thickness(1, 3, 1, 1) : new Thickness(1, 1, 1, 3);
            e.Handled = true;
        };
        border.DragLeave += (_, _) => { border.BorderBrush = DlgUi.Line; border.BorderThickness = new Thickness(1); };
        border.Drop += (_, e) =>
        {
            bool top = e.GetPosition(border).Y < border.ActualHeight / 2;
            border.BorderBrush = DlgUi.Line; border.BorderThickness = new Thickness(1);
            // Example: dropping on the bottom half of the row at position 2 inserts at 3. The
            // position is read from the list at drop time.
            HandleDrop(e, items.IndexOf(it) + (top ? 0 : 1));
        };
        return border;
    }

    // clic su un pulsante sopra una riga: quel clic non deve diventare il via di un trascinamento
    static bool IsInsideButton(DependencyObject? d)
    {
        // Visuals are walked through visual parents and other elements through logical parents,
        // because VisualTreeHelper.GetParent throws for non-visual content such as text runs.
        while (d != null)
        {
            if (d is System.Windows.Controls.Primitives.ButtonBase) return true;
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// A private data format that tells row drags apart from file drops. The payload is the Item
    /// instance itself.
    /// </summary>
    const string DragFormat = "NiceExplorer.VideoMergeRow";

    /// <summary>Riempie il menu delle larghezze con quelle che un video puo' davvero avere: nessun allargamento.</summary>
    void FillWidths()
    {
        // Based on the first listed video that has loaded without error and has a width, which can
        // be a later row while the first one is still loading.
        var first = items.FirstOrDefault(x => x.Loaded && x.Error == null && x.W > 0);
        int bw = first?.W ?? 0, bh = first?.H ?? 0;
        // The previous choice is remembered by width, not by index. If that width is no longer
        // offered, for example after a narrower video becomes first, selection falls back to entry
        // 0.
        int chosen = widthBox.SelectedIndex >= 0 && widthBox.SelectedIndex < widthValues.Count ? widthValues[widthBox.SelectedIndex] : 0;
        fillingWidth = true;
        widthBox.Items.Clear(); widthValues.Clear();
        widthBox.Items.Add(first == null ? "Come il primo video" : $"Come il primo video ({bw} x {bh})");
        widthValues.Add(0);
        if (first != null)
            foreach (int x in AbsoluteWidths)
            {
                if (x >= bw) continue;   // nessun allargamento: solo larghezze piu' strette
                // Example: a 1920-wide first video skips 1920 and lists 1280, 854 and 640,
                // labelled with the sizes VideoMerger.OutSize returns.
                var (ow, oh) = VideoMerger.OutSize(bw, bh, x);
                widthBox.Items.Add($"{ow} x {oh} pixel");
                widthValues.Add(x);
            }
        int idx = widthValues.IndexOf(chosen);
        widthBox.SelectedIndex = idx >= 0 ? idx : 0;
        fillingWidth = false;
    }

    /// <summary>
    /// 0 means the entry for keeping the first video's width, or no selection.
    /// </summary>
    int OutWidth => widthBox.SelectedIndex > 0 && widthBox.SelectedIndex < widthValues.Count ? widthValues[widthBox.SelectedIndex] : 0;

    /// <summary>
    /// Unlike FillWidths, this requires items[0] itself to be loaded and readable, and keeps create
    /// disabled until it is.
    /// </summary>
    void UpdateSummary()
    {
        int quality = (int)qualityBox.Value;
        var loaded = items.Where(x => x.Loaded && x.Error == null).ToList();
        var first = items.FirstOrDefault();
        bool have = first != null && first.Loaded && first.Error == null && first.W > 0;
        int unreadable = items.Count(x => x.Error != null);
        int notLoaded = items.Count(x => !x.Loaded);
        warn.Text = "";

        if (!have)
        {
            qualityText.Text = quality.ToString();
            summary.Text = items.Count == 0 ? "" : notLoaded > 0 ? "Leggo i video..." : "";
            if (!busy) go.IsEnabled = false;
            return;
        }

        var (w, h) = VideoMerger.OutSize(first!.W, first.H, OutWidth);
        double fps = first.Fps;
        // The bitrate is shown in Mbit/s: 4,500,000 bit/s prints as "4.5".
        qualityText.Text = $"{quality}  (circa {Mp4Trimmer.VideoBitrate(w, h, fps, quality) / 1e6:0.0} Mbit/s)";
        // The total duration and the size estimate count only loaded, readable videos.
        double totalSec = loaded.Sum(x => x.Duration.TotalSeconds);
        summary.Text = $"{items.Count} video, durata totale {Fmt(TimeSpan.FromSeconds(totalSec))}. " +
            $"Video MP4 di {w} x {h} pixel a {fps:0.##} fotogrammi al secondo, peso stimato circa " +
            $"{FileToolUi.Size(VideoMerger.EstimateBytes(totalSec, w, h, fps, quality))}.";

        // The size mismatch note is shown only when no video is unreadable, since unreadable
        // videos must be removed first.
        int nonMatching = loaded.Count(x => x.W != first.W || x.H != first.H);
        var notes = new List<string>();
        if (unreadable > 0) notes.Add(unreadable == 1 ? "Un video non si legge: toglilo dall'elenco per poter creare il video." : $"{unreadable} video non si leggono: toglili dall'elenco per poter creare il video.");
        else if (nonMatching > 0) notes.Add((nonMatching == 1 ? "1 video ha dimensioni diverse dal primo: Windows lo adatta" : $"{nonMatching} video hanno dimensioni diverse dal primo: Windows li adatta") + $" a {w} x {h} pixel, per cui possono comparire bande nere ai lati o sopra e sotto.");
        if (items.Count < 2) notes.Add("Servono almeno due video.");
        warn.Text = string.Join(" ", notes);
        // Enabled only with at least two videos, all probed and none unreadable.
        if (!busy) go.IsEnabled = items.Count >= 2 && unreadable == 0 && notLoaded == 0;
    }

    /// <summary>
    /// Suggests a name in the first video's folder, and refuses a destination whose full path
    /// matches any source, compared case-insensitively. The paths, width and quality are read
    /// before the await, so later UI changes cannot affect the running merge.
    /// </summary>
    async Task CreateAsync()
    {
        if (busy || items.Count < 2) return;
        string folder = System.IO.Path.GetDirectoryName(items[0].Path) ?? "";
        var dlg = new SaveFileDialog
        {
            Title = "Salva il video unito",
            Filter = "Video MP4|*.mp4", DefaultExt = ".mp4", AddExtension = true, OverwritePrompt = true,
            InitialDirectory = folder,
            FileName = System.IO.Path.GetFileName(VideoMerger.FreeName(folder, "Video unito"))
        };
        if (dlg.ShowDialog(this) != true) return;
        string dest = dlg.FileName;
        if (items.Any(x => string.Equals(System.IO.Path.GetFullPath(x.Path), System.IO.Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase)))
        {
            status.Text = "Il video unito non puo' avere lo stesso nome di uno dei video da unire: scegli un altro nome.";
            return;
        }

        busy = true;
        // UpdateSummary leaves create alone while busy, so it stays disabled until the finally
        // block.
        go.IsEnabled = add.IsEnabled = false;
        show.Visibility = Visibility.Collapsed; lastFile = null;
        bar.Value = 0; bar.Visibility = Visibility.Visible;
        // Rebuilding while busy recreates the row buttons disabled, because Btn checks busy.
        Rebuild();
        cts = new CancellationTokenSource();
        var paths = items.Select(x => x.Path).ToList();
        int outW = OutWidth;
        int quality = (int)qualityBox.Value;
        try
        {
            var done = await VideoMerger.MergeAsync(paths, outW, quality, dest, (p, msg) =>
                Dispatcher.BeginInvoke(() => { bar.Value = p; status.Text = msg; }), cts.Token);
            lastFile = done;
            long bytes = 0; try { bytes = new FileInfo(done).Length; } catch { }
            status.Text = $"Creato: {System.IO.Path.GetFileName(done)} ({FileToolUi.Size(bytes)})";
            show.Visibility = Visibility.Visible;
            onCreated(done);
        }
        catch (OperationCanceledException) { status.Text = "Annullato."; }
        catch (Exception e) { status.Text = "Non sono riuscito a unire i video: " + e.Message; }
        finally
        {
            busy = false; add.IsEnabled = true; bar.Visibility = Visibility.Collapsed;
            // Rebuild runs after busy is cleared, so the row buttons and the create button are
            // enabled again.
            cts?.Dispose(); cts = null; Rebuild();
        }
    }

    /// <summary>
    /// The enabled state is fixed when the button is built, so a change to busy needs a Rebuild to
    /// show.
    /// </summary>
    Button Btn(string t, string tip, bool enabled, Action a)
    {
        var b = FileToolUi.Btn(t, 30);
        b.Margin = new Thickness(4, 0, 0, 0);
        b.ToolTip = tip;
        b.IsEnabled = enabled && !busy;
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>
    /// Mutable per-video state. W and H stay 0, and Fps stays 25, until the probe succeeds. Loaded
    /// means the probe finished, and a non-null Error marks the video as unreadable.
    /// </summary>
    sealed class Item
    {
        public string Path = "";
        public TimeSpan Duration;
        public long Bytes;
        public double Fps = 25;
        public int W, H;
        public BitmapSource? Thumb;
        public string? Error;
        public bool Loaded;
    }
}
