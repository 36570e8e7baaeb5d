using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

/// <summary>
/// What the main window keeps between runs in settings.json: the folder (and FTP pair) to resume,
/// the folder usage scores behind the suggested favourites, and the dual-pane choice.
/// </summary>
public class WindowStateTests
{
    [Fact]
    public void ResumePairUsageAndDualPaneSurviveARestart()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ne-settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);   // an absent folder makes GetFolderPath answer ""
        string? old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            var seen = new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);
            AppSettingsStore.Save(new AppSettings
            {
                LastPath = @"C:\Sito\img",
                LastFtpKey = "example.test|21|user|ftp",
                LastFtpLocalBase = @"C:\Sito",
                LastFtpRemoteBase = "/www",
                LastFtpRemotePath = "/www/img",
                DualPane = true,
                Usage = new() { [@"C:\Lavoro"] = new FolderUsage { Score = 960, Updated = seen } },
                DismissedSuggestions = new() { @"C:\Temp" },
            });

            var back = AppSettingsStore.Load();
            Assert.Equal(@"C:\Sito\img", back.LastPath);
            Assert.Equal("example.test|21|user|ftp", back.LastFtpKey);
            Assert.Equal((@"C:\Sito", "/www", "/www/img"), (back.LastFtpLocalBase, back.LastFtpRemoteBase, back.LastFtpRemotePath));
            Assert.True(back.DualPane);
            // The half-life decay subtracts Updated from UtcNow: the time must come back as UTC.
            var u = back.Usage![@"C:\Lavoro"];
            Assert.Equal(960, u.Score);
            Assert.Equal(seen, u.Updated);
            Assert.Equal(DateTimeKind.Utc, u.Updated.Kind);
            Assert.Equal(new[] { @"C:\Temp" }, back.DismissedSuggestions);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
