// Stand-in for AvalonEdit's VisualLine (ICSharpCode.AvalonEdit.Rendering): one document line laid
// out for display, with the styles its transformers gave it, and the geometry of its text.
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class VisualLine
{
    internal const int TabSize = 4;

    private readonly FormattedText text;
    private readonly int[] columns;   // display index of each column of the line, and of its end
    private readonly int shown;       // characters laid out (tabs become spaces)

    internal VisualLine(DocumentLine line, string lineText, TextViewFont font, double wrapWidth,
        IEnumerable<IVisualLineTransformer> transformers)
    {
        FirstDocumentLine = line;
        var sb = new StringBuilder(lineText.Length);
        columns = new int[lineText.Length + 1];
        for (int i = 0; i < lineText.Length; i++)
        {
            columns[i] = sb.Length;
            if (lineText[i] == '\t') sb.Append(' ', TabSize - sb.Length % TabSize);
            else sb.Append(lineText[i]);
        }
        columns[lineText.Length] = sb.Length;
        shown = sb.Length;
        text = new FormattedText(sb.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            font.Typeface, font.EmSize, font.Foreground, font.PixelsPerDip) { Trimming = TextTrimming.None };
        if (wrapWidth > 1 && !double.IsInfinity(wrapWidth)) text.MaxTextWidth = wrapWidth;

        var builder = new VisualLineBuilder(line, font.Typeface, font.EmSize);
        foreach (var t in transformers)
            if (t is DocumentColorizingTransformer colorizer) colorizer.Colorize(builder);
        foreach (var el in builder.Elements)
        {
            int from = columns[el.StartOffset - line.Offset], count = columns[el.EndOffset - line.Offset] - from;
            if (count <= 0) continue;
            var p = el.TextRunProperties;
            if (p.SizeSet) text.SetFontSize(p.FontRenderingEmSize, from, count);
            if (p.TypefaceSet) text.SetFontTypeface(p.Typeface, from, count);
            if (p.ForegroundBrush != null) text.SetForegroundBrush(p.ForegroundBrush, from, count);
        }
        Height = shown == 0 ? font.LineHeight : text.Height;
    }

    public DocumentLine FirstDocumentLine { get; }
    /// <summary>Lines are never folded here, so a visual line shows one document line.</summary>
    public DocumentLine LastDocumentLine => FirstDocumentLine;

    /// <summary>Top of the line in the document's coordinates (0 = top of the first line).</summary>
    internal double Top { get; set; }
    internal double Height { get; }
    internal double Width => text.WidthIncludingTrailingWhitespace;

    internal void Draw(DrawingContext dc, Point origin) => dc.DrawText(text, origin);

    // The box of one laid-out character, relative to the line's top left.
    private Rect CharRect(int index) =>
        text.BuildHighlightGeometry(new Point(0, 0), index, 1)?.Bounds ?? new Rect(0, 0, 0, Height);

    /// <summary>Where the caret stands before the given document offset of this line: a rectangle
    /// of no width, relative to the line's top left.</summary>
    internal Rect GetCaretRect(int offset)
    {
        if (shown == 0) return new Rect(0, 0, 0, Height);
        int d = columns[Math.Clamp(offset - FirstDocumentLine.Offset, 0, columns.Length - 1)];
        if (d < shown) { var r = CharRect(d); return new Rect(r.Left, r.Top, 0, r.Height); }
        var last = CharRect(shown - 1);
        return new Rect(last.Right, last.Top, 0, last.Height);
    }

    /// <summary>The box around the text from one offset of this line to another, relative to the
    /// line's top left; of no width when the two are equal.</summary>
    internal Rect GetTextBounds(int startOffset, int endOffset)
    {
        var g = GetTextGeometry(startOffset, endOffset);
        return g != null && !g.Bounds.IsEmpty ? g.Bounds : GetCaretRect(startOffset);
    }

    /// <summary>The area the text from one offset of this line to another covers, row by row.</summary>
    internal Geometry? GetTextGeometry(int startOffset, int endOffset)
    {
        int from = columns[startOffset - FirstDocumentLine.Offset], to = columns[endOffset - FirstDocumentLine.Offset];
        return to > from ? text.BuildHighlightGeometry(new Point(0, 0), from, to - from) : null;
    }

    /// <summary>The document offset nearest to a point given relative to the line's top left.</summary>
    internal int GetOffset(Point p)
    {
        if (shown == 0) return FirstDocumentLine.Offset;
        // The row: the first character whose box reaches below the point (rows go down in order).
        int row = FirstIndex(0, shown - 1, i => CharRect(i).Bottom > p.Y);
        double rowTop = CharRect(row).Top;
        int rowStart = FirstIndex(0, row, i => CharRect(i).Top >= rowTop - 0.5);
        int rowEnd = FirstIndex(row, shown - 1, i => CharRect(i).Top > rowTop + 0.5) - 1;
        if (CharRect(shown - 1).Top <= rowTop + 0.5) rowEnd = shown - 1;
        // Within the row, the caret goes before the first character whose middle is past the point.
        int d = FirstIndex(rowStart, rowEnd, i => { var r = CharRect(i); return r.Left + r.Width / 2 > p.X; });
        if (d == rowEnd && CharRect(rowEnd) is var last && last.Left + last.Width / 2 <= p.X)
            d = rowEnd == shown - 1 ? shown : rowEnd;   // past the end of a wrapped row: stay on it
        // Back from display index to column: a point inside a tab's spaces goes to its nearer side.
        int col = Array.BinarySearch(columns, d);
        if (col < 0)
        {
            col = ~col - 1;
            if (d - columns[col] > (columns[col + 1] - columns[col]) / 2) col++;
        }
        return FirstDocumentLine.Offset + col;
    }

    // The first index in [lo, hi] that meets a condition that, once met, stays met; hi when none does.
    private static int FirstIndex(int lo, int hi, Func<int, bool> met)
    {
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (met(mid)) hi = mid; else lo = mid + 1;
        }
        return lo;
    }
}

/// <summary>The editor's font and colour, as the lines are laid out with them.</summary>
internal sealed record TextViewFont(Typeface Typeface, double EmSize, Brush Foreground, double PixelsPerDip, double LineHeight);
