/*
 * Sends selected files to a printer and acquires scans through Windows Image Acquisition. Print
 * splits the existing paths by preview kind. All images share one print dialog in PrintImages,
 * each PDF gets its own dialog in PrintPdf, and any other file goes to the shell print verb.
 * PrintPdf turns the user's page range into zero-based indices and passes them, with the PDF bytes
 * and the printable area, to PdfPaginator, which renders each page when the print system asks for
 * it. Printing outcomes and failures are reported through the status callback, while Scan throws
 * when acquisition is unavailable and otherwise returns the saved file path.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;

namespace NiceExplorer.Services;

public static class PrintScan
{
    public static void Print(IEnumerable<string> paths, Window owner, Action<string> status)
    {
        // Paths that no longer exist are dropped without a message; the empty message appears only
        // when none remain.
        var files = paths.Where(File.Exists).ToList();
        if (files.Count == 0) { status("Nessun file da stampare."); return; }

        // Immagini: un solo dialogo per l'intera selezione.
        var images = files.Where(f => PreviewService.KindFor(f) == PreviewKind.Image).ToList();
        var pdfs = files.Where(f => PreviewService.KindFor(f) == PreviewKind.Pdf).ToList();
        // Except works as a set difference, so it also collapses duplicate paths among the
        // remaining files, while images and PDFs keep any duplicates.
        var other = files.Except(images).Except(pdfs).ToList();
        if (images.Count > 0) PrintImages(images, status);
        foreach (var pdf in pdfs) PrintPdf(pdf, owner, status);
        foreach (var doc in other)
        {
            try
            {
                // The shell print verb hands the file to the application registered for it; a
                // failure throws here and is reported for that file only, so the loop goes on.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(doc) { Verb = "print", UseShellExecute = true, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
                status($"Inviato alla stampa: {Path.GetFileName(doc)}");
            }
            catch (Exception ex) { status($"Impossibile stampare {Path.GetFileName(doc)}: {ex.Message}"); }
        }
    }

    public static void PrintPdf(string path, Window owner, Action<string> status)
    {
        try
        {
            var bytes = PreviewService.ReadPdfBytes(path);
            // The count is clamped to at least 1 so MaxPage and PageRange stay valid even if zero
            // comes back.
            var pageCount = Math.Max(1, PdfRender.PageCount(bytes));
            var dialog = new PrintDialog
            {
                UserPageRangeEnabled = true,
                MinPage = 1,
                MaxPage = (uint)pageCount,
                PageRange = new PageRange(1, pageCount),
            };
            // Cancelling returns without any status message.
            if (dialog.ShowDialog() != true) return;

            List<int> selectedPages = [];
            // Dialog page numbers are one-based and are clamped to the document before being made
            // zero-based: with 10 pages and a range of 3 to 12, indices 2 through 9 are added,
            // eight pages.
            if (dialog.PageRangeSelection == PageRangeSelection.UserPages)
                for (var page = Math.Max(1, dialog.PageRange.PageFrom); page <= Math.Min(pageCount, dialog.PageRange.PageTo); page++)
                    selectedPages.Add(page - 1);
            else for (var page = 0; page < pageCount; page++) selectedPages.Add(page);
            // An inverted range, or one outside the document, leaves the list empty.
            if (selectedPages.Count == 0) { status("Nessuna pagina da stampare."); return; }

            // Only the first selected page is rendered here, to choose the orientation, and that
            // orientation applies to the whole job.
            var firstPage = PdfRender.Page(bytes, selectedPages[0], 300, out _);
            var ticket = dialog.PrintTicket ?? dialog.PrintQueue.UserPrintTicket;
            ticket.PageOrientation = firstPage.PixelWidth > firstPage.PixelHeight ? PageOrientation.Landscape : PageOrientation.Portrait;
            // The edited ticket is merged with the queue's own ticket and validated before being
            // assigned back to the dialog.
            dialog.PrintTicket = dialog.PrintQueue.MergeAndValidatePrintTicket(dialog.PrintQueue.UserPrintTicket, ticket).ValidatedPrintTicket;

            // The printable area is read after the ticket is replaced, and every page is fitted
            // into it.
            var paginator = new PdfPaginator(bytes, selectedPages, new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
            dialog.PrintDocument(paginator, Path.GetFileName(path));
            status(selectedPages.Count == 1 ? $"Inviata alla stampa 1 pagina di {Path.GetFileName(path)}" : $"Inviate alla stampa {selectedPages.Count} pagine di {Path.GetFileName(path)}");
        }
        catch (Exception ex) { status($"Impossibile stampare {Path.GetFileName(path)}: {ex.Message}"); }
    }

    // Un solo dialogo di stampa per tutte le immagini selezionate: ogni pagina adattata al foglio.
    private static void PrintImages(List<string> paths, Action<string> status)
    {
        // The dialog is shown once, and every image is then printed with the printer chosen there,
        // each as its own job.
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        int printed = 0;
        foreach (var path in paths)
        {
            try
            {
                var decoded = new BitmapImage();
                // OnLoad decodes the whole file during EndInit, and Freeze makes the bitmap
                // immutable before it is rotated.
                decoded.BeginInit(); decoded.CacheOption = BitmapCacheOption.OnLoad; decoded.UriSource = new Uri(path, UriKind.Absolute); decoded.EndInit(); decoded.Freeze();
                var source = ImageOrientation.Apply(decoded, ImageOrientation.ReadOrientation(path));
                var ticket = dialog.PrintTicket ?? dialog.PrintQueue.UserPrintTicket;
                // Orientation is set for each image from its size after rotation, so a wide
                // picture prints landscape and a tall one portrait.
                ticket.PageOrientation = source.PixelWidth > source.PixelHeight ? PageOrientation.Landscape : PageOrientation.Portrait;
                dialog.PrintTicket = dialog.PrintQueue.MergeAndValidatePrintTicket(dialog.PrintQueue.UserPrintTicket, ticket).ValidatedPrintTicket;
                var width = dialog.PrintableAreaWidth;
                var height = dialog.PrintableAreaHeight;
                var picture = new Image { Source = source, Stretch = Stretch.Uniform, Width = width, Height = height };
                // The Image is never shown in a window, so it is measured and arranged by hand to
                // the printable area before PrintVisual.
                picture.Measure(new Size(width, height));
                picture.Arrange(new Rect(0, 0, width, height));
                dialog.PrintVisual(picture, Path.GetFileName(path));
                printed++;
            }
            catch (Exception ex) { status($"Impossibile stampare {Path.GetFileName(path)}: {ex.Message}"); }
        }
        // Failed images are already reported inside the loop; the summary counts only successes.
        if (printed > 0) status(printed == 1 ? "Inviata alla stampa 1 immagine." : $"Inviate alla stampa {printed} immagini.");
    }

    // ---------------- Scansione (Windows Image Acquisition) ----------------

    private const string FormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
    private const string FormatPng = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";

    // Restituisce il percorso del file salvato, oppure null se l'utente ha annullato.
    public static string? Scan(string folder, bool png)
    {
        // The WIA dialog is looked up by ProgID at run time and called through dynamic late
        // binding.
        var dialogType = Type.GetTypeFromProgID("WIA.CommonDialog") ?? throw new InvalidOperationException("Windows Image Acquisition non e' disponibile.");
        dynamic dialog = Activator.CreateInstance(dialogType)!;
        dynamic item;
        // A COM error with the code filtered below becomes a no-scanner message; any other COM
        // error reaches the caller unchanged.
        try { item = dialog.ShowAcquireImage(1, 0, 0, png ? FormatPng : FormatJpeg, true, true, false); }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.ErrorCode == unchecked((int)0x80210015)) { throw new InvalidOperationException("Nessuno scanner trovato."); }
        // A null item means the user closed the acquisition dialog without scanning.
        if (item == null) return null;
        var extension = png ? ".png" : ".jpg";
        var baseName = "Scansione_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var dest = Path.Combine(folder, baseName + extension);
        // A taken name gets a numbered suffix starting at 2, such as baseName (2).png, then (3),
        // until the name is free.
        for (int counter = 2; File.Exists(dest); counter++) dest = Path.Combine(folder, $"{baseName} ({counter}){extension}");
        item.SaveFile(dest);
        return dest;
    }

    /// <summary>
    /// Presents the chosen pages as a DocumentPaginator; GetPage maps the print system's zero-based
    /// page number through the pages list to a PDF page index.
    /// </summary>
    private sealed class PdfPaginator(byte[] bytes, List<int> pages, Size size) : DocumentPaginator
    {
        public override bool IsPageCountValid => true;
        public override int PageCount => pages.Count;
        public override Size PageSize { get => size; set => size = value; }
        public override IDocumentPaginatorSource? Source => null;
        public override DocumentPage GetPage(int pageNumber)
        {
            var visual = new DrawingVisual();
            using var drawing = visual.RenderOpen();
            // The white fill covers the whole page, so margins and error pages print on a defined
            // background.
            drawing.DrawRectangle(Brushes.White, null, new Rect(size));
            // A page that fails to render prints its error message instead of stopping the job.
            try
            {
                // Each page is rendered on request and scaled by the smaller of the width and
                // height ratios so it fits whole: an 800 by 1000 page in a 600 by 900 area scales
                // by 0.75 to 600 by 750, with 75 above and below.
                var page = PdfRender.Page(bytes, pages[pageNumber], 2000, out _);
                var scale = Math.Min(size.Width / page.Width, size.Height / page.Height);
                double width = page.Width * scale, height = page.Height * scale;
                drawing.DrawImage(page, new Rect((size.Width - width) / 2, (size.Height - height) / 2, width, height));
            }
            catch (Exception ex) { drawing.DrawText(new FormattedText("Pagina non disponibile: " + ex.Message, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 14, Brushes.Black, 1.0), new Point(20, 20)); }
            return new DocumentPage(visual, size, new Rect(size), new Rect(size));
        }
    }
}
