/*
 * Checks the PNG decoder that shrinks an image while it reads it. Each test writes a 40×20 image
 * with ImageSharp into its own temp folder, decodes it to a smaller width, and checks the BGRA
 * pixels, the size callback and the row callback. Interlaced files and missing files give null
 * instead of an exception.
 */
using NiceExplorer.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NiceExplorer.Tests;

public class PngProgressiveTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-png").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // Left half opaque red, right half blue at alpha 0 (or opaque blue where the format has no alpha).
    private string Write(PngColorType type, PngBitDepth depth, bool interlace = false)
    {
        using var img = new Image<Rgba32>(40, 20);
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 40; x++)
                img[x, y] = x < 20 ? new Rgba32(255, 0, 0, 255) : new Rgba32(0, 0, 255, type is PngColorType.RgbWithAlpha or PngColorType.Palette ? (byte)0 : (byte)255);
        // The name holds the type, the depth and the interlace flag, so each variant gets its own
        // file in the shared folder.
        string path = Path.Combine(dir, $"{type}{depth}{interlace}.png");
        img.SaveAsPng(path, new PngEncoder { ColorType = type, BitDepth = depth, InterlaceMethod = interlace ? PngInterlaceMode.Adam7 : PngInterlaceMode.None });
        return path;
    }

    [Theory]
    [InlineData(PngColorType.Rgb, PngBitDepth.Bit8)]
    [InlineData(PngColorType.Rgb, PngBitDepth.Bit16)]
    [InlineData(PngColorType.RgbWithAlpha, PngBitDepth.Bit8)]
    [InlineData(PngColorType.Palette, PngBitDepth.Bit8)]
    public void ShrinksEachHalfToItsOwnColour(PngColorType type, PngBitDepth depth)
    {
        (int w, int h) size = default;
        int rowsSeen = 0;
        // A width of 10 is a quarter of 40, so the output is 10×5: the size callback gets (10, 5)
        // and the row callbacks add up to all 5 rows.
        var res = PngProgressive.Decode(Write(type, depth), 10, CancellationToken.None,
            (w, h) => size = (w, h), (buf, stride, y0, rows) => rowsSeen += rows);
        Assert.NotNull(res);
        Assert.Equal((10, 5), size);
        Assert.Equal(5, rowsSeen);
        Assert.Equal((40, 20, 10, 5), (res!.SrcWidth, res.SrcHeight, res.OutWidth, res.OutHeight));
        var left = res.Pixels.AsSpan(0, 4).ToArray();                     // BGRA
        // Pixel 9, at bytes 36..39, is the last pixel of the first row and comes from the right
        // half. Opaque blue reads 255,0,0,255 in BGRA; where the source alpha is 0, every byte is
        // expected to be 0.
        var right = res.Pixels.AsSpan(9 * 4, 4).ToArray();
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, left);
        Assert.Equal(type == PngColorType.Rgb ? new byte[] { 255, 0, 0, 255 } : new byte[] { 0, 0, 0, 0 }, right);
    }

    [Fact]
    public void GreyIsSpreadOnTheThreeChannelsAndInterlacedFallsBack()
    {
        var res = PngProgressive.Decode(Write(PngColorType.Grayscale, PngBitDepth.Bit8), 40, CancellationToken.None, null, null);
        Assert.NotNull(res);
        var p = res!.Pixels;
        Assert.True(p[0] == p[1] && p[1] == p[2] && p[3] == 255);
        Assert.Null(PngProgressive.Decode(Write(PngColorType.Rgb, PngBitDepth.Bit8, interlace: true), 10, CancellationToken.None, null, null));
        Assert.Null(PngProgressive.Decode(Path.Combine(dir, "missing.png"), 10, CancellationToken.None, null, null));
    }
}
