// Stand-in for the language model behind the Nicy assistant: its chat with tool calls, the file
// summaries and the text assist of the editor. The real model lives outside the project and cannot
// be had here, so this plain one answers from the request itself:
//  - chat: a tool call when the message names one of the tools it is offered, with the arguments
//    written as name=value (or name: value, in quotes when they hold spaces); otherwise the lines
//    of the material (the request's, plus the message beyond its first paragraph) that share most
//    words with the question; when none does, the list of the tools it is offered;
//  - summary: the leading sentences of the text;
//  - text assist: simple rules per style (fix, simpler, formal, friendly, shorter, expand).
using System.Text.RegularExpressions;

namespace NicyModel;

/// <summary>A tool the model may ask for: its name, what it does and the names of its arguments.</summary>
public sealed record Tool(string Name, string Description, params string[] Args);

/// <summary>One message of the conversation.</summary>
public sealed record Turn(bool FromUser, string Text);

/// <summary>
/// What the model is asked: how to behave, the material to answer from, the conversation so far
/// (the last user turn is the question) and the tools it may call.
/// </summary>
public sealed record ChatRequest(string Instructions, string Material, IReadOnlyList<Turn> Turns, IReadOnlyList<Tool> Tools);

/// <summary>The model's answer: a text, or the tool to run with its arguments.</summary>
public sealed record Reply(string Text, string? Tool = null, Dictionary<string, string>? Args = null);

public sealed class LanguageModel
{
    public Task<Reply> ChatAsync(ChatRequest request, CancellationToken ct = default) => Task.Run(() => Chat(request), ct);

    public Task<string> SummarizeAsync(string text, CancellationToken ct = default) => Task.Run(() => Summary(text), ct);

    /// <summary>Rewrites <paramref name="text"/> in a style: fix, simpler, formal, friendly, shorter or expand.</summary>
    public Task<string> RewriteAsync(string text, string style, CancellationToken ct = default) => Task.Run(() => Rewrite(text, style), ct);

    private static Reply Chat(ChatRequest req)
    {
        var message = req.Turns.LastOrDefault(t => t.FromUser)?.Text ?? "";
        var tool = req.Tools.Where(t => Regex.IsMatch(message, @"(?<!\w)" + Regex.Escape(t.Name).Replace("_", "[_ ]") + @"(?!\w)", RegexOptions.IgnoreCase))
                            .MaxBy(t => t.Name.Length);
        if (tool != null)
        {
            var args = new Dictionary<string, string>();
            foreach (var a in tool.Args)
            {
                var m = Regex.Match(message, @"(?<!\w)" + Regex.Escape(a) + @"\s*[=:]\s*(?:""([^""]*)""|'([^']*)'|([^\s,;]+))", RegexOptions.IgnoreCase);
                if (m.Success) args[a] = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value.TrimEnd('.', '!', '?');
            }
            return new Reply("", tool.Name, args);
        }
        var parts = Regex.Split(message.Trim(), @"\n\s*\n");
        var lines = parts.Skip(1).Prepend(req.Material).SelectMany(p => p.Split('\n'))
                         .SelectMany(l => Regex.Split(l.Trim(), @"(?<=[.!?])\s+")).Where(l => l.Length > 0).ToList();
        var asked = Stems(parts[0]).ToHashSet();
        var best = lines.Select((l, i) => (l, i, score: Stems(l).Distinct().Count(asked.Contains)))
                        .Where(x => x.score > 0).OrderByDescending(x => x.score).ThenBy(x => x.i).Take(4)
                        .OrderBy(x => x.i).Select(x => x.l).ToList();
        if (best.Count > 0) return new Reply(string.Join("\n", best));
        return new Reply(req.Tools.Count == 0 ? "Nel materiale che ho non trovo niente su questo."
            : "Posso usare questi strumenti (scrivi il nome e gli argomenti, per esempio " + req.Tools[0].Name
              + string.Concat(req.Tools[0].Args.Select(a => " " + a + "=...")) + "):\n"
              + string.Join("\n", req.Tools.Select(t => $"- {t.Name}" + (t.Args.Length > 0 ? $" ({string.Join(", ", t.Args)})" : "") + ": " + t.Description)));
    }

    private static readonly HashSet<string> StopWords = new(
        "che chi per con non una uno del della dei degli delle nel nella sul sulla alla dal gli come cosa sono questo questa mio mia the and for with what this that are you how".Split(' '));

    /// <summary>Words of three letters or more, cut to five so plurals and verb forms meet.</summary>
    private static IEnumerable<string> Stems(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"\w{3,}").Select(m => m.Value).Where(w => !StopWords.Contains(w)).Select(w => w.Length > 5 ? w[..5] : w);

    private static string Summary(string text)
    {
        var taken = new List<string>();
        int length = 0;
        foreach (var s in Regex.Split(Regex.Replace(text, @"\s+", " ").Trim(), @"(?<=[.!?])\s+"))
        {
            if (s.Length == 0 || taken.Count == 5 || (taken.Count > 0 && length + s.Length > 700)) break;
            taken.Add(s);
            length += s.Length + 1;
        }
        return string.Join(" ", taken);
    }

