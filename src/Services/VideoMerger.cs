using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using System.IO;
using Windows.Foundation;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using NiceExplorer.Services;

namespace NiceExplorer.Services;

/// <summary>Unisce piu' video nell'ordine dato in un file unico e ne calcola la stima del peso.</summary>
public static class VideoMerger
{
    /// <summary>Nome libero nella cartella, senza sovrascrivere i file che ci sono gia'.</summary>
    public static string FreeName(string folder, string stem = "Video unito")
    {
        var dest = Path.Combine(folder, stem + ".mp4");
        for (int i = 2; File.Exists(dest); i++) dest = Path.Combine(folder, $"{stem} ({i}).mp4");
        return dest;
    }

    /// <summary>Stima uguale a quella del taglio: unire e' ricodificare, non tagliare e basta.</summary>
    public static long EstimateBytes(double seconds, int w, int h, double fps, int quality)
        => Mp4Trimmer.EstimateBytes(seconds, w, h, fps, quality);

    /// <summary>Larghezza e altezza del risultato: larghezza max scelta dall'utente, mantenendo le
    /// proporzioni del primo video.</summary>
    public static (int W, int H) OutSize(int firstW, int firstH, int width)
    {
        // A width of zero or less, or one wider than the first video, keeps its width, so the
        // video is never upscaled.
        int w = width <= 0 || width > firstW ? firstW : width;
        // Height keeps the first video's aspect ratio: 1920x1080 at width 1280 gives 720. Dividing
        // by at least 1 avoids division by zero.
        int h = Math.Max(2, (int)Math.Round((double)w * firstH / Math.Max(1, firstW)));
        // Both sides are rounded down to even numbers and are never below 2.
        return (Math.Max(2, w & ~1), (h & ~1));
    }

    /// <summary>Unisce i video in <paramref name="files"/> nell'ordine dato e salva il risultato.
    /// <paramref name="destFile"/> indica dove salvare il file finito; se e' <c>null</c> il risultato
    /// finisce accanto ai video di partenza. Restituisce il percorso del file creato.</summary>
    public static async Task<string> MergeAsync(IReadOnlyList<string> files, int width, int quality, string? destFile,
                                                Action<double, string> progress, CancellationToken ct)
    {
        StorageFolder folder;
        var source0 = files[0];
        // prima serve un file vero da dare a MediaClip.CreateFromFileAsync e all'encoder
        var localCopies = await WebcamRec.LocalizeAsync(files, progress, ct);
        try
        {
            files = localCopies.Files;

        var first = await StorageFile.GetFileFromPathAsync(files[0]);
        var clip = await MediaClip.CreateFromFileAsync(first);
        // The output size comes only from the first clip. Later clips are fitted to it.
        var vp = clip.GetVideoEncodingProperties();
        int outW = (int)vp.Width, outH = (int)vp.Height;
        TimeSpan total = TimeSpan.Zero;

        var comp = new MediaComposition();
        foreach (var path in files)
        {
            ct.ThrowIfCancellationRequested();
            var f = await StorageFile.GetFileFromPathAsync(path);
            var c = await MediaClip.CreateFromFileAsync(f);
            // Effects are removed and auto-rotation is turned off on every clip, so each clip is
            // encoded as stored.
            c.VideoEffectDefinitions.Clear();
            c.AudioEffectDefinitions.Clear();
            VideoCutter.RemoveAutoRotate(c);
            // The summed length is later used to check that the output really covers every clip.
            total += c.OriginalDuration;
            comp.Clips.Add(c);
        }

        var (W, H) = OutSize(outW, outH, width);
        // The profile starts from a 720p preset. Size and bitrate are then replaced with the
        // computed values.
        var enc = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD720p);
        enc.Video.Width = (uint)W;
        enc.Video.Height = (uint)H;
        enc.Video.Bitrate = VideoCutter.BitrateFor(W, H, quality);

        folder = await StorageFolder.GetFolderFromPathAsync(
            Path.GetDirectoryName(Path.GetFullPath(source0))!);
        StorageFile? outFile;
        if (!string.IsNullOrEmpty(destFile))
        {
            // il risultato lo si salva dove lo chiede il chiamante, senza toccare i video di partenza
            var dest = Path.GetFullPath(destFile);
            var dir = Path.GetDirectoryName(dest);
            if (string.IsNullOrEmpty(dir)) throw new InvalidOperationException("percorso del file di uscita non valido");
            var outFolder = await StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(dir));
            // GenerateUniqueName keeps any existing file at the requested path.
            outFile = await outFolder.CreateFileAsync(Path.GetFileName(dest), CreationCollisionOption.GenerateUniqueName);
        }
        else
        {
            // mai il primo video di partenza (quello spesso si chiama gia' "Video unito"), al massimo lo salto
            var dest = FreeName(folder.Path);
            // Compared without regard to case, so a source already called "Video unito.mp4" is
            // never chosen as the output.
            if (string.Equals(Path.GetFullPath(dest), Path.GetFullPath(source0), StringComparison.OrdinalIgnoreCase))
                dest = FreeName(folder.Path, "Video unito (2)");
            outFile = await folder.CreateFileAsync(Path.GetFileName(dest), CreationCollisionOption.GenerateUniqueName);
        }

        var op = comp.RenderToFileAsync(outFile, MediaTrimmingPreference.Precise, enc);
        // Capped at 99 so that 100 is reported only after the output has passed the check.
        op.Progress = (info, p) => progress(Math.Min(99, p), $"Unisco e codifico il video... {(int)p}%");
        // Cancelling the token cancels the render. Errors thrown by Cancel are ignored.
        using var reg = ct.Register(() => { try { op.Cancel(); } catch { } });

        var reason = await op;
        // A render that reports no failure but gives a bad output, for example one stopped by
        // cancellation, is deleted and reported as cancelled.
        if (reason != TranscodeFailureReason.None || !await VideoCutter.OutputIsGoodAsync(outFile, total))
        {
            try { await outFile.DeleteAsync(); } catch { }
            throw reason != TranscodeFailureReason.None
                ? new InvalidOperationException($"il sistema non riesce a unire questi video ({reason})")
                : new OperationCanceledException();
        }
        progress(100, "Salvato");
        return outFile.Path;
        }
        finally { localCopies.Dispose(); }
    }
}
