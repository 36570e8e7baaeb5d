using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace NiceExplorer.Controls;

/// <summary>
/// The speech balloons over the picture. It shares the picture's pan and zoom transform, so it
/// draws in picture units; <see cref="Scale"/> (the zoom) only keeps the selection frame and the
/// tail handle the same size on screen. The mouse goes to the image host underneath.
/// </summary>
internal sealed class BalloonLayer : FrameworkElement
{
    private const double HandleRadius = 5;
    private static readonly Brush HandleFill = Frozen(new SolidColorBrush(Color.FromRgb(255, 200, 40)));
    private static readonly Brush FrameBrush = Frozen(new SolidColorBrush(Color.FromRgb(61, 155, 255)));

    public List<Balloon> Items { get; } = new();
    public Balloon? Selected { get; set; }
    /// <summary>Screen pixels per picture unit.</summary>
    public double Scale { get; set; } = 1;
    /// <summary>In balloon mode the selected balloon shows its frame and tail handle.</summary>
    public bool Interactive { get; set; }

    public BalloonLayer() => IsHitTestVisible = false;

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    protected override void OnRender(DrawingContext dc)
    {
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var b in Items) BalloonArt.Draw(dc, b, 1, ppd);
        if (!Interactive || Selected is not Balloon sel || !Items.Contains(sel)) return;
        double px = 1 / System.Math.Max(0.0001, Scale);
        var box = BalloonArt.Shape(sel, BalloonArt.Measure(sel, 1, ppd), 1).Bounds;
        box.Inflate(4 * px, 4 * px);
        dc.DrawRectangle(null, new Pen(FrameBrush, 1.5 * px) { DashStyle = DashStyles.Dash }, box);
        dc.DrawEllipse(HandleFill, new Pen(Brushes.Black, px), sel.Tip, HandleRadius * px, HandleRadius * px);
    }
}
