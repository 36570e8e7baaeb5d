// Stand-in for the MyMemory-style translation web service that ImageTranslate calls
// (GET /get?q=TEXT&langpair=FROM|TO, JSON answer), which this machine cannot reach. It
// translates word by word from the table below, on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace NiceExplorer.Stubs;

public sealed class TranslateServer : IDisposable
{
    /// <summary>
    /// Only these five codes are known, while the real service accepts many more languages, so any
    /// other code is refused here as an invalid language.
    /// </summary>
    private static readonly string[] Langs = ["it", "en", "fr", "de", "es"];

    // One row per word, in the order of Langs.
    private static readonly string[][] Table = """
        il the le der el|la the la die la|gatto cat chat katze gato|cane dog chien hund perro
        nero black noir schwarz negro|bianco white blanc weiss blanco|buongiorno hello bonjour hallo hola
        amico friend ami freund amigo|casa house maison haus casa|libro book livre buch libro
        e and et und y|dorme sleeps dort schläft duerme|mangia eats mange isst come
        piccolo small petit klein pequeño|grande big grand groß grande|rosso red rouge rot rojo
        mondo world monde welt mundo|oggi today aujourd'hui heute hoy|un a un ein un
        """.Split(['|', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(' ')).ToArray();

    private readonly TcpListener listener;
    private int requests;

    /// <summary>The address to put in NICE_TRANSLATE_URL.</summary>
    public string Url { get; }

    /// <summary>Queries answered so far, refused ones included.</summary>
    public int Requests => requests;

    private TranslateServer(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/get";
        _ = AcceptAsync();
    }

    /// <summary>Listens on 127.0.0.1; port 0 takes a free one.</summary>
    public static TranslateServer Start(int port = 0) => new(port);

    public void Dispose() => listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        string first = await reader.ReadLineAsync() ?? "";
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
        var parts = first.Split(' ');
        var target = parts.Length > 1 ? parts[1] : "/";
        var q = HttpUtility.ParseQueryString(target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "");
        Interlocked.Increment(ref requests);
        string body = target.StartsWith("/get") ? Answer(q["q"] ?? "", q["langpair"] ?? "") : "";
        var bytes = Encoding.UTF8.GetBytes(body);
        var status = body.Length > 0 ? "200 OK" : "404 Not Found";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
        await stream.WriteAsync(bytes);
    }

    /// <summary>The service's JSON answer for one query.</summary>
    public static string Answer(string text, string langPair)
    {
        var pair = langPair.Split('|');
        if (pair.Length != 2) return Refuse("INVALID LANGUAGE PAIR SPECIFIED");
        if (Encoding.UTF8.GetByteCount(text) > 500) return Refuse("QUERY LENGTH LIMIT EXCEEDED. MAX ALLOWED QUERY : 500 CHARS");
        int to = Array.IndexOf(Langs, pair[1]);
        if (to < 0) return Refuse($"'{pair[1].ToUpperInvariant()}' IS AN INVALID TARGET LANGUAGE");
        var words = Regex.Matches(text, @"[\p{L}']+").Select(m => m.Value.ToLowerInvariant()).ToList();
        // Autodetect takes the language whose column holds most of the words.
        int from = pair[0] == "Autodetect"
            ? Enumerable.Range(0, Langs.Length).MaxBy(l => words.Count(w => Table.Any(r => r[l] == w)))
            : Array.IndexOf(Langs, pair[0]);
        if (from < 0) return Refuse($"'{pair[0].ToUpperInvariant()}' IS AN INVALID SOURCE LANGUAGE");
        if (from == to && pair[0] != "Autodetect") return Refuse("PLEASE SELECT TWO DISTINCT LANGUAGES");
        // Words are swapped one by one from the table and unknown words pass through unchanged,
        // unlike the real service, which translates whole sentences.
        string translated = Regex.Replace(text, @"[\p{L}']+", m =>
        {
            var row = Table.FirstOrDefault(r => r[from] == m.Value.ToLowerInvariant());
            if (row == null) return m.Value;
            var t = row[to];
            return char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(t[0]) + t[1..] : t;
        });
        return JsonSerializer.Serialize(new
        {
            responseData = new { translatedText = translated, match = 1 },
            responseDetails = "",
            responseStatus = 200,
        });
    }

    private static string Refuse(string details) =>
        JsonSerializer.Serialize(new { responseData = new { translatedText = details }, responseDetails = details, responseStatus = "403" });
}

public static class Program
{
    /// <summary>dotnet run --project stubs/TranslateServer [-- PORT]: serves until stopped.</summary>
    public static async Task Main(string[] args)
    {
        using var server = TranslateServer.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine("NICE_TRANSLATE_URL=" + server.Url);
        await Task.Delay(Timeout.Infinite);
    }
}
