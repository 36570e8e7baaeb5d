/*
 * Shows the entries directly inside one folder as a treemap, where each tile's area is
 * proportional to the bytes it holds. LoadAsync lists the files, then sizes the subfolders in
 * parallel on background threads. It stores the result in nodes and calls Draw, which asks
 * Squarify for the rectangles and places one Border per tile on the canvas. Draw runs again
 * whenever the canvas is resized. Navigation state lives in current and history, and cts lets a
 * newer load cancel an older one that is still running.
 */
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
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Mostra come e' fatta una cartella: ogni riquadro e' proporzionale alla
/// dimensione di cio' che contiene (algoritmo squarified treemap). Clic su
/// una cartella per entrarci, pulsante "Su" per tornare indietro.
/// </summary>
internal sealed class TreemapDialog : Window
{
    private readonly Canvas canvas;
    private readonly TextBlock status, crumb;
    private readonly Button up;
    private readonly ComboBox drives;
    /// <summary>
    /// Set to true only while LoadAsync selects the drive in the combo box, so the SelectionChanged
    /// handler does not start a second load and clear history.
    /// </summary>
    private bool driveSync;
    private readonly Action<string> reveal;
    /// <summary>
    /// Folders left when entering a subfolder; GoUp pops these before falling back to the path's
    /// parent.
    /// </summary>
    private readonly Stack<string> history = new();
    private string current;
    /// <summary>
    /// Children of the current folder, plus an optional free-space node; it is emptied at the start
    /// of each load, so a resize during loading draws nothing.
    /// </summary>
    private List<Node> nodes = new();
    /// <summary>
    /// One source per load; starting a new load cancels the previous one.
    /// </summary>
    private CancellationTokenSource? cts;

