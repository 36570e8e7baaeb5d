/*
 * Turns a stretch of video into a looping animated GIF and estimates its size beforehand.
 * CreateAsync checks frame and memory limits, then pulls frames from the source four at a time,
 * resizes them and applies the censor boxes. Compose then stacks the frames and sets their delays,
 * and EncoderFor picks palette size, dithering and color-table mode from the quality value.
 * EstimateBytesAsync runs the same Compose and EncoderFor on sample frames.
 */
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Quantization;

namespace NiceExplorer.Services;

/// <summary>
/// Creazione della GIF da un tratto di video: estrae i fotogrammi, riduce i
/// colori e salva il file nel thread pool per non bloccare l'interfaccia.
/// </summary>
public static class GifMaker {
    public const int MaxFrames = 600;

    /// <summary>
    /// Maps quality linearly from 1–100 onto 16–256 palette colors, clamping out-of-range input
    /// first: quality 1 gives 16, quality 50 gives 16 + round(49/99·240) = 135, and quality 100
    /// gives 256.
    /// </summary>
    public static int ColorsFor(int quality)
        => Math.Clamp(16 + (int)Math.Round((Math.Clamp(quality, 1, 100) - 1) / 99.0 * 240), 16, 256);

    /// <summary>
    /// Floors duration times fps, so 2.5 s at 10 fps gives 25; an empty or reversed range still
    /// yields one frame.
    /// </summary>
    public static int FrameCount(TimeSpan start, TimeSpan end, double fps)
        => Math.Max(1, (int)Math.Floor((end - start).TotalSeconds * fps));

    /// <summary>
    /// Returns the first path not on disk, trying the plain name and then numbered copies from (2)
    /// upward.
    /// </summary>
    public static string FreeName(string folder, string stem) {
        string f = Path.Combine(folder, stem + ".gif");
        for (int n = 2; File.Exists(f); n++)
            f = Path.Combine(folder, $"{stem} ({n}).gif");
        return f;
    }

    /// <summary>
    /// Dithering starts at quality 75, and from quality 50 each frame gets its own palette instead
    /// of one shared one.
    /// </summary>
    public static GifEncoder EncoderFor(int quality) {
        var opts = new QuantizerOptions {
            MaxColors = ColorsFor(quality),
            Dither = quality >= 75 ? KnownDitherings.FloydSteinberg : null,
            DitherScale = 1f,
        };
        return new GifEncoder {
            ColorTableMode = quality >= 50 ? GifColorTableMode.Local : GifColorTableMode.Global,
            Quantizer = new WuQuantizer(opts),
        };
    }

    /// <summary>
    /// The other frames are appended to frames[0], which is the image returned, so the caller's
    /// frame list still owns and disposes it.
    /// </summary>
    public static Image<Rgba32> Compose(IReadOnlyList<Image<Rgba32>> frames, double fps) {
        var gif = frames[0];
        for (int i = 1; i < frames.Count; i++) gif.Frames.AddFrame(frames[i].Frames.RootFrame);
        // Delays are in hundredths of a second and come from a running total, so rounding errors
        // do not build up: at 30 fps the ideal 3.33 gives 3, 4, 3. The floor of 2 makes rates
        // above 50 fps play slower.
        double cs = 0; int prev = 0;
        for (int i = 0; i < frames.Count; i++) {
            cs += 100.0 / fps;
            int d = Math.Max(2, (int)Math.Round(cs) - prev);
            prev += d;
            var g = gif.Frames[i].Metadata.GetGifMetadata();
            g.FrameDelay = d;
            g.DisposalMethod = GifDisposalMethod.NotDispose;
        }
        gif.Metadata.GetGifMetadata().RepeatCount = 0;
        return gif;
    }

