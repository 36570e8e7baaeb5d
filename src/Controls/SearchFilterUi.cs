using System.Windows;
using System.Windows.Controls;

namespace NiceExplorer.Controls;

internal sealed class SearchFilterUi
{
    public System.Windows.UIElement Element { get; }

    private readonly ComboBox type, date;
    private readonly TextBox min, max;

    private static readonly (string Label, string? Value)[] Types =
    [
        ("Qualsiasi tipo", null),
        ("Immagini", "Immagini"), ("Video", "Video"), ("Audio", "Audio"), ("Documenti", "Documenti"),
        ("Archivi", "Archivi"), ("Testi e codice", "Testi e codice"), ("Programmi", "Programmi"),
    ];
    private static readonly (string Label, int Days)[] Dates =
    [
        ("Qualsiasi data", 0), ("Ultime 24 ore", 1), ("Ultimi 7 giorni", 7),
        ("Ultimi 30 giorni", 30), ("Ultimo anno", 365),
    ];

    public SearchFilterUi(NiceExplorer.Services.SearchFilter? init, bool vertical, System.Windows.Media.Brush? fg = null)
    {
        type = new ComboBox { MinWidth = 130 };
        date = new ComboBox { MinWidth = 130 };
        min = new TextBox { Width = 54, Padding = new Thickness(3, 2, 3, 2), ToolTip = "Dimensione minima in MB (vuoto = nessun limite)", VerticalContentAlignment = VerticalAlignment.Center };
        max = new TextBox { Width = 54, Padding = new Thickness(3, 2, 3, 2), ToolTip = "Dimensione massima in MB (vuoto = nessun limite)", VerticalContentAlignment = VerticalAlignment.Center };

        System.Windows.Controls.TextBlock Txt(string s, Thickness m)
        {
            var t = new System.Windows.Controls.TextBlock { Text = s, VerticalAlignment = VerticalAlignment.Center, Margin = m };
            // Without a brush the label inherits its host's text colour (a null one would hide it).
            if (fg != null) t.Foreground = fg;
            return t;
        }

        foreach (var (l, _) in Types) type.Items.Add(l);
        foreach (var (l, _) in Dates) date.Items.Add(l);
        // A type not in the list, or a null init, selects "Qualsiasi tipo".
        type.SelectedIndex = Math.Max(0, Array.FindIndex(Types, t => t.Value == init?.Type));
        date.SelectedIndex = 0;
        if (init?.Since != null)
        {
            var days = ((DateTime.Now - init.Since.Value).TotalDays);
            // Picks the smallest range that covers the saved age, with half a day of slack: a
            // Since 6.8 days old selects "Ultimi 7 giorni"; an age beyond 365.5 days falls back to
            // index 0.
            date.SelectedIndex = Math.Max(0, Array.FindIndex(Dates, d => d.Days > 0 && d.Days >= days - 0.5));
        }
        if (init != null && init.MinBytes > 0) min.Text = (init.MinBytes / 1048576.0).ToString("0.##");
        // long.MaxValue means no upper bound, so the max box stays empty in that case.
        if (init != null && init.MaxBytes < long.MaxValue) max.Text = (init.MaxBytes / 1048576.0).ToString("0.##");

        var sizeRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sizeRow.Children.Add(Txt("Dimensione da", vertical
            ? new Thickness(0, 0, 4, 0) : new Thickness(8, 0, 4, 0)));
        sizeRow.Children.Add(min);
        sizeRow.Children.Add(Txt("a", new Thickness(4, 0, 4, 0)));
        sizeRow.Children.Add(max);
        sizeRow.Children.Add(Txt("MB", new Thickness(4, 0, 0, 0)));

        if (vertical)
        {
            type.Margin = new Thickness(0, 0, 0, 0);
            date.Margin = new Thickness(0, 4, 0, 0);
            sizeRow.Margin = new Thickness(0, 4, 0, 0);
            var v = new StackPanel();
            v.Children.Add(type);
            v.Children.Add(date);
            v.Children.Add(sizeRow);
            Element = v;
        }
        else
        {
            var h = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            type.Margin = new Thickness(0, 0, 0, 0);
            date.Margin = new Thickness(8, 0, 0, 0);
            h.Children.Add(type);
            h.Children.Add(date);
            h.Children.Add(sizeRow);
            Element = h;
        }
    }

    /// <summary>Back to no filter: any type, any date, no size limits.</summary>
    public void Clear()
    {
        type.SelectedIndex = 0;
        date.SelectedIndex = 0;
        min.Text = "";
        max.Text = "";
    }

    /// <summary>
    /// Accepts a comma as decimal separator and parses invariantly; empty, invalid, zero or
    /// negative input gives 0, meaning no limit. Example: "1,5" gives 1572864 bytes.
    /// </summary>
    private static long Mb(string s) => double.TryParse(s.Trim().Replace(',', '.'),
        System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0
        ? (long)(v * 1048576) : 0;

    public NiceExplorer.Services.SearchFilter? Filter
    {
        get
        {
            var lo = Mb(min.Text);
            var hi = Mb(max.Text);
            int days = Dates[Math.Max(0, date.SelectedIndex)].Days;
            string? tvalue = Types[Math.Max(0, type.SelectedIndex)].Value;

            var f = new NiceExplorer.Services.SearchFilter(
                tvalue,
                lo,
                hi > 0 ? hi : long.MaxValue,
                days > 0 ? DateTime.Now.AddDays(-days) : null);
            // A filter with nothing active is returned as null.
            return f.Active ? f : null;
        }
    }
}
