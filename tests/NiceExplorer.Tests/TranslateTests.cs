/*
 * Checks batch translation against a local translation server, started for each test and reached
 * through NICE_TRANSLATE_URL, which Dispose clears. Also checks how OCR words are joined with or
 * without spaces.
 */
using NiceExplorer.Services;
using NiceExplorer.Stubs;
using Xunit;

namespace NiceExplorer.Tests;

public class TranslateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own server and request count.
    /// </summary>
    private readonly TranslateServer server = TranslateServer.Start();

    public TranslateTests() => Environment.SetEnvironmentVariable("NICE_TRANSLATE_URL", server.Url);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NICE_TRANSLATE_URL", null);
        server.Dispose();
    }

    [Fact]
    public async Task TextsComeBackTranslatedInTheirOrder()
    {
        var res = await ImageTranslate.TranslateTextsAsync(
            new[] { "Il gatto nero dorme.", "Buongiorno amico!", "" }, "it", "en");
        // Results keep the order of the inputs, and an empty text comes back empty.
        Assert.Equal(new[] { "The cat black sleeps.", "Hello friend!", "" }, res);
        // Subtitles give no source language: the service works it out.
        Assert.Equal(new[] { "Le chien mange" }, await ImageTranslate.TranslateTextsAsync(
            new List<string> { "The dog eats" }, "Autodetect", "fr", CancellationToken.None));
    }

    [Fact]
    public async Task LongTextsGoInPiecesTheServiceAccepts()
    {
        // 60 sentences of 18 bytes: too long for one query, so it is cut at sentence ends.
        string text = string.Join(" ", Enumerable.Repeat("Il cane mangia oggi.", 60));
        var pieces = ImageTranslate.Chunks(text);
        Assert.True(pieces.Count > 1);
        // Each piece fits MaxQueryBytes once encoded as UTF-8, and each ends at a full stop.
        Assert.All(pieces, p => Assert.True(System.Text.Encoding.UTF8.GetByteCount(p) <= ImageTranslate.MaxQueryBytes));
        Assert.All(pieces, p => Assert.EndsWith(".", p));
        // A single run of text with no spaces is still cut to fit.
        Assert.All(ImageTranslate.Chunks(new string('字', 400)), p => Assert.True(System.Text.Encoding.UTF8.GetByteCount(p) <= ImageTranslate.MaxQueryBytes));

        var res = await ImageTranslate.TranslateTextsAsync(new[] { text }, "it", "de");
        Assert.Equal(string.Join(" ", Enumerable.Repeat("Der hund isst heute.", 60)), res[0]);
        // Each piece takes one request, and the translated pieces are joined back with spaces into
        // a single result.
        Assert.Equal(pieces.Count, server.Requests);
    }

    [Fact]
    public async Task ARefusalFromTheServiceIsAnError()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ImageTranslate.TranslateTextsAsync(new[] { "ciao" }, "it", "xx"));
        // A refusal for target "xx" becomes an InvalidOperationException that carries the
        // service's message.
        Assert.Contains("INVALID TARGET LANGUAGE", ex.Message);
    }

    [Fact]
    public void SpacesGoOnlyBetweenCjkCharacters()
    {
        // CJK pieces are joined directly; a space goes in wherever Latin text meets a piece on
        // either side.
        Assert.Equal("你好世界", TesseractOcr.Join(new[] { "你好", "世界" }));
        Assert.Equal("日本語のテキスト", TesseractOcr.Join(new[] { "日本語", "の", "テキスト" }));
        Assert.Equal("Hello world", TesseractOcr.Join(new[] { "Hello", "world" }));
        Assert.Equal("我 love 你", TesseractOcr.Join(new[] { "我", "love", "你" }));
    }
}
