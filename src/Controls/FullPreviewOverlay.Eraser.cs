/*
 * Handles several tools of the preview overlay: a bookmark menu and a case-insensitive text search
 * for an open e-book, an object eraser that turns a rectangle or freehand outline into a pixel
 * mask and fills it through Inpaint.Fill, progressive loading of animated GIFs, and buttons that
 * jump to CSS class definitions. The search keeps the highlighted match in ebookHit, so each
 * search starts from it and clears its colours before marking the next. The eraser is a small
 * state machine over eraseMode, eraseDragging, hasErase and eraseBusy: Erase_Click enters it, the
 * mouse handlers build the selection, EraseApply_Click runs the fill and EndErase resets
 * everything.
 */
using System.Runtime.InteropServices;
using NiceExplorer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay : UserControl
{
    private void Bookmark_Click(object sender, RoutedEventArgs e)
    {
        // The menu needs a book; every click handler below uses the path, fraction and page
        // captured when the menu opened, not the values at click time.
        if (ebookPath == null) return;
        var path = ebookPath;
        var menu = new ContextMenu();
        var marks = BookPositions.Marks(path);
        // Position is stored as a fraction of the book, not as a page number, so a mark still
        // points to the same place after the page count changes. For example, page 51 of 100 gives
        // 50 / 100 = 0.5.
        double here = CurrentFraction; int page = EbookView.PageNumber;
        // A mark within 0.006 of the book counts as the current spot; for example at 0.500 a mark
        // at 0.505 matches but one at 0.507 does not. Only the first such mark is taken.
        var sameSpot = marks.FirstOrDefault(m => Math.Abs(m.Fraction - here) <= 0.006);
        if (sameSpot == null)
        {
            // Moving is offered only when the book has exactly one mark and the reader is
            // elsewhere; it removes that mark and adds one at the captured fraction and page.
            if (marks.Count == 1)
            {
                var old = marks[0];
                var move = new MenuItem { Header = LanguageManager.T("Sposta il segnalibro qui") };
                move.Click += (_, _) => { BookPositions.RemoveMark(path, old); BookPositions.AddMark(path, here, page); RememberEbookPage(); UpdateBookmarkBtn(); };
                menu.Items.Add(move);
            }
            var add = new MenuItem { Header = LanguageManager.T("Nuovo segnalibro qui") };
            add.Click += (_, _) => { BookPositions.AddMark(path, here, page); RememberEbookPage(); UpdateBookmarkBtn(); };
            menu.Items.Add(add);
        }
        // The separator is added only when creation items sit above and jump items follow, so it
        // never stands at either end of the menu.
        if (marks.Count > 0 && menu.Items.Count > 0) menu.Items.Add(new Separator());
        foreach (var mk in marks)
        {
            var go = new MenuItem { Header = string.Format(LanguageManager.T("Vai al segnalibro (pagina {0})"), mk.Page) };
            // This reverses the stored position against the current page count. For example, 0.5 *
            // 100 = 50, plus 1 gives page 51; the reader is paged there step by step.
            go.Click += (_, _) => GoToFraction(mk.Fraction);
            menu.Items.Add(go);
        }
        // When the single mark is the current spot, only this entry removes it, because the
        // single-mark branch below needs sameSpot to be null.
        if (sameSpot != null)
        {
            var rm = new MenuItem { Header = LanguageManager.T("Togli questo segnalibro") };
            rm.Click += (_, _) => { BookPositions.RemoveMark(path, sameSpot); UpdateBookmarkBtn(); };
            menu.Items.Add(rm);
        }
        // With several marks, removal becomes a submenu that lists each mark by its page.
        if (marks.Count == 1 && sameSpot == null)
        {
            var only = marks[0];
            var rm = new MenuItem { Header = string.Format(LanguageManager.T("Togli il segnalibro (pagina {0})"), only.Page) };
            rm.Click += (_, _) => { BookPositions.RemoveMark(path, only); UpdateBookmarkBtn(); };
            menu.Items.Add(rm);
        }
        else if (marks.Count > 1)
        {
            var rmAny = new MenuItem { Header = LanguageManager.T("Togli un segnalibro") };
            foreach (var mk in marks)
            {
                var p = mk; var item = new MenuItem { Header = string.Format(LanguageManager.T("Pagina {0}"), mk.Page) };
                item.Click += (_, _) => { BookPositions.RemoveMark(path, p); UpdateBookmarkBtn(); };
                rmAny.Items.Add(item);
            }
            menu.Items.Add(rmAny);
        }
        // MarkCount takes no path, and the entry it gates clears through ClearAllMarks after an
        // OK/Cancel prompt; it appears only when more than one mark exists in total.
        int all = BookPositions.MarkCount();
        if (all > 1)
        {
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            var rmAll = new MenuItem { Header = LanguageManager.T("Togli tutti i segnalibri") + $" ({all})" };
            rmAll.Click += (_, _) =>
            {
                // Anything but OK, including closing the prompt, leaves the marks untouched.
                if (LocMessageBox.Show(OwnerWindow, LanguageManager.T("Togli tutti i segnalibri di tutti i libri?"), LanguageManager.T("Segnalibri"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                BookPositions.ClearAllMarks(); UpdateBookmarkBtn();
            };
            menu.Items.Add(rmAll);
        }
        // The menu opens under the bookmark button.
        PopupMenu.Show(menu, BtnBookmark, PlacementMode.Bottom);
    }

    // ---- editor panels ----
    private bool InEbookSearch => EbookView.Visibility == Visibility.Visible && EbookView.Document != null;

    private void SetSearchReplaceVisible(bool on)
    {
        var v = on ? Visibility.Visible : Visibility.Collapsed;
        // One chained assignment gives the separator, the replace box and both replace buttons the
        // same visibility.
        ReplaceSep.Visibility = ReplaceBox.Visibility = BtnReplace.Visibility = BtnReplaceAll.Visibility = v;
    }
    private void ShowEbookTools()
    {
        // For an e-book the editor bar offers search only; saving, restoring and replacing are
        // hidden.
        EditorBar.Visibility = Visibility.Visible;
        BtnSearch.Visibility = Visibility.Visible;
        BtnSave.Visibility = BtnRestore.Visibility = Visibility.Collapsed;
        SetSearchReplaceVisible(false);
    }

    // ---- search inside the open e-book ----
    private static TextPointer? Locate(TextPointer from, string q, bool forward)
    {
        // The text runs of the searched part are joined, so a match may cross differently
        // formatted runs. A break between blocks or lines becomes a newline, as in the document text.
        TextPointer begin = forward ? from : from.DocumentStart, end = forward ? from.DocumentEnd : from;
        // starts records where each text run begins in the joined string, so a match index can be
        // mapped back to a TextPointer. Forward scans from the given position to the document end;
        // backward scans from the document start up to it and takes the last match.
        var sb = new System.Text.StringBuilder(); var starts = new List<(int at, TextPointer p)>();
        bool sep = false;
        for (TextPointer? c = begin; c != null && c.CompareTo(end) < 0; c = c.GetNextContextPosition(LogicalDirection.Forward))
        {
            // A non-text position matters only if the element ahead is a Block or LineBreak; it
            // sets a flag so one newline is written before the next text, never at the very start.
            if (c.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) { if (c.GetAdjacentElement(LogicalDirection.Forward) is Block or LineBreak) sep = true; continue; }
            if (sep && sb.Length > 0) sb.Append('\n');
            sep = false;
            starts.Add((sb.Length, c));
            var t = c.GetTextInRun(LogicalDirection.Forward);
            // The run is cut at end, so text past the search limit never enters the string.
            sb.Append(t, 0, Math.Min(t.Length, c.GetOffsetToPosition(end)));
        }
        string s = sb.ToString();
        int i = forward ? s.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) : s.LastIndexOf(q, StringComparison.CurrentCultureIgnoreCase);
        if (i < 0) return null;
        // The match belongs to the last run starting at or before it; with runs at 0 ("Hello") and
        // 6 ("World" after a newline), a match at 8 maps to offset 2 in the second run.
        var seg = starts.Last(x => x.at <= i);
        return seg.p.GetPositionAtOffset(i - seg.at);
    }
    // the position n characters of text after p, skipping the formatting tags between runs
    private static TextPointer? AdvanceChars(TextPointer p, int n)
    {
        // Counts only characters inside text runs and passes over element tags between them; n
        // equal to a run's length gives the end of that run. Returns null when the document ends
        // first.
        for (TextPointer? c = p; c != null; c = c.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (c.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
            int len = c.GetTextRunLength(LogicalDirection.Forward);
            if (n <= len) return c.GetPositionAtOffset(n);
            n -= len;
        }
        return null;
    }
    private void ClearEbookHit()
    {
        // With no highlight there is nothing to restore.
        if (ebookHit == null) return;
        try
        {
            // Setting the unset value removes the highlight colours, so the text shows its own
            // formatting again.
            ebookHit.ApplyPropertyValue(TextElement.BackgroundProperty, DependencyProperty.UnsetValue);
            ebookHit.ApplyPropertyValue(TextElement.ForegroundProperty, DependencyProperty.UnsetValue);
        }
        catch { }
        // Any error while clearing is ignored and the hit is forgotten either way.
        ebookHit = null;
    }
    private void FindInEbook(bool forward, bool fromCurrent)
    {
        string q = SearchBox.Text;
        var doc = EbookView.Document;
        // An empty query or no document removes the old highlight and blanks the counter.
        if (q.Length == 0 || doc == null) { ClearEbookHit(); SearchInfo.Text = ""; return; }
        string all = new TextRange(doc.ContentStart, doc.ContentEnd).Text;
        int total = 0;
        // Counts non-overlapping matches in the full text: after each hit the scan continues past
        // it, so "aa" in "aaaa" counts 2.
        for (int f = 0; (f = all.IndexOf(q, f, StringComparison.CurrentCultureIgnoreCase)) >= 0; f += q.Length) total++;
        if (total == 0) { SearchInfo.Text = "0"; return; }

        // Without a previous hit the search starts at the document start. Forward with fromCurrent
        // starts at the hit's start, so the current hit itself can match again; otherwise forward
        // starts at its end and moves past it. Backward always starts at its start, so the match
        // found lies before it.
        TextPointer start = ebookHit != null
            ? (forward ? (fromCurrent ? ebookHit.Start : ebookHit.End) : ebookHit.Start)
            : doc.ContentStart;
        var from = Locate(start, q, forward);
        if (from == null) from = Locate(forward ? doc.ContentStart : doc.ContentEnd, q, forward);   // wrap around
        if (from == null) { SearchInfo.Text = "0"; return; }
        // The end of the match is found by counting q.Length text characters from its start.
        var to = AdvanceChars(from, q.Length);
        if (to == null) return;
        // The old highlight is cleared only now, once the new match is known.
        ClearEbookHit();
        ebookHit = new TextRange(from, to);
        ebookHit.ApplyPropertyValue(TextElement.BackgroundProperty, Brushes.Yellow);
        ebookHit.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
        (from.Parent as FrameworkContentElement)?.BringIntoView();
        // The position shown is one plus the matches before the new hit, capped at total; for
        // example 3 earlier matches out of 10 give "4/10".
        int pos = 0;
        string before = new TextRange(doc.ContentStart, from).Text;
        for (int f = 0; (f = before.IndexOf(q, f, StringComparison.CurrentCultureIgnoreCase)) >= 0; f += q.Length) pos++;
        SearchInfo.Text = $"{Math.Min(pos + 1, total)}/{total}";
    }

    // ---- magic eraser ----
    private bool EraseFree => EraseShapeBox != null && EraseShapeBox.SelectedIndex == 1;

    private async void Erase_Click(object sender, RoutedEventArgs e)
    {
        // A second click leaves erase mode, but not while a fill is running. Crop mode is closed
        // first, so the two modes never run together.
        if (eraseMode) { if (!eraseBusy) EndErase(); return; }
        if (cropMode) EndCrop();

        // Without an editable picture nothing happens; missing AI components are downloaded first,
        // and a refusal or failure keeps erase mode off.
        var work = await GetWorkAsync();
        if (work == null) return;
        if (!AiComponents.IsReady)
            if (!await DownloadAiAsync()) return;

        // hasErase starts false, so Apply needs a fresh selection.
        eraseMode = true; hasErase = false;
        EraseBar.Visibility = Visibility.Visible;
        ImgHost.Cursor = Cursors.Cross;
        UpdateEraseVisual();
        // Taking focus lets this control receive key presses.
        Focus();
    }

    private void EndErase()
    {
        // Does nothing while EraseBar is null.
        if (EraseBar == null) return;
        // Resets every erase flag and both outlines, and releases the mouse if a drag still holds
        // it.
        eraseMode = eraseDragging = hasErase = false;
        EraseBar.Visibility = Visibility.Collapsed;
        EraseRect.Visibility = EraseLasso.Visibility = Visibility.Collapsed;
        erasePts.Clear();
        ImgHost.Cursor = MagnifierCursor;
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
    }
    private void EraseCancel_Click(object sender, RoutedEventArgs e) { if (!eraseBusy) EndErase(); }
    private void EraseShape_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (EraseInfo == null) return;   // fires while the bar is being built
        // Switching shape drops the current selection, since the rectangle and the outline are
        // kept in separate state.
        hasErase = false; erasePts.Clear();
        UpdateEraseVisual();
    }

    private async Task<bool> DownloadAiAsync()
    {
        // Bytes to megabytes; for example 157286400 bytes show as 150 MB.
        double mb = AiComponents.DownloadBytes / 1024.0 / 1024.0;
        if (LocMessageBox.Show(OwnerWindow,
                $"Per rimuovere gli oggetti servono circa {mb:0} MB di componenti (il modello di intelligenza artificiale LaMa e onnxruntime).\n\n" +
                "Non sono nel programma: si scaricano una volta sola, adesso, e restano in:\n" + AiComponents.Dir + "\n\nScaricarli ora?",
                "Rimuovi oggetto", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;

        // The cancel button only signals the token; EnsureAsync stops on it, which arrives here as
        // OperationCanceledException and returns false.
        var cts = new CancellationTokenSource();
        var text = new TextBlock { Text = "Avvio del download...", Foreground = (Brush)FindResource("TextBrush"), FontSize = 14, FontWeight = FontWeights.SemiBold };
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 12, 0, 14) };
        var cancel = new Button { Content = "Annulla", Style = (Style)FindResource("FlatToolButton"), HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(14, 5, 14, 5) };
        var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 16), Width = 340 };
        panel.Children.Add(text); panel.Children.Add(bar); panel.Children.Add(cancel);
        var win = new Window
        {
            Owner = OwnerWindow, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)FindResource("Bg2"), ShowInTaskbar = false,
            Content = new Border { BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1), Child = panel }
        };
        cancel.Click += (_, _) => cts.Cancel();
        win.Show();
        // The finally block closes the progress window whatever the outcome.
        try
        {
            // A Progress made on the UI thread posts its reports back there, so the label and bar
            // are set directly; a fraction of 0.42 shows "42%" and fills 42% of the bar, whose
            // maximum is 1.
            await AiComponents.EnsureAsync(new Progress<(string label, double fraction)>(p =>
            {
                text.Text = $"{p.label} {p.fraction * 100:0}%";
                bar.Value = p.fraction;
            }), cts.Token);
            // Success returns true; any other error is shown with its message and returns false.
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            win.Close();
            LocMessageBox.Show(OwnerWindow, "Download non riuscito: " + ex.Message, "Rimuovi oggetto", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally { win.Close(); }
    }

    // ---- selection, in host (screen) coordinates, clamped to the picture ----
    private void EraseMouseDown(MouseButtonEventArgs e)
    {
        // The event is always handled; while a fill runs, no new selection starts.
        e.Handled = true;
        if (eraseBusy) return;
        var p = ClampToImage(e.GetPosition(ImgHost));
        // Both the outline and the rectangle restart at the pressed point.
        eraseStart = p; erasePts.Clear(); erasePts.Add(p); eraseRectHost = new Rect(p, p);
        hasErase = false; eraseDragging = true;
        // Capturing the mouse keeps move and up events arriving while the pointer leaves the host.
        ImgHost.CaptureMouse();
        UpdateEraseVisual();
    }
    private void EraseMouseMove(MouseEventArgs e)
    {
        var p = ClampToImage(e.GetPosition(ImgHost));
        if (EraseFree)
        {
            // A freehand point is kept only after moving at least 2 units from the last one, and
            // the outline counts as a selection once it has 3 points.
            if ((p - erasePts[^1]).Length >= 2) erasePts.Add(p);
            hasErase = erasePts.Count >= 3;
        }
        else
        {
            // Rect normalises the two corners, so dragging up or left works; anything under 3 by 3
            // is not a selection.
            eraseRectHost = new Rect(eraseStart, p);
            hasErase = eraseRectHost.Width >= 3 && eraseRectHost.Height >= 3;
        }
        UpdateEraseVisual();
    }
    private void EraseMouseUp()
    {
        eraseDragging = false;
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
        if (EraseFree && hasErase)
        {
            // An outline whose box is under 3 units in either direction, such as a nearly straight
            // stroke, is dropped.
            var b = Bounds(erasePts);
            if (b.Width < 3 || b.Height < 3) hasErase = false;
        }
        UpdateEraseVisual();
    }
    // bounding box of an outline, as an empty Rect when it has no points
    private static Rect Bounds(IEnumerable<Point> pts)
    {
        // Extremes start inverted; with no points minx stays above maxx and the result is
        // Rect.Empty, while a single point gives a zero-size rect.
        double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
        foreach (var p in pts) { minx = Math.Min(minx, p.X); miny = Math.Min(miny, p.Y); maxx = Math.Max(maxx, p.X); maxy = Math.Max(maxy, p.Y); }
        return minx > maxx ? Rect.Empty : new Rect(minx, miny, maxx - minx, maxy - miny);
    }

    private void UpdateEraseVisual()
    {
        // Both shapes are hidden first, and only the one for the chosen style is shown again.
        EraseRect.Visibility = EraseLasso.Visibility = Visibility.Collapsed;
        if (eraseDragging || hasErase)
        {
            if (EraseFree)
            {
                EraseLasso.Points = new PointCollection(erasePts);
                EraseLasso.Visibility = Visibility.Visible;
            }
            else
            {
                Canvas.SetLeft(EraseRect, eraseRectHost.X);
                Canvas.SetTop(EraseRect, eraseRectHost.Y);
                EraseRect.Width = eraseRectHost.Width; EraseRect.Height = eraseRectHost.Height;
                EraseRect.Visibility = Visibility.Visible;
            }
        }
        // The hint goes by priority: busy, then selection ready, then the drawing instruction for
        // the current style.
        EraseInfo.Text = eraseBusy ? "Elaborazione in corso... (alcuni secondi)"
            : hasErase ? "Selezione pronta  (Invio per applicare)"
            : (EraseFree ? "Disegna a mano libera attorno all'oggetto da rimuovere" : "Trascina un rettangolo sull'oggetto da rimuovere");
    }

    private async void EraseApply_Click(object sender, RoutedEventArgs e)
    {
        // Only a missing picture or selection gets a message; a non-positive scale exits silently.
        if (eraseBusy) return;
        var work = imgWork;
        if (work == null || !hasErase || curPixelW <= 0 || curPixelH <= 0) { EraseInfo.Text = "Seleziona prima l'oggetto da rimuovere"; return; }
        // ImgMatrix maps picture coordinates to the host; its M11 is used as the scale for both
        // axes.
        var m = ImgMatrix.Matrix;
        if (m.M11 <= 0) return;
        // host -> bitmap pixels
        double kx = work.PixelWidth / curPixelW, ky = work.PixelHeight / curPixelH;
        var host = new List<Point>();
        if (!EraseFree)
        {
            // a rectangle, traced from its four corners
            host.Add(eraseRectHost.TopLeft); host.Add(eraseRectHost.TopRight);
            host.Add(eraseRectHost.BottomRight); host.Add(eraseRectHost.BottomLeft);
        }
        else host = erasePts.ToList();
        // Each host point is shifted back by the offset, divided by the scale, then multiplied by
        // kx or ky. For example offset 100, scale 0.5 and x 300 give 400, and with curPixelW 2000
        // over a 1000-wide bitmap, kx 0.5 gives 200.
        var poly = host.Select(p => new Point((p.X - m.OffsetX) / m.M11 * kx, (p.Y - m.OffsetY) / m.M11 * ky)).ToList();
        int W = work.PixelWidth, H = work.PixelHeight;
        // The path is captured to detect a change of image while the fill runs.
        string? path = CurrentImagePath;

        // The busy flag and disabled controls block a second apply, cancel or shape change during
        // the fill.
        eraseBusy = true; EraseCancelBtn.IsEnabled = EraseApplyBtn.IsEnabled = EraseShapeBox.IsEnabled = false;
        ImgHost.Cursor = Cursors.Wait; UpdateEraseVisual();

        try
        {
            // Pixels are read on the UI thread; the mask and the fill run on a worker thread.
            var px = ImageEdit.Pixels(ImageEdit.ToBgra(work));
            var fixedPx = await Task.Run(() =>
            {
                var mask = Rasterize(poly, W, H, out var box);
                // A mask box under 2 pixels throws, which ends in the error box below.
                if (box.Width < 2 || box.Height < 2) throw new InvalidOperationException("La selezione e' vuota.");
                return Inpaint.Fill(px, W, H, mask, box);
            });
            if (CurrentImagePath != path) return;   // the user changed image meanwhile
            // EndErase runs before SetWork, so the edited picture appears with erase mode already
            // off.
            EndErase();
            SetWork(ImageEdit.FromPixels(fixedPx, W, H));
        }
        catch (Exception ex) { LocMessageBox.Show(OwnerWindow, "Impossibile rimuovere l'oggetto: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally
        {
            // Controls are re-enabled in every outcome; the cross cursor and hint return only if
            // erase mode is still on, as after an error or a discarded result.
            eraseBusy = false; EraseCancelBtn.IsEnabled = EraseApplyBtn.IsEnabled = EraseShapeBox.IsEnabled = true;
            if (eraseMode) { ImgHost.Cursor = Cursors.Cross; UpdateEraseVisual(); }
        }
    }

    // the selection as a mask over the real image, 255 where pixels are to be redone
    private static byte[] Rasterize(List<Point> poly, int W, int H, out System.Drawing.Rectangle bounds)
    {
        // Scanline fill by the even-odd rule, tested at each pixel row's centre, y + 0.5. Rows run
        // from the floor of the top to the ceiling of the bottom, clamped to the bitmap; 4.2 to
        // 9.7 gives rows 4 through 10.
        var mask = new byte[W * H];
        var box = Bounds(poly);
        int y0 = Math.Max(0, (int)Math.Floor(box.Top)), y1 = Math.Min(H - 1, (int)Math.Ceiling(box.Bottom));
        int minx = W, maxx = -1, miny = H, maxy = -1;
        var xs = new List<double>();
        for (int y = y0; y <= y1; y++)
        {
            double cy = y + 0.5;
            xs.Clear();
            for (int i = 0; i < poly.Count; i++)
            {
                // The modulo joins the last point back to the first, closing the outline.
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                // The half-open test counts a shared vertex once and skips horizontal edges, so
                // the division never has a zero denominator.
                if ((a.Y <= cy && b.Y > cy) || (b.Y <= cy && a.Y > cy))
                    xs.Add(a.X + (cy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
            }
            xs.Sort();
            // Sorted crossings pair into inside spans, each covering round(left) to round(right)
            // minus one; crossings at 10.3 and 20.6 fill pixels 10 through 20. An unpaired last
            // crossing is ignored.
            for (int i = 0; i + 1 < xs.Count; i += 2)
            {
                int x0 = Math.Max(0, (int)Math.Round(xs[i])), x1 = Math.Min(W - 1, (int)Math.Round(xs[i + 1]) - 1);
                for (int x = x0; x <= x1; x++) mask[y * W + x] = 255;
                // The bounds grow only with pixels actually filled.
                if (x1 >= x0) { minx = Math.Min(minx, x0); maxx = Math.Max(maxx, x1); miny = Math.Min(miny, y); maxy = Math.Max(maxy, y); }
            }
        }
        // Empty when no pixel was set; otherwise width and height include both edge pixels.
        bounds = maxx < 0 ? System.Drawing.Rectangle.Empty : new(minx, miny, maxx - minx + 1, maxy - miny + 1);
        return mask;
    }

    // ---- animated GIF, with a still frame shown at once while it's still loading ----
    private async Task<bool> TryShowGifAsync(string path, CancellationTokenSource cts)
    {
        // True means the file was handled here, cancellation included; false means it could not be
        // shown as a GIF.
        try
        {
            var first = await GifPlayer.FirstFrameAsync(path, 2400, cts.Token);
            // After each await a cancelled token returns at once, so a newer image is not
            // overwritten.
            if (cts.IsCancellationRequested) return true;
            // The still frame is shown and fitted before the full animation loads.
            if (first != null) { Img.Source = first; (curPixelW, curPixelH) = NaturalSize(first); FitToWindow(); }

            var gif = await GifPlayer.LoadAsync(path, 2400, cts.Token);
            if (cts.IsCancellationRequested) return true;
            if (gif == null) return false;
            Img.Source = gif.Frames[0];
            // The caption shows the position in navPaths as index + 1 of the count.
            CaptionText.Text = $"{System.IO.Path.GetFileName(path)}   ({index + 1}/{navPaths.Count})   {gif.Width}x{gif.Height}   GIF animata: clic = pausa / riprendi";
            (curPixelW, curPixelH) = NaturalSize(gif.Frames[0]);
            FitToWindow();
            // The controller plays the loaded frames in Img.
            gifCtl = new GifController(Img);
            gifCtl.Play(gif);
            return true;
        }
        catch (OperationCanceledException) { return true; }
        catch { return false; }
    }
    // ---- one chip per class the element uses; a click jumps to that class's definition
    private void FillClassChips(string classes)
    {
        // Without a chip panel there is nothing to fill.
        if (hClassChips == null) return;
        hClassChips.Children.Clear();
        // A null separator array splits on whitespace; empty entries and repeated names are
        // dropped, so "a b  a" gives chips .a and .b.
        foreach (var cls in classes.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Distinct())
        {
            // Each button's click uses its own captured name.
            var name = cls;
            var b = new Button { Content = "." + name, Height = 22, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 4),
                FontFamily = new FontFamily("Consolas"), FontSize = 12, Focusable = false,
                ToolTip = "Vai alla definizione di ." + name + " negli stili (o nel file CSS collegato)" };
            // The flat style is applied only when the resource exists.
            if (TryFindResource("FlatToolButton") is Style fb) b.Style = fb;
            b.Click += (_, _) => HtmlGoToClass(name);
            hClassChips.Children.Add(b);
        }
        // The panel is hidden when the element has no classes.
        hClassChips.Visibility = hClassChips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // a whole class name, not the common part of the name of another; \w counts the accented
    // letters and digits too, so a name is never read as continuing past its own letters
    private static Regex ClassRx(string cls) => new(@"(?<![\w-])\." + Regex.Escape(cls) + @"(?![\w-])", RegexOptions.CultureInvariant);
}
