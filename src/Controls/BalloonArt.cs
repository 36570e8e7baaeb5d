using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Measures, shapes and draws a speech balloon: the body follows BalloonStyle.Kind (0 oval,
/// 1 rectangle with rounded corners, 2 shout with spikes) around the text, and the tail runs from
/// the body to Balloon.Tip. Every size is multiplied by <c>scale</c>, so the same balloon draws on
/// the zoomed view (scale 1 in layer units) or on the full-size bitmap when it is baked in.
/// </summary>
internal static class BalloonArt
{
    /// <summary>Text laid out centred, at the balloon's font, size and text colour.</summary>
    public static FormattedText Measure(Balloon b, double scale, double pixelsPerDip)
    {
        var st = b.Style;
        var ft = new FormattedText(b.Text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(b.Font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            Math.Max(0.5, b.Size * scale),
            BalloonStyle.MakeBrush(st.TextColor, st.TextOpacity, Colors.Black), pixelsPerDip)
        { TextAlignment = TextAlignment.Center };
        // A box as wide as the widest line centres every line inside it; without it, centred text
        // would hang around the drawing origin.
        ft.MaxTextWidth = Math.Max(1, Math.Ceiling(ft.WidthIncludingTrailingWhitespace) + 1);
        return ft;
    }

    /// <summary>
    /// Horizontal and vertical half-size of the body, spikes included. The text box gets a margin
    /// of 0.6 font sizes; the oval is the ellipse of the same proportions through the corners of
    /// that box (√2 times its half-sides), the rounded rectangle grows by what its corners cut off,
    /// and the shout puts its valleys on the oval and its points a quarter further out.
    /// </summary>
    public static (double rx, double ry) Radii(Balloon b, FormattedText layout, double scale)
    {
        double size = b.Size * scale, pad = size * 0.6;
        // Empty text still gets a body of about one character.
        double hw = Math.Max(layout.Width, size) / 2 + pad, hh = Math.Max(layout.Height, size * 1.2) / 2 + pad;
        switch (b.Style.Kind)
        {
            case 1:
                // A corner of radius r passes 0.29·r inside the corner of its square.
                double r = Math.Clamp(b.Style.Round, 0, 1) * Math.Min(hw, hh);
                return (hw + r * (1 - 1 / Math.Sqrt(2)), hh + r * (1 - 1 / Math.Sqrt(2)));
            case 2:
                // The straight edges between valleys cut inside the oval by cos(π/n).
                double k = Math.Sqrt(2) * SpikeOut / Math.Cos(Math.PI / Spikes(b.Style));
                return (hw * k, hh * k);
            default:
                return (hw * Math.Sqrt(2), hh * Math.Sqrt(2));
        }
    }

    private const double SpikeOut = 1.25;

    private static int Spikes(BalloonStyle st) => Math.Clamp(st.Spikes, 5, 60);

    /// <summary>The outline of body and tail as one figure, in the same units and place as the balloon.</summary>
    public static Geometry Shape(Balloon b, FormattedText layout, double scale)
    {
        var (rx, ry) = Radii(b, layout, scale);
        var c = new Point(b.Center.X * scale, b.Center.Y * scale);
        Geometry body = b.Style.Kind switch
        {
            1 => new RectangleGeometry(new Rect(c.X - rx, c.Y - ry, 2 * rx, 2 * ry),
                     Math.Clamp(b.Style.Round, 0, 1) * Math.Min(rx, ry), Math.Clamp(b.Style.Round, 0, 1) * Math.Min(rx, ry)),
            2 => Polygon(SpikePoints(c, rx, ry, Spikes(b.Style))),
            _ => new EllipseGeometry(c, rx, ry),
        };
        var tail = Tail(c, new Point(b.Tip.X * scale, b.Tip.Y * scale), rx, ry, b.Style.TailBase);
        if (tail == null) return body;
        var shape = Geometry.Combine(body, Polygon(tail), GeometryCombineMode.Union, null);
        shape.Freeze();
        return shape;
    }

    /// <summary>
    /// Star outline around <paramref name="c"/>: n points on the ellipse rx × ry, with a valley
    /// between each two on the ellipse shrunk by <see cref="SpikeOut"/>. The first point is
    /// straight up, and points and valleys alternate clockwise.
    /// </summary>
    private static Point[] SpikePoints(Point c, double rx, double ry, int n)
    {
        var pts = new Point[2 * n];
        for (int i = 0; i < 2 * n; i++)
        {
            double a = -Math.PI / 2 + i * Math.PI / n, k = i % 2 == 0 ? 1 : 1 / SpikeOut;
            pts[i] = new Point(c.X + rx * k * Math.Cos(a), c.Y + ry * k * Math.Sin(a));
        }
        return pts;
    }

    /// <summary>
    /// The tail as a triangle to the tip, or null when the tip lies inside the body. Its base sits
    /// halfway between the centre and the edge of the body, so it always joins the body without a
    /// seam; it is as wide as makes the tail <c>tailBase</c> × half the smaller radius where it
    /// leaves the body, but never more than 0.8 of the smaller radius, which keeps both base corners
    /// inside the body.
    /// </summary>
    private static Point[]? Tail(Point c, Point tip, double rx, double ry, double tailBase)
    {
        var d = tip - c;
        double len = d.Length;
        if (len < 1e-6 || rx <= 0 || ry <= 0) return null;
        var u = d / len;
        // Distance from the centre to the edge of the ellipse rx × ry in the tip's direction.
        double edge = 1 / Math.Sqrt(u.X * u.X / (rx * rx) + u.Y * u.Y / (ry * ry));
        if (len <= edge) return null;
        double m = Math.Min(rx, ry);
        double half = Math.Min(Math.Max(0.05, tailBase) * m * 0.25 * (len - edge / 2) / (len - edge), 0.4 * m);
        var q = c + u * (edge / 2);
        var n = new Vector(-u.Y, u.X) * half;
        return new[] { q + n, tip, q - n };
    }

    private static Geometry Polygon(Point[] pts)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pts[0], true, true);
            ctx.PolyLineTo(pts[1..], true, true);
        }
        g.Freeze();
        return g;
    }

    /// <summary>Pen of the outline: BorderWidth 1 is a fourteenth of the font size, 0 no border.</summary>
    public static Pen? Outline(Balloon b, double scale)
    {
        double w = Math.Max(0, b.Style.BorderWidth) * b.Size * scale / 14;
        if (w <= 0 || b.Style.BorderOpacity <= 0) return null;
        var pen = new Pen(BalloonStyle.MakeBrush(b.Style.Border, b.Style.BorderOpacity, Colors.Black), w) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }

    /// <summary>Draws the balloon: filled body and tail with their outline, then the text in the middle.</summary>
    public static void Draw(DrawingContext dc, Balloon b, double scale, double pixelsPerDip)
    {
        var text = Measure(b, scale, pixelsPerDip);
        var fill = BalloonStyle.MakeBrush(b.Style.Fill, b.Style.FillOpacity, Colors.White);
        dc.DrawGeometry(fill, Outline(b, scale), Shape(b, text, scale));
        dc.DrawText(text, new Point(b.Center.X * scale - text.MaxTextWidth / 2, b.Center.Y * scale - text.Height / 2));
    }
}