    /// <summary>
    /// In each sample group, the first frame alone gives the cost of a one-frame GIF, and the rest
    /// give the cost per added frame. For example, 20,000 bytes for one frame and 60,000 for five
    /// give 10,000 per frame, so 50 frames estimate at 20,000 + 49·10,000 = 510,000.
    /// </summary>
    public static async Task<long> EstimateBytesAsync(IReadOnlyList<IReadOnlyList<byte[]>> groups, int totalFrames,
                                           int quality, CancellationToken ct = default) {
        groups = groups.Where(g => g.Count > 0).ToList();
        if (groups.Count == 0) return 0L;
        return await Task.Run(() => {
            double frameBytes = 0, deltaBytes = 0;
            int deltaSamples = 0;
            foreach (var g in groups) {
                ct.ThrowIfCancellationRequested();
                long first = EncodedSize(g.Take(1)); frameBytes += first;
                if (g.Count > 1) {
                    long full = EncodedSize(g);
                    deltaBytes += Math.Max(0, (full - first) / (double)(g.Count - 1));
                    deltaSamples++;
                }
            }
            frameBytes /= groups.Count;                          // una GIF per gruppo
            double avgDelta = deltaSamples > 0 ? deltaBytes / deltaSamples : frameBytes;
            return (long)(frameBytes + Math.Max(0, totalFrames - 1) * avgDelta);
        }, ct);
        long EncodedSize(IEnumerable<byte[]> frames) {
            var imgs = frames.Select(x => Image.Load<Rgba32>(x)).ToList();
            try {
                var gif = Compose(imgs, 10);
                using var ms = new MemoryStream();
                gif.SaveAsGif(ms, EncoderFor(quality));
                return ms.Length;
            } finally {
                foreach (var x in imgs) x.Dispose();
            }
        }
    }

    public static async Task<string> CreateAsync(VideoSource src, TimeSpan start, TimeSpan end, double fps, int width,
                                           int quality, string destFile, Action<double, string> progress,
                                           CancellationToken ct,
                                           IReadOnlyList<CensorBox>? censor = null) {
        int n = FrameCount(start, end, fps);
        if (n > MaxFrames) throw new InvalidOperationException(
            $"Troppi fotogrammi ({n}, il massimo e' {MaxFrames}): accorcia il tratto, abbassa i fotogrammi al secondo o riduci la dimensione.");
        int w = width <= 0 || width > src.Width ? src.Width : width;
        int h = Math.Max(1, (int)Math.Round((double)w * src.Height / Math.Max(1, src.Width)));
        // Caps the decoded RGBA frames, at four bytes per pixel, at 900 MiB in total.
        if ((long)w * h * 4 * n > 900L << 20)
            throw new InvalidOperationException("La GIF richiederebbe troppa memoria: riduci la dimensione, i fotogrammi al secondo o la durata.");

        var frames = new Image<Rgba32>[n];
        try {
            int done = 0;
            // Frames are fetched four at a time, and each task writes its own index, so order
            // survives out-of-order completion; the progress callback may run on several threads.
            for (int b = 0; b < n; b += 4) {
                ct.ThrowIfCancellationRequested();
                var idx = Enumerable.Range(b, Math.Min(4, n - b)).ToList();
                await Task.WhenAll(idx.Select(async i => {
                    var t = start + TimeSpan.FromSeconds(i / fps);
                    var img = Image.Load<Rgba32>(await src.FrameAsync(t, w, ct));
                    if (img.Width != w || img.Height != h) img.Mutate(c => c.Resize(w, h));
                    VideoCensor.Apply(img, censor, t.TotalSeconds);
                    frames[i] = img;
                    int nd = Interlocked.Increment(ref done);
                    progress(nd * 85.0 / n, $"Estraggo i fotogrammi... {nd}/{n}");
                }));
            }
            progress(88, "Compongo la GIF e riduco i colori...");
            ct.ThrowIfCancellationRequested();
            var gif = Compose(frames, fps);
            var enc = EncoderFor(quality);
            await Task.Run(() => gif.SaveAsGif(destFile, enc), ct);
            progress(100, "Fatto");
            return destFile;
        } catch {
            try {
                if (File.Exists(destFile)) File.Delete(destFile);
            } catch { }
            throw;
        } finally {
            // This also disposes frames[0], which is the composed GIF, so saving must finish
            // before it runs.
            foreach (var f in frames) f?.Dispose();
        }
    }
}
