using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NiceExplorer.Services;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace NiceExplorer.Controls;

/// <summary>Taglia un tratto di video e lo salva come GIF animata, video MP4 o immagini JPG, sopra una timeline: anteprima, durata e peso stimato.</summary>
internal sealed class VideoGifDialog : Window
{
    // Passi dei fotogrammi da estrarre come immagini JPG: (etichetta, fotogrammi al secondo); 0 = tutti i fotogrammi del video.
    static readonly (string label, double fps)[] JpgFps = {
        ("1 al minuto", 1.0 / 60), ("1 ogni 30 secondi", 1.0 / 30), ("1 ogni 10 secondi", 1.0 / 10),
        ("1 ogni 5 secondi", 1.0 / 5), ("1 ogni 3 secondi", 1.0 / 3), ("1 ogni 2,5 secondi", 1.0 / 2.5),
        ("1 ogni 2 secondi", 1.0 / 2), ("1 al secondo", 1), ("2 al secondo", 2), ("5 al secondo", 5),
        ("10 al secondo", 10), ("15 al secondo", 15), ("25 al secondo", 25), ("Tutti i fotogrammi del video", 0),
    };

    static readonly int[] FpsChoices = { 5, 8, 10, 12, 15, 20, 25 };
    // Larghezze fisse proposte oltre a originale, due terzi e meta': solo quelle sotto la larghezza del video e non gia' in elenco.
    static readonly int[] AbsoluteWidths = { 800, 640, 480, 360, 320, 240, 160 };

    readonly string path;
    readonly Action<string> onCreated;
    readonly Action<string>? reveal;

    VideoSource? src;