    private static string Rewrite(string text, string style) =>
        string.Concat(Regex.Split(text, @"(\r?\n)").Select(line => line.Trim().Length == 0 ? line : Fix(style switch
        {
            "simpler" => Simpler(line.Replace(';', '.')),
            "formal" => Regex.Replace(Swap(line, Formal), @"\s*[:;]-?[)D(P]|!+", m => m.Value.StartsWith('!') ? "." : ""),
            "friendly" => Regex.Replace(Swap(line, Friendly), @"\.\s*$", "!"),
            "shorter" => Shorter(line),
            "expand" => Swap(line, Abbreviations),
            _ => line,
        })));

    /// <summary>Blanks, spaces around punctuation, repeated words and capitals after a full stop.</summary>
    private static string Fix(string line)
    {
        var indent = line[..(line.Length - line.TrimStart().Length)];
        var s = Regex.Replace(line.Trim(), @"[ \t]{2,}", " ");
        s = Regex.Replace(s, @"[ \t]+([,.;:!?])(?=\s|\p{L}|$)", "$1");
        s = Regex.Replace(s, @"([,;:])(?=\p{L})", "$1 ");
        s = Regex.Replace(s, @"([.!?])(?=\p{Lu})", "$1 ");
        s = Regex.Replace(s, @"\b(\p{L}+)(\s+\1\b)+", "$1", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"(^|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        return indent + s;
    }

    /// <summary>A sentence of more than 20 words is cut at the first comma after its eighth word.</summary>
    private static string Simpler(string line) => string.Join(" ", Regex.Split(line, @"(?<=[.!?])\s+").Select(s =>
    {
        var w = s.Split(' ');
        for (int i = 8; w.Length > 20 && i < w.Length - 4; i++)
            if (w[i].EndsWith(','))
                return string.Join(' ', w[..(i + 1)]).TrimEnd(',') + ". " + Simpler(string.Join(' ', w[(i + 1)..]));
        return s;
    }));

    /// <summary>No asides in brackets, no filler words, and sentences only up to 60% of the line.</summary>
    private static string Shorter(string line)
    {
        var s = Regex.Replace(line, @"\s*\([^)]*\)", "");
        s = Regex.Replace(s, @"\b(praticamente|sostanzialmente|davvero|veramente|assolutamente|proprio|decisamente|really|very|basically|actually|just|quite)\b\s*", "", RegexOptions.IgnoreCase);
        var kept = new List<string>();
        foreach (var sentence in Regex.Split(s, @"(?<=[.!?])\s+"))
            if (kept.Count == 0 || kept.Sum(k => k.Length + 1) + sentence.Length <= s.Length * 0.6) kept.Add(sentence);
            else break;
        return string.Join(" ", kept);
    }

    private static readonly Dictionary<string, string> Formal = new()
    {
        ["ciao"] = "buongiorno", ["ok"] = "d'accordo", ["okay"] = "d'accordo", ["grazie"] = "la ringrazio",
        ["un sacco di"] = "molti", ["roba"] = "materiale", ["hey"] = "salve", ["hi"] = "hello", ["thanks"] = "thank you",
        ["gonna"] = "going to", ["wanna"] = "want to", ["don't"] = "do not", ["can't"] = "cannot", ["won't"] = "will not",
        ["it's"] = "it is", ["i'm"] = "I am",
    };

    private static readonly Dictionary<string, string> Friendly = new()
    {
        ["buongiorno"] = "ciao", ["salve"] = "ciao", ["la ringrazio"] = "grazie", ["cordiali saluti"] = "a presto",
        ["distinti saluti"] = "a presto", ["hello"] = "hi", ["do not"] = "don't", ["cannot"] = "can't", ["thank you"] = "thanks",
    };

    private static readonly Dictionary<string, string> Abbreviations = new()
    {
        ["cmq"] = "comunque", ["nn"] = "non", ["xché"] = "perché", ["xke"] = "perché", ["xk"] = "perché", ["tt"] = "tutto",
        ["qlc"] = "qualche", ["qlcs"] = "qualcosa", ["ecc."] = "eccetera", ["es."] = "ad esempio", ["pls"] = "per favore",
        ["msg"] = "messaggio", ["tel"] = "telefono", ["e.g."] = "for example", ["i.e."] = "that is", ["etc."] = "et cetera",
        ["asap"] = "as soon as possible", ["btw"] = "by the way", ["thx"] = "thanks",
    };

    /// <summary>Whole words or phrases swapped by the table, the longest first, keeping a capital initial.</summary>
    private static string Swap(string line, Dictionary<string, string> table) =>
        Regex.Replace(line, @"(?<!\w)(" + string.Join("|", table.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + @")(?!\w)", m =>
        {
            var to = table[m.Value.ToLowerInvariant()];
            return char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(to[0]) + to[1..] : to;
        }, RegexOptions.IgnoreCase);
}
