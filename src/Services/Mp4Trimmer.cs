/*
 * Trims a time range of a video into an MP4 with the Windows composition and transcoding APIs,
 * optionally scaled and with censor overlays. VideoBitrate and EstimateBytes give size figures for
 * the quality setting that ExportAsync encodes with. OutSize fixes even output dimensions, and
 * FreeName picks an unused path. ExportAsync builds a one-clip composition, prepares any overlays,
 * creates the target file, then renders it while reporting progress.
 */
using System.IO;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace NiceExplorer.Services;

/// <summary>Ritaglio di un video in formato MP4, dove il formato lo consente.</summary>
public static class Mp4Trimmer {
    /// <summary>
    /// Bits per second are width × height × fps times a factor rising from 0.02 to 0.16 with
    /// quality, clamped to 0.3–40 Mbit/s. For example, 1280×720 at 30 fps and quality 50 gives
    /// 27,648,000 × 0.09 ≈ 2.49 Mbit/s.
    /// </summary>
    public static long VideoBitrate(int w, int h, double fps, int quality) => (long)(w * h * fps
                    * (0.02 + Math.Clamp(quality, 1, 100) / 100.0 * 0.14))
        is var b ? Math.Clamp(b, 300_000L, 40_000_000L) : 0;

    public static long EstimateBytes(double seconds, int w, int h, double fps, int quality) {
        long vb = VideoBitrate(w, h, fps, quality);
        // Adds 128 kbit/s for audio, converts bits to bytes and adds a 3% margin.
        return (long)((vb + 128_000L) * seconds / 8 * 1.03);
    }

    public static (int w, int h) OutSize(VideoSource src, int width) {
        int ow = width <= 0 || width > src.Width ? src.Width : width;
        int oh = Math.Max(2, (int)Math.Round((double)ow * src.Height / Math.Max(1, src.Width)));
        // Clearing the lowest bit rounds each side down to an even number, such as 641 to 640.
        return (ow & ~1, oh & ~1);
    }

    public static string FreeName(string folder, string stem) {
        string f = Path.Combine(folder, stem + " (ritaglio).mp4");
        for (int n = 2; File.Exists(f); n++) f = Path.Combine(folder, $"{stem} (ritaglio {n}).mp4");
        return f;
    }

    public static async Task<string> ExportAsync(VideoSource src, TimeSpan start, TimeSpan end, int width,
                                           int quality, string destFile, Action<double, string> progress,
                                           CancellationToken ct,
                                           IReadOnlyList<CensorBox>? censor = null) {
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(src.Path));
        var clip = await MediaClip.CreateFromFileAsync(file);
        var p = clip.GetVideoEncodingProperties();
        // The bitrate is sized from the source's own dimensions, not the output size.
        long vb = VideoBitrate((int)p.Width, (int)p.Height, src.Fps, quality);
        var (ow, oh) = OutSize(src, width);
        var comp = new MediaComposition();
        var clone = clip.Clone();
        clone.TrimTimeFromStart = start;
        // TrimTimeFromEnd counts back from the clip's end, so it is the duration minus the end
        // time.
        clone.TrimTimeFromEnd = src.Duration - end;
        comp.Clips.Add(clone);
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
        profile.Video.Width = (uint)ow; profile.Video.Height = (uint)oh;
        profile.Video.Bitrate = (uint)vb;
        if (p.FrameRate.Numerator > 0 && p.FrameRate.Denominator > 0) {
            profile.Video.FrameRate.Numerator = p.FrameRate.Numerator;
            profile.Video.FrameRate.Denominator = p.FrameRate.Denominator;
        }
        profile.Audio = AudioEncodingProperties.CreateAac(48_000, 2, 192_000);

        // The censor boxes go over the clip as overlays, as the GIF and JPG exports draw them into
        // their frames; preparing them takes the first 40% of the bar.
        string? overlayDir = null;
        double basePct = 0;
        try {
        if (censor != null && VideoCensor.Overlaps(censor, start.TotalSeconds, end.TotalSeconds)) {
            overlayDir = Path.Combine(Path.GetTempPath(), "NiceExplorer", "mosaico-" + Guid.NewGuid().ToString("N"));
            await VideoCensor.AddOverlaysAsync(comp, src, start, end, ow, oh, censor, overlayDir, (pct, m) => progress(pct * 0.4, m), ct);
            basePct = 40;
        }
        progress(basePct, "Preparo la codifica...");
        string folder = Path.GetDirectoryName(destFile)!;
        var folderObj = await StorageFolder.GetFolderFromPathAsync(folder);
        string name = Path.GetFileName(destFile);
        // A FileNotFoundException on the first creation is absorbed after a short pause; the file
        // from the second call is the one rendered to.
        try {
            await folderObj.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
        } catch (FileNotFoundException) {
            await Task.Delay(80);
        }
        var dest = await folderObj.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);

        var op = comp.RenderToFileAsync(dest, MediaTrimmingPreference.Precise, profile);
        // Cancelling the token cancels the render, and the registration is removed when the method
        // returns.
        using var _ = ct.Register(() => {
            try {
                op.Cancel();
            } catch { }
        });
        // Render progress fills the rest of the bar and stays at 99 until success; with overlays,
        // 50% rendered shows 40 + 50·0.6 = 70.
        op.Progress = (info, pct) => progress(Math.Min(99, basePct + pct * (100 - basePct) / 100),
            "Codifico il video MP4... " + ((int)pct) + "%");
        var reason = await op;
        // A cancelled render surfaces here as an exception rather than through the failure reason.
        ct.ThrowIfCancellationRequested();
        if (reason != TranscodeFailureReason.None)
            throw new InvalidOperationException("Codifica MP4 non riuscita: " + reason);
        progress(100, "Fatto");
        return destFile;
        } finally {
            // The overlay pictures are needed until the render ends.
            try { if (overlayDir != null) Directory.Delete(overlayDir, true); } catch { }
        }
    }
}
