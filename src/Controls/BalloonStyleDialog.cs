/*
 * Builds a modal editor that changes one balloon style object in place while the user works,
 * calling the caller's callback after every edit so a preview can redraw. The constructor stacks
 * labelled rows from three helpers: Row for a label and control, SliderRow for a numeric slider
 * with its readout, and ColorRow for a swatch, hex box and opacity slider. Each helper gets
 * lambdas that read or write one style property, so the rows never hold their own copy of the
 * values. Save only writes the trimmed name and closes; Delete sets Deleted before closing with a
 * true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NiceExplorer.Controls;

/// <summary>
/// Personalizzazione del colore di uno stile di fumetto: campione col colore corrente (apre la
/// palette tavolozza), codice RGB digitabile e cursore di opacita'. L'anteprima si aggiorna a mano a mano.
/// </summary>
internal sealed class BalloonStyleDialog : Window
{
    /// <summary>
    /// The style being edited; every control writes straight into it.
    /// </summary>
    private readonly Services.BalloonStyle st;
    /// <summary>
    /// Callback run after each change so the caller can refresh its preview.
    /// </summary>
    private readonly Action changed;
    private readonly TextBox nameBox;
    private readonly Grid roundRow, spikeRow;

    /// <summary>
    /// Set only after the user confirms deletion; the dialog still closes with a true result, so
    /// callers must check this flag to tell delete from save.
    /// </summary>
    public bool Deleted { get; private set; }

    public BalloonStyleDialog(Services.BalloonStyle style, bool isNew, bool canDelete, Action onChanged, Window owner)
    {
        st = style; changed = onChanged;
        Title = isNew ? "Nuovo stile di fumetto" : "Modifica stile di fumetto";
        Width = 470; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Owner = owner; Background = DlgUi.Bg1; Foreground = DlgUi.Text;
        if (owner != null)
        {
            // Puts the dialog near the owner's right edge without going past its left edge: a
            // 1200-wide owner gives Left + 700, a 400-wide owner gives Left + 20.
            WindowStartupLocation = WindowStartupLocation.Manual; Left = owner.Left + Math.Max(20, owner.ActualWidth - 500); Top = owner.Top + 90;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var pnl = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
        nameBox = new TextBox { Text = st.Name, Height = 26, Padding = new Thickness(4, 2, 4, 2), VerticalContentAlignment = VerticalAlignment.Center };
        pnl.Children.Add(Row("Nome dello stile", nameBox));
        var kind = new ComboBox { Height = 26 };
        kind.Items.Add("Tondo"); kind.Items.Add("Angoli arrotondati"); kind.Items.Add("Seghettato (strillo)");
        // Clamps the stored shape index to the three entries. The selection is set before the
        // handler is attached, so opening the dialog does not call the change callback.
        kind.SelectedIndex = Math.Clamp(st.Kind, 0, 2);
        pnl.Children.Add(Row("Forma", kind));
        // The slider works in percent while the style stores a fraction: Round 0.35 shows as 35
        // and "35%", and moving the slider to 50 stores 0.5.
        var roundSl = SliderRow("Arrotondamento", 0, 100, st.Round * 100, 1, v => $"{v:0}%", v => { st.Round = v / 100.0; changed(); }, "0% = angoli vivi (rettangolo)");
        // Slider values are rounded to a whole count of spikes from 5 to 40.
        var spikeSl = SliderRow("Numero di seghette", 5, 40, st.Spikes, 1, v => $"{v:0}", v => { st.Spikes = (int)Math.Round(v); changed(); }, null);
        roundRow = roundSl.Item1; spikeRow = spikeSl.Item1;
        pnl.Children.Add(roundRow);
        pnl.Children.Add(spikeRow);
        // The rounding row is shown only for shape 1 and the spike row only for shape 2; shape 0
        // hides both.
        void KindVis() { roundRow.Visibility = st.Kind == 1 ? Visibility.Visible : Visibility.Collapsed; spikeRow.Visibility = st.Kind == 2 ? Visibility.Visible : Visibility.Collapsed; }
        // Math.Max guards against a SelectedIndex of -1, which would otherwise be stored as the
        // shape.
        kind.SelectionChanged += (s, e) => { st.Kind = Math.Max(0, kind.SelectedIndex); KindVis(); changed(); };
        // Sets the row visibility for the starting shape, because the selection handler has not
        // run yet.
        KindVis();
        pnl.Children.Add(Separator());

        pnl.Children.Add(new TextBlock { Text = "Colori: scegli dal campione o scrivi il codice; il cursore a destra e' l'opacita' (0% = trasparente).",
            Foreground = DlgUi.Dim, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        pnl.Children.Add(ColorRow("Colore del fondo", () => st.Fill, v => st.Fill = v, () => st.FillOpacity, v => st.FillOpacity = v));
        pnl.Children.Add(ColorRow("Colore del bordo", () => st.Border, v => st.Border = v, () => st.BorderOpacity, v => st.BorderOpacity = v));
        pnl.Children.Add(SliderRow("Spessore del bordo", 0, 400, st.BorderWidth * 100, 1, v => $"{v:0}%", v => { st.BorderWidth = v / 100.0; changed(); }, "100% = spessore normale, 0% = nessun bordo").Item1);
        pnl.Children.Add(ColorRow("Colore del testo", () => st.TextColor, v => st.TextColor = v, () => st.TextOpacity, v => st.TextOpacity = v));
        pnl.Children.Add(Separator());
        pnl.Children.Add(SliderRow("Base della freccia", 20, 300, st.TailBase * 100, 1, v => $"{v:0}%", v => { st.TailBase = v / 100.0; changed(); }, "Larghezza della base della linguetta (100% = normale)").Item1);
        var row = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        var del = new Button { Content = "Elimina stile", Width = 110, Height = 30, HorizontalAlignment = HorizontalAlignment.Left, Visibility = canDelete ? Visibility.Visible : Visibility.Collapsed };
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var save = new Button { Content = "Salva", Width = 100, Height = 30, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Annulla", Width = 100, Height = 30, IsCancel = true };
        if (Application.Current?.TryFindResource("FlatToolButton") is Style flat) { del.Style = flat; save.Style = flat; cancel.Style = flat; }
        right.Children.Add(save); right.Children.Add(cancel);
        row.Children.Add(del); row.Children.Add(right);
        pnl.Children.Add(row);
        Content = pnl;

        save.Click += (s, e) =>
        {
            // The name is written to the style only here, while colours and sliders were already
            // written as they changed.
            var n = nameBox.Text.Trim();
            // An empty or blank name keeps the dialog open and returns focus to the name box.
            if (n.Length == 0) { Services.LocMessageBox.Show(this, "Scrivi un nome per lo stile.", "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information); nameBox.Focus(); return; }
            st.Name = n;
            DialogResult = true;
        };
        del.Click += (s, e) =>
        {
            // Any answer other than Yes leaves the dialog open and the style unchanged.
            if (Services.LocMessageBox.Show(this, $"Eliminare lo stile \"{st.Name}\"? I fumetti che lo usano passano al primo stile dell'elenco.", "Nice Explorer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            Deleted = true;
            DialogResult = true;
        };
        // Selecting the whole name lets the user overwrite it by typing straight away.
        Loaded += (s, e) => { nameBox.Focus(); nameBox.SelectAll(); };
    }

    private static FrameworkElement Separator() => new Border { Height = 1, Background = DlgUi.Line, Margin = new Thickness(0, 8, 0, 8) };

    /// <summary>
    /// Two columns: a fixed-width label and the control, which fills the remaining width.
    /// </summary>
    private static Grid Row(string label, UIElement ctl, double labelWidth = 150)
    {
        var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new TextBlock { Text = label, Foreground = DlgUi.Text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(ctl, 1);
        g.Children.Add(ctl);
        return g;
    }

    /// <summary>Riga con etichetta + cursore + valore; restituisce anche il cursore.</summary>
    private static (Grid, Slider) SliderRow(string label, double min, double max, double value, double step,
        Func<double, string> fmt, Action<double> set, string tip)
    {
        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        // The start value is clamped to the slider range. ValueChanged is attached only later, so
        // building the row never calls the setter.
        var sl = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), SmallChange = step, LargeChange = step * 10, VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
        var txt = new TextBlock { Text = fmt(sl.Value), Foreground = DlgUi.Dim, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(txt, 1);
        // Each move updates the readout first and then passes the raw slider value to the setter;
        // any rounding or scaling happens in the setter.
        sl.ValueChanged += (s, e) => { txt.Text = fmt(sl.Value); set(sl.Value); };
        inner.Children.Add(sl);
        inner.Children.Add(txt);
        // The slider is returned along with the row so the caller can keep a reference to either
        // one.
        return (Row(label, inner), sl);
    }

    // campioni di colore
    private static readonly string[] Palette =
    {
        "#FFFFFF", "#000000", "#808080", "#E62828", "#FF8C00", "#FAE11E", "#3CBE50", "#28AAE6",
        "#2846DC", "#9646D2", "#F064AA", "#784B28", "#FFF3B0", "#CFE8FF", "#FFD6E0", "#D6F5D6"
    };

    /// <summary>Riga colore: campione cliccabile + casella codice #RRGGBB + cursore di opacita'.</summary>
    private Grid ColorRow(string label, Func<string> get, Action<string> setColor, Func<double> getOp, Action<double> setOp)
    {
        // Columns: swatch at auto width, 78-pixel hex box, opacity slider filling the rest, and a
        // 40-pixel percent label.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        var swatch = new Border { Width = 28, Height = 24, BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Scegli un colore" };
        var hex = new TextBox { Margin = new Thickness(6, 0, 0, 0), Height = 24, Padding = new Thickness(3, 1, 3, 1), VerticalContentAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas"), MaxLength = 7, ToolTip = "Codice del colore, per esempio #FF8800" };
        Grid.SetColumn(hex, 1);

        // While sync is true, text written by code is ignored by the TextChanged handler, so
        // showing a colour does not write it back to the style or call the callback.
        bool sync = false;
        void Apply(string h) { sync = true; hex.Text = h; sync = false; }
        void SwatchColor() => swatch.Background = new SolidColorBrush(Services.BalloonStyle.ParseColor(get(), Colors.White));
        // The stored colour is parsed, with white as the fallback, and turned back into hex, so
        // the box always starts with a value that ToHex produces.
        SwatchColor(); Apply(Services.BalloonStyle.ToHex(Services.BalloonStyle.ParseColor(get(), Colors.White)));

        // palette tavolozza cliccabile
        var pop = new System.Windows.Controls.Primitives.Popup { PlacementTarget = swatch, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = false };
        // A 212-pixel width fits eight 26-pixel chips (22 plus a 2-pixel margin on each side) per
        // row, so the 16 entries form two rows.
        var wrap = new WrapPanel { Width = 212 };
        foreach (var color in Palette)
        {
            var chip = new Border { Width = 22, Height = 22, Margin = new Thickness(2), Background = new SolidColorBrush(Services.BalloonStyle.ParseColor(color, Colors.White)),
                BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand };
            // A chip click stores the palette string, shows it in the box without re-triggering
            // the box's handler, repaints the swatch, closes the popup and notifies the caller.
            chip.MouseLeftButtonUp += (s, e) => { setColor(color); Apply(color); SwatchColor(); pop.IsOpen = false; changed(); };
            wrap.Children.Add(chip);
        }
        pop.Child = new Border { Background = DlgUi.Bg1, BorderBrush = DlgUi.Line, BorderThickness = new Thickness(1), Padding = new Thickness(2), Child = wrap };
        swatch.MouseLeftButtonUp += (s, e) => pop.IsOpen = !pop.IsOpen;

        hex.TextChanged += (s, e) =>
        {
            if (sync) return;
            var t = hex.Text.Trim();
            // A missing '#' is added, so typing ff8800 counts as #ff8800. Seven typed characters
            // without '#' become eight and are ignored.
            if (t.Length > 0 && t[0] != '#') t = "#" + t;
            // Incomplete codes are ignored until exactly seven characters are present, so partial
            // typing never changes the style.
            if (t.Length != 7) return;
            var c = Services.BalloonStyle.ParseColor(t, Colors.Transparent);
            // A Transparent result means parsing failed, and the style is left unchanged. The box
            // keeps what the user typed while the style gets the ToHex form.
            if (c == Colors.Transparent) return;
            setColor(Services.BalloonStyle.ToHex(c));
            SwatchColor();
            changed();
        };

        // opacita'
        var op = new Slider { Minimum = 0, Maximum = 100, Value = Math.Clamp(getOp() * 100, 0, 100), Margin = new Thickness(10, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Opacita'" };
        var pct = new TextBlock { Text = $"{op.Value:0}%", Foreground = DlgUi.Dim, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(op, 2);
        Grid.SetColumn(pct, 3);
        op.ValueChanged += (s, e) => { pct.Text = $"{op.Value:0}%"; setOp(op.Value / 100.0); changed(); };

        g.Children.Add(swatch);
        g.Children.Add(hex);
        g.Children.Add(op);
        g.Children.Add(pct);
        return Row(label, g);
    }
}
