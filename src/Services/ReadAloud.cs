using System.IO;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using NeuralVoice;

namespace NiceExplorer.Services;

/// <summary>
/// Lettura a voce alta: "hd" sono le voci neurali del servizio online, "windows" quelle
/// installate nel sistema. Il testo si legge a pezzi: ogni pezzo diventa un file audio in una
/// cache e va in coda al lettore audio appena e' pronto, cosi' la lettura parte subito.
/// </summary>
public static class ReadAloud
{
    public sealed record Voice(string Id, string Name, string Lang);

    private static string CacheDir => Path.Combine(Path.GetTempPath(), "NiceExplorer", "leggi");
    private static CancellationTokenSource? current;

    public static List<Voice> Voices(string engine)
    {
        if (engine == "hd")
            return NeuralVoices.ListVoices().Select(v => new Voice(v.ShortName,
                // "it-IT-ElsaNeural" is shown as "Elsa (it-IT, donna)".
                $"{v.ShortName[(v.Locale.Length + 1)..].Replace("Neural", "")} ({v.Locale}, {(v.Gender == "Male" ? "uomo" : "donna")})",
                v.Locale)).ToList();
        try
        {
            using var s = new SpeechSynthesizer();
            return s.GetInstalledVoices().Where(v => v.Enabled)
                    .Select(v => new Voice(v.VoiceInfo.Name, v.VoiceInfo.Name, v.VoiceInfo.Culture.Name)).ToList();
        }
        // Without the system's speech engine there are no Windows voices to offer.
        catch (Exception) { return new(); }
    }

    /// <summary>
    /// Il file audio di <paramref name="text"/> letto con la voce scelta. Lo stesso testo con la
    /// stessa voce e velocita' riusa il file gia' fatto.
    /// </summary>
    public static async Task<string> SynthesizeAsync(string engine, string voiceId, double rate, string text, CancellationToken ct)
    {
        Directory.CreateDirectory(CacheDir);
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{engine}|{voiceId}|{rate:0.00}|{text}")))[..24];
        var file = Path.Combine(CacheDir, key + (engine == "hd" ? NeuralVoices.Extension : ".wav"));
        if (File.Exists(file)) return file;
        // Written under a temporary name, so a cancelled or failed piece is never taken as done.
        var part = file + ".part";
        try
        {
            if (engine == "hd") await NeuralVoices.SynthesizeAsync(text, voiceId, rate, part, ct);
            else await SpeakToWaveAsync(voiceId, rate, text, part, ct);
            File.Move(part, file, true);
        }
        finally { try { File.Delete(part); } catch { } }
        return file;
    }

    private static async Task SpeakToWaveAsync(string voice, double rate, string text, string file, CancellationToken ct)
    {
        using var s = new SpeechSynthesizer();
        s.SelectVoice(voice);
        // The system's rate runs from -10 to 10, about a third to three times the normal speed:
        // 2.0x is 6, 0.6x is -5.
        s.Rate = Math.Clamp((int)Math.Round(10 * Math.Log(rate) / Math.Log(3)), -10, 10);
        s.SetOutputToWaveFile(file);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        s.SpeakCompleted += (_, e) =>
        {
            if (e.Cancelled) done.TrySetCanceled();
            else if (e.Error != null) done.TrySetException(e.Error);
            else done.TrySetResult();
        };
        using (ct.Register(s.SpeakAsyncCancelAll))
        {
            s.SpeakAsync(text);
            await done.Task;
        }
        // Closes the file.
        s.SetOutputToNull();
    }

    /// <summary>
    /// Legge <paramref name="text"/> nel lettore audio, a pezzi, col titolo dato. Una nuova
    /// lettura ferma quella in corso. <paramref name="status"/> riceve i messaggi per la barra di
    /// stato.
    /// </summary>
    public static void Start(string title, string text, string engine, string voice, double rate, Action<string> status)
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref current, cts)?.Cancel();
        var parts = Pieces(text);
        var ui = System.Windows.Application.Current.Dispatcher;
        status(LanguageManager.T("Preparo la lettura di") + " \"" + title + "\"...");
        _ = Task.Run(async () =>
        {
            try
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    var file = await SynthesizeAsync(engine, voice, rate, parts[i], cts.Token);
                    var track = new AudioTrack(file, parts.Count == 1 ? title : $"{title} ({i + 1}/{parts.Count})");
                    int n = i;
                    await ui.InvokeAsync(() =>
                    {
                        if (cts.IsCancellationRequested) return;
                        // The first piece replaces whatever was playing; the others queue behind it.
                        if (n == 0) AudioPlayer.Instance.Clear();
                        AudioPlayer.Instance.Enqueue(new[] { track });
                    });
                    if (i == 0) status(LanguageManager.T("Lettura avviata:") + " " + title);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { status(LanguageManager.T("Lettura non riuscita:") + " " + ex.Message); }
        });
    }

    /// <summary>
    /// Splits the text at sentence ends into pieces of at most 1500 characters (a sentence longer
    /// than that is cut at a space); the first piece is kept under 300, so the reading starts
    /// soon.
    /// </summary>
    private static List<string> Pieces(string text)
    {
        var pieces = new List<string>();
        var sb = new StringBuilder();
        foreach (Match m in Regex.Matches(text, @"[^.!?\n]*(?:[.!?]+|\n|$)"))
        {
            var sentence = Regex.Replace(m.Value, @"\s+", " ").Trim();
            while (sentence.Length > 0)
            {
                int max = pieces.Count == 0 ? 300 : 1500;
                if (sb.Length > 0 && sb.Length + 1 + sentence.Length > max) { pieces.Add(sb.ToString()); sb.Clear(); continue; }
                if (sentence.Length > max)
                {
                    int cut = sentence.LastIndexOf(' ', max - 1);
                    if (cut <= 0) cut = max;
                    pieces.Add(sentence[..cut]);
                    sentence = sentence[cut..].TrimStart();
                    continue;
                }
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(sentence);
                sentence = "";
            }
        }
        if (sb.Length > 0) pieces.Add(sb.ToString());
        return pieces;
    }

    /// <summary>Toglie i pezzi audio delle letture passate.</summary>
    public static void CleanCache()
    {
        try { if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true); }
        catch { }
    }
}
