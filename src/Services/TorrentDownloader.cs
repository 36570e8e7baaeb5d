using System.Diagnostics;
using System.IO;
using TorrentSwarm;

namespace NiceExplorer.Services;

/// <summary>
/// Link magnet: riconoscimento, nome indicato nel link e scaricamento in background, con
/// avanzamento, pausa e ripresa di un download lasciato a meta'.
/// </summary>
public static class TorrentDownloader
{
    /// <summary>A parsed magnet link: the info-hash (lowercase hex), the suggested name and the
    /// web seeds.</summary>
    internal sealed record Magnet(string InfoHash, string? Name, List<string> WebSeeds);

    public static bool IsMagnet(string text) => Parse(text) != null;

    /// <summary>The name the link suggests ("dn="), or null when it gives none.</summary>
    public static string? MagnetName(string url) => Parse(url)?.Name;

    /// <summary>
    /// Reads "magnet:?xt=urn:btih:HASH&amp;dn=NAME&amp;ws=URL...". The hash is 40 hex digits or 32
    /// base32 letters (v1), or a "btmh" SHA-256 multihash (v2); the first "xt" that is one of
    /// these counts. Keys may carry an index ("ws.1"). Null when the text is not such a link.
    /// </summary>
    internal static Magnet? Parse(string text)
    {
        text = text.Trim();
        if (!text.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) return null;
        string? hash = null, name = null;
        var seeds = new List<string>();
        foreach (var part in text[8..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            if (eq <= 0) continue;
            string key = part[..eq].ToLowerInvariant(), raw = part[(eq + 1)..];
            int dot = key.IndexOf('.');
            if (dot > 0) key = key[..dot];
            string value;
            // Query strings write spaces as '+', so "dn=My+File" is "My File"; a malformed escape
            // leaves the parameter out.
            try { value = Uri.UnescapeDataString(key == "dn" ? raw.Replace('+', ' ') : raw).Trim(); }
            catch (UriFormatException) { continue; }
            if (key == "xt") hash ??= HashOf(value);
            else if (key == "dn" && value.Length > 0) name ??= value;
            else if (key == "ws" && value.Length > 0) seeds.Add(value);
        }
        return hash == null ? null : new Magnet(hash, name, seeds);
    }

    private static string? HashOf(string xt)
    {
        if (xt.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase))
        {
            var h = xt[9..];
            if (h.Length == 40 && h.All(Uri.IsHexDigit)) return h.ToLowerInvariant();
            if (h.Length == 32 && FromBase32(h) is { } bytes) return Convert.ToHexStringLower(bytes);
        }
        else if (xt.StartsWith("urn:btmh:1220", StringComparison.OrdinalIgnoreCase))
        {
            var h = xt[13..];
            if (h.Length == 64 && h.All(Uri.IsHexDigit)) return h.ToLowerInvariant();
        }
        return null;
    }

    /// <summary>RFC 4648 base32 (A-Z, 2-7, any case) to bytes; null on any other letter.</summary>
    private static byte[]? FromBase32(string s)
    {
        var bytes = new byte[s.Length * 5 / 8];
        int bits = 0, acc = 0, k = 0;
        foreach (char c in s.ToUpperInvariant())
        {
            int v = c is >= 'A' and <= 'Z' ? c - 'A' : c is >= '2' and <= '7' ? c - '2' + 26 : -1;
            if (v < 0) return null;
            acc = (acc << 5) | v;
            bits += 5;
            if (bits >= 8) { bits -= 8; bytes[k++] = (byte)(acc >> bits); acc &= (1 << bits) - 1; }
        }
        return bytes;
    }

    /// <summary>
    /// Scarica il torrent in <paramref name="dest"/> e restituisce il percorso del file. Il log
    /// riceve "Nome: ..." appena il nome e' noto; percent va da 0 a 100; status e' il testo breve
    /// per la coda (velocita', pausa). Con <paramref name="resumed"/> un file gia' iniziato si
    /// completa invece di ricominciare.
    /// </summary>
    public static async Task<string> DownloadAsync(string url, string dest, Action<string> log, Action<double> percent,
        Action<string> status, CancellationToken ct, bool resumed, PauseGate gate)
    {
        var m = Parse(url) ?? throw new ArgumentException("Il link non e' un magnet valido.");
        // Counted as running so that a bandwidth measurement slows it down first.
        Interlocked.Increment(ref Bandwidth.TorrentRunning);
        try
        {
            status(resumed ? "Riprendo il download..." : "Cerco i peer...");
            log("Hash: " + m.InfoHash);
            var swarm = await Swarm.JoinAsync(m.InfoHash, m.Name, m.WebSeeds, ct);
            // The name comes from the torrent, so it is made safe before it becomes a path.
            string name = YoutubeDownloader.SafeName(swarm.Name);
            log("Nome: " + name);
            log("Fonte: " + swarm.Source);
            Directory.CreateDirectory(dest);
            string path = Path.Combine(dest, name);
            long have = resumed && File.Exists(path) ? new FileInfo(path).Length : 0;
            // A longer file than the torrent is not this torrent's: it starts over.
            if (swarm.Length >= 0 && have > swarm.Length) have = 0;
            if (swarm.Length >= 0 && have == swarm.Length && have > 0) { percent(100); return path; }
            if (have > 0) log($"Ripresa da {have:N0} byte");

            await using var src = await swarm.OpenAsync(have, ct);
            await using var file = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
            var th = new Bandwidth.Throttler(Bandwidth.TorrentRateBps);
            var buf = new byte[64 * 1024];
            long done = have, lastDone = have;
            var sw = Stopwatch.StartNew();
            double lastAt = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                if (gate.IsPaused) { status("In pausa"); await gate.WaitAsync(ct); lastAt = sw.Elapsed.TotalSeconds; lastDone = done; }
                await file.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                await th.WaitAsync(n, ct);
                // Progress and speed are reported twice a second, not on every block.
                double now = sw.Elapsed.TotalSeconds;
                if (now - lastAt >= 0.5)
                {
                    double bps = (done - lastDone) / (now - lastAt);
                    if (swarm.Length > 0) percent(Math.Min(100, done * 100.0 / swarm.Length));
                    status($"{done / 1048576.0:0.0} MB" + (swarm.Length > 0 ? $" di {swarm.Length / 1048576.0:0.0} MB" : "")
                           + $", {bps / 1024:0} KB/s");
                    lastAt = now; lastDone = done;
                }
            }
            if (swarm.Length >= 0 && done < swarm.Length)
                throw new IOException("Il download si e' interrotto prima della fine.");
            percent(100);
            return path;
        }
        finally { Interlocked.Decrement(ref Bandwidth.TorrentRunning); }
    }
}
