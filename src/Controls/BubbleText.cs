/*
 * Shows chat text as selectable inlines: Render cuts the raw text at **bold** spans, and Plain
 * turns each piece into runs, line breaks and clickable links. Setting Text stores the string and
 * rebuilds every inline at once, while the context menu copies the stored string with any "**"
 * markers still in it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>Fumetto di chat: il testo si seleziona e si copia.</summary>
public sealed class BubbleText : TextBlock
{
    private string raw = "";

    public string Text
    {
        get => raw;
        // Null becomes the empty string, so raw and the slicing in Render never see null.
        set { raw = value ?? ""; Render(); }
    }

    public BubbleText()
    {
        TextWrapping = TextWrapping.Wrap;
        FontSize = 13;
        var cm = new ContextMenu();
        var copy = new MenuItem { Header = "Copia" };
        // Clipboard errors are swallowed, so the menu click never throws.
        copy.Click += (_, _) => { try { Clipboard.SetText(raw); } catch { } };
        cm.Items.Add(copy);
        ContextMenu = cm;
    }

    private static readonly System.Text.RegularExpressions.Regex Url =
        new(@"https?://[^\s<>""]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Lazy and Singleline: "**a** and **b**" gives two spans, a span may cross line breaks, and an
    /// unpaired "**" stays as literal text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Bold =
        new(@"\*\*(.+?)\*\*", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

    private static System.Windows.Documents.Run Styled(string t, bool bold)
    {
        var r = new System.Windows.Documents.Run(t);
        if (bold) r.FontWeight = FontWeights.Bold;
        return r;
    }

    private void Open(Uri uri)
    {
        // UseShellExecute hands the address to the system's default handler; a failure to start it
        // is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
    }

    private void Plain(string t, bool bold)
    {
        // Only "\n" splits lines once CRLF is folded; each line after the first begins with a
        // LineBreak, so empty lines still leave a blank line.
        var lines = t.Replace("\r\n", "\n").Split('\n');
        for (int k = 0; k < lines.Length; k++)
        {
            if (k > 0) Inlines.Add(new System.Windows.Documents.LineBreak());
            if (lines[k].Length == 0) continue;
            int pos = 0;
            foreach (System.Text.RegularExpressions.Match m in Url.Matches(lines[k]))
            {
                // Trailing punctuation is cut from the link target, so a match ending in ")."
                // loses both characters.
                var value = m.Value.TrimEnd('.', ',', ';', ':', ')', '!', '?');
                if (m.Index > pos) Inlines.Add(Styled(lines[k][pos..m.Index], bold));
                if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
                {
                    var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(value))
                    {
                        NavigateUri = uri,
                        ToolTip = value
                    };
                    // The colour is read from the theme when the text is rendered, so existing
                    // links change colour only when Text is set again.
                    link.Foreground = new System.Windows.Media.SolidColorBrush(
                        ThemeManager.IsLight
                            ? System.Windows.Media.Color.FromRgb(0x1A, 0x5F, 0xC8)
                            : System.Windows.Media.Color.FromRgb(0x7F, 0xB2, 0xFF));
                    link.RequestNavigate += (_, e) => { Open(e.Uri); e.Handled = true; };
                    Inlines.Add(link);
                }
                else Inlines.Add(Styled(value, bold));
                // pos moves past the trimmed value only, so the trimmed characters come out as
                // plain text in the next run.
                pos = m.Index + value.Length;
            }
            if (pos < lines[k].Length) Inlines.Add(Styled(lines[k][pos..], bold));
        }
    }

    private void Render()
    {
        Inlines.Clear();
        int pos = 0;
        // Example: "a **b** c" renders "a " plain, "b" bold and " c" plain; a link inside a bold
        // span is not made bold.
        foreach (System.Text.RegularExpressions.Match m in Bold.Matches(raw))
        {
            Plain(raw[pos..m.Index], false);
            Plain(m.Groups[1].Value, true);
            pos = m.Index + m.Length;
        }
        Plain(raw[pos..], false);
    }
}
