using System.Text;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class VideoTests
{
    [Theory]
    [InlineData(1280, 720, 50, 2_488_320u)]   // 0.09 bits per pixel at the profile's 30 fps
    [InlineData(160, 90, 50, 300_000u)]       // floor
    [InlineData(7680, 4320, 100, 40_000_000u)] // ceiling
    public void MergeBitrateFollowsSizeAndQuality(int w, int h, int quality, uint expected) =>
        Assert.Equal(expected, VideoCutter.BitrateFor(w, h, quality));

    private static byte[] U(params int[] v) => v.SelectMany(x => new[] { (byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x }).ToArray();
    private static byte[] Box(string type, params byte[][] body)
    {
        var all = body.SelectMany(x => x).ToArray();
        return [.. U(8 + all.Length), .. Encoding.ASCII.GetBytes(type), .. all];
    }

    [Fact]
    public void AFragmentedDownloadBecomesAPlainMp4AsLongAsItsSamples()
    {
        // One audio track at 1000 units a second; its only fragment starts at 5000, as a segment
        // cut from a live stream does, and holds two samples of 1000 each.
        var moov = Box("moov", Box("mvhd", U(0, 0, 0, 1000, 0), new byte[80]),
            Box("trak", Box("tkhd", U(0, 0, 0, 1, 0, 0), new byte[60]),
                Box("mdia", Box("mdhd", U(0, 0, 0, 1000, 0, 0)), Box("hdlr", U(0, 0), Encoding.ASCII.GetBytes("soun"), new byte[13]),
                    Box("minf", Box("stbl", Box("stsd", U(0, 0)))))),
            Box("mvex", Box("trex", U(0, 1, 1, 0, 0, 0))));
        var moof = Box("moof", Box("mfhd", U(0, 1)),
            Box("traf", Box("tfhd", U(0, 1)), Box("tfdt", U(0, 5000)), Box("trun", U(0x300, 2, 1000, 4, 1000, 4))));
        string input = Path.GetTempFileName(), output = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(input, [.. moov, .. moof, .. Box("mdat", [1, 2, 3, 4, 5, 6, 7, 8])]);
            Mp4Muxer.Convert(input, output);
            var mp4 = File.ReadAllBytes(output);
            // A duration field, counted from the start of the box's payload.
            int Duration(string box, int at)
            {
                int i = Encoding.ASCII.GetString(mp4).IndexOf(box) + 4 + at;
                return mp4[i] << 24 | mp4[i + 1] << 16 | mp4[i + 2] << 8 | mp4[i + 3];
            }
            Assert.Equal(2000, Duration("mvhd", 16));
            Assert.Equal(2000, Duration("mdhd", 16));
            Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8], mp4[^8..]);
        }
        finally { File.Delete(input); File.Delete(output); }
    }
}
