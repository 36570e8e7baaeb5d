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
}
