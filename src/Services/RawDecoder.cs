using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using ImageMagick;
using ImageMagick.Formats;

namespace NiceExplorer.Services;

/// <summary>
/// Camera RAW files: the decoding (demosaic, white balance, colour) is Magick.NET's, through its
/// LibRaw delegate; exposure and contrast are applied here on the developed 8-bit pixels.
/// </summary>
public static class RawDecoder
{
    private static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".3fr", ".arw", ".cr2", ".cr3", ".crw", ".dcr", ".dng", ".erf", ".fff", ".iiq", ".k25", ".kdc",
        ".mef", ".mos", ".mrw", ".nef", ".nrw", ".orf", ".pef", ".raf", ".rw2", ".rwl", ".sr2", ".srf",
        ".srw", ".x3f",
    };

    public static IEnumerable<string> Extensions => Exts;

    public static bool IsRaw(string ext) => Exts.Contains(ext);

    /// <summary>
    /// The picture the camera embedded in the file, px wide; null when it has none, so the caller
    /// can fall back to another source.
    /// </summary>
    public static BitmapSource? Thumbnail(string path, int px)
    {
        try
        {
            using var all = new MagickImageCollection(path,
                new MagickReadSettings { Defines = new DngReadDefines { ReadThumbnails = true } });
            var img = all.OrderByDescending(i => i.Width * i.Height).First();
            img.AutoOrient();
            if (img.Width > px) img.Resize((uint)px, 0);
            return ImageEdit.FromPixels(img.ToByteArray(MagickFormat.Bgra), (int)img.Width, (int)img.Height);
        }
        catch (MagickException) { return null; }
    }

    /// <summary>One RAW file developed once; Render and SaveFull re-apply exposure and contrast.</summary>
    public sealed class Session
    {
        private readonly string path;
        private readonly byte[] full;
        private readonly object gate = new();
        private (int side, byte[] px, int w, int h)? scaled;

        public RawInfo Info { get; }

        private Session(string path, byte[] full, RawInfo info)
        {
            this.path = path; this.full = full; Info = info;
        }

        /// <summary>
        /// Decodes the file. With <paramref name="reportWhiteBalance"/> false the white balance the
        /// camera recorded is used; with true it is worked out from the picture (automatic).
        /// </summary>
        public static Session Open(string path, bool reportWhiteBalance)
        {
            var settings = new MagickReadSettings
            {
                Defines = new DngReadDefines
                {
                    UseCameraWhiteBalance = !reportWhiteBalance,
                    UseAutoWhiteBalance = reportWhiteBalance,
                    OutputColor = DngOutputColor.SRGB,
                },
            };
            using var img = new MagickImage(path, settings);
            img.AutoOrient();
            var info = new RawInfo(img.GetAttribute("dng:make") ?? "", img.GetAttribute("dng:camera.model.name") ?? "",
                Number(img, "dng:iso.setting"), Shutter(img.GetAttribute("dng:exposure.time")),
                Number(img, "dng:f.number"), Number(img, "dng:focal.length"),
                DateTimeOffset.TryParse(img.GetAttribute("dng:create.date"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d) && d.Year > 1970 ? d.LocalDateTime : null,
                (int)img.Width, (int)img.Height);
            return new Session(path, img.ToByteArray(MagickFormat.Bgra), info);
        }

        // The delegate writes numbers as "2.8", "50 mm" or "5e+01 mm": the leading number is read.
        private static float Number(MagickImage img, string key) =>
            float.TryParse((img.GetAttribute(key) ?? "").Split(' ')[0], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : 0;

        // "1/250" (or "1/0.5" for two seconds) gives the time in seconds.
        private static float Shutter(string? s) =>
            s != null && s.StartsWith("1/") && float.TryParse(s[2..], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d) && d > 0 ? 1 / d : 0;

        /// <summary>
        /// The developed picture with the exposure moved by <paramref name="shift"/> EV and the
        /// contrast <paramref name="stops"/> (-1..1), its longer side at most maxPixels (0 = full).
        /// </summary>
        public BitmapSource Render(double shift, double stops, int maxPixels = 2560)
        {
            var (px, w, h) = Develop(shift, stops, maxPixels);
            return ImageEdit.FromPixels(px, w, h);
        }

        internal (byte[] px, int w, int h) Develop(double ev, double contrast, int maxSide)
        {
            var (src, w, h) = Base(maxSide);
            var px = (byte[])src.Clone();
            var lut = Curve(ev, contrast);
            ImageEdit.ApplyLuts(px, lut, lut, lut);
            return (px, w, h);
        }

        // The scaled copy is kept, as slider moves render again and again at the same size.
        private (byte[] px, int w, int h) Base(int maxSide)
        {
            int W = Info.Width, H = Info.Height;
            if (maxSide <= 0 || Math.Max(W, H) <= maxSide) return (full, W, H);
            lock (gate)
            {
                if (scaled is not { } s || s.side != maxSide)
                {
                    double k = (double)maxSide / Math.Max(W, H);
                    int w = Math.Max(1, (int)Math.Round(W * k)), h = Math.Max(1, (int)Math.Round(H * k));
                    s = (maxSide, ImageEdit.ResizePx(full, W, H, w, h), w, h);
                    scaled = s;
                }
                return (s.px, s.w, s.h);
            }
        }

        /// <summary>
        /// The tone table: exposure multiplies linear light by 2^ev; contrast blends toward an S
        /// curve (smoothstep) when positive and toward its inverse when negative.
        /// </summary>
        internal static byte[] Curve(double ev, double contrast)
        {
            var lut = new byte[256];
            double gain = Math.Pow(2, ev);
            for (int v = 0; v < 256; v++)
            {
                double c = v / 255.0;
                double lin = (c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4)) * gain;
                double t = lin >= 1 ? 1 : lin <= 0.0031308 ? lin * 12.92 : 1.055 * Math.Pow(lin, 1 / 2.4) - 0.055;
                double s = contrast >= 0 ? t * t * (3 - 2 * t) : 0.5 - Math.Sin(Math.Asin(1 - 2 * t) / 3);
                t += (s - t) * Math.Min(1, Math.Abs(contrast));
                lut[v] = (byte)Math.Round(Math.Clamp(t, 0, 1) * 255);
            }
            return lut;
        }

        /// <summary>
        /// Writes the full-size picture as jpg, png, tif or webp beside the RAW (or in folder), under
        /// a name not yet taken; returns its path.
        /// </summary>
        public string SaveFull(string fmt, int quality, double ev, double contrast, string? folder, Action<string> status)
        {
            status("Sviluppo alla piena risoluzione...");
            var (px, w, h) = Develop(ev, contrast, 0);
            string dir = folder ?? Path.GetDirectoryName(path)!, stem = Path.GetFileNameWithoutExtension(path);
            string target = Path.Combine(dir, stem + "." + fmt);
            for (int n = 2; File.Exists(target); n++) target = Path.Combine(dir, $"{stem} ({n}).{fmt}");
            status("Salvo " + Path.GetFileName(target) + "...");
            using var img = new MagickImage(px, new PixelReadSettings((uint)w, (uint)h, StorageType.Char, PixelMapping.BGRA));
            img.Alpha(AlphaAction.Off);
            img.Quality = (uint)quality;
            // The pixels are 8-bit (the served Magick.NET is the Q8 build): the TIFF is written at
            // 16 bits per channel as its menu item says, from those values.
            if (fmt == "tif") img.Depth = 16;
            img.Write(target, fmt switch
            {
                "jpg" => MagickFormat.Jpeg, "png" => MagickFormat.Png, "tif" => MagickFormat.Tiff, _ => MagickFormat.WebP,
            });
            return target;
        }
    }
}
