/*
 * Asks for a new pixel size for a w by h image, with an optional locked aspect ratio, or for an AI
 * enlargement by 2 or 4. The result is returned through NewWidth and NewHeight or through AiFactor
 * once DialogResult is true. The two size boxes update each other through the ratio under a busy
 * flag, and OK checks both before closing.
 */
using System.Windows;
using System.Windows.Controls;

namespace NiceExplorer.Controls;

/// <summary>Ridimensiona immagine: larghezza/altezza in px con lucchetto proporzioni, oppure ingrandisci con IA.</summary>
internal sealed class ResizeDialog : Window
{
    public int NewWidth { get; private set; }
    public int NewHeight { get; private set; }
    /// <summary>
    /// When this is nonzero, NewWidth and NewHeight are 0, since the AI buttons close without
    /// setting them.
    /// </summary>
    public int AiFactor { get; private set; } // 0 = nessun ingrandimento IA

    private readonly double ratio;
    private readonly TextBox wBox, hBox;
    private readonly CheckBox keep;
    private bool busy;

    public ResizeDialog(int w, int h, Window owner)
    {
        var ui = DlgUi.Make("Ridimensiona", 450, 310, owner);
        Title = ui.Title; Width = ui.Width; Height = ui.Height; ResizeMode = ui.ResizeMode;
        ShowInTaskbar = false; Owner = owner; WindowStartupLocation = ui.WindowStartupLocation;
        Background = ui.Background; Foreground = ui.Foreground;
        // Width over height, so 1920 x 1080 gives about 1.778; it falls back to 1 when the height
        // is not positive.
        ratio = h > 0 ? (double)w / h : 1;

        var c = new Canvas();
        c.Children.Add(DlgUi.Label($"Originale: {w} x {h} px", 16, 14, 280));
        c.Children.Add(DlgUi.Label("Larghezza (px)", 16, 46, 120));
        wBox = DlgUi.Box(140, 42, 90, w.ToString()); c.Children.Add(wBox);
        c.Children.Add(DlgUi.Label("Altezza (px)", 16, 80, 120));
        hBox = DlgUi.Box(140, 76, 90, h.ToString()); c.Children.Add(hBox);
        keep = new CheckBox { Content = "Mantieni le proporzioni", IsChecked = true, Foreground = DlgUi.Text };
        Canvas.SetLeft(keep, 16); Canvas.SetTop(keep, 114);
        c.Children.Add(keep);

        var ok = DlgUi.Btn("Ridimensiona", 120, 148, 100, 30); ok.IsDefault = true;
        var no = DlgUi.Btn("Annulla", 228, 148, 90, 30); no.IsCancel = true;
        c.Children.Add(ok); c.Children.Add(no);

        // Sezione Intelligenza artificiale.
        c.Children.Add(new Border { Width = 400, Height = 1, Background = DlgUi.Line, Margin = new Thickness(16, 188, 0, 0) });
        c.Children.Add(DlgUi.Label("Oppure ingrandisci con l'intelligenza artificiale:", 16, 196, 400));
        foreach (var (f, x) in new[] { (2, 16.0), (4, 216.0) })
        {
            // Each factor's button is enabled only when FitsInMemory accepts it, and its label
            // shows the enlarged size, for example 4000×3200 for 1000 x 800 at factor 4.
            bool fits = Services.Upscaler.FitsInMemory(w, h, f);
            var b = DlgUi.Btn($"AI {f}×   {w * f}×{h * f}", x, 226, 196, 30);
            b.IsEnabled = fits;
            b.ToolTip = fits ? $"Ingrandisce {f} volte con Real-ESRGAN (in locale). Al primo uso scarica i componenti." : "Immagine troppo grande per questo ingrandimento";
            // Closes at once without checking the size boxes.
            b.Click += (_, _) => { AiFactor = f; DialogResult = true; };
            c.Children.Add(b);
        }

        Content = c;

        wBox.TextChanged += (_, _) =>
        {
            // With the lock on, a width of 1280 at ratio 1.778 sets the height to 720, never less
            // than 1. Busy stops the height handler from recomputing the width in turn.
            if (busy || !keep.IsChecked.GetValueOrDefault() || !TryInt(wBox.Text, out int nw)) return;
            busy = true; hBox.Text = Math.Max(1, (int)Math.Round(nw / ratio)).ToString(); busy = false;
        };
        hBox.TextChanged += (_, _) =>
        {
            if (busy || !keep.IsChecked.GetValueOrDefault() || !TryInt(hBox.Text, out int nh)) return;
            busy = true; wBox.Text = Math.Max(1, (int)Math.Round(nh * ratio)).ToString(); busy = false;
        };
        ok.Click += (_, _) =>
        {
            // A missing or out-of-range value shows a message and keeps the dialog open.
            if (!TryInt(wBox.Text, out int nw) || !TryInt(hBox.Text, out int nh) || nw < 1 || nh < 1 || nw > 20000 || nh > 20000)
            { Services.LocMessageBox.Show(this, "Inserisci larghezza e altezza valide (1 - 20000 px).", "Nice Explorer"); return; }
            NewWidth = nw; NewHeight = nh; DialogResult = true;
        };

        Loaded += (_, _) => { wBox.Focus(); wBox.SelectAll(); };
    }
    /// <summary>
    /// Trims the text and parses with the invariant culture. A leading sign is allowed, so "-5"
    /// parses and is then rejected by the range check, while group separators such as "1,280" fail.
    /// </summary>
    private static bool TryInt(string s, out int v) => int.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out v);
}
