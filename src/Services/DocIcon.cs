/*
 * Draws a coloured page icon with the file extension printed on it, for extensions the preview
 * service treats as text or code, and caches each rendered bitmap by lowercased extension and
 * pixel size. Get takes a fill from the fixed colour table or derives one from a hash of the
 * extension, draws a sheet with a folded corner and the label into a DrawingVisual, then
 * rasterises it to a frozen bitmap. The cache and colour table are shared static state, and the
 * cache is only touched under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NiceExplorer.Services;

/// The coloured "document" icon shown for readable text and code files.
public static class DocIcon
{
    /// <summary>
    /// The "x" prefix turns the extension into a file name for KindFor; a null or empty extension
    /// returns false without calling it.
    /// </summary>
    public static bool Applies(string ext) => !string.IsNullOrEmpty(ext) &&
        PreviewService.KindFor("x" + ext) is PreviewKind.Text or PreviewKind.Code;

    public static ImageSource Get(string ext, int size)
    {
        ext = ext.ToLowerInvariant();
        // Lowercasing first means ".CS" and ".cs" at the same size share one entry.
        string key = ext + "|" + size;
        // The lock is released before drawing, so two threads that miss at the same time may both
        // render, and the later write replaces the earlier bitmap.
        lock (cache) if (cache.TryGetValue(key, out var got)) return got;

        var fill = Colors.TryGetValue(ext, out var c) ? c : FromHash(ext);
        string label = ext.TrimStart('.').ToUpperInvariant();
        // Long extensions are cut to five characters, so ".markdown" prints as "MARKD".
        if (label.Length > 5) label = label.Substring(0, 5);

        double s  = size;
        // Every coordinate is a fraction of the size: at size 32 the sheet spans x 5.12 to 26.88
        // and y 1.28 to 30.72, with an 8.32 fold.
        double x0 = s * 0.16, x1 = s * 0.84;   // sheet left/right
        double top = s * 0.04, bottom = s * 0.96;
        double fold = s * 0.26;

        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            // The sheet, with its top-right corner folded down.
            var sheet = new StreamGeometry();
            using (var g = sheet.Open())
            {
                g.BeginFigure(new Point(x0, top), true, true);
                g.LineTo(new Point(x1 - fold, top), true, false);
                g.LineTo(new Point(x1, top + fold), true, false);
                g.LineTo(new Point(x1, bottom), true, false);
                g.LineTo(new Point(x0, bottom), true, false);
            }
            sheet.Freeze();
            dc.DrawGeometry(new SolidColorBrush(fill), null, sheet);

            // The turned-down corner, paler so you can see the page's thickness.
            var flap = new StreamGeometry();
            using (var g = flap.Open())
            {
                g.BeginFigure(new Point(x1 - fold, top), true, true);
                g.LineTo(new Point(x1 - fold, top + fold), true, false);
                g.LineTo(new Point(x1, top + fold), true, false);
            }
            flap.Freeze();
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(110, 255, 255, 255)), null, flap);

            // The extension, big and centred, in the lower part of the sheet.
            double maxW = (x1 - x0) * 0.88;
            double tsize = s * 0.34;
            var ft = Make(label, tsize);
            // If the label is too wide, the font size is scaled by the overflow ratio and the text
            // is measured again: a 30-unit-wide label with maxW 19 is redrawn at 19/30 of its
            // size.
            if (ft.Width > maxW) { tsize *= maxW / ft.Width; ft = Make(label, tsize); }
            // The label is centred horizontally, and its vertical centre sits at 60% of the
            // sheet's height.
            dc.DrawText(ft, new Point((x0 + x1) / 2 - ft.Width / 2,
                                      top + (bottom - top) * 0.6 - ft.Height / 2));
        }

        // At 96 DPI one drawing unit is one pixel, so the bitmap is exactly size by size pixels.
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        bmp.Freeze();
        lock (cache) cache[key] = bmp;
        return bmp;
    }

    private static FormattedText Make(string text, double size) => new(
        text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal),
        size, Brushes.White, 1.0);

    private static Color FromHash(string ext)
    {
        // The hash wraps on overflow in the default unchecked context, and the uint cast keeps the
        // hue between 0 and 359.
        int h = 17; foreach (char c in ext) h = h * 31 + c;
        double hue = ((uint)h) % 360;
        double chroma = 0.55;
        // This is an HSV-style conversion with chroma 0.55 and offset 0.28, so each channel stays
        // between bytes 71 and 211; for hue 90, x is 0.275, giving RGB 141, 211, 71.
        double x = chroma * (1 - Math.Abs((hue / 60.0) % 2 - 1));
        double m = 0.28;
        (double r, double g, double b) =
            hue < 60 ? (chroma, x, 0.0) : hue < 120 ? (x, chroma, 0.0) : hue < 180 ? (0.0, chroma, x) :
            hue < 240 ? (0.0, x, chroma) : hue < 300 ? (x, 0.0, chroma) : (chroma, 0.0, x);
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    private static readonly Dictionary<string, ImageSource> cache = new();
    /// <summary>
    /// The lookup ignores case, although Get has already lowercased the key.
    /// </summary>
    private static readonly Dictionary<string, Color> Colors = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"]   = Color.FromRgb(0x6B, 0x7A, 0x90), [".log"] = Color.FromRgb(0x7D, 0x86, 0x93),
        [".md"]    = Color.FromRgb(0x8E, 0x5B, 0xD6), [".markdown"] = Color.FromRgb(0x8E, 0x5B, 0xD6),
        [".csv"]   = Color.FromRgb(0x21, 0x9A, 0x55), [".tsv"] = Color.FromRgb(0x1B, 0x86, 0x6F),
        [".html"]  = Color.FromRgb(0xE8, 0x6A, 0x1F), [".htm"] = Color.FromRgb(0xE8, 0x6A, 0x1F), [".xhtml"] = Color.FromRgb(0xE8, 0x6A, 0x1F),
        [".phtml"] = Color.FromRgb(0xD9, 0x5A, 0x2B),
        [".css"]   = Color.FromRgb(0x2F, 0x7B, 0xE0), [".scss"] = Color.FromRgb(0xC6, 0x4F, 0x9A), [".less"] = Color.FromRgb(0x2A, 0x4F, 0x8F),
        [".js"]    = Color.FromRgb(0xD4, 0xA9, 0x0F), [".jsx"] = Color.FromRgb(0x1F, 0xA8, 0xC9),
        [".ts"]    = Color.FromRgb(0x2D, 0x6C, 0xB5), [".tsx"] = Color.FromRgb(0x2D, 0x6C, 0xB5),
        [".vue"]   = Color.FromRgb(0x3D, 0xA8, 0x6A),
        [".json"]  = Color.FromRgb(0xC9, 0x8A, 0x12), [".xml"] = Color.FromRgb(0x14, 0x95, 0x9B),
        [".yaml"]  = Color.FromRgb(0xB8, 0x3E, 0x4C), [".yml"] = Color.FromRgb(0xB8, 0x3E, 0x4C),
        [".ini"]   = Color.FromRgb(0x5C, 0x6B, 0x7E), [".cfg"] = Color.FromRgb(0x5C, 0x6B, 0x7E), [".conf"] = Color.FromRgb(0x5C, 0x6B, 0x7E),
        [".cs"]    = Color.FromRgb(0x68, 0x4F, 0xC4), [".py"] = Color.FromRgb(0x35, 0x74, 0xA8),
        [".php"]   = Color.FromRgb(0x6C, 0x77, 0xB8), [".sql"] = Color.FromRgb(0xC2, 0x6A, 0x2E),
        [".bat"]   = Color.FromRgb(0x4E, 0x58, 0x66), [".ps1"] = Color.FromRgb(0x1F, 0x4F, 0x9E), [".sh"] = Color.FromRgb(0x4E, 0x58, 0x66),
        [".cfm"]   = Color.FromRgb(0xC8, 0x3A, 0x3A), [".cfml"] = Color.FromRgb(0xC8, 0x3A, 0x3A), [".cfc"] = Color.FromRgb(0xA8, 0x2D, 0x4B),
        [".asp"]   = Color.FromRgb(0x3F, 0x6E, 0xA0),
        [".inc"]   = Color.FromRgb(0x7A, 0x6A, 0x90), [".tpl"] = Color.FromRgb(0x7A, 0x6A, 0x90),
        [".htaccess"] = Color.FromRgb(0x5C, 0x6B, 0x7E),
    };
}
