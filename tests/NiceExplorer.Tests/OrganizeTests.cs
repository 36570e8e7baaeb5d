/*
 * Plans and runs FileOrganizer moves in a fresh temporary folder per test. Plan pairs each file
 * with a target folder. Execute moves the files, collects failures and returns the moves done, and
 * Undo moves them back from that record. SearchFilter's type matching is checked against the same
 * categories.
 */
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

public class OrganizeTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ne-org").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Make(string name, string text = "x")
    {
        string p = Path.Combine(dir, name);
        // Creates missing parent folders, so a name with a subfolder, such as Immagini/foto.png,
        // can be made.
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public void ByTypeMovesEachFileIntoItsCategoryAndUndoPutsThemBack()
    {
        var files = new[] { Make("foto.JPG"), Make("film.mkv"), Make("note.txt"), Make("strano.xyz") };
        var plan = FileOrganizer.Plan(files, byRules: false, null, null);
        // The category follows the extension regardless of case (JPG), and an unknown extension
        // goes to Altro. The plan keeps the input order.
        Assert.Equal(new[] { "Immagini", "Video", "Testi e codice", "Altro" }, plan.Select(m => m.Folder));

        var failed = new List<string>();
        var done = FileOrganizer.Execute(plan, failed);
        Assert.Empty(failed);
        Assert.True(File.Exists(Path.Combine(dir, "Immagini", "foto.JPG")));
        Assert.True(File.Exists(Path.Combine(dir, "Altro", "strano.xyz")));
        Assert.False(File.Exists(files[0]));

        Assert.Equal(4, FileOrganizer.Undo(done));
        Assert.All(files, f => Assert.True(File.Exists(f)));
        // The folders the move created and left empty are gone again.
        Assert.False(Directory.Exists(Path.Combine(dir, "Immagini")));
    }

    [Fact]
    public void NameRulesComeBeforeExtensionRulesAndUnmatchedFilesStay()
    {
        var files = new[] { Make("fattura marzo.pdf"), Make("logo.psd"), Make("icona.AI"), Make("lettera.pdf") };
        var plan = FileOrganizer.Plan(files, byRules: true,
            extRules: ["psd, .ai=Grafica", "zip=", "rotta"],
            nameRules: ["FATTURA=Fatture", "x=a/b"]);
        Assert.Equal(new[] { ("fattura marzo.pdf", "Fatture"), ("logo.psd", "Grafica"), ("icona.AI", "Grafica") },
            plan.Select(m => (Path.GetFileName(m.Source), m.Folder)));
    }

    [Fact]
    public void AMoveNeverOverwritesAFileAlreadyInTheFolder()
    {
        string src = Make("foto.png", "nuova");
        Make(Path.Combine("Immagini", "foto.png"), "vecchia");
        var done = FileOrganizer.Execute(FileOrganizer.Plan([src], false, null, null), []);
        // Because foto.png already exists, the move picks foto (2).png and the old file's text
        // stays as it was.
        Assert.Equal(Path.Combine(dir, "Immagini", "foto (2).png"), done.Single().To);
        Assert.Equal("vecchia", File.ReadAllText(Path.Combine(dir, "Immagini", "foto.png")));
    }

    [Fact]
    public void SearchFilterTypeIsTheOrganizerCategory()
    {
        var f = new FileInfo(Make("canzone.flac"));
        Assert.True(new SearchFilter(Type: "Audio").Matches(f));
        Assert.False(new SearchFilter(Type: "Video").Matches(f));
    }
}
