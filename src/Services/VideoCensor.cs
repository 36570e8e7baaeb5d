/*
 * Hides rectangular regions of video frames, either by pixelating them or by covering them with a
 * scaled picture, for a single image in memory and for a whole MediaComposition. PixelRect turns
 * each box's fractional coordinates into a pixel rectangle, and Pixelate and Draw both use that
 * rectangle. AddOverlaysAsync writes one PNG for each video frame that a pixelated box covers, and
 * one PNG for each image box. Each PNG becomes a timed MediaOverlay. Scaled keeps a small shared
 * cache of resized pictures, guarded by a lock, which both paths read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Media.Editing;
using Windows.Storage;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NiceExplorer.Services
{
    public static class VideoCensor
    {
        public const int MaxOverlays = 4000;

        /// <summary>
        /// Scales the box by the frame size, keeps the origin at least 2 pixels from the right and
        /// bottom edges, and keeps the size between 2 and the space that is left. For example,
        /// X=0.5 and W=0.1 on a 1920-wide frame give x=960 and a width of 192, which is clamped to
        /// the range 2 to 960.
        /// </summary>
        public static Rectangle PixelRect(CensorBox b, int w, int h)
        {
            var x = Math.Clamp((int)Math.Round(b.X * w), 0, Math.Max(0, w - 2));
            var y = Math.Clamp((int)Math.Round(b.Y * h), 0, Math.Max(0, h - 2));
            var rw = Math.Clamp((int)Math.Round(b.W * w), 2, w - x);
            var rh = Math.Clamp((int)Math.Round(b.H * h), 2, h - y);
            return new Rectangle(x, y, rw, rh);
        }

        private static readonly object imgLock = new();
        /// <summary>
        /// The key includes the file's last-write ticks, so an edited picture misses the cache and
        /// is loaded again. When the cache holds more than 8 entries it is emptied entirely before
        /// the new entry is added.
        /// </summary>
        private static readonly Dictionary<string, Image<Rgba32>> scaledCache = new();
        private static Image<Rgba32> Scaled(string path, int w, int h)
        {
            var key = path + "|" + w + "x" + h + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            lock (imgLock)
            {
                if (scaledCache.TryGetValue(key, out var cached)) return cached;
                // The lock covers the load as well, so two callers never load the same key at
                // once. If the file cannot be read, the result is null and nothing is cached.
                try { var im = Image.Load<Rgba32>(path); im.Mutate(c => c.Resize(w, h)); if (scaledCache.Count > 8) scaledCache.Clear(); scaledCache[key] = im; return im; }
                catch { return null; }
            }
        }

        public static double AspectOf(string path)
        {
            // Returns width divided by height, or 0 when the size is unknown or the file cannot be
            // identified.
            try { var i = Image.Identify(path); return i.Width > 0 && i.Height > 0 ? (double)i.Width / i.Height : 0; }
            catch { return 0.0; }
        }

        private static void Draw(Image<Rgba32> img, CensorBox b)
        {
            var r = PixelRect(b, img.Width, img.Height);
            var ov = Scaled(b.Image, r.Width, r.Height);
            if (ov != null) img.Mutate(c => c.DrawImage(ov, new SixLabors.ImageSharp.Point(r.X, r.Y), 1f));
        }

        private static void Pixelate(Image<Rgba32> img, CensorBox b)
        {
            if (b.IsImage) { Draw(img, b); return; }
            var r = PixelRect(b, img.Width, img.Height);
            // The block size is the longer side of the rectangle divided by Cells, with a minimum
            // of 2. For example, a 200x100 rectangle with Cells=10 gives blocks of 20 pixels.
            int size = Math.Max(2, (int)Math.Round((double)Math.Max(r.Width, r.Height) / b.Cells));
            img.Mutate(c => c.Pixelate(size, r));
        }

        public static void Apply(Image<Rgba32> img, IReadOnlyList<CensorBox> boxes, double t)
        {
            if (boxes == null) return;
            foreach (var b in boxes) if (b.ActiveAt(t)) Pixelate(img, b);
        }

        /// <summary>
        /// Only a strict overlap counts. A box ending at 2 s does not overlap a span that starts at
        /// 2 s, because min(2,3) &gt; max(0,2) is false.
        /// </summary>
        public static bool Overlaps(IReadOnlyList<CensorBox> boxes, double start, double end)
            => boxes != null && boxes.Any(b => Math.Min(b.End, end) > Math.Max(b.Start, start));

        public static async System.Threading.Tasks.Task AddOverlaysAsync(MediaComposition comp, VideoSource src, TimeSpan start, TimeSpan end, int w, int h, IReadOnlyList<CensorBox> boxes, string tmpDir, Action<double, string> progress, System.Threading.CancellationToken ct)
        {
            Directory.CreateDirectory(tmpDir);
            double fps = src.Fps;
            double s0 = start.TotalSeconds, s1 = end.TotalSeconds;
            var jobs = new List<(CensorBox box, int regionIndex, int frame)>();
            int regionCount = 0;
            foreach (var b in boxes)
            {
                double b0 = Math.Max(b.Start, s0), b1 = Math.Min(b.End, s1);
                if (b1 <= b0) continue;
                // Both ends round up to whole frame indices. The 1e-6 stops floating-point error
                // from pushing an exact boundary one frame further. At 30 fps, the span 1.0–1.5 s
                // gives frames 30 to 44, which is 15 jobs.
                int f0 = (int)Math.Ceiling(b0 * fps - 1e-6);
                int f1 = (int)Math.Ceiling(b1 * fps - 1e-6);
                // An image box needs only one job, marked with frame -1, because one still overlay
                // lasts for the box's whole clipped span.
                if (b.IsImage) jobs.Add((b, regionCount, -1));
                else for (int f = f0; f < f1; f++) jobs.Add((b, regionCount, f));
                // Only boxes that survive clipping get a region index, so the indices stay dense
                // and each index maps to one layer.
                regionCount++;
            }
            if (jobs.Count == 0) return;
            if (jobs.Count > MaxOverlays)
                throw new InvalidOperationException($"Il mosaico copre troppi fotogrammi ({jobs.Count}, il massimo e' {MaxOverlays}): accorcia i riquadri o il tratto.");
            // Each region gets its own overlay layer, so the overlays of different boxes can run
            // at the same time.
            var layers = Enumerable.Range(0, regionCount).Select(_ => new MediaOverlayLayer()).ToArray();
            var made = new (MediaOverlay ov, int region)[jobs.Count];
            var folder = await StorageFolder.GetFolderFromPathAsync(tmpDir);
            var frameLen = TimeSpan.FromSeconds(1.0 / fps);
            int done = 0;
            // Jobs run in groups of four at once. Each result is stored at its own index in made,
            // so the order of the overlays does not depend on which job finishes first.
            for (int i = 0; i < jobs.Count; i += 4)
            {
                ct.ThrowIfCancellationRequested();
                var batch = Enumerable.Range(i, Math.Min(4, jobs.Count - i)).Select(async idx =>
                {
                    var (box, region, frame) = jobs[idx];
                    var rect = PixelRect(box, w, h);
                    var file = Path.Combine(tmpDir, $"m{idx}.png");
                    double t = frame >= 0 ? frame / fps : Math.Max(box.Start, s0);
                    if (box.IsImage)
                    {
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            // The cached picture is shared, so a copy is changed instead of the
                            // cached one.
                            using var o = (Scaled(box.Image, rect.Width, rect.Height) ?? throw new InvalidOperationException($"Non riesco a leggere l'immagine \"{Path.GetFileName(box.Image)}\".")).Clone();
                            // Scales the colour channels of each pixel that is not fully opaque by
                            // its alpha. For example, R=200 with A=128 becomes 100.
                            o.ProcessPixelRows(acc => { for (int y = 0; y < acc.Height; y++) { var row = acc.GetRowSpan(y); for (int x = 0; x < row.Length; x++) { ref var px = ref row[x]; if (px.A != 255) { px.R = (byte)(px.R * px.A / 255); px.G = (byte)(px.G * px.A / 255); px.B = (byte)(px.B * px.A / 255); } } } });
                            o.SaveAsPng(file);
                        }, ct);
                    }
                    else
                    {
                        var bytes = await src.FrameAsync(TimeSpan.FromSeconds(t), w, ct);
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            using var img = Image.Load<Rgba32>(bytes);
                            if (img.Width != w || img.Height != h) img.Mutate(c => c.Resize(w, h));
                            // The whole frame is pixelated first and then cropped to the same
                            // rectangle, so the PNG holds only the hidden region at the position
                            // it will be placed.
                            Pixelate(img, box);
                            img.Mutate(c => c.Crop(rect));
                            img.SaveAsPng(file);
                        }, ct);
                    }
                    var file2 = await folder.GetFileAsync(Path.GetFileName(file));
                    // An image overlay lasts for the clipped span of its box, with a minimum of
                    // 0.05 s. A frame overlay lasts for exactly one frame.
                    var dur = box.IsImage ? TimeSpan.FromSeconds(Math.Max(0.05, Math.Min(box.End, s1) - Math.Max(box.Start, s0))) : frameLen;
                    var clip = await MediaClip.CreateFromImageFileAsync(file2, dur);
                    // Delay is measured from the start of the exported segment, not from the start
                    // of the source.
                    var ov = new MediaOverlay(clip, new global::Windows.Foundation.Rect(rect.X, rect.Y, rect.Width, rect.Height), 1.0) { Delay = TimeSpan.FromSeconds(Math.Max(0, t - s0)) };
                    made[idx] = (ov, region);
                    progress((Interlocked.Increment(ref done) * 100.0 / jobs.Count), $"Preparo il mosaico... {done}/{jobs.Count}");
                }).ToList();
                await System.Threading.Tasks.Task.WhenAll(batch);
            }
            foreach (var (ov, reg) in made)
                if (ov != null) layers[reg].Overlays.Add(ov);
            foreach (var layer in layers) comp.OverlayLayers.Add(layer);
        }
    }
}
