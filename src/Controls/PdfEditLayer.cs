using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// Overlay of the PDF page being edited: outlines of the objects (all of them with "mostra tutto",
/// else the one under the pointer), the selection with its eight handles, the rectangle a move or
/// resize would give, and the selection band. It shares the page image's pan and zoom transform,
/// so it draws in page-image pixels; <see cref="ViewScale"/> keeps lines and handles the same size
/// on screen.
/// </summary>
internal sealed class PdfEditLayer : FrameworkElement
{
    /// <summary>Side of a handle in screen pixels.</summary>
    public const double HandlePx = 8;

    private static readonly Brush Accent = Frozen(new SolidColorBrush(Color.FromRgb(58, 134, 255)));
    private static readonly Brush HoverBrush = Frozen(new SolidColorBrush(Color.FromRgb(255, 45, 149)));
    private static readonly Brush AllBrush = Frozen(new SolidColorBrush(Color.FromArgb(150, 120, 120, 120)));
    private static readonly Brush BandFill = Frozen(new SolidColorBrush(Color.FromArgb(40, 58, 134, 255)));

    public PdfEditSession? Session { get; set; }
    public PdfObj? Hover { get; set; }
    public PdfObj? Selected { get; set; }
    /// <summary>The selection when it holds more than one object, else empty.</summary>
    public List<PdfObj> Multi { get; set; } = new();
    public bool ShowAll { get; set; }
    /// <summary>Page-image pixels per PDF point.</summary>
    public double Scale { get; set; } = 1;
    /// <summary>Zoom of the view: screen pixels per page-image pixel.</summary>
    public double ViewScale { get; set; } = 1;
    /// <summary>Selection band being dragged, in page-image pixels.</summary>
    public Rect? Marquee { get; set; }
    /// <summary>Where the selection would go with the move or resize under way.</summary>
    public Rect? Preview { get; set; }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    /// <summary>The object's box in page-image pixels: PDF points grow upwards, pixels downwards.</summary>
    public Rect RectOf(PdfObj o)
    {
        double pageH = Session?.PageH ?? 0;
        return new Rect(o.L * Scale, (pageH - o.T) * Scale, Math.Max(0, o.Width) * Scale, Math.Max(0, o.Height) * Scale);
    }

    /// <summary>The eight handle centres, clockwise from the top-left corner: even indexes are the
    /// corners, odd ones the middles of the top, right, bottom and left sides.</summary>
    public static Point[] Handles(Rect r)
    {
        double mx = r.Left + r.Width / 2, my = r.Top + r.Height / 2;
        return new[]
        {
            r.TopLeft, new Point(mx, r.Top), r.TopRight, new Point(r.Right, my),
            r.BottomRight, new Point(mx, r.Bottom), r.BottomLeft, new Point(r.Left, my),
        };
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Session == null) return;
        double px = 1 / Math.Max(0.0001, ViewScale);
        if (ShowAll)
        {
            var thin = new Pen(AllBrush, px) { DashStyle = DashStyles.Dot };
            foreach (var o in Session.Objects) dc.DrawRectangle(null, thin, RectOf(o));
        }
        var selected = Multi.Count > 1 ? Multi : Selected != null ? new List<PdfObj> { Selected } : new List<PdfObj>();
        if (Hover != null && !selected.Contains(Hover))
            dc.DrawRectangle(null, new Pen(HoverBrush, 1.5 * px), RectOf(Hover));
        var solid = new Pen(Accent, 1.5 * px);
        foreach (var o in selected) dc.DrawRectangle(null, solid, RectOf(o));
        if (Preview is Rect p)
            dc.DrawRectangle(null, new Pen(Accent, 1.5 * px) { DashStyle = DashStyles.Dash }, p);
        // Handles only for a single selection, which is the only one that can be resized; during a
        // drag they follow the preview.
        if (selected.Count == 1)
        {
            var frame = Preview ?? RectOf(selected[0]);
            double h = HandlePx * px;
            var edge = new Pen(Accent, px);
            foreach (var c in Handles(frame))
                dc.DrawRectangle(Brushes.White, edge, new Rect(c.X - h / 2, c.Y - h / 2, h, h));
        }
        if (Marquee is Rect m)
            dc.DrawRectangle(BandFill, new Pen(Accent, px) { DashStyle = DashStyles.Dash }, m);
    }
}
