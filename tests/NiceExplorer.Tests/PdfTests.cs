using System.Runtime.InteropServices;
using System.Text;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

// The full preview's PDF search and page editor (move, replace text, add a box, undo, save) on a
// two-page PDF the tests write.
public class PdfTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("nice-pdf-").FullName;

    public PdfTests()
    {
        Pdfium.Ensure();
        WindowsBase.Ensure();
    }

    public void Dispose() => Directory.Delete(dir, true);

    // A word on both pages is found on each, inside the page.
    [Fact]
    public void SearchFindsTheWordOnEachPage()
    {
        string pdf = WritePdf("Alpha banana one", "Beta two banana");
        var hits = PdfSearch.Find(pdf, "banana");
        Assert.Equal(new[] { 0, 1 }, hits.Select(h => h.Page));
        var first = Assert.Single(hits[0].Rects);
        Assert.InRange(first.Top, 0.05, 0.15);
        Assert.True(hits[1].Rects[0].Left > first.Left);
        Assert.Empty(PdfSearch.Find(pdf, "cherry"));
    }

    // Move, replace the text and add a box, undo the box, save: the file has the new text where the
    // old one was moved to, and no box.
    [Fact]
    public void EditedPageIsSavedWithoutTheUndoneStep()
    {
        string pdf = WritePdf("Alpha banana one", "Beta banana two");
        using var s = PdfEditSession.Open(File.ReadAllBytes(pdf), 0);
        var text = Assert.Single(s.Objects);
        double left = text.L, top = text.T;
        s.Move(text, 30, -100);
        s.ReplaceText(text, "Cherry", null, 24, 0);
        s.AddRect(s.PageW / 2 - 80, s.PageH / 2 - 45, 160, 90, 0xCFE8FF, 0x0033CC, 2);
        Assert.True(s.Undo());
        s.SaveTo(pdf);
        Assert.False(s.Dirty);
        Assert.Equal(0, Assert.Single(PdfSearch.Find(pdf, "Cherry")).Page);

        byte[] file = File.ReadAllBytes(pdf);
        using var saved = PdfEditSession.Open(file, 0);
        var moved = Assert.Single(saved.Objects);
        Assert.Equal("Cherry", moved.Text);
        Assert.Equal(left + 30, moved.L, 0.5);
        Assert.Equal(top - 100, moved.T, 0.5);
        using var other = PdfEditSession.Open(file, 1);
        Assert.Equal("Beta banana two", Assert.Single(other.Objects).Text);
    }

    // A page past the document's last one is refused.
    [Fact]
    public void OpeningAPagePastTheEndThrows()
    {
        string pdf = WritePdf("Alpha", "Beta");
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfEditSession.Open(File.ReadAllBytes(pdf), 2));
    }

    private string WritePdf(params string[] pages)
    {
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        foreach (string text in pages)
        {
            int pageNo = objs.Count + 1;
            kids.Add($"{pageNo} 0 R");
            string content = $"BT /F1 24 Tf 72 700 Td ({text}) Tj ET";
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 {pageNo + 2} 0 R >> >> /Contents {pageNo + 1} 0 R >>");
            objs.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        }
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Length} >>";

        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        string path = Path.Combine(dir, "doc.pdf");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return path;
    }

    // The program finds PDFium among the loaded modules by its Windows name, pdfium.dll. On Linux
    // the package's libpdfium.so is loaded from a copy under that name, and PDFtoImage (which
    // initialises the library) is pointed at the same copy. The copy stays in a fixed temp folder,
    // as it is loaded for the rest of the run.
    private static class Pdfium
    {
        private static readonly Lazy<bool> done = new(Load);

        public static void Ensure() => _ = done.Value;

        private static bool Load()
        {
            if (OperatingSystem.IsWindows()) return true;
            string rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
            string src = Path.Combine(AppContext.BaseDirectory, "runtimes", rid, "native", "libpdfium.so");
            string libDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nice-tests-pdfium", rid)).FullName;
            string lib = Path.Combine(libDir, "pdfium.dll");
            if (!File.Exists(lib) || new FileInfo(lib).Length != new FileInfo(src).Length)
            {
                string tmp = lib + "." + Environment.ProcessId;
                File.Copy(src, tmp, true);
                File.Move(tmp, lib, true);
            }
            nint handle = NativeLibrary.Load(lib);
            NativeLibrary.SetDllImportResolver(typeof(PDFtoImage.Conversion).Assembly,
                (name, _, _) => name == "pdfium" ? handle : 0);
            return true;
        }
    }

    // PdfHit's rectangles are WPF's Rect, from WindowsBase, which the test run does not hold. The
    // copy from the Windows desktop runtime is loaded with its ReadyToRun code set aside, which
    // loads only on Windows; its IL runs anywhere.
    private static class WindowsBase
    {
        private static readonly Lazy<System.Reflection.Assembly> assembly = new(() =>
        {
            byte[] b = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "wpf", "WindowsBase.dll"));
            using (var pe = new System.Reflection.PortableExecutable.PEReader(new MemoryStream(b)))
            {
                var h = pe.PEHeaders;
                h.TryGetDirectoryOffset(h.PEHeader!.CorHeaderTableDirectory, out int cor);
                BitConverter.TryWriteBytes(b.AsSpan(cor + 16), 1); // IL only
                b.AsSpan(cor + 64, 8).Clear(); // no ReadyToRun header
                int dirs = h.PEHeaderStartOffset + 112;
                b.AsSpan(dirs + 3 * 8, 8).Clear(); // exception table
                b.AsSpan(dirs + 5 * 8, 8).Clear(); // relocations
            }
            return new System.Runtime.Loader.AssemblyLoadContext("wpf").LoadFromStream(new MemoryStream(b));
        });
        private static readonly Lazy<bool> done = new(() =>
        {
            System.Runtime.Loader.AssemblyLoadContext.Default.Resolving +=
                (_, name) => name.Name == "WindowsBase" ? assembly.Value : null;
            return true;
        });

        public static void Ensure() => _ = done.Value;
    }
}
