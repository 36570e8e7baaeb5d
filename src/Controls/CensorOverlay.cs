/*
 * Shows the censor boxes active at Time over a video frame and lets the user select, move, resize
 * or draw them. Box coordinates are fractions 0..1 of the video rectangle, which VideoRect fits
 * and centers in the control at Aspect; ToScreen turns them into pixels. A press hit-tests the
 * selected box's handles, then box bodies, and picks mode New, Move or Resize, saving the press
 * point and the box's original rectangle. Moves rewrite the selected box from the pointer offset
 * and raise BoxChanged, or stretch a rubber band. Release raises Created for a large enough band.
 * Handles, CursorFor and the resize code share one edge bitmask: 1 left, 2 right, 4 top, 8 bottom.
 */
using NiceExplorer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
namespace NiceExplorer.Controls
{
    /// <summary>Overlay sul video (WPF). Coordinate 0..1 rispetto al RETTANGOLO
    /// VIDEO (aspect-fit). Il mouse viene catturato durante il trascinamento.</summary>
    internal sealed class CensorOverlay : FrameworkElement
    {
        enum Mode { None, New, Move, Resize }
        static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(255, 138, 30));
        static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(61, 155, 255));
        const double HandleSize = 9;
        /// <summary>
        /// Smallest width and height, as a fraction of the video, for resized and newly drawn
        /// boxes.
        /// </summary>
        const double MinSize = 0.02;
        /// <summary>
        /// Gesture state: mode is None when idle, and edges holds the handle mask being dragged.
        /// </summary>
        Mode mode;
        int edges;
        /// <summary>
        /// The press point is kept in pixels, startBox holds the selected box's normalized
        /// rectangle at the press, and newRect holds the rubber band in pixels.
        /// </summary>
        Point startPt;
        Rect startBox;
        Rect newRect;
        public List<CensorBox> Boxes { get; set; } = new();
        public CensorBox Selected { get; set; }
        public double Time { get; set; }
        public double Aspect { get; set; } = 16.0 / 9.0;
        /// <summary>
        /// Receives x, y, w, h as fractions of the video; nothing here adds a box to Boxes.
        /// </summary>
        public event Action<double, double, double, double> Created;
        public event Action<CensorBox> SelectionChanged;
        public event Action BoxChanged;
        public CensorOverlay() { Cursor = Cursors.Cross; ClipToBounds = true; }
        /// <summary>
        /// Aspect fit starts at full width with height w/Aspect, and falls back to full height if
        /// that is too tall. Example: 800x600 at 16:9 gives 800x450 at y offset 75.
        /// </summary>
        Rect VideoRect()
        {
            double w = ActualWidth, h = ActualHeight;
            // Empty until the control has a size; rendering and mouse handling then do nothing.
            if (w <= 0 || h <= 0) return Rect.Empty;
            double vw = w, vh = w / Aspect;
            if (vh > h) { vh = h; vw = h * Aspect; }
            return new Rect((w - vw) / 2, (h - vh) / 2, vw, vh);
        }
        Rect ToScreen(Rect vr, double x, double y, double w, double h)
            => new(vr.X + x * vr.Width, vr.Y + y * vr.Height,
                w * vr.Width, h * vr.Height);
        static Brush Col(CensorBox b) => b.IsImage ? Blue : Orange;
        /// <summary>
        /// Only boxes active at Time are drawn or hit, so Selected can be invisible.
        /// </summary>
        IEnumerable<CensorBox> Visible() => Boxes.Where(b => b.ActiveAt(Time));
        protected override void OnRender(DrawingContext dc)
        {
            // Sfondo trasparente per ricevere mouse su tutta l'area
            dc.DrawRectangle(Brushes.Transparent, null,
                new Rect(0, 0, ActualWidth, ActualHeight));
            Rect vr = VideoRect();
            if (vr.IsEmpty) return;
            foreach (CensorBox b in Visible())
            {
                Rect s = ToScreen(vr, b.X, b.Y, b.W, b.H);
                bool sel = b == Selected;
                // A black 3 px stroke under the coloured 1.5 px one keeps the outline visible on
                // any frame. The outline is dashed unless the box is selected.
                dc.DrawRectangle(null, new Pen(Brushes.Black, 3), s);
                dc.DrawRectangle(null, new Pen(Col(b), 1.5)
                {
                    DashStyle = sel ? DashStyles.Solid : DashStyles.Dash
                }, s);
                if (sel)
                    foreach ((Rect h, _) in Handles(s))
                        dc.DrawRectangle(Col(b), new Pen(Brushes.Black, 1), h);
            }
            if (mode == Mode.New)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 255, 138, 30)),
                    new Pen(Orange, 1.5) { DashStyle = DashStyles.Dash }, newRect);
        }
        /// <summary>
        /// Eight handles centred on the corners and edge midpoints. On a tiny box they overlap, and
        /// Hit takes the first in this order.
        /// </summary>
        static IEnumerable<(Rect r, int e)> Handles(Rect r)
        {
            double hs = HandleSize;
            double mx = r.X + r.Width / 2 - hs / 2, my = r.Y + r.Height / 2 - hs / 2;
            double rx = r.Right - hs / 2, by = r.Bottom - hs / 2;
            double lx = r.X - hs / 2, ty = r.Y - hs / 2;
            yield return (new Rect(lx, ty, hs, hs), 1 | 4);
            yield return (new Rect(mx, ty, hs, hs), 4);
            yield return (new Rect(rx, ty, hs, hs), 2 | 4);
            yield return (new Rect(lx, my, hs, hs), 1);
            yield return (new Rect(rx, my, hs, hs), 2);
            yield return (new Rect(lx, by, hs, hs), 1 | 8);
            yield return (new Rect(mx, by, hs, hs), 8);
            yield return (new Rect(rx, by, hs, hs), 2 | 8);
        }
        /// <summary>
        /// Left+top (5) and right+bottom (10) share the NW–SE cursor; 6 and 9 fall through to
        /// NE–SW.
        /// </summary>
        static Cursor CursorFor(int e) =>
            (e == 1 || e == 2) ? Cursors.SizeWE
            : (e == 4 || e == 8) ? Cursors.SizeNS
            : (e == 5 || e == 10) ? Cursors.SizeNWSE : Cursors.SizeNESW;
        /// <summary>Hit-test nelle coordinate schermo del rettangolo video.
        /// Ritorna (riquadro, maschera bordi): prima gli handle del selezionato,
        /// poi i riquadri visibili in ordine inverso di disegno.</summary>
        (CensorBox b, int edges) Hit(Point p, Rect vr)
        {
            // Handles count only for a selected box that is active at Time, and they are tested
            // before any body.
            if (Selected != null && Selected.ActiveAt(Time))
                foreach ((Rect h, int e) in Handles(
                    ToScreen(vr, Selected.X, Selected.Y, Selected.W, Selected.H)))
                    if (h.Contains(p)) return (Selected, e);
            // A body hit returns mask 0, which mouse down treats as a move.
            foreach (CensorBox b in Visible().Reverse())
                if (ToScreen(vr, b.X, b.Y, b.W, b.H).Contains(p)) return (b, 0);
            return (null, 0);
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Rect vr = VideoRect();
            if (vr.IsEmpty) return;
            Point p = e.GetPosition(this);
            (CensorBox b, int edges) = Hit(p, vr);
            startPt = p;
            if (b != null)
            {
                if (Selected != b) { Selected = b; SelectionChanged?.Invoke(b); }
                // Snapshot used as the fixed origin for every later move step.
                startBox = new Rect(b.X, b.Y, b.W, b.H);
                mode = edges != 0 ? Mode.Resize : Mode.Move; this.edges = edges;
            }
            else if (vr.Contains(p))
            {
                // A press on empty video starts a rubber band. A press outside the video returns
                // without capture, leaving Selected as it was.
                mode = Mode.New;
                newRect = new Rect(p, new Size(0, 0));
            }
            else return;
            CaptureMouse();
            InvalidateVisual();
            e.Handled = true;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Rect vr = VideoRect();
            if (vr.IsEmpty) return;
            Point p = e.GetPosition(this);
            if (mode == Mode.None)
            {
                (CensorBox b, int edges) = Hit(p, vr);
                Cursor = b == null ? Cursors.Cross
                    : edges != 0 ? CursorFor(edges) : Cursors.SizeAll;
                return;
            }
            // The pointer is clamped to the video so a new rectangle cannot extend past it.
            double cx = Math.Clamp(p.X, vr.X, vr.Right), cy = Math.Clamp(p.Y, vr.Y, vr.Bottom);
            if (mode == Mode.New)
            {
                double x0 = Math.Clamp(startPt.X, vr.X, vr.Right);
                double y0 = Math.Clamp(startPt.Y, vr.Y, vr.Bottom);
                newRect = new Rect(Math.Min(x0, cx), Math.Min(y0, cy),
                    Math.Abs(cx - x0), Math.Abs(cy - y0));
            }
            else if (Selected != null)
            {
                // Offset since the press, as a fraction of the video size.
                double ddx = (p.X - startPt.X) / vr.Width;
                double ddy = (p.Y - startPt.Y) / vr.Height;
                Rect sb = startBox;
                CensorBox b = Selected;
                if (mode == Mode.Move)
                {
                    // Keeps the box inside 0..1 at its original size.
                    b.X = Math.Clamp(sb.X + ddx, 0, 1 - sb.Width);
                    b.Y = Math.Clamp(sb.Y + ddy, 0, 1 - sb.Height);
                    b.W = sb.Width; b.H = sb.Height;
                }
                else
                {
                    // Undragged edges keep their press-time values.
                    double x = sb.X, y = sb.Y, r = sb.Right, bs = sb.Bottom;
                    // Immagine trascinata da un angolo: mantiene le proporzioni
                    if (b.IsImage && (edges & 3) != 0 && (edges & 12) != 0)
                    {
                        // Normalized x and y scale by different pixel lengths, so keeping
                        // ImgAspect on screen needs w/h = ImgAspect/Aspect. Example: ImgAspect 1
                        // at 16:9 gives 0.5625, so w 0.1 means h about 0.178.
                        double barAspect = b.ImgAspect / Aspect;
                        // Ancoraggio sul bordo OPPOSTO a quello trascinato
                        double ax = (edges & 1) != 0 ? sb.Right : sb.X;
                        double ay = (edges & 4) != 0 ? sb.Bottom : sb.Y;
                        // Room between the anchor and the video border on the dragged side.
                        double spaceX = (edges & 1) != 0 ? ax : 1 - ax;
                        double spaceY = (edges & 4) != 0 ? ay : 1 - ay;
                        // Only horizontal motion drives the size, and height follows from width.
                        // Example: W 0.3 dragged +0.1 gives w 0.4 and h 0.711. If only 0.5 fits
                        // below, h becomes 0.5 and w 0.281.
                        double w = Math.Clamp(sb.Width + ((edges & 1) != 0 ? -ddx : ddx), MinSize, Math.Max(MinSize, spaceX));
                        double h = w / barAspect;
                        if (h > spaceY) { h = spaceY; w = h * barAspect; }
                        // The rectangle is rebuilt outward from the anchored corner.
                        x = (edges & 1) != 0 ? ax - w : ax;
                        r = x + w;
                        y = (edges & 4) != 0 ? ay - h : ay;
                        bs = y + h;
                    }
                    else
                    {
                        // Each dragged edge stays within the video and at least MinSize from its
                        // opposite edge. Left and top are settled first, and right and bottom
                        // clamp against them.
                        if ((edges & 1) != 0) x = Math.Clamp(sb.X + ddx, 0, r - MinSize);
                        if ((edges & 2) != 0) r = Math.Clamp(sb.Right + ddx, x + MinSize, 1);
                        if ((edges & 4) != 0) y = Math.Clamp(sb.Y + ddy, 0, bs - MinSize);
                        if ((edges & 8) != 0) bs = Math.Clamp(sb.Bottom + ddy, y + MinSize, 1);
                    }
                    b.X = x; b.Y = y; b.W = r - x; b.H = bs - y;
                }
                // Raised on every step with no argument; listeners read Selected.
                BoxChanged?.Invoke();
            }
            InvalidateVisual();
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (mode == Mode.None) return;
            Rect vr = VideoRect();
            // The band is converted to fractions; a band under MinSize on either side, such as a
            // plain click, is dropped without an event.
            if (mode == Mode.New && !vr.IsEmpty)
            {
                double x = (newRect.X - vr.X) / vr.Width;
                double y = (newRect.Y - vr.Y) / vr.Height;
                double w = newRect.Width / vr.Width;
                double h = newRect.Height / vr.Height;
                if (w >= MinSize && h >= MinSize) Created?.Invoke(x, y, w, h);
            }
            // Reset on every release, ending the gesture.
            mode = Mode.None;
            ReleaseMouseCapture();
            InvalidateVisual();
        }
    }
}
