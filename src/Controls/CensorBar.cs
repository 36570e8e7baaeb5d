/*
 * Draws a time strip where each CensorBox is a horizontal bar from its Start to its End, with a
 * white playhead line at Playhead. Relayout spreads overlapping bars over separate rows (lanes)
 * and sets Height. OnRender and the hit test both place bars through SegRect, so drawing and
 * clicking always agree. A press selects a bar and records where the drag began. Each move then
 * rewrites the bar's Start, End or both from that origin and raises Changed. Release ends the drag
 * and calls Relayout, so lanes match the new times.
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
    /// <summary>Timeline censure WPF: barre orizzontali nel tempo, corsie per
    /// sovrapposizione, trascinamento corpo/bordi, playhead, selezione.</summary>
    internal sealed class CensorBar : FrameworkElement
    {
        static readonly Brush Orange = new SolidColorBrush(Color.FromRgb(255, 138, 30));
        /// <summary>
        /// Pixel sizes: HW is the margin left and right of the track, RowH the height of one lane,
        /// Edge the width of the grab zone at each end of a bar.
        /// </summary>
        const double HW = 10, RowH = 18, Edge = 6;
        /// <summary>
        /// Shortest bar, in time units, that dragging one end may leave.
        /// </summary>
        const double MinLen = 0.1;
        /// <summary>
        /// Drag state: dragBox is null when idle, dragT0 is the time under the pointer at the
        /// press, and dragStart/dragEnd are the bar's times at the press.
        /// </summary>
        CensorBox dragBox;
        double dragT0;
        double dragStart;
        double dragEnd;
        /// <summary>
        /// Zone being dragged: "start", "end" or "move".
        /// </summary>
        string drag = "";
        public List<CensorBox> Boxes { get; set; } = new();
        public CensorBox Selected { get; set; }
        public double Duration { get; set; } = 1.0;
        public double Playhead { get; set; }
        public event Action<CensorBox> Changed;
        public event Action<CensorBox> SelectionChanged;

        /// <summary>
        /// Lane index per box; only Relayout fills it.
        /// </summary>
        readonly Dictionary<CensorBox, int> lanes = new();
        public CensorBar() => ClipToBounds = true;
        /// <summary>
        /// Floored at HW so T never divides by zero or a negative width while the control is narrow
        /// or not yet measured.
        /// </summary>
        double TrackW => Math.Max(HW, ActualWidth - HW * 2);
        /// <summary>
        /// Time to pixel; Duration is floored at 0.001 and times outside 0..Duration pin to the
        /// track ends. Example: Duration 10, width 220 gives TrackW 200, so t=5 maps to
        /// 10+0.5*200=110.
        /// </summary>
        double X(double t)
            => HW + Math.Clamp(t / Math.Max(0.001, Duration), 0, 1) * TrackW;
        /// <summary>
        /// Pixel to time, clamped to 0..Duration; x=110 maps back to 5 in the example above.
        /// </summary>
        double T(double x)
            => Math.Clamp((x - HW) / TrackW, 0, 1) * Duration;
        public void Relayout()
        {
            lanes.Clear();
            var laneEnd = new List<double>();
            // Greedy packing by Start: a box takes the first lane whose last End is at or before
            // its Start (1e-6 tolerance lets touching bars share a lane), else opens a new lane. A
            // 0–4, B 2–5, C 4–6 give lanes 0, 1, 0.
            foreach (CensorBox b in Boxes.OrderBy(b => b.Start))
            {
                int lane = laneEnd.FindIndex(e => e <= b.Start + 1e-6);
                if (lane < 0) { lane = laneEnd.Count; laneEnd.Add(b.End); }
                else laneEnd[lane] = b.End;
                lanes[b] = lane;
            }
            // One row per lane plus 4 px padding, with at least one row when Boxes is empty.
            Height = Math.Max(1, laneEnd.Count) * RowH + 4;
            InvalidateVisual();
        }
        Rect SegRect(CensorBox b)
        {
            // Boxes added since the last Relayout have no lane yet and are drawn in lane 0.
            int lane = lanes.TryGetValue(b, out int l) ? l : 0;
            // At least 3 px wide so very short bars stay visible and clickable.
            double x = X(b.Start), x2 = Math.Max(x + 3, X(b.End));
            return new Rect(x, 2 + lane * RowH + 1, x2 - x, RowH - 2);
        }
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(20, 21, 25)), null,
                new Rect(0, 0, ActualWidth, ActualHeight));
            int lanesN = lanes.Count == 0 ? 1 : lanes.Values.Max() + 1;
            for (int i = 0; i < lanesN; i++)
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(30, 32, 38)), null,
                    new Rect(HW, 2 + i * RowH + 1, TrackW, RowH - 2));
            // Labels are numbered separately for images and mosaics, in Boxes order.
            int mosaicNo = 0, imageNo = 0;
            foreach (CensorBox b in Boxes)
            {
                int n = b.IsImage ? ++imageNo : ++mosaicNo;
                Rect r = SegRect(b);
                bool sel = b == Selected;
                // Stesso colore della casella nel preview (blu immagine /
                // arancio mosaico); selezionata = pieno + bordo chiaro
                dc.DrawRoundedRectangle(new SolidColorBrush(
                    b.IsImage
                        ? Color.FromArgb((byte)(sel ? 0xE0 : 0x90), 61, 155, 255)
                        : Color.FromArgb((byte)(sel ? 0xE0 : 0x90), 255, 138, 30)),
                    sel ? new Pen(Brushes.White, 1.5) : null, r, 3, 3);
                // Dark ticks mark the end grab zones.
                var ep = new Pen(Brushes.Black, 1.5);
                dc.DrawLine(ep, new Point(r.X + 2.5, r.Y + 4), new Point(r.X + 2.5, r.Bottom - 4));
                dc.DrawLine(ep, new Point(r.Right - 2.5, r.Y + 4), new Point(r.Right - 2.5, r.Bottom - 4));
                // Labels only on bars wider than 36 px, clipped to the part between the two end
                // zones.
                if (r.Width > 36)
                {
                    var ft = new FormattedText((b.IsImage ? "Immagine " : "Mosaico ") + n, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.Black, 1.0);
                    dc.PushClip(new RectangleGeometry(new Rect(r.X + Edge, r.Y, Math.Max(0, r.Width - Edge * 2), r.Height)));
                    dc.DrawText(ft, new Point(r.X + Edge + 1, r.Y + (r.Height - ft.Height) / 2));
                    dc.Pop();
                }
            }
            // Drawn last so the playhead sits above the bars.
            double hx = X(Playhead);
            dc.DrawRectangle(Brushes.White, null, new Rect(hx - 1, 0, 2, ActualHeight));
        }
        /// <summary>Ritorna (riquadro, zona: estremi o corpo), cercando in
        /// ordine inverso di disegno.</summary>
        (CensorBox b, string zone) Hit(Point p)
        {
            // The hit area is widened 3 px on each side, and the end zones are tested before the
            // body. On a bar narrower than two Edge widths, the start zone wins.
            foreach (CensorBox b in Boxes.AsEnumerable().Reverse())
            {
                Rect r = SegRect(b);
                if (!new Rect(r.X - 3, r.Y, r.Width + 6, r.Height).Contains(p)) continue;
                if (p.X <= r.X + Edge) return (b, "start");
                if (p.X >= r.Right - Edge) return (b, "end");
                return (b, "move");
            }
            return (null, "");
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            (CensorBox b, string zone) = Hit(e.GetPosition(this));
            // A click on empty space sets Selected to null and raises SelectionChanged with null.
            if (Selected != b) { Selected = b; SelectionChanged?.Invoke(b); }
            InvalidateVisual();
            if (b == null) return;
            dragBox = b; drag = zone;
            // The origin is kept in time units, so later moves are time deltas whatever point of
            // the bar was grabbed.
            dragT0 = T(e.GetPosition(this).X);
            dragStart = b.Start; dragEnd = b.End;
            // Capture keeps move and release events arriving if the pointer leaves the control.
            CaptureMouse();
            e.Handled = true;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);
            // With no drag, movement only sets the cursor for the zone under the pointer.
            if (dragBox == null)
            {
                (CensorBox b, string zone) = Hit(p);
                Cursor = b == null ? Cursors.Arrow
                    : zone == "move" ? Cursors.SizeAll : Cursors.SizeWE;
                return;
            }
            // The delta is applied to the times saved at the press, not added step by step, so
            // clamping never accumulates drift.
            double dt = T(p.X) - dragT0;
            // Start stays in 0..End−MinLen; for example Start 2, End 5 dragged +4 gives Clamp(6,
            // 0, 4.9) = 4.9. End likewise stays in Start+MinLen..Duration.
            if (drag == "start") dragBox.Start = Math.Clamp(dragStart + dt, 0, dragBox.End - MinLen);
            else if (drag == "end") dragBox.End = Math.Clamp(dragEnd + dt, dragBox.Start + MinLen, Duration);
            else
            {
                // A move keeps the length and keeps the bar inside 0..Duration. A bar longer than
                // Duration is pinned at Start 0.
                double len = dragEnd - dragStart;
                double s = Math.Clamp(dragStart + dt, 0, Math.Max(0, Duration - len));
                dragBox.Start = s; dragBox.End = s + len;
            }
            // Raised on every move step. Lanes are not recomputed until release, so a dragged bar
            // can overlap another in its lane meanwhile.
            Changed?.Invoke(dragBox);
            InvalidateVisual();
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (dragBox == null) return;
            dragBox = null; drag = ""; ReleaseMouseCapture();
            Relayout();
        }
    }
}
