/*
 * Starts a path summary in the main window when it is loaded, otherwise opens the shared panel and
 * starts the summary there.
 */
using System.Windows;
using System.Windows.Controls;

namespace NiceExplorer.Controls;

public static class NicyWindow
{
    public static void Summarize(string path, Window owner)
    {
        if (Application.Current?.MainWindow is MainWindow m && m.IsLoaded) { m.ShowNicy(path); return; }
        NicyShared.Open = true;
        NicyShared.Panel.StartSummary(path);
    }
}
