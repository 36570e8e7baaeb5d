using System.Windows.Media;
using System.Windows.Media.Imaging;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;

namespace NiceExplorer.Services;

/// <summary>
/// The EXIF orientation of photos (tag 0x0112): cameras store the pixels as shot and say how to
/// turn them; the decoders used for previews and thumbnails ignore it.
/// </summary>
public static class ImageOrientation
{
    /// <summary>The EXIF orientation 1..8 of the file; 1 (upright) when it has none or can't be read.</summary>
    public static int ReadOrientation(string path)
    {
        try
        {
            int o = ExifTools.Load(path).GetValue(ExifTag.Orientation)?.Value ?? 1;
            return o is >= 1 and <= 8 ? o : 1;
        }
        catch { return 1; }
    }

    /// <summary>The image turned and mirrored as the orientation says, frozen; unchanged for 1.</summary>
    public static BitmapSource Apply(BitmapSource bmp, int orientation)
    {
        // 2, 4, 5 and 7 are mirrored; the rotation is clockwise and applied after the mirror.
        (bool mirror, double angle) = orientation switch
        {
            2 => (true, 0), 3 => (false, 180), 4 => (true, 180),
            5 => (true, 270), 6 => (false, 90), 7 => (true, 90), 8 => (false, 270),
            _ => (false, 0.0),
        };
        if (!mirror && angle == 0) return bmp;
        var t = new TransformGroup();
        if (mirror) t.Children.Add(new ScaleTransform(-1, 1));
        if (angle != 0) t.Children.Add(new RotateTransform(angle));
        var result = new TransformedBitmap(bmp, t);
        result.Freeze();
        return result;
    }
}
