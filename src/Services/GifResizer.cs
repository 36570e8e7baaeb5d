using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NiceExplorer.Services;

/// <summary>A smaller copy of an animated GIF, beside the original, with the same timing and looping.</summary>
public static class GifResizer
{
    /// <summary>
    /// Scales every frame by factor and writes "name WxH.gif" (numbered if taken) in the same folder;
    /// progress gets a percentage and a message. Returns the new file.
    /// </summary>
    public static Task<string> ResizeAsync(string path, double factor, Action<double, string>? progress = null,
                                           CancellationToken ct = default)
        => Task.Run(async () =>
        {
            progress?.Invoke(0, "Leggo la GIF...");
            using var src = await Image.LoadAsync<Rgba32>(path, ct);
            int w = Math.Max(1, (int)Math.Round(src.Width * factor)), h = Math.Max(1, (int)Math.Round(src.Height * factor));
            int n = src.Frames.Count;
            Image<Rgba32>? dst = null;
            try
            {
                for (int i = 0; i < n; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var frame = src.Frames.CloneFrame(i);
                    frame.Mutate(c => c.Resize(w, h));
                    if (dst == null) dst = frame;
                    else { dst.Frames.AddFrame(frame.Frames.RootFrame); frame.Dispose(); }
                    var meta = dst.Frames[i].Metadata.GetGifMetadata();
                    meta.FrameDelay = src.Frames[i].Metadata.GetGifMetadata().FrameDelay;
                    // The decoder gives every frame as the whole picture, so each one replaces the last.
                    meta.DisposalMethod = GifDisposalMethod.RestoreToBackground;
                    progress?.Invoke((i + 1) * 90.0 / n, $"Riduco i fotogrammi... {i + 1}/{n}");
                }
                dst!.Metadata.GetGifMetadata().RepeatCount = src.Metadata.GetGifMetadata().RepeatCount;
                return await SaveAsync(dst, path, w, h, progress, ct);
            }
            finally { dst?.Dispose(); }
        }, ct);

    private static async Task<string> SaveAsync(Image<Rgba32> gif, string path, int w, int h,
                                                Action<double, string>? progress, CancellationToken ct)
    {
        string target = GifMaker.FreeName(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)} {w}x{h}");
        progress?.Invoke(92, "Salvo la GIF...");
        try { await gif.SaveAsGifAsync(target, GifMaker.EncoderFor(100), ct); }
        catch { try { File.Delete(target); } catch { } throw; }
        progress?.Invoke(100, "Fatto");
        return target;
    }
}
