/*
 * Provides a button that shows the current colour and toggles a popup with a 40-colour palette, a
 * hex box, a dropper button and, when allowed, a "none" button. Every change goes through
 * SetValue, which updates the swatch, the red "none" stroke and the hex text, then raises Picked
 * only when asked to. The dropper button only closes the popup and raises DropperRequested; the
 * picker takes no colour from it, so a result must come back through SetValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NiceExplorer.Controls;

/// <summary>Selettore di colore con tavolozza popup. Il colore è un DWORD 0xRRGGBB come nel PE; null significa senza colore.</summary>
internal sealed class PeColorPicker : Button
{
    private readonly bool allowNone;
    private readonly Border swatch;
    private readonly Path noneMark;
    private readonly TextBox hex;
    private readonly Popup pop;
    /// <summary>
    /// Set while SetValue writes the hex box, so its TextChanged handler does not feed the value
    /// back into SetValue and raise Picked a second time.
    /// </summary>
    private bool sync;

    public uint? Value { get; private set; }
    public event System.Action<uint?>? Picked;
    public event System.Action? DropperRequested;

    private static readonly uint[] Palette =
    {
        0x000000, 0x404040, 0x666666, 0x999999, 0xCCCCCC, 0xE6E6E6, 0xF3F3F3, 0xFFFFFF,
        0x7F0000, 0xCC0000, 0xFF0000, 0xFF6666, 0xFFB3B3, 0x7F3F00, 0xFF8800, 0xFFCC80,
        0x7F6A00, 0xE6C200, 0xFFEB3B, 0xFFF5A0, 0x1B5E20, 0x118811, 0x4CAF50, 0xA5D6A7,
        0x004D40, 0x00897B, 0x4DD0E1, 0xB2EBF2, 0x0D2A6B, 0x0033CC, 0x2F7BFF, 0xBBD6FF,
        0x311B92, 0x7B2DBF, 0xB388FF, 0xE1BEE7, 0x880E4F, 0xD81B60, 0xFF80AB, 0x5D4037
    };

    /// <summary>
    /// Takes the low 24 bits as 0xRRGGBB: 0xFF8800 gives R 0xFF, G 0x88, B 0x00.
    /// </summary>
    private static System.Windows.Media.Color ToColor(uint v) =>
        System.Windows.Media.Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);

    public PeColorPicker(string tip, bool allowNone, uint? initial)
    {
        this.allowNone = allowNone;
        ToolTip = tip;
        Focusable = false;
        Height = 28;
        Padding = new Thickness(6, 0, 6, 0);
        Margin = new Thickness(0, 2, 4, 2);
        // The shared style is used only if the resource is found; otherwise the default button
        // look stays.
        if (TryFindResource("FlatToolButton") is Style fb) Style = fb;

        noneMark = new Path { Data = Geometry.Parse("M1,15 L21,1"), Stroke = Brushes.Red, StrokeThickness = 1.5, Visibility = Visibility.Collapsed };
        swatch = new Border { Width = 22, Height = 16, BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Child = noneMark };
        Content = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = { swatch, new TextBlock { Text = "▾", FontSize = 10, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center } }
        };

        hex = new TextBox { Width = 76, Height = 24, MaxLength = 7, FontFamily = new FontFamily("Consolas"), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(3, 1, 3, 1), ToolTip = "Codice del colore, per esempio #FF8800" };
        hex.TextChanged += (s, e) =>
        {
            if (sync) return;
            var t = hex.Text.Trim();
            // A missing '#' is added, so "ff8800" is read as "#ff8800".
            if (t.Length > 0 && t[0] != '#') t = "#" + t;
            // Anything but exactly six digits after '#' is ignored, so partial input while typing
            // changes nothing.
            if (t.Length != 7) return;
            try
            {
                var c = (System.Windows.Media.Color)ColorConverter.ConvertFromString(t);
                // The alpha channel is dropped: "#FF8800" packs to 0xFF8800, and strings the
                // converter rejects are ignored.
                SetValue((uint)(c.R << 16 | c.G << 8 | c.B), raise: true);
            }
            catch { }
        };

        var grid = new WrapPanel { Width = 212 };
        foreach (var c in Palette)
        {
            var sw = new Border
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(2),
                Background = new SolidColorBrush(ToColor(c)),
                BorderBrush = DlgUi.Line,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = $"#{c:X6}"
            };
            // pop is assigned further down, but this handler reads it only on a click, after the
            // constructor has finished.
            sw.MouseLeftButtonUp += (s, e) => { SetValue(c, raise: true); pop.IsOpen = false; };
            grid.Children.Add(sw);
        }
        var drop = new Button { Content = "Contagocce", Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Preleva il colore da un punto della pagina: clicca sulla pagina (Esc annulla)" };
        if (TryFindResource("FlatToolButton") is Style fb2) drop.Style = fb2;
        drop.Click += (s, e) => { pop.IsOpen = false; DropperRequested?.Invoke(); };
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2, 6, 2, 2) };
        row.Children.Add(hex);
        row.Children.Add(drop);
        // Only pickers built with allowNone can be set to null from the popup.
        if (allowNone)
        {
            var none = new Button { Content = "Nessuno", Height = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(6, 0, 0, 0), ToolTip = "Senza questo colore" };
            if (TryFindResource("FlatToolButton") is Style fb3) none.Style = fb3;
            none.Click += (s, e) => { SetValue(null, raise: true); pop.IsOpen = false; };
            row.Children.Add(none);
        }
        var content = new StackPanel();
        content.Children.Add(grid);
        content.Children.Add(row);
        // StaysOpen false makes the popup close on a click outside it.
        pop = new Popup
        {
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = false,
            Child = new Border { Background = DlgUi.Bg1, BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1), Padding = new Thickness(4), Child = content }
        };
        Click += (s, e) => { pop.IsOpen = !pop.IsOpen; };
        // The initial colour is shown without raising Picked.
        SetValue(initial, raise: false);
    }

    public void SetValue(uint? v, bool raise)
    {
        Value = v;
        // With no colour the swatch is white and the diagonal red stroke is shown.
        swatch.Background = v is uint c ? new SolidColorBrush(ToColor(c)) : Brushes.White;
        noneMark.Visibility = v == null ? Visibility.Visible : Visibility.Collapsed;
        sync = true;
        hex.Text = v is uint u ? $"#{u:X6}" : "";
        sync = false;
        if (raise) Picked?.Invoke(v);
    }
}