    public TreemapDialog(string folder, Window owner, Action<string> revealFile)
    {
        canvas = new Canvas { ClipToBounds = true };
        drives = new ComboBox { Width = 90, Margin = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        current = folder;
        reveal = revealFile;

        var frame = FileToolUi.Frame(owner, "Mappa dello spazio occupato", 900, 640);
        Title = frame.Title;
        Width = frame.Width;
        Height = frame.Height;
        MinWidth = 520;
        MinHeight = 360;
        ShowInTaskbar = false;
        Owner = owner;
        WindowStartupLocation = frame.WindowStartupLocation;
        Background = DlgUi.Bg1;
        Foreground = DlgUi.Text;

        var root = new DockPanel { Margin = new Thickness(10) };

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(bar, Dock.Top);
        up = FileToolUi.Btn("▲ Su", 70);
        DockPanel.SetDock(up, Dock.Left);
        bar.Children.Add(up);
        crumb = new TextBlock { Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel.SetDock(drives, Dock.Left);
        bar.Children.Add(drives);
        bar.Children.Add(crumb);
        root.Children.Add(bar);

        // Elenco dei dischi: permette di saltare da un disco all'altro senza
        // dover salire a ritroso fino alla cartella principale.
        try
        {
            // Only drives that report ready are listed; an exception here leaves the list as far
            // as it got.
            foreach (var d in DriveInfo.GetDrives())
                if (d.IsReady) drives.Items.Add(d.Name);
        }
        catch { }
        drives.SelectionChanged += (_, _) =>
        {
            if (!driveSync && drives.SelectedItem is string drive)
            {
                // Jumping to another drive clears the back stack, so Up no longer returns to
                // folders of the previous drive.
                history.Clear();
                _ = LoadAsync(drive);
            }
        };

        status = new TextBlock { Foreground = DlgUi.Dim, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        root.Children.Add(new Border { BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1), Child = canvas });

        Content = root;
        up.Click += (_, _) => GoUp();
        canvas.SizeChanged += (_, _) => Draw();
        Closing += (_, _) => cts?.Cancel();
        // The first load waits for Loaded, because before that the canvas has no size to draw
        // into.
        Loaded += async (_, _) => await LoadAsync(current);
    }

    private void GoUp()
    {
        // Back history wins over the parent path, and push is false so going back does not add an
        // entry. Example: from C:\A, clicking B stacks C:\A, and Up returns there.
        if (history.Count > 0) { _ = LoadAsync(history.Pop(), push: false); return; }
        // Trimming the separator makes "C:\A\" behave like "C:\A"; at a drive root the parent is
        // null or empty and nothing happens.
        var parent = Path.GetDirectoryName(current.TrimEnd('\\'));
        if (!string.IsNullOrEmpty(parent)) _ = LoadAsync(parent, push: false);
    }

    private async Task LoadAsync(string folder, bool push = true)
    {
        // Cancels the earlier load, so its late result cannot replace this folder's tiles.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        var ct = cts.Token;
        // Reloading the same folder does not push a duplicate entry.
        if (push && current != folder) history.Push(current);
        current = folder;
        crumb.Text = folder;
        driveSync = true;
        drives.SelectedItem = drives.Items.Cast<string>().FirstOrDefault(x =>
            string.Equals(x, Path.GetPathRoot(folder), StringComparison.OrdinalIgnoreCase));
        driveSync = false;
        // Up stays usable while there is a parent path or anything left to pop.
        up.IsEnabled = Path.GetDirectoryName(folder.TrimEnd('\\')) != null || history.Count > 0;
        nodes = new();
        canvas.Children.Clear();
        status.Text = "Leggo la cartella...";
        try
        {
            var result = await Task.Run(() =>
            {
                var list = new List<Node>();
                // Unreadable entries are skipped instead of throwing, and system and offline items
                // are left out of the map.
                var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.Offline };
                var dirs = new List<string>();
                foreach (var fi in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", opts))
                {
                    ct.ThrowIfCancellationRequested();
                    if (fi is FileInfo f) list.Add(new Node(f.FullName, f.Name, false, f.Length));
                    else if ((fi.Attributes & FileAttributes.ReparsePoint) == 0) dirs.Add(fi.FullName);
                }
                int done = 0;
                var dirNodes = new System.Collections.Concurrent.ConcurrentBag<Node>();
                // At most four folders are sized at once. Cancellation raises
                // OperationCanceledException, which the catch below swallows.
                Parallel.ForEach(dirs, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
                    d =>
                    {
                        long s = FolderSizes.Compute(d, ct);
                        dirNodes.Add(new Node(d, Path.GetFileName(d), true, s));
                        // The counter is shared by the worker threads, so it is incremented
                        // atomically. The status text is posted to the UI thread because the
                        // TextBlock belongs to it.
                        int n = Interlocked.Increment(ref done);
                        Dispatcher.BeginInvoke(() => status.Text = $"Calcolo le cartelle... {n}/{dirs.Count}");
                    });
                list.AddRange(dirNodes);
                return list;
            }, ct);
            // A newer load may have cancelled this one while it was awaited; returning leaves that
            // load's state untouched.
            if (ct.IsCancellationRequested) return;
            nodes = result;

            // Summed before the free-space node is added, so total counts only occupied bytes.
            long total = nodes.Sum(n => n.Size);
            // Spazio libero del disco: mostrato come un riquadro, cosi' il
            // confronto "quanto e' occupato / quanto e' libero" e' immediato.
            long free = 0;
            try
            {
                string? root = Path.GetPathRoot(folder);
                // Free space is shown only when the folder is the drive root itself; "C:\"
                // matches, while "C:\Users" does not.
                if (!string.IsNullOrEmpty(root) &&
                    string.Equals(root.TrimEnd('\\'), folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    free = new DriveInfo(root).AvailableFreeSpace;
                    if (free > 0) nodes.Add(new Node("", "Spazio libero", false, free, IsFree: true));
                }
            }
            catch { }
            // One is subtracted so the free-space tile is not counted as an element.
            status.Text = (free > 0 ? $"{nodes.Count - 1} elementi, {FileToolUi.Size(total)} occupati e {FileToolUi.Size(free)} liberi. " : $"{nodes.Count} elementi, {FileToolUi.Size(total)} in tutto. ") + "Clic su una cartella per entrarci, doppio clic su un file per mostrarlo.";
            Draw();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            status.Text = "Impossibile leggere la cartella: " + ex.Message;
        }
    }

    private sealed record Node(string Path, string Name, bool IsDir, long Size, bool IsFree = false);

    private void Draw()
    {
        canvas.Children.Clear();
        double w = canvas.ActualWidth, h = canvas.ActualHeight;
        // Without data, or with a canvas under 20 pixels on either side, the canvas is simply left
        // empty.
        if (nodes.Count == 0 || w < 20 || h < 20) return;

        // Zero-byte entries cannot get area. Descending order matters because Squarify treats the
        // first item of each row as its largest.
        var items = nodes.Where(n => n.Size > 0).OrderByDescending(n => n.Size).ToList();
        if (items.Count == 0) { status.Text = "La cartella e' vuota."; return; }

        // Riquadri troppo piccoli non si leggono: raggruppo il resto in "altri".
        long total = items.Sum(n => n.Size);
        // Keeps entries of at least 1/4000 of the total, up to 400 of them. Example: with
        // 4,000,000 bytes the cutoff is 1,000 bytes, and everything below is merged into one tile.
        var shown = items.Where(n => n.Size >= total / 4000.0).Take(400).ToList();
        long rest = total - shown.Sum(n => n.Size);
        // The empty path marks this merged tile, making it grey and not clickable.
        if (rest > 0) shown.Add(new Node("", "(altri elementi piccoli)", false, rest));

        var cells = Squarify(shown, new Rect(0, 0, w, h));
        foreach (var (node, rect) in cells)
        {
            // Cells under 2 pixels still take their share of the layout but are not drawn.
            if (rect.Width < 2 || rect.Height < 2) continue;
            var border = new Border
            {
                Width = Math.Max(1, rect.Width - 1),
                Height = Math.Max(1, rect.Height - 1),
                Background = BrushFor(node),
                BorderBrush = DlgUi.Bg1,
                BorderThickness = new Thickness(0),
                Tag = node,
                ClipToBounds = true,
                Cursor = node.Path.Length == 0 ? Cursors.Arrow : Cursors.Hand,
                ToolTip = node.Name + "\n" + FileToolUi.Size(node.Size) +
                          $" ({node.Size * 100.0 / total:0.#}%)" + (node.IsDir ? "\nCartella: clic per entrare" : "")
            };
            // Labels are added only when the tile is larger than 46×30 pixels; the size line also
            // needs a height over 46.
            if (rect.Width > 46 && rect.Height > 30)
            {
                var stack = new StackPanel { Margin = new Thickness(4, 2, 4, 2) };
                stack.Children.Add(new TextBlock
                {
                    Text = (node.IsDir ? "📁 " : "") + node.Name,
                    Foreground = node.IsFree ? Brushes.Black : Brushes.White,
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                if (rect.Height > 46)
                    stack.Children.Add(new TextBlock
                    {
                        Text = FileToolUi.Size(node.Size),
                        Foreground = node.IsFree ? new SolidColorBrush(Color.FromArgb(204, 0, 0, 0)) : new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                        FontSize = 11
                    });
                border.Child = stack;
            }
            border.MouseLeftButtonUp += (_, e) =>
            {
                // The merged tile and the free-space tile have empty paths, so clicks on them are
                // ignored.
                if (node.Path.Length == 0) return;
                // Folders open on a single click; files are revealed only on a double click.
                if (node.IsDir) _ = LoadAsync(node.Path);
                else if (e.ClickCount >= 2) reveal(node.Path);
            };
            border.MouseEnter += (_, _) => border.Opacity = 0.85;
            border.MouseLeave += (_, _) => border.Opacity = 1;
            Canvas.SetLeft(border, rect.X);
            Canvas.SetTop(border, rect.Y);
            canvas.Children.Add(border);
        }
    }

    // I colori vengono presi dall'estensione del file e dal nome della
    // cartella: cosi' lo stesso tipo di elemento e' sempre dello stesso colore.
    private static Brush BrushFor(Node n)
    {
        if (n.IsFree) return Brushes.White;             // spazio libero: bianco
        if (n.Path.Length == 0) return new SolidColorBrush(Color.FromRgb(85, 90, 102)); // "altri"
        if (n.IsDir)
        {
            // Math.Abs(hash) % 40 gives 0..39, so the hue ends up between 195 and 234, a band of
            // blues.
            double h = 215 + (Math.Abs(n.Name.GetHashCode()) % 40 - 20); // toni di blu
            return new SolidColorBrush(Hsv(h, 0.55, 0.55));
        }
        string ext = Path.GetExtension(n.Name).ToLowerInvariant();
        // Files without an extension get hue 30. Any other extension gets a hue from 0 to 299, so
        // the same extension gives the same colour within a run.
        double hue = ext.Length == 0 ? 30 : Math.Abs(ext.GetHashCode()) % 300;
        return new SolidColorBrush(Hsv(hue, 0.5, 0.6));
    }

    private static Color Hsv(double h, double s, double v)
    {
        // Wraps any hue into 0..360, so that -30 becomes 330.
        h = (h % 360 + 360) % 360;
        // Standard HSV to RGB conversion: c is the chroma, x is the middle component and m is
        // added to all three. Example for a folder at hue 215, s 0.55, v 0.55: c=0.3025, x≈0.126
        // and m=0.2475. The 180–240 branch then gives RGB(63, 95, 140).
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        double r, g, b;
        if (h < 60) { r = c; g = x; b = 0; }
        else if (h < 120) { r = x; g = c; b = 0; }
        else if (h < 180) { r = 0; g = c; b = x; }
        else if (h < 240) { r = 0; g = x; b = c; }
        else if (h < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    /// <summary>
    /// Algoritmo squarified: mette gli elementi dentro al rettangolo cercando
    /// di tenere i riquadri il piu' possibile quadrati, cosi' sono
    /// distinguibili a colpo d'occhio.
    /// </summary>
    private static List<(Node node, Rect rect)> Squarify(List<Node> items, Rect bounds)
    {
        var result = new List<(Node, Rect)>();
        double total = items.Sum(i => (double)i.Size);
        if (total <= 0) return result;
        double area = bounds.Width * bounds.Height;
        // Each item's share of the total, turned into square pixels of the bounds.
        var areas = items.Select(i => i.Size / total * area).ToList();

        int start = 0, n = items.Count;
        Rect free = bounds;
        while (start < n)
        {
            // Each row is laid along the shorter side of the space still free.
            double side = Math.Min(free.Width, free.Height);
            // A degenerate free area ends the layout, so any remaining items get no rectangle.
            if (side <= 0) break;
            var row = new List<int>();
            double rowArea = 0, bestWorst = double.MaxValue;
            for (int i = start; i < n; i++)
            {
                double a = rowArea + areas[i];
                // The row's worst aspect ratio, taking areas[start] as its largest item and
                // areas[i] as its smallest. Example: side 100 with areas 12000 and 6000 gives 1.2
                // for the first item alone and 5.4 with both, so the row stops after the first.
                double worst = Math.Max(side * side * areas[start] / (a * a), a * a / (side * side * areas[i]));
                // The first item is always taken, so every row is non-empty and start always moves
                // forward.
                if (row.Count > 0 && worst > bestWorst) break;
                rowArea = a; bestWorst = worst; row.Add(i);
            }
            // Strisciata: i suoi elementi vanno uno accanto all'altro lungo il
            // lato corto, e cio' che resta viene rimesso da parte.
            if (free.Width >= free.Height)
            {
                // In a wide free area the row becomes a column at the left, rowArea/height wide,
                // with items stacked from top to bottom. In the example above the column is 120
                // wide, so 12000 fills 120×100.
                double w = rowArea / free.Height, y = free.Y;
                foreach (int i in row)
                {
                    double hh = areas[i] / w;
                    result.Add((items[i], new Rect(free.X, y, w, hh)));
                    y += hh;
                }
                // Math.Max keeps rounding error from producing a negative width.
                free = new Rect(free.X + w, free.Y, Math.Max(0, free.Width - w), free.Height);
            }
            else
            {
                // In a tall free area the row becomes a strip across the top instead, with items
                // placed from left to right.
                double hh = rowArea / free.Width, x = free.X;
                foreach (int i in row)
                {
                    double w = areas[i] / hh;
                    result.Add((items[i], new Rect(x, free.Y, w, hh)));
                    x += w;
                }
                // Math.Max keeps rounding error from producing a negative height.
                free = new Rect(free.X, free.Y + hh, free.Width, Math.Max(0, free.Height - hh));
            }
            start += row.Count;
        }
        return result;
    }
}
