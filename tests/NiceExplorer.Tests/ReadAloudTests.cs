using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class ReadAloudTests
{
    [Fact]
    public async Task HdVoiceMakesAudioThatIsReusedUntilTheCacheIsCleaned()
    {
        var voice = Assert.Single(ReadAloud.Voices("hd"), v => v.Name == "Elsa (it-IT, donna)");
        Assert.Equal("it-IT", voice.Lang);

        string a = await ReadAloud.SynthesizeAsync("hd", voice.Id, 1.0, "Ciao a tutti.", CancellationToken.None);
        var made = File.GetLastWriteTimeUtc(a);
        string again = await ReadAloud.SynthesizeAsync("hd", voice.Id, 1.0, "Ciao a tutti.", CancellationToken.None);
        string faster = await ReadAloud.SynthesizeAsync("hd", voice.Id, 1.5, "Ciao a tutti.", CancellationToken.None);

        Assert.Equal(a, again);
        Assert.Equal(made, File.GetLastWriteTimeUtc(again));
        Assert.NotEqual(a, faster);
        Assert.True(new FileInfo(faster).Length < new FileInfo(a).Length);
        ReadAloud.CleanCache();
        Assert.False(File.Exists(a));
    }
}
