using System;
using System.ComponentModel;
using System.IO;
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

namespace NiceExplorer.Controls;

/// <summary>Viewer jobs of the full preview: fitting and loading the picture, the text editor's
/// file, stepping through files and pages, the video bar, the e-book page hook, the keys and the
/// jobs the menus hand to the hosting window.</summary>
public partial class FullPreviewOverlay
{
    private Point lastVidMouse;

    // ---- picture size and fit ----

    /// <summary>Size of a bitmap in WPF units (96 dpi), the size Img lays it out at.</summary>
    private static (double W, double H) NaturalSize(BitmapSource b)
        => (b.DpiX > 0 ? b.PixelWidth * 96.0 / b.DpiX : b.PixelWidth,
            b.DpiY > 0 ? b.PixelHeight * 96.0 / b.DpiY : b.PixelHeight);

    /// <summary>Fits the picture into the view. The fit stays wanted (needsFit) until a manual
    /// zoom, so a new size of the view fits it again; a view not laid out yet fits on its first
    /// SizeChanged.</summary>
    private void FitToWindow()
    {
        needsFit = true;
        if (curPixelW > 0 && curPixelH > 0) { Img.Width = curPixelW; Img.Height = curPixelH; }
        if (ImgHost.ActualWidth > 0 && ImgHost.ActualHeight > 0) ApplyFit();
    }

    private void ApplyFit()
    {
        if (curPixelW <= 0 || curPixelH <= 0) return;
        double viewW = ImgHost.ActualWidth, viewH = ImgHost.ActualHeight;
        // The smaller ratio fits the whole picture, centred: the same place FitImagePlace reckons.
        double s = Math.Min(viewW / curPixelW, viewH / curPixelH);
        var before = ImgMatrix.Matrix;
        ImgMatrix.Matrix = new Matrix(s, 0, 0, s, (viewW - curPixelW * s) / 2, (viewH - curPixelH * s) / 2);
        // A view resized while cropping or selecting keeps the box on the same part of the picture.
        CarryOverlays(before);
        SyncBalloonView();
        SyncPeLayer();
    }

