using NiceExplorer.Controls;
using Xunit;

namespace NiceExplorer.Tests;

// The levels tool of the full preview: the dialog's points become one table per colour, which the
// preview and the final image go through.
public class PreviewEditTests
{
    [Fact]
    public void LevelsTablesStretchTheChannelThenApplyTheCompositePoints()
    {
        var m = new LevelsModel();
        m.InB[1] = 50; m.InW[1] = 200;      // red: 50..200 stretched to the full range
        m.OutW[0] = 200;                    // composite: white lowered to 200 on every channel
        m.Luts(out var r, out var g, out var b);
        // Red 125 is halfway between 50 and 200 (128), then the composite maps 128 to 0..200.
        Assert.Equal((byte)Math.Round(128 / 255.0 * 200), r[125]);
        Assert.Equal(0, r[40]);
        Assert.Equal(200, r[220]);
        Assert.Equal(200, g[255]);
        Assert.Equal(b, g);
    }

    [Fact]
    public void LevelsGammaAboveOneBrightensTheMidtonesAndKeepsTheEnds()
    {
        var m = new LevelsModel();
        m.Gamma[3] = 2;
        m.Luts(out _, out var g, out var b);
        Assert.Equal(128, g[128]);
        Assert.Equal((byte)Math.Round(Math.Sqrt(128 / 255.0) * 255), b[128]);
        Assert.Equal(0, b[0]);
        Assert.Equal(255, b[255]);
    }

    [Fact]
    public void LevelsLeftNeutralAreNoChange()
    {
        var m = new LevelsModel();
        Assert.True(m.IsIdentity);
        m.Gamma[0] = 1.004;                 // shown as 1.00
        Assert.True(m.IsIdentity);
        m.Gamma[0] = 1.01;
        Assert.False(m.IsIdentity);
        m.Gamma[0] = 1; m.OutB[2] = 1;
        Assert.False(m.IsIdentity);
    }
}
