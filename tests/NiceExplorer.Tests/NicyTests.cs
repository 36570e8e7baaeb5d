/*
 * Drives NicyChat with recording tool runners to check which host runs a requested tool and what
 * answer comes back. It then checks the situation text, file summaries, TextAssist's fix, replace
 * and diff, and AskWebAsync against a local SearchService.
 */
using NiceExplorer.Services;
using SearchServer;
using Xunit;

namespace NiceExplorer.Tests;

public class NicyTests
{
    private readonly List<string> ran = new();

    /// <summary>
    /// Returns a runner that logs each call into ran as name:tool(key=value,...), for example
    /// preview:rotate(degrees=180), and answers with reply.
    /// </summary>
    private Func<string, Dictionary<string, string>, string> Runner(string name, string reply) => (tool, args) =>
    {
        ran.Add($"{name}:{tool}({string.Join(",", args.Select(a => a.Key + "=" + a.Value))})");
        return reply;
    };

    [Fact]
    public async Task AToolTheModelAsksForRunsThroughTheHostAndItsReplyIsTheAnswer()
    {
        var chat = new NicyChat();
        var preview = Runner("preview", "Fatto: ho ruotato l'immagine.");
        var folder = Runner("folder", "Ho creato la cartella \"Foto\".");
        // docked in the preview, its runner wins and only its tools are offered
        Assert.Equal("Fatto: ho ruotato l'immagine.", await chat.AskAsync("rotate degrees=180 per favore", "", "", preview, folder));
        // With the preview runner given, new_folder is not offered. The answer does not repeat it,
        // and the log check below shows that no runner was called.
        Assert.DoesNotContain("new_folder", await chat.AskAsync("new_folder name=Foto", "", "", preview, folder));
        // in the main window
        Assert.Equal("Ho creato la cartella \"Foto\".", await chat.AskAsync("new_folder name=Foto", "", "", null, folder));
        Assert.Equal(new[] { "preview:rotate(degrees=180)", "folder:new_folder(name=Foto)" }, ran);
        // a tool the host does not know comes back empty
        Assert.Equal("Lo strumento \"duplicates\" qui non c'e'.", await chat.AskAsync("duplicates", "", "", null, Runner("folder", "")));
    }

    [Fact]
    public async Task TheModelIsToldTheFolderAndTheFileAtHand()
    {
        var situation = NicyChat.Situation(("C:\\Foto", new List<string> { "mare.jpg", "neve.jpg" }), "C:/Foto/mare.jpg", "formato JPG, 800 x 600 pixel");
        // The file line keeps only the current file's name, whichever separators its path uses,
        // followed by its description in brackets.
        Assert.Equal("Cartella aperta: C:\\Foto\nSelezionati: mare.jpg, neve.jpg\nFile: mare.jpg (formato JPG, 800 x 600 pixel)", situation);
        Assert.Equal("Cartella aperta: C:\\Foto", await new NicyChat().AskAsync("In che cartella sono?", situation, "", null, null));
    }

    [Fact]
    public async Task ASummaryTakesTheTextOfTheFileThroughSummaryText()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var txt = Path.Combine(dir, "nota.txt");
            File.WriteAllText(txt, "Il gatto dorme sul divano. Poi mangia.\n\nLa sera esce in giardino! " + string.Concat(Enumerable.Repeat("Altro testo qui. ", 40)));
            // Paragraph breaks become single spaces and the forty repeats are cut to two, so the
            // summary keeps only the leading sentences, each whole.
            Assert.Equal("Il gatto dorme sul divano. Poi mangia. La sera esce in giardino! Altro testo qui. Altro testo qui.",
                await new NicyChat().SummarizeAsync(txt));
            var empty = Path.Combine(dir, "vuoto.txt");
            File.WriteAllText(empty, "   ");
            Assert.Equal("Non c'e' testo da riassumere.", await new NicyChat().SummarizeAsync(empty));
            // Lyrics: the timestamps that open each line go, the sung words stay.
            var lyrics = Path.Combine(dir, "canzone.lrc");
            // The metadata line is dropped, and a line opening with two timestamps loses both.
            File.WriteAllText(lyrics, "[ar:Qualcuno]\n[00:01.20]Il gatto canta.\n[00:04.50][01:10.00]Poi dorme.\n");
            Assert.Equal("Il gatto canta. Poi dorme.", (await SummaryText.GetAsync(lyrics)).Text);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task TextAssistReplacesInsideTheBlanksOfTheSelection()
    {
        const string selection = "  ciao  ciao mondo ,come stai?\n";
        var proposal = await TextAssist.ProposeAsync(TextAssistKind.Fix, selection);
        // The fix drops the doubled word, capitalises, moves the space from before the comma to
        // after it and trims the outer blanks. ForReplace then restores the selection's own
        // leading spaces and final newline.
        Assert.Equal("Ciao mondo, come stai?", proposal);
        Assert.Equal("  Ciao mondo, come stai?\n", TextAssist.ForReplace(selection, proposal));
        var diff = TextAssist.Diff("il gatto nero", "il cane nero");
        // Word-level runs in order: 0 unchanged, -1 removed from the first text, 1 added from the
        // second.
        Assert.Equal(new[] { ("il ", 0), ("gatto", -1), ("cane", 1), (" nero", 0) }, diff);
    }
}

/// <summary>
/// Sharing this xUnit collection keeps these tests from running in parallel with its other members
/// while the process-wide NICE_SEARCH_URL is set.
/// </summary>
[Collection("search setting")]
public class NicyWebTests
{
    [Fact]
    public async Task AskWebAnswersFromTheResultsAndListsTheSources()
    {
        using var server = new SearchService(new Page[]
        {
            new("Batterie per portatili", "<p>Il modello X200 usa la batteria 42T4235. Costa poco.</p>"),
            new("Notebook X200", "<p>Il X200 ha lo schermo da 12 pollici.</p>"),
        });
        Environment.SetEnvironmentVariable("NICE_SEARCH_URL", server.Url);
        try
        {
            var answer = await new NicyChat().AskWebAsync("Qual e' la batteria giusta per il mio X200?", "", "X200 replacement battery");
            // The sources follow the answer after a blank line and a Fonti: heading, numbered from
            // 1, each with its page title.
            var parts = answer.Split("\n\nFonti:\n");
            Assert.Contains("Il modello X200 usa la batteria 42T4235.", parts[0]);
            Assert.StartsWith("1. Batterie per portatili: ", parts[1]);
        }
        finally { Environment.SetEnvironmentVariable("NICE_SEARCH_URL", null); }
    }
}
