/*
 * Runs the GIF pipeline in memory. VideoCensor.Apply mosaics each frame in place according to that
 * frame's time, and GifMaker.Compose builds an animation from the frames and a rate. The encoded
 * bytes are then decoded again to check the delays and the looping. The second test requires
 * GifMaker.CreateAsync to reject an over-long span before doing any work.
 */
using NiceExplorer.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NiceExplorer.Tests;

public class GifTests
{
    // Every pixel its own colour, shifted per frame.
    private static Image<Rgba32> Frame(int w, int h, int shift)
    {
        var img = new Image<Rgba32>(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                img[x, y] = new Rgba32((byte)(x * 6 + shift), (byte)(y * 8), (byte)(x * y + shift), 255);
        return img;
    }

    // The censor box mosaics only its rectangle on the frame where it is active; the GIF gets the fps' delays and loops.
    [Fact]
    public void CensoredFramesComposeIntoALoopingGifWithTheFpsDelays()
    {
        const double fps = 30;
        // At 30 fps the frames fall at 0, 0.033 and 0.067 s, so only frame 0 lies inside the box's
        // 0 to 0.02 s window.
        var box = new CensorBox { X = 0.25, Y = 0.25, W = 0.5, H = 0.5, Start = 0, End = 0.02, Level = 3 };
        var frames = Enumerable.Range(0, 3).Select(i => Frame(40, 30, i * 20)).ToList();
        try
        {
            for (int i = 0; i < frames.Count; i++) VideoCensor.Apply(frames[i], new[] { box }, i / fps);

            var r = VideoCensor.PixelRect(box, 40, 30);
            using (var plain = Frame(40, 30, 0))
            {
                var inside = new HashSet<Rgba32>();
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                        if (r.Contains(x, y)) inside.Add(frames[0][x, y]);
                        else Assert.Equal(plain[x, y], frames[0][x, y]);
                Assert.InRange(inside.Count, 1, 9);
            }
            using (var second = Frame(40, 30, 20))
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                        Assert.Equal(second[x, y], frames[1][x, y]);

            var gif = GifMaker.Compose(frames, fps);
            using var ms = new MemoryStream();
            gif.SaveAsGif(ms, GifMaker.EncoderFor(80));
            ms.Position = 0;
            using var back = Image.Load<Rgba32>(ms);
            // Three frames at 30 fps last 0.1 s, ten hundredths. The expected 3, 4, 3 each round
            // 3.33 yet add up to exactly 10. A RepeatCount of 0 is GIF's endless loop.
            Assert.Equal(new[] { 3, 4, 3 }, Enumerable.Range(0, back.Frames.Count).Select(i => back.Frames[i].Metadata.GetGifMetadata().FrameDelay));
            Assert.Equal(0, back.Metadata.GetGifMetadata().RepeatCount);
        }
        finally
        {
            foreach (var f in frames) f.Dispose();
        }
    }

    // A span that needs more than MaxFrames frames is refused before any frame is read or file written.
    [Fact]
    public async Task TooManyFramesIsRefused()
    {
        string dest = Path.Combine(Path.GetTempPath(), $"ne-gif-{Guid.NewGuid():N}.gif");
        var src = new VideoSource { Width = 40, Height = 30 };
        // Only the source's size is set, so the refusal has to come before any frame would be
        // read.
        await Assert.ThrowsAsync<InvalidOperationException>(() => GifMaker.CreateAsync(src, TimeSpan.Zero,
            TimeSpan.FromSeconds(61), 10, 40, 50, dest, (_, _) => { }, CancellationToken.None));
        Assert.False(File.Exists(dest));
    }
}
