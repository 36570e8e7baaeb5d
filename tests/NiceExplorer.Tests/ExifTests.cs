/*
 * Writes a small JPEG with ImageSharp, then edits its EXIF the way the dialog does through
 * ExifTools. ExifTools loads the profile, shows it as rows and checks text in each row's Source,
 * and saves. The test then reads the tags back and compares the decoded pixels with those from
 * before the edit.
 */
using NiceExplorer.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NiceExplorer.Tests;

public sealed class ExifTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-exif-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Decodes the image into one flat array so two loads can be compared pixel by pixel.
    /// </summary>
    private static Rgb24[] Pixels(string path)
    {
        using var img = Image.Load<Rgb24>(path);
        var px = new Rgb24[img.Width * img.Height];
        img.CopyPixelDataTo(px);
        return px;
    }

    // Edit as the EXIF dialog does: set a value, refuse a malformed one, add a text tag, save;
    // the tags read back and the picture is not re-encoded.
    [Fact]
    public void EditedTagsReadBackAndPixelsStay()
    {
        string path = Path.Combine(dir, "foto.jpg");
        using (var img = new Image<Rgb24>(16, 8))
        {
            // A gradient gives every pixel a different value, so any change to the image data
            // would show up in the comparison.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 16; x++) img[x, y] = new Rgb24((byte)(x * 16), (byte)(y * 32), 90);
            img.Metadata.ExifProfile = new ExifProfile();
            img.Metadata.ExifProfile.SetValue(ExifTag.Make, "Nikon");
            img.Metadata.ExifProfile.SetValue(ExifTag.Orientation, (ushort)1);
            img.Metadata.ExifProfile.SetValue(ExifTag.ExposureTime, new Rational(1, 250));
            img.SaveAsJpeg(path);
        }
        var before = Pixels(path);

        var profile = ExifTools.Load(path);
        var rows = ExifTools.Rows(profile);
        ExifRow Row(string name) => rows.Single(r => r.Name == name);
        Assert.Equal("Nikon", Row("Make").Value);
        // A rational is shown as its fraction, two spaces, then the decimal in brackets: 1/250
        // gives "1/250  (0.004)".
        Assert.Equal("1/250  (0.004)", Row("ExposureTime").Value);

        Assert.True(ExifTools.TrySet(Row("Orientation").Source!, "6", out var error));
        Assert.Null(error);
        // "1/abc" is not a valid rational, so TrySet returns false and puts an Italian message in
        // error.
        Assert.False(ExifTools.TrySet(Row("ExposureTime").Source!, "1/abc", out error));
        Assert.Contains("non e' valido", error);

        // Artist gets a row only once the tag is in the profile, so it is first set to "-" and the
        // rows are rebuilt before TrySet edits it.
        var artist = ExifTools.AddableText.Single(a => a.Tag == ExifTag.Artist).Tag;
        profile.SetValue(artist, "-");
        rows = ExifTools.Rows(profile);
        Assert.True(ExifTools.TrySet(Row("Artist").Source!, "Mario Rossi", out _));
        // Source and destination are the same path, so the edit overwrites the original file.
        ExifTools.Save(path, path, profile);

        rows = ExifTools.Rows(ExifTools.Load(path));
        Assert.Equal(("Nikon", "6", "1/250  (0.004)", "Mario Rossi"),
            (Row("Make").Value, Row("Orientation").Value, Row("ExposureTime").Value, Row("Artist").Value));
        Assert.Equal(before, Pixels(path));
    }
}
