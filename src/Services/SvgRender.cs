/*
 * Detects SVG files, flags those whose text contains animation markup, and rasterizes an SVG into
 * a frozen bitmap. Render runs RenderCore on a new STA background thread and blocks until it
 * finishes. It then returns the image or rethrows the error captured on that thread. RenderCore
 * reads the drawing with SharpVectors, scales it so its longer side equals maxPixels, and renders
 * it to a RenderTargetBitmap.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace NiceExplorer.Services
{
    /// <summary>
    /// SVG vettoriale via SharpVectors. Gli SVG animati si riconoscono dai loro tag di animazione.
    /// Il rendering gira in un thread STA dedicato, non sul dispatcher.
    /// </summary>
    public static class SvgRender
    {
        public static bool IsSvg(string path)
            => string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);

        // SharpVectors non esegue le animazioni.
        public static bool IsAnimated(string path)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Only the first 4 MiB are scanned, decoded as UTF-8, and a single Read may return
                // fewer bytes. Any I/O error counts as not animated.
                var buf = new byte[Math.Min(fs.Length, 4 * 1024 * 1024)];
                int n = fs.Read(buf, 0, buf.Length);
                string head = Encoding.UTF8.GetString(buf, 0, n);
                // "<animate" also matches animateTransform and animateMotion.
                return head.Contains("<animate", StringComparison.OrdinalIgnoreCase)
                    || head.Contains("<set ", StringComparison.OrdinalIgnoreCase)
                    || head.Contains("@keyframes", StringComparison.OrdinalIgnoreCase)
                    || head.Contains("animation:", StringComparison.OrdinalIgnoreCase)
                    || head.Contains("animation-name", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Rasterizza l'SVG fino a maxPixels sul lato maggiore (cosi' lo zoom resta nitido).
        public static BitmapSource Render(string path, int maxPixels)
        {
            BitmapSource? image = null;
            Exception? error = null;
            var t = new Thread(() =>
            {
                // A maxPixels of zero or less defaults to 2048.
                try { image = RenderCore(path, maxPixels > 0 ? maxPixels : 2048); }
                catch (Exception ex) { error = ex; }
            });
            // WPF drawing objects need an STA thread. The thread is a background one so it can't
            // keep the process alive, and Join makes Render synchronous.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            t.Join();
            return image ?? throw error ?? new InvalidOperationException("SVG non leggibile.");
        }

        private static BitmapSource RenderCore(string path, int maxPixels)
        {
            var reader = new FileSvgReader(new WpfDrawingSettings
            {
                IncludeRuntime = false,
                TextAsGeometry = false,
                OptimizePath = true,
            }, false);
            var drawing = reader.Read(path);
            if (drawing == null) throw new InvalidOperationException("SVG vuoto.");
            Rect b = drawing.Bounds;
            if (b.IsEmpty || b.Width <= 0 || b.Height <= 0) throw new InvalidOperationException("SVG senza dimensioni.");
            // Example: bounds of 100×50 with maxPixels 2048 give a scale of 20.48 and a 2048×1024
            // bitmap. Each side is at least one pixel.
            double scale = maxPixels / Math.Max(b.Width, b.Height);
            int w = Math.Max(1, (int)Math.Round(b.Width * scale));
            int h = Math.Max(1, (int)Math.Round(b.Height * scale));
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The inner transform applies first, so the drawing is shifted to start at the
                // origin and then scaled. The two Pops match the two pushes.
                dc.PushTransform(new ScaleTransform(scale, scale));
                dc.PushTransform(new TranslateTransform(-b.X, -b.Y));
                dc.DrawDrawing(drawing);
                dc.Pop();
                dc.Pop();
            }
            // At 96 DPI one device-independent unit is one pixel. Freezing lets the calling thread
            // use the bitmap after this thread exits.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
    }
}
