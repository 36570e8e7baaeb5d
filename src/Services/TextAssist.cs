using System.Text.RegularExpressions;

namespace NiceExplorer.Services;

/// <summary>What the text assist of the editor is asked for.</summary>
public enum TextAssistKind { Fix, Simpler, Formal, Friendly, Shorter, Expand }

/// <summary>
/// The text assist (correct, rewrite, shorten, expand): asks Nicy's model for the proposal, tells
/// what changes against the original and prepares the text that replaces it.
/// </summary>
public static class TextAssist
{
    /// <summary>The model's rewrite of the text in the chosen kind, without outer blanks.</summary>
    public static async Task<string> ProposeAsync(TextAssistKind kind, string input, CancellationToken ct = default)
        => (await NicyChat.Model.RewriteAsync(input.Trim(), kind.ToString().ToLowerInvariant(), ct)).Trim();

    /// <summary>
    /// What goes in place of the input on "replace": the proposal inside the input's own leading
    /// and trailing blanks, so a selection that ended with a line break still ends with one.
    /// </summary>
    public static string ForReplace(string input, string proposal)
    {
        var core = input.Trim();
        if (core.Length == 0) return proposal;
        int lead = input.Length - input.TrimStart().Length;
        return input[..lead] + proposal.Trim() + input[(lead + core.Length)..];
    }

    /// <summary>
    /// The proposal as pieces marked kept (0), added (1) or removed (-1) against the input, word by
    /// word (longest common subsequence). Past four million comparisons the proposal comes back as
    /// one kept piece, unmarked.
    /// </summary>
    public static List<(string Text, int Change)> Diff(string before, string after)
    {
        var a = Regex.Matches(before, @"\s+|\S+").Select(m => m.Value).ToArray();
        var b = Regex.Matches(after, @"\s+|\S+").Select(m => m.Value).ToArray();
        var pieces = new List<(string Text, int Change)>();
        void Add(string t, int c)
        {
            if (pieces.Count > 0 && pieces[^1].Change == c) pieces[^1] = (pieces[^1].Text + t, c);
            else pieces.Add((t, c));
        }
        if ((long)a.Length * b.Length > 4_000_000) { Add(after, 0); return pieces; }
        // lcs[i, j]: length of the common subsequence of a[i..] and b[j..]
        var lcs = new int[a.Length + 1, b.Length + 1];
        for (int i = a.Length - 1; i >= 0; i--)
            for (int j = b.Length - 1; j >= 0; j--)
                lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
        int x = 0, y = 0;
        while (x < a.Length || y < b.Length)
        {
            if (x < a.Length && y < b.Length && a[x] == b[y]) { Add(a[x], 0); x++; y++; }
            else if (x < a.Length && (y == b.Length || lcs[x + 1, y] >= lcs[x, y + 1])) Add(a[x++], -1);
            else Add(b[y++], 1);
        }
        return pieces;
    }
}
