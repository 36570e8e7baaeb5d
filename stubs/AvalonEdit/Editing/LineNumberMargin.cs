// Part of the stand-in for AvalonEdit (ICSharpCode.AvalonEdit.Editing): the column of line numbers
// shown left of the text when the editor's ShowLineNumbers is set.
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

internal sealed class LineNumberMargin : FrameworkElement
{
    private readonly TextView view;

    public LineNumberMargin(TextView view)
    {
        this.view = view;
        ClipToBounds = true;
        view.LayoutChanged += (_, _) => { InvalidateMeasure(); InvalidateVisual(); };
    }

    private FormattedText Number(int n, Brush brush)
    {
        var f = view.Font;
        return new FormattedText(n.ToString(CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, f.Typeface, f.EmSize, brush, f.PixelsPerDip);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Wide enough for the largest number, plus a gap before the text.
        int digits = view.Document.LineCount.ToString(CultureInfo.InvariantCulture).Length;
        return new Size(Number((int)Math.Pow(10, digits) - 1, Brushes.Gray).Width + view.Font.EmSize, 0);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));   // a click here goes to the text area
        var brush = view.Font.Foreground.Clone();
        brush.Opacity *= 0.5;
        double right = ActualWidth - view.Font.EmSize / 2;
        foreach (var vl in view.VisualLines)
        {
            var text = Number(vl.FirstDocumentLine.LineNumber, brush);
            dc.DrawText(text, new Point(right - text.Width, vl.Top - view.VerticalOffset));
        }
    }
}
