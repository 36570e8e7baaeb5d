using System.Collections;
using System.Reflection;
using NiceExplorer.Services;
using Xunit;

namespace NiceExplorer.Tests;

[CollectionDefinition("Language", DisableParallelization = true)]
public class LanguageCollection { }

/// <summary>LanguageManager.T through the text tables. SetMode would save the settings and
/// refresh the WPF windows, so the language is chosen by setting the private mode field (and
/// dropping the cache of the previous language) as SetMode does before its refresh.</summary>
[Collection("Language")]
public class LanguageTests
{
    private static string In(string language, Func<string> translate)
    {
        var type = typeof(LanguageManager);
        type.GetField("mode", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, language);
        ((IDictionary)type.GetField("Cache", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        return translate();
    }

    [Theory]
    [InlineData("it", "Tutti i file", "Aggiunti 3 file alla coda di riproduzione.", "Copiati 5 elementi.")]
    [InlineData("en", "All files", "Added 3 files to the playback queue.", "Copied 5 items.")]
    [InlineData("fr", "Tous les fichiers", "3 fichiers ajoutés à la file de lecture.", "5 éléments copiés.")]
    [InlineData("de", "Alle Dateien", "3 Dateien zur Wiedergabeliste hinzugefügt.", "5 Elemente kopiert.")]
    [InlineData("es", "Todos los archivos", "Añadidos 3 archivos a la cola de reproducción.", "Copiados 5 elementos.")]
    [InlineData("pt", "Todos os arquivos", "Adicionados 3 arquivos à fila de reprodução.", "Copiados 5 itens.")]
    public void FixedTextsAndPatternsTranslateIntoEachLanguage(string language, string allFiles, string queued, string copied)
    {
        Assert.Equal(allFiles, In(language, () => LanguageManager.T("Tutti i file")));
        // The pattern is translated before formatting (MainWindow) and after it (a status line
        // already shown, rewritten by the window pass).
        Assert.Equal(queued, In(language, () => string.Format(LanguageManager.T("Aggiunti {0} file alla coda di riproduzione."), 3)));
        Assert.Equal(copied, In(language, () => LanguageManager.T("Copiati 5 elementi.")));
    }

    [Fact]
    public void TextAlreadyShownKeepsItsMeaningInItsOwnLanguage()
    {
        // "Recortar" is Ritaglia in Spanish and Taglia in Portuguese.
        Assert.Equal("Recortar", In("es", () => LanguageManager.T(LanguageManager.T("Ritaglia"))));
        Assert.Equal("Recortar", In("pt", () => LanguageManager.T(LanguageManager.T("Taglia"))));
    }

    [Fact]
    public void UnknownTextComesBackUnchanged()
    {
        Assert.Equal("relazione finale.pdf", In("en", () => LanguageManager.T("relazione finale.pdf")));
        Assert.Equal("Una frase che nessuna tabella conosce.", In("de", () => LanguageManager.T("Una frase che nessuna tabella conosce.")));
    }

    [Fact]
    public void StatusLineTranslatesItsPhraseAndKeepsTheDetail()
    {
        Assert.Equal("FTP error: 530 Login incorrect", In("en", () => LanguageManager.T("Errore FTP: 530 Login incorrect")));
        Assert.Equal("Dossier introuvable : C:\\Dati", In("fr", () => LanguageManager.T("Cartella non trovata: C:\\Dati")));
        // An unknown phrase before ": " leaves the whole line as it is.
        Assert.Equal("Sconosciuto: dettaglio", In("en", () => LanguageManager.T("Sconosciuto: dettaglio")));
    }
}
