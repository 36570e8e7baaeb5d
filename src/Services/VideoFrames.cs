/*
 * Opens the video, takes the frame at time zero or at its duration, and saves it as a JPEG at
 * quality 95 in the video's own folder, adding "_end" to the name for the last frame.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.IO;

namespace NiceExplorer.Services;

/// <summary>Estrae il primo o l'ultimo fotogramma di un video.</summary>
public static class VideoFrames
{
    /// <summary>Salva il primo/l'ultimo fotogramma accanto al video. Restituisce l'immagine salvata.</summary>
    public static async Task<string> SaveAsync(string videoPath, bool last)
    {
        var src = await VideoSource.OpenAsync(videoPath);
        var frame = await src.FrameAsync(last ? src.Duration : TimeSpan.Zero, 0);
        var folder = Path.GetDirectoryName(Path.GetFullPath(videoPath))!;
        var stem = Path.GetFileNameWithoutExtension(videoPath) + (last ? "_end" : "");
        var dest = Path.Combine(folder, stem + ".jpg");
        // The name is chosen before saving: if "clip_end.jpg" exists, it tries "clip_end (2).jpg",
        // then "clip_end (3).jpg", and so on.
        for (int i = 2; File.Exists(dest); i++) dest = Path.Combine(folder, $"{stem} ({i}).jpg");
        // Decoding and JPEG encoding run on a worker thread.
        await Task.Run(() =>
        {
            using var img = Image.Load<Rgba32>(frame);
            img.SaveAsJpeg(dest, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 95 });
        });
        return dest;
    }
}
