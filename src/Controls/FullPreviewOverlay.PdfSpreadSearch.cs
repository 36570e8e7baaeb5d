/*
 * Handles several tools of the full-screen preview. It joins two PDF pages into one side-by-side
 * spread bitmap and lets the user edit one side while the other page stays visible under a grey
 * veil. It runs PDF text search on a background thread and draws highlight rectangles over the
 * shown page or spread. It also finds QR codes in the shown image and places clickable frames over
 * them, saves the current video frame as a JPEG, briefly shows a caption message, and hides the
 * RAW tools. Background work is tied to a run counter or a cancellation token, so a result that
 * arrives after the file or query has changed is dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using NiceExplorer.Services;

namespace NiceExplorer.Controls
{
    public partial class FullPreviewOverlay : UserControl
    {
        /// <summary>The page after one step in direction dir, or -1 past either end (PageStep.Target).</summary>
        private int StepTarget(int dir) => PageStep.Target(pdfPage, pdfPages, SpreadOn, dir);

        /// <summary>Affianca le bitmap pagina sinistra + destra con un sottile filetto semitrasparente.</summary>
        private BitmapSource ComposeSpread(BitmapSource l, BitmapSource r)
        {
            // Both pages are scaled to the taller height and keep their aspect ratio. Example:
            // left 600x800 and right 1200x1000 give h=1000, wl=600*1000/800=750 and wr=1200, so
            // the spread is 1950 wide.
            double h = Math.Max(l.PixelHeight, r.PixelHeight);
            double wl = l.PixelWidth * h / l.PixelHeight, wr = r.PixelWidth * h / r.PixelHeight;
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The white fill sits under both pages so transparent areas do not show through.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, wl + wr, h));
                dc.DrawImage(l, new Rect(0, 0, wl, h));
                dc.DrawImage(r, new Rect(wl, 0, wr, h));
                // A 1-unit strip at alpha 70, centred on the seam at wl, marks where the two pages
                // meet.
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), null,
                    new Rect(wl - 0.5, 0, 1, h));
            }
            // At 96 DPI one drawing unit equals one pixel, and Math.Ceiling keeps a fractional
            // total width such as 1949.4 from cutting off the last column.
            var rtb = new RenderTargetBitmap((int)Math.Ceiling(wl + wr), (int)Math.Ceiling(h), 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Freezing makes the bitmap read-only, so it can be shared freely.
            rtb.Freeze();
            // ShowPdfHighlights reads these widths and this height to place each match on the
            // correct half of the spread.
            spreadLeftW = wl; spreadRightW = wr; spreadH = h;
            return rtb;
        }

        /// <summary>
        /// Makes the edit button visible, refreshes the top buttons, and swaps the spread button
        /// icon to match PdfSpread.
        /// </summary>
        private void UpdateSpreadButtons()
        {
            BtnPdfEdit.Visibility = Visibility.Visible;
            PeSetTopButtons();
            BtnPdfSpread.Content = SpreadIcon(PdfSpread);
            if (PdfSpread)
            {
                BtnPdfSpread.Background = (Brush)FindResource("AccentDarkBrush");
                BtnPdfSpread.Foreground = (Brush)FindResource("AccentTextBrush");
            }
            else
            {
                // ClearValue drops the local accent brushes, so the button falls back to its
                // style's colours.
                BtnPdfSpread.ClearValue(Button.BackgroundProperty);
                BtnPdfSpread.ClearValue(Button.ForegroundProperty);
            }
        }

        private static UIElement SpreadIcon(bool on)
        {
            // Stretch.Fill scales the two side-by-side rectangles of the path data to the 18x14
            // box.
            var p = new System.Windows.Shapes.Path { Width = 18, Height = 14, Stretch = Stretch.Fill, StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M1,1 H8 V13 H1 Z M10,1 H17 V13 H10 Z") };
            // White stands out on the accent background used in the on state, and the resource
            // reference lets the off state follow theme changes.
            if (on) p.Stroke = Brushes.White;
            else p.SetResourceReference(Shape.StrokeProperty, "TextBrush");
            return p;
        }

        private static UIElement EditIcon(bool menu)
        {
            // The three paths share one 57x54 Grid, and the Viewbox scales that grid down to 17x17
            // as a single picture.
            var page = new System.Windows.Shapes.Path { Data = Geometry.Parse("M30.5,1.8 H15 A15,15 0 0 0 0,16.8 V38 A15,15 0 0 0 15,53 H38 A15,15 0 0 0 53,38 V27.5 L45.3,35.3 V37 Q45.3,45.8 38,46.8 H7.5 V16 Q7.5,9.5 14,9.5 H23.5 Z") };
            var tip = new System.Windows.Shapes.Path { Data = Geometry.Parse("F0 M38.5,7 L50.5,18.5 L33,35 L18.5,38.3 L22,22.5 Z M23.8,26.3 L31.2,32.2 L21,35.4 Z") };
            var cap = new System.Windows.Shapes.Path { Data = Geometry.Parse("M41,3.6 L46.5,-0.6 Q48,-1.3 49.4,0 L56,6.6 Q57.2,8.2 56,9.6 L52,13.6 Z") };
            foreach (var p in new[] { page, tip, cap })
                p.SetResourceReference(Shape.FillProperty, "TextBrush");
            var art = new Grid { Width = 57, Height = 54 };
            art.Children.Add(page);
            art.Children.Add(tip);
            art.Children.Add(cap);
            var icon = new Viewbox { Width = 17, Height = 17, Child = art, Stretch = Stretch.Uniform };
            // With menu set, a small arrow is added next to the icon to mark that the button opens
            // a menu.
            if (!menu) return icon;
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(icon);
            sp.Children.Add(new TextBlock { Text = "▾", Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        /// <summary>Mostra, velata accanto alla pagina in modifica, l'altra pagina dello spread.</summary>
        private void PeAddOtherPage()
        {
            // The pending index is read and cleared at once, so the veiled page is added only for
            // the single load that StartSideEdit requested.
            int idx = spreadOtherPendingIdx;
            spreadOtherPendingIdx = -1;
            PeRemoveOtherPage();
            // The page is skipped when the index is out of range or the current page has no pixel
            // height yet.
            if (idx < 0 || idx >= pdfPages || curPixelH <= 0) return;
            PreviewResult? cached;
            // The cache is read under its own lock, and nothing is drawn when the other page is
            // not cached.
            lock (pdfCache) pdfCache.TryGetValue(idx, out cached);
            var img = cached?.Image;
            if (img == null) return;
            // The other page is scaled to the current page's pixel height, so the two line up edge
            // to edge.
            double h = curPixelH, w = img.PixelWidth * h / img.PixelHeight;
            // A left page starts at -w so its right edge touches x=0, and a right page starts just
            // after the current page at curPixelW.
            double x = spreadOtherIsLeft ? -w : curPixelW;
            // Each element gets its own group: first the side offset, then the same ImgMatrix
            // object, so panning and zooming the main image also moves the other page.
            TransformGroup Tg()
            {
                var g = new TransformGroup();
                g.Children.Add(new TranslateTransform(x, 0));
                g.Children.Add(ImgMatrix);
                return g;
            }
            peOtherImg = new Image { Source = img, Width = w, Height = h, Stretch = Stretch.Fill, IsHitTestVisible = false, RenderTransform = Tg(), RenderTransformOrigin = new Point(0, 0) };
            // The grey rectangle at alpha 180 covers the other page to show that it is not the
            // page being edited.
            peOtherVeil = new Rectangle { Width = w, Height = h, Fill = new SolidColorBrush(Color.FromArgb(180, 128, 128, 128)), IsHitTestVisible = false, RenderTransform = Tg(), RenderTransformOrigin = new Point(0, 0) };
            ImgHost.Children.Add(peOtherImg);
            ImgHost.Children.Add(peOtherVeil);
            peOtherW = w;
        }

        /// <summary>
        /// Takes both veiled elements off ImgHost and resets their recorded width to 0.
        /// </summary>
        private void PeRemoveOtherPage()
        {
            if (peOtherImg != null) { ImgHost.Children.Remove(peOtherImg); peOtherImg = null; }
            if (peOtherVeil != null) { ImgHost.Children.Remove(peOtherVeil); peOtherVeil = null; }
            peOtherW = 0;
        }

        private void PdfSpread_Click(object sender, RoutedEventArgs e)
        {
            // In edit mode, a false result from PdfEditGuard cancels the toggle.
            if (pdfEditMode && !PdfEditGuard()) return;
            pdfSpreadOn = !PdfSpread;
            // The new setting is saved to the app settings, and any failure while saving is
            // ignored.
            try { var s = AppSettingsStore.Load(); s.PdfSpread = pdfSpreadOn; AppSettingsStore.Save(s); } catch { }
            // Switching the mode ends any one-side edit of a spread.
            spreadSuspended = spreadEditPending = false;
            navByPage = true;
            LoadCurrent(true);
        }

        private void ShowEditSideMenu()
        {
            var cm = new ContextMenu();
            var li = new MenuItem { Header = "Pagina sinistra" };
            li.Click += (_, _) => StartSideEdit(false);
            var rt = new MenuItem { Header = "Pagina destra" };
            rt.Click += (_, _) => StartSideEdit(true);
            cm.Items.Add(li);
            cm.Items.Add(rt);
            // Each item starts a one-side edit: left gives StartSideEdit(false), right gives
            // StartSideEdit(true).
            PopupMenu.Show(cm, BtnPdfEdit, PlacementMode.Bottom);
        }

        private void StartSideEdit(bool right)
        {
            // This only works while a spread is on screen, where pdfPage is the left page and
            // pdfPage + 1 is the right page.
            if (!spreadShown) return;
            int targetPage = right ? pdfPage + 1 : pdfPage;
            if (!PdfEditGuard()) return;
            // The page not being edited becomes the veiled companion. Example: spread 4-5, right
            // chosen, gives targetPage 5 and companion 4, placed on the left.
            spreadOtherPendingIdx = right ? pdfPage : pdfPage + 1;
            spreadOtherIsLeft = right;
            // Suspending the spread makes the next load show the single target page, and
            // PeAddOtherPage then adds the companion page.
            spreadSuspended = spreadEditPending = true;
            pdfPage = targetPage;
            navByPage = true;
            LoadCurrent(true);
        }

        private void UpdatePdfTools(bool isPdf, string? path)
        {
            PdfTools.Visibility = isPdf ? Visibility.Visible : Visibility.Collapsed;
            curIsPdf = isPdf;
            ApplyToolsVisibility();
            // Search state is kept only when the same PDF is shown again (path compared ignoring
            // case); any other file resets it.
            if (isPdf && string.Equals(pdfFindPath, path, StringComparison.OrdinalIgnoreCase)) return;
            pdfFindPath = null;
            pdfFindQuery = null;
            pdfHits = new List<PdfHit>();
            pdfHitIdx = -1;
            // Raising the run counter makes any search still in progress discard its result.
            pdfFindRun++;
            PdfFindLayer.Children.Clear();
            PdfSearchBar.Visibility = Visibility.Collapsed;
            PdfSearchInfo.Text = "";
        }

        private void PdfSearch_Click(object sender, RoutedEventArgs e)
        {
            if (PdfSearchBar.Visibility == Visibility.Visible) ClosePdfSearch();
            else OpenPdfSearch();
        }

        private void OpenPdfSearch()
        {
            PdfSearchBar.Visibility = Visibility.Visible;
            PdfSearchBox.Focus();
            PdfSearchBox.SelectAll();
        }

        private void ClosePdfSearch()
        {
            PdfSearchBar.Visibility = Visibility.Collapsed;
            pdfFindRun++;
            PdfFindLayer.Children.Clear();
            Focus();
        }

        private void PdfSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Enter searches forward; Enter with only Shift held searches backward.
            _ = PdfFindAsync(Keyboard.Modifiers == ModifierKeys.Shift ? -1 : 1);
        }

        private void PdfSearchNext_Click(object sender, RoutedEventArgs e) => _ = PdfFindAsync(1);
        private void PdfSearchPrev_Click(object sender, RoutedEventArgs e) => _ = PdfFindAsync(-1);

        /// <summary>Ricerca nel campo: calcola le occorrenze (una passata per documento e testo), poi salta.</summary>
        private async System.Threading.Tasks.Task PdfFindAsync(int dir)
        {
            // Runs a new search only when the file or the trimmed query has changed; otherwise it
            // moves through the hits already found.
            string? path = CurrentImagePath;
            string q = PdfSearchBox.Text.Trim();
            if (path == null) return;
            // An empty query clears the hits, the counter text and the highlights.
            if (q.Length == 0)
            {
                pdfHits = new List<PdfHit>(); pdfHitIdx = -1; pdfFindQuery = null;
                PdfSearchInfo.Text = "";
                PdfFindLayer.Children.Clear();
                return;
            }
            if (!string.Equals(path, pdfFindPath, StringComparison.OrdinalIgnoreCase) || q != pdfFindQuery)
            {
                // This run number is checked again after the await to detect a newer search or a
                // reset.
                int run = ++pdfFindRun;
                PdfSearchInfo.Text = "...";
                List<PdfHit> hits;
                // The search runs on a background thread, and a failure shows the error text only
                // if this run is still the latest.
                try { hits = await System.Threading.Tasks.Task.Run(() => PdfSearch.Find(path, q, 2000)); }
                catch (Exception) { if (run == pdfFindRun) PdfSearchInfo.Text = LanguageManager.T("errore"); return; }
                // A result is dropped if a newer run started or a different file became current
                // while the search was running.
                if (run != pdfFindRun || !string.Equals(CurrentImagePath, path, StringComparison.OrdinalIgnoreCase))
                    return;
                pdfHits = hits;
                pdfFindPath = path;
                pdfFindQuery = q;
                if (hits.Count == 0)
                {
                    pdfHitIdx = -1;
                    PdfSearchInfo.Text = LanguageManager.T("nessun risultato");
                    PdfFindLayer.Children.Clear();
                    return;
                }
                // parti dalla prima/ultima occorrenza della pagina corrente nella direzione premuta
                pdfHitIdx = dir > 0 ? hits.FindIndex(h => h.Page >= pdfPage) : hits.FindLastIndex(h => h.Page <= pdfPage);
                // Example: hits on pages 2, 5 and 9 with pdfPage 6 start at page 9 going forward
                // and page 5 going back. With pdfPage 10 going forward no hit qualifies, so the
                // search wraps to index 0.
                if (pdfHitIdx < 0) pdfHitIdx = dir > 0 ? 0 : hits.Count - 1;
            }
            else if (pdfHits.Count > 0)
            {
                // This step wraps both ways. Example: with 3 hits, index 0 and dir -1 gives
                // (0-1+3)%3 = 2.
                pdfHitIdx = (pdfHitIdx + dir + pdfHits.Count) % pdfHits.Count;
            }
            GoToPdfHit(dir);
        }

        private void GoToPdfHit(int dir)
        {
            // Does nothing when the index is outside the hit list, for example -1 after a search
            // with no results.
            if (pdfHitIdx < 0 || pdfHitIdx >= pdfHits.Count) return;
            // The counter is shown 1-based, for example "2/7".
            PdfSearchInfo.Text = $"{pdfHitIdx + 1}/{pdfHits.Count}";
            var h = pdfHits[pdfHitIdx];
            // A hit on a page not currently visible triggers a page load in the search direction,
            // provided the edit guard allows it; a hit on a visible page only redraws the
            // highlights.
            if (!PageVisible(h.Page))
            {
                if (!PdfEditGuard()) return;
                pdfPage = h.Page;
                navDir = dir;
                navByPage = true;
                LoadCurrent(true);
            }
            else ShowPdfHighlights();
        }

        private void ShowPdfHighlights()
        {
            PdfFindLayer.Children.Clear();
            // Highlights are drawn only while the search bar is open and the hits belong to the
            // file being shown.
            if (pdfHits.Count == 0 || PdfSearchBar.Visibility != Visibility.Visible
                || !string.Equals(CurrentImagePath, pdfFindPath, StringComparison.OrdinalIgnoreCase)) return;
            if (!(Img.Source is BitmapSource b)) return;
            // Width and Height are in device-independent units; for the spread bitmap these equal
            // pixels because it was rendered at 96 DPI.
            double bw = b.Width, bh = b.Height;
            var yellow = new SolidColorBrush(Color.FromArgb(112, 255, 224, 0));
            var orange = new SolidColorBrush(Color.FromArgb(160, 255, 138, 0));
            for (int idx = 0; idx < pdfHits.Count; idx++)
            {
                double ox, w, h = spreadShown ? spreadH : bh;
                // Hit rectangles are multiplied as fractions of the page size. The left or single
                // page starts at 0 and the right page of a spread starts at spreadLeftW. Example:
                // X 0.1 on the right page with wl=750 and wr=1200 gives left 870.
                if (pdfHits[idx].Page == pdfPage) { ox = 0; w = spreadShown ? spreadLeftW : bw; }
                else if (spreadShown && pdfHits[idx].Page == pdfPage + 1) { ox = spreadLeftW; w = spreadRightW; }
                else continue;
                foreach (var r in pdfHits[idx].Rects)
                {
                    // A 2-unit minimum keeps very small matches visible. The current hit is orange
                    // and the others are yellow.
                    var rc = new Rectangle
                    {
                        Width = Math.Max(2, r.Width * w),
                        Height = Math.Max(2, r.Height * h),
                        Fill = idx == pdfHitIdx ? orange : yellow,
                        RadiusX = 1.5,
                        RadiusY = 1.5
                    };
                    Canvas.SetLeft(rc, ox + r.X * w);
                    Canvas.SetTop(rc, r.Y * h);
                    PdfFindLayer.Children.Add(rc);
                }
            }
        }

        private void ClearQr()
        {
            // Cancelling the token makes a scan still in progress drop its result.
            qrCts?.Cancel();
            QrLayer.Children.Clear();
        }

        /// <summary>Riconoscimento dei codici QR nell'immagine mostrata e cornici cliccabili sopra di essi:
        /// link -> browser, altrimenti copia negli appunti.</summary>
        private void StartQrScan(BitmapSource? img)
        {
            ClearQr();
            if (img == null) return;
            int w = img.PixelWidth, h = img.PixelHeight;
            // immagini molto piccole o enormi (> 80 MP) saltano la ricerca
            if (w < 40 || h < 40 || (long)w * h > 80_000_000L) return;
            // The token is stored both in the field, for ClearQr to cancel, and in a local, so
            // this scan checks its own token.
            var cts = qrCts = new CancellationTokenSource();
            byte[] px;
            // The pixels are copied on the calling thread before the background scan, and a
            // conversion failure just skips the scan.
            try { px = ImageEdit.Pixels(ImageEdit.ToBgra(img)); }
            catch { return; }
            _ = ScanQrAsync(img, px, w, h, cts);
        }

        private async System.Threading.Tasks.Task ScanQrAsync(BitmapSource img, byte[] px, int w, int h, CancellationTokenSource cts)
        {
            List<QrCode> found;
            try { found = await System.Threading.Tasks.Task.Run(() => QrScanner.Scan(px, w, h)); }
            catch { return; }
            // Results are dropped if the scan was cancelled, the shown image changed, or nothing
            // was found.
            if (cts.IsCancellationRequested || !ReferenceEquals(Img.Source, img) || found.Count == 0) return;
            // Box coordinates are in pixels and are converted to units of 96 per inch. Example: at
            // 192 DPI the scale is 0.5, so X=400 becomes 200. A DPI of 0 counts as scale 1.
            double scaleX = img.DpiX > 0 ? 96.0 / img.DpiX : 1, scaleY = img.DpiY > 0 ? 96.0 / img.DpiY : 1;
            foreach (var qr in found)
            {
                var text = qr.Text.Trim();
                // The frame stays transparent until the pointer hovers over it. Link tooltips show
                // only the text; other tooltips add a prefix, and the text is cut to 300
                // characters.
                var frame = new Border
                {
                    Width = qr.Box.Width * scaleX,
                    Height = qr.Box.Height * scaleY,
                    CornerRadius = new CornerRadius(4),
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(3),
                    Cursor = Cursors.Hand,
                    ToolTip = (IsLink(text, out _) ? "" : LanguageManager.T("Testo del codice QR (clic per copiarlo):") + "\n") + (text.Length > 300 ? text[..300] + "..." : text)
                };
                Canvas.SetLeft(frame, qr.Box.X * scaleX);
                Canvas.SetTop(frame, qr.Box.Y * scaleY);
                frame.MouseEnter += (_, _) =>
                {
                    frame.Background = new SolidColorBrush(Color.FromArgb(102, 79, 168, 255));
                    frame.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 125, 232));
                };
                frame.MouseLeave += (_, _) =>
                {
                    frame.Background = Brushes.Transparent;
                    frame.BorderBrush = Brushes.Transparent;
                };
                // Handling the press keeps it from reaching the elements beneath, and the action
                // runs on release.
                frame.MouseLeftButtonDown += (_, e) => e.Handled = true;
                frame.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenQr(text); };
                QrLayer.Children.Add(frame);
            }
        }

        private static bool IsLink(string text, out string url)
        {
            url = text.Trim();
            if (!UrlRx.IsMatch(url)) return false;
            if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
            return true;
        }

        private void OpenQr(string text)
        {
            // Links open through the shell's default handler, and a failure is shown as a warning.
            if (IsLink(text, out var url))
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { LocMessageBox.Show(OwnerWindow, ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning); }
                return;
            }
            // Other text is copied to the clipboard and shown in a message, cut to 400 characters.
            try { Clipboard.SetText(text); } catch { }
            LocMessageBox.Show(OwnerWindow,
                LanguageManager.T("Il contenuto del codice QR e' stato copiato negli appunti:") + "\n\n" + (text.Length > 400 ? text[..400] + "..." : text),
                "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void SaveFrame_Click(object sender, RoutedEventArgs e)
        {
            string? path = CurrentImagePath;
            int w = Vid.NaturalVideoWidth, h = Vid.NaturalVideoHeight;
            // Saving needs an opened video with a known natural size and a laid-out player.
            if (path == null || !vidOpened || w <= 0 || h <= 0 || Vid.ActualWidth <= 0 || Vid.ActualHeight <= 0)
            {
                LocMessageBox.Show(OwnerWindow, LanguageManager.T("Non c'e' ancora nessun fotogramma da salvare."), "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                var pos = Vid.Position;
                // The frame is grabbed from the file at the player's current position, and its own
                // size replaces the natural size read above.
                var frame = await VideoFrame.GrabAsync(path, pos);
                w = frame.PixelWidth;
                h = frame.PixelHeight;
                var bmp = ImageEdit.ToBgra(frame);
                string dir = WhisperTranscriber.OutputDir(path);
                string baseName = System.IO.Path.GetFileNameWithoutExtension(path);
                // Example: a position of 3725 s gives "01h02m05s".
                string stamp = $"{(int)pos.TotalHours:00}h{pos.Minutes:00}m{pos.Seconds:00}s";
                string outPath = System.IO.Path.Combine(dir, baseName + " " + stamp + ".jpg");
                int n = 2;
                // On a name clash the suffixes " (2)", " (3)" and so on are tried until a free
                // name is found.
                while (File.Exists(outPath))
                    outPath = System.IO.Path.Combine(dir, $"{baseName} {stamp} ({n++}).jpg");
                ImageEdit.Save(outPath, ImageEdit.FromPixels(ImageEdit.Pixels(bmp), w, h));
                // Listeners are told about the new file, and the caption briefly shows its name.
                FileSaved?.Invoke(outPath);
                Flash(string.Format(LanguageManager.T("Fotogramma salvato: {0}"), System.IO.Path.GetFileName(outPath)));
            }
            catch (Exception ex)
            {
                LocMessageBox.Show(OwnerWindow, string.Format(LanguageManager.T("Impossibile salvare il fotogramma: {0}"), ex.Message), "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Breve messaggio nella didascalia, poi il nome file torna da solo.</summary>
        private void Flash(string text)
        {
            string old = CaptionText.Text;
            CaptionText.Text = text;
            // Each call creates its own one-shot timer that stops after its first tick.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // The old caption is put back only if this message is still shown, so a later
                // caption change is not overwritten.
                if (CaptionText.Text == text) CaptionText.Text = old;
            };
            timer.Start();
        }

        private void HideRawTools()
        {
            RawTools.Visibility = Visibility.Collapsed;
            // Any RAW render in progress is cancelled, and the session and path are cleared.
            rawRenderCts?.Cancel();
            rawSession = null;
            rawPath = null;
        }
    }
}
