// Stand-in for SharpVectors' WpfDrawingSettings (SharpVectors.Renderers.Wpf), which no registry
// serves here: it holds the options NiceExplorer's SvgRender sets. The stand-in draws through
// Svg.Skia into a bitmap, so the options that shape WPF vector output leave the picture as it is.
namespace SharpVectors.Renderers.Wpf;

public sealed class WpfDrawingSettings
{
    public bool IncludeRuntime { get; set; }
    public bool TextAsGeometry { get; set; }
    public bool OptimizePath { get; set; }
}
