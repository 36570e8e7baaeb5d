using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace NiceExplorer.Controls;

/// <summary>
/// The minimise, maximise/restore and close buttons of a window drawn with WindowChrome (three
/// 46 px buttons, 138 px in all, in the caption strip). In VideoMode they turn white on a dark
/// veil, to stay readable over a video.
/// </summary>
public sealed class TitleBar : StackPanel
{
    private static readonly Brush CloseHover = new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23));
    private static readonly Brush VideoHover = new SolidColorBrush(Color.FromArgb(0x40, 255, 255, 255));
    private readonly Button max, close;
    private bool videoMode;

    public TitleBar()
    {
        Orientation = Orientation.Horizontal;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Caption("\uE921", "Riduci a icona", w => SystemCommands.MinimizeWindow(w));
        max = Caption("\uE922", "Ingrandisci", w =>
        {
            if (w.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(w);
            else SystemCommands.MaximizeWindow(w);
        });
        close = Caption("\uE8BB", "Chiudi", w => SystemCommands.CloseWindow(w));
        Loaded += (_, _) =>
        {
            if (Window.GetWindow(this) is not { } w) return;
            w.StateChanged -= OnState;
            w.StateChanged += OnState;
            OnState(w, EventArgs.Empty);
        };
        Paint();
    }

    public bool VideoMode
    {
        get => videoMode;
        set { if (videoMode == value) return; videoMode = value; Paint(); }
    }

    private void OnState(object? sender, EventArgs e)
    {
        bool maxed = ((Window)sender!).WindowState == WindowState.Maximized;
        max.Content = maxed ? "\uE923" : "\uE922";
        max.ToolTip = maxed ? "Ripristina" : "Ingrandisci";
    }

    private Button Caption(string glyph, string tip, Action<Window> act)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var b = new Button
        {
            Content = glyph, ToolTip = tip, Width = 46, Height = 46, FontSize = 10,
            FontFamily = new FontFamily("Segoe MDL2 Assets"), Focusable = false,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = border },
        };
        // Inside the caption strip a click would otherwise start dragging the window.
        WindowChrome.SetIsHitTestVisibleInChrome(b, true);
        b.Click += (_, _) => { if (Window.GetWindow(this) is { } w) act(w); };
        b.MouseEnter += (_, _) => Hover(b, true);
        b.MouseLeave += (_, _) => Hover(b, false);
        Children.Add(b);
        return b;
    }

    private void Hover(Button b, bool on)
    {
        if (!on) { Paint(b); return; }
        if (b == close) { b.Background = CloseHover; b.Foreground = Brushes.White; }
        else if (videoMode) b.Background = VideoHover;
        else b.SetResourceReference(Control.BackgroundProperty, "Bg3");
    }

    private void Paint()
    {
        // A dark veil behind the glyphs keeps them visible on light video frames.
        Background = videoMode ? new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)) : Brushes.Transparent;
        foreach (Button b in Children) Paint(b);
    }

    private void Paint(Button b)
    {
        b.Background = Brushes.Transparent;
        if (videoMode) b.Foreground = Brushes.White;
        else b.SetResourceReference(Control.ForegroundProperty, "TextBrush");
    }
}
