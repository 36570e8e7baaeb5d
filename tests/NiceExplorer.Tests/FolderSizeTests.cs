/*
 * Checks that FolderSizes.Compute adds up the bytes of every file in a tree, and that Set caches
 * the total, which TryGet reports as fresh. It also checks that the delayed save lands in the
 * redirected config folder, and that a cancelled token stops the walk. XDG_CONFIG_HOME points to a
 * second temp folder that is deleted with the first.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

[Collection("AppData")]
public sealed class FolderSizeTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-fsize-").FullName;
    private readonly string config = Directory.CreateTempSubdirectory("ne-fsize-cfg-").FullName;
    private readonly string? oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public FolderSizeTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        Directory.Delete(dir, true);
        Directory.Delete(config, true);
    }

    // Compute totals every file of the tree; Set stores it and TryGet reports it as fresh.
    [Fact]
    public async Task ComputedSizeIsStoredAndReadBackFresh()
    {
        File.WriteAllBytes(Path.Combine(dir, "a.bin"), new byte[1000]);
        Directory.CreateDirectory(Path.Combine(dir, "sub", "deep"));
        File.WriteAllBytes(Path.Combine(dir, "sub", "b.bin"), new byte[234]);
        File.WriteAllBytes(Path.Combine(dir, "sub", "deep", "c.bin"), new byte[5]);

        long size = FolderSizes.Compute(dir, CancellationToken.None);
        // 1000 + 234 + 5 = 1239, so files two levels down are counted.
        Assert.Equal(1239, size);

        FolderSizes.Set(dir, size);
        Assert.True(FolderSizes.TryGet(dir, out long cached, out bool fresh));
        Assert.Equal((1239L, true), (cached, fresh));

        // The delayed save lands in the redirected config folder, not the real one.
        string saved = Path.Combine(config, "NiceExplorer", "foldersizes.json");
        string text = "";
        // The save is delayed, so the test checks up to 50 times, 100 ms apart (about 5 s), until
        // the file holds the total.
        for (int i = 0; i < 50 && !text.Contains("1239"); i++)
        {
            await Task.Delay(100);
            text = File.Exists(saved) ? File.ReadAllText(saved) : "";
        }
        Assert.Contains("1239", text);
        // Removes the cached entry for this temp folder once the test has checked it.
        FolderSizes.Forget(dir);
    }

    // A cancelled token stops the walk with OperationCanceledException.
    [Fact]
    public void CancelledTokenStopsCompute()
    {
        File.WriteAllBytes(Path.Combine(dir, "a.bin"), new byte[10]);
        // A token that is already cancelled throws here, while LocalFileSystem.EnumerateDirectory
        // just returns nothing.
        Assert.Throws<OperationCanceledException>(() => FolderSizes.Compute(dir, new CancellationToken(true)));
    }
}
