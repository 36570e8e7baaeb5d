/*
 * Builds a duplicate-file window for one folder, with a scan button and subfolder option, a
 * scrolling list of groups, and a status line beside a Recycle Bin button. ScanAsync asks
 * DuplicateFinder.FindAsync for groups of paths and writes a heading plus one checkbox per copy
 * for each group. It records those checkboxes in groups so UpdateButton and Trash can read the
 * user's choice. Trash refuses when any group has every copy checked, then asks for confirmation.
 * It then sends the checked files to the Recycle Bin one by one, calls the owner's refresh
 * callback and scans again.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Trova file con lo stesso contenuto. In ogni gruppo sono gia' spuntate tutte le copie tranne la
/// piu' vecchia, che si tiene; le copie spuntate vanno al Cestino solo dopo una conferma che ne
/// indica il numero, e dal Cestino si possono recuperare.
/// </summary>
internal sealed class DuplicatesDialog : Window
{
    private readonly string folder;
    /// <summary>
    /// Caller's refresh callback, run after files have been moved to the Recycle Bin.
    /// </summary>
    private readonly Action onDone;
    private readonly CheckBox sub;
    private readonly Button go, trash;
    private readonly TextBlock status;
    private readonly StackPanel results = new();
    /// <summary>
    /// One list per result group, holding that group's checkboxes in display order; each checkbox's
    /// Tag is the full path of its copy. Rebuilt by every scan.
    /// </summary>
    private readonly List<List<CheckBox>> groups = new();
    private CancellationTokenSource? cts;

    public DuplicatesDialog(string folderPath, Window owner, Action refresh)
    {
        folder = folderPath;
        onDone = refresh;

        Title = "Trova doppioni";
        Width = 760; Height = 540; MinWidth = 460; MinHeight = 300;
        ShowInTaskbar = false; Owner = owner;
        // Centered on the owner when there is one, otherwise on the screen.
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = DlgUi.Bg1; Foreground = DlgUi.Text;

        var dock = new DockPanel { Margin = new Thickness(14) };

        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(new TextBlock { Text = "Cartella: " + folder, Foreground = DlgUi.Dim, FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = folder });
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        go = FileToolUi.Primary(FileToolUi.Btn("Cerca doppioni", 130));
        go.IsDefault = true;
        sub = new CheckBox { Content = "anche nelle sottocartelle", IsChecked = true,
            Foreground = DlgUi.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        row.Children.Add(go);
        row.Children.Add(sub);
        top.Children.Add(row);
        dock.Children.Add(top);

        var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        trash = FileToolUi.Btn("Sposta nel Cestino", 150);
        // Enabled only by UpdateButton, once at least one copy is checked.
        trash.IsEnabled = false;
        trash.Margin = new Thickness(0);
        DockPanel.SetDock(trash, Dock.Right);
        bottom.Children.Add(trash);
        status = new TextBlock { Foreground = DlgUi.Dim, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };
        bottom.Children.Add(status);
        dock.Children.Add(bottom);

        // Added last without a dock side, so the list fills the space between the top row and the
        // bottom bar.
        dock.Children.Add(new ScrollViewer { Content = results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1) });

        Content = dock;

        go.Click += async (_, _) => await ScanAsync();
        trash.Click += (_, _) => Trash();
        // Closing cancels a scan in progress; the resulting OperationCanceledException is
        // swallowed in ScanAsync.
        Closing += (_, _) => cts?.Cancel();
    }

    private async Task ScanAsync()
    {
        // A new scan cancels any earlier one and clears both the rows and the recorded groups, so
        // Trash never reads checkboxes from a previous result.
        cts?.Cancel();
        cts = new CancellationTokenSource();
        var token = cts.Token;

        results.Children.Clear();
        groups.Clear();
        go.IsEnabled = false;
        trash.IsEnabled = false;
        status.Text = "Cerco...";

        try
        {
            // Progress text from the finder is queued to the status line with BeginInvoke, without
            // waiting.
            var found = await DuplicateFinder.FindAsync(folder, sub.IsChecked == true, s => Dispatcher.BeginInvoke(() => status.Text = s), token);

            var sizeReclaimed = 0L;
            foreach (var group in found)
            {
                // All copies share one content, so the first file's size stands for the group.
                // Freed space counts every copy but one: three copies of 2 MB add 4 MB.
                var len = new FileInfo(group[0]).Length;
                sizeReclaimed += len * (group.Count - 1);
                results.Children.Add(new TextBlock { Text = $"{Path.GetFileName(group[0])}  -  {FileToolUi.Size(len)} x {group.Count}",
                    FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 10, 8, 2) });
                var groupBoxes = new List<CheckBox>();
                for (var i = 0; i < group.Count; i++)
                {
                    var copyLabel = Path.GetRelativePath(folder, group[i]) +
                        (i == 0 ? "   (il piu' vecchio: si tiene)" : "");
                    // The first path is the one labelled to keep and starts unchecked; every other
                    // copy starts checked.
                    var cb = new CheckBox { Content = copyLabel, IsChecked = i > 0,
                        Foreground = DlgUi.Text, Margin = new Thickness(24, 2, 8, 2), Tag = group[i],
                        ToolTip = group[i] };
                    // Each click recounts the selection so the bin button's label and state follow
                    // the checkboxes.
                    cb.Click += (_, _) => UpdateButton();
                    groupBoxes.Add(cb);
                    results.Children.Add(cb);
                }
                groups.Add(groupBoxes);
            }

            status.Text = found.Count == 0
                ? "Nessun doppione trovato."
                : $"{found.Count} gruppi di file uguali: si possono liberare {FileToolUi.Size(sizeReclaimed)}. Sono gia' spuntati tutti tranne il piu' vecchio di ogni gruppo.";
            UpdateButton();
        }
        catch (OperationCanceledException)
        {
            // Si e' chiusa la finestra mentre la ricerca procedeva.
        }
        catch (Exception ex)
        {
            status.Text = "Ricerca non riuscita: " + ex.Message;
        }
        // Re-enabled on every outcome. The bin button stays as UpdateButton set it, or disabled if
        // the scan failed or was cancelled.
        go.IsEnabled = true;
    }

    private void UpdateButton()
    {
        // Counts checked boxes over all groups. With the defaults, groups of 3 and 2 copies give 2
        // + 1 = 3, so the button reads "Cestino (3 file)".
        var n = groups.Sum(g => g.Count(c => c.IsChecked == true));
        trash.IsEnabled = n > 0;
        trash.Content = n > 0 ? $"Cestino ({n} file)" : "Sposta nel Cestino";
    }

    private void Trash()
    {
        // Ogni gruppo deve lasciare almeno una copia: vuotare un gruppo per intero cancellerebbe
        // anche l'ultimo esemplare di quel contenuto.
        var stuck = groups.Where(g => g.All(c => c.IsChecked == true)).ToList();
        if (stuck.Count > 0)
        {
            LocMessageBox.Show(this, "In " + stuck.Count + (stuck.Count == 1 ? " gruppo" : " gruppi") +
                " hai spuntato tutte le copie: ne va lasciata almeno una. Togli la spunta da una copia per gruppo.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Checked paths are collected from the checkbox tags in group order; the confirmation
        // states their number.
        var names = groups.SelectMany(g => g.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!)).ToList();
        if (LocMessageBox.Show(this, $"Spostare {names.Count} file nel Cestino? Si possono recuperare da li'.",
                Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        var done = 0;
        var failed = new List<string>();
        foreach (var name in names)
        {
            try
            {
                // UIOption.OnlyErrorDialogs suppresses progress dialogs but lets error dialogs
                // appear, and RecycleOption.SendToRecycleBin moves each file to the Recycle Bin
                // instead of deleting it.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(name, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                done++;
            }
            catch (Exception ex)
            {
                // A failure skips only that file. The loop goes on, and the message is kept for
                // the status line, where only the first one is quoted.
                failed.Add(Path.GetFileName(name) + ": " + ex.Message);
            }
        }

        // The owner is refreshed even when some files failed, since others may already have been
        // moved.
        onDone();
        status.Text = $"Spostati nel Cestino {done} file" +
            (failed.Count > 0 ? $", {failed.Count} non riusciti ({failed[0]})" : "") + ".";
        _ = ScanAsync();   // dopo aver cestinato, non resta piu' nessun doppione indesiderato da vedere
    }
}
