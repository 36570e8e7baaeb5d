namespace NiceExplorer.Services;

/// <summary>
/// A censored area of a video: its box as a fraction of the frame, its time range in seconds, and
/// either a mosaic strength (Level) or a picture laid over it (Image).
/// </summary>
public sealed class CensorBox
{
    /// <summary>Mosaic strengths: label and how many cells cover the longer side of the box.</summary>
    public static readonly (string label, int cells)[] Levels =
        { ("Leggero", 16), ("Medio", 10), ("Forte", 6), ("Fortissimo", 3) };

    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public int Level { get; set; }
    public string? Image { get; set; }
    /// <summary>Width over height of the overlay picture.</summary>
    public double ImgAspect { get; set; }

    public bool IsImage => Image != null;

    public int Cells => Levels[Math.Clamp(Level, 0, Levels.Length - 1)].cells;

    public bool ActiveAt(double t) => t >= Start && t < End;
}
