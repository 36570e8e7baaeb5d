/*
 * Draws a faint, moving pattern of diagonal stripes over an adorned element. The adorner has one
 * Rectangle child, sized to the element's RenderSize on every measure and arrange. A looping
 * animation slides the brush's transform sideways, and Stop removes that animation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace NiceExplorer.Controls;

/// <summary>Overlay con righe diagonali in scorrimento (zebra animata) per indicare
/// visivamente gli elementi selezionati nei browsers, come in Outlook. Garantisce
/// contrasto con il contenuto sotto (es. foto in copertina) disegnando sopra.</summary>
public sealed class StripeAdorner : Adorner
{
    private readonly Rectangle rect;
    private readonly TranslateTransform tt = new();

    public StripeAdorner(UIElement target) : base(target)
    {
        // Hit-testing is off, so clicks pass through the overlay to the element beneath.
        IsHitTestVisible = false;
        var accent = Application.Current?.TryFindResource("TextColor") is Color c
            ? c : Colors.White;
        // With absolute mapping, the gradient position at point (x, y) is (x + y) / 24, and Repeat
        // tiles it. The stops at 0.5 create hard edges, so each period is half accent colour and
        // half transparent.
        var stripes = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(12, 12),
            Transform = tt,
        };
        stripes.GradientStops.Add(new GradientStop(accent, 0));
        stripes.GradientStops.Add(new GradientStop(accent, 0.5));
        stripes.GradientStops.Add(new GradientStop(Colors.Transparent, 0.5));
        stripes.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        rect = new Rectangle { Fill = stripes, Opacity = 0.05, IsHitTestVisible = false };
        AddVisualChild(rect);
        // Moving X by 24 shifts the gradient position by exactly one period, so the restart after
        // each 0.7 s cycle is seamless.
        tt.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, 24, TimeSpan.FromSeconds(0.7)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    /// <summary>
    /// Passing null removes the animation, and the offset returns to its base value of 0.
    /// </summary>
    public void Stop() => tt.BeginAnimation(TranslateTransform.XProperty, null);

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => rect;

    protected override Size MeasureOverride(Size s)
    {
        // The adorned element's RenderSize is used instead of the offered size, so the stripes
        // cover the element exactly.
        var size = AdornedElement.RenderSize;
        rect.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size s)
    {
        var size = AdornedElement.RenderSize;
        rect.Arrange(new Rect(size));
        return size;
    }
}
