/*
 * Holds what a preview produced: any of an image, text, CSV rows or a message, plus an optional
 * pixel size, a page count and a truncation flag.
 */
using System.Windows.Media.Imaging;

namespace NiceExplorer.Services;

public class PreviewResult
{
    public BitmapSource? Image { get; set; }
    public string? Message { get; set; }
    public int? PixelWidth { get; set; }
    public int? PixelHeight { get; set; }
    public string? Text { get; set; }
    public List<string[]>? CsvRows { get; set; }
    public bool Truncated { get; set; }
    public int PageCount { get; set; }
}
