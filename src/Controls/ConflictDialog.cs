using System.Windows;
using System.Windows.Controls;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Asks what to do when a copied or moved item already exists in the destination: replace it,
/// keep both, skip it, or stop; "apply to all" reuses the answer for the rest of the batch.
/// </summary>
internal static class ConflictDialog
{
    /// <summary>Safe from any thread: the window opens on the owner's UI thread. Closing it cancels.</summary>
    public static (FileOps.Resolution res, bool applyAll) Ask(Window owner, string name, bool isDir, string folder)
    {
        if (!owner.Dispatcher.CheckAccess())
            return owner.Dispatcher.Invoke(() => Ask(owner, name, isDir, folder));

        var d = DlgUi.Dialog(isDir ? "Cartella gia' esistente" : "File gia' esistente", 560, 230, owner);
        d.Owner = owner; d.ShowInTaskbar = false;
        var c = new Canvas();
        c.Children.Add(DlgUi.Label(isDir ? "Nella destinazione c'e' gia' una cartella con questo nome:" : "Nella destinazione c'e' gia' un file con questo nome:", 16, 14, 520));
        var n = DlgUi.Label(name, 16, 38, 520);
        n.FontWeight = FontWeights.SemiBold;
        var f = DlgUi.Label(folder, 16, 60, 520);
        f.Foreground = DlgUi.Dim; f.ToolTip = folder;
        var all = new CheckBox { Content = "Applica a tutti i conflitti di questa operazione", Foreground = DlgUi.Text };
        Canvas.SetLeft(all, 16); Canvas.SetTop(all, 94);
        c.Children.Add(n); c.Children.Add(f); c.Children.Add(all);

        var res = FileOps.Resolution.Cancel;
        double x = 16;
        foreach (var (text, r, w) in new[]
        {
            (isDir ? "Unisci e sostituisci" : "Sostituisci", FileOps.Resolution.Replace, 150.0),
            ("Mantieni entrambi", FileOps.Resolution.KeepBoth, 140.0),
            ("Salta", FileOps.Resolution.Skip, 100.0),
            ("Annulla", FileOps.Resolution.Cancel, 100.0),
        })
        {
            var b = DlgUi.Btn(text, x, 136, w, 30);
            b.IsCancel = r == FileOps.Resolution.Cancel;
            b.IsDefault = r == FileOps.Resolution.KeepBoth;
            b.Click += (_, _) => { res = r; d.DialogResult = true; };
            c.Children.Add(b);
            x += w + 10;
        }
        d.Content = c;
        d.ShowDialog();
        return (res, res != FileOps.Resolution.Cancel && all.IsChecked == true);
    }
}
