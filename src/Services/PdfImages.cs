/*
 * Renders PDF pages through PdfRender and saves them as JPEG files in the PDF's own folder. It can
 * save the first page alone or every page, reporting progress as it goes. Every output name goes
 * through FreeName, so existing files are not overwritten.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace NiceExplorer.Services;

/// <summary>Esporta pagine PDF come immagini (renderer nativo).</summary>
public static class PdfImages
{
    private const int CoverWidth = 2000;   // anteprima / copertina
    private const int PageWidth  = 1700;   // esporta pagine

    /// <summary>
    /// Tries "stem.jpg", then appends " (2)", " (3)" and so on until the name is unused. For
    /// example, with report.jpg and report (2).jpg present it returns report (3).jpg.
    /// </summary>
    private static string FreeName(string folder, string stem)
    {
        var name = Path.Combine(folder, stem + ".jpg");
        int i = 2;
        while (File.Exists(name)) name = Path.Combine(folder, $"{stem} ({i++}).jpg");
        return name;
    }

    private static void SaveJpeg(BitmapSource bmp, string dest)
    {
        var enc = new JpegBitmapEncoder { QualityLevel = 92 };
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(dest);
        enc.Save(fs);
    }

    /// <summary>Salva la copertina (1ª pagina). Ritorna il file creato.</summary>
    public static string SaveCover(string pdfPath)
    {
        var bmp = PdfRender.Page(PreviewService.ReadPdfBytes(pdfPath), 0, CoverWidth, out _, default);
        var file = FreeName(Path.GetDirectoryName(Path.GetFullPath(pdfPath))!, Path.GetFileNameWithoutExtension(pdfPath));
        SaveJpeg(bmp, file);
        return file;
    }

    /// <summary>Salva ogni pagina come immagine. Ritorna (pagine, file 1ª pagina).</summary>
    public static (int pages, string firstFile) SaveAllPages(string pdfPath, Action<double> progress, CancellationToken ct)
    {
        var bytes = PreviewService.ReadPdfBytes(pdfPath);
        int n = Math.Max(1, PdfRender.PageCount(bytes));
        // Uses the number of digits in the page count, so names sort in page order: 120 pages give
        // report_001 up to report_120.
        int pad = n.ToString().Length;
        var dir = Path.GetDirectoryName(Path.GetFullPath(pdfPath))!;
        var stem = Path.GetFileNameWithoutExtension(pdfPath);
        string first = "";
        for (int i = 0; i < n; i++)
        {
            // Cancellation is checked before each page and again inside PdfRender.Page. Files
            // already written stay on disk.
            ct.ThrowIfCancellationRequested();
            var bmp = PdfRender.Page(bytes, i, PageWidth, out _, ct);
            var file = FreeName(dir, stem + "_" + (i + 1).ToString().PadLeft(pad, '0'));
            SaveJpeg(bmp, file);
            if (i == 0) first = file;
            // Reports a percentage after each finished page: page 3 of 4 reports 75.
            progress((i + 1) * 100.0 / n);
        }
        return (n, first);
    }
}
