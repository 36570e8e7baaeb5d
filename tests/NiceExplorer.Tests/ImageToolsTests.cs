/*
 * Checks image services on BGRA byte arrays and files: ImageEdit's geometry, histograms, lookup
 * tables and saving, AiTiles stitching model output over overlapping tiles, tile and memory
 * arithmetic, GifResizer, and RawDecoder sessions on a DNG assembled byte by byte. xUnit builds a
 * new instance per test, so each test gets its own temporary folder, which Dispose deletes with
 * its contents.
 */
using System.Text;
using NiceExplorer.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NiceExplorer.Tests;

public class ImageToolsTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-img").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // w x h BGRA pixels whose blue byte is the pixel's index, so every move can be traced.
    private static byte[] Numbered(int w, int h)
    {
        var px = new byte[w * h * 4];
        // Indexes past 255 wrap in the byte casts, so on large images blue and green repeat. Red
        // stays 0 and alpha is opaque.
        for (int i = 0; i < w * h; i++) { px[i * 4] = (byte)i; px[i * 4 + 1] = (byte)(i * 7); px[i * 4 + 3] = 255; }
        return px;
    }

    private static int[] Blue(byte[] px) => Enumerable.Range(0, px.Length / 4).Select(i => (int)px[i * 4]).ToArray();

    [Fact]
    public void GeometryEditsMovePixelsWhereExpected()
    {
        // 3 x 2:  0 1 2
        //         3 4 5
        var px = Numbered(3, 2);
        // Clockwise, the top row of the 2 x 3 result is the left column read bottom up (3, 0).
        // Counter-clockwise, it is the right column read top down (2, 5).
        Assert.Equal(new[] { 3, 0, 4, 1, 5, 2 }, Blue(ImageEdit.Rotate90Px(px, 3, 2, cw: true)));
        Assert.Equal(new[] { 2, 5, 1, 4, 0, 3 }, Blue(ImageEdit.Rotate90Px(px, 3, 2, cw: false)));
        Assert.Equal(new[] { 5, 4, 3, 2, 1, 0 }, Blue(ImageEdit.Rotate180Px(px)));
        Assert.Equal(new[] { 2, 1, 0, 5, 4, 3 }, Blue(ImageEdit.FlipHPx(px, 3, 2)));
        Assert.Equal(new[] { 3, 4, 5, 0, 1, 2 }, Blue(ImageEdit.FlipVPx(px, 3, 2)));
        Assert.Equal(new[] { 4, 5 }, Blue(ImageEdit.CropPx(px, 3, 1, 1, 2, 1)));
        // Whole pixels move: the green byte follows its blue one.
        Assert.Equal(5 * 7, ImageEdit.Rotate180Px(px)[1]);
    }

    [Fact]
    public void HistogramsCountLuminanceAndEachChannel()
    {
        // one pure red pixel and one white pixel (BGRA)
        var hist = ImageEdit.Histograms(new byte[] { 0, 0, 255, 255, 255, 255, 255, 255 });
        // The table order follows from these checks. hist[0] is luminance, with red at 76 and
        // white at 255. hist[1] is red (255 in both pixels), hist[2] is green and hist[3] is blue
        // (each 0 in the red pixel). Each pixel counts once per table.
        Assert.Equal(1, hist[0][76]);   // 0.299 * 255
        Assert.Equal(1, hist[0][255]);
        Assert.Equal(2, hist[1][255]);
        Assert.Equal(1, hist[2][0]);
        Assert.Equal(1, hist[3][0]);
        Assert.Equal(2, hist[3].Sum());
    }

    [Fact]
    public void LutsMapEachColourByteAndKeepAlpha()
    {
        var px = new byte[] { 10, 20, 30, 40 };
        byte[] Table(int add) => Enumerable.Range(0, 256).Select(v => (byte)Math.Min(255, v + add)).ToArray();
        // Traced from 10, 20, 30, 40: blue gains 1, green 2 and red 3. So the tables are taken as
        // red, green, blue against the BGRA byte order, and alpha 40 is untouched.
        ImageEdit.ApplyLuts(px, Table(3), Table(2), Table(1));
        Assert.Equal(new byte[] { 11, 22, 33, 40 }, px);
    }

    [Fact]
    public void SaveWritesTheFormatItsExtensionNames()
    {
        // The format comes from the extension regardless of case, and an extension CanSave rejects
        // makes SavePx throw NotSupportedException.
        Assert.True(ImageEdit.CanSave("a.WEBP"));
        Assert.False(ImageEdit.CanSave("a.heic"));
        var px = Numbered(4, 3);
        string png = Path.Combine(dir, "x.png");
        ImageEdit.SavePx(png, px, 4, 3);
        using var back = Image.Load<Bgra32>(png, out var fmt);
        Assert.Equal("PNG", fmt.Name);
        var got = new byte[px.Length];
        back.CopyPixelDataTo(got);
        Assert.Equal(px, got);
        Assert.Throws<NotSupportedException>(() => ImageEdit.SavePx(Path.Combine(dir, "x.heic"), px, 4, 3));
    }

    [Fact]
    public void TilesStitchTheModelOutputWithoutSeams()
    {
        // A stand-in model that enlarges 4x by repeating pixels: through tiles of 16 with 4 px of
        // margin and a 2x reduction, the result must equal the source repeated 2x everywhere.
        const int w = 50, h = 37, t = 16;
        var px = Numbered(w, h);
        // Red and alpha are rewritten with varied values. The model below sees three planes only,
        // so alpha matching the source shows that AiTiles scales that channel itself.
        for (int i = 0; i < w * h; i++) { px[i * 4 + 2] = (byte)(i / 3); px[i * 4 + 3] = (byte)(i % 200); }
        // Reads three planes of n x n and writes three of 4n x 4n, each output pixel copying input
        // pixel (x / 4, y / 4) of its plane.
        float[] Nearest4(float[] input, int n)
        {
            var o = new float[3 * n * 4 * n * 4];
            for (int p = 0; p < 3; p++)
                for (int y = 0; y < n * 4; y++)
                    for (int x = 0; x < n * 4; x++)
                        o[p * n * n * 16 + y * n * 4 + x] = input[p * n * n + y / 4 * n + x / 4];
            return o;
        }
        var reports = new List<double>();
        var result = AiTiles.Run(px, w, h, t, 4, 4, 2, Nearest4, new SyncProgress(reports.Add), CancellationToken.None);
        // The net enlargement is 2, so result pixel (7, 5) must equal source pixel (3, 2). A
        // misplaced tile or margin would break this at a tile edge.
        for (int y = 0; y < h * 2; y++)
            for (int x = 0; x < w * 2; x++)
                for (int c = 0; c < 4; c++)
                    Assert.Equal(px[((y / 2) * w + x / 2) * 4 + c], result[(y * w * 2 + x) * 4 + c]);
        // Why 7 and 5: 50 / 8 = 6.25 and 37 / 8 = 4.6, each rounded up. Progress reports once per
        // tile, and the last report is 1.0.
        Assert.Equal(AiTiles.Count(w, h, t, 4), reports.Count);   // 7 x 5 tiles of an 8 px core
        Assert.Equal(35, reports.Count);
        Assert.Equal(1.0, reports[^1]);
    }

    [Fact]
    public void TileCountsAndMemoryLimit()
    {
        // SCUNet tiles of 256 keep a 224 px core: 1000 x 500 needs 5 x 3 of them.
        Assert.Equal(15, Denoiser.TileCount(1000, 500));
        Assert.Equal(1, Denoiser.TileCount(224, 224));
        // 3200 x 2400 x 4 x 4 is about 123 MB, while the 40000 x 40000 case below comes to 25.6
        // billion bytes.
        Assert.True(Upscaler.FitsInMemory(800, 600, 4));
        // 40000 x 40000 x 4 x 4 bytes cannot be one array.
        Assert.False(Upscaler.FitsInMemory(10000, 10000, 4));
    }

    /// <summary>
    /// Progress&lt;T&gt; posts each report to a captured context or the thread pool, so reports
    /// could still be pending when Run returns. This class calls the callback inline instead.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    [Fact]
    public async Task GifResizeKeepsFramesDelaysAndLooping()
    {
        string src = Path.Combine(dir, "anim.gif");
        using (var gif = new Image<Rgba32>(40, 30, new Rgba32(255, 0, 0)))
        {
            // The second and third frames are solid green and blue. The resize has to keep the
            // delays 10, 20, 30 and the repeat count of 3.
            gif.Frames.AddFrame(new Image<Rgba32>(40, 30, new Rgba32(0, 255, 0)).Frames.RootFrame);
            gif.Frames.AddFrame(new Image<Rgba32>(40, 30, new Rgba32(0, 0, 255)).Frames.RootFrame);
            for (int i = 0; i < 3; i++) gif.Frames[i].Metadata.GetGifMetadata().FrameDelay = 10 * (i + 1);
            gif.Metadata.GetGifMetadata().RepeatCount = 3;
            gif.SaveAsGif(src);
        }
        var steps = new List<double>();
        string made = await GifResizer.ResizeAsync(src, 0.5, (p, _) => steps.Add(p));

        // The new file sits beside the source, named with its scaled size: 40 x 30 at 0.5 gives 20
        // x 15.
        Assert.Equal(Path.Combine(dir, "anim 20x15.gif"), made);
        using var back = Image.Load<Rgba32>(made);
        Assert.Equal((20, 15), (back.Width, back.Height));
        Assert.Equal(3, back.Frames.Count);
        Assert.Equal(new[] { 10, 20, 30 }, Enumerable.Range(0, 3).Select(i => back.Frames[i].Metadata.GetGifMetadata().FrameDelay));
        Assert.Equal(3, back.Metadata.GetGifMetadata().RepeatCount);
        // A blue centre pixel in the third frame shows the frames keep their order. The last
        // progress value shows a 0 to 100 scale.
        Assert.Equal(new Rgba32(0, 0, 255), back.Frames[2][10, 7]);
        Assert.Equal(100, steps[^1]);
        // A second copy of the same size does not overwrite the first.
        Assert.Equal(Path.Combine(dir, "anim 20x15 (2).gif"), await GifResizer.ResizeAsync(src, 0.5));
    }

    [Fact]
    public void RawSessionDevelopsExposesAndSaves()
    {
        string dng = Path.Combine(dir, "shot.dng");
        File.WriteAllBytes(dng, Dng(64, 48));
        Assert.True(RawDecoder.IsRaw(".DNG"));

        var s = RawDecoder.Session.Open(dng, reportWhiteBalance: false);
        Assert.Equal(("Test", "Cam", 64, 48), (s.Info.Make, s.Info.Model, s.Info.Width, s.Info.Height));
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), s.Info.Taken);
        var (px, w, h) = s.Develop(0, 0, 0);
        Assert.Equal((64, 48), (w, h));
        // Magick.NET's bundled LibRaw reads this hand-made strip as other values than a system
        // LibRaw does, so the colours are not checked; the exposure must still darken the whole.
        var (dark, _, _) = s.Develop(-2, 0, 0);
        Assert.True(dark.Average(b => (double)b) < px.Average(b => (double)b) - 20);
        // A last argument of 32 gives a result 32 pixels wide at the 4:3 aspect, so 32 x 24 with
        // four bytes per pixel.
        var (small, sw, sh) = s.Develop(0, 0.25, 32);
        Assert.Equal((32, 24, 32 * 24 * 4), (sw, sh, small.Length));

        var msgs = new List<string>();
        // With no folder, the JPEG goes next to the raw file. Given that same folder while
        // shot.jpg exists, the next save becomes shot (2).jpg.
        string jpg = s.SaveFull("jpg", 90, 0, 0.25, null, msgs.Add);
        Assert.Equal(Path.Combine(dir, "shot.jpg"), jpg);
        Assert.Equal((64, 48), Image.Identify(jpg) is { } i ? (i.Width, i.Height) : default);
        Assert.Equal(Path.Combine(dir, "shot (2).jpg"), s.SaveFull("jpg", 90, 0, 0, dir, msgs.Add));
        Assert.NotEmpty(msgs);
    }

    [Fact]
    public void RawToneCurve()
    {
        var flat = RawDecoder.Session.Curve(0, 0);
        Assert.Equal(Enumerable.Range(0, 256).Select(v => (byte)v), flat);
        // One stop more doubles linear light: sRGB 128 (21.6%) goes to 43.2%, that is sRGB 176.
        Assert.Equal(176, RawDecoder.Session.Curve(1, 0)[128]);
        // A positive second argument bends the curve into an S, with darker shadows, brighter
        // highlights and 128 fixed. A negative one does the reverse.
        var s = RawDecoder.Session.Curve(0, 1);
        var inv = RawDecoder.Session.Curve(0, -1);
        Assert.True(s[64] < 64 && s[192] > 192 && s[128] == 128);
        Assert.True(inv[64] > 64 && inv[192] < 192);
    }

    /// <summary>
    /// A minimal DNG: one uncompressed 16-bit RGGB strip, red on the left half and blue on the
    /// right (as a system LibRaw develops it), with make, model and date.
    /// </summary>
    private static byte[] Dng(int w, int h)
    {
        // Kept sorted because TIFF requires a directory's entries in ascending tag order.
        var tags = new SortedDictionary<ushort, (ushort type, uint count, byte[] data)>();
        byte[] U16(params int[] v) => v.SelectMany(x => BitConverter.GetBytes((ushort)x)).ToArray();
        byte[] U32(uint v) => BitConverter.GetBytes(v);
        byte[] Text(string s) => Encoding.ASCII.GetBytes(s + "\0");
        byte[] Rat(params int[] v) => v.SelectMany(x => BitConverter.GetBytes(x).Concat(BitConverter.GetBytes(1))).ToArray();
        // The count is the number of values: the data length divided by one value's size, which is
        // 8 for a rational written as the number over 1.
        void Tag(ushort id, ushort type, byte[] data, int unit) => tags[id] = (type, (uint)(data.Length / unit), data);
        Tag(254, 4, U32(0), 4); Tag(256, 4, U32((uint)w), 4); Tag(257, 4, U32((uint)h), 4);
        Tag(258, 3, U16(16), 2); Tag(259, 3, U16(1), 2); Tag(262, 3, U16(32803), 2);
        Tag(271, 2, Text("Test"), 1); Tag(272, 2, Text("Cam"), 1); Tag(273, 4, U32(0), 4);
        Tag(274, 3, U16(1), 2); Tag(277, 3, U16(1), 2); Tag(278, 4, U32((uint)h), 4);
        Tag(279, 4, U32((uint)(w * h * 2)), 4); Tag(284, 3, U16(1), 2);
        Tag(306, 2, Text("2024:05:06 07:08:09"), 1); Tag(33421, 3, U16(2, 2), 2);
        Tag(33422, 1, new byte[] { 0, 1, 1, 2 }, 1); Tag(50706, 1, new byte[] { 1, 4, 0, 0 }, 1);
        Tag(50708, 2, Text("Test Cam"), 1); Tag(50717, 4, U32(65535), 4);
        Tag(50721, 10, Rat(1, 0, 0, 0, 1, 0, 0, 0, 1), 8); Tag(50728, 5, Rat(1, 1, 1), 8);
        // This is the first free byte after the 8-byte header, the 2-byte entry count, 12 bytes
        // per entry and the 4-byte next-directory offset. With 22 tags that gives 8 + 2 + 264 + 4
        // = 278.
        int extraAt = 8 + 2 + tags.Count * 12 + 4;
        var extra = new MemoryStream();
        var ifd = new MemoryStream();
        var iw = new BinaryWriter(ifd);
        iw.Write((ushort)tags.Count);
        // Values longer than 4 bytes go after the directory, each padded to an even length. Here
        // that is 6 + 20 + 10 + 72 + 24 = 132 bytes, so the pixel strip starts at 410.
        int stripAt = extraAt + tags.Values.Where(t => t.data.Length > 4).Sum(t => (t.data.Length + 1) & ~1);
        foreach (var (id, (type, count, data)) in tags)
        {
            iw.Write(id); iw.Write(type); iw.Write(count);
            // The strip-offset entry alone gets stripAt. Other values of up to 4 bytes sit in the
            // entry itself, zero-filled to 4 bytes.
            if (id == 273) iw.Write((uint)stripAt);
            else if (data.Length <= 4) iw.Write(data.Concat(new byte[4 - data.Length]).ToArray());
            else
            {
                iw.Write((uint)(extraAt + extra.Length));
                extra.Write(data);
                if (data.Length % 2 == 1) extra.WriteByte(0);
            }
        }
        iw.Write(0u);
        var file = new MemoryStream();
        var fw = new BinaryWriter(file);
        fw.Write("II*\0"u8.ToArray()); fw.Write(8u);
        fw.Write(ifd.ToArray()); fw.Write(extra.ToArray());
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool red = x < w / 2;
                int site = y % 2 * 2 + x % 2;   // 0 R, 1 and 2 G, 3 B
                // Left of centre, red sites read 40000 and blue sites 4000. Right of centre the
                // two swap, and every green site reads 8000.
                fw.Write((ushort)(site == 0 ? (red ? 40000 : 4000) : site == 3 ? (red ? 4000 : 40000) : 8000));
            }
        return file.ToArray();
    }
}
