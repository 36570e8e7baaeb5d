using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace NiceExplorer.Services;

/// <summary>
/// Notizie "in diretta": se l'utente chiede di attualità/news/gaming/film, dal
/// repo pubblico di Quozzi scarichiamo il briefing del topic giusto e lo
/// associamo alla pagina: Quozzi risponde alle notizie anziché non sapere niente.
/// </summary>
public static class DravezaNews
{
    private const string Base = "https://news-feed.example/chatbot_data/context/";
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private static readonly Dictionary<string, (DateTime at, string body)> cache = new();

    /// <summary>Topic da scaricare in base alla domanda; ordine = priorità nel prompt.</summary>
    public static List<string> Topics(string question)
    {
        var q = question.ToLowerInvariant();
        // The \b boundaries stop short tokens like "ps5" and "tech" from matching inside longer
        // words.
        var gaming = Regex.IsMatch(q, @"gioc|gaming|videogioc|playstation|\bps5\b|xbox|nintendo|steam|tecnolog|\btech\b");
        var film = Regex.IsMatch(q, @"film|anime|\bserie\b|cinema|manga|uscit|streaming|netflix|trailer");
        var attua = Regex.IsMatch(q, @"attualit|mondo|politica|cosa succede|e' successo|e successo");
        var news = Regex.IsMatch(q, @"notizi|\bnews\b|novit|ultime");

        var topics = new List<string>();
        // Attualità: serve sapere cosa è successo oggi, anche con la domanda vaga
        // "cosa succede"; per "le notizie" senza topic copriamo tutto.
        bool todayNews = attua || (news && !gaming && !film);
        if (todayNews) topics.Add("today_news.txt");
        if (gaming) topics.Add("gaming_tech_week.txt");
        if (film) topics.Add("entertainment_30d.txt");
        // solo "notizie" generico → tutto ciò che abbiamo
        if (topics.Count == 0 && Regex.IsMatch(q, @"\bnotizie\b|\bnews\b"))
            topics.AddRange(new[] { "today_news.txt", "gaming_tech_week.txt", "entertainment_30d.txt" });
        return topics;
    }

    /// <summary>Contesto recente per la pagina o null se non c'entra / niente rete.</summary>
    public static async Task<string?> GetAsync(string question, CancellationToken ct = default)
    {
        var topics = Topics(question);
        if (topics.Count == 0) return null;
        // Un topic solo (domanda a tema): briefing pieno. Più topic: spazio
        // diviso in parti uguali, o il modello riempiva il limite col primo.
        var per = topics.Count == 1 ? 2600 : (topics.Count == 2 ? 1500 : 1050);
        var sb = new StringBuilder();
        foreach (var f in topics)
        {
            var body = await FetchAsync(f, ct);
            // A topic that fails to download is skipped, and the rest keep their priority order.
            if (body != null) sb.AppendLine(Compact(body, per)).AppendLine();
        }
        var s = sb.ToString().Trim();
        return s.Length == 0 ? null : s;
    }

    // I .txt contengono markdown lungo (tabelle, intestazioni, link
    // auto-generati con 100 caratteri di "item") che gonfiava la pagina di
    // 20-40 mila caratteri e sforava il contesto. Qui teniamo titoli, titoli
    // e link canonici utili ed eliminiamo URL di tracking, intestazioni e
    // tabelle; accorciamo e cappiamo la dimensione: la pagina resta piena.
    private static string Compact(string text, int max)
    {
        var lines = new List<string>();
        foreach (var raw0 in text.Replace("\r\n", "\n").Split('\n'))
        {
            var raw = raw0.Trim();
            if (raw.Length == 0 || raw.StartsWith("Aggiornato:") ||
                raw.StartsWith("Modello ricerca:") || raw.StartsWith("*Data aggiornata")) continue;
            // Prima l'URL, poi il padding "| Font:" attorno: niente separatori orfani
            string? source = null;
            var m = Regex.Match(raw, @"https?://[^\s|)>\]]+");
            if (m.Success)
            {
                // Markdown emphasis or punctuation stuck to the end of the link is trimmed off.
                source = m.Value.TrimEnd('.', ',', ';', '*');
                raw = raw.Replace(m.Value, "").Trim();
            }
            // After the URL is removed, a trailing "Fonte:"/"Fonti:" label, with any leading pipe
            // or bold marks, would be left dangling, so it is stripped.
            raw = Regex.Replace(raw, @"\|?\s*\*{0,2}Font[ei]:\*{0,2}\s*$", "");
            raw = Regex.Replace(raw, @"Font[ei]:\s*$", "");
            // The bold date/time cell is dropped up to and including its table separator.
            raw = Regex.Replace(raw, @"\*\*Data/Ora:\*\*[^|]*\|\s*", "");
            raw = raw.Replace("**", "").Replace("###", "").Replace("##", "")
                     .Replace("# ", "").Trim().TrimEnd('|').Trim();
            if (source != null)
            {
                // Accorcia gli URL con query infinita tenendo un link canonico
                if (source.Length > 110 && Uri.TryCreate(source, UriKind.Absolute, out var u))
                    source = u.GetLeftPart(UriPartial.Authority) + "/";
                if (raw.Length > 0) lines.Add(raw);
                lines.Add("Fonte: " + source);
            }
            else if (raw.Length > 2) lines.Add(raw);
        }
        var s = string.Join("\n", lines);
        if (s.Length <= max) return s;
        // Tronca a fine riga per non lasciare un link a metà
        var cut = s.LastIndexOf('\n', max);
        // Cutting at a newline only happens when it keeps more than half the budget. With max 1500
        // and the last newline at 600, the text is hard-cut at 1500.
        return cut > max / 2 ? s.Substring(0, cut) : s[..max];
    }

    private static async Task<string?> FetchAsync(string file, CancellationToken ct)
    {
        // Each file is cached for 30 minutes. Blank or failed downloads are never stored, so they
        // are retried on the next call.
        lock (cache)
            if (cache.TryGetValue(file, out var c) && DateTime.UtcNow - c.at < TimeSpan.FromMinutes(30))
                return c.body;
        try
        {
            // With no network available, the method returns null at once instead of waiting for
            // the 6-second timeout.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return null;
            var body = await http.GetStringAsync(Base + file, ct);
            if (string.IsNullOrWhiteSpace(body)) return null;
            lock (cache) cache[file] = (DateTime.UtcNow, body);
            return body;
        }
        // HttpClient's timeout also ends in a cancellation: only the caller's cancel is passed
        // on, a feed too slow to answer gives null like any other failure.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}
