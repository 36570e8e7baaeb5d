/*
 * Fills a masked area of a BGRA page with the output of Ort.Lama, and separately provides a WPF
 * converter that matches a brush against the accent resource. Fill takes a full-size byte mask and
 * returns a new pixel array, leaving px untouched. It calls Dilate on the mask, Resize and
 * ResizeGray to move between the window size and 512, and BoxBlur to soften the blend weights. The
 * model only sees planar floats, so Fill also converts BGRA bytes to R, G, B planes and back.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace NiceExplorer.Services;

/// <summary>
/// Object removal: the selection is dilated, a square window around it is cropped from the page,
/// scaled to 512x512 and filled by the LaMa model, then scaled back and blended in through a
/// blurred copy of the mask so the seam stays soft.
/// </summary>
public static class Inpaint
{
    /// <summary>
    /// px is W*H BGRA bytes and sel is one byte per pixel. Only mask pixels inside bounds, grown by
    /// the margin below, are read, so bounds must enclose the selection. Pixels outside the window,
    /// or whose blurred weight is zero, keep their values in the returned copy.
    /// </summary>
    public static byte[] Fill(byte[] px, int W, int H, byte[] sel, Rectangle bounds)
    {
        // The radius scales with the shorter side and has a floor of 3. A 4000x3000 page gives
        // 3000/250 = 12; a 600x400 page gives 1, which is raised to 3.
        int r = Math.Max(3, Math.Min(W, H) / 250);              // dilation radius
        // The 3r+2 margin leaves room for the dilation by r, so growth from the selection is cut
        // only at the page border. With r = 12 the box grows by 38 px per side before it is
        // clipped to the page.
        var grown = Rectangle.Intersect(Rectangle.Inflate(bounds, r * 3 + 2, r * 3 + 2), new(0, 0, W, H));
        // Only the grown box is dilated, so the filter cost follows the selection size rather than
        // the page size.
        var selC = new byte[grown.Width * grown.Height];
        for (int y = 0; y < grown.Height; y++)
            Array.Copy(sel, (grown.Y + y) * W + grown.X, selC, y * grown.Width, grown.Width);
        var bigC = Dilate(selC, grown.Width, grown.Height, r);
        // The dilated box is pasted into an otherwise zero full-page mask, so the crop loop can
        // index it with page coordinates.
        var big = new byte[W * H];
        for (int y = 0; y < grown.Height; y++)
            Array.Copy(bigC, y * grown.Width, big, (grown.Y + y) * W + grown.X, grown.Width);

        // LaMa window: about twice the grown box, at least 256 px, clamped to the page
        int D = Math.Max(grown.Width, grown.Height);
        // On a 4000x3000 page, D = 100 gives max(220, 196) = 220, which the 256 floor below lifts
        // to 256. D = 1000 gives 2200, which is under the 3000 limit.
        int S = (int)Math.Min(Math.Min(W, H), Math.Max(D * 2.2, D + 96));
        S = Math.Max(S, Math.Min(Math.Min(W, H), 256));
        // The window always spans the whole grown box, even when that is wider than the shorter side.
        S = Math.Max(S, D);
        // The window is centred on the grown box. With W = 4000, H = 1000 and a box 1500 px wide,
        // S becomes 1500, Y0 clamps to 0, and the bottom 500 window rows lie past the page.
        int cx = grown.X + grown.Width / 2, cy = grown.Y + grown.Height / 2;
        // The window shifts to stay inside the image where it can. Any part past the image edge is
        // padded white and never blended back.
        int X0 = Math.Max(0, Math.Min(W - S, cx - S / 2)), Y0 = Math.Max(0, Math.Min(H - S, cy - S / 2));

        // crop holds the window as opaque BGRA and cropM holds the dilated mask for the same
        // pixels. Both stay S x S even when part of the window is off the page.
        var crop = new byte[S * S * 4];
        var cropM = new byte[S * S];
        for (int y = 0; y < S; y++)
        {
            int row = (Y0 + y) * W + X0;
            for (int x = 0; x < S; x++)
            {
                int p = (row + x) * 4, o = (y * S + x) * 4;
                // Off-page pixels are white and opaque with mask 0, so the model is not asked to
                // fill them and the blend loop skips them.
                if (Y0 + y >= H || X0 + x >= W) { crop[o] = crop[o + 1] = crop[o + 2] = crop[o + 3] = 255; continue; }
                // Fully transparent pixels get white instead of the RGB they carry, so their
                // hidden color does not feed the model.
                if (px[p + 3] == 0) crop[o] = crop[o + 1] = crop[o + 2] = 255;
                else (crop[o], crop[o + 1], crop[o + 2]) = (px[p], px[p + 1], px[p + 2]);
                crop[o + 3] = 255;
                cropM[y * S + x] = big[row + x];
            }
        }

        // A window already 512 wide skips both resizes. Otherwise the mask takes the same area or
        // bilinear path as the image, so in-between edge values appear and are cut at 128 below.
        var img = S == 512 ? crop : Resize(crop, S, S, 512, 512);
        var maskS = S == 512 ? cropM : ResizeGray(cropM, S, S, 512, 512);

        // tensors: /255 RGB planes (BGRA → NCHW planar), mask = (m>=128)
        const int N = 512 * 512;
        var tRGB = new float[3 * N];
        var tM = new float[N];
        // Plane 0 takes byte 2, plane 1 takes byte 1 and plane 2 takes byte 0, turning BGRA into
        // R, G, B planes scaled from 0..255 to 0..1.
        for (int i = 0; i < N; i++)
        {
            tRGB[i] = img[i * 4 + 2] / 255f;
            tRGB[N + i] = img[i * 4 + 1] / 255f;
            tRGB[2 * N + i] = img[i * 4] / 255f;
            tM[i] = maskS[i] >= 128 ? 1f : 0f;
        }
        // The model returns three 512x512 planes in the same R, G, B order.
        var output = Ort.Lama(tRGB, tM);

        // the output is either 0..1 or 0..255
        float max = 0f;
        foreach (var v in output) if (v > max) max = v;
        // Any value above 1.5 means the output is 0..255, so k = 1; otherwise it is taken as 0..1
        // and k = 255. A maximum of 0.98 gives k = 255, and a maximum of 240 gives k = 1.
        float k = max > 1.5f ? 1f : 255f;
        var outPx = new byte[N * 4];
        for (int i = 0; i < N; i++)
        {
            // The plane order is reversed back into B, G, R bytes, each clamped and rounded by Cl.
            outPx[i * 4 + 2] = Cl(output[i] * k);
            outPx[i * 4 + 1] = Cl(output[N + i] * k);
            outPx[i * 4] = Cl(output[2 * N + i] * k);
            outPx[i * 4 + 3] = 255;
        }

        var back = S == 512 ? outPx : Resize(outPx, 512, 512, S, S);
        // The weights come from the window-size dilated mask, not the thresholded 512 one. The
        // blur radius is round(0.8r) with a floor of 1, so r = 12 gives 10 and r = 3 gives 2.
        var alpha = BoxBlur(cropM, S, S, (int)Math.Max(1d, Math.Round(r * 0.8)));
        var result = (byte[])px.Clone();
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                int a = alpha[y * S + x];
                if (a == 0 || Y0 + y >= H || X0 + x >= W) continue;
                int d = ((Y0 + y) * W + X0 + x) * 4, s = (y * S + x) * 4;
                for (int c = 0; c < 3; c++)
                    result[d + c] = (byte)((result[d + c] * (255 - a) + back[s + c] * a + 127) / 255);
                // Blended pixels become opaque even if they were transparent before.
                result[d + 3] = 255;
            }
        return result;
    }

    /// <summary>
    /// Clamps to 0..255 and rounds halves up: 254.5 becomes 255 and -3 becomes 0.
    /// </summary>
    static byte Cl(float v)
    {
        if (v < 0f) return 0;
        if (v > 255f) return 255;
        return (byte)(v + 0.5f);
    }

    /// <summary>Separable max filter: horizontal pass, then vertical.</summary>
    static byte[] Dilate(byte[] m, int w, int h, int r)
    {
        // A square max filter splits into a row max then a column max, costing 2(2r+1) reads per
        // pixel instead of (2r+1)^2. Windows are cut at the borders. With r = 1 the row 0,255,0,0
        // becomes 255,255,255,0.
        var tmp = new byte[m.Length];
        var dst = new byte[m.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Max(0, x - r), x1 = Math.Min(w - 1, x + r);
                byte best = 0;
                for (int i = x0; i <= x1; i++) if (m[y * w + i] > best) best = m[y * w + i];
                tmp[y * w + x] = best;
            }
        for (int y = 0; y < h; y++)
        {
            int y0 = Math.Max(0, y - r), y1 = Math.Min(h - 1, y + r);
            for (int x = 0; x < w; x++)
            {
                byte best = 0;
                for (int i = y0; i <= y1; i++) if (tmp[i * w + x] > best) best = tmp[i * w + x];
                dst[y * w + x] = best;
            }
        }
        return dst;
    }

    /// <summary>Separable box blur with a running sum; edges are clamped.</summary>
    static byte[] BoxBlur(byte[] m, int w, int h, int r)
    {
        // Clamped edges repeat the border pixel. Each row starts with the sum over -r..r, then
        // slides by adding the pixel at x+r+1 and removing the one at x-r. With r = 1 the row
        // 0,0,255,255 yields 0,85,170,255. Each pass divides by 2r+1 and truncates.
        var tmp = new int[m.Length];
        var dst = new byte[m.Length];
        int size = 2 * r + 1;
        for (int y = 0; y < h; y++)
        {
            int sum = 0;
            for (int i = -r; i <= r; i++) sum += m[y * w + Math.Clamp(i, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                tmp[y * w + x] = sum / size;
                sum += m[y * w + Math.Min(w - 1, x + r + 1)] - m[y * w + Math.Max(0, x - r)];
            }
        }
        // The column pass runs the same sliding sum over the row-blurred values in tmp.
        for (int x = 0; x < w; x++)
        {
            int sum = 0;
            for (int i = -r; i <= r; i++) sum += tmp[Math.Clamp(i, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                dst[y * w + x] = (byte)(sum / size);
                sum += tmp[Math.Min(h - 1, y + r + 1) * w + x] - tmp[Math.Max(0, y - r) * w + x];
            }
        }
        return dst;
    }

    /// <summary>BGRA resize: area average when shrinking, bilinear when enlarging.</summary>
    static byte[] Resize(byte[] src, int sw, int sh, int dw, int dh)
    {
        // Shrinking along either axis selects area averaging; otherwise bilinear sampling is used.
        // Output alpha is set to 255 in both branches.
        var dst = new byte[dw * dh * 4];
        double fx = (double)sw / dw, fy = (double)sh / dh;
        for (int y = 0; y < dh; y++)
        {
            double y0 = y * fy, y1 = (y + 1) * fy;
            for (int x = 0; x < dw; x++)
            {
                double x0 = x * fx, x1 = (x + 1) * fx;
                int o = (y * dw + x) * 4;
                if (fx > 1 || fy > 1)
                {
                    // Every source pixel that the span [x*f, (x+1)*f) touches counts fully, with
                    // no partial weights. Going from 768 to 512 gives f = 1.5, so output x = 1
                    // covers 1.5..3 and averages source columns 1 and 2.
                    int ya = (int)y0, yb = Math.Min(sh - 1, (int)Math.Ceiling(y1) - 1);
                    int xa = (int)x0, xb = Math.Min(sw - 1, (int)Math.Ceiling(x1) - 1);
                    long b = 0, g = 0, r = 0;
                    int n = 0;
                    for (int sy = ya; sy <= yb; sy++)
                        for (int sx = xa; sx <= xb; sx++)
                        {
                            int p = (sy * sw + sx) * 4;
                            b += src[p]; g += src[p + 1]; r += src[p + 2];
                            n++;
                        }
                    // Keeps the division defined if a span holds no source pixel; the result is
                    // then zero color.
                    if (n == 0) n = 1;
                    dst[o] = (byte)(b / n);
                    dst[o + 1] = (byte)(g / n);
                    dst[o + 2] = (byte)(r / n);
                    dst[o + 3] = 255;
                }
                else
                {
                    // Pixel centres map to source centres, clamped to the image. Going from 256 to
                    // 512 gives f = 0.5, so x = 1 samples 0.25: 75% of column 0 and 25% of column
                    // 1.
                    double sx = Math.Clamp((x + 0.5) * fx - 0.5, 0d, sw - 1);
                    double sy = Math.Clamp((y + 0.5) * fy - 0.5, 0d, sh - 1);
                    int ix = (int)sx, iy = (int)sy;
                    int ix1 = Math.Min(sw - 1, ix + 1), iy1 = Math.Min(sh - 1, iy + 1);
                    double ax = sx - ix, ay = sy - iy;
                    for (int c = 0; c < 3; c++)
                    {
                        double top = src[(iy * sw + ix) * 4 + c] * (1 - ax) + src[(iy * sw + ix1) * 4 + c] * ax;
                        double bottom = src[(iy1 * sw + ix) * 4 + c] * (1 - ax) + src[(iy1 * sw + ix1) * 4 + c] * ax;
                        dst[o + c] = (byte)(top * (1 - ay) + bottom * ay + 0.5);
                    }
                    dst[o + 3] = 255;
                }
            }
        }
        return dst;
    }

    static byte[] ResizeGray(byte[] src, int sw, int sh, int dw, int dh)
    {
        // The gray mask is copied into all three color channels, run through Resize, and channel 0
        // is read back, so masks scale by the same rules as images.
        var bgra = new byte[sw * sh * 4];
        for (int i = 0; i < src.Length; i++)
        {
            bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = src[i];
            bgra[i * 4 + 3] = 255;
        }
        var scaled = Resize(bgra, sw, sh, dw, dh);
        var dst = new byte[dw * dh];
        for (int i = 0; i < dst.Length; i++) dst[i] = scaled[i * 4];
        return dst;
    }
}

/// <summary>
/// Yields true when the bound value is a SolidColorBrush whose R, G and B equal those of the
/// AccentDarkBrush resource; alpha is ignored. A non-brush value, no running application, or a
/// missing or non-solid resource gives false. ConvertBack throws, so the converter works one way
/// only.
/// </summary>
public sealed class IsAccentBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is SolidColorBrush brush
        && System.Windows.Application.Current?.TryFindResource("AccentDarkBrush") is SolidColorBrush accent
        && brush.Color.R == accent.Color.R && brush.Color.G == accent.Color.G && brush.Color.B == accent.Color.B;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