    // --- interfaccia ---
    readonly Image preview = new() { Stretch = Stretch.Uniform };
    readonly TextBlock previewMsg = new() { Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 14 };
    readonly TextBlock frameInfo = new() { Foreground = DlgUi.Dim, FontSize = 11, Margin = new Thickness(0, 4, 0, 6) };
    readonly RangeTimeline timeline = new();
    readonly TextBox startBox = new() { Width = 92, Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Inizio (minuti:secondi, per esempio 0:12.5)" };
    readonly TextBox endBox = new() { Width = 92, Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Fine (minuti:secondi, per esempio 0:15)" };
    readonly TextBlock lengthText = new() { Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    readonly ComboBox fpsBox = new() { Width = 70 };
    readonly ComboBox widthBox = new() { Width = 170 };
    readonly ComboBox modeBox = new() { Width = 230 };
    readonly TextBlock sizeText = new() { Foreground = DlgUi.Text, FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 6, 0, 0) };
    int estSeq;

    // --- censura: riquadri mosaicati che viaggiano con il video ---
    readonly List<CensorBox> boxes = new();
    readonly CensorBar cbar = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
    readonly CensorOverlay cov = new() { IsHitTestVisible = false };
    readonly ComboBox levelBox = new() { Width = 230 };
    readonly Button delBox = FileToolUi.Btn("Elimina il riquadro", 140);
    readonly StackPanel censorTools = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
    Button censorBtn = null!;
    Button imageBtn = null!;
    bool censorOn;
    bool fillingLevel;
    // L'ultimo fotogramma mostrato, e quale istante mostra: cosi' un cambio dei riquadri ridisegna sopra di lui le censure al volo, senza aspettare un altro fotogramma dal video.
    byte[]? lastFrame;
    double lastFrameT;
    // Fotogrammi campione (inizio/meta'/fine) per la stima della GIF: chiave = tratto + larghezza + fotogrammi al secondo, cosi' la stima li riusa senza decodificare di nuovo.
    readonly Dictionary<string, List<IReadOnlyList<byte[]>>> sampleCache = new();

    // --- parametri e stima ---
    readonly CheckBox subfolderBox = new() { Content = "Metti i file in una cartella", Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0), Visibility = Visibility.Collapsed, ToolTip = "Crea una cartella con il nome del video e ci mette dentro le immagini" };
    bool Mp4Mode => modeBox.SelectedIndex == 1;
    bool JpgMode => modeBox.SelectedIndex == 2;
    bool fillingFps;
    readonly Slider qualityBox = new() { Minimum = 1, Maximum = 100, Value = 80, Width = 180, SmallChange = 1, LargeChange = 10, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock qualityText = new() { Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), MinWidth = 120 };
    readonly TextBlock estimate = new() { Foreground = DlgUi.Dim, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    // --- avanzamento e azioni ---
    readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100, Height = 6, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBlock status = new() { Foreground = DlgUi.Dim, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    readonly Button go = FileToolUi.Btn("Crea la GIF", 140);
    readonly Button close = FileToolUi.Btn("Chiudi", 100);
    readonly Button show = FileToolUi.Btn("Mostra la GIF nella cartella", 210);
    CancellationTokenSource? cts;
    int previewSeq;
    bool busy;
    bool syncing;
    string? lastOutput;
    readonly List<(string label, int width)> widthItems = new();

    public static void Show(Window owner, string videoPath, Action<string> created, Action<string>? reveal = null)
        => new VideoGifDialog(owner, videoPath, created, reveal).Show();

    VideoGifDialog(Window owner, string videoPath, Action<string> created, Action<string>? revealFile)
    {
        path = videoPath;
        onCreated = created;
        reveal = revealFile;

        var win = FileToolUi.Frame(owner, "Taglia e converti video: GIF, MP4 o immagini JPG", 900, 820);
        Title = win.Title; Width = win.Width; Height = win.Height;
        MinWidth = 760; MinHeight = 640; ShowInTaskbar = false; Owner = owner;
        WindowStartupLocation = win.WindowStartupLocation;
        Background = DlgUi.Bg1; Foreground = DlgUi.Text;

        var root = new DockPanel { Margin = new Thickness(14) };

        // pulsanti di azione in fondo, con avanzamento e stato
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        go.IsEnabled = false;
        go.FontWeight = FontWeights.SemiBold;
        show.Visibility = Visibility.Collapsed;
        actions.Children.Add(go);
        actions.Children.Add(close);
        actions.Children.Add(show);
        bottom.Children.Add(actions);
        bottom.Children.Add(bar);
        bottom.Children.Add(status);
        root.Children.Add(bottom);

        // nome del file, troncato se non ci sta
        var fileName = new TextBlock
        {
            Text = Path.GetFileName(path),
            Foreground = DlgUi.Dim, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = path, Margin = new Thickness(0, 0, 0, 6),
        };
        DockPanel.SetDock(fileName, Dock.Top);
        root.Children.Add(fileName);
        BuildCensorUi(root);

        // sotto l'anteprima: la timeline e i parametri
        var under = new StackPanel();
        DockPanel.SetDock(under, Dock.Bottom);
        under.Children.Add(frameInfo);
        under.Children.Add(timeline);

        var range = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        range.Children.Add(new TextBlock { Text = "Dal", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        range.Children.Add(startBox);
        range.Children.Add(Nudge("◀", "Un fotogramma indietro", () => Move("start", -1)));
        range.Children.Add(Nudge("▶", "Un fotogramma avanti", () => Move("start", 1)));
        range.Children.Add(new TextBlock { Text = "al", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 6, 0) });
        range.Children.Add(endBox);
        range.Children.Add(Nudge("◀", "Un fotogramma indietro", () => Move("end", -1)));
        range.Children.Add(Nudge("▶", "Un fotogramma avanti", () => Move("end", 1)));
        // Immagine e mosaico: pulsanti con sola icona.
        imageBtn = FileToolUi.Btn("", 38);
        imageBtn.Margin = new Thickness(14, 0, 6, 0);
        imageBtn.Padding = new Thickness(0);
        imageBtn.Content = PictureIcon();
        imageBtn.ToolTip = "Metti un'immagine sopra il video: la sposti, la ridimensioni e scegli da quando a quando si vede";
        imageBtn.Click += (_, _) => AddImage();
        range.Children.Add(imageBtn);
        censorBtn = FileToolUi.Btn("", 38);
        censorBtn.Margin = new Thickness(0, 0, 6, 0);
        censorBtn.Padding = new Thickness(0);
        censorBtn.Content = MosaicIcon();
        censorBtn.ToolTip = "Censura: disegna un riquadro sul video e lo copri con un mosaico";
        censorBtn.Click += (_, _) => SetCensorMode(!censorOn);
        range.Children.Add(censorBtn);
        var whole = FileToolUi.Btn("Tutto il video", 110);
        whole.Margin = new Thickness(0, 0, 0, 0);
        whole.Click += (_, _) =>
        {
            if (src == null) return;
            timeline.Start = 0;
            timeline.End = src.Duration.TotalSeconds;
            timeline.Playhead = 0;
            SyncFromTimeline();
            timeline.InvalidateVisual();
            RequestPreview(0);
        };
        range.Children.Add(whole);
        range.Children.Add(lengthText);
        under.Children.Add(range);

        var saveRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        modeBox.Items.Add("GIF animata");
        modeBox.Items.Add("Video MP4 (la parte scelta)");
        modeBox.Items.Add("Immagini JPG (un file per fotogramma)");
        modeBox.SelectedIndex = 0;
        modeBox.Width = 290;
        saveRow.Children.Add(new TextBlock { Text = "Salva come", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        saveRow.Children.Add(modeBox);
        saveRow.Children.Add(subfolderBox);
        under.Children.Add(saveRow);

        var fpsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        FillFps();
        fpsRow.Children.Add(new TextBlock { Text = "Fotogrammi al secondo", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        fpsRow.Children.Add(fpsBox);
        fpsRow.Children.Add(new TextBlock { Text = "Larghezza", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 6, 0) });
        fpsRow.Children.Add(widthBox);
        under.Children.Add(fpsRow);

        var qualityRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        qualityRow.Children.Add(new TextBlock { Text = "Qualita'", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        qualityRow.Children.Add(qualityBox);
        qualityRow.Children.Add(qualityText);
        under.Children.Add(qualityRow);

        under.Children.Add(estimate);
        under.Children.Add(sizeText);

        root.Children.Add(under);

        // l'anteprima riempie lo spazio restante
        var preGrid = new Grid();
        preGrid.Children.Add(preview);
        preGrid.Children.Add(previewMsg);
        preGrid.Children.Add(new Border { Background = PrivacyShade.Brush(), IsHitTestVisible = false });
        preGrid.Children.Add(cov);
        root.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(12, 13, 16)), BorderBrush = DlgUi.Line,
            BorderThickness = new Thickness(1), Child = preGrid, MinHeight = 200,
        });
        Content = root;
        previewMsg.Text = "Leggo il video...";

        // --- reazioni ai comandi ---
        qualityBox.ValueChanged += (_, _) => UpdateEstimate();
        // Changes made while FillFps refills the list are ignored, so the estimate is not computed
        // against a half-filled list.
        fpsBox.SelectionChanged += (_, _) => { if (!fillingFps) UpdateEstimate(); };
        subfolderBox.Click += (_, _) => { };
        modeBox.SelectionChanged += (_, _) =>
        {
            FillFps();
            fpsBox.IsEnabled = !Mp4Mode;
            subfolderBox.Visibility = JpgMode ? Visibility.Visible : Visibility.Collapsed;
            go.Content = Mp4Mode ? "Salva il video MP4" : JpgMode ? "Salva le immagini JPG" : "Crea la GIF";
            // Switching mode picks the width again, because only the GIF mode defaults to 480.
            if (src != null && widthBox.Items.Count > 0)
                widthBox.SelectedIndex = DefaultWidthIndex();
            UpdateEstimate();
        };
        widthBox.SelectionChanged += (_, _) => UpdateEstimate();

        timeline.Changed += (kind, t) =>
        {
            SyncFromTimeline();
            // cosi' puoi controllare visivamente dove si fermano i due estremi
            RequestPreview(t);
        };
        startBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitBox("start"); };
        endBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitBox("end"); };
        startBox.LostFocus += (_, _) => CommitBox("start");
        endBox.LostFocus += (_, _) => CommitBox("end");

        go.Click += async (_, _) => await CreateAsync();
        close.Click += CloseHandler;
        show.Click += (_, _) => { if (lastOutput != null) this.reveal?.Invoke(lastOutput); };
        // Closing the window cancels any export still running.
        Closing += (_, _) => cts?.Cancel();
        Loaded += async (_, _) => await OpenAsync();
    }

    /// <summary>Piccolo pulsante che sposta un estremo del tratto di un fotogramma.</summary>
    static Button Nudge(string label, string tip, Action a)
    {
        var b = FileToolUi.Btn(label, 28);
        b.Margin = new Thickness(2, 0, 0, 0);
        b.ToolTip = tip;
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>Riempie la scelta dei fotogrammi al secondo: i passi per le immagini JPG, i valori fissi per GIF e MP4.</summary>
    void FillFps()
    {
        // The flag lets the SelectionChanged handler skip the intermediate selections that Clear
        // and refilling produce.
        fillingFps = true;
        fpsBox.Items.Clear();
        if (JpgMode)
        {
            foreach (var c in JpgFps) fpsBox.Items.Add(c.label);
            // JPG starts at one frame per second, and GIF and MP4 start at 10 fps.
            fpsBox.SelectedIndex = Array.FindIndex(JpgFps, j => j.fps == 1);
            fpsBox.Width = 210;
        }
        else
        {
            foreach (int e in FpsChoices) fpsBox.Items.Add(e + " fps");
            fpsBox.SelectedIndex = Array.IndexOf(FpsChoices, 10);
            fpsBox.Width = 70;
        }
        fillingFps = false;
    }

    async Task OpenAsync()
    {
        try
        {
            src = await VideoSource.OpenAsync(path);
            double total = src.Duration.TotalSeconds;
            // Durations of 0.1 s or less are treated as unreadable, since the range always needs a
            // 0.05 s gap between its ends.
            if (total <= 0.1) throw new InvalidOperationException("il video non ha una durata leggibile");

            timeline.Duration = total;
            timeline.Start = 0;
            timeline.End = total;
            timeline.Playhead = 0;

            cbar.Duration = total;
            // Max(1, …) avoids a division by zero when the height is reported as 0.
            cov.Aspect = (double)src.Width / Math.Max(1, src.Height);
            widthItems.Clear();
            widthItems.Add(($"Originale ({src.Width} px)", 0));
            // Due terzi e meta' della larghezza originale, poi le larghezze fisse solo se sotto l'originale e non gia' in elenco.
            widthItems.Add(($"Due terzi ({(int)Math.Round(src.Width * 2.0 / 3)} px)", (int)Math.Round(src.Width * 2.0 / 3)));
            widthItems.Add(($"Meta' ({(int)Math.Round(src.Width / 2.0)} px)", (int)Math.Round(src.Width / 2.0)));
            // Fixed widths are added only when they are smaller than the source and are not
            // already in the list. For a 960 px video, "Half" is 480, so 480 is not added a second
            // time.
            foreach (int w in AbsoluteWidths) if (w < src.Width && !widthItems.Any(x => x.width == w)) widthItems.Add((w + " px", w));
            foreach (var c in widthItems) widthBox.Items.Add(c.label);
            widthBox.SelectedIndex = DefaultWidthIndex();
            SyncFromTimeline();
            go.IsEnabled = true;
            status.Text = $"Video di {src.Width} x {src.Height} pixel, {src.Fps:0.##} fotogrammi al secondo, durata {Fmt(total)}. Trascina le maniglie gialle per scegliere il tratto, clicca sulla barra per vedere un fotogramma.";
            previewMsg.Text = "";
            RequestPreview(0);
            _ = LoadThumbsAsync();
        }
        catch (Exception ex)
        {
            previewMsg.Text = "Non riesco a leggere questo video.\n" + ex.Message + "\n(Windows non ha il codec per questo formato)";
        }
    }

    /// <summary>Miniature sotto la timeline: quale parte del filmato c'e'.</summary>
    async Task LoadThumbsAsync()
    {
        var s = src;
        if (s == null) return;
        const int n = 14;
        timeline.Thumbs = new BitmapSource?[n];
        for (int i = 0; i < n; i++)
        {
            // Stops when the window has closed or the source has been replaced while thumbnails
            // were still loading. A frame already requested still completes, but it is not stored.
            if (!IsLoaded || src != s) return;
            try
            {
                // Each thumbnail is taken at the middle of its slot. With 14 slots on a 70 s
                // video, slot 0 is at 2.5 s and slot 13 at 67.5 s.
                byte[] jpg = await s.FrameAsync(TimeSpan.FromSeconds(s.Duration.TotalSeconds * (i + 0.5) / n), 160);
                timeline.Thumbs[i] = ToBitmap(jpg);
                timeline.InvalidateVisual();
            }
            catch { /* nessuna miniatura per questo punto */ }
        }
    }

    static BitmapSource ToBitmap(byte[] bytes)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodes the image during EndInit, so the memory stream is no longer needed
        // afterwards.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(bytes);
        img.EndInit();
        // Frozen bitmaps cannot be changed and can be shared across threads.
        img.Freeze();
        return img;
    }

    /// <summary>Mostra il fotogramma di un certo istante. Una richiesta superata da una piu' recente viene abbandonata, e si aspetta un attimo prima di decodificare.</summary>
    async void RequestPreview(double t)
    {
        var s = src;
        if (s == null) return;
        // Each call takes a new sequence number. Any older request still waiting or decoding sees
        // that the number has moved on and drops its frame, so only the latest cursor position
        // reaches the preview.
        int my = ++previewSeq;
        // la sovrapposizione del mosaico segue il cursore senza aspettare un nuovo fotogramma
        cov.Time = t;
        cbar.Playhead = t;
        cov.InvalidateVisual();
        cbar.InvalidateVisual();
        // A short pause so that dragging a handle fires one decode when the mouse stops, not one
        // per mouse move. The check after it discards the request if a newer one started during
        // the pause.
        await Task.Delay(100);
        if (my != previewSeq) return;
        try
        {
            // The preview frame is decoded at most 800 pixels wide, or at the video width if that
            // is smaller, to keep decoding cheap.
            byte[] jpg = await s.FrameAsync(TimeSpan.FromSeconds(t), Math.Min(s.Width, 800));
            // Checked again after the decode, because a newer request may have started while this
            // frame was being read. Without it a slow old frame could overwrite a newer one.
            if (my != previewSeq) return;
            // The frame and its time are kept so RefreshCensor can redraw the mosaic on this same
            // image without asking the video for it again.
            lastFrame = jpg;
            lastFrameT = t;
            preview.Source = CensoredBitmap(jpg, t);
            frameInfo.Text = $"Fotogramma mostrato: {Fmt(t)}  (n. {(int)Math.Round(t * s.Fps)})";
        }
        catch
        {
            // un fotogramma illeggibile: si lascia l'ultima immagine
        }
    }

    /// <summary>Mostra nei campi gli estremi correnti della timeline.</summary>
    void SyncFromTimeline()
    {
        syncing = true;
        // Writing to the boxes while the flag is set makes CommitBox return immediately, so a
        // value just formatted is not parsed back into the timeline.
        startBox.Text = Fmt(timeline.Start);
        endBox.Text = Fmt(timeline.End);
        syncing = false;
        UpdateEstimate();
    }

    /// <summary>Legge un campo testuale e aggiorna la timeline (minuti:secondi, mm:ss, oppure secondi a mano).</summary>
    void CommitBox(string which)
    {
        if (syncing || src == null) return;
        var box = which == "start" ? startBox : endBox;
        if (TryParse(box.Text, out double v))
        {
            double total = timeline.Duration;
            // The start is kept at least 0.05 s before the end, and never below 0. The end is kept
            // at least 0.05 s after the start and never past the duration, so the range can never
            // be empty or inverted.
            if (which == "start") timeline.Start = Math.Clamp(v, 0, Math.Max(0, timeline.End - 0.05));
            else timeline.End = Math.Clamp(v, Math.Min(total, timeline.Start + 0.05), total);
            timeline.Playhead = which == "start" ? timeline.Start : timeline.End;
            RequestPreview(timeline.Playhead);
        }
        SyncFromTimeline();
        timeline.InvalidateVisual();
    }

    /// <summary>Sposta un estremo di qualche fotogramma, come le frecce delle timeline dei programmi di montaggio.</summary>
    void Move(string which, int frames)
    {
        if (src == null) return;
        // One frame in seconds, used as the nudge step. At 25 fps that is 0.04 s. Max(1, …) keeps
        // a zero or missing frame rate from dividing by zero.
        double step = 1.0 / Math.Max(1, src.Fps);
        double total = timeline.Duration;
        // The same clamps as CommitBox, so nudging can never push one handle across the other or
        // outside the video.
        if (which == "start") timeline.Start = Math.Clamp(timeline.Start + frames * step, 0, Math.Max(0, timeline.End - 0.05));
        else timeline.End = Math.Clamp(timeline.End + frames * step, Math.Min(total, timeline.Start + 0.05), total);
        timeline.Playhead = which == "start" ? timeline.Start : timeline.End;
        SyncFromTimeline();
        timeline.InvalidateVisual();
        RequestPreview(timeline.Playhead);
    }

    /// <summary>Fotogrammi al secondo scelti: per le JPG il passo scelto (0 = quelli del video), altrimenti quelli della GIF.</summary>
    double Fps
    {
        get
        {
            // SelectedIndex is -1 while FillFps clears and refills the list. The clamp keeps a
            // read made at that moment inside the array instead of throwing.
            if (!JpgMode) return FpsChoices[Math.Clamp(fpsBox.SelectedIndex, 0, FpsChoices.Length - 1)];
            double f = JpgFps[Math.Clamp(fpsBox.SelectedIndex, 0, JpgFps.Length - 1)].fps;
            // A step of 0 means every frame of the video, so the source frame rate is used. If
            // there is no source yet, 25 is used.
            return f > 0 ? f : src?.Fps ?? 25;
        }
    }
    /// <summary>
    /// Index 0 is "Original" and yields 0, which later code reads as "keep the source width". Any
    /// other choice is capped at the source width.
    /// </summary>
    int OutWidth => (src != null && widthBox.SelectedIndex > 0 && widthBox.SelectedIndex < widthItems.Count) ? Math.Min(widthItems[widthBox.SelectedIndex].width, src.Width) : 0;

    static string FmtBytes(long b)
    {
        // Below 1 MiB the size is shown in whole KB, with at least 1, so 500 bytes shows as "1
        // KB". From 1 MiB up it shows one decimal, so 3,407,872 bytes shows as "3.3 MB".
        if (b < 1 << 20) return Math.Max(1, b / 1024) + " KB";
        return (b / 1048576.0).ToString("0.0") + " MB";
    }

    /// <summary>Tempo come mm:ss.cc, sempre col punto decimale.</summary>
    static string Fmt(double s)
    {
        if (s < 0) s = 0;
        int m = (int)(s / 60);
        double sec = s - m * 60;
        // For example, 75.5 s becomes "01:15.50". The comma is replaced because cultures with a
        // decimal comma would otherwise format it as "15,50". Minutes are not wrapped into hours.
        return $"{m:00}:{sec:00.00}".Replace(',', '.');
    }

    /// <summary>Legge un tempo scritto come secondi, minuti:secondi o ore:minuti:secondi (virgola o punto per i decimali).</summary>
    static bool TryParse(string text, out double sec)
    {
        sec = 0;
        // Each colon-separated part multiplies the running total by 60. "1:02.5" gives 62.5 s, and
        // "1:2:3" gives 3723 s. A negative or non-numeric part rejects the whole text.
        text = text.Trim().Replace(',', '.');
        if (text.Length == 0) return false;
        double total = 0;
        foreach (string part in text.Split(':'))
        {
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || d < 0) return false;
            total = total * 60 + d;
        }
        sec = total;
        return true;
    }

    /// <summary>Larghezza preselezionata: per la GIF di un video piu' largo di 480 pixel si parte da 480, se e' in elenco; altrimenti dall'originale.</summary>
    int DefaultWidthIndex()
    {
        // Only the GIF mode (index 0) starts below the original size. If 480 is not in the list,
        // FindIndex returns -1, and Max turns that into index 0.
        if (src == null || modeBox.SelectedIndex != 0 || src.Width <= 480) return 0;
        return Math.Max(0, widthItems.FindIndex(x => x.width == 480));
    }

    /// <summary>Aggiorna durata, qualita', riepilogo e peso stimato per il formato scelto.</summary>
    void UpdateEstimate()
    {
        int q = (int)qualityBox.Value;
        if (src == null) { qualityText.Text = q.ToString(); return; }
        double len = timeline.End - timeline.Start;
        lengthText.Text = $"Durata {len:0.00} s";
        if (Mp4Mode)
        {
            // Un video resta un video: peso stimato dal bitrate impostato, senza fotogrammi ne' tavolozza da contare.
            var (vw, vh) = Mp4Trimmer.OutSize(src, OutWidth);
            qualityText.Text = $"{q}  (circa {Mp4Trimmer.VideoBitrate(vw, vh, src.Fps, q) / 1e6:0.0} Mbit/s)";
            estimate.Foreground = DlgUi.Dim;
            estimate.Text = $"Video MP4 di {vw} x {vh} pixel a {src.Fps:0.##} fotogrammi al secondo, durata {len:0.0} s. Il tratto viene ricodificato in H.264 con l'audio.";
            sizeText.Text = "Peso stimato: circa " + FmtBytes(Mp4Trimmer.EstimateBytes(len, vw, vh, src.Fps, q));
            if (!busy) go.IsEnabled = len > 0.05;
            // Raising the sequence cancels any GIF or JPG estimate still running, so a late result
            // from another mode cannot overwrite the MP4 figure.
            estSeq++;
            return;
        }
        if (JpgMode)
        {
            // JPEG quality is held between 40 and 100, whatever the slider shows.
            int jq = Math.Clamp(q, 40, 100);
            qualityText.Text = $"{jq}  (qualita' JPEG)";
            int n = JpgSequence.Count(TimeSpan.FromSeconds(timeline.Start), TimeSpan.FromSeconds(timeline.End), Fps);
            int w = OutWidth == 0 ? src.Width : OutWidth;  // larghezza effettiva di ogni JPG (originale = larghezza piena)
            int h = Math.Max(1, (int)Math.Round(w * src.Height / (double)src.Width));
            // More than 5000 files disables saving. The estimate is skipped and the sequence is
            // raised so that pending work is discarded.
            bool many = n > JpgSequence.MaxFiles;
            estimate.Foreground = many ? Brushes.IndianRed : DlgUi.Dim;
            estimate.Text = many
                ? $"{n} file sono troppi (massimo {JpgSequence.MaxFiles}): accorcia il tratto o scegli un intervallo piu' lungo."
                : $"Verranno creati {n} file JPG di {w} x {h} pixel (nome_01.jpg, nome_02.jpg...), uno ogni {1 / Fps:0.##} s.";
            if (!busy) go.IsEnabled = !many;
            if (many) { sizeText.Text = ""; estSeq++; return; }
            sizeText.Text = "Peso stimato: calcolo...";
            _ = EstimateJpgAsync(n, w, jq);
            return;
        }
        qualityText.Text = $"{q}  ({GifMaker.ColorsFor(q)} colori{(q >= 75 ? ", sfumata" : "")})";
        int count = GifMaker.FrameCount(TimeSpan.FromSeconds(timeline.Start), TimeSpan.FromSeconds(timeline.End), Fps);
        int width = OutWidth == 0 ? src.Width : OutWidth;
        int height = Math.Max(1, (int)Math.Round(width * src.Height / (double)src.Width));
        // More than 600 frames disables creating the GIF, and any estimate in flight is
        // invalidated in the same way as for JPG.
        bool tooMany = count > GifMaker.MaxFrames;
        estimate.Foreground = tooMany ? Brushes.IndianRed : DlgUi.Dim;
        estimate.Text = tooMany
            ? $"{count} fotogrammi sono troppi (massimo {GifMaker.MaxFrames}): accorcia il tratto o abbassa i fotogrammi al secondo."
            : $"La GIF avra' {count} fotogrammi di {width} x {height} pixel e durera' {count / Fps:0.0} s. Piu' fotogrammi, dimensioni e qualita', piu' pesa il file.";
        if (!busy) go.IsEnabled = !tooMany;
        if (tooMany) { sizeText.Text = ""; estSeq++; return; }
        sizeText.Text = "Peso stimato: calcolo...";
        _ = EstimateGifAsync(count, width, q);
    }

    /// <summary>Stima quanto peserebbe la sequenza di immagini JPG codificando due fotogrammi campione del tratto. Si ricalcola dopo una pausa, come per la GIF.</summary>
    async Task EstimateJpgAsync(int count, int w, int jq)
    {
        var s = src;
        if (s == null) return;
        // Taking a number here and rechecking it after every await means only the most recent
        // estimate writes to sizeText.
        int my = ++estSeq;
        // The range is read before the delay so that the samples match the range the estimate was
        // started for.
        double start = timeline.Start, end = timeline.End;
        // The delay lets several quick changes settle into a single estimate. Any change that
        // starts a newer estimate makes this one return at the check below.
        await Task.Delay(600);
        if (my != estSeq) return;
        try
        {
            var samples = new List<byte[]>();
            foreach (double f in new[] { 0.3, 0.7 })  // due fotogrammi campione, al 30 e al 70 per cento del tratto
            {
                samples.Add(await s.FrameAsync(TimeSpan.FromSeconds(start + (end - start) * f), w));
                if (my != estSeq) return;
            }
            long est = await JpgSequence.EstimateBytesAsync(samples, count, jq);
            if (my != estSeq) return;
            // margine del 10 per cento
            sizeText.Text = "Peso stimato: circa " + FmtBytes((long)(est * 1.1)) + " in tutto  (indicativo: puo' variare del 30% circa)";
        }
        catch { if (my == estSeq) sizeText.Text = ""; }
    }

    /// <summary>Stima in byte quanto pesera' la GIF codificando tre gruppi di fotogrammi campione (inizio, meta', fine del tratto) e riportandoli a tutti i fotogrammi. Si ricalcola dopo una pausa.</summary>
    async Task EstimateGifAsync(int n, int w, int q)
    {
        var s = src;
        if (s == null) return;
        int my = ++estSeq;
        double start = timeline.Start, end = timeline.End;
        double fps = Fps;
        await Task.Delay(700);
        if (my != estSeq) return;
        try
        {
            // The key rounds times to hundredths, so ranges that differ only below 0.01 s share
            // the same samples.
            string key = $"{start:0.00}|{end:0.00}|{w}|{fps}";
            if (!sampleCache.TryGetValue(key, out var groups))
            {
                // The cache is emptied once it holds more than six ranges, which keeps the memory
                // used by decoded frames bounded.
                if (sampleCache.Count > 6) sampleCache.Clear();
                groups = new List<IReadOnlyList<byte[]>>();
                double span = Math.Max(0, end - start);
                foreach (double f in new[] { 0.15, 0.5, 0.85 })  // tre momenti del tratto
                {
                    var frames = new List<byte[]>();
                    // fino a tre fotogrammi consecutivi, al passo della GIF, senza uscire dal tratto
                    double t0 = Math.Max(start, Math.Min(end - 3 / fps, start + span * f));
                    // On very short ranges fewer than three frames may fit. A group can then be
                    // empty.
                    for (int i = 0; i < 3 && t0 + i / fps <= end; i++)
                    {
                        frames.Add(await s.FrameAsync(TimeSpan.FromSeconds(t0 + i / fps), w));
                        if (my != estSeq) return;
                    }
                    groups.Add(frames);
                }
                sampleCache[key] = groups;
            }
            long total = await GifMaker.EstimateBytesAsync(groups, n, q);
            if (my != estSeq) return;
            // margine del 20 per cento
            total = (long)(total * 1.2);
            sizeText.Text = "Peso stimato: circa " + FmtBytes(total) + "  (indicativo: puo' variare del 30% circa)";
        }
        catch { if (my == estSeq) sizeText.Text = ""; }
    }

    /// <summary>Salva il tratto scelto nel formato scelto, accanto al video; finche' lavora il pulsante Chiudi diventa Annulla.</summary>
    async Task CreateAsync()
    {
        // The busy flag blocks a second export while one is running, because the button may be
        // clicked again before it is disabled.
        if (src == null || busy) return;
        busy = true;
        go.IsEnabled = false;
        show.Visibility = Visibility.Collapsed;
        bar.Visibility = Visibility.Visible;
        bar.Value = 0;
        cts = new CancellationTokenSource();
        // The source is captured locally, so the token passed below stays the one created for this
        // run.
        var runCts = cts;
        var from = TimeSpan.FromSeconds(timeline.Start);
        var to = TimeSpan.FromSeconds(timeline.End);
        bool mp4 = Mp4Mode;
        bool jpg = JpgMode;
        // The JPG mode gets no single output path here. JpgSequence chooses the names and the
        // folder, and returns the first file.
        string outPath = jpg ? ""
            : mp4 ? Mp4Trimmer.FreeName(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path))
            : GifMaker.FreeName(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        status.Text = "Preparo...";
        close.Content = "Annulla";
        // The handlers are swapped rather than added, so that during the export the button only
        // cancels. Adding without removing would both cancel and close.
        close.Click -= CloseHandler;
        close.Click += CancelHandler;
        try
        {
            // Progress can be reported from outside the UI thread, so it is posted to the
            // dispatcher before the controls are touched.
            Action<double, string> progress = (p, m) => Dispatcher.BeginInvoke(new Action(() =>
            {
                bar.Value = p;
                status.Text = m;
            }));
            if (jpg)
            {
                var (made, first, folder) = await JpgSequence.CreateAsync(src, from, to, Fps, OutWidth, (int)qualityBox.Value,
                    subfolderBox.IsChecked == true, progress, runCts.Token, ExportBoxes());
                lastOutput = first;
                status.Text = $"Create {made} immagini JPG: da {Path.GetFileName(first)} in {(subfolderBox.IsChecked == true ? "una nuova cartella (" + Path.GetFileName(folder) + ")" : "accanto al video")}.";
                show.Content = "Mostra le immagini nella cartella";
                show.Visibility = Visibility.Visible;
                onCreated(first);
            }
            else
            {
                string outFile = mp4
                    ? await Mp4Trimmer.ExportAsync(src, from, to, OutWidth, (int)qualityBox.Value, outPath, progress, runCts.Token, ExportBoxes())
                    : await GifMaker.CreateAsync(src, from, to, Fps, OutWidth, (int)qualityBox.Value, outPath, progress, runCts.Token, ExportBoxes());
                var info = new FileInfo(outFile);
                lastOutput = outFile;
                status.Text = $"{(mp4 ? "Video creato" : "GIF creata")}: {info.Name}  ({FmtBytes(info.Length)}), accanto al video.";
                show.Content = mp4 ? "Mostra il video nella cartella" : "Mostra la GIF nella cartella";
                show.Visibility = Visibility.Visible;
                onCreated(outFile);
            }
        }
        catch (OperationCanceledException)
        {
            status.Text = "Annullato.";
        }
        catch (Exception ex)
        {
            status.Text = (mp4 ? "Non sono riuscito a salvare il video: " : jpg ? "Non sono riuscito a salvare le immagini: " : "Non sono riuscito a creare la GIF: ") + ex.Message;
        }
        // This runs after success, cancellation and error alike. It gives the button back its
        // close action and clears the busy state.
        close.Content = "Chiudi";
        close.Click -= CancelHandler;
        close.Click += CloseHandler;
        bar.Visibility = Visibility.Collapsed;
        busy = false;
        // Recomputes the estimate now that busy is false, which also re-enables the create button
        // when the range is valid.
        UpdateEstimate();
    }

    /// <summary>Copia dei riquadri da passare all'esportazione, o null quando nessun riquadro e' ancora aggiunto.</summary>
    IReadOnlyList<CensorBox>? ExportBoxes() => boxes.Count == 0 ? null
        : boxes.Select(b => new CensorBox { X = b.X, Y = b.Y, W = b.W, H = b.H, Start = b.Start, End = b.End, Level = b.Level, Image = b.Image, ImgAspect = b.ImgAspect }).ToList();

    // --- icone dei pulsanti immagine e mosaico ---
    static FrameworkElement MosaicIcon()
    {
        var canvas = new Canvas { Width = 22, Height = 15 };
        // sei quadratini in 2x3 con grigi alterni: un mosaico
        ReadOnlySpan<byte> greys = new byte[] { 255, 112, 32, 184, 64, 224 };
        for (int i = 0; i < 6; i++)
        {
            byte g = greys[i];
            var sq = new Rectangle { Width = 6.5, Height = 6.5, Fill = new SolidColorBrush(Color.FromRgb(g, g, g)), Stroke = new SolidColorBrush(Color.FromRgb(128, 128, 128)), StrokeThickness = 0.5 };
            Canvas.SetLeft(sq, (i % 3) * 7.5);
            Canvas.SetTop(sq, (i / 3) * 7.5);
            canvas.Children.Add(sq);
        }
        return canvas;
    }

    static FrameworkElement PictureIcon()
    {
        // Ogni tratto e ogni riempimento legge il colore del pulsante che lo contiene, tema chiaro e tema scuro compresi.
        void Follow(Shape sh, DependencyProperty p)
            => sh.SetBinding(p, new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1),
            });
        var canvas = new Canvas { Width = 22, Height = 16 };
        var rect = new Rectangle { Width = 21, Height = 15, StrokeThickness = 1.3, RadiusX = 2, RadiusY = 2 };
        Follow(rect, Shape.StrokeProperty);
        Canvas.SetLeft(rect, 0.5);
        Canvas.SetTop(rect, 0.5);
        var sun = new Ellipse { Width = 4, Height = 4 };
        Follow(sun, Shape.FillProperty);
        Canvas.SetLeft(sun, 14);
        Canvas.SetTop(sun, 3.5);
        var hill = new Polygon { Points = new PointCollection { new Point(2, 14), new Point(8, 6.5), new Point(12, 11), new Point(15, 8.5), new Point(20, 14) } };
        Follow(hill, Shape.FillProperty);
        canvas.Children.Add(rect);
        canvas.Children.Add(sun);
        canvas.Children.Add(hill);
        return canvas;
    }

    /// <summary>Aggiunge un riquadro con un'immagine da mettere sopra al video: al centro, dall'istante corrente per 3 secondi; si sposta e si ridimensiona come i riquadri del mosaico.</summary>
    void AddImage()
    {
        if (src == null) return;
        var dlg = new OpenFileDialog { Title = "Scegli l'immagine da mettere sul video", Filter = "Immagini|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff|Tutti i file|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        double aspect = VideoCensor.AspectOf(dlg.FileName);
        if (aspect <= 0) { status.Text = "Non riesco a leggere questa immagine."; return; }
        // 30% della larghezza per partire, nel rapporto dell'immagine, e al massimo 60% dell'altezza.
        double ar = (double)src.Width / Math.Max(1, src.Height);
        // Sizes are fractions of the frame. On a 16:9 video (ar ≈ 1.78), a square image gets w =
        // 0.3 and h ≈ 0.53. If h goes past 0.6, the height is fixed at 0.6 and the width is
        // recomputed to keep the image's aspect ratio.
        double w = 0.3, h = w * ar / aspect;
        if (h > 0.6) { h = 0.6; w = h * aspect / ar; }
        double total = timeline.Duration;
        // The start is kept at least 0.2 s before the end of the video, so a new box always covers
        // some time. The box lasts 3 s, or until the video ends.
        double t = Math.Clamp(timeline.Playhead, 0, Math.Max(0, total - 0.2));
        var b = new CensorBox { Image = dlg.FileName, ImgAspect = aspect, X = (1 - w) / 2, Y = (1 - h) / 2, W = w, H = h, Start = t, End = Math.Min(total, t + 3) };
        boxes.Add(b);
        // aggiungendo un'immagine si passa subito alla modifica dei riquadri
        if (!censorOn) SetCensorMode(true);
        Select(b);
        cbar.Relayout();
        RefreshCensor();
    }

    // --- censura: riquadri mosaicati che viaggiano col video ---

    /// <summary>Costruisce gli strumenti sopra l'anteprima: la barra coi tempi di ogni riquadro e i controlli per scegliere la definizione del mosaico.</summary>
    void BuildCensorUi(DockPanel root)
    {
        foreach (var lv in CensorBox.Levels) levelBox.Items.Add(lv.Item1);
        levelBox.SelectedIndex = 2;
        censorTools.Children.Add(new TextBlock { Text = "Riquadri:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), FontWeight = FontWeights.SemiBold });
        censorTools.Children.Add(new TextBlock { Text = "Definizione mosaico", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        censorTools.Children.Add(levelBox);
        delBox.Margin = new Thickness(10, 0, 0, 0);
        delBox.IsEnabled = false;
        censorTools.Children.Add(delBox);
        censorTools.Children.Add(new TextBlock { Text = "Disegna un riquadro sul video per il mosaico.", ToolTip = "Sposta e ridimensiona il riquadro con il mouse. Nella barra sopra il video trascini i lati per cambiare dove inizia e dove finisce. Canc elimina il riquadro scelto.",
            Foreground = DlgUi.Dim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        DockPanel.SetDock(censorTools, Dock.Top);
        root.Children.Add(censorTools);

        DockPanel.SetDock(cbar, Dock.Top);
        root.Children.Add(cbar);

        cbar.Boxes = boxes; cov.Boxes = boxes;
        cov.Created += (x, y, w, h) =>
        {
            double total = timeline.Duration;
            // The same start rule as AddImage, for boxes drawn with the mouse.
            double t = Math.Clamp(timeline.Playhead, 0, Math.Max(0, total - 0.2));
            var b = new CensorBox { X = x, Y = y, W = w, H = h, Start = t, End = Math.Min(total, t + 3), Level = Math.Max(0, levelBox.SelectedIndex) };
            boxes.Add(b);
            Select(b);
            cbar.Relayout();
            RefreshCensor();
        };
        cov.SelectionChanged += b => Select(b);
        cov.BoxChanged += () => RefreshCensor();
        cbar.SelectionChanged += b => { Select(b); KeepPlayheadIn(b); };
        cbar.Changed += b => { KeepPlayheadIn(b); RefreshCensor(); };

        levelBox.SelectionChanged += (_, _) =>
        {
            if (fillingLevel || cov.Selected == null) return;
            cov.Selected.Level = Math.Max(0, levelBox.SelectedIndex);
            RefreshCensor();
        };
        // elimina il riquadro selezionato
        delBox.Click += (_, _) => DeleteSelected();
        PreviewKeyDown += (_, e) =>
        {
            // Canc cancella SOLO se non stai scrivendo in un campo: altrimenti cancellare una lettera in un TextBox cancellerebbe anche il mosaico.
            if (e.Key == Key.Delete && censorOn && cov.Selected != null && !(Keyboard.FocusedElement is TextBox))
            { DeleteSelected(); e.Handled = true; }
        };
    }

    void SetCensorMode(bool on)
    {
        censorOn = on;
        // Attivo = i clic sul video disegnano e selezionano i riquadri.
        cov.IsHitTestVisible = on;
        censorTools.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        cbar.Visibility = on || boxes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        censorBtn.Background = on ? FileToolUi.Accent : Brushes.Transparent;
        if (!on) Select(null);
        cbar.Relayout();
    }

    void Select(CensorBox? b)
    {
        cov.Selected = b;
        cbar.Selected = b;
        // The flag stops the level combo's handler from writing the displayed value back into the
        // box being selected.
        fillingLevel = true;
        if (b != null) levelBox.SelectedIndex = Math.Clamp(b.Level, 0, CensorBox.Levels.Length - 1);
        fillingLevel = false;
        delBox.IsEnabled = b != null;
        // Image boxes have no mosaic level, so the combo is disabled while one is selected.
        levelBox.IsEnabled = b == null || !b.IsImage;  // un'immagine non ha definizione di mosaico da scegliere: il campo si spegne
        cov.InvalidateVisual();
        cbar.InvalidateVisual();
    }

    /// <summary>Se si seleziona un riquadro fuori dal tempo a cui si era (o lo si trascina via), ci si porta l'istante fermo dentro quel riquadro: cosi' si vede subito cosa ci sara'.</summary>
    void KeepPlayheadIn(CensorBox b)
    {
        if (b == null || src == null) return;
        double t = timeline.Playhead;
        if (b.ActiveAt(t)) return;
        // Before the box, the playhead moves to the box start. After it, the playhead moves to one
        // frame before the box end. At 25 fps with End = 8, that is 7.96 s, because the exact end
        // could fall just outside the box.
        timeline.Playhead = t < b.Start ? b.Start : Math.Max(b.Start, b.End - 1.0 / Math.Max(1, src.Fps));
        timeline.InvalidateVisual();
        RequestPreview(timeline.Playhead);
    }

    void DeleteSelected()
    {
        if (cov.Selected == null) return;
        boxes.Remove(cov.Selected);
        Select(null);
        cbar.Relayout();
        // The bar of box times stays visible while boxes exist or while editing is on, and is
        // hidden only when both are off.
        if (!censorOn && boxes.Count == 0) cbar.Visibility = Visibility.Collapsed;
        RefreshCensor();
    }

    /// <summary>Cambia qualcosa sui riquadri: ridisegna la sovrapposizione e la barra, e il mosaico sull'ultimo fotogramma in memoria.</summary>
    void RefreshCensor()
    {
        cov.InvalidateVisual();
        cbar.InvalidateVisual();
        if (lastFrame != null)  // subito con il fotogramma in memoria, senza aspettare il codec
            preview.Source = CensoredBitmap(lastFrame, lastFrameT);
    }

    /// <summary>Il fotogramma con il mosaico dentro, cosi' come uscira' nel file. Se non c'e' censura viene restituito com'e'.</summary>
    BitmapSource? CensoredBitmap(byte[] bytes, double t)
    {
        // When no box is active at this time, the JPG is shown directly without a decode and
        // re-encode.
        if (!boxes.Any(b => b.ActiveAt(t))) return ToBitmap(bytes);
        try
        {
            using var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(bytes);
            VideoCensor.Apply(img, boxes, t);
            // BMP: per un'anteprima basta un formato senza compressione.
            using var ms = new MemoryStream();
            SixLabors.ImageSharp.ImageExtensions.SaveAsBmp(img, ms);
            return ToBitmap(ms.ToArray());
        }
        catch
        {
            // If the mosaic cannot be applied, the plain frame is shown instead of leaving the
            // preview blank.
            return ToBitmap(bytes);
        }
    }

    void CloseHandler(object sender, RoutedEventArgs e) => Close();
    void CancelHandler(object sender, RoutedEventArgs e) => cts?.Cancel();
}
