/*
 * Checks HD speech synthesis and its cache. The same voice, rate and text return the same file
 * without writing it again, and a faster rate makes a separate, shorter file. Cleaning the cache
 * deletes the files.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class ReadAloudTests
{
    [Fact]
    public async Task HdVoiceMakesAudioThatIsReusedUntilTheCacheIsCleaned()
    {
        // The voice must appear in the HD list exactly once.
        var voice = Assert.Single(ReadAloud.Voices("hd"), v => v.Name == "Elsa (it-IT, donna)");
        Assert.Equal("it-IT", voice.Lang);

        string first = await ReadAloud.SynthesizeAsync("hd", voice.Id, 1.0, "Ciao a tutti.", CancellationToken.None);
        var made = File.GetLastWriteTimeUtc(first);
        string again = await ReadAloud.SynthesizeAsync("hd", voice.Id, 1.0, "Ciao a tutti.", CancellationToken.None);
        string faster = await ReadAloud.SynthesizeAsync("hd", voice.Id, 1.5, "Ciao a tutti.", CancellationToken.None);

        Assert.Equal(first, again);
        Assert.Equal(made, File.GetLastWriteTimeUtc(again));
        Assert.NotEqual(first, faster);
        Assert.True(new FileInfo(faster).Length < new FileInfo(first).Length);
        ReadAloud.CleanCache();
        Assert.False(File.Exists(first));
    }
}
