/*
 * Balloon editing over the preview image. Entering the mode loads the working bitmap, shows a
 * toolbar, and adds or reselects a balloon on a layer drawn over the image. Toolbar handlers write
 * text, font, size and style into the selected balloon, mark the image dirty, and call
 * SyncBalloonView to redraw. The shared balloonSync flag is raised while code fills the controls,
 * so their change handlers do not write back into the balloon. The last font, style name and
 * relative size are saved to app settings after a 500 ms debounce. The toolbar can be dragged by
 * its grip, moved off the selected balloon automatically, or detached into a small owned window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NiceExplorer.Services;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Size = System.Windows.Size;

namespace NiceExplorer.Controls;

public partial class FullPreviewOverlay
{
    #region Balloon
    /// <summary>Allinea il livello dei fumetti all'immagine: dimensioni in pixel dell'immagine,
    /// scala dello zoom attuale, interattivo solo in modifica; poi riposiziona la barra.</summary>
    private void SyncBalloonView()
    {
        // balloonLayer can be null before the layer exists, and every following step writes to it.
        // The layer is sized in image pixels, with a minimum of 1 so an empty image still gives a
        // positive size.
        if (balloonLayer == null) return;
        balloonLayer.Width = Math.Max(1, curPixelW);
        balloonLayer.Height = Math.Max(1, curPixelH);
        // Scale takes M11, the horizontal scale of the zoom matrix, so the layer draws at the
        // current zoom.
        balloonLayer.Scale = ImgMatrix.Matrix.M11;
        balloonLayer.Interactive = balloonMode;
        balloonLayer.InvalidateVisual();
        AutoPlaceBalloonBar();
    }

    /// <summary>Posiziona la barra dall'alto, mai oltre il bordo superiore.</summary>
    private void SetBarTop(double top)
        => BalloonBar.Margin = new Thickness(0, Math.Max(0, top), 0, 0);

    /// <summary>Sposta da sola la barra (in alto o in basso) solo se tocca il fumetto selezionato;
    /// così il trascinamento normale non è disturbato.</summary>
    private void AutoPlaceBalloonBar()
    {
        // Placement is skipped while the content is detached, outside the mode, during a grip
        // drag, or before layout has given the bar and host real sizes, because every measurement
        // below would be zero.
        if (balloonWin != null || !balloonMode || gripDragging
            || BalloonBar.Visibility != Visibility.Visible || BalloonBar.ActualHeight <= 0
            || ImgHost.ActualWidth <= 0) return;
        var b = balloonLayer?.Selected;
        if (b == null) return;
        // Measure and Radii are called at scale 1, so the rectangle is in image pixels. It covers
        // the ellipse box around Center, and Union extends it to include the tip.
        var etichetta = BalloonArt.Measure(b, 1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var (rx, ry) = BalloonArt.Radii(b, etichetta, 1);
        var aree = new Rect(new Point(b.Center.X - rx, b.Center.Y - ry),
            new Point(b.Center.X + rx, b.Center.Y + ry));
        aree.Union(b.Tip);
        var m = ImgMatrix.Matrix;
        // Mapping the two corners through the zoom matrix gives the balloon's box in host
        // coordinates, the same space as the bar's margin.
        var zona = new Rect(m.Transform(aree.TopLeft), m.Transform(aree.BottomRight));
        double larg = BalloonBar.ActualWidth, alt = BalloonBar.ActualHeight;
        // The bar is horizontally centred in the host, so only its top changes between the two
        // candidate stops.
        double x = (ImgHost.ActualWidth - larg) / 2;
        Rect RiquadroA(double top) => new(x, top, larg, alt);
        double alto = BalloonBar.Margin.Top;
        double inCima = BarTopPos;
        // The bottom stop sits BarBottomGap above the host bottom, but never above the top stop.
        // For example, host 300, bar 40, gap 20 gives 240; a host too short to fit the bar falls
        // back to BarTopPos.
        double vicinoAlFondo = Math.Max(BarTopPos, ImgHost.ActualHeight - alt - BarBottomGap);
        if (!RiquadroA(alto).IntersectsWith(zona)) return;          // la barra non copre nulla
        // The candidate is the stop farther from the current top. For example, top 10, top stop 8,
        // bottom stop 240 gives differences 2 and 230, so the bottom is tried.
        var dove = Math.Abs(alto - inCima) < Math.Abs(alto - vicinoAlFondo) ? vicinoAlFondo : inCima;
        // If the bar would cover the balloon at the other stop as well, it stays where the user
        // left it.
        if (!RiquadroA(dove).IntersectsWith(zona)) SetBarTop(dove);  // spostala solo se copre
    }

    private void BalloonGrip_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Coordinates are taken relative to the bar's parent. The start pointer Y and start margin
        // are stored so MouseMove can add the pointer delta. Capturing the grip keeps moves
        // arriving when the pointer leaves it.
        if (BalloonBar.Parent is not FrameworkElement sponda) return;
        gripDragging = true;
        gripStartY = e.GetPosition(sponda).Y;
        gripStartTop = BalloonBar.Margin.Top;
        BalloonGrip.CaptureMouse();
        e.Handled = true;
    }

    private void BalloonGrip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!gripDragging || BalloonBar.Parent is not FrameworkElement contenitore) return;
        // The new top is the start top plus the pointer delta, clamped between 0 and the parent
        // height minus the bar height minus 4. For example, start 100 plus 30 gives 130; a parent
        // of 500 with a bar of 60 caps it at 436.
        double alto = gripStartTop + e.GetPosition(contenitore).Y - gripStartY;
        SetBarTop(Math.Clamp(alto, 0, Math.Max(0, contenitore.ActualHeight
            - BalloonBar.ActualHeight - 4)));
    }

    private void BalloonGrip_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Clearing gripDragging lets AutoPlaceBalloonBar move the bar again.
        gripDragging = false;
        BalloonGrip.ReleaseMouseCapture();
    }

    /// <summary>Sposta il contenuto della barra in una finestrella separata per lasciare libera
    /// la vista sui fumetti; alla chiusura della finestrella il contenuto torna nella barra.</summary>
    private void BalloonDock_Click(object sender, RoutedEventArgs e)
    {
        // A second click acts as "Riunisci": closing the window runs its Closed handler, which
        // puts the content back.
        if (balloonWin != null) { balloonWin.Close(); return; }   // riunisci: chiude e il Closed rimette a posto
        var owner = OwnerWindow;
        // BalloonContent is detached from the bar before it becomes the Border's child, because a
        // WPF element can have only one logical parent.
        BalloonBar.Child = null;
        var fondo = new Border {
            Background = (Brush)FindResource("Bg2"),
            Padding = new Thickness(HandleSize, 8, HandleSize, 8),
            Child = BalloonContent
        };
        BalloonGrip.Cursor = Cursors.Arrow;                        // senza barra niente da sollevare
        BalloonGrip.IsHitTestVisible = false;
        BalloonDockBtn.Content = "Riunisci";
        // The window opens near the owner's right side. For example, an owner at Left 0 and 1600
        // wide gives Left 960; with no owner the window opens at 100,100.
        var win = new Window {
            Title = "Fumetti",
            Content = fondo,
            Background = (Brush)FindResource("Bg2"),
            Owner = owner,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = owner != null ? owner.Left + Math.Max(BarBottomGap, owner.ActualWidth - 640) : 100,
            Top = owner != null ? owner.Top + 90 : 100
        };
        balloonWin = win;
        BalloonBar.Visibility = Visibility.Collapsed;
        // The identity check stops an older window that closes late from tearing down the current
        // one. The content leaves fondo before rejoining the bar. The bar reappears only if the
        // mode is still on.
        win.Closed += (_, _) => {
            if (balloonWin != win) return;                         // non è più la finestrella attuale
            balloonWin = null;
            fondo.Child = null;
            BalloonBar.Child = BalloonContent;
            BalloonGrip.Cursor = Cursors.SizeNS;
            BalloonGrip.IsHitTestVisible = true;
            BalloonDockBtn.Content = "Separa";
            BalloonBar.Visibility = balloonMode ? Visibility.Visible : Visibility.Collapsed;
        };
        win.Show();
    }

    private void ClearBalloons()
    {
        // The mode is ended before the balloons are removed, so the toolbar and window are already
        // closed when the list empties.
        EndBalloons();
        if (balloonLayer == null) return;
        balloonLayer.Items.Clear();
        balloonLayer.Selected = null;
        balloonLayer.InvalidateVisual();
    }

    /// <summary>
    /// Styles load lazily once from settings, with Defaults used when the saved list is missing or
    /// empty. Later edits change this cached list in place.
    /// </summary>
    private List<BalloonStyle> BalloonStyles
        => balloonStyles ??= AppSettingsStore.Load().BalloonStyles is { Count: > 0 } s
            ? s : BalloonStyle.Defaults();

    private void SaveBalloonStyles()
    {
        // Settings are reloaded so only BalloonStyles is replaced. Clones are saved so the stored
        // list shares no instances with the live balloons.
        var st = AppSettingsStore.Load();
        st.BalloonStyles = BalloonStyles.Select(s => s.Clone()).ToList();
        AppSettingsStore.Save(st);
    }

    private void RefreshStyleBox()
    {
        // The previous flag is restored rather than cleared, so a caller that already raised
        // balloonSync, such as SelectBalloon, keeps it raised.
        bool prima = balloonSync;
        balloonSync = true;                                        // non scatenare l'handler a tappeto
        BalloonStyleBox.Items.Clear();
        foreach (var stile in BalloonStyles) BalloonStyleBox.Items.Add(stile.Name);
        // The "new style" entry is always last, at index BalloonStyles.Count; BalloonStyle_Changed
        // relies on that index.
        BalloonStyleBox.Items.Add(NewStyleItem);
        var selezionato = balloonLayer?.Selected;
        // Combo entries follow BalloonStyles order, so the list index is the combo index. A style
        // not found in the list gives -1, meaning no selection.
        int indice = selezionato != null ? BalloonStyles.IndexOf(selezionato.Style) : -1;
        BalloonStyleBox.SelectedIndex = indice;                    // nessun fumetto selezionato: nessuna voce
        balloonSync = prima;
    }

    /// <summary>Nome non già in uso da altri stili.</summary>
    private string UniqueStyleName(string name, BalloonStyle? except)
    {
        // The suffix is always appended to the original name, not accumulated. For example, "Nuovo
        // stile" taken twice gives "Nuovo stile (3)". Matching ignores case, and except lets a
        // style keep its own name.
        string n = name, b = name;
        int k = 2;
        while (BalloonStyles.Any(s => s != except && string.Equals(s.Name, n,
            StringComparison.CurrentCultureIgnoreCase))) n = $"{b} ({k++})";
        return n;
    }

    private void InitBalloonBar()
    {
        RefreshStyleBox();
        // The style box is refreshed on every entry, but the font list is filled only the first
        // time.
        if (BalloonFontBox.Items.Count > 0) return;
        foreach (var nome in Fonts.SystemFontFamilies.Select(f => f.Source)
                     .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase))
            BalloonFontBox.Items.Add(nome);
    }

    private string DefaultBalloonFont()
    {
        // The first installed preferred family wins; otherwise the first alphabetical font is
        // used, or "Segoe UI" if the list is empty.
        string[] preferiti = { "Comic Sans MS", "Ink Free", "Segoe Print", "Segoe UI" };
        foreach (var p in preferiti)
            if (BalloonFontBox.Items.Contains(p)) return p;
        return BalloonFontBox.Items.Count > 0 ? (string)BalloonFontBox.Items[0] : "Segoe UI";
    }

    private async void Balloon_Click(object sender, RoutedEventArgs e)
    {
        // A second click leaves the mode. Crop and erase modes are ended first, so only one
        // editing mode is active at a time.
        if (balloonMode) { EndBalloons(); return; }
        if (cropMode) EndCrop();
        EndErase();
        // If the working bitmap cannot be loaded, the mode is not entered. A running animation is
        // stopped and the still bitmap shown, so balloons sit over a fixed frame.
        var bmp = await LoadWorkAsync();
        if (bmp == null) return;
        if (gifCtl != null)
        {
            gifCtl.Stop();
            gifCtl = null;
            Img.Source = bmp;
        }
        InitBalloonBar();
        balloonMode = true;
        // The slider maximum is a third of the image height, but at least 120. For example, a 900
        // px tall image gives 300.
        BalloonSize.Maximum = Math.Max(120, curPixelH / 3.0);
        BalloonBar.Visibility = Visibility.Visible;
        ImgHost.Cursor = Cursors.Arrow;                      // freccia al posto della lente
        // The first entry adds a balloon centred horizontally, a third of the way down. Later
        // entries reselect the previous balloon, or else the last one.
        if (BalloonView.Items.Count == 0)
            AddBalloon(new Point(curPixelW / 2.0, curPixelH / 3.0));
        else
            SelectBalloon(BalloonView.Selected ?? BalloonView.Items[^1]);
        SyncBalloonView();
        // dopo il layout, quando la barra ha già le sue dimensioni
        Dispatcher.BeginInvoke(new Action(AutoPlaceBalloonBar), DispatcherPriority.Loaded);
        Focus();
    }

    private void EndBalloons()
    {
        // The method returns at once when neither the mode nor the layer exists, so ClearBalloons
        // can call it at any time.
        if (!balloonMode && balloonLayer == null) return;
        balloonMode = false;
        balloonDragging = false;
        balloonDrag = BalloonDrag.None;
        if (BalloonBar != null) BalloonBar.Visibility = Visibility.Collapsed;
        // The bar is collapsed and balloonMode cleared before closing, so the Closed handler
        // leaves the bar collapsed.
        balloonWin?.Close();                 // la finestrella separata torna alla sua barra
        if (balloonLayer != null)
        {
            balloonLayer.Selected = null;
            SyncBalloonView();
        }
        // The magnifier cursor comes back, and any capture left by a balloon drag on the host is
        // released.
        ImgHost.Cursor = MagnifierCursor;
        if (ImgHost.IsMouseCaptured) ImgHost.ReleaseMouseCapture();
    }

    private void BalloonDone_Click(object sender, RoutedEventArgs e) => EndBalloons();
    private void BalloonNew_Click(object sender, RoutedEventArgs e)
    {
        // Each new balloon is offset by 4% of the image size per step, in a cycle of 5. For
        // example, on a 1000x600 image with n=2 it lands at (580, 248); n=5 returns to the first
        // spot.
        int n = BalloonView.Items.Count;
        AddBalloon(new Point(curPixelW / 2.0 + (n % 5) * curPixelW * 0.04,
                             curPixelH / 3.0 + (n % 5) * curPixelH * 0.04));
    }
    private void BalloonDelete_Click(object sender, RoutedEventArgs e) => DeleteSelectedBalloon();

    /// <summary>Cancella il fumetto selezionato; selezione sul vicino, altrimenti sull'ultimo.</summary>
    private void DeleteSelectedBalloon()
    {
        // The index is taken before removal, so afterwards it points at the next balloon, or Min
        // picks the new last one. For example, deleting C from [A,B,C] (i=2) selects B.
        var layer = BalloonView;
        if (layer.Selected == null) return;
        int i = layer.Items.IndexOf(layer.Selected);
        layer.Items.Remove(layer.Selected);
        SelectBalloon(layer.Items.Count == 0 ? null : layer.Items[Math.Min(i, layer.Items.Count - 1)]);
        SetImgDirty(true);
    }

    private void AddBalloon(Point center)
    {
        var layer = BalloonView;
        var st = AppSettingsStore.Load();
        var cur = layer.Selected;
        // Settings are inherited in order: from the selected balloon; then from the saved font if
        // still installed, the saved style name, or the saved shape index clamped into the list;
        // then from defaults. Size falls back to height/22.
        string font = cur?.Font
            ?? (st.BalloonFont is { } f && BalloonFontBox.Items.Contains(f) ? f : DefaultBalloonFont());
        var style = cur?.Style
            ?? BalloonStyles.FirstOrDefault(s => s.Name == st.BalloonStyleName)
            ?? BalloonStyles[Math.Clamp(st.BalloonShape, 0, BalloonStyles.Count - 1)];
        double size = cur?.Size ?? (st.BalloonSizeRel > 0 ? st.BalloonSizeRel * curPixelH : curPixelH / 22.0);
        var b = new Balloon {
            Text = "Testo",
            Font = font,
            Size = Math.Clamp(size, BalloonSize.Minimum, BalloonSize.Maximum),
            Center = center,
            Style = style
        };
        // punta appena sotto il bordo, e tutto dentro l'immagine
        var t = BalloonArt.Measure(b, 1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var (rx, ry) = BalloonArt.Radii(b, t, 1);
        b.Center = new Point(Math.Clamp(center.X, rx, Math.Max(rx, curPixelW - rx)),
            Math.Clamp(center.Y, ry, Math.Max(ry, curPixelH - ry)));
        // The tip sits half a radius left of centre and 1.6 sizes below the ellipse, capped 2 px
        // above the image bottom. For example, centre Y 200, ry 60 and size 30 give a tip Y of
        // 308.
        b.Tip = new Point(b.Center.X - rx * 0.5, Math.Min(curPixelH - 2, b.Center.Y + ry + b.Size * 1.6));
        layer.Items.Add(b);
        SelectBalloon(b);
        RememberBalloonStyle(b);
        SetImgDirty(true);
        // The text box gets focus with the placeholder selected, so typing replaces it at once.
        BalloonText.Focus();                                   // si scrive subito, il testo è già evidenziato
        BalloonText.SelectAll();
    }

    private void SelectBalloon(Balloon? b)
    {
        BalloonView.Selected = b;
        // Every control is filled under balloonSync, so the TextChanged, SelectionChanged and
        // ValueChanged handlers don't write the values back.
        balloonSync = true;
        bool si = b != null;
        BalloonText.IsEnabled = BalloonStyleBox.IsEnabled = BalloonStyleEditBtn.IsEnabled =
            BalloonDeleteBtn.IsEnabled = BalloonTranslateBtn.IsEnabled = si;
        BalloonFontBox.IsEnabled = BalloonSize.IsEnabled = BalloonSizeBox.IsEnabled = si;
        if (b != null)
        {
            BalloonText.Text = b.Text;
            RefreshStyleBox();                                     // seleziona lo stile del fumetto
            BalloonFontBox.SelectedItem = BalloonFontBox.Items.Contains(b.Font) ? b.Font : null;
            BalloonSize.Value = Math.Clamp(b.Size, BalloonSize.Minimum, BalloonSize.Maximum);
            BalloonSizeBox.Text = Math.Round(b.Size).ToString();
        }
        else { BalloonText.Text = ""; BalloonSizeBox.Text = ""; }
        balloonSync = false;
        SyncBalloonView();
    }

    /// <summary>Ricorda font e stile dell'ultimo fumetto modificato per i nuovi (un po' dopo,
    /// perché dimensioni e stili si danno in sequenza).</summary>
    private void RememberBalloonStyle(Balloon b)
    {
        // The size is stored relative to the image height, so it needs a nonzero height.
        if (curPixelH <= 0) return;
        // The timer is created once, and unsubscribing before subscribing leaves exactly one
        // handler. Stop then Start restarts the countdown, so rapid changes save once, 500 ms
        // after the last one.
        balloonSaveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        balloonSaveTimer.Tick -= BalloonSaveTick;
        balloonSaveTimer.Tick += BalloonSaveTick;
        // For example, 30 px on a 600 px image is stored as 0.05, so AddBalloon on a 1200 px image
        // starts at 60.
        lastBalloonStyle = (b.Font, b.Style.Name, b.Size / curPixelH);
        balloonSaveTimer.Stop();
        balloonSaveTimer.Start();
    }

    private void BalloonSaveTick(object? s, EventArgs e)
    {
        // Stopping the timer makes each countdown save only once.
        balloonSaveTimer?.Stop();
        if (lastBalloonStyle is not { } st) return;
        var set = AppSettingsStore.Load();
        set.BalloonFont = st.Item1;
        set.BalloonStyleName = st.Item2;
        set.BalloonSizeRel = st.Item3;
        AppSettingsStore.Save(set);
    }

    private void BalloonText_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (balloonSync || balloonLayer?.Selected is not Balloon b) return;
        b.Text = BalloonText.Text;
        SetImgDirty(true);
        SyncBalloonView();
    }

    private void BalloonFont_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (balloonSync || balloonLayer?.Selected is not Balloon b
            || BalloonFontBox.SelectedItem is not string f) return;
        b.Font = f;
        RememberBalloonStyle(b);
        SetImgDirty(true);
        SyncBalloonView();
    }

    /// <summary>Traduce il testo del fumetto tutto insieme (ogni riga è una battuta a sé): riga per riga
    /// mancherebbe il contesto per essere corretti e sarebbe molto più lento.</summary>
    private async void BalloonTranslate_Click(object sender, RoutedEventArgs e)
    {
        if (balloonLayer?.Selected is not Balloon b) return;
        // CR is dropped, the text is split on LF, and lines are trimmed with blanks removed. For
        // example, "Ciao!\r\n\r\nCome va?" becomes two parts joined as "Ciao! Come va?". The part
        // count later drives Rewrap.
        var parts = b.Text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        string text = string.Join(" ", parts);
        if (!text.Any(char.IsLetter)) return;
        // A null guess falls back to "it" as the source language.
        string? fonte = LangGuess.Guess(text);
        if (fonte == "en")
        {
            LocMessageBox.Show(OwnerWindow, "Il testo sembra gia' in inglese.", "Nice Explorer",
                               MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The button is disabled during the request. finally restores its label and re-enables it
        // only if a balloon is still selected.
        BalloonTranslateBtn.IsEnabled = false;
        object oldLabel = BalloonTranslateBtn.Content;
        BalloonTranslateBtn.Content = "Traduco...";
        try
        {
            var risu = await ImageTranslate.TranslateTextsAsync(new[] { text }, fonte ?? "it", "en");
            string tradotto = risu.Count > 0 ? risu[0].Trim() : "";
            if (tradotto.Length == 0) return;
            tradotto = Rewrap(tradotto, parts.Count);   // una riga per battuta, come nel balloon
            b.Text = tradotto;
            // The selection can change during the await. b is updated regardless, but the text box
            // is updated only if b is still selected, under balloonSync so TextChanged does not
            // write again.
            if (balloonLayer?.Selected == b) { balloonSync = true; BalloonText.Text = tradotto; balloonSync = false; }
            SetImgDirty(true);
            SyncBalloonView();                           // il balloon si ridimensiona sul nuovo testo
        }
        catch (Exception ex)
        {
            LocMessageBox.Show(OwnerWindow, "Non sono riuscito a tradurre: " + ex.Message, "Nice Explorer",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BalloonTranslateBtn.Content = oldLabel;
            BalloonTranslateBtn.IsEnabled = balloonLayer?.Selected != null;
        }
    }

    /// <summary>Torna ad andare a capo una battuta per riga con la stessa impaginatura del
    /// testo d'origine (al punto più vicino alla stessa frazione dei caratteri).</summary>
    private static string Rewrap(string text, int n)
    {
        string[] parole = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (n <= 1 || parole.Length <= 1) return text;
        // n is capped at the word count. Line r should end near length*r/n characters, and prima
        // counts the characters of earlier lines including their separators.
        n = Math.Min(n, parole.Length);
        var sb = new StringBuilder();
        int lunghezza = text.Length, prima = 0, riga = 1, inRiga = 0;
        for (int i = 0; i < parole.Length; i++)
        {
            int join = (inRiga > 0 ? 1 : 0) + parole[i].Length;
            // A break is made when adding the word would move the running length farther from the
            // target than stopping now. For example, "aa bb cc dd" with n=2 has a target of 5.5:
            // "bb" ends at 5 (0.5 off), "cc" would end at 8 (2.5 off), so the result is "aa bb\ncc
            // dd".
            if (inRiga > 0 && riga < n
                && Math.Abs(prima + inRiga + join - (double)lunghezza * riga / n)
                 > Math.Abs(prima + inRiga - (double)lunghezza * riga / n))
            {
                sb.Append('\n');
                prima += inRiga + 1;
                inRiga = 0;
                riga++;
                join = parole[i].Length;
            }
            if (inRiga > 0) sb.Append(' ');
            sb.Append(parole[i]);
            inRiga += join;
        }
        return sb.ToString();
    }

    private void BalloonSizeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (balloonSync || balloonLayer?.Selected is not Balloon b) return;
        // Unparsable values or values under 4 are ignored while typing, and values are capped at
        // 2000. The balloon keeps the typed size even when the slider is clamped to its own range.
        if (!int.TryParse(BalloonSizeBox.Text.Trim(), out int v) || v < 4) return;
        v = Math.Min(v, 2000);
        b.Size = v;
        RememberBalloonStyle(b);
        balloonSync = true;
        BalloonSize.Value = Math.Clamp(v, BalloonSize.Minimum, BalloonSize.Maximum);
        balloonSync = false;
        SetImgDirty(true);
        SyncBalloonView();
    }

    private void BalloonStyle_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (balloonSync || balloonLayer?.Selected is not Balloon b
            || BalloonStyleBox.SelectedIndex < 0) return;
        // An index equal to BalloonStyles.Count is the trailing "new style" entry.
        if (BalloonStyleBox.SelectedIndex >= BalloonStyles.Count)
        {
            // ultima voce, nuovo stile: si apre in differita, per non cambiare la combo dentro i suoi eventi
            Dispatcher.BeginInvoke(new Action(() => OpenStyleDialog(true)), DispatcherPriority.Input);
            // The combo is reset to the balloon's current style before the deferred dialog opens.
            RefreshStyleBox();                               // torna sullo stile attuale
            return;
        }
        b.Style = BalloonStyles[BalloonStyleBox.SelectedIndex];
        RememberBalloonStyle(b);
        SetImgDirty(true);
        SyncBalloonView();
    }

    private void BalloonStyleEdit_Click(object sender, RoutedEventArgs e) => OpenStyleDialog(false);

    private void OpenStyleDialog(bool isNew)
    {
        if (balloonLayer?.Selected is not Balloon b) return;
        // A new style is cloned from the current one, given a unique name, and assigned at once so
        // the live-preview callback shows it. The snapshot is what Cancel restores.
        var previous = b.Style;                              // stile da cui partire
        BalloonStyle target;
        if (isNew)
        {
            target = previous.Clone();
            target.Name = UniqueStyleName("Nuovo stile", null);
            BalloonStyles.Add(target);
            b.Style = target;                                // l'edit in tempo reale lo mostra già qui
        }
        else target = previous;
        var snapshot = target.Clone();
        // Delete is offered only for an existing style when another one remains. The callback
        // redraws on each edit, and the dialog is owned by the detached window when it is open.
        var dlg = new BalloonStyleDialog(target, isNew, !isNew && BalloonStyles.Count > 1,
            () => { SetImgDirty(true); SyncBalloonView(); },
            balloonWin ?? OwnerWindow);
        bool ok = dlg.ShowDialog() == true;
        if (ok && dlg.Deleted)
        {
            // Balloons using the deleted style are moved to the first remaining style before it is
            // removed, so none keep a style that is missing from the list.
            var fallback = BalloonStyles.First(s => s != target);
            foreach (var other in BalloonView.Items.Where(x => x.Style == target)) other.Style = fallback;
            BalloonStyles.Remove(target);
            SaveBalloonStyles();
        }
        else if (ok)
        {
            // The name is made unique against the other styles before saving.
            target.Name = UniqueStyleName(target.Name, target);
            SaveBalloonStyles();
            RememberBalloonStyle(b);
        }
        else if (isNew) { BalloonStyles.Remove(target); b.Style = previous; }
        else target.CopyFrom(snapshot);                      // annullato: torna com'era
        // After every outcome, the combo, dirty flag and layer are refreshed to reflect the final
        // style state.
        RefreshStyleBox();
        SetImgDirty(true);
        SyncBalloonView();
    }

    private void BalloonSize_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (balloonSync || balloonLayer?.Selected is not Balloon b) return;
        // The slider value is rounded to whole pixels and mirrored into the text box under
        // balloonSync.
        b.Size = Math.Round(e.NewValue);
        RememberBalloonStyle(b);
        balloonSync = true;
        BalloonSizeBox.Text = b.Size.ToString();
        balloonSync = false;
        SetImgDirty(true);
        SyncBalloonView();
    }

    private Point HostToImage(Point p)
    {
        var m = ImgMatrix.Matrix;
        // A non-invertible matrix, such as one with zero scale, leaves the point unchanged.
        if (!m.HasInverse) return p;
        m.Invert();
        return m.Transform(p);
    }

    /// <summary>La punta del selezionato ha la precedenza su tutto; poi i fumetti
    /// dall'ultimo al primo (quello in cima vince dove si sovrappongono).</summary>
    private (Balloon? b, bool tip) HitBalloon(Point host)
    {
        var layer = BalloonView;
        var p = HostToImage(host);
        // The floor on scale avoids division by zero. HandleSize is in screen pixels and is
        // divided by the zoom to get image pixels; for example, a 10 px handle at zoom 2 reaches 5
        // image pixels.
        double scale = Math.Max(0.0001, ImgMatrix.Matrix.M11);
        if (layer.Selected is Balloon sel && (p - sel.Tip).Length <= HandleSize / scale)
            return (sel, true);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int i = layer.Items.Count - 1; i >= 0; i--)
        {
            var b = layer.Items[i];
            var forma = BalloonArt.Shape(b, BalloonArt.Measure(b, 1, dpi), 1);
            // The pen width of 6/scale keeps the grab band around the outline at about 6 screen
            // pixels at any zoom.
            if (forma.FillContains(p) || forma.StrokeContains(new Pen(Brushes.Black, 6.0 / scale), p))
                return (b, false);
        }
        return (null, false);
    }
    #endregion
}
