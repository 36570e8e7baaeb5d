/*
 * Finds QR codes in a raw BGRA pixel buffer and returns each code's text with a pixel rectangle
 * around it. Scan hands the buffer to ZXing as a luminance source limited to QR codes, trying
 * rotated and inverted codes too. BoxOf then builds each rectangle from the result's points,
 * widens it for the quiet zone and clips it to the image.
 */
using System.Windows;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace NiceExplorer.Services;

public sealed record QrCode(string Text, Rect Box);

public static class QrScanner
{
    /// <summary>Trova tutti i QR nell'immagine (BGRA, stride = w*4).</summary>
    public static List<QrCode> Scan(byte[] bgra, int w, int h)
    {
        var res = new List<QrCode>();
        try
        {
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = true,
                    PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
                }
            };
            var src = new RGBLuminanceSource(bgra, w, h, RGBLuminanceSource.BitmapFormat.BGRA32);
            var results = reader.DecodeMultiple(src);
            if (results == null) return res;
            foreach (var r in results)
            {
                if (string.IsNullOrWhiteSpace(r.Text) || r.ResultPoints == null || r.ResultPoints.Length == 0) continue;
                var box = BoxOf(r, w, h);
                // A result with the same text as a kept code whose box overlaps it counts as the
                // same code and is dropped; the same text elsewhere in the image is kept as a
                // separate code.
                if (res.Any(q => q.Text == r.Text && q.Box.IntersectsWith(box))) continue;
                res.Add(new QrCode(r.Text, box));
            }
        }
        catch { }
        return res;
    }

    private static Rect BoxOf(Result r, int w, int h)
    {
        var minX = r.ResultPoints.Min(p => p.X);
        var maxX = r.ResultPoints.Max(p => p.X);
        var minY = r.ResultPoints.Min(p => p.Y);
        var maxY = r.ResultPoints.Max(p => p.Y);
        var msize = 0.0;
        foreach (var p in r.ResultPoints)
            if (p is FinderPattern fp) msize = Math.Max(msize, fp.EstimatedModuleSize);
        // Un QR ha la "quiet zone" di 4 moduli sui quattro lati: senza estenderla il
        // riquadro copre solo il codice e riferendolo a Quozzi lo tagliava via
        var pad = msize > 0 ? msize * 4 : Math.Max(maxX - minX, maxY - minY) * 0.15;
        var rect = new Rect(minX - pad, minY - pad, maxX - minX + 2 * pad, maxY - minY + 2 * pad);
        rect.Intersect(new Rect(0, 0, w, h));
        return rect;
    }
}
