/*
 * Checks ImageOrientation.ReadOrientation on three files in a temporary folder: a JPEG with an
 * EXIF orientation, a JPEG without one, and a text file with a .jpg name.
 */
using NiceExplorer.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NiceExplorer.Tests;

public class ImageOrientationTests
{
    [Fact]
    public void ReadsTheExifOrientationTagAndDefaultsToUpright()
    {
        string dir = Directory.CreateTempSubdirectory("ne-orient").FullName;
        try
        {
            string turned = Path.Combine(dir, "turned.jpg"), plain = Path.Combine(dir, "plain.jpg");
            using (var img = new Image<Rgb24>(8, 4))
            {
                // Saved before the EXIF profile is attached, so plain.jpg has no orientation tag
                // and must read as 1. The unreadable broken.jpg must also give 1 rather than
                // throw.
                img.SaveAsJpeg(plain);
                img.Metadata.ExifProfile = new ExifProfile();
                img.Metadata.ExifProfile.SetValue(ExifTag.Orientation, (ushort)6);
                img.SaveAsJpeg(turned);
            }
            File.WriteAllText(Path.Combine(dir, "broken.jpg"), "not an image");

            Assert.Equal(6, ImageOrientation.ReadOrientation(turned));
            Assert.Equal(1, ImageOrientation.ReadOrientation(plain));
            Assert.Equal(1, ImageOrientation.ReadOrientation(Path.Combine(dir, "broken.jpg")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
