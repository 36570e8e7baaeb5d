/*
 * A WPF dialog, built entirely in code, converts the images of one folder to a single target
 * format with ImageSharp. The constructor builds the controls and wires the handlers. UpdateCount
 * and UpdateQuality keep the file count and the slider range in step with the chosen formats, and
 * Preset can fill the choices before the dialog is shown. Converti runs ConvertAsync, which reads
 * every setting once and then, file by file, picks an output name by the collision rule, decodes
 * and encodes on a pool thread, optionally sends the original to the Recycle Bin, and reports
 * progress. The running flag and cts are shared with the Closing handler, so closing mid-run asks
 * first and then cancels. ConvertFile is a static single-file path that uses the same format table
 * and encoders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualBasic.FileIO;
using NiceExplorer.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Processing;

namespace NiceExplorer.Controls;

/// <summary>
/// Converte in blocco le immagini di una cartella da un formato all'altro (ImageSharp: JPG, PNG, WEBP,
/// BMP, TIFF, GIF), con barra di avanzamento; puo' ridurre le immagini troppo grandi, saltare i file che
/// esistono gia', affiancare un numero, sovrascrivere, spostare gli originali nel Cestino.
/// La finestra e' costruita in codice, senza XAML.
/// </summary>
internal sealed class BatchConvertDialog : Window
{
    /// <summary>
    /// Source folder, listed by SourceFiles; it is also the default destination and the starting
    /// directory of the folder picker.
    /// </summary>
    private readonly string folder;
    private readonly Action onDone;    // aggiorna la lista della cartella attiva, nella finestra principale
    private readonly ComboBox fromBox, toBox, existsBox;
    private readonly Slider quality;
    private readonly TextBlock qualityLabel, countText, status;
    private readonly RadioButton sameFolder, otherFolder;
    private readonly TextBox destBox;
    private readonly TextBox maxSize;
    private readonly CheckBox resize, deleteOriginals;
    private readonly Button go, close, browse;
    private readonly ProgressBar bar;
    /// <summary>
    /// Created anew by each ConvertAsync run; the Closing handler cancels it to stop the loop.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// True from the start of a run until ConvertAsync's finally block; while it is set, closing
    /// needs confirmation.
    /// </summary>
    private bool running;

    /// <summary>
    /// The order matters: a toBox index equals the Formats index, while a fromBox index is one
    /// higher because of the leading "Tutti i formati" entry, and Preset relies on both.
    /// ConvertFile also checks membership against this array.
    /// </summary>
    private static readonly string[] Formats = { "JPG", "PNG", "WEBP", "BMP", "TIFF", "GIF" };

    /// <summary>
    /// Estensioni dei file sorgente per un formato scelto (JPEG e TIF compresi).
    /// </summary>
    private static string[] ExtensionsOf(string fmt) => fmt switch
    {
        "JPG" => new[] { ".jpg", ".jpeg", ".jfif" },
        "PNG" => new[] { ".png" },
        "WEBP" => new[] { ".webp" },
        "BMP" => new[] { ".bmp" },
        "TIFF" => new[] { ".tif", ".tiff" },
        "GIF" => new[] { ".gif" },
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Estensione del file convertito.
    /// </summary>
    private static string OutExt(string fmt) => fmt switch
    {
        "JPG" => ".jpg",
        "PNG" => ".png",
        "WEBP" => ".webp",
        "BMP" => ".bmp",
        "TIFF" => ".tif",
        _ => ".gif"
    };

    /// <param name="folder">Cartella con i file.</param>
    /// <param name="owner">Finestra principale.</param>
    /// <param name="onDone">Da chiamare a fine conversione, per aggiornare la lista.</param>
    public BatchConvertDialog(string folder, Window owner, Action onDone)
    {
        this.folder = folder;
        this.onDone = onDone;
        Title = "Converti immagini in blocco";
        Width = 640; Height = 560; ResizeMode = System.Windows.ResizeMode.NoResize; ShowInTaskbar = false;
        // Without an owner the window falls back to centering on the screen.
        Owner = owner; WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = DlgUi.Bg1; Foreground = DlgUi.Text;

        var main = new StackPanel { Margin = new Thickness(18) };
        main.Children.Add(new TextBlock { Text = $"Cartella: {folder}", Foreground = DlgUi.Dim, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = folder, Margin = new Thickness(0, 0, 0, 12) });

        // Formati.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // Four columns hold the label, the source combo, the word "in" and the target combo; the
        // second row spans all four for the file count.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
        fromBox = new ComboBox { Height = 26, VerticalAlignment = VerticalAlignment.Center };
        fromBox.Items.Add("Tutti i formati");
        foreach (var f in Formats) fromBox.Items.Add(f);
        // Index 0 means all formats, which SourceFiles turns into the union of every known
        // extension.
        fromBox.SelectedIndex = 0;
        toBox = new ComboBox { Height = 26, VerticalAlignment = VerticalAlignment.Center };
        foreach (var f in Formats) toBox.Items.Add(f);
        toBox.SelectedIndex = 0;
        Place(grid, new TextBlock { Text = "Converti le immagini:", VerticalAlignment = VerticalAlignment.Center }, 0, 0);
        Place(grid, fromBox, 0, 1);
        Place(grid, new TextBlock { Text = "in", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }, 0, 2);
        Place(grid, toBox, 0, 3);
        countText = new TextBlock { Foreground = DlgUi.Dim, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(countText, 1); Grid.SetColumnSpan(countText, 4);
        grid.Children.Add(countText);
        main.Children.Add(grid);

        // Compressione.
        var qrow = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        qrow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        qrow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        qrow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        qrow.Children.Add(new TextBlock { Text = "Compressione:", VerticalAlignment = VerticalAlignment.Center });
        // The slider starts as a 1–100 quality; UpdateQuality narrows it to 1–9 when the target is
        // PNG.
        quality = new Slider { Minimum = 1, Maximum = 100, Value = 85, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(quality, 1);
        qrow.Children.Add(quality);
        qualityLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(qualityLabel, 2);
        qrow.Children.Add(qualityLabel);
        main.Children.Add(qrow);
        main.Children.Add(new TextBlock { Text = "JPG e WEBP: qualita' da 1 a 100 (piu' e' bassa, piu' il file e' leggero). PNG: livello di compressione, senza perdere qualita' (piu' e' alto, piu' il file e' piccolo e lento da creare). BMP, TIFF e GIF non hanno scelta.", Foreground = DlgUi.Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

        // Ridimensiona.
        var rsz = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        resize = new CheckBox { Content = "Riduci se piu' grandi di", VerticalAlignment = VerticalAlignment.Center, Foreground = DlgUi.Text };
        // The size box stays disabled until the resize box is ticked, but ConvertAsync reads it
        // only when resize is checked.
        maxSize = new TextBox { Text = "1920", Width = 70, Height = 26, Margin = new Thickness(8, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0), IsEnabled = false };
        rsz.Children.Add(resize);
        rsz.Children.Add(maxSize);
        rsz.Children.Add(new TextBlock { Text = "pixel (sul lato piu' lungo)", Foreground = DlgUi.Dim, VerticalAlignment = VerticalAlignment.Center });
        main.Children.Add(rsz);

        // Destinazione.
        main.Children.Add(new TextBlock { Text = "Dove salvare:", Margin = new Thickness(0, 0, 0, 4) });
        sameFolder = new RadioButton { Content = "Nella stessa cartella", IsChecked = true, GroupName = "dest", Foreground = DlgUi.Text, Margin = new Thickness(0, 2, 0, 2) };
        otherFolder = new RadioButton { Content = "In un'altra cartella:", GroupName = "dest", Foreground = DlgUi.Text, Margin = new Thickness(0, 2, 0, 2) };
        main.Children.Add(sameFolder);
        main.Children.Add(otherFolder);
        var dpanel = new Grid { Margin = new Thickness(20, 2, 0, 8) };
        dpanel.ColumnDefinitions.Add(new ColumnDefinition());
        dpanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Destination box and picker stay disabled until "In un'altra cartella" is chosen. Text
        // left here is ignored while sameFolder is selected.
        destBox = new TextBox { Height = 26, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0), IsEnabled = false };
        browse = new Button { Content = "Scegli...", Width = 80, Height = 26, Margin = new Thickness(6, 0, 0, 0), IsEnabled = false };
        // The shared flat style is applied only if the application defines it; otherwise the
        // default button look remains.
        if (Application.Current?.TryFindResource("FlatToolButton") is Style tb0) browse.Style = tb0;
        Grid.SetColumn(browse, 1);
        dpanel.Children.Add(destBox);
        dpanel.Children.Add(browse);
        main.Children.Add(dpanel);

        // File gia' esistenti.
        var exRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        exRow.Children.Add(new TextBlock { Text = "Se il file esiste gia':", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        existsBox = new ComboBox { Width = 230, Height = 26 };
        // ConvertAsync reads SelectedIndex, so this order (0 number, 1 skip, 2 overwrite) must
        // stay as it is.
        foreach (var s in new[] { "Aggiungi un numero al nome", "Salta il file", "Sovrascrivi" }) existsBox.Items.Add(s);
        existsBox.SelectedIndex = 0;
        exRow.Children.Add(existsBox);
        main.Children.Add(exRow);

        deleteOriginals = new CheckBox { Content = "Elimina le immagini originali dopo la conversione (vanno nel Cestino)", Foreground = DlgUi.Text, Margin = new Thickness(0, 4, 0, 12) };
        main.Children.Add(deleteOriginals);

        // Percent scale; ConvertAsync sets it from the index of the file being processed.
        bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 0, 0, 6), Background = DlgUi.Bg3, Foreground = DlgUi.Res("AccentBrush", Brushes.DodgerBlue), BorderThickness = new Thickness(0) };
        main.Children.Add(bar);
        status = new TextBlock { Foreground = DlgUi.Dim, FontSize = 12, Text = "Pronto.", TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 10) };
        main.Children.Add(status);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        go = new Button { Content = "Converti", Width = 110, Height = 32, Margin = new Thickness(0, 0, 8, 0), Background = FileToolUi.Accent, Foreground = FileToolUi.AccentText };
        close = new Button { Content = "Chiudi", Width = 90, Height = 32 };
        if (Application.Current?.TryFindResource("FlatToolButton") is Style tb) { go.Style = tb; close.Style = tb; }
        row.Children.Add(go);
        row.Children.Add(close);
        main.Children.Add(row);
        Content = main;

        fromBox.SelectionChanged += (_, _) => UpdateCount();
        toBox.SelectionChanged += (_, _) => UpdateQuality();
        quality.ValueChanged += (_, _) => UpdateQuality();
        resize.Click += (_, _) => maxSize.IsEnabled = resize.IsChecked == true;
        sameFolder.Click += (_, _) => destBox.IsEnabled = browse.IsEnabled = false;
        otherFolder.Click += (_, _) => destBox.IsEnabled = browse.IsEnabled = true;
        browse.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = LanguageManager.T("Cartella di destinazione"), InitialDirectory = folder };
            if (dlg.ShowDialog(this) == true) destBox.Text = dlg.FolderName;
        };
        // ConvertAsync catches its own exceptions, so nothing escapes this async handler.
        go.Click += async (_, _) => await ConvertAsync();
        close.Click += (_, _) => Close();
        // Declining the prompt keeps the window open. Otherwise the token is cancelled: the loop
        // stops at its next check, and an image already being encoded finishes first.
        Closing += (_, e) =>
        {
            if (running && LocMessageBox.Show(this, "La conversione e' in corso. Interromperla e chiudere?",
                    "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                e.Cancel = true;
            else cts?.Cancel();
        };
        // The handlers react only to later changes, so these calls fill the label and the count
        // once at startup.
        UpdateQuality();
        UpdateCount();
    }

    /// <summary>
    /// Precompila le scelte da un dizionario argomento=valore (formati <c>from</c>/<c>to</c>, <c>quality</c>, <c>max_size</c>), cosi' la finestra si apre gia' compilata, pronta da confermare.
    /// </summary>
    public void Preset(IDictionary<string, string> a)
    {
        // A missing or null value becomes "", so the lookups below simply find nothing.
        string G(string k) => a.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
        // Case-insensitive match that also maps "jpeg" to JPG and "tif" to TIFF. For example,
        // from=jpeg gives 0, which selects fromBox item 1; "" or an unknown name gives -1.
        int Idx(string fmt) => Array.FindIndex(Formats, h => h.Equals(fmt, StringComparison.OrdinalIgnoreCase) || (fmt.Equals("jpeg", StringComparison.OrdinalIgnoreCase) && h == "JPG") || (fmt.Equals("tif", StringComparison.OrdinalIgnoreCase) && h == "TIFF"));
        int fi = Idx(G("from"));
        fromBox.SelectedIndex = fi >= 0 ? fi + 1 : 0;       // +1 perche' in cima c'e' "Tutti i formati"
        int ti = Idx(G("to"));
        // An unknown target leaves the current selection untouched.
        if (ti >= 0) toBox.SelectedIndex = ti;
        // The target is applied first, so for a PNG target the slider already has the 1–9 range
        // and the control coerces a value such as 85 to 9. Out-of-range numbers are clamped, so
        // 150 becomes 100.
        if (int.TryParse(G("quality"), out int q)) quality.Value = Math.Clamp(q, 1, 100);
        // Values 1–15 are accepted here but rejected later by ConvertAsync's minimum of 16.
        if (int.TryParse(G("max_size"), out int ms) && ms > 0) { resize.IsChecked = true; maxSize.Text = ms.ToString(); }
    }

    /// <summary>
    /// Converte UNA immagine nel formato indicato e la scrive accanto all'originale, col numero <c>(2)</c> se quel nome e' gia' occupato. Lo stesso motore della conversione in blocco, ma su un file solo.
    /// </summary>
    /// <returns>Il percorso del file creato.</returns>
    public static string ConvertFile(string src, string fmtIn, int quality, int maxPx)
    {
        // A null format becomes "" and fails the check below; otherwise case and the jpeg/tif
        // aliases are normalized.
        string fmt = (fmtIn ?? "").Trim().ToUpperInvariant();
        if (fmt == "JPEG") fmt = "JPG";
        else if (fmt == "TIF") fmt = "TIFF";
        // Anything outside Formats throws ArgumentException before any file is touched.
        if (Array.IndexOf(Formats, fmt) < 0) throw new ArgumentException("Formato non supportato: " + fmtIn);

        // imposta nella stessa cartella, col numero (2) se quel nome e' gia' occupato
        string dir = Path.GetDirectoryName(src)!;
        string baseName = Path.GetFileNameWithoutExtension(src);
        string ext = OutExt(fmt);
        string outPath = Path.Combine(dir, baseName + ext);
        // Numbering continues until a free name is found, so an existing file, including the
        // source itself, is never overwritten. For example, photo.png to JPG with photo.jpg
        // present yields photo (2).jpg.
        for (int i = 2; File.Exists(outPath); i++) outPath = Path.Combine(dir, $"{baseName} ({i}){ext}");

        // Load and Save exceptions propagate to the caller, and no output file name is reserved
        // beforehand.
        using var img = SixLabors.ImageSharp.Image.Load(src);
        img.Mutate(c => c.AutoOrient());                    // le fotografie delle fotocamere sono spesso ruotate nel file: si riallinea in base all'orientamento registrato nell'immagine
        // Max mode fits the image inside a maxPx square and keeps its proportions, so 4000×3000
        // with 1920 becomes 1920×1440. Zero or a negative value turns resizing off.
        if (maxPx > 0 && (img.Width > maxPx || img.Height > maxPx))
            img.Mutate(c => c.Resize(new ResizeOptions { Size = new SixLabors.ImageSharp.Size(maxPx, maxPx), Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max }));
        if (fmt == "JPG" || fmt == "BMP") img.Mutate(c => c.BackgroundColor(SixLabors.ImageSharp.Color.White));  // niente "buchi" trasparenti

        // Quality is clamped to 1–100 here; for PNG, EncoderFor clamps it again to 0–9, so 85
        // becomes compression level 9.
        img.Save(outPath, EncoderFor(fmt, Math.Clamp(quality, 1, 100)));
        return outPath;
    }

    private static void Place(Grid g, UIElement el, int row, int col)
    {
        Grid.SetRow(el, row); Grid.SetColumn(el, col); g.Children.Add(el);
    }

    /// <summary>
    /// toBox always has a selection from the constructor onward, so this is one of the Formats
    /// strings.
    /// </summary>
    private string Target => (string)toBox.SelectedItem;

    private void UpdateQuality()
    {
        // Returns early if the label has not been created yet.
        if (qualityLabel == null) return;
        string t = Target;
        bool jpgWebp = t is "JPG" or "WEBP";
        bool png = t is "PNG";
        // BMP, TIFF and GIF encoders take no setting, so the slider is disabled for them.
        quality.IsEnabled = jpgWebp || png;
        if (png)
        {
            // Changing Minimum and Maximum can itself raise ValueChanged, which calls this method
            // again.
            quality.Minimum = 1; quality.Maximum = 9;
            if (quality.Value > 9 || quality.Value < 1) quality.Value = 6;
            qualityLabel.Text = $"livello {(int)quality.Value} (1-9)";
        }
        else if (jpgWebp)
        {
            quality.Minimum = 1; quality.Maximum = 100;
            // This also runs on every slider move, so a JPG/WEBP value under 10 jumps to 85. When
            // switching back from PNG, a level such as 6 becomes 85.
            if (quality.Value < 10) quality.Value = 85;
            qualityLabel.Text = $"qualita' {(int)quality.Value}";
        }
        else qualityLabel.Text = "non applicabile";
    }

    /// <summary>
    /// I file della cartella che questa scelta convertirebbe (quello in cima alla finestra).
    /// </summary>
    private IEnumerable<string> SourceFiles()
    {
        IEnumerable<string> all;
        // Only the top level of the folder is listed. If the listing call throws, the result is
        // empty and the count reads as zero.
        try { all = Directory.EnumerateFiles(folder); } catch { return Array.Empty<string>(); }
        // Index 0 ("Tutti i formati") or no selection means every extension of every format.
        var exts = fromBox.SelectedIndex <= 0
            ? Formats.SelectMany(ExtensionsOf).ToArray()
            : ExtensionsOf((string)fromBox.SelectedItem);
        // Case-insensitive extension match. The sorted order sets the processing and progress
        // order, and since the sequence is lazy, each call lists the folder again.
        return all.Where(f => exts.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Il totale delle immagini trovate, chiaro PRIMA di premere Converti.
    /// </summary>
    private void UpdateCount()
    {
        if (countText == null) return;
        // Lists the folder again each time, so files written by a run show up in the recount done
        // in ConvertAsync's finally block.
        int n = SourceFiles().Count();
        countText.Text = n == 0 ? "Nessuna immagine di questo tipo nella cartella." : $"{n} immagini trovate nella cartella.";
    }

    /// <summary>
    /// Un encoder ImageSharp per il formato. JPG/WEBP prendono la qualita', PNG e' a compressione senza perdita (il livello regola solo quanto e' serrata e quindi quanto ci si mette)
    /// </summary>
    private static IImageEncoder EncoderFor(string fmt, int q) => fmt switch
    {
        "JPG" => new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = q },
        "PNG" => new SixLabors.ImageSharp.Formats.Png.PngEncoder { CompressionLevel = (SixLabors.ImageSharp.Formats.Png.PngCompressionLevel)Math.Clamp(q, 0, 9) },
        "WEBP" => new SixLabors.ImageSharp.Formats.Webp.WebpEncoder { Quality = q },
        "BMP" => new SixLabors.ImageSharp.Formats.Bmp.BmpEncoder(),
        "TIFF" => new SixLabors.ImageSharp.Formats.Tiff.TiffEncoder(),
        _ => new SixLabors.ImageSharp.Formats.Gif.GifEncoder()
    };

    private async Task ConvertAsync()
    {
        // The list is taken once, so files this run writes into the same folder are not converted
        // again.
        var imageFiles = SourceFiles().ToList();
        if (imageFiles.Count == 0) { LocMessageBox.Show(this, "Non ci sono immagini da convertire con questa scelta.", "Nice Explorer"); return; }

        // Cartella di destinazione.
        string dest = folder;
        if (otherFolder.IsChecked == true)
        {
            dest = destBox.Text.Trim();
            // Only emptiness is checked here; CreateDirectory below creates the folder, and its
            // failure lands in the outer catch.
            if (dest.Length == 0) { LocMessageBox.Show(this, "Scegli la cartella di destinazione.", "Nice Explorer"); return; }
        }
        int maxPx = 0;
        if (resize.IsChecked == true)
        {
            // When resizing is off, maxPx stays 0, which disables the size check in the loop.
            if (!int.TryParse(maxSize.Text.Trim(), out maxPx) || maxPx < 16) { LocMessageBox.Show(this, "Indica una dimensione valida in pixel (almeno 16).", "Nice Explorer"); return; }
        }
        string fmt = Target;
        // For a PNG target the slider range is 1–9, so q is the compression level.
        int q = (int)quality.Value;
        int exists = existsBox.SelectedIndex;            // 0 = numera, 1 = salta, 2 = sovrascrivi
        bool del = deleteOriginals.IsChecked == true;
        if (del && LocMessageBox.Show(this, $"Dopo la conversione le {imageFiles.Count} immagini originali andranno nel Cestino. Continuare?",
                "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Disabling Converti prevents a second run from overlapping this one.
        running = true; go.IsEnabled = false;
        cts = new CancellationTokenSource();
        var ct = cts.Token;
        int ok = 0, skipped = 0;
        var errors = new List<string>();
        // The outer handlers cover cancellation and errors outside a single file, such as creating
        // the destination folder. The finally block always clears running, re-enables Converti and
        // recounts.
        try
        {
            Directory.CreateDirectory(dest);
            for (int i = 0; i < imageFiles.Count; i++)
            {
                // Cancellation is checked only between files.
                ct.ThrowIfCancellationRequested();
                string src = imageFiles[i];
                status.Text = $"{i + 1}/{imageFiles.Count}: {Path.GetFileName(src)}";
                // Shows the share already finished: with 4 files, the second one (i=1) shows 25.
                bar.Value = i * 100.0 / imageFiles.Count;
                // A per-file failure is recorded in errors and the loop moves on; cancellation is
                // rethrown so the outer handler reports how many were done and still calls onDone.
                try
                {
                    string outPath = Path.Combine(dest, Path.GetFileNameWithoutExtension(src) + OutExt(fmt));
                    // Same-format conversion in the same folder would write onto its own source,
                    // for example a.png to a.png; that case is always numbered, even when
                    // Sovrascrivi is chosen.
                    bool same = string.Equals(Path.GetFullPath(outPath), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase);
                    if (File.Exists(outPath) || same)
                    {
                        // Skip applies only when the name belongs to another existing file.
                        if (exists == 1 && !same) { skipped++; continue; }
                        // With Sovrascrivi and a different file, outPath is kept and Save replaces
                        // it.
                        if (exists == 0 || same)
                        {
                            // file gia' occupato: affianco "Foto (2)", "Foto (3)"...
                            string name = Path.GetFileNameWithoutExtension(src), outExt = OutExt(fmt);
                            // For example, a.jpg to PNG with a.png present gives a (2).png, then a
                            // (3).png, and so on, skipping any name equal to the source.
                            int n = 2;
                            while (File.Exists(outPath) || string.Equals(Path.GetFullPath(outPath), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
                                outPath = Path.Combine(dest, $"{name} ({n++}){outExt}");
                        }
                    }

                    // Decoding and encoding run on a pool thread to keep the window responsive.
                    // The token only stops a task that has not started yet, and the code after the
                    // await runs back on the UI thread, where it updates the controls.
                    await Task.Run(() =>
                    {
                        using var img = SixLabors.ImageSharp.Image.Load(src);
                        img.Mutate(c => c.AutoOrient());                    // le fotografie delle fotocamere sono spesso ruotate nel file: si riallinea in base all'orientamento registrato nell'immagine
                        if (maxPx > 0 && (img.Width > maxPx || img.Height > maxPx))
                            img.Mutate(c => c.Resize(new ResizeOptions { Size = new SixLabors.ImageSharp.Size(maxPx, maxPx), Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max }));
                        if (fmt is "JPG" or "BMP") img.Mutate(c => c.BackgroundColor(SixLabors.ImageSharp.Color.White));  // niente "buchi" trasparenti
                        img.Save(outPath, EncoderFor(fmt, q));
                    }, ct);
                    // Counted only after Save returns without throwing.
                    ok++;

                    // An original is recycled only when the output is a different path; the
                    // numbering above already makes them differ.
                    if (del && !string.Equals(Path.GetFullPath(outPath), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
                        FileSystem.DeleteFile(src, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { errors.Add($"{Path.GetFileName(src)}: {ex.Message}"); }
            }
            // Reached only when the loop finishes without cancellation.
            bar.Value = 100;
            // For example, with 10 files of which 7 converted, 1 skipped and 2 failed, this reads
            // "Fatto: 7 convertite, 1 saltate, 2 non riuscite.".
            status.Text = $"Fatto: {ok} convertite{(skipped > 0 ? $", {skipped} saltate" : "")}{(errors.Count > 0 ? $", {errors.Count} non riuscite" : "")}.";
            // Refreshes the main window's listing before any error box, so the new files are
            // already visible.
            onDone();
            // At most the first eight failures are listed.
            if (errors.Count > 0) LocMessageBox.Show(this, "Non riuscite:\n" + string.Join("\n", errors.Take(8)), "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (OperationCanceledException) { status.Text = $"Interrotta dopo {ok} immagini."; onDone(); }
        catch (Exception ex) { status.Text = "Errore: " + ex.Message; }
        finally { running = false; go.IsEnabled = true; UpdateCount(); }
    }
}
