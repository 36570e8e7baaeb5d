/*
 * Provides a levels adjustment dialog. The user sets black, white and gamma input points and black
 * and white output points, either for the composite RGB channel or for red, green or blue alone.
 * LevelsModel holds the values for all four channels in parallel arrays and turns them into three
 * 256-entry lookup tables. LevelsDialog keeps the model, two LevelsBar controls and five text
 * boxes in step for the selected channel. A drag or a text edit writes to the model, then the
 * other view is refreshed under a busy flag. The preview callback then gets the model, or null
 * when preview is off or the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NiceExplorer.Controls;

/// <summary>
/// Correzione a "livelli": per ogni canale (RGB + R/G/B) punto di nero, punto di bianco,
/// gamma (mezzitoni) e punti di uscita, con istogramma di riferimento e anteprima dal vivo.
/// </summary>
internal sealed class LevelsModel
{
    // Indicizzazione canale: 0 = RGB, 1 = R, 2 = G, 3 = B.
    public int[] InB = new int[4];               // nero di input
    public int[] InW = { 255, 255, 255, 255 };   // bianco di input
    public int[] OutB = new int[4];              // nero di output
    public int[] OutW = { 255, 255, 255, 255 };  // bianco di output
    public double[] Gamma = { 1, 1, 1, 1 };

    /// <summary>
    /// Builds one channel's table by placing each value between inB and inW on 0..1, raising it to
    /// 1/gamma, then scaling it into outB..outW. With inB 0, inW 255, gamma 2, outB 0, outW 255,
    /// value 64 gives t 0.251, then 0.251^0.5 ≈ 0.501, then output 128, so a gamma above 1
    /// brightens the midtones.
    /// </summary>
    private static byte[] Lut(int inB, int inW, double gamma, int outB, int outW)
    {
        var lut = new byte[256];
        // A span of at least 1 avoids dividing by zero when inW is not above inB; in that case
        // every value maps to outB or outW.
        double span = Math.Max(1, inW - inB);
        for (int v = 0; v < 256; v++)
        {
            double t = Math.Clamp((v - inB) / span, 0, 1);
            // Gamma is floored at 0.05 so the exponent stays finite and bounded.
            t = Math.Pow(t, 1.0 / Math.Max(0.05, gamma));
            lut[v] = (byte)Math.Clamp((int)Math.Round(outB + t * (outW - outB)), 0, 255);
        }
        return lut;
    }

    /// <summary>LUT finali per R, G, B: prima i punti del canale specifico, poi il canale composito RGB applicato a tutti e tre.</summary>
    public void Luts(out byte[] lr, out byte[] lg, out byte[] lb)
    {
        // The composite table is applied after each colour's own table by indexing master with
        // that table's output. If red sends 100 to 150 and master sends 150 to 170, red 100 ends
        // at 170.
        var master = Lut(InB[0], InW[0], Gamma[0], OutB[0], OutW[0]);
        var luts = new byte[3][];
        for (int i = 0; i < 3; i++)
        {
            int ch = i + 1;
            var l = Lut(InB[ch], InW[ch], Gamma[ch], OutB[ch], OutW[ch]);
            luts[i] = new byte[256];
            for (int v = 0; v < 256; v++) luts[i][v] = master[l[v]];
        }
        lr = luts[0]; lg = luts[1]; lb = luts[2];
    }

    /// <summary>
    /// Every channel must still hold its default points. The gamma tolerance of 0.005 lies below
    /// the two-decimal precision of the gamma box.
    /// </summary>
    public bool IsIdentity
    {
        get
        {
            for (int c = 0; c < 4; c++)
                if (InB[c] != 0 || InW[c] != 255 || OutB[c] != 0 || OutW[c] != 255 || Math.Abs(Gamma[c] - 1) > 0.005) return false;
            return true;
        }
    }
}

/// <summary>
/// Barra trascinabile: istogramma di sfondo + scala in bianco e nero con cursori.
/// Modalità input: tre cursori (nero, mezzitoni, bianco). Modalità output: due (nero, bianco).
/// </summary>
internal sealed class LevelsBar : FrameworkElement
{
    /// <summary>
    /// In output mode the bar draws only the gray strip at its top and two markers; in input mode
    /// it also draws the histogram and a midtone marker.
    /// </summary>
    public bool Output;
    public int Lo = 0, Hi = 255;     // punti di nero / bianco
    public double Gamma = 1.0;       // midtone
    /// <summary>
    /// Holds counts indexed by value. Rendering reads bins 0 to 255, so it needs at least 256
    /// entries.
    /// </summary>
    public int[] Hist;

    public event EventHandler Changed;

    /// <summary>
    /// Holds -1 while no marker is held; mouse moves act only while it is 0, 1 or 2.
    /// </summary>
    private int drag = -1; // 0 = nero, 1 = mezzitoni, 2 = bianco

    public LevelsBar()
    {
        Cursor = System.Windows.Input.Cursors.Hand;
    }

    /// <summary>
    /// XOf and VOf map values 0..255 to x positions with an 8 px margin on each side, and back
    /// again. VOf clamps its result and guards against bars narrower than 17 px.
    /// </summary>
    private double XOf(double v) => 8 + v * (ActualWidth - 16) / 255.0;
    private double VOf(double x) => Math.Clamp((x - 8) * 255.0 / Math.Max(1, ActualWidth - 16), 0, 255);
    /// <summary>
    /// Gives the input value that the model's table sends halfway between the output points, since
    /// ((mid-Lo)/(Hi-Lo))^(1/Gamma) = 0.5. Lo 0, Hi 255 and Gamma 2 give 63.75.
    /// </summary>
    private double MidVal() => Lo + (Hi - Lo) * Math.Pow(0.5, Gamma);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(DlgUi.Bg1, null, new Rect(0, 0, w, h));
        // The gray strip is 14 px high. In input mode it sits 26 px above the bottom, which leaves
        // room for the markers below it and the histogram above it.
        double grayH = 14, gy = Output ? 2 : h - 26;

        // Istogramma (solo per l'input).
        if (!Output)
        {
            var plot = new Rect(8, 0, Math.Max(1, w - 16), Math.Max(1, gy - 4));
            bool light = Services.ThemeManager.IsLight;
            dc.DrawRectangle(new SolidColorBrush(light ? Color.FromRgb(236, 238, 242) : Color.FromRgb(60, 62, 68)), null, plot);
            if (Hist != null)
            {
                int max = 1;
                // The height scale uses the tallest bin from 1 to 254, so huge counts at pure
                // black or white do not flatten the rest; those end bins are capped at the plot
                // height. If every inner bin is below 2, the overall maximum is used instead.
                for (int i = 1; i < 255; i++) if (Hist[i] > max) max = Hist[i];
                if (max < 2) max = Math.Max(1, Hist.Max());
                var fill = new SolidColorBrush(light ? Color.FromRgb(70, 73, 80) : Color.FromRgb(215, 215, 215));
                for (int px = 0; px < (int)plot.Width; px++)
                {
                    // Each pixel column shows one bin, v = px*256/width; with width 314, column
                    // 157 shows bin 128.
                    int v = (int)((long)px * 256 / Math.Max(1, (int)plot.Width));
                    double hh = Math.Min(plot.Height, Hist[Math.Min(255, v)] * plot.Height / max);
                    if (hh > 0) dc.DrawRectangle(fill, null, new Rect(plot.X + px, plot.Bottom - hh, 1, hh));
                }
            }
        }

        // Scala di grigi.
        dc.DrawRectangle(new LinearGradientBrush(Colors.Black, Colors.White, 0), null,
            new Rect(8, gy, Math.Max(1, w - 16), grayH));

        // Cursori (triangoli): nero, mezzitoni (solo input), bianco.
        double yArrow = gy + grayH;
        Tri(dc, XOf(Lo), yArrow, Colors.Black);
        if (!Output) Tri(dc, XOf(MidVal()), yArrow, Colors.Gray);
        Tri(dc, XOf(Hi), yArrow, Colors.White);
    }

    /// <summary>
    /// Draws an upward-pointing marker 12 wide and 10 tall, with its tip just below y.
    /// </summary>
    private static void Tri(DrawingContext dc, double x, double y, Color fill)
    {
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(x, y + 1), true, true);
            c.LineTo(new Point(x - 6, y + 11), true, false);
            c.LineTo(new Point(x + 6, y + 11), true, false);
        }
        dc.DrawGeometry(new SolidColorBrush(fill), new Pen(new SolidColorBrush(Color.FromRgb(170, 170, 175)), 1), g);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        double x = e.GetPosition(this).X;
        // Cursore più vicino.
        double[] pos = { XOf(Lo), Output ? double.MinValue : XOf(MidVal()), XOf(Hi) };
        // Only markers closer than 14 px are candidates. A later marker at equal distance replaces
        // only the midtone, so the midtone loses ties to white, and black keeps ties because it is
        // checked first.
        int best = -1; double bestD = 14;
        for (int i = 0; i < 3; i++)
        {
            double dd = Math.Abs(x - pos[i]);
            if (dd < bestD || (dd == bestD && best == 1)) { bestD = dd; best = i; }
        }
        // With no marker in reach, the nearer endpoint is taken, and white wins a tie, so a click
        // anywhere moves some marker.
        if (best < 0) best = Math.Abs(x - pos[0]) < Math.Abs(x - pos[2]) ? 0 : 2;
        drag = best;
        // Mouse capture keeps move and button-up events arriving after the pointer leaves the bar,
        // and the held marker jumps to the click at once.
        CaptureMouse();
        DragTo(x);
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        if (drag >= 0) DragTo(e.GetPosition(this).X);
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        drag = -1;
        ReleaseMouseCapture();
    }

    private void DragTo(double x)
    {
        double v = VOf(x);
        // Black stays at least 1 below white and white at least 1 above black, the same order the
        // dialog's text handler enforces.
        if (drag == 0) Lo = (int)Math.Round(Math.Min(v, Hi - 1));
        else if (drag == 2) Hi = (int)Math.Round(Math.Max(v, Lo + 1));
        else if (drag == 1)
        {
            // Gamma tale che il valore a metà della barra mappi esattamente i mezzitoni.
            double frac = Math.Clamp((v - Lo) / Math.Max(1, Hi - Lo), 0.01, 0.99);
            // Inverts MidVal with Gamma = log(frac)/log(0.5), so a frac of 0.25 gives Gamma 2.
            // Clamping frac keeps the logarithm finite and nonzero, and the gamma limits match
            // those of the gamma box.
            Gamma = Math.Clamp(Math.Log(frac) / Math.Log(0.5), 0.1, 9.99);
        }
        InvalidateVisual();
        // Fires on the click and on every move step, so the dialog updates its model and preview
        // continuously.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Channel index 0 is composite and 1..3 are red, green and blue. The histograms and the model
/// arrays share this index, and ch picks which entries the bars and boxes show.
/// </summary>
internal sealed class LevelsDialog : Window
{
    private readonly LevelsModel m = new();
    /// <summary>
    /// Holds four histograms in the model's channel order.
    /// </summary>
    private readonly int[][] hist;
    /// <summary>
    /// Receives the model to show the adjustment, or null to drop the preview.
    /// </summary>
    private readonly Action<LevelsModel> preview;
    private readonly LevelsBar inBar, outBar;
    private readonly TextBox nLo, nGam, nHi, oLo, oHi;
    private readonly ComboBox chan;
    private readonly CheckBox chk;
    private int ch;                 // 0 = RGB, 1..3 = R,G,B
    /// <summary>
    /// Set while the dialog writes to its own bars or boxes; the Changed and TextChanged handlers
    /// return at once while it is set.
    /// </summary>
    private bool busy;

    public LevelsModel Model => m;

    /// <param name="histograms">4 istogrammi: RGB, R, G, B.</param>
    public LevelsDialog(int[][] histograms, Action<LevelsModel> onPreview, Window owner)
    {
        hist = histograms; preview = onPreview;
        var ui = DlgUi.Make("Livelli", 490, 470, owner);
        Title = ui.Title; Width = ui.Width; Height = ui.Height; ResizeMode = ui.ResizeMode;
        ShowInTaskbar = false; Owner = owner; WindowStartupLocation = WindowStartupLocation.Manual;
        Background = ui.Background; Foreground = ui.Foreground;

        // Subito sopra alla finestra principale.
        {
            // This fallback position near the top-left of the virtual screen is kept when the
            // owner is null, not yet loaded, or the conversion fails.
            double left = SystemParameters.VirtualScreenLeft + 40, top = SystemParameters.VirtualScreenTop + 60;
            try
            {
                if (owner != null && owner.IsLoaded)
                {
                    var src = PresentationSource.FromVisual(owner);
                    if (src != null)
                    {
                        // PointToScreen gives device pixels, which TransformFromDevice converts to
                        // the device-independent units used by Left and Top. The dialog is placed
                        // 30 units inside the owner's right edge and 90 below its top.
                        var p = src.CompositionTarget.TransformFromDevice.Transform(owner.PointToScreen(new Point(0, 0)));
                        left = p.X + owner.ActualWidth - Width - 30;
                        top = p.Y + 90;
                    }
                }
            }
            catch { }
            // Math.Max keeps the upper bound from falling below the lower one when the dialog is
            // larger than the screen, since Math.Clamp throws when min exceeds max.
            Left = Math.Clamp(left, SystemParameters.VirtualScreenLeft,
                Math.Max(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Width));
            Top = Math.Clamp(top, SystemParameters.VirtualScreenTop,
                Math.Max(SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Height));
        }

        var c = new Canvas();
        int x = 16;
        c.Children.Add(DlgUi.Label("Canale:", x, 18, 56));
        chan = new ComboBox { Width = 140, Height = 26 };
        foreach (var s in new[] { "RGB", "Rosso", "Verde", "Blu" }) chan.Items.Add(s);
        chan.SelectedIndex = 0;
        Canvas.SetLeft(chan, x + 60); Canvas.SetTop(chan, 14);
        c.Children.Add(chan);

        c.Children.Add(DlgUi.Label("Valori tonali in input:", x, 48, 250));
        inBar = new LevelsBar { Width = 330, Height = 156, Hist = hist[0] };
        Canvas.SetLeft(inBar, x); Canvas.SetTop(inBar, 70);
        c.Children.Add(inBar);

        nLo = DlgUi.Box(x, 232, 66, "0");
        nGam = DlgUi.Box(x + 130, 232, 70, "1.00");
        nHi = DlgUi.Box(x + 264, 232, 66, "255");
        c.Children.Add(nLo); c.Children.Add(nGam); c.Children.Add(nHi);

        c.Children.Add(DlgUi.Label("Valori tonali in output:", x, 272, 250));
        outBar = new LevelsBar { Width = 330, Height = 34, Output = true };
        Canvas.SetLeft(outBar, x); Canvas.SetTop(outBar, 294);
        c.Children.Add(outBar);
        oLo = DlgUi.Box(x, 334, 66, "0");
        oHi = DlgUi.Box(x + 264, 334, 66, "255");
        c.Children.Add(oLo); c.Children.Add(oHi);

        var auto = DlgUi.Btn("Automatico", 366, 70, 100, 30);
        auto.ToolTip = "Imposta automaticamente i punti di nero e di bianco (taglia lo 0,5% agli estremi)";
        var reset = DlgUi.Btn("Azzera", 366, 108, 100, 30);
        chk = new CheckBox { Content = "Anteprima", IsChecked = true, Foreground = DlgUi.Text };
        Canvas.SetLeft(chk, 366); Canvas.SetTop(chk, 152);
        var ok = DlgUi.Btn("OK", 280, 390, 90, 30); ok.IsDefault = true;
        var no = DlgUi.Btn("Annulla", 378, 390, 90, 30); no.IsCancel = true;
        c.Children.Add(auto); c.Children.Add(reset); c.Children.Add(chk); c.Children.Add(ok); c.Children.Add(no);

        Content = c;

        ok.Click += (_, _) => DialogResult = true;
        auto.Click += (_, _) => Auto();
        reset.Click += (_, _) =>
        {
            // Resets all four channels, not only the one shown.
            for (int i = 0; i < 4; i++) { m.InB[i] = 0; m.InW[i] = 255; m.OutB[i] = 0; m.OutW[i] = 255; m.Gamma[i] = 1; }
            LoadChannel(); Preview();
        };
        chk.Click += (_, _) => Preview();

        inBar.Changed += (_, _) =>
        {
            if (busy) return;
            // Each bar writes only the model fields it shows, then the boxes are refreshed from
            // the model.
            m.InB[ch] = inBar.Lo; m.InW[ch] = inBar.Hi; m.Gamma[ch] = inBar.Gamma;
            SyncNums(); Preview();
        };
        outBar.Changed += (_, _) =>
        {
            if (busy) return;
            m.OutB[ch] = outBar.Lo; m.OutW[ch] = outBar.Hi;
            SyncNums(); Preview();
        };

        TextChangedEventHandler txt = (_, _) =>
        {
            if (busy) return;
            // All five boxes must parse, otherwise the model is left as it was, for example while
            // a box is empty mid-edit. The gamma box accepts a comma or a period as the decimal
            // separator.
            if (!(int.TryParse(nLo.Text, out int il) & int.TryParse(nHi.Text, out int ih) &
                  int.TryParse(oLo.Text, out int ol) & int.TryParse(oHi.Text, out int oh) &
                  double.TryParse(nGam.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                      System.Globalization.CultureInfo.InvariantCulture, out double g))) return;
            // A typed black of 300 becomes 254 and white becomes at least 255. The clamped values
            // reach the bars but are not written back into the boxes, so text being typed is not
            // replaced.
            il = Math.Clamp(il, 0, 254); ih = Math.Clamp(ih, il + 1, 255);
            ol = Math.Clamp(ol, 0, 254); oh = Math.Clamp(oh, ol + 1, 255);
            m.InB[ch] = il; m.InW[ch] = ih; m.Gamma[ch] = Math.Clamp(g, 0.1, 9.99);
            m.OutB[ch] = ol; m.OutW[ch] = oh;
            LoadBars(); Preview();
        };
        nLo.TextChanged += txt; nGam.TextChanged += txt; nHi.TextChanged += txt;
        oLo.TextChanged += txt; oHi.TextChanged += txt;

        chan.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and Math.Max falls back to RGB. Only
            // the view changes here, since the model is untouched.
            ch = Math.Max(0, chan.SelectedIndex);
            inBar.Hist = hist[ch];
            inBar.InvalidateVisual();
            LoadChannel();
        };

        // Runs after OK as well as after cancel, so the preview is always dropped; the chosen
        // settings remain readable through Model.
        Closing += (_, _) => preview(null);
        Loaded += (_, _) => Preview();
        LoadChannel();
    }

    /// <summary>
    /// Copies the current channel's values into both bars and repaints them; setting these fields
    /// does not raise Changed.
    /// </summary>
    private void LoadBars()
    {
        busy = true;
        inBar.Lo = m.InB[ch]; inBar.Hi = m.InW[ch]; inBar.Gamma = m.Gamma[ch];
        outBar.Lo = m.OutB[ch]; outBar.Hi = m.OutW[ch];
        inBar.InvalidateVisual(); outBar.InvalidateVisual();
        busy = false;
    }

    private void SyncNums()
    {
        // Setting Text raises TextChanged, and without busy the handler would parse the formatted
        // values back into the model and reload the bars.
        busy = true;
        nLo.Text = m.InB[ch].ToString();
        nHi.Text = m.InW[ch].ToString();
        // Uses the invariant culture with two decimals, so the box shows a period that the text
        // handler reads back.
        nGam.Text = m.Gamma[ch].ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        oLo.Text = m.OutB[ch].ToString();
        oHi.Text = m.OutW[ch].ToString();
        busy = false;
    }

    private void LoadChannel()
    {
        LoadBars();
        SyncNums();
    }

    private void Preview() => preview(chk.IsChecked.GetValueOrDefault() ? m : null);

    private void Auto()
    {
        // Cuts 0.5% of the pixels from each end. With 10000 pixels the cut is 50, lo is the first
        // value where the running count from 0 exceeds 50, and hi is the same counted down from
        // 255.
        var h = hist[ch];
        long total = h.Sum(v => (long)v);
        // An empty histogram leaves every value unchanged.
        if (total == 0) return;
        long cut = total / 200; // 0,5 %
        long acc = 0; int lo = 0, hi = 255;
        for (int v = 0; v < 256; v++) { acc += h[v]; if (acc > cut) { lo = v; break; } }
        acc = 0;
        for (int v = 255; v >= 0; v--) { acc += h[v]; if (acc > cut) { hi = v; break; } }
        // When the cut points meet or cross, for example when nearly every pixel has one value,
        // the full range is kept.
        if (hi <= lo) { lo = 0; hi = 255; }
        // Only the shown channel's input points and gamma change; its output points stay as they
        // are.
        m.InB[ch] = lo; m.InW[ch] = hi; m.Gamma[ch] = 1;
        LoadChannel(); Preview();
    }
}
