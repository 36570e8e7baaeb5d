// Stand-in for AvalonEdit's TextView (ICSharpCode.AvalonEdit.Rendering): lays out and draws the
// lines in view (background renderers, selection, text through the line transformers, caret),
// scrolls (it is the ScrollViewer's IScrollInfo) and maps document lines to vertical positions.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class TextView : FrameworkElement, IScrollInfo
{
    private static readonly Brush SelectionBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x70, 0x33, 0x99, 0xFF)));

    private readonly TextArea area;
    // Height of each document line once laid out (NaN before: the plain line height is assumed),
    // and the top of each line worked out from them (the last entry is the total height).
    private double[] heights = [double.NaN];
    private double[] tops = [0, 0];
    private bool topsDirty = true;
    private double wrapWidth = double.PositiveInfinity;
    private double maxWidth;
    private Size viewport;
    private double hOffset, vOffset;
    private int pendingLine;
    private TextViewFont? font;
    private ReadOnlyCollection<VisualLine> visualLines = new(Array.Empty<VisualLine>());

    internal TextView(TextArea area)
    {
        this.area = area;
        ClipToBounds = true;
        Focusable = false;
        Cursor = Cursors.IBeam;
        var renderers = new ObservableCollection<IBackgroundRenderer>();
        renderers.CollectionChanged += Invalidated;
        BackgroundRenderers = renderers;
        var transformers = new ObservableCollection<IVisualLineTransformer>();
        transformers.CollectionChanged += Invalidated;
        LineTransformers = transformers;
    }

    public TextDocument Document => area.Document;
    /// <summary>The lines laid out for the part of the document in view.</summary>
    public ReadOnlyCollection<VisualLine> VisualLines => visualLines;
    public IList<IBackgroundRenderer> BackgroundRenderers { get; }
    public IList<IVisualLineTransformer> LineTransformers { get; }

    /// <summary>Raised when the lines in view or their positions change.</summary>
    internal event EventHandler? LayoutChanged;

    public void InvalidateLayer(KnownLayer knownLayer) => InvalidateVisual();

    /// <summary>Lays out the lines again, so the transformers run anew.</summary>
    public void Redraw()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    private void Invalidated(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

    public DocumentLine GetDocumentLineByVisualTop(double visualTop)
    {
        EnsureTops();
        return Document.GetLineByNumber(LineIndexAt(visualTop) + 1);
    }

    public double GetVisualTopByDocumentLine(int line)
    {
        Document.GetLineByNumber(line);   // checks the number
        EnsureTops();
        return tops[line - 1];
    }

    internal TextViewFont Font => font ??= MakeFont();

    private TextViewFont MakeFont()
    {
        var typeface = new Typeface(area.FontFamily, area.FontStyle, area.FontWeight, area.FontStretch);
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var fg = area.Foreground ?? Brushes.Black;
        double lineHeight = new FormattedText(" ", System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, area.FontSize, fg, ppd).Height;
        return new TextViewFont(typeface, area.FontSize, fg, ppd, lineHeight);
    }

    /// <summary>Font, colour or wrapping changed: every line is measured again.</summary>
    internal void ResetLayout()
    {
        font = null;
        maxWidth = 0;
        heights = Enumerable.Repeat(double.NaN, Document.LineCount).ToArray();
        topsDirty = true;
        Redraw();
    }

    /// <summary>Keeps the measured heights of the lines that a change left as they were.</summary>
    internal void OnDocumentChanged(DocumentChange change)
    {
        var doc = Document;
        int count = doc.LineCount, delta = count - heights.Length;
        int first = Math.Max(0, doc.GetLineByOffset(change.Offset).LineNumber - 2);
        int last = doc.GetLineByOffset(change.Offset + change.Inserted.Length).LineNumber - 1;
        var next = new double[count];
        for (int i = 0; i < count; i++)
        {
            int old = i < first ? i : i > last ? i - delta : -1;
            next[i] = old >= 0 && old < heights.Length ? heights[old] : double.NaN;
        }
        heights = next;
        topsDirty = true;
        Redraw();
    }

    private void EnsureTops()
    {
        if (!topsDirty && tops.Length == heights.Length + 1) return;
        if (heights.Length != Document.LineCount) heights = Enumerable.Repeat(double.NaN, Document.LineCount).ToArray();
        double lh = Font.LineHeight, y = 0;
        tops = new double[heights.Length + 1];
        for (int i = 0; i < heights.Length; i++)
        {
            tops[i] = y;
            y += double.IsNaN(heights[i]) ? lh : heights[i];
        }
        tops[heights.Length] = y;
        topsDirty = false;
    }

    // The index of the line at a vertical position, clamped to the document.
    private int LineIndexAt(double y)
    {
        int lo = 0, hi = heights.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (tops[mid] <= y) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        Layout(availableSize);
        return new Size(double.IsInfinity(availableSize.Width) ? ExtentWidth : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? ExtentHeight : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (finalSize != viewport) Layout(finalSize);
        return finalSize;
    }

    private void Layout(Size size)
    {
        double wrap = area.WordWrap && !double.IsInfinity(size.Width) && size.Width > 1 ? size.Width : double.PositiveInfinity;
        if (wrap != wrapWidth) { wrapWidth = wrap; ResetLayout(); }
        viewport = new Size(double.IsInfinity(size.Width) ? 0 : size.Width, double.IsInfinity(size.Height) ? 0 : size.Height);
        EnsureTops();
        if (pendingLine > 0 && viewport.Height > 0) { int line = pendingLine; pendingLine = 0; ScrollToLine(line); }
        vOffset = Math.Max(0, Math.Min(vOffset, ExtentHeight - viewport.Height));
        hOffset = Math.Max(0, Math.Min(hOffset, ExtentWidth - viewport.Width));

        var doc = Document;
        var list = new List<VisualLine>();
        bool changed = false;
        int i = LineIndexAt(vOffset);
        double y = tops[i], bottom = double.IsInfinity(size.Height) ? double.PositiveInfinity : vOffset + size.Height;
        for (; i < heights.Length && (y < bottom || list.Count == 0); i++)
        {
            var vl = BuildLine(doc.GetLineByNumber(i + 1));
            if (heights[i] != vl.Height) { heights[i] = vl.Height; changed = true; }
            vl.Top = y;
            y += vl.Height;
            list.Add(vl);
        }
        if (changed) { topsDirty = true; EnsureTops(); }
        visualLines = list.AsReadOnly();
        ScrollOwner?.InvalidateScrollInfo();
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private VisualLine BuildLine(DocumentLine line)
    {
        var vl = new VisualLine(line, Document.GetText(line), Font, wrapWidth, LineTransformers);
        maxWidth = Math.Max(maxWidth, vl.Width);
        return vl;
    }

    /// <summary>The laid-out line of a document line, in view or not, with its top set.</summary>
    internal VisualLine GetVisualLine(int lineNumber)
    {
        foreach (var shown in visualLines)
            if (ReferenceEquals(shown.FirstDocumentLine, Document.GetLineByNumber(lineNumber)))   // not stale
                return shown;
        EnsureTops();
        var vl = BuildLine(Document.GetLineByNumber(lineNumber));
        vl.Top = tops[lineNumber - 1];
        return vl;
    }

    /// <summary>The caret's rectangle (of no width) before an offset, in document coordinates.</summary>
    internal Rect GetCaretRect(int offset)
    {
        var vl = GetVisualLine(Document.GetLineByOffset(offset).LineNumber);
        var r = vl.GetCaretRect(offset);
        r.Offset(0, vl.Top);
        return r;
    }

    /// <summary>The offset nearest to a point in document coordinates.</summary>
    internal int GetOffsetFromPoint(Point p)
    {
        EnsureTops();
        var vl = GetVisualLine(LineIndexAt(p.Y) + 1);
        return vl.GetOffset(new Point(p.X, p.Y - vl.Top));
    }

    /// <summary>Scrolls the least that brings a rectangle in document coordinates into view.</summary>
    internal void MakeVisible(Rect r)
    {
        if (r.Top < vOffset) SetVerticalOffset(r.Top);
        else if (r.Bottom > vOffset + viewport.Height) SetVerticalOffset(r.Bottom - viewport.Height);
        double margin = Font.EmSize * 2;
        if (r.Left < hOffset) SetHorizontalOffset(r.Left - margin);
        else if (r.Right + 1 > hOffset + viewport.Width) SetHorizontalOffset(r.Right + margin - viewport.Width);
    }

    /// <summary>Brings a line into view, in the middle when it is away; waits for the first
    /// layout when the view has no size yet.</summary>
    internal void ScrollToLine(int line)
    {
        Document.GetLineByNumber(line);
        if (viewport.Height <= 0) { pendingLine = line; InvalidateMeasure(); return; }
        EnsureTops();
        double top = tops[line - 1], bottom = tops[line];
        if (top < vOffset || bottom > vOffset + viewport.Height)
            SetVerticalOffset(top - (viewport.Height - (bottom - top)) / 2);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));   // catches the mouse
        foreach (var r in BackgroundRenderers)
            if (r.Layer == KnownLayer.Background) r.Draw(this, dc);
        int selStart = area.SelectionStart, selEnd = selStart + area.SelectionLength;
        foreach (var vl in visualLines)
        {
            var origin = new Point(-hOffset, vl.Top - vOffset);
            var line = vl.FirstDocumentLine;
            if (selEnd > selStart && selStart <= line.EndOffset && selEnd >= line.Offset)
            {
                int from = Math.Max(selStart, line.Offset), to = Math.Min(selEnd, line.EndOffset);
                var g = to > from ? vl.GetTextGeometry(from, to) : null;
                // A selected line break shows as a narrow box after the line's text.
                Rect box = Rect.Empty;
                if (selEnd > line.EndOffset && line.DelimiterLength > 0)
                {
                    var end = vl.GetCaretRect(line.EndOffset);
                    box = new Rect(end.Left, end.Top, Font.EmSize / 2, end.Height);
                }
                dc.PushTransform(new TranslateTransform(origin.X, origin.Y));
                if (g != null) dc.DrawGeometry(SelectionBrush, null, g);
                if (!box.IsEmpty) dc.DrawRectangle(SelectionBrush, null, box);
                dc.Pop();
            }
            vl.Draw(dc, origin);
        }
        if (area.CaretShown)
        {
            int caretLine = area.Caret.Line;
            var vl = visualLines.FirstOrDefault(v => v.FirstDocumentLine.LineNumber == caretLine);
            if (vl != null)
            {
                var c = vl.GetCaretRect(area.Caret.Offset);
                dc.DrawRectangle(area.Foreground ?? Brushes.Black, null,
                    new Rect(c.Left - hOffset, c.Top + vl.Top - vOffset, 1.5, c.Height));
            }
        }
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    // ---- IScrollInfo: the ScrollViewer around the view asks and moves through these ----

    public bool CanVerticallyScroll { get; set; }
    public bool CanHorizontallyScroll { get; set; }
    public double ExtentWidth => double.IsInfinity(wrapWidth) ? maxWidth + Font.EmSize : viewport.Width;
    public double ExtentHeight { get { EnsureTops(); return tops[^1]; } }
    public double ViewportWidth => viewport.Width;
    public double ViewportHeight => viewport.Height;
    public double HorizontalOffset => hOffset;
    public double VerticalOffset => vOffset;
    public ScrollViewer? ScrollOwner { get; set; }

    public void LineUp() => SetVerticalOffset(vOffset - Font.LineHeight);
    public void LineDown() => SetVerticalOffset(vOffset + Font.LineHeight);
    public void LineLeft() => SetHorizontalOffset(hOffset - Font.EmSize);
    public void LineRight() => SetHorizontalOffset(hOffset + Font.EmSize);
    public void PageUp() => SetVerticalOffset(vOffset - viewport.Height);
    public void PageDown() => SetVerticalOffset(vOffset + viewport.Height);
    public void PageLeft() => SetHorizontalOffset(hOffset - viewport.Width);
    public void PageRight() => SetHorizontalOffset(hOffset + viewport.Width);
    public void MouseWheelUp() => SetVerticalOffset(vOffset - SystemParameters.WheelScrollLines * Font.LineHeight);
    public void MouseWheelDown() => SetVerticalOffset(vOffset + SystemParameters.WheelScrollLines * Font.LineHeight);
    public void MouseWheelLeft() => SetHorizontalOffset(hOffset - 3 * Font.EmSize);
    public void MouseWheelRight() => SetHorizontalOffset(hOffset + 3 * Font.EmSize);

    public void SetHorizontalOffset(double offset)
    {
        offset = Math.Max(0, Math.Min(offset, ExtentWidth - viewport.Width));
        if (offset == hOffset) return;
        hOffset = offset;
        Redraw();
    }

    public void SetVerticalOffset(double offset)
    {
        offset = Math.Max(0, Math.Min(offset, ExtentHeight - viewport.Height));
        if (offset == vOffset) return;
        vOffset = offset;
        Redraw();
    }

    public Rect MakeVisible(Visual visual, Rect rectangle) => rectangle;
}
