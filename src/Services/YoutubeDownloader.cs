using System.IO;
using YoutubeExplode;
using YoutubeExplode.Videos.Streams;

namespace NiceExplorer.Services;

/// <summary>
/// Scarica una canzone o un video da YouTube. L'audio esce come .m4a; il video come .mp4
/// fino a 720p: se non c'e' un formato progressivo all'altezza giusta si scaricano video e
/// audio separati e si uniscono in un MP4 (Mp4Muxer).
/// </summary>
public static class YoutubeDownloader
{
    const int MaxHeight = 720;

    /// <summary>
    /// Replaces every character Windows forbids in file names, trims trailing dots, caps the name
    /// at 120 characters and falls back to "video" when nothing is left.
    /// </summary>
    internal static string SafeName(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        s = s.Trim().TrimEnd('.');
        if (s.Length > 120) s = s[..120].TrimEnd();
        return s.Length == 0 ? "video" : s;
    }

    /// <summary>
    /// Returns "name.ext", then "name (2).ext", "name (3).ext" and so on until the path is free.
    /// The check and the later write are separate steps, so another writer can still take the name
    /// in between.
    /// </summary>
    internal static string UniquePath(string dir, string name, string ext)
    {
        var p = Path.Combine(dir, name + ext);
        int n = 2;
        while (File.Exists(p))
        {
            p = Path.Combine(dir, $"{name} ({n}){ext}"); n++;
        }
        return p;
    }

    /// <summary>Scarica url in destDir e restituisce il percorso del file creato.
    /// progress va da 0 a 100.</summary>
    public static async Task<string> DownloadAsync(string url, bool audioOnly, string destDir,
        Action<string> log, Action<double> progress, CancellationToken ct)
    {
        var yt = new YoutubeClient();
        log("Leggo le informazioni del video...");
        var video = await yt.Videos.GetAsync(url, ct);
        log("Titolo: " + video.Title);
        var manifest = await yt.Videos.Streams.GetManifestAsync(video.Id, ct);
        string name = SafeName(video.Title);

        // L'audio MP4 con il bitrate piu' alto.
        var audio = manifest.GetAudioOnlyStreams()
            .Where(s => s.Container == Container.Mp4)
            .OrderByDescending(s => s.Bitrate)
            .FirstOrDefault();

        // The audio track is written to a temp file and then rewrapped into the .m4a. Download
        // progress maps to 0–90 and the conversion to 90–100; for example p = 0.5 reports 45 and
        // conversion p = 50 reports 95.
        if (audioOnly)
        {
            if (audio == null) throw new InvalidOperationException("Nessuna traccia audio disponibile.");
            string outPath = UniquePath(destDir, name, ".m4a");
            string tmp = Path.Combine(Path.GetTempPath(), "nice-yt-" + Guid.NewGuid().ToString("N") + "-a.mp4");
            try
            {
                log($"Scarico l'audio ({audio.Bitrate})...");
                await yt.Videos.Streams.DownloadAsync(audio, tmp, new Progress<double>(p => progress(p * 90)), ct);
                await Task.Run(() => Mp4Muxer.Convert(tmp, outPath, p => progress(90 + p / 10)), ct);
                return outPath;
            }
            catch
            {
                // Removes a partial .m4a when the download or the conversion fails or is
                // cancelled; the temp file is cleared in finally.
                try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
                throw;
            }
            finally
            {
                try { File.Delete(tmp); } catch { }
            }
        }

        // 1) Il formato progressivo (video+audio) MP4 piu' alto fino a 720p: niente merge.
        var progressive = manifest.GetMuxedStreams()
            .Where(s => s.Container == Container.Mp4 && s.VideoQuality.MaxHeight <= MaxHeight)
            .OrderByDescending(s => s.VideoQuality.MaxHeight)
            .FirstOrDefault();

        // 2) Il video-only H.264 piu' alto fino a 720p, da unire all'audio in MP4
        //    (solo container, senza ricodifica).
        var videoOnly = manifest.GetVideoOnlyStreams()
            .Where(s => s.Container == Container.Mp4 && s.VideoCodec.StartsWith("avc1")
                        && s.VideoQuality.MaxHeight <= MaxHeight)
            .OrderByDescending(s => s.VideoQuality.MaxHeight)
            .ThenByDescending(s => s.Bitrate)
            .FirstOrDefault();

        // Falls back to the progressive stream when no H.264 video-only or MP4 audio stream
        // exists, or when the progressive one is at least as tall. That case needs no merge.
        if (videoOnly == null || audio == null
            || (progressive != null && progressive.VideoQuality.MaxHeight >= videoOnly.VideoQuality.MaxHeight))
        {
            // The progressive download writes straight to the final path, so a failure here can
            // leave a partial .mp4 behind.
            if (progressive == null) throw new InvalidOperationException("Nessun formato video disponibile fino a 720p.");
            string outPath = UniquePath(destDir, name, ".mp4");
            log($"Scarico il video ({progressive.VideoQuality.Label})...");
            await yt.Videos.Streams.DownloadAsync(progressive, outPath,
                new Progress<double>(p => progress(p * 100)), ct);
            return outPath;
        }

        // Each temp file gets its own GUID, so parallel downloads never share a temp path.
        string tmpV = Path.Combine(Path.GetTempPath(), "nice-yt-" + Guid.NewGuid().ToString("N") + "-v.mp4");
        string tmpA = Path.Combine(Path.GetTempPath(), "nice-yt-" + Guid.NewGuid().ToString("N") + "-a.mp4");
        string final = UniquePath(destDir, name, ".mp4");
        try
        {
            // Avanzamento proporzionale alla dimensione dei due flussi.
            long vSize = videoOnly.Size.Bytes, aSize = audio.Size.Bytes;
            // Max(1, …) prevents division by zero when both reported sizes are 0.
            long total = Math.Max(1, vSize + aSize);

            log($"Scarico il video ({videoOnly.VideoQuality.Label})...");
            // Progress is weighted by bytes. With 90 MB of video and 10 MB of audio, the video
            // covers 0–81 and the audio 81–90.
            await yt.Videos.Streams.DownloadAsync(videoOnly, tmpV,
                new Progress<double>(p => progress(p * vSize * 90 / total)), ct);
            log("Scarico l'audio...");
            await yt.Videos.Streams.DownloadAsync(audio, tmpA,
                new Progress<double>(p => progress((vSize + p * aSize) * 90 / total)), ct);
            log("Unisco video e audio...");
            // Merging runs on the thread pool; the token only stops it before it starts, and Merge
            // gets no token.
            await Task.Run(() =>
                Mp4Muxer.Merge(tmpV, tmpA, final, p => progress(90 + p / 10)), ct);
            return final;
        }
        catch
        {
            try { if (File.Exists(final)) File.Delete(final); } catch { }   // niente file a meta'
            throw;
        }
        finally
        {
            try { File.Delete(tmpV); } catch { }
            try { File.Delete(tmpA); } catch { }
        }
    }
}
