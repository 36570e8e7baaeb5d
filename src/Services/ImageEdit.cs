using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using Bgra32 = SixLabors.ImageSharp.PixelFormats.Bgra32;

namespace NiceExplorer.Services;

/// <summary>
/// Pixel work of the image viewer's tools. Every edit runs on straight BGRA bytes (stride w*4);
/// the BitmapSource forms convert in and out, and return frozen 96 DPI bitmaps.
/// </summary>
public static class ImageEdit
{
    public static BitmapSource ToBgra(BitmapSource src)
    {
        if (src.Format == PixelFormats.Bgra32) return src;
        var c = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        c.Freeze();
        return c;
    }

    /// <summary>The BGRA bytes of the bitmap, rows packed at w*4.</summary>
    public static byte[] Pixels(BitmapSource src)
    {
        src = ToBgra(src);
        var px = new byte[src.PixelWidth * src.PixelHeight * 4];
        src.CopyPixels(px, src.PixelWidth * 4, 0);
        return px;
    }

    public static BitmapSource FromPixels(byte[] px, int w, int h)
    {
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>True when the file's own format can be written back (by its extension).</summary>
    public static bool CanSave(string path) => FormatOf(path) != null;

    /// <summary>Writes the bitmap in the format its extension names.</summary>
    public static void Save(string path, BitmapSource bmp)
    {
        var src = ToBgra(bmp);
        SavePx(path, Pixels(src), src.PixelWidth, src.PixelHeight);
    }

    internal static void SavePx(string path, byte[] px, int w, int h)
    {
        var fmt = FormatOf(path) ?? throw new NotSupportedException(
            "Il formato " + Path.GetExtension(path) + " non si puo' salvare.");
        using var img = Image.LoadPixelData<Bgra32>(px, w, h);
        // JPEG gets a photo quality instead of the encoder's default 75.
        var enc = fmt is JpegFormat ? new JpegEncoder { Quality = 92 }
            : Configuration.Default.ImageFormatsManager.FindEncoder(fmt);
        img.Save(path, enc);
    }

    private static SixLabors.ImageSharp.Formats.IImageFormat? FormatOf(string path) =>
        Configuration.Default.ImageFormatsManager.FindFormatByFileExtension(Path.GetExtension(path).TrimStart('.'));

    public static BitmapSource Crop(BitmapSource bmp, Int32Rect r) =>
        Edit(bmp, (px, w, h) => (CropPx(px, w, r.X, r.Y, r.Width, r.Height), r.Width, r.Height));

    public static BitmapSource Resize(BitmapSource bmp, int width, int height) =>
        Edit(bmp, (px, w, h) => (ResizePx(px, w, h, width, height), width, height));

    public static BitmapSource Rotate90(BitmapSource bmp, bool cw) =>
        Edit(bmp, (px, w, h) => (Rotate90Px(px, w, h, cw), h, w));

    public static BitmapSource Rotate180(BitmapSource bmp) => Edit(bmp, (px, w, h) => (Rotate180Px(px), w, h));

    public static BitmapSource FlipH(BitmapSource bmp) => Edit(bmp, (px, w, h) => (FlipHPx(px, w, h), w, h));

    public static BitmapSource FlipV(BitmapSource bmp) => Edit(bmp, (px, w, h) => (FlipVPx(px, w, h), w, h));

    private static BitmapSource Edit(BitmapSource bmp, Func<byte[], int, int, (byte[] px, int w, int h)> edit)
    {
        var src = ToBgra(bmp);
        var (px, w, h) = edit(Pixels(src), src.PixelWidth, src.PixelHeight);
        return FromPixels(px, w, h);
    }

    internal static byte[] CropPx(byte[] px, int w, int x, int y, int cw, int ch)
    {
        var dst = new byte[cw * ch * 4];
        for (int row = 0; row < ch; row++)
            Buffer.BlockCopy(px, ((y + row) * w + x) * 4, dst, row * cw * 4, cw * 4);
        return dst;
    }

    /// <summary>Bicubic through ImageSharp, with alpha premultiplied while resampling.</summary>
    internal static byte[] ResizePx(byte[] px, int w, int h, int nw, int nh)
    {
        using var img = Image.LoadPixelData<Bgra32>(px, w, h);
        img.Mutate(c => c.Resize(nw, nh));
        var dst = new byte[nw * nh * 4];
        img.CopyPixelDataTo(dst);
        return dst;
    }

    /// <summary>The result is h wide and w high.</summary>
    internal static byte[] Rotate90Px(byte[] px, int w, int h, bool cw)
    {
        var dst = new int[w * h];
        var src = Ints(px);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                // Clockwise, source (x, y) lands at column h-1-y of row x; anticlockwise at column y
                // of row w-1-x.
                dst[cw ? x * h + (h - 1 - y) : (w - 1 - x) * h + y] = src[y * w + x];
        return Bytes(dst);
    }

    internal static byte[] Rotate180Px(byte[] px)
    {
        var p = Ints(px);
        Array.Reverse(p);
        return Bytes(p);
    }

    internal static byte[] FlipHPx(byte[] px, int w, int h)
    {
        var p = Ints(px);
        for (int y = 0; y < h; y++) Array.Reverse(p, y * w, w);
        return Bytes(p);
    }

    internal static byte[] FlipVPx(byte[] px, int w, int h)
    {
        var dst = new byte[px.Length];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(px, y * w * 4, dst, (h - 1 - y) * w * 4, w * 4);
        return dst;
    }

    // One int per BGRA pixel, so whole pixels move together.
    private static int[] Ints(byte[] px)
    {
        var p = new int[px.Length / 4];
        Buffer.BlockCopy(px, 0, p, 0, p.Length * 4);
        return p;
    }

    private static byte[] Bytes(int[] p)
    {
        var px = new byte[p.Length * 4];
        Buffer.BlockCopy(p, 0, px, 0, px.Length);
        return px;
    }

    /// <summary>
    /// Four 256-bin counts of BGRA pixels, in the Levels dialog's channel order: 0 = RGB (the
    /// luminance, 0.299 R + 0.587 G + 0.114 B), 1 = R, 2 = G, 3 = B.
    /// </summary>
    public static int[][] Histograms(byte[] px)
    {
        var hist = new int[4][];
        for (int c = 0; c < 4; c++) hist[c] = new int[256];
        for (int i = 0; i + 3 < px.Length; i += 4)
        {
            byte b = px[i], g = px[i + 1], r = px[i + 2];
            hist[0][(299 * r + 587 * g + 114 * b + 500) / 1000]++;
            hist[1][r]++; hist[2][g]++; hist[3][b]++;
        }
        return hist;
    }

    /// <summary>Maps each colour byte through its table, in place; alpha is kept.</summary>
    public static void ApplyLuts(byte[] px, byte[] r, byte[] g, byte[] b)
    {
        for (int i = 0; i + 3 < px.Length; i += 4)
        {
            px[i] = b[px[i]];
            px[i + 1] = g[px[i + 1]];
            px[i + 2] = r[px[i + 2]];
        }
    }
}
