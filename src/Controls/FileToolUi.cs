using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NiceExplorer.Controls;

internal static class FileToolUi
{
    public static Brush Accent => (Brush)Application.Current.FindResource("AccentDarkBrush");
    public static Brush AccentText => (Brush)Application.Current.FindResource("AccentTextBrush");
    public static Button Primary(Button b) { b.Background = Accent; b.Foreground = AccentText; return b; }
    public static Button Btn(string text, double width = 110)
    {
        var btn = new Button
        {
            Content = text,
            Width = width, Height = 28, Margin = new Thickness(0, 0, 8, 0),
        };
        if (Application.Current?.TryFindResource("FlatToolButton") is Style fb)
            btn.Style = fb;
        return btn;
    }
    public static Window Frame(Window? owner, string title, double w, double h)
    {
        var d = new Window
        {
            Title = title, Width = w, Height = h, MinWidth = 460, MinHeight = 300,
            ShowInTaskbar = false, Owner = owner,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner
                                                  : WindowStartupLocation.CenterScreen,
            Background = DlgUi.Bg1, Foreground = DlgUi.Text,
        };
        // Callers copy its settings and never show it: closed, it leaves the application's
        // windows, where it would keep the program running after the last visible one closes.
        d.Close();
        return d;
    }
    /// <summary>
    /// Below 1 MiB the value is shown in whole KB with a minimum of 1 (e.g. 300 bytes gives "1
    /// KB"); below 1 GiB in MB with one decimal (e.g. 1572864 gives "1.5 MB" or "1,5 MB" depending
    /// on culture); otherwise in GB.
    /// </summary>
    public static string Size(long b) => b < 1048576L * 1024 ? (b < 1048576L ? Math.Max(1, b / 1024).ToString() + " KB" : (b / 1048576.0).ToString("0.0") + " MB") : (b / 1073741824.0).ToString("0.0") + " GB";
}
