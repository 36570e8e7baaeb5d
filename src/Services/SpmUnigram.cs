namespace NiceExplorer.Services;

using System.IO;
using System.Text.RegularExpressions;

// SentencePiece "unigram" tokenizer read straight out of its .model file, and a Viterbi
// encoder on top of it.
internal sealed class SpmUnigram
{
    private readonly Dictionary<string, float> scores = new();
    private int maxLen = 1;
    private float minScore;

    public static SpmUnigram Load(string path)
    {
        var s = new SpmUnigram();
        var data = File.ReadAllBytes(path);
        int p = 0;
        // model.pieces is field 1, wire type 2, of ModelProto. Everything else is skipped.
        while (p < data.Length)
        {
            ulong tag = Varint(data, ref p);
            // The low three bits of a protobuf tag hold the wire type and the rest hold the field
            // number.
            int field = (int)(tag >> 3), wt = (int)(tag & 7);
            if (wt == 2)
            {
                // The end is fixed before reading the body, so the outer loop resumes at the right
                // place however much of the body is read.
                int len = (int)Varint(data, ref p), end = p + len;
                if (field == 1)
                {
                    string piece = null!;
                    float score = 0f;
                    int type = 1;                       // SentencePiece.NORMAL
                    int q = p;
                    while (q < end)
                    {
                        ulong t = Varint(data, ref q);
                        int f = (int)(t >> 3), w = (int)(t & 7);
                        // Inside a piece, field 1 is the text, field 2 the float score and field 3
                        // the type; other fields are stepped over by their wire size.
                        if (w == 2) { int l = (int)Varint(data, ref q); if (f == 1) piece = System.Text.Encoding.UTF8.GetString(data, q, l); q += l; }
                        else if (w == 5) { if (f == 2) score = BitConverter.ToSingle(data, q); q += 4; }
                        else if (w == 0) { ulong v = Varint(data, ref q); if (f == 3) type = (int)v; }
                        else if (w == 1) q += 8;
                    }
                    // Control, unknown and byte pieces are left out, so Encode never picks them.
                    if (piece != null && (type == 1 || type == 4))   // NORMAL or USER_DEFINED
                    {
                        s.scores[piece] = score;
                        s.maxLen = Math.Max(s.maxLen, piece.Length);
                        // minScore starts at zero, so it only drops when some score is negative.
                        s.minScore = Math.Min(s.minScore, score);
                    }
                }
                p = end;
            }
            else if (wt == 0) Varint(data, ref p);
            else if (wt == 5) p += 4;
            else if (wt == 1) p += 8;
            else break;
        }
        return s;
    }

    static ulong Varint(byte[] b, ref int pos)
    {
        ulong r = 0; int shift = 0;
        // Each byte gives seven bits, low bits first, and a clear top bit ends the number; input
        // that runs out returns the bits read so far.
        while (pos < b.Length) { byte x = b[pos++]; r |= (ulong)(x & 0x7f) << shift; if ((x & 0x80) == 0) break; shift += 7; }
        return r;
    }

    /// <summary>Tokenize text the way SentencePiece would: NFKC, collapse spaces, "▁" in front of
    /// every word, then the segmentation that maximises the sum of piece scores.</summary>
    public List<string> Encode(string text)
    {
        text = Regex.Replace(text.Normalize(System.Text.NormalizationForm.FormKC), @"\s+", " ").Trim();
        if (text.Length == 0) return new List<string>();
        text = "▁" + text.Replace(' ', '▁');
        // A character no piece covers costs 10 below the lowest piece score, so it is only
        // taken on its own as a last resort.
        int n = text.Length;
        var best = new float[n + 1];
        var from = new int[n + 1];
        for (int i = 1; i <= n; i++) best[i] = float.NegativeInfinity;
        // With a lowest score of -12 an unknown character costs -22, which is worse than any known
        // piece.
        float xfloor = minScore - 10f;
        for (int i = 0; i < n; i++)
        {
            if (float.IsNegativeInfinity(best[i])) continue;
            bool covered = false;
            // Pieces longer than the longest in the vocabulary cannot match, so the lengths tried
            // stop at maxLen.
            for (int j = 1; j <= maxLen && i + j <= n; j++)
            {
                if (!scores.TryGetValue(text.Substring(i, j), out float sc)) continue;
                covered = true;
                if (best[i] + sc > best[i + j]) { best[i + j] = best[i] + sc; from[i + j] = i; }
            }
            // The fallback is used only when no piece starts here, so every reachable position
            // still leads to the end and the backtrack from n always reaches 0.
            if (!covered && best[i] + xfloor > best[i + 1]) { best[i + 1] = best[i] + xfloor; from[i + 1] = i; }
        }
        var pieces = new List<string>();
        // Walking from the end through from[] gives the pieces in reverse order.
        for (int i = n; i > 0; i = from[i]) pieces.Add(text.Substring(from[i], i - from[i]));
        pieces.Reverse();
        // Every piece the vocabulary doesn't know becomes "<unk>".
        for (int k = 0; k < pieces.Count; k++)
            if (!scores.ContainsKey(pieces[k])) pieces[k] = "<unk>";
        return pieces;
    }
}
