using System.Windows.Media.Imaging;

namespace NiceExplorer.Services;

// What you get when you click something on a PDF page: the raw object plus (where it applies) the
// exact rectangle it sits in the file, so you can move / resize / restyle / delete it as a whole.
public sealed class PdfObj
{
    /// <summary>
    /// Native handle of the page object; it is internal so callers outside the assembly cannot act
    /// on the raw object.
    /// </summary>
    internal nint Handle;

    public int Kind;                 // FPDF_PAGEOBJ_TEXT (1), FPDF_PAGEOBJ_PATH (2) or FPDF_PAGEOBJ_IMAGE (3)
    public double L, B, R, T;        // bounding box, PDF points, y up
    public string? Text;             // text kind: the whole (possibly multi-line) object text
    public double FontSize;          // text kind: font size in points
    public uint Color;               // text kind: fill colour as 0xRRGGBB
    public uint? Fill;               // path kind: fill colour, or null
    public uint? Stroke;             // path kind: stroke colour, or null
    public double StrokeWidth;       // path kind: stroke width in points
    public string? FontFile;         // text kind: the document's own font file (TTF/OTF), when embedded

    /// <summary>
    /// Width and height come from the box edges, so they follow any change to L, B, R or T.
    /// </summary>
    public double Width => R - L;
    public double Height => T - B;
}

/// <summary>
/// A copied item kept for pasting: only the fields for its Kind are filled, with the position given
/// as corner plus size rather than edges.
/// </summary>
public sealed class PdfClip
{
    public int Kind;
    public double L, B, W, H;        // in PDF points, y up
    public string? Text;             // text kind
    public string? FontFile;         // text kind: the document's own font file, when embedded
    public double FontSize;
    public uint Color;               // 0xRRGGBB
    public BitmapSource? Image;      // image kind
    /// <summary>
    /// Path outline as drawing operations, each with its end point and whether that segment
    /// closes the figure.
    /// </summary>
    public List<(int type, double x, double y, bool cl)>? Segments;   // path kind
    public uint? Fill, Stroke;
    public double StrokeWidth;
}
