/*
 * Supplies the overlay's tools menus for PDFs and videos, plus GIF reduction, printing, hiding the
 * overlay controls, the image toolbar layout and AI image enlargement. The menus are rebuilt each
 * time they open and dispatch to actions that work on CurrentImagePath. Holding Space hides a
 * fixed set of controls and saves their state in spaceSaved. While a video plays, a one-second
 * timer hides the player controls and mouse movement brings them back. The image toolbar re-lays
 * itself on every LayoutUpdated pass. Enlargement runs on a worker thread behind a modal-looking
 * progress window, with upscaleBusy preventing concurrent runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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

namespace NiceExplorer.Controls
{
    /// <summary>
    /// Menu strumenti di PDF e video, comandi che si spengono durante il video,
    /// disposizione della barra strumenti dell'immagine e ingrandimento AI.
    /// </summary>
    public partial class FullPreviewOverlay
    {
        public event Action? CloseRequested;
        public event Action? CurrentFileChanged;
        /// <summary>
        /// Raised with the full path of a newly written file; here the reduced GIF's path is passed
        /// once it exists on disk.
        /// </summary>
        public event Action<string>? FileSaved;

        static FullPreviewOverlay()
        {
            // Makes the legacy Windows code pages available to Encoding.GetEncoding, which on .NET
            // otherwise offers only a few encodings; a static constructor runs once, before the
            // type is first used.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Null when the navigation list is empty or index is out of range, which is why every
        /// action below checks for null first.
        /// </summary>
        public string? CurrentImagePath =>
            navPaths.Count > 0 && index >= 0 && index < navPaths.Count ? navPaths[index] : null;

        private static Cursor MagnifierCursor
        {
            get
            {
                // Loaded lazily from the application's resources; if nothing is loaded the field
                // stays null, loading is retried on the next access, and the standard cross cursor
                // is used meanwhile.
                if (magnifierCursor == null)
                {
                    var res = Application.GetResourceStream(new Uri("pack://application:,,,/magnifier.cur"));
                    if (res != null) magnifierCursor = new Cursor(res.Stream);
                }
                return magnifierCursor ?? Cursors.Cross;
            }
        }

        private void ShowPdfToolsMenu()
        {
            // The path is captured when the menu opens, so the summary item acts on the file shown
            // at that moment even if the user navigates before clicking.
            string? path = CurrentImagePath;
            if (path == null) return;
            var cm = new ContextMenu();
            // Local helper so each entry is one short call into PopupMenu.AddItem on this menu.
            void items(string header, Action act, bool sep = false)
                => PopupMenu.AddItem(cm, header, act, sep);
            items("Rinomina   [R]", () => StartRenameCurrent());
            items("Elimina   [Canc]", () => DeleteCurrent());
            cm.Items.Add(new Separator());
            items("Cerca nel PDF   [Ctrl+F]", () => ShowPdfSearch());
            cm.Items.Add(new Separator());
            items("Salva copertina", () => PdfSaveCover());
            items("Salva tutte le pagine in JPG", () => PdfSavePages());
            cm.Items.Add(new Separator());
            items("Stampa...", () => PdfPrint());
            items("✦ Riassumi con Nicy", () => SummarizeWithAi(path));
            PopupMenu.Show(cm, BtnToolsToggle, PlacementMode.Bottom);
        }

        public event Action<string, bool>? VideoFrameRequested;

        public event Action<string>? VideoGifRequested;

        // ── Menu strumenti del video ──────────────────────────────────────────
        private void ShowVideoToolsMenu()
        {
            // As in the PDF menu, nothing opens when no file is current; the cut and transcribe
            // entries open the video row in the "cut" or "trans" mode.
            string? path = CurrentImagePath;
            if (path == null) return;
            var cm = new ContextMenu();
            void items(string header, Action act)
                => PopupMenu.AddItem(cm, header, act);
            items("Rinomina   [R]", () => StartRenameCurrent());
            items("Elimina   [Canc]", () => DeleteCurrent());
            cm.Items.Add(new Separator());
            items("Salva il fotogramma attuale", () => SaveVideoFrame());
            items("Salva primo fotogramma", () => SaveVideoFrame(first: true));
            items("Salva ultimo fotogramma", () => SaveVideoFrame(last: true));
            items("Taglia e converti video (GIF, MP4, JPG)...", () => OpenVideoRowWith("cut"));
            cm.Items.Add(new Separator());
            items("Trascrivi / sottotitoli", () => OpenVideoRowWith("trans"));
            items("Stampa...", () => PrintCurrent());
            PopupMenu.Show(cm, BtnToolsToggle, PlacementMode.Bottom);
        }

        /// <summary>
        /// The factor goes straight to GifResizer.ResizeAsync, which returns the path of the file
        /// it wrote.
        /// </summary>
        private async System.Threading.Tasks.Task ResizeCurrentGifAsync(double factor)
        {
            string? path = CurrentImagePath;
            if (path == null || !File.Exists(path)) return;
            // The caption doubles as the progress indicator while the GIF is being reduced.
            CaptionText.Text = Path.GetFileName(path) + "   riduco la GIF...";
            try
            {
                string output = await GifResizer.ResizeAsync(path, factor);
                FileSaved?.Invoke(output);
                // The size is integer-divided by 1024, so a 5000-byte file is reported as 4 KB.
                LocMessageBox.Show(OwnerWindow, "Creata la GIF ridotta:\n" + Path.GetFileName(output) +
                    "\n(" + (new FileInfo(output).Length / 1024).ToString() + " KB), accanto all'originale.",
                    "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                LocMessageBox.Show(OwnerWindow, "Impossibile ridurre la GIF: " + ex.Message,
                    "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs after both success and failure, restoring the normal "name   (position/count)"
            // caption, e.g. "a.gif   (3/10)" for index 2 of 10.
            CaptionText.Text = $"{Path.GetFileName(path)}   ({index + 1}/{navPaths.Count})";
        }

        private void PdfPrint_Click(object sender, RoutedEventArgs e)
        {
            string? path = CurrentImagePath;
            if (path == null || !File.Exists(path)) return;
            // PrintScan reports outcomes through the callback, which shows them as an information
            // box over the owner window.
            PrintScan.PrintPdf(path, OwnerWindow,
                msg => LocMessageBox.Show(OwnerWindow, msg, "Nice Explorer",
                    MessageBoxButton.OK, MessageBoxImage.Information));
        }

        /// <summary>"Stampa..." del file corrente.</summary>
        private void PrintCurrent()
        {
            string? path = CurrentImagePath;
            if (path == null || !File.Exists(path)) return;
            // PrintScan.Print takes a list of files, so the single current file is wrapped in a
            // one-element array.
            PrintScan.Print(new[] { path }, OwnerWindow,
                msg => LocMessageBox.Show(OwnerWindow, msg, "Nice Explorer",
                    MessageBoxButton.OK, MessageBoxImage.Information));
        }

        private void ApplyToolsMargin()
        {
            // A horizontal row sits along the top and a vertical column on the left, below the top
            // buttons (44 px down).
            Thickness want = ImgTools.Orientation == Orientation.Horizontal
                ? new Thickness(50, 10, 60, 0)
                : new Thickness(10, 44, 0, 50);
            // Assigning only on change keeps the LayoutUpdated handler from setting the property
            // on every pass.
            if (ImgTools.Margin != want) ImgTools.Margin = want;
        }

        private void InitToolsLayout()
        {
            // LayoutUpdated fires after every layout pass, so UpdateImgToolsLayout must settle;
            // its comparison against the current values lets it stop changing properties.
            ImgTools.LayoutUpdated += (_, _) => UpdateImgToolsLayout();
            PreviewMouseMove += (_, _) =>
            {
                if (videoShown) WakeVideoChrome();
                // Restores controls hidden by Space once the key is no longer down, which covers a
                // Space release the overlay never received.
                if (spaceSaved != null && !Keyboard.IsKeyDown(Key.Space))
                    SpaceChrome(false);
            };
            PreviewKeyUp += (_, e) =>
            {
                if (e.Key == Key.Space) SpaceChrome(false);
                // After Space is released, the image cursor goes back to the magnifier, or to the
                // arrow in PDF edit mode, unless a drag capture or the crop, erase or balloon mode
                // owns the cursor.
                if (e.Key == Key.Space && ImgHost.Visibility == Visibility.Visible
                    && !ImgHost.IsMouseCaptured && !cropMode && !eraseMode && !balloonMode)
                    ImgHost.Cursor = pdfEditMode ? Cursors.Arrow : MagnifierCursor;
            };
        }

        private void SpaceChrome(bool on)
        {
            // A non-null spaceSaved means the controls are hidden; calling again with the same
            // state returns here, so a second hide cannot overwrite the saved values with zeros.
            if (on == (spaceSaved != null)) return;
            UIElement[] chrome = { PrevButton, NextButton, CaptionPanel, PageRow,
                BtnToolsToggle, ImgTools, PdfTools, TopTools, FolderButton, CloseButton, PdfEditBar };
            if (on)
            {
                spaceSaved = new Dictionary<UIElement, (double, bool)>();
                foreach (UIElement c in chrome)
                {
                    // Each control's own opacity and hit-test flag are saved, so controls that
                    // were already hidden stay hidden when restored.
                    spaceSaved[c] = (c.Opacity, c.IsHitTestVisible);
                    c.Opacity = 0;
                    c.IsHitTestVisible = false;
                }
            }
            else
            {
                Dictionary<UIElement, (double, bool)>? saved = spaceSaved;
                // Cleared before restoring, so the state reads as "shown" while the saved values
                // are written back.
                spaceSaved = null;
                foreach (var kv in saved!) { kv.Key.Opacity = kv.Value.Item1; kv.Key.IsHitTestVisible = kv.Value.Item2; }
            }
        }

        // Chrome in stile player per il video: spegnimento dei comandi via Opacity e NON via
        // Visibility.
        private void SetVideoChromeHidden(bool hide)
        {
            chromeHidden = hide;
            double o = hide ? 0 : 1;
            TopTools.Opacity = BtnToolsToggle.Opacity = FolderButton.Opacity = o;
            // In fullscreen video, navigation and caption stay hidden even when the other controls
            // are shown; the hit-test flags of PageRow and CaptionPanel are left untouched.
            PageRow.Opacity = CaptionPanel.Opacity = PrevButton.Opacity = NextButton.Opacity = (hide || (videoShown && windowFullscreen)) ? 0 : 1;
            PrevButton.IsHitTestVisible = NextButton.IsHitTestVisible = !hide && !(videoShown && windowFullscreen);
            BtnToolsToggle.IsHitTestVisible = TopTools.IsHitTestVisible = FolderButton.IsHitTestVisible = !hide;
        }

        private void WakeVideoChrome()
        {
            Point p = Mouse.GetPosition(this);
            // Movement is measured as the sum of horizontal and vertical change; going from
            // (100,100) to (100.4,100.3) totals 0.7, below 1, so it counts as still. With the
            // controls visible and the timer running, nothing needs restarting.
            if (!chromeHidden && Math.Abs(p.X - lastChromePos.X) + Math.Abs(p.Y - lastChromePos.Y) < 1
                && chromeIdle?.IsEnabled == true) return;
            // il player manda mousemove in continuo: senza questa soglia il chrome
            // si riaccenderebbe a ogni evento anche col mouse fermo
            if (chromeHidden && Math.Abs(p.X - lastChromePos.X) + Math.Abs(p.Y - lastChromePos.Y) < 1) return;
            lastChromePos = p;
            if (chromeHidden) SetVideoChromeHidden(false);
            // One timer is created lazily and reused. Removing the handler before adding it keeps
            // exactly one subscription, and Stop followed by Start restarts the full one-second
            // countdown.
            if (chromeIdle == null) chromeIdle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            chromeIdle.Tick -= ChromeIdle_Tick;
            chromeIdle.Tick += ChromeIdle_Tick;
            chromeIdle.Stop();
            chromeIdle.Start();
        }

        private void ChromeIdle_Tick(object? sender, EventArgs e)
        {
            // Stopped first so the tick is a one-shot unless restarted below.
            chromeIdle?.Stop();
            if (!videoShown) return;
            // While the pointer rests on any of these controls, hiding is postponed by another
            // second instead of hiding them under the pointer.
            if (BtnToolsToggle.IsMouseOver || TopTools.IsMouseOver || FolderButton.IsMouseOver
                || PrevButton.IsMouseOver || NextButton.IsMouseOver) { chromeIdle?.Start(); return; }
            SetVideoChromeHidden(true);
        }

        /// <summary>
        /// Spazio che Fit lascia sopra e a sinistra dell'immagine dentro ImgHost (ActualWidth/Height
        /// di ImgHost sono la vista, non il contenuto).
        /// </summary>
        private (double top, double left) FitImagePlace()
        {
            // Returns zero gaps when the image host is hidden or either size is not yet known.
            double viewW = ImgHost.ActualWidth, viewH = ImgHost.ActualHeight;
            if (ImgHost.Visibility != Visibility.Visible || viewW <= 0 || viewH <= 0
                || curPixelW <= 0 || curPixelH <= 0) return (0, 0);
            // Uniform fit: a 2000×1000 image in a 1000×800 view scales by min(0.5, 0.8) = 0.5 to
            // 1000×500, giving top (800-500)/2 = 150 and left 0.
            double drawScale = Math.Min(viewW / curPixelW, viewH / curPixelH);
            return ((viewH - curPixelH * drawScale) / 2, (viewW - curPixelW * drawScale) / 2);
        }

        private double ImageTopGap() => FitImagePlace().top;

        private bool ColumnWouldCoverImage(int n)
        {
            var (top, left) = FitImagePlace();
            // The column starts 44 px down and grows by ToolStep per tool; it covers the image
            // when the image's left gap is under 125 px and the column's bottom goes past the
            // image's top edge.
            return left < 125 && 44 + n * ToolStep > top;
        }

        private void UpdateImgToolsLayout()
        {
            // Nothing is computed while the toolbar is hidden or the overlay is too short to lay
            // out sensibly.
            if (ImgTools.Visibility != Visibility.Visible || ActualHeight < 100) return;
            int visible = ImgTools.Children.OfType<UIElement>().Count(c => c.Visibility == Visibility.Visible);
            if (visible == 0) return;
            // metà altezza, tolti i margini: quante azioni stanno in una colonna
            double half = ActualHeight / 2 - 30 - ToolStep;
            // At least two tools per column, however short the overlay is.
            int maxRows = Math.Max(2, (int)Math.Floor(half / ToolStep));
            // in Row se servirebbero tre colonne o più, oppure se la colonna coprirebbe la foto
            // e sopra l'immagine c'è abbastanza spazio
            bool row = (int)Math.Ceiling(visible / (double)maxRows) >= 3
                || (ColumnWouldCoverImage(visible) && ImageTopGap() >= 90);
            // Only one dimension is capped: height for a column, so it wraps into further columns,
            // or width for a row.
            double wantMaxH = row ? double.PositiveInfinity : maxRows * ToolStep;
            // The row leaves 140 + 110 px of the overlay width free for the side buttons, but is
            // never narrower than 200 px; with 7 tools and maxRows 3, ceil(7/3) = 3 columns, so
            // the row layout is used.
            double wantMaxW = row ? Math.Max(200, ActualWidth - 140 - 110) : double.PositiveInfinity;
            Orientation want = row ? Orientation.Horizontal : Orientation.Vertical;
            // With nothing changed, only the margin is rechecked; this is what lets the
            // LayoutUpdated loop come to rest.
            if (ImgTools.Orientation == want && ImgTools.MaxHeight == wantMaxH && ImgTools.MaxWidth == wantMaxW)
            { ApplyToolsMargin(); return; }
            ImgTools.Orientation = want;
            ImgTools.MaxHeight = wantMaxH;
            ImgTools.MaxWidth = wantMaxW;
            ApplyToolsMargin();
        }

        // ── Ingrandisci (Real-ESRGAN) ─────────────────────────────────────────
        private async void Upscale_Click(object sender, RoutedEventArgs e)
        {
            // Crop and erase are ended first, so the work image used for the sizes is the settled
            // one.
            if (upscaleBusy) return;
            if (cropMode) EndCrop();
            EndErase();
            BitmapSource? work = await GetWorkAsync();
            if (work == null) return;
            int w = work.PixelWidth, h = work.PixelHeight;
            var cm = new ContextMenu();
            void add(int factor, string label)
            {
                // Labels show the resulting size, e.g. a 1200×800 image gives "2400 × 1600" for
                // 2×.
                var mi = new MenuItem { Header = $"{label}   {w * factor} × {h * factor}" };
                // The task is discarded; RunUpscaleAsync catches its own errors and reports them.
                mi.Click += (_, _) => _ = RunUpscaleAsync(factor);
                cm.Items.Add(mi);
            }
            add(2, "Raddoppia (2×)");
            add(4, "Quadruplica (4×)");
            PopupMenu.Show(cm, BtnToolsToggle, PlacementMode.Bottom);
        }

        private void FillUpscaleItems(ItemsControl host)
        {
            // Without an edited work image, the displayed image's pixel size is used, truncated to
            // whole pixels.
            int w = imgWork?.PixelWidth ?? (int)curPixelW;
            int h = imgWork?.PixelHeight ?? (int)curPixelH;
            void add(int factor, string label)
            {
                var mi = new MenuItem { Header = $"{label}   {w * factor} × {h * factor}" };
                mi.Click += (_, _) => _ = RunUpscaleAsync(factor);
                host.Items.Add(mi);
            }
            add(2, "Raddoppia (2×)");
            add(4, "Quadruplica (4×)");
        }

        private async Task RunUpscaleAsync(int factor)
        {
            // Checked again here because two menu clicks can arrive before the first run sets the
            // flag.
            if (upscaleBusy) return;
            BitmapSource? work = imgWork ?? await GetWorkAsync();
            if (work == null) return;
            // Remembered so the result is applied only if the same file is still shown when
            // enlargement ends.
            string? path = CurrentImagePath;
            int w = work.PixelWidth, h = work.PixelHeight;

            if (!AiComponents.UpscaleReady)
            {
                // The download size is shown in MB and never below 1; the onnxruntime note is
                // added when the download exceeds 10,000,000 bytes.
                double mb = AiComponents.UpscaleDownloadBytes / 1048576.0;
                string ask = string.Format(LanguageManager.T("Per ingrandire le immagini servono circa {0:0} MB di componenti (il modello di intelligenza artificiale Real-ESRGAN{1}).\n\nSi scaricano una volta sola, adesso, e restano in:\n{2}\n\nScaricarli ora?"),
                    Math.Max(1, mb),
                    AiComponents.UpscaleDownloadBytes > 10_000_000 ? " e onnxruntime" : "",
                    AiComponents.Dir);
                if (LocMessageBox.Show(OwnerWindow, ask, LanguageManager.T("Ingrandisci AI"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            // Set before the window opens and cleared in finally, whether the run succeeds, fails
            // or is cancelled.
            upscaleBusy = true;
            var cts = new CancellationTokenSource();
            var text = new TextBlock
            {
                Text = LanguageManager.T("Avvio..."),
                Foreground = (Brush)FindResource("TextBrush"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            };
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 12, 0, 14) };
            var cancel = new Button
            {
                Content = LanguageManager.T("Annulla"),
                Style = (Style)FindResource("FlatToolButton"),
                HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(14, 5, 14, 5)
            };
            var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 16), Width = 340 };
            panel.Children.Add(text);
            panel.Children.Add(bar);
            panel.Children.Add(cancel);
            var win = new Window
            {
                Owner = OwnerWindow,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = (Brush)FindResource("Bg2"),
                Content = new Border
                {
                    BorderBrush = (Brush)FindResource("LineBrush"),
                    BorderThickness = new Thickness(1),
                    Child = panel
                }
            };
            // Cancel only signals the token; the download and Upscaler.Run observe it and end with
            // OperationCanceledException.
            cancel.Click += (_, _) => cts.Cancel();
            win.Show();
            try
            {
                if (!AiComponents.UpscaleReady)
                {
                    // Progress arrives as (stage text, fraction 0–1); Progress<T> posts callbacks
                    // to the UI context captured here, so the text and bar can be updated
                    // directly.
                    await AiComponents.EnsureUpscaleAsync(new Progress<(string, double)>(p =>
                    {
                        text.Text = $"{LanguageManager.T(p.Item1)} {p.Item2 * 100:0}%";
                        bar.Value = p.Item2;
                    }), cts.Token);
                }
                byte[] px = ImageEdit.Pixels(ImageEdit.ToBgra(work));
                DateTime started = DateTime.UtcNow;
                var prog = new Progress<double>(f =>
                {
                    bar.Value = f;
                    double elapsed = (DateTime.UtcNow - started).TotalSeconds;
                    // The remaining time is estimated only past 3%; at 25% after 30 s it is
                    // 30/0.25 - 30 = 90 s, which FormatSeconds shows as "2 min".
                    string remaining = f > 0.03
                        ? " - " + LanguageManager.T("restano circa") + " " + FormatSeconds(elapsed / f - elapsed)
                        : "";
                    text.Text = $"{LanguageManager.T("Ingrandimento in corso...")} {f * 100:0}%{remaining}";
                });
                // The pixel work runs on the thread pool so the progress window stays responsive.
                byte[] result = await Task.Run(() => Upscaler.Run(px, w, h, factor, prog, cts.Token), cts.Token);
                if (CurrentImagePath == path)
                    SetWork(ImageEdit.FromPixels(result, w * factor, h * factor));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The progress window is closed before the error box, so the box is not left
                // behind it.
                win.Close();
                LocMessageBox.Show(OwnerWindow, LanguageManager.T("Impossibile ingrandire l'immagine: ") + ex.Message,
                    "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                win.Close();
                upscaleBusy = false;
            }
        }

        /// <summary>
        /// Negative estimates become 0. Below 90 seconds the value is shown in whole seconds
        /// rounded up (45.2 → "46 s"); otherwise in minutes rounded up (150 → "3 min").
        /// </summary>
        private static string FormatSeconds(double s)
        {
            s = Math.Max(0, s);
            return s < 90 ? $"{Math.Ceiling(s):0} s" : $"{Math.Ceiling(s / 60):0} min";
        }
    }
}