    /// <summary>A still picture at full size, from the image cache.</summary>
    private async Task LoadImageAsync(string path, CancellationTokenSource cts)
    {
        try
        {
            var bmp = await ImageCache.GetOrLoadFullAsync(path, cts.Token);
            if (cts.IsCancellationRequested) return;
            if (bmp == null)
            {
                ImgHost.Visibility = Visibility.Collapsed;
                TextHost.Visibility = Visibility.Visible;
                rawText = "Anteprima non disponibile.";
                ShowTextMode();
                return;
            }
            Img.Source = bmp;
            (curPixelW, curPixelH) = NaturalSize(bmp);
            FitToWindow();
            StartQrScan(bmp);
            CaptionText.Text = $"{Path.GetFileName(path)}   ({index + 1}/{navPaths.Count})   {bmp.PixelWidth}x{bmp.PixelHeight}";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested) return;
            ImgHost.Visibility = Visibility.Collapsed;
            TextHost.Visibility = Visibility.Visible;
            rawText = "Impossibile aprire " + Path.GetFileName(path) + ": " + ex.Message;
            ShowTextMode();
        }
    }

    // ---- text editor ----

    /// <summary>The whole file and the encoding to write it back with (BOM kept).</summary>
    private static (string Text, Encoding Enc) ReadTextFile(string path) => PreviewService.ReadTextFile(path);

    /// <summary>Opens a text or code file in the editor, editable, with its highlighting.</summary>
    private async Task OpenInEditorAsync(string path, CancellationTokenSource cts)
    {
        string text;
        Encoding enc;
        try { (text, enc) = await Task.Run(() => ReadTextFile(path), cts.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            if (!cts.IsCancellationRequested) ShowReadOnlyText("Impossibile aprire " + Path.GetFileName(path) + ": " + ex.Message);
            return;
        }
        // A newer file was opened while this one was read.
        if (cts.IsCancellationRequested) return;
        editorPath = path;
        editorEncoding = enc;
        editorEditable = true;
        htmlLike = LooksLikeHtml(path, text);
        loadingEditor = true;
        Editor.IsReadOnly = false;
        Editor.SyntaxHighlighting = EditorHighlighting.ForExtension(Path.GetExtension(path));
        Editor.Text = text;
        Editor.Document.UndoStack.MarkAsOriginalFile();
        loadingEditor = false;
        SetDirty(false);
        TableContent.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Visible;
        EditorBar.Visibility = Visibility.Visible;
        UpdateTextToolbar();
    }

    /// <summary>Unsaved edits of the editor: the save buttons and the " *" of the caption.</summary>
    private void SetDirty(bool value)
    {
        dirty = value;
        BtnSave.Visibility = BtnRestore.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        string caption = CaptionText.Text.TrimEnd();
        if (caption.EndsWith("*")) caption = caption[..^1].TrimEnd();
        CaptionText.Text = value ? caption + " *" : caption;
    }

    /// <summary>A user's edit makes the file dirty; undoing back to the saved text clears it.</summary>
    private void OnEditorTextChanged()
    {
        if (loadingEditor || !editorEditable) return;
        if (!dirty) SetDirty(true);
        SyncDirtyWithUndo();
    }

    // ---- files and pages ----

    /// <summary>Page arrows and the "N / M" pill of PDFs and comics, and the spread buttons.</summary>
    private void UpdatePageButtons()
    {
        bool paged = pdfPages > 1;
        PageRow.Visibility = paged ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than collapsed, so the pill stays centred at the first and last page.
        PagePrevButton.Visibility = paged && StepTarget(-1) >= 0 ? Visibility.Visible : Visibility.Hidden;
        PageNextButton.Visibility = paged && StepTarget(1) >= 0 ? Visibility.Visible : Visibility.Hidden;
        PageText.Text = spreadShown ? $"{pdfPage + 1}-{pdfPage + 2} / {pdfPages}" : $"{pdfPage + 1} / {pdfPages}";
        if (curIsPdf) UpdateSpreadButtons();
    }

    private void PrevButton_Click(object sender, RoutedEventArgs e) => StepFile(-1);
    private void NextButton_Click(object sender, RoutedEventArgs e) => StepFile(1);
    private void PagePrevButton_Click(object sender, RoutedEventArgs e) => StepPage(-1);
    private void PageNextButton_Click(object sender, RoutedEventArgs e) => StepPage(1);

    /// <summary>Shows the previous or next file of the folder, after the unsaved-changes question.</summary>
    private void StepFile(int dir, bool toLastPage = false)
    {
        int to = index + dir;
        if (to < 0 || to >= navPaths.Count || !ConfirmDiscard()) return;
        index = to;
        navDir = dir;
        navByPage = false;
        landOnLastPage = toLastPage;
        LoadCurrent();
    }

    /// <summary>Turns one page (two in spread view); false when there is no page that way.</summary>
    private bool StepPage(int dir)
    {
        int target = StepTarget(dir);
        if (target < 0) return false;
        if (!ConfirmDiscard()) return true;
        pdfPage = target;
        navDir = dir;
        navByPage = true;
        LoadCurrent(true);
        return true;
    }

    /// <summary>An arrow key turns the pages of a paged document first; past its first or last page
    /// it moves to the neighbouring file, going back to the last page of the one before.</summary>
    private void StepKey(int dir)
    {
        if (pdfPages > 1 && StepPage(dir)) return;
        StepFile(dir, toLastPage: dir < 0 && pdfPages > 1);
    }

    /// <summary>Keys of the preview, from the hosting window's PreviewKeyDown: the editing tools'
    /// keys first, then arrows, PgUp/PgDn, Esc, Enter, Ctrl+F and Space.</summary>
    public void HandleKey(KeyEventArgs e)
    {
        if (e.Handled || !IsVisible) return;
        // While a PDF page is edited its own keys rule; the page and file arrows are hidden.
        if (HandleEditKey(e) || pdfEditMode) return;
        var mods = Keyboard.Modifiers;
        if (e.Key == Key.F && mods == ModifierKeys.Control)
        {
            if (curIsPdf && ImgHost.Visibility == Visibility.Visible) OpenPdfSearch();
            else if (TextHost.Visibility == Visibility.Visible) OpenSearch();
            else return;
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            if (SearchBar.Visibility == Visibility.Visible && TextHost.IsVisible) CloseSearch();
            else if (PdfSearchBar.Visibility == Visibility.Visible) ClosePdfSearch();
            else RequestClose();
            e.Handled = true;
            return;
        }
        // Keys typed into a field, the editor, the table or the e-book are theirs.
        bool typing = Keyboard.FocusedElement is TextBoxBase or PasswordBox or ComboBox || TextHost.IsKeyboardFocusWithin;
        if (typing || mods != ModifierKeys.None) return;
        switch (e.Key)
        {
            case Key.Right: StepKey(1); break;
            case Key.Left: StepKey(-1); break;
            case Key.Down: case Key.PageDown: StepPage(1); break;
            case Key.Up: case Key.PageUp: StepPage(-1); break;
            case Key.Enter: Folder_Click(this, new RoutedEventArgs()); break;
            case Key.Space:
                if (videoShown) { if (!e.IsRepeat) TogglePlay(); }
                else
                {
                    // Held down, Space shows the picture alone; PreviewKeyUp brings the controls back.
                    SpaceChrome(true);
                    if (ImgHost.Visibility == Visibility.Visible && !cropMode && !eraseMode && !balloonMode)
                        ImgHost.Cursor = Cursors.ScrollAll;
                }
                break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>The main window's brightness slider over the preview: black below zero, white above.</summary>
    public void SetBrightness(int percent)
    {
        BrightnessShade.Background = percent < 0 ? Brushes.Black : Brushes.White;
        BrightnessShade.Opacity = Math.Abs(percent) / 100d;
    }

    // ---- e-book pages ----

    /// <summary>Follows the reader's page: the position is kept and the bookmark line and button
    /// follow the page shown.</summary>
    private void InitEbookPages()
    {
        foreach (var dp in new[] { FlowDocumentReader.PageNumberProperty, FlowDocumentReader.PageCountProperty, FlowDocumentReader.ViewingModeProperty })
            DependencyPropertyDescriptor.FromProperty(dp, typeof(FlowDocumentReader)).AddValueChanged(EbookView, (_, _) => SyncEbookPages());
    }

    private void SyncEbookPages()
    {
        if (EbookView.Document == null) return;
        if (EbookView.PageNumber != lastEbookPage)
        {
            lastEbookPage = EbookView.PageNumber;
            RememberEbookPage();
        }
        UpdateBookmarkBtn();
    }

    /// <summary>The bookmark button is lit on a bookmarked page, where the red line shows.</summary>
    private void UpdateBookmarkBtn()
    {
        UpdateEbookMarkLine();
        if (EbookMarkLine.Visibility == Visibility.Visible)
            BtnBookmark.SetResourceReference(Control.BackgroundProperty, "AccentDarkBrush");
        else BtnBookmark.ClearValue(Control.BackgroundProperty);
    }

    // ---- video bar ----

    private void VidTimer_Tick(object? sender, EventArgs e)
    {
        if (vidOpened) UpdateVidTime();
    }

    /// <summary>Time text and seek bar from the player's position.</summary>
    private void UpdateVidTime()
    {
        TimeSpan pos = Vid.Position;
        TimeSpan total = Vid.NaturalDuration.HasTimeSpan ? Vid.NaturalDuration.TimeSpan : TimeSpan.Zero;
        VidTimeText.Text = $"{Clock(pos)} / {Clock(total)}";
        // While the thumb is dragged the bar follows the mouse, not the playback.
        if (SeekSlider.IsMouseCaptureWithin) return;
        updatingSeek = true;
        SeekSlider.Value = Math.Min(SeekSlider.Maximum, pos.TotalSeconds);
        updatingSeek = false;
    }

    /// <summary>Shows the video bar; while the video plays it fades after a few still seconds.</summary>
    private void ShowVidBar()
    {
        if (VideoError.Visibility == Visibility.Visible) return;
        VideoBar.Visibility = Visibility.Visible;
        VideoBar.Opacity = 1;
        VideoHost.Cursor = null;
        vidHideTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        vidHideTimer.Tick -= VidHide_Tick;
        vidHideTimer.Tick += VidHide_Tick;
        vidHideTimer.Stop();
        vidHideTimer.Start();
    }

    private void VidHide_Tick(object? sender, EventArgs e)
    {
        vidHideTimer?.Stop();
        // A paused video, or the pointer on the bar, keeps it.
        if (!vidPlaying || VideoBar.IsMouseOver || VideoHost.Visibility != Visibility.Visible) return;
        VideoBar.Opacity = 0;
        VideoHost.Cursor = Cursors.None;
    }

    private void VideoHost_MouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(VideoHost);
        // The player reports moves with the pointer still: only a real move brings the bar back.
        if (Math.Abs(p.X - lastVidMouse.X) + Math.Abs(p.Y - lastVidMouse.Y) < 1) return;
        lastVidMouse = p;
        ShowVidBar();
    }

    // ---- jobs the tools menus ask for ----

    private void ShowPdfSearch() => OpenPdfSearch();
    private void Print() => PrintCurrent();
    private void PdfPrint() => PrintCurrent();

    /// <summary>The main window saves the cover (all = false) or every page as JPG.</summary>
    private void PdfSaveCover() { if (CurrentImagePath is string p) PdfImagesRequested?.Invoke(p, false); }
    private void PdfSavePages() { if (CurrentImagePath is string p) PdfImagesRequested?.Invoke(p, true); }

    private void SummarizeWithAi(string path) => NicyWindow.Summarize(path, OwnerWindow);

    /// <summary>The frame shown is saved here; the first or last one by the main window.</summary>
    private void SaveVideoFrame(bool first = false, bool last = false)
    {
        if (CurrentImagePath is not string p) return;
        if (!first && !last) SaveFrame_Click(this, new RoutedEventArgs());
        else VideoFrameRequested?.Invoke(p, last);
    }

    /// <summary>"cut": the main window's cut and convert dialog; "trans": transcription.</summary>
    private void OpenVideoRowWith(string what)
    {
        if (CurrentImagePath is not string p) return;
        if (what == "cut") VideoGifRequested?.Invoke(p);
        else if (what == "trans") new TranscribeDialog(p, OwnerWindow).Show();
    }

    // ---- RAW panel and HTML layouts ----

    /// <summary>A labelled slider row of the RAW panel, with the value text on its right.</summary>
    private (Slider, TextBlock) LabeledSlider(StackPanel panel, string label, double min, double max, double value, double step)
    {
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var valueText = new TextBlock { Foreground = (Brush)FindResource("DimBrush"), FontSize = 11, MinWidth = 44, TextAlignment = TextAlignment.Right };
        DockPanel.SetDock(valueText, Dock.Right);
        row.Children.Add(valueText);
        row.Children.Add(new TextBlock { Text = label, Foreground = (Brush)FindResource("TextBrush"), FontSize = 12 });
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, SmallChange = step, LargeChange = step * 10,
            TickFrequency = step, IsSnapToTickEnabled = true, Focusable = false };
        panel.Children.Add(row);
        panel.Children.Add(slider);
        return (slider, valueText);
    }

    /// <summary>Inserts a layout at the cursor of the HTML view; {SEL} takes the selected content,
    /// or the sample when nothing is selected.</summary>
    private void HtmlInsertLayout(string html, string sample)
        => HtmlRun("(function(h,s){var g=getSelection(),c='';" +
                   "if(g.rangeCount&&!g.isCollapsed){var d=document.createElement('div');d.appendChild(g.getRangeAt(0).cloneContents());c=d.innerHTML;}" +
                   "document.execCommand('insertHTML',false,h.split('{SEL}').join(c||s));window.nxDirty&&nxDirty();})(" + Js(html) + "," + Js(sample) + ")");
}
