namespace NiceExplorer.Services;

/// <summary>Page steps of the paged viewer (PDF and comics), single pages or two-page spreads.</summary>
public static class PageStep
{
    /// <summary>
    /// Returns the page index to show after one step in direction dir (sign only), or -1 when
    /// the step would leave the document. In spread mode page 0 stands alone and later spreads
    /// start at odd pages, so from 0 forward goes to 1, then 3, 5...; backward from 1 or 2
    /// lands on 0. Example: pdfPage 3, dir -1 gives 1; pdfPage 1, dir +1 gives 3.
    /// </summary>
    public static int Target(int pdfPage, int pdfPages, bool spread, int dir)
    {
        int t;
        if (spread)
        {
            // Already on the cover page in spread mode: nothing before it, and the formula
            // below would return 0 again instead of signalling the edge.
            if (dir < 0 && pdfPage <= 0) return -1;
            t = dir > 0 ? (pdfPage == 0 ? 1 : pdfPage + 2)
                        : (pdfPage <= 1 ? 0 : pdfPage - 2);
        }
        else t = pdfPage + dir;
        // A target past the last page (e.g. pdfPage 5 of 6 pages, +2 gives 7) is reported as
        // -1 rather than clamped.
        return t >= 0 && t < pdfPages ? t : -1;
    }
}
