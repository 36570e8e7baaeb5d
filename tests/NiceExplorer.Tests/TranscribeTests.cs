/*
 * Checks where transcription output goes and how cues become SRT and plain-text files.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

/// <summary>Where the transcription writes and what its subtitle files hold (recognition itself needs Windows).</summary>
public class TranscribeTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-trans").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void OutputGoesBesideTheMediaOrToDownloadsWhenThatFolderCannotBeWritten()
    {
        string media = Path.Combine(dir, "intervista.mp3");
        Assert.Equal(dir, WhisperTranscriber.OutputDir(media));
        // Checking that the folder can be written leaves nothing behind in it.
        Assert.Empty(Directory.GetFileSystemEntries(dir));

        string gone = Path.Combine(dir, "sparita", "clip.mp4");
        // A media folder that does not exist falls back to Downloads under the user profile.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            WhisperTranscriber.OutputDir(gone));
    }

    [Fact]
    public void SubtitlesAreNumberedCuesWithTheTextGivenForEachOne()
    {
        // SRT cues are numbered from 1, separated by a blank line, and use CRLF on every platform.
        // The text comes from the second argument, not from the cues.
        var cues = new List<WhisperTranscriber.Cue>
        {
            new("00:00:00,000", "00:00:02,500", "Ciao a tutti"),
            new("00:00:02,500", "00:01:00,040", "Benvenuti"),
        };
        // The translated file reuses the cues' times with the translated lines.
        Assert.Equal("1\r\n00:00:00,000 --> 00:00:02,500\r\nHello everyone\r\n\r\n2\r\n00:00:02,500 --> 00:01:00,040\r\nWelcome\r\n\r\n",
            WhisperTranscriber.SrtText(cues, ["Hello everyone", "Welcome"]));
        // Plain text puts the platform newline after every line, the last one included.
        Assert.Equal("Ciao a tutti" + Environment.NewLine + "Benvenuti" + Environment.NewLine,
            WhisperTranscriber.TxtText(cues.Select(c => c.Text)));
    }
}
