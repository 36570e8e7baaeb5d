/*
 * Checks small shared types: the timed censor box, the pause gate that holds async work, and the
 * mapping from a file name to its preview kind.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class SharedTypesTests
{
    [Fact]
    public void CensorBoxIsActiveInsideItsRangeAndStrongerLevelsUseFewerCells()
    {
        var box = new CensorBox { Start = 1, End = 3, Level = 0 };
        // The range is half-open: Start counts as active and End does not.
        Assert.False(box.ActiveAt(0.99));
        Assert.True(box.ActiveAt(1));
        Assert.False(box.ActiveAt(3));
        int light = box.Cells;
        // A level past the end of the table is clamped to the last entry, which has the fewest
        // cells.
        box.Level = CensorBox.Levels.Length + 5;   // out of range: the strongest level
        Assert.True(box.Cells < light);
        Assert.Equal(CensorBox.Levels[^1].cells, box.Cells);
        Assert.False(box.IsImage);
    }

    [Fact]
    public async Task PauseGateWaitsUntilResumedOrCancelled()
    {
        var gate = new PauseGate();
        // A gate that is not paused returns a task that has already completed.
        Assert.True(gate.WaitAsync(CancellationToken.None).IsCompleted);
        gate.Pause();
        var wait = gate.WaitAsync(CancellationToken.None);
        await Task.Delay(30);
        Assert.False(wait.IsCompleted);
        gate.Resume();
        await wait;
        gate.Pause();
        using var cts = new CancellationTokenSource(30);
        // ThrowsAny also accepts types derived from OperationCanceledException, such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => gate.WaitAsync(cts.Token));
    }

    /// <summary>
    /// Extensions match in any case, and .eps maps to the Ai kind. The kind is compared by its enum
    /// name.
    /// </summary>
    [Theory]
    [InlineData("foto.JPG", nameof(PreviewKind.Image))]
    [InlineData("scatto.cr2", nameof(PreviewKind.Raw))]
    [InlineData("libro.pdf", nameof(PreviewKind.Pdf))]
    [InlineData("grafica.psd", nameof(PreviewKind.Psd))]
    [InlineData("logo.eps", nameof(PreviewKind.Ai))]
    [InlineData("film.mp4", nameof(PreviewKind.Video))]
    [InlineData("dati.csv", nameof(PreviewKind.Csv))]
    [InlineData("note.txt", nameof(PreviewKind.Text))]
    [InlineData("romanzo.epub", nameof(PreviewKind.Ebook))]
    [InlineData("fumetto.cbz", nameof(PreviewKind.Comic))]
    [InlineData("lettera.docx", nameof(PreviewKind.Docx))]
    [InlineData("vecchia.doc", nameof(PreviewKind.DocLegacy))]
    [InlineData("conti.xlsx", nameof(PreviewKind.Xlsx))]
    [InlineData("programma.exe", nameof(PreviewKind.Unsupported))]
    public void EachFileGetsItsPreviewKind(string name, string kind)
        => Assert.Equal(kind, PreviewService.KindFor(name).ToString());
}
