/*
 * Wraps one video file in a single-clip media composition and reads its size, frame rate and
 * duration once in OpenAsync. FrameAsync then renders scaled thumbnails from that composition as
 * encoded image bytes. The fields are plain public values filled by OpenAsync, so a source must be
 * opened before frames are requested.
 */
using System.Collections.Concurrent;
using System.IO;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Streams;

namespace NiceExplorer.Services;

/// <summary>
/// Sorgente video per ritaglio GIF/MP4 e estrazione fotogrammi,
/// tramite le API di composizione multimediale di Windows.
/// </summary>
public sealed class VideoSource {
    public string Path = "";
    public int Width;
    public int Height;
    public double Fps = 25;
    public TimeSpan Duration;

    /// <summary>
    /// Frame rate as a fraction; each part falls back to 25/1 separately when the file reports
    /// zero.
    /// </summary>
    public uint FpsNum = 25, FpsDen = 1;

    MediaComposition comp = null!;

    // ================================================================
    //  API pubblica
    // ================================================================

    public static async Task<VideoSource> OpenAsync(string path) {
        var file = await StorageFile.GetFileFromPathAsync(System.IO.Path.GetFullPath(path));
        var clip = await MediaClip.CreateFromFileAsync(file);
        var p = clip.GetVideoEncodingProperties();
        var comp = new MediaComposition();
        comp.Clips.Add(clip);
        double fps = p.FrameRate.Denominator > 0 && p.FrameRate.Numerator > 0
            ? (double)p.FrameRate.Numerator / p.FrameRate.Denominator : 25;
        return new VideoSource {
            comp = comp, Path = path, Width = (int)p.Width, Height = (int)p.Height,
            Fps = fps, Duration = clip.OriginalDuration,
            FpsNum = p.FrameRate.Numerator > 0 ? p.FrameRate.Numerator : 25u,
            FpsDen = p.FrameRate.Denominator > 0 ? p.FrameRate.Denominator : 1u
        };
    }

    /// <summary>Fotogramma scalato a <paramref name="width"/>.
    /// Se il fotogramma richiesto non e' disponibile, riprova con quelli precedenti.</summary>
    public async Task<byte[]> FrameAsync(TimeSpan t, int width, CancellationToken ct = default) {
        // Times outside the video are clamped to its start or end.
        if (t > Duration) t = Duration;
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        int w = width <= 0 || width > Width ? Width : width;
        int h = Math.Max(1, (int)Math.Round((double)w * Height / Math.Max(1, Width)));
        // On ArgumentException the request steps back one frame interval, up to four times, never
        // before zero. At 25 fps the tries run t, t−40 ms, … t−160 ms, and a fifth failure
        // propagates.
        var step = TimeSpan.FromSeconds(1.0 / Math.Max(1.0, Fps));
        IRandomAccessStream ras = null!;
        for (int attempt = 0; ; attempt++) {
            ct.ThrowIfCancellationRequested();
            try {
                ras = await comp.GetThumbnailAsync(t - step * attempt < TimeSpan.Zero ? TimeSpan.Zero : t - step * attempt,
                    w, h, VideoFramePrecision.NearestFrame);
                break;
            } catch (ArgumentException) when (attempt < 4) { }
        }
        try {
            using var ms = new MemoryStream();
            // The bytes are copied out so the stream can be disposed before returning.
            await ras.AsStreamForRead().CopyToAsync(ms, ct);
            return ms.ToArray();
        } finally { ras.Dispose(); }
    }
}
