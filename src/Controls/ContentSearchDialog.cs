/*
 * Builds a search window for one folder. The top holds a query box, a mode choice, a subfolder
 * option and a filter panel; below are a scrolling result list and a status line. Each start
 * cancels any earlier run, clears the list and hands the query, options and filter to
 * ContentSearch.RunAsync. That call reports each hit and each file read through two callbacks.
 * Hits become rows, and double-clicking a row passes its full path to the reveal callback supplied
 * by the owner. After a run finishes, stops or fails, the content index is saved if it changed and
 * the buttons are reset.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Cerca un testo in una cartella. La modalita' si sceglie dalla casella vicino al pulsante Cerca:
/// solo nei nomi di file e cartelle, oppure anche nel contenuto dei file, che vanno letti uno per uno
/// e quindi richiede molto piu' tempo. Ogni risultato indica quante volte il testo compare e ne mostra
/// un estratto; con un doppio clic si mostra il file nella sua cartella.
/// </summary>
internal sealed class ContentSearchDialog : Window
{
    /// <summary>
    /// Root folder that is searched; result rows show paths relative to it.
    /// </summary>
    private readonly string folder;
    /// <summary>
    /// Supplied by the caller; receives the full path of a result the user double-clicks.
    /// </summary>
    private readonly Action<string> reveal;
    private readonly TextBox box;
    private readonly CheckBox sub;
    private readonly ComboBox modeBox;
    private readonly SearchFilterUi filterUi;
    private readonly Button go, stop;
    private readonly TextBlock status;
    private readonly StackPanel results = new();
    /// <summary>
    /// Source for the running search. It is replaced on every start and cancelled by Ferma or by
    /// closing the window.
    /// </summary>
    private CancellationTokenSource? cts;

    /// <summary>
    /// When initialQuery or filter is given, a search starts by itself once the window has loaded.
    /// contentToo sets the initial mode (true selects names and content), and subfolders sets the
    /// initial check state.
    /// </summary>
    public ContentSearchDialog(string folderPath, Window owner, Action<string> revealFile,
                               string? initialQuery = null, bool contentToo = true, bool subfolders = true,
                               SearchFilter? filter = null)
    {
        folder = folderPath;
        reveal = revealFile;

        // FileToolUi.Frame supplies the caption, sizes and start position, which are copied onto
        // this window one by one.
        var frame = FileToolUi.Frame(owner, "Cerca nei file", 760, 520);
        Title = frame.Title;
        Width = frame.Width;
        Height = frame.Height;
        MinWidth = frame.MinWidth;
        MinHeight = frame.MinHeight;
        ShowInTaskbar = false;
        Owner = owner;
        WindowStartupLocation = frame.WindowStartupLocation;
        Background = DlgUi.Bg1;
        Foreground = DlgUi.Text;

        var dock = new DockPanel { Margin = new Thickness(14) };

        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(new TextBlock { Text = "Cartella: " + folder, Foreground = DlgUi.Dim, FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = folder });
        box = new TextBox { Margin = new Thickness(0, 8, 0, 8), Padding = new Thickness(4, 3, 4, 3), FontSize = 14,
            Text = initialQuery ?? "" };
        top.Children.Add(box);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        go = FileToolUi.Primary(FileToolUi.Btn("Cerca", 90));
        // IsDefault lets Enter in the query box press Cerca.
        go.IsDefault = true;
        stop = FileToolUi.Btn("Ferma", 90);
        // Stays disabled until a search is running.
        stop.IsEnabled = false;
        sub = new CheckBox { Content = "anche nelle sottocartelle", IsChecked = subfolders,
            Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        modeBox = new ComboBox { Width = 250, Margin = new Thickness(8, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        modeBox.Items.Add("Solo nomi di file e cartelle");
        modeBox.Items.Add("Nomi e contenuto dei file");
        modeBox.SelectedIndex = contentToo ? 1 : 0;
        row.Children.Add(go);
        row.Children.Add(stop);
        row.Children.Add(modeBox);
        row.Children.Add(sub);
        top.Children.Add(row);

        filterUi = new SearchFilterUi(filter, false, DlgUi.Text);
        top.Children.Add(filterUi.Element);

        dock.Children.Add(top);

        status = new TextBlock { Foreground = DlgUi.Dim, FontSize = 12, Margin = new Thickness(0, 8, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel.SetDock(status, Dock.Bottom);
        dock.Children.Add(status);
        // Added last without a dock side, so the result list fills the space left between the top
        // panel and the status line.
        dock.Children.Add(new ScrollViewer { Content = results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1) });

        Content = dock;

        go.Click += async (_, _) => await StartAsync();
        stop.Click += (_, _) => cts?.Cancel();
        // Closing asks any running search to stop through its token.
        Closing += (_, _) => cts?.Cancel();
        Loaded += (_, _) =>
        {
            box.Focus();
            if (initialQuery != null || filter != null)
            {
                // Started without awaiting; StartAsync catches its own errors and reports them in
                // the status line.
                _ = StartAsync();
            }
        };
    }

    private async Task StartAsync()
    {
        var q = box.Text.Trim();
        var filter = filterUi.Filter;
        // Per dimensione o data ha senso anche senza un testo da cercare: si elencano e basta.
        if (q.Length == 0 && filter == null)
        {
            return;
        }
        // Any earlier run is cancelled before a fresh source is created for this one.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        var token = cts.Token;

        results.Children.Clear();
        go.IsEnabled = false;
        stop.IsEnabled = true;
        // found is changed only on the UI thread inside Dispatcher.Invoke, while scanned is
        // changed on whichever thread calls the file callback.
        var found = 0; var scanned = 0;
        status.Text = "Cerco...";

        try
        {
            // Content is read only in the second mode and only when there is text to look for.
            // With an empty query and a filter, files are just listed by the filter.
            await ContentSearch.RunAsync(folder, q, sub.IsChecked == true, hit =>
            {
                // Invoke waits until the row has been added, so rows appear in the order hits are
                // reported and found always matches the rows shown.
                Dispatcher.Invoke(() =>
                {
                    found++;
                    results.Children.Add(Row(hit));
                });
            }, file =>
            {
                scanned++;
                // Only every fifth file updates the status, for example files 5, 10 and 15.
                // BeginInvoke queues the update without waiting, so the shown count may already be
                // past the named file.
                if (scanned % 5 == 0)
                {
                    // Solo indicazioni del percorso: dispatcher per ogni file basterebbe a rallentare la lettura stessa.
                    Dispatcher.BeginInvoke(() => status.Text = $"Cerco... ({scanned} file letti, {found} trovati) " + Path.GetFileName(file));
                }
            }, token, modeBox.SelectedIndex == 1 && q.Length > 0, filter);

            // Runs back on the UI thread after the await. It picks one of three messages: empty
            // query (filter only), names only (SelectedIndex 0), or names and content, each with
            // its own not-found wording.
            status.Text = q.Length == 0
                ? (found == 0 ? "Nessun file con questi filtri." : $"Trovati {found} file. Doppio clic per mostrarli nella cartella.")
                : modeBox.SelectedIndex == 0
                    ? (found == 0 ? "Nessun file o cartella con \"" + q + "\" nel nome." : $"Trovati {found} elementi. Doppio clic per mostrarli nella cartella.")
                    : (found == 0
                        ? $"Nessun file contiene \"{q}\" ({scanned} file letti). Si leggono testi, documenti, ebook, sottotitoli e PDF con testo."
                        : $"Trovati {found} file su {scanned} letti. Doppio clic per aprirlo nella cartella.");
        }
        catch (OperationCanceledException)
        {
            // A stop keeps the rows already shown and reports the counts reached so far.
            status.Text = $"Fermata: {found} file trovati finora ({scanned} letti).";
        }
        catch (Exception ex)
        {
            status.Text = "Ricerca non riuscita: " + ex.Message;
        }
        // I file riletti per la ricerca restano memorizzati: una ricerca successiva parte gia' carica.
        ContentIndex.SaveIfChanged();
        // FromIndex is read from ContentSearch after the run and appended to whatever message the
        // run left, including a stop or a failure.
        if (ContentSearch.FromIndex > 0)
        {
            status.Text += $" ({ContentSearch.FromIndex} dall'indice, senza rileggerli)";
        }
        // Both catches fall through to here, so the buttons are reset on every way out of the
        // search.
        go.IsEnabled = true;
        stop.IsEnabled = false;
    }

    private UIElement Row(ContentHit h)
    {
        // Rows show the path relative to the searched folder, and the tooltip keeps the full one.
        // The count appears only above 1 (Count 3 adds "(3 volte)"), and the snippet line appears
        // only when it is non-empty.
        var rel = Path.GetRelativePath(folder, h.Path);
        // A transparent background, rather than an unset one, makes the whole row react to hover
        // and clicks, not just its text.
        var sp = new StackPanel { Margin = new Thickness(8, 6, 8, 6), Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent, ToolTip = h.Path };
        sp.Children.Add(new TextBlock { Text = rel + (h.Count > 1 ? $"   ({h.Count} volte)" : ""),
            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (h.Snippet.Length > 0)
        {
            sp.Children.Add(new TextBlock { Text = h.Snippet, Foreground = DlgUi.Dim, FontSize = 12,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        }
        sp.MouseLeftButtonDown += (_, e) =>
        {
            // Single clicks do nothing; only the second click of a double click reveals the file.
            if (e.ClickCount == 2)
            {
                reveal(h.Path);
            }
        };
        sp.MouseEnter += (_, _) => sp.Background = DlgUi.Bg3;
        sp.MouseLeave += (_, _) => sp.Background = System.Windows.Media.Brushes.Transparent;
        return sp;
    }
}
