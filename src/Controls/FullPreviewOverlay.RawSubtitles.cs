/*
 * Drives three features of the full-screen preview: developing RAW photos, showing subtitles over
 * video, and the tools menu for the current item. For a RAW file, LoadRawAsync prepares the view
 * and records rawPath. ReloadRawAsync then opens a RawDecoder session off the UI thread, and
 * RenderRawAsync turns that session into an image using the current exposure and contrast; slider
 * changes re-render and SaveRawAsync writes a full-size copy. Subtitle cues parsed from a file are
 * shown by a 100 ms DispatcherTimer that looks up the video position, and subtitles produced by
 * TranscribeDialog arrive through its static event, possibly deferred through pendingSubFile and
 * pendingSubMedia. ApplyToolsVisibility and ToolsToggle_Click send the tools button to the PDF,
 * video or image menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay
{
    public event Action<string, bool>? PdfImagesRequested;

    /// <summary>
    /// Builds the RAW side panel at most once, because rawBuilt stops a second call from adding the
    /// controls and their handlers again. The fields created here (rawStatus, rawInfoText, rawSave
    /// and the sliders) are read by the other RAW methods, so LoadRawAsync calls this before
    /// touching them.
    /// </summary>
    private void BuildRawTools() {
        if (rawBuilt)
            return;
        rawBuilt = true;
        var fg = (Brush)FindResource("TextBrush");
        var dim = (Brush)FindResource("DimBrush");

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Sviluppo RAW", FontWeight = FontWeights.SemiBold, FontSize = 14, Foreground = fg });
        rawInfoText = new TextBlock {
            Foreground = dim, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 8)
        };
        panel.Children.Add(rawInfoText);
        (rawEv, rawEvText) = LabeledSlider(panel, "Esposizione", -4.0, 4.0, 0.0, 0.1);
        (rawContrast, rawContrastText) = LabeledSlider(panel, "Contrasto", -100, 100, 25, 5);
        // RawChanged returns early while rawSession is null, so slider changes made before a file
        // is open do not trigger a render.
        rawEv.ValueChanged += (_, _) => RawChanged();
        rawContrast.ValueChanged += (_, _) => RawChanged();
        rawWbBox = new CheckBox {
            Content = "Bilanciamento del bianco automatico", Foreground = fg, FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
            Focusable = false, ToolTip = "Di base si usa quello deciso dalla fotocamera"
        };
        // White balance is passed to Session.Open, not to Render, so switching it reopens the
        // whole session instead of re-rendering.
        rawWbBox.Click += (_, _) => { rawAutoWb = rawWbBox.IsChecked == true; _ = ReloadRawAsync(); };
        panel.Children.Add(rawWbBox);
        var reset = new Button { Content = "Reimposta", Height = 26, Margin = new Thickness(0, 8, 0, 0), Focusable = false };
        reset.Style = (Style)FindResource("ToolsBtn");
        // The two values match the start values given to LabeledSlider. Each assignment raises
        // ValueChanged, so two renders start, but the rawRenderId check keeps only the later
        // result.
        reset.Click += (_, _) => { rawEv.Value = 0; rawContrast.Value = 25; };
        panel.Children.Add(reset);

        panel.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("LineBrush"), Margin = new Thickness(0, HandleSize, 0, 8) });
        panel.Children.Add(new TextBlock { Text = "Salva come", Foreground = fg, FontSize = 12 });
        rawFormat = new ComboBox { Margin = new Thickness(0, 4, 0, 0), Focusable = false };
        // The order matters: SaveRawAsync maps indexes 0 to 3 to jpg, png, tif and webp, and the
        // quality row below is shown only for indexes 0 and 1.
        foreach (var f in new[] { "JPG", "PNG", "TIFF (16 bit)", "WEBP" })
            rawFormat.Items.Add(f);
        rawFormat.SelectedIndex = 0;
        panel.Children.Add(rawFormat);
        rawQualityRow = new StackPanel();
        var qrow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        rawQualityText = new TextBlock { Foreground = dim, FontSize = 11, MinWidth = 44, TextAlignment = TextAlignment.Right };
        DockPanel.SetDock(rawQualityText, Dock.Right);
        qrow.Children.Add(rawQualityText);
        qrow.Children.Add(new TextBlock { Text = "Qualita'", Foreground = fg, FontSize = 12 });
        rawQuality = new Slider { Minimum = 50, Maximum = 100, Value = 92, SmallChange = 1, LargeChange = 5, Focusable = false,
            IsSnapToTickEnabled = true, TickFrequency = 1 };
        rawQuality.ValueChanged += (_, _) => rawQualityText.Text = ((int)rawQuality.Value).ToString();
        // Set by hand because the slider's Value of 92 is set in its initializer, before the
        // ValueChanged handler is attached.
        rawQualityText.Text = "92";
        rawQualityRow.Children.Add(qrow);
        rawQualityRow.Children.Add(rawQuality);
        panel.Children.Add(rawQualityRow);
        // Only JPG (0) and PNG (1) keep the quality row. Index 0 is selected before this handler
        // is attached, so the row starts visible, which fits JPG.
        rawFormat.SelectionChanged += (_, _) => rawQualityRow.Visibility = rawFormat.SelectedIndex <= 1 ? Visibility.Visible : Visibility.Collapsed;

        rawSave = new Button {
            Content = "Salva", Height = 30, Margin = new Thickness(0, HandleSize, 0, 0), Focusable = false,
            Background = new SolidColorBrush(Color.FromRgb(192, 57, 43)), Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold
        };
        rawSave.Style = (Style)FindResource("ToolsBtn");
        rawSave.Click += (_, _) => _ = SaveRawAsync();
        panel.Children.Add(rawSave);
        rawStatus = new TextBlock { Foreground = dim, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(rawStatus);

        RawTools.Child = panel;
    }

    private void RawChanged()
    {
        if (rawSession == null) {
            return;
        }
        // Positive values get an explicit sign, so 1.5 shows as "+1.5 EV", -0.5 as "-0.5 EV" and 0
        // as "0.0 EV".
        rawEvText.Text = (rawEv.Value > 0 ? "+" : "") + rawEv.Value.ToString("0.0") + " EV";
        rawContrastText.Text = ((int)rawContrast.Value).ToString();
        _ = RenderRawAsync();
    }

    private async Task RenderRawAsync()
    {
        // The session is copied to a local so that a reload replacing rawSession during the
        // background render cannot change which session is rendered.
        var session = rawSession;
        if (session == null) {
            return;
        }
        // Generation counter: each render takes a new id, and a result is dropped if a newer
        // render started or the session changed. For example, if renders 5, 6 and 7 come from a
        // slider drag and 5 finishes last, its image is discarded.
        int id = ++rawRenderId;
        // Slider values are read on the UI thread before Task.Run. Contrast is scaled so that 25
        // becomes 0.25.
        double ev = rawEv.Value, c = rawContrast.Value / 100.0;
        try {
            var src = await Task.Run(() => session.Render(ev, c));
            if (id != rawRenderId || rawSession != session) {
                return;
            }
            Img.Source = src;
            // Only the first render after a session opens measures the image and fits it to the
            // window; later renders keep the user's zoom and pan.
            if (rawFirstRender) {
                rawFirstRender = false;
                (curPixelW, curPixelH) = NaturalSize(src);
                FitToWindow();
            }
        } catch {
        }
    }

    /// <summary>
    /// Switches the overlay to the image host and clears the previous image. The caption shows the
    /// position, so index 2 of 10 items reads "(3/10)". rawPath must be set before ReloadRawAsync,
    /// which reads it and uses it to notice when the user has moved to another file.
    /// </summary>
    private async Task LoadRawAsync(string path, CancellationTokenSource cts)
    {
        TextHost.Visibility = Visibility.Collapsed;
        ImgHost.Visibility = Visibility.Visible;
        Img.Source = null;
        BuildRawTools();
        RawTools.Visibility = Visibility.Visible;
        rawStatus.Text = "";
        rawInfoText.Text = "Sviluppo del file RAW in corso...";
        CaptionText.Text = $"{Path.GetFileName(path)}   ({index + 1}/{navPaths.Count})   RAW";
        rawPath = path;
        await ReloadRawAsync(cts);
    }

    /// <summary>
    /// cts comes from a navigation load; the white-balance checkbox calls this with none. Each
    /// reload cancels the previous one through rawRenderCts.
    /// </summary>
    private async Task ReloadRawAsync(CancellationTokenSource? cts = null)
    {
        string? path = rawPath;
        if (path == null) {
            return;
        }
        rawRenderCts?.Cancel();
        rawRenderCts = new CancellationTokenSource();
        var my = rawRenderCts;
        // Saving stays disabled until a session opens successfully; after a failure it remains
        // disabled.
        rawSave.IsEnabled = false;
        try {
            // The token only stops Task.Run from starting Open if it is already cancelled; a
            // running Open completes, which is why the checks follow the await.
            var session = await Task.Run(() => Services.RawDecoder.Session.Open(path, rawAutoWb), my.Token);
            // The result is dropped if a newer reload started, the navigation load was cancelled,
            // or rawPath now names another file.
            if (my.IsCancellationRequested || cts?.IsCancellationRequested == true || rawPath != path) {
                return;
            }
            // rawFirstRender is set so that the render below fits the new image to the window.
            rawSession = session;
            rawFirstRender = true;
            // The pixel size is added only when Width is positive and the date only when Taken has
            // a value.
            rawInfoText.Text = session.Info.Summary
                + (session.Info.Width > 0 ? $"\n{session.Info.Width} x {session.Info.Height} px" : "")
                + (session.Info.Taken.HasValue ? "\n" + session.Info.Taken.Value.ToString("dd/MM/yyyy HH:mm") : "");
            CaptionText.Text = $"{Path.GetFileName(path)}   ({index + 1}/{navPaths.Count})   {session.Info.Width}x{session.Info.Height}";
            rawEvText.Text = (rawEv.Value > 0 ? "+" : "") + rawEv.Value.ToString("0.0") + " EV";
            rawContrastText.Text = ((int)rawContrast.Value).ToString();
            rawSave.IsEnabled = true;
            await RenderRawAsync();
        }
        catch (OperationCanceledException) {
        }
        catch (Exception ex) {
            // The error is shown only if the failed file is still the current RAW, so a late
            // failure does not overwrite another file's info.
            if (rawPath == path) {
                rawInfoText.Text = "Impossibile leggere il file RAW: " + ex.Message
                                   + "\n(modello troppo recente o file danneggiato)";
            }
        }
    }

    /// <summary>
    /// Collects format, quality, exposure, contrast and the source folder on the UI thread, then
    /// runs SaveFull in the background. The file is written next to the original. The button is
    /// re-enabled after both success and failure.
    /// </summary>
    private async Task SaveRawAsync()
    {
        var session = rawSession;
        string? src = rawPath;
        if (session == null || src == null) {
            return;
        }
        string fmt = rawFormat.SelectedIndex switch { 0 => "jpg", 1 => "png", 2 => "tif", _ => "webp" };
        int quality = (int)rawQuality.Value;
        double ev = rawEv.Value, contrast = rawContrast.Value / 100.0;
        string? folder = Path.GetDirectoryName(src);
        rawSave.IsEnabled = false;
        rawStatus.Text = "Salvo...";
        try {
            // Progress messages from SaveFull may come from the worker thread, so each is posted
            // to the dispatcher before it updates rawStatus.
            string saved = await Task.Run(() => session.SaveFull(fmt, quality, ev, contrast, folder,
                msg => Dispatcher.BeginInvoke(() => rawStatus.Text = msg)));
            rawStatus.Text = "Salvato: " + Path.GetFileName(saved) + "  (accanto all'originale)";
            // Besides outside listeners, this reaches the handler added in InitSubtitles, which
            // reloads a subtitle file that was just overwritten.
            FileSaved?.Invoke(saved);
        }
        catch (Exception ex) {
            rawStatus.Text = "Non riesco a salvare: " + ex.Message;
        }
        rawSave.IsEnabled = true;
    }

    // ---- Sottotitoli -------------------------------------------------------

    private void InitSubtitles()
    {
        // The event is static and outlives this overlay; OnSubtitlesReady unsubscribes once the
        // overlay is no longer connected to a presentation source.
        TranscribeDialog.SubtitlesReady += OnSubtitlesReady;
        FileSaved += saved => {
            if (subActive != null && Subtitles.SamePath(saved, subActive)) {
                // subActive is checked again inside the queued call because it may have been
                // cleared before the call runs.
                Dispatcher.BeginInvoke(() => { if (subActive != null) ActivateSubtitle(subActive); });
            }
        };
    }

    /// <summary>
    /// Unlike DeactivateSubtitle, this also empties subFiles, so the button goes back to the
    /// transcribe state.
    /// </summary>
    private void ClearSubtitles()
    {
        subTimer?.Stop();
        subCues = null;
        subActive = null;
        subFiles.Clear();
        SubtitleBox.Visibility = Visibility.Collapsed;
        UpdateSubtitleButton();
    }

    private void RefreshSubtitleFiles()
    {
        string? path = CurrentImagePath;
        // With no current path the list is empty, and the button shows the transcribe icon.
        subFiles = path == null ? new List<string>() : Subtitles.FindFor(path);
        UpdateSubtitleButton();
        // A pending subtitle left by OnSubtitlesReady is used once. It is activated only if the
        // media now shown is the one it was made for; otherwise it is discarded.
        if (pendingSubFile != null) {
            string file = pendingSubFile;
            string media = pendingSubMedia!;
            pendingSubFile = pendingSubMedia = null;
            if (Subtitles.SamePath(path, media)) {
                ActivateSubtitle(file);
            }
        }
    }

    /// <summary>
    /// No subtitle files shows the transcribe icon; with files, the subtitle icon appears and an
    /// active subtitle gets the SelectBgBrush background with black text and stroke.
    /// SetResourceReference keeps the background following resource changes.
    /// </summary>
    private void UpdateSubtitleButton()
    {
        bool has = subFiles.Count > 0;
        TranscribeIcon.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        SubtitleIcon.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        TranscribeButton.ToolTip = LanguageManager.T(!has ? "Trascrive le voci in un file di testo (e sottotitoli)"
            : (subActive != null ? "Disattiva i sottotitoli" : "Attiva i sottotitoli"));
        if (has && subActive != null) {
            TranscribeButton.SetResourceReference(Control.BackgroundProperty, "SelectBgBrush");
        }
        else {
            TranscribeButton.ClearValue(Control.BackgroundProperty);
        }
        TranscribeButton.Foreground = has && subActive != null ? Brushes.Black : Brushes.White;
        SubtitleIcon.Stroke = has && subActive != null ? Brushes.Black : Brushes.White;
    }

    /// <summary>
    /// An empty or unreadable file shows a message and leaves the current subtitle state unchanged.
    /// </summary>
    private void ActivateSubtitle(string srt)
    {
        var cues = Subtitles.Parse(srt);
        if (cues.Count == 0) {
            LocMessageBox.Show(OwnerWindow, LanguageManager.T("Il file dei sottotitoli e' vuoto o non si legge."), "Nice Explorer",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        subCues = cues;
        subActive = srt;
        if (subTimer == null) {
            subTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        }
        // Removing before adding keeps exactly one Tick handler when a subtitle is activated more
        // than once on the same timer.
        subTimer.Tick -= SubTimer_Tick;
        subTimer.Tick += SubTimer_Tick;
        subTimer.Start();
        // Shows the current cue at once instead of waiting up to 100 ms for the first tick.
        UpdateSubtitleNow();
        UpdateSubtitleButton();
    }

    private void DeactivateSubtitle()
    {
        subTimer?.Stop();
        subCues = null;
        subActive = null;
        SubtitleBox.Visibility = Visibility.Collapsed;
        UpdateSubtitleButton();
    }

    private void SubTimer_Tick(object? sender, EventArgs e) => UpdateSubtitleNow();

    private void UpdateSubtitleNow()
    {
        // Subtitles are hidden while the video host is not visible, even though the timer keeps
        // running.
        if (subCues == null || VideoHost.Visibility != Visibility.Visible) {
            SubtitleBox.Visibility = Visibility.Collapsed;
            return;
        }
        TimeSpan now = Vid.Position;
        // Cerca il sottotitolo piu' recente che sia iniziato
        int lo = 0, hi = subCues.Count - 1, found = -1;
        while (lo <= hi) {
            int mid = (lo + hi) / 2;
            if (subCues[mid].Start <= now) {
                found = mid;
                lo = mid + 1;
            }
            else {
                hi = mid - 1;
            }
        }
        // Between cues, when now has passed the found cue's End, nothing is shown.
        if (found < 0 || now > subCues[found].End) {
            SubtitleBox.Visibility = Visibility.Collapsed;
            return;
        }
        SubtitleText.Text = subCues[found].Text;
        // Text is 4.5% of the video height, kept within 14 to 40, so a 600 px host gives 27. The
        // box width is 80% of the host but never under 200.
        SubtitleText.FontSize = Math.Clamp(VideoHost.ActualHeight * 0.045, 14, 40);
        SubtitleBox.MaxWidth = Math.Max(200, VideoHost.ActualWidth * 0.8);
        SubtitleBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// With no subtitle files this opens a transcription; with one it toggles that file on or off;
    /// with several it shows a menu with "none", one checked entry per file (compared ignoring
    /// case) and a new transcription.
    /// </summary>
    private void Transcribe_Click(object sender, RoutedEventArgs e)
    {
        string? path = CurrentImagePath;
        if (path == null) {
            return;
        }
        if (subFiles.Count == 0) {
            new TranscribeDialog(path, OwnerWindow).Show();
            return;
        }
        if (subFiles.Count == 1) {
            if (subActive != null) {
                DeactivateSubtitle();
            }
            else {
                ActivateSubtitle(subFiles[0]);
            }
            return;
        }
        var menu = new ContextMenu { PlacementTarget = TranscribeButton, Placement = PlacementMode.Top };
        var off = new MenuItem { Header = LanguageManager.T("Nessun sottotitolo"), IsCheckable = true, IsChecked = subActive == null };
        off.Click += (_, _) => DeactivateSubtitle();
        menu.Items.Add(off);
        foreach (string file in subFiles) {
            string captured = file;
            var item = new MenuItem { Header = Subtitles.Label(path, captured), IsCheckable = true,
                IsChecked = string.Equals(subActive, captured, StringComparison.OrdinalIgnoreCase) };
            item.Click += (_, _) => ActivateSubtitle(captured);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var again = new MenuItem { Header = LanguageManager.T("Trascrivi di nuovo...") };
        again.Click += (_, _) => new TranscribeDialog(path, OwnerWindow).Show();
        menu.Items.Add(again);
        PopupMenu.Show(menu, TranscribeButton, PlacementMode.Top);
    }

    /// <summary>
    /// Marshalled to the dispatcher, since the event may come from another thread. If the same
    /// video is on screen, the list is refreshed and the new file activated. If the overlay is
    /// hidden, the file is stored as pending and the media is opened, so RefreshSubtitleFiles can
    /// activate it. If the overlay is visible but showing something else, the notification is
    /// dropped.
    /// </summary>
    private void OnSubtitlesReady(string media, string srt)
    {
        Dispatcher.BeginInvoke(() => {
            if (PresentationSource.FromVisual(this) == null) {
                TranscribeDialog.SubtitlesReady -= OnSubtitlesReady;
                return;
            }
            if (IsVisible && VideoHost.Visibility == Visibility.Visible && Subtitles.SamePath(CurrentImagePath, media)) {
                RefreshSubtitleFiles();
                ActivateSubtitle(srt);
            }
            else if (!IsVisible) {
                pendingSubMedia = media;
                pendingSubFile = srt;
                ShowFolderItem(new List<string> { media }, 0);
            }
        });
    }

    // ---- Strumenti ---------------------------------------------------------

    private void ApplyToolsVisibility()
    {
        // Away from video the idle timer is stopped and hidden chrome is shown again; during video
        // any activity here wakes the chrome.
        if (!videoShown) {
            chromeIdle?.Stop();
            if (chromeHidden) {
                SetVideoChromeHidden(false);
            }
        }
        else {
            WakeVideoChrome();
        }
        // The toggle appears if image tools, a video or a PDF are present. It is 36 px tall only
        // for a PDF without video, otherwise 28.
        BtnToolsToggle.Visibility = imageToolsAvailable || videoShown || curIsPdf ? Visibility.Visible : Visibility.Collapsed;
        BtnToolsToggle.Height = curIsPdf && !videoShown ? 36 : 28;
        BtnToolsToggle.Style = (Style)FindResource(videoShown ? "VideoToolsButton" : "FlatToolButton");
        ImgTools.Visibility = imageToolsAvailable ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToolsToggle_Click(object sender, RoutedEventArgs e)
    {
        // A PDF takes priority over video unless a video is shown, and the image menu is the
        // fallback.
        if (curIsPdf && !videoShown) {
            ShowPdfToolsMenu();
        }
        else if (videoShown) {
            ShowVideoToolsMenu();
        }
        else {
            ShowToolsMenu(BtnToolsToggle, PlacementMode.Bottom);
        }
    }

    private void ImgHost_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // In PDF edit mode the right click always opens the element menu instead of the tools.
        if (pdfEditMode) {
            PeElementsMenu(e);
            return;
        }
        // No menu while the image is being dragged (mouse captured), when image tools are off, or
        // when the toggle is hidden. Marking the event handled stops other right-click handling.
        if (!imageToolsAvailable || ImgHost.IsMouseCaptured || BtnToolsToggle.Visibility != Visibility.Visible) {
            return;
        }
        ShowToolsMenu(ImgHost, PlacementMode.MousePoint);
        e.Handled = true;
    }

    /// <summary>Tutti gli strumenti di elaborazione, cliccabili da qualunque punto dell'immagine.</summary>
    private void ShowToolsMenu(UIElement target, PlacementMode mode)
    {
        var menu = new ContextMenu();
        // Local helper that translates the header and optional tooltip and attaches the action.
        void AddItem(string header, Action run, string? tip = null) {
            var mi = new MenuItem { Header = LanguageManager.T(header) };
            if (tip != null) mi.ToolTip = LanguageManager.T(tip);
            mi.Click += (_, _) => run();
            menu.Items.Add(mi);
        }

        string? cur = CurrentImagePath;
        // The GIF shrink entries appear only for GIF files, at scales 0.5 and 2/3.
        if (cur != null && GifPlayer.IsGif(cur)) {
            AddItem("Riduci GIF a metà", () => ShrinkGif(0.5));
            AddItem("Riduci GIF a due terzi", () => ShrinkGif(2.0 / 3.0));
            menu.Items.Add(new Separator());
        }

        AddItem("Rinomina   [R]", () => ShowRename());
        AddItem("Elimina   [Canc]", () => DeleteCurrent());
        menu.Items.Add(new Separator());
        AddItem("Ritaglia   [X]", () => EnterCrop());
        AddItem("Ridimensiona...", () => OpenResize());
        var rot = new MenuItem { Header = "Ruota / rifletti" };
        FillRotateItems(rot);
        menu.Items.Add(rot);
        AddItem("Livelli   [L]", () => OpenLevels());
        menu.Items.Add(new Separator());
        // When translation is already on, a single entry turns it off; otherwise a submenu lists
        // languages.
        if (transOn) {
            AddItem("Traduci: spegni la traduzione", () => ToggleTranslate());
        }
        else {
            var t = new MenuItem { Header = "Traduci il testo nell'immagine" };
            t.ToolTip = "Scegli la lingua del testo (la prima voce e' l'ultima usata)";
            FillLangItems(t, () => RunTranslateAsync(transReplace), true);
            menu.Items.Add(t);
        }

        var ocr = new MenuItem { Header = "OCR: leggi il testo e salvalo in un file" };
        ocr.ToolTip = "Legge il testo dell'immagine e lo salva in un file di testo (.txt) accanto all'immagine: scegli la lingua";
        FillLangItems(ocr, () => RunOcrAsync(), false);
        menu.Items.Add(ocr);
        AddItem("Rimuovi oggetto...", () => EnterInpaint(),
            "Seleziona un oggetto (rettangolo o a mano libera) e lo cancella riempiendo con lo sfondo");
        AddItem("Fumetti (balloon)...", () => EnterBalloon(),
            "Aggiunge fumetti con il testo: si spostano, si cambia carattere e dimensione e si trascina la linguetta dove si vuole");
        menu.Items.Add(new Separator());

        var up = new MenuItem { Header = "Ingrandisci con l'intelligenza artificiale" };
        up.ToolTip = "Ingrandisce l'immagine 2 o 4 volte ricostruendo i dettagli (in locale)";
        FillUpscaleItems(up);
        menu.Items.Add(up);
        AddItem("Riduci rumore (AI)", () => EnterDenoise(), "Toglie grana e disturbi dalla foto con l'intelligenza artificiale (in locale)");
        AddItem("Togli lo sfondo (AI)", () => RunBackgroundCut(), "Lascia solo il soggetto su fondo trasparente; poi salva come PNG");
        menu.Items.Add(new Separator());
        AddItem("Stampa...", () => Print());
        menu.Items.Add(new Separator());
        string? propPath = CurrentImagePath;
        // Properties are offered only when the current path exists as a file, and the path is
        // captured so the entry opens that file even if the current item changes later.
        if (propPath != null && File.Exists(propPath)) {
            AddItem("Proprietà...", () => ShowProperties(propPath));
        }
        PopupMenu.Show(menu, target, mode);
    }
}
