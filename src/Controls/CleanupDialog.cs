/*
 * A disk-cleanup window lists the targets from SystemCleaner.Targets() and shows one row of
 * widgets per target. It measures them through SystemCleaner.ScanAsync and lets the user pick
 * which to clear, then runs SystemCleaner.CleanAsync behind a spinning overlay. The rows list
 * keeps each target paired with its widgets. Scan results arrive per target through a callback
 * that is marshalled onto the dispatcher, and each one updates its row and the running total. One
 * shared busy flag and one shared CancellationTokenSource stop a scan and a cleanup from
 * overlapping. Closing the window cancels whichever one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

// Pulizia del disco: elenca le voci pulibili (SystemCleaner), le analizza col
// disco acceso (lento quanto serve), ti fa scegliere, e ripulisce. La
// scansione e la pulizia stanno su un thread a parte coi loro file system: la
// finestra resta sempre fluida.
internal sealed class CleanupDialog : Window
{
    /// <summary>
    /// Ties one cleanup target to its widgets; Host is the whole bordered row, the element that
    /// SortBySize moves around inside listPanel.
    /// </summary>
    private sealed class Row
    {
        public CleanTarget T = null!;
        public CheckBox Box = null!;
        public TextBlock Size = null!;
        public ProgressBar Bar = null!;
        public TextBlock Pct = null!;
        public Border Host = null!;
    }

    /// <summary>
    /// Stays in the order that Targets() returned, even after sorting; only listPanel's children
    /// are reordered.
    /// </summary>
    private readonly List<Row> rows = new();
    private readonly StackPanel listPanel = new();
    private readonly Button scan;
    private readonly Button clean;
    private readonly TextBlock status, total;

    public CleanupDialog(Window owner)
    {
        var fr = FileToolUi.Frame(owner, "Pulizia del disco", 760, 600);
        Title = fr.Title; Width = fr.Width; Height = fr.Height;
        MinWidth = 700; MinHeight = 400;
        ShowInTaskbar = false; Owner = owner;
        WindowStartupLocation = fr.WindowStartupLocation;
        Background = DlgUi.Bg1; Foreground = DlgUi.Text;

        var root = new DockPanel { Margin = new Thickness(14) };

        // Barra alta: Analizza di nuovo / Seleziona tutto / Deseleziona tutto.
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(top, Dock.Top);
        // Both action buttons start out usable only through ScanAsync, which the Loaded handler
        // starts as soon as the window appears.
        scan = FileToolUi.Btn("Analizza di nuovo", 140);
        clean = FileToolUi.Primary(FileToolUi.Btn("Pulisci i selezionati", 160));
        clean.Margin = new Thickness(0, 0, 12, 0);
        clean.Foreground = Brushes.White; clean.FontWeight = FontWeights.Bold; clean.Height = 32;
        clean.IsEnabled = false;
        total = new TextBlock { Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0), FontSize = 14, FontWeight = FontWeights.SemiBold };
        var all = FileToolUi.Btn("Seleziona tutto", 120);
        var none = FileToolUi.Btn("Deseleziona tutto", 130);
        // "Seleziona tutto" seleziona solo cio' che c'e' davvero (non l'indefinito).
        all.Click += (_, _) => { foreach (var r in rows.Where(r0 => r0.Box.IsEnabled)) r.Box.IsChecked = true; };
        none.Click += (_, _) => { foreach (var r in rows) r.Box.IsChecked = false; };
        top.Children.Add(scan);
        top.Children.Add(all); top.Children.Add(none);

        // Barra bassa: Pulisci + il totale da liberare, e sotto lo stato.
        var bottom = new Border { Margin = new Thickness(0, 8, 0, 0) };
        var bottomInner = new StackPanel { Orientation = Orientation.Horizontal };
        bottomInner.Children.Add(clean);
        bottomInner.Children.Add(total);
        bottom.Child = bottomInner;
        DockPanel.SetDock(bottom, Dock.Bottom);
        status = new TextBlock { Foreground = DlgUi.Dim, FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(status);

        // La pianta, scorribile: una riga per voce con grandezza e barra %.
        foreach (var target in SystemCleaner.Targets())
        {
            var r = new Row { T = target };
            var g = new Grid { Margin = new Thickness(8, 6, 8, 6) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            // IsChecked takes the target's Default before the Checked/Unchecked handlers are
            // attached, so this initial value does not trigger UpdateTotal.
            r.Box = new CheckBox { Content = target.Name, IsChecked = target.Default,
                Foreground = DlgUi.Text, FontWeight = FontWeights.SemiBold };
            // Si spunta solo quello che c'e' davvero, a misura finita.
            r.Box.IsEnabled = false;
            left.Children.Add(r.Box);
            left.Children.Add(new TextBlock { Text = target.Info, Foreground = DlgUi.Dim, FontSize = 11,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 2, 8, 0) });
            var barRow = new Grid { Margin = new Thickness(20, 5, 8, 0) };
            barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            r.Bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 5, VerticalAlignment = VerticalAlignment.Center };
            r.Pct = new TextBlock { Foreground = DlgUi.Dim, FontSize = 11, Margin = new Thickness(8, 0, 0, 0),
                MinWidth = 34, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(r.Pct, 1);
            barRow.Children.Add(r.Bar);
            barRow.Children.Add(r.Pct);
            left.Children.Add(barRow);
            // The "..." placeholder stays until the scan callback replaces it with a size or
            // "niente".
            r.Size = new TextBlock { Text = "...", Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 90, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(r.Size, 1);
            g.Children.Add(left);
            g.Children.Add(r.Size);
            // Any check change recomputes the total, and with it whether "Pulisci i selezionati"
            // can be pressed.
            r.Box.Checked += (_, _) => UpdateTotal();
            r.Box.Unchecked += (_, _) => UpdateTotal();
            r.Host = new Border { BorderBrush = DlgUi.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
            listPanel.Children.Add(r.Host);
            rows.Add(r);
        }
        root.Children.Add(new ScrollViewer
        {
            Content = listPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1)
        });

        BuildOverlay();
        // The overlay is added after root in the same grid cell, so when it is visible it covers
        // the whole dialog and blocks clicks on the list and buttons.
        Content = new Grid { Children = { root, overlay } };

        scan.Click += async (_, _) => await ScanAsync();
        clean.Click += async (_, _) => await CleanAsync();
        // Cancelling the token lets a running scan or cleanup stop when the window closes; the
        // null check covers a window that never started either.
        Closing += (_, _) => cts?.Cancel();
        Loaded += async (_, _) => await ScanAsync();
    }

    // --- La schermata di lavoro (pulizia): un cerchio che gira, piu' leggero e
    // piacevole della barra. Sotto ci sono titolo e dettaglio. ---
    private readonly TextBlock overlayTitle = new()
    {
        Text = "Pulizia in corso", Foreground = DlgUi.Text,
        FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 18, 0, 0)
    };
    private readonly TextBlock overlayDetail = new()
    {
        Foreground = DlgUi.Dim, FontSize = 12,
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0),
        MaxWidth = 380, TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly Border overlay = new() { Visibility = Visibility.Collapsed };
    private readonly RotateTransform spinA = new();
    private readonly RotateTransform spinB = new();

    private void BuildOverlay()
    {
        // The StrokeDashArray values are multiples of the stroke thickness. The centred
        // RenderTransformOrigin makes each RotateTransform spin the ring about its own centre.
        Ellipse Ring(double size, double thick, string dash, RotateTransform rt, double opacity) => new()
        {
            Width = size, Height = size, Stroke = DlgUi.Text, StrokeThickness = thick,
            StrokeDashArray = System.Windows.Media.DoubleCollection.Parse(dash),
            StrokeDashCap = PenLineCap.Round, Opacity = opacity, RenderTransform = rt,
            RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var rings = new Grid { Width = 84, Height = 84, HorizontalAlignment = HorizontalAlignment.Center };
        // The rings get separate transforms so ShowOverlay can turn the outer one clockwise and
        // the inner one counter-clockwise at different speeds.
        rings.Children.Add(Ring(84, 6, "1.4 1.2", spinA, 0.9));
        rings.Children.Add(Ring(52, 4, "1 1.6", spinB, 0.55));
        var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        inner.Children.Add(rings);
        inner.Children.Add(overlayTitle);
        inner.Children.Add(overlayDetail);
        // If Bg1 is a solid brush, its colour is reused with alpha 230 so the list stays faintly
        // visible under the overlay; any other brush type falls back to a fixed colour.
        var bg = DlgUi.Bg1 as SolidColorBrush;
        overlay.Background = new SolidColorBrush(bg is not null
            ? Color.FromArgb(230, bg.Color.R, bg.Color.G, bg.Color.B)
            : Color.FromArgb(230, 27, 29, 35));
        overlay.Child = inner;
    }

    // Anima anelli e titolo; nascosto azzera le animazioni, niente lavoro nei tick.
    private void ShowOverlay(bool on)
    {
        overlay.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            spinA.BeginAnimation(RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(2.2)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            spinB.BeginAnimation(RotateTransform.AngleProperty,
                new System.Windows.Media.Animation.DoubleAnimation(360, 0, TimeSpan.FromSeconds(3.4)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            overlayTitle.BeginAnimation(UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.35, TimeSpan.FromSeconds(0.9))
                { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, EasingFunction = new System.Windows.Media.Animation.SineEase() });
        }
        else
        {
            // Passing null removes the running animation, so the angle and opacity return to their
            // base values and no frames are computed while hidden.
            spinA.BeginAnimation(RotateTransform.AngleProperty, null);
            spinB.BeginAnimation(RotateTransform.AngleProperty, null);
            overlayTitle.BeginAnimation(UIElement.OpacityProperty, null);
        }
    }

    // Grandezza in forma umana.
    private static string Fmt(long b)
        => b >= 1L << 30 ? $"{b / (double)(1L << 30):0.##} GB"
         : b >= 1L << 20 ? $"{b / (double)(1L << 20):0.#} MB"
         : b >= 1L << 10 ? $"{b / (double)(1L << 10):0.#} KB" : $"{b} B";

    private void UpdateTotal()
    {
        // Sums whatever Size each checked target currently holds, so during a rescan the figure
        // grows as measurements come in.
        long sum = rows.Where(r => r.Box.IsChecked == true).Sum(r => r.T.Size);
        total.Text = $"Da liberare: {Fmt(sum)}";
        // The clean button is disabled while any scan or cleanup is running, and also when nothing
        // selected has any size.
        clean.IsEnabled = !busy && sum > 0;
    }

    /// <summary>
    /// Replaced at the start of every scan or cleanup after the previous one is cancelled, so only
    /// the latest operation holds a live token.
    /// </summary>
    private CancellationTokenSource? cts;
    private bool busy;

    private async Task ScanAsync()
    {
        // This guard is why CleanAsync clears busy before it calls ScanAsync to refresh the sizes.
        if (busy) return;
        busy = true;
        scan.IsEnabled = false; clean.IsEnabled = false;
        cts?.Cancel(); cts = new CancellationTokenSource();
        foreach (var r in rows) { r.Size.Text = "..."; r.Box.IsEnabled = false; }
        status.Text = "Analizzo il disco...";
        try
        {
            // Ogni voce si svela appena la sua grandezza e' nota (non tutte in
            // blocco a fine analisi), cosi' si vede il rosicchiarsi man mano
            // che il disco si sfoglia.
            await SystemCleaner.ScanAsync(rows.Select(r => r.T).ToList(), t => Dispatcher.BeginInvoke(new Action(() =>
            {
                // Finds the row by comparing the reported target with ==, so the callback must
                // report the same objects that were passed in.
                var row = rows.First(x => x.T == t);
                row.Size.Text = t.Size > 0 ? Fmt(t.Size) : "niente";
                row.Box.IsEnabled = t.Size > 0;
                // An empty target is unchecked as well as disabled, so it cannot stay in the total
                // or in a later cleanup.
                if (t.Size == 0) row.Box.IsChecked = false;
                UpdateTotal();
            })), cts.Token);
            // Runs only when the scan completes; a cancelled or failed scan leaves the bars and
            // the order from the last successful scan.
            SortBySize();
            status.Text = "Analisi finita. Togli la spunta a quello che vuoi tenere, poi premi \"Pulisci i selezionati\".";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { status.Text = $"Analisi non riuscita: {ex.Message}"; }
        // Runs after success, cancellation and failure alike, so the scan button always comes back
        // and the clean button is re-evaluated.
        busy = false;
        scan.IsEnabled = true;
        UpdateTotal();
    }

    // Le misure sono finite (barre e %): le voci vanno dalla piu' grossa alla
    // piu' piccola, con la barra di ciascuna proporzionale al totale.
    private void SortBySize()
    {
        // Math.Max(1, …) avoids dividing by zero when every target is empty; every percentage is
        // then 0 and the text is blank. With 300 MB and 100 MB the bars read 75% and 25%, and a
        // 0.5% share shows "<1%".
        long total = Math.Max(1, rows.Sum(r => r.T.Size));
        foreach (var r in rows)
        {
            double pct = r.T.Size * 100.0 / total;
            r.Bar.Value = pct;
            r.Pct.Text = r.T.Size > 0 ? (pct < 1 ? "<1%" : $"{pct:0}%") : "";
        }
        // A Border can have only one parent, so the panel is cleared before the hosts are
        // re-added. OrderByDescending is stable, so equal sizes keep their Targets() order.
        listPanel.Children.Clear();
        foreach (var r in rows.OrderByDescending(r => r.T.Size))
            listPanel.Children.Add(r.Host);
    }

    private async Task CleanAsync()
    {
        // Size > 0 also drops checked rows whose last measurement came back empty.
        var chosen = rows.Where(r => r.Box.IsChecked == true && r.T.Size > 0).Select(r => r.T).ToList();
        if (chosen.Count == 0) return;
        // Chi usa quelle cartelle (i cloud, quello che montano all'avvio): gli
        // file aperti non si tolgono, la pulizia salta magari proprio ciò che
        // pesa di più.
        var open = chosen.SelectMany(SystemCleaner.Running).Distinct().ToList();
        string q = $"Pulire {chosen.Count} voci e liberare circa {Fmt(chosen.Sum(t => t.Size))}?\n\n"
            + string.Join("\n", chosen.Select(t => "• " + t.Name));
        if (chosen.Any(t => t.IsRecycleBin)) q += "\n\nIl Cestino viene svuotato per sempre: i file non si possono recuperare.";
        if (open.Count > 0) q += $"\n\nSono aperti: {string.Join(", ", open)}. La pulizia sara' parziale: chiudili prima per liberare di piu'.";
        // Anything but OK leaves everything untouched; busy is set only after the user confirms.
        if (LocMessageBox.Show(this, q, "Pulizia del disco", MessageBoxButton.OKCancel,
                MessageBoxImage.Question) != MessageBoxResult.OK) return;

        busy = true;
        scan.IsEnabled = false; clean.IsEnabled = false;
        cts?.Cancel(); cts = new CancellationTokenSource();
        overlayDetail.Text = "";
        ShowOverlay(true);   // sopra tutto; niente freni durante la pulizia
        try
        {
            // Each progress string goes to both the status line and the overlay detail, posted
            // through the dispatcher like the scan updates.
            var (freed, skipped) = await SystemCleaner.CleanAsync(chosen, s => Dispatcher.BeginInvoke(new Action(() =>
            {
                status.Text = s;
                overlayDetail.Text = s;
            })), cts.Token);
            // Cleared before the rescan, because ScanAsync returns at once while busy is set and
            // the sizes would not be refreshed.
            busy = false;
            await ScanAsync();          // nuova pianta, dischi rifocillati
            // The overlay is hidden only after the rescan, so it covers both the cleanup and the
            // re-measurement.
            ShowOverlay(false);
            // Replaces the status that ScanAsync just wrote with the result of the cleanup;
            // skipped is reported only when it is above zero.
            status.Text = $"Liberati {Fmt(freed)}."
                + (skipped > 0 ? $" {skipped} file non si sono potuti togliere (in uso o servono i permessi di amministratore)." : "");
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the cleanup silently, with no message.
            busy = false;
            ShowOverlay(false);
        }
        catch (Exception ex) { busy = false; ShowOverlay(false); status.Text = $"Pulizia non riuscita: {ex.Message}"; scan.IsEnabled = true; UpdateTotal(); }
    }
}
