// Stand-in for SharpVectors' FileSvgReader (SharpVectors.Converters), which no registry serves
// here. Read(path) hands the SVG to Svg.Skia, draws it into a bitmap and returns it as a WPF
// DrawingGroup that covers the SVG's own bounds.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpVectors.Renderers.Wpf;
using SkiaSharp;
using Svg.Skia;

namespace SharpVectors.Converters;

public sealed class FileSvgReader
{
    // The bitmap's longer side: the drawing is scaled to this many pixels whatever its size, so a
    // small icon stays sharp when the caller enlarges it (SvgRender's default output size).
    private const float RasterSide = 2048f;

    public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded)
    {
        Settings = settings;
        IsEmbedded = isEmbedded;
    }

    public WpfDrawingSettings Settings { get; }
    public bool IsEmbedded { get; }

    /// <summary>Reads the SVG file; null when it holds no picture.</summary>
    public DrawingGroup? Read(string svgFileName)
    {
        using var svg = new SKSvg();
        var picture = svg.Load(svgFileName);   // owned and disposed by svg
        if (picture == null) return null;
        SKRect cull = picture.CullRect;
        if (cull.Width <= 0 || cull.Height <= 0) return null;
        float scale = RasterSide / Math.Max(cull.Width, cull.Height);
        int w = Math.Max(1, (int)Math.Round(cull.Width * scale));
        int h = Math.Max(1, (int)Math.Round(cull.Height * scale));
        using var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(scale);
            canvas.Translate(-cull.Left, -cull.Top);
            canvas.DrawPicture(picture);
        }
        // Bgra8888 with premultiplied alpha is the byte layout of WPF's Pbgra32.
        var image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null,
            bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
        image.Freeze();
        var group = new DrawingGroup();
        group.Children.Add(new ImageDrawing(image, new Rect(cull.Left, cull.Top, cull.Width, cull.Height)));
        group.Freeze();
        return group;
    }
}
