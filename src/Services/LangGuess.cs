/*
 * Guesses a text's language by counting how many of its words appear in short per-language lists
 * of very common words, and returns null when the result is too weak or too close to call.
 */
namespace NiceExplorer.Services;

using System.Text.RegularExpressions;

public static class LangGuess
{
    // very common words per language — whichever language's words dominate wins
    static readonly Dictionary<string, string[]> words = new()
    {
        ["it"] = "il lo la le gli di che e non un una per con del della dei sono come ma anche questo questa mi ti si ho hai ha cosa perché più molto nel nella alla al sul".Split(' '),
        ["en"] = "the of and to in is that it for you was with as are on be this have not but they at from or what we your can will my all there".Split(' '),
        ["fr"] = "le la les des et est que pas pour dans un une vous nous je il elle ce qui sur avec ne se au du mais comme tout plus sont très fait".Split(' '),
        ["de"] = "der die das und ist nicht ein eine zu den mit sich auf für von dem ich sie es wir auch aber wie noch nur oder wird sind bei nach".Split(' '),
        ["es"] = "el la los las de que y en un una es por con no para su al lo como pero más este esta del se muy está yo tu mi son también".Split(' '),
        ["pt"] = "o a os as de que e em um uma é por com não para seu ao como mas mais este esta do da se muito está eu tu meu são também você".Split(' ')
    };

    /// Best guess at the language ("it"/"en"/"fr"/...) of `text`, or null if unsure.
    public static string? Guess(string text)
    {
        // Lowercases with the invariant culture, then splits into runs of letters and apostrophes,
        // so digits, spaces and punctuation only separate words.
        var toks = Regex.Matches(text.ToLowerInvariant(), @"[\p{L}']+").Select(m => m.Value).ToList();
        // Fewer than three words is too little evidence to guess from.
        if (toks.Count < 3) return null;
        // A word found in several lists, such as "la" or "de", counts for every language that has
        // it.
        var scores = words.ToDictionary(kv => kv.Key,
                                        kv => toks.Count(t => kv.Value.Contains(t)));
        var ranked = scores.OrderByDescending(kv => kv.Value).ToList();
        // The winner needs at least 2 hits and at least 1.5 times the runner-up's count: 6 against
        // 4 passes, 5 against 4 gives null, and any tie gives null.
        if (ranked[0].Value < 2 || ranked[0].Value < ranked[1].Value * 1.5) return null;
        return ranked[0].Key;
    }
}
