using System.Windows;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>
/// A comic speech balloon kept as a vector over the picture until it is baked in. Positions and
/// the font size are in the units of the picture shown (the balloon layer's own space).
/// </summary>
internal sealed class Balloon
{
    public string Text { get; set; } = "";
    public string Font { get; set; } = "Segoe UI";
    /// <summary>Font size; the balloon grows around its text.</summary>
    public double Size { get; set; }
    public Point Center { get; set; }
    /// <summary>Where the tail points to.</summary>
    public Point Tip { get; set; }
    public BalloonStyle Style { get; set; } = new();
}
