// Stand-in for AvalonEdit's rendering hooks (ICSharpCode.AvalonEdit.Rendering): background
// renderers drawn behind the text, line transformers that restyle parts of the lines shown, and
// the rectangles a stretch of text covers on screen.
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer
{
    /// <summary>Behind the selection and the text.</summary>
    Background,
}

public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>Restyles the lines as they are laid out for display.</summary>
public interface IVisualLineTransformer
{
}

/// <summary>Style of a part of a line: starts as the editor's font and colour.</summary>
public sealed class VisualLineElementTextRunProperties
{
    internal VisualLineElementTextRunProperties(Typeface typeface, double emSize)
    {
        Typeface = typeface;
        FontRenderingEmSize = emSize;
    }

    public double FontRenderingEmSize { get; private set; }
    public Typeface Typeface { get; private set; }
    internal Brush? ForegroundBrush { get; private set; }
    internal bool SizeSet { get; private set; }
    internal bool TypefaceSet { get; private set; }

    public void SetFontRenderingEmSize(double value) { FontRenderingEmSize = value; SizeSet = true; }
    public void SetTypeface(Typeface value) { Typeface = value; TypefaceSet = true; }
    public void SetForegroundBrush(Brush value) => ForegroundBrush = value;
}

/// <summary>A part of a line being laid out, from one document offset to another.</summary>
public sealed class VisualLineElement
{
    internal VisualLineElement(int startOffset, int endOffset, VisualLineElementTextRunProperties properties)
    {
        StartOffset = startOffset;
        EndOffset = endOffset;
        TextRunProperties = properties;
    }

    internal int StartOffset { get; }
    internal int EndOffset { get; }
    public VisualLineElementTextRunProperties TextRunProperties { get; }
}

/// <summary>A line transformer that sees one document line at a time.</summary>
public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    private VisualLineBuilder? current;

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>Lets <paramref name="action"/> restyle the text from startOffset to endOffset of
    /// the line being laid out.</summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        if (current == null) throw new InvalidOperationException("ChangeLinePart is only valid inside ColorizeLine.");
        var line = current.Line;
        if (startOffset < line.Offset || endOffset > line.EndOffset || endOffset < startOffset)
            throw new ArgumentOutOfRangeException(nameof(startOffset));
        var element = new VisualLineElement(startOffset, endOffset,
            new VisualLineElementTextRunProperties(current.Typeface, current.EmSize));
        action(element);
        current.Elements.Add(element);
    }

    internal void Colorize(VisualLineBuilder builder)
    {
        current = builder;
        try { ColorizeLine(builder.Line); }
        finally { current = null; }
    }
}

/// <summary>What the transformers of one line produce.</summary>
internal sealed class VisualLineBuilder(DocumentLine line, Typeface typeface, double emSize)
{
    public DocumentLine Line { get; } = line;
    public Typeface Typeface { get; } = typeface;
    public double EmSize { get; } = emSize;
    public List<VisualLineElement> Elements { get; } = new();
}

public static class BackgroundGeometryBuilder
{
    /// <summary>The rectangles, in the text view's coordinates, that the segment covers on the
    /// lines shown: one per line (a wrapped line gives the box around its rows). A line break or
    /// an empty line gives a rectangle of no width at the end of its text.</summary>
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd = false)
    {
        var rects = new List<Rect>();
        foreach (var vl in textView.VisualLines)
        {
            var line = vl.FirstDocumentLine;
            int lineEnd = line.EndOffset + line.DelimiterLength;
            if (segment.EndOffset < line.Offset || segment.Offset > lineEnd) continue;
            if (segment.Offset == lineEnd && line.DelimiterLength > 0) continue;   // starts on the next line
            int from = Math.Min(Math.Max(segment.Offset, line.Offset), line.EndOffset);
            Rect r = vl.GetTextBounds(from, Math.Max(from, Math.Min(segment.EndOffset, line.EndOffset)));
            r.Offset(-textView.HorizontalOffset, vl.Top - textView.VerticalOffset);
            if (extendToFullWidthAtLineEnd && segment.EndOffset > line.EndOffset)
                r.Width = Math.Max(r.Width, textView.ActualWidth - r.Left);
            rects.Add(r);
        }
        return rects;
    }
}
