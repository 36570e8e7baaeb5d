/*
 * Runs FileOps.EnqueueAsync on files in two temporary folders, with AskConflict replaced by a
 * callback that records each asked name and gives a fixed resolution and apply-to-all flag.
 * Dispose clears the callback and deletes both folders. Each test checks the destination after one
 * resolution: replace, skip, apply to all or cancel.
 */
using NiceExplorer.Services;
using Xunit;
using R = NiceExplorer.Services.FileOps.Resolution;

namespace NiceExplorer.Tests;

// FileOps.AskConflict is shared: the tests that set it run one at a time, in one collection.
[Collection("FileOps")]
public class ConflictTests : IDisposable
{
    private readonly string src = Directory.CreateTempSubdirectory("ne-src").FullName;
    private readonly string dst = Directory.CreateTempSubdirectory("ne-dst").FullName;
    private readonly List<string> asked = [];

    public void Dispose()
    {
        FileOps.AskConflict = null;
        Directory.Delete(src, true);
        Directory.Delete(dst, true);
    }

    private string Src(string name, string text) { var p = Path.Combine(src, name); File.WriteAllText(p, text); return p; }
    private void Dst(string name, string text) => File.WriteAllText(Path.Combine(dst, name), text);
    private string Read(string name) => File.ReadAllText(Path.Combine(dst, name));

    /// <summary>
    /// The callback also checks that the conflict is reported against the destination folder.
    /// </summary>
    private void Answer(R res, bool all = false) =>
        FileOps.AskConflict = (name, isDir, folder) => { asked.Add(name); Assert.Equal(dst, folder); return (res, all); };

    [Fact]
    public async Task ReplaceOverwritesThroughTheTransferQueue()
    {
        var a = Src("a.txt", "nuovo");
        Dst("a.txt", "vecchio");
        Answer(R.Replace);
        TransferItem? done = null;
        // ItemDone is a static event, so only the item for this target is kept, and the handler is
        // removed in finally even when the copy throws.
        Action<TransferItem> onDone = i => { if (i.Target == Path.Combine(dst, "a.txt")) done = i; };
        TransferManager.ItemDone += onDone;
        try { await FileOps.EnqueueAsync([a], dst, move: false); }
        finally { TransferManager.ItemDone -= onDone; }
        Assert.Equal("nuovo", Read("a.txt"));
        Assert.Equal(TransferState.Done, done?.State);
        Assert.Equal(["a.txt"], asked);
        // No a.txt.nice-tmp file may be left beside the replaced file.
        Assert.False(File.Exists(Path.Combine(dst, "a.txt.nice-tmp")));
    }

    [Fact]
    public async Task ReplacingAFolderKeepsTheOldFileWhenTheNewOneCannotBeRead()
    {
        var folder = Directory.CreateDirectory(Path.Combine(src, "cartella")).FullName;
        var locked = Src(Path.Combine("cartella", "a.txt"), "nuovo");
        Directory.CreateDirectory(Path.Combine(dst, "cartella"));
        Dst(Path.Combine("cartella", "a.txt"), "vecchio");
        Answer(R.Replace);
        // FileShare.None keeps the source from being read during the copy, so the replace must
        // leave the old file and no extra file behind.
        using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await FileOps.EnqueueAsync([folder], dst, move: false);
        Assert.Equal("vecchio", Read(Path.Combine("cartella", "a.txt")));
        Assert.Single(Directory.GetFiles(Path.Combine(dst, "cartella")));
    }

    [Fact]
    public async Task SkipLeavesBothFilesAsTheyWere()
    {
        var a = Src("a.txt", "nuovo");
        Dst("a.txt", "vecchio");
        Answer(R.Skip);
        // Even with move set, skipping leaves the source file where it was.
        await FileOps.EnqueueAsync([a], dst, move: true);
        Assert.Equal("vecchio", Read("a.txt"));
        Assert.True(File.Exists(a));
        Assert.Single(Directory.GetFiles(dst));
    }

    [Fact]
    public async Task ApplyToAllAnswersTheLaterConflictsWithoutAsking()
    {
        var files = new[] { Src("a.txt", "1"), Src("b.txt", "2") };
        Dst("a.txt", "x"); Dst("b.txt", "y");
        Answer(R.Replace, all: true);
        await FileOps.EnqueueAsync(files, dst, move: false);
        // With apply-to-all, only a.txt is asked about, and b.txt is replaced with the same
        // answer.
        Assert.Equal(["a.txt"], asked);
        Assert.Equal("1", Read("a.txt"));
        Assert.Equal("2", Read("b.txt"));
    }

    [Fact]
    public async Task CancelStopsTheRestOfTheBatch()
    {
        var files = new[] { Src("a.txt", "1"), Src("b.txt", "2") };
        Dst("a.txt", "x");
        Answer(R.Cancel);
        await FileOps.EnqueueAsync(files, dst, move: false);
        Assert.Equal("x", Read("a.txt"));
        // Cancelling at a.txt stops the batch, so b.txt is never copied even though it had no
        // conflict.
        Assert.False(File.Exists(Path.Combine(dst, "b.txt")));
    }
}
