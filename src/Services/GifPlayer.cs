using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Processing;

namespace NiceExplorer.Services;

// GIF animation decoded with ImageSharp; WPF does not animate GIFs on its own.

public sealed class GifAnimation
{
    public BitmapSource[] Frames = Array.Empty<BitmapSource>();
    public int[] DelaysMs = Array.Empty<int>();
    public int Width, Height;
}

public static class GifPlayer
{
    public static bool IsGif(string path) => string.Equals(Path.GetExtension(path), ".gif", StringComparison.OrdinalIgnoreCase);

    // BGRA8 pixel data straight into a WPF BitmapSource
    private static BitmapSource ToBitmap(Image<SixLabors.ImageSharp.PixelFormats.Bgra32> img, int index)
    {
        int w = img.Width, h = img.Height;
        byte[] px = new byte[w * h * 4];
        img.Frames[index].CopyPixelDataTo(px);
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        bmp.Freeze();
        return bmp;
    }

    // a decoding configuration whose GIF decoder stops after the first max frames
    static Configuration Frames(uint max)
    {
        var c = Configuration.Default.Clone();
        c.ImageFormatsManager.SetDecoder(SixLabors.ImageSharp.Formats.Gif.GifFormat.Instance,
            new SixLabors.ImageSharp.Formats.Gif.GifDecoder { MaxFrames = max });
        return c;
    }

    // still of frame 0 only (MaxFrames = 1); the animation itself is loaded separately
    public static async Task<BitmapSource?> FirstFrameAsync(string path, int maxDim, CancellationToken ct)
    {
        // Any failure returns null, including cancellation during decoding; this differs from
        // LoadAsync, which rethrows it.
        return await Task.Run(async () =>
        {
            try
            {
                using var img = await Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Bgra32>(
                    Frames(1), path, ct);
                Shrink(img, maxDim, frames: 1);
                return ToBitmap(img, 0);
            }
            catch { return null; }
        }, ct);
    }

    // null for non-animated or unreadable files; the number of decoded frames is capped so the raw
    // source frames (width*height*4 each) stay within SourceBudgetBytes
    public static Task<GifAnimation?> LoadAsync(string path, int maxDim, CancellationToken ct)
        => Task.Run(async () =>
        {
            try
            {
                var info = await Image.IdentifyAsync(path, ct);
                // Identify reads the size only; still images are rejected once decoded (n < 2).
                if (info == null) return null;

                long src = (long)info.Width * info.Height * 4;                    // bytes per source frame
                // Example: a 1000×1000 frame needs 4,000,000 bytes, so at most 314 frames are kept
                // (1,258,291,200 / 4,000,000). At least 2 are always requested, even for very
                // large frames.
                int keep = (int)Math.Max(2, Math.Min(int.MaxValue, SourceBudgetBytes / Math.Max(1, src)));
                ct.ThrowIfCancellationRequested();
                using var img = await Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Bgra32>(
                    Frames((uint)keep), path, ct);
                // The decoded count can be lower than the identified count, so n is taken from the
                // image.
                int n = img.Frames.Count;
                if (n < 2) return null;

                var delays = new int[n];
                for (int i = 0; i < n; i++)
                {
                    var d = img.Frames[i].Metadata.GetGifMetadata().FrameDelay;  // centisecs (1/100 s)
                    // Example: a delay of 5 gives 50 ms.
                    delays[i] = d <= 1 ? 100 : d * 10;                          // 0/1 treated as 100 ms
                }
                ct.ThrowIfCancellationRequested();
                Shrink(img, maxDim, n);

                var frames = new BitmapSource[n];
                for (int i = 0; i < n; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    frames[i] = ToBitmap(img, i);
                }
                return new GifAnimation { Frames = frames, DelaysMs = delays, Width = img.Width, Height = img.Height };
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }, ct);

    // caps total RAM across frames: pixel area per frame scales as 1/N so width*height*N*4 stays
    // under MemoryBudgetBytes, and maxDim still bounds the longer side
    private static void Shrink(Image<SixLabors.ImageSharp.PixelFormats.Bgra32> img, int maxDim, int frames)
    {
        // Example: maxDim 800 with 1600×1200 and 300 frames. The size cap gives s = 0.5, and the
        // per-frame budget of 349,525 pixels gives s ≈ 0.427, so the result is 683×512.
        double s = Math.Min(1.0, (double)maxDim / Math.Max(img.Width, img.Height));
        double frameBudget = MemoryBudgetBytes / 4.0 / Math.Max(1, frames);
        s = Math.Min(s, Math.Sqrt(frameBudget / ((double)img.Width * img.Height)));
        // Scales that are nearly 1 are skipped to avoid resampling for no visible change.
        if (s >= 0.999) return;
        // Each side is kept at least 2 pixels.
        int nw = Math.Max(2, (int)Math.Round(img.Width * s)), nh = Math.Max(2, (int)Math.Round(img.Height * s));
        img.Mutate(c => c.Resize(nw, nh));
    }

    private const long MemoryBudgetBytes = 400L << 20;                        // ~400 MB shown pixels
    private const long SourceBudgetBytes = 1200L << 20;                       // ~1.2 GB raw source frames
}

// Plays a GifAnimation on an Image control; each controller carries its own DispatcherTimer.
public sealed class GifController
{
    private readonly System.Windows.Controls.Image target;
    private readonly DispatcherTimer timer = new();
    private GifAnimation? anim;
    private int index;
    public bool Paused { get; private set; }

    public GifController(System.Windows.Controls.Image target)
    {
        this.target = target;
        timer.Tick += (_, _) => Advance();
    }

    public bool Active => anim != null;

    /// <summary>
    /// Expects at least one frame and one delay; LoadAsync only returns animations with two or
    /// more.
    /// </summary>
    public void Play(GifAnimation a)
    {
        timer.Stop();
        anim = a;
        index = 0;
        Paused = false;
        target.Source = a.Frames[0];
        timer.Interval = TimeSpan.FromMilliseconds(a.DelaysMs[0]);
        timer.Start();
    }

    /// <summary>
    /// The Image keeps showing the last displayed frame, because Source is not cleared.
    /// </summary>
    public void Stop()
    {
        timer.Stop();
        anim = null;
        Paused = false;
    }

    public bool Toggle()
    {
        if (anim == null) return false;
        Paused = !Paused;
        if (Paused) timer.Stop();
        else { timer.Interval = TimeSpan.FromMilliseconds(anim.DelaysMs[index]); timer.Start(); }
        return Paused;
    }

    private void Advance()
    {
        if (anim == null) { timer.Stop(); return; }
        // Wraps to frame 0 after the last frame. The new interval applies from the next tick.
        index = (index + 1) % anim.Frames.Length;
        target.Source = anim.Frames[index];
        timer.Interval = TimeSpan.FromMilliseconds(anim.DelaysMs[index]);
    }
}
