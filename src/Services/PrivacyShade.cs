/*
 * Builds a frozen overlay brush from Percent: negative darkens with black, positive lightens with
 * white, zero returns null; -50 gives black at alpha 128.
 */
using System.Windows.Media;

namespace NiceExplorer.Services;

public static class PrivacyShade
{
    public static int Percent { get; set; }

    public static Brush? Brush()
    {
        if (Percent == 0) return null;
        var color = Percent < 0 ? Colors.Black : Colors.White;
        var alpha = (byte)Math.Round(255 * Math.Abs(Percent) / 100.0);
        var shade = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        shade.Freeze();
        return shade;
    }
}
