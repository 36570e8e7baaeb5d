using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NiceExplorer.Controls;

/// <summary>
/// The small kit the dialogs built in code share: the theme brushes (looked up on every read, so
/// they follow a theme switch), a window frame, and controls placed at fixed points of a Canvas.
/// </summary>
internal static class DlgUi
{
    public static Brush Bg1 => Res("Bg1", Brushes.Black);
    public static Brush Bg3 => Res("Bg3", Brushes.DimGray);
    public static Brush Text => Res("TextBrush", Brushes.White);
    public static Brush Dim => Res("DimBrush", Brushes.Gray);
    public static Brush Line => Res("LineBrush", Brushes.DimGray);

    /// <summary>The brush the theme holds under <paramref name="key"/>, or the fallback.</summary>
    public static Brush Res(string key, Brush fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// A fixed-size themed frame, centred on its owner; callers copy its settings. It is closed
    /// before it is returned: a window that is never shown would otherwise stay among the
    /// application's windows and keep the program running after the last visible one closes.
    /// </summary>
    public static Window Make(string title, double w, double h, Window? owner)
    {
        var frame = Dialog(title, w, h, owner);
        frame.Close();
        return frame;
    }

    /// <summary>The same frame as <see cref="Make"/>, left open to be shown.</summary>
    public static Window Dialog(string title, double w, double h, Window? owner) => new()
    {
        Title = title, Width = w, Height = h, ResizeMode = ResizeMode.NoResize,
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        Background = Bg1, Foreground = Text,
    };

    public static TextBlock Label(string text, double x, double y, double w) =>
        At(new TextBlock { Text = text, Width = w, Foreground = Text, TextTrimming = TextTrimming.CharacterEllipsis }, x, y);

    public static TextBox Box(double x, double y, double w, string text) =>
        At(new TextBox
        {
            Text = text, Width = w, Height = 26, Padding = new Thickness(4, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Bg3, Foreground = Text, CaretBrush = Text, BorderBrush = Line,
        }, x, y);

    public static Button Btn(string text, double x, double y, double w, double h)
    {
        var b = new Button { Content = text, Width = w, Height = h };
        if (Application.Current?.TryFindResource("FlatToolButton") is Style flat) b.Style = flat;
        return At(b, x, y);
    }

    private static T At<T>(T e, double x, double y) where T : UIElement
    {
        Canvas.SetLeft(e, x); Canvas.SetTop(e, y);
        return e;
    }

    /// <summary>
    /// Asks for one line of text. Returns what was typed (trimmed), or null when cancelled.
    /// With <paramref name="selectNameOnly"/> the extension of the initial text starts unselected,
    /// so typing replaces the name and keeps "file.txt"'s ".txt".
    /// </summary>
    public static string? Prompt(Window? owner, string title, string label, string initial, bool selectNameOnly = false)
    {
        var d = Dialog(title, 440, 170, owner);
        d.Owner = owner; d.ShowInTaskbar = false;
        var c = new Canvas();
        c.Children.Add(Label(label, 16, 14, 400));
        var box = Box(16, 38, 400, initial);
        var ok = Btn("OK", 226, 82, 90, 30); ok.IsDefault = true;
        var no = Btn("Annulla", 326, 82, 90, 30); no.IsCancel = true;
        c.Children.Add(box); c.Children.Add(ok); c.Children.Add(no);
        d.Content = c;
        ok.Click += (_, _) => d.DialogResult = true;
        d.Loaded += (_, _) =>
        {
            box.Focus();
            int ext = Path.GetExtension(initial).Length;
            if (selectNameOnly && ext > 0 && ext < initial.Length) box.Select(0, initial.Length - ext);
            else box.SelectAll();
        };
        return d.ShowDialog() == true ? box.Text.Trim() : null;
    }
}
