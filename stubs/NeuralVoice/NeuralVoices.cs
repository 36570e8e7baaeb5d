// Stand-in for the online neural-voice service (its voice list and its text-to-speech), which
// cannot be reached here. It offers a fixed set of voices and renders the text locally with a
// plain vowel-formant synthesis into a WAV file, so a reading runs end to end: it sounds like a
// buzzing murmur that follows the letters, pauses and speed, not like speech.
using System.Text;

namespace NeuralVoice;

/// <summary>One voice: its service name ("it-IT-ElsaNeural"), locale and gender.</summary>
public sealed record VoiceInfo(string ShortName, string Locale, string Gender);

public static class NeuralVoices
{
    private const int Rate = 16000;

    /// <summary>The audio format of <see cref="SynthesizeAsync"/>.</summary>
    public const string Extension = ".wav";

    private static readonly VoiceInfo[] voices =
    [
        new("it-IT-ElsaNeural", "it-IT", "Female"), new("it-IT-IsabellaNeural", "it-IT", "Female"),
        new("it-IT-DiegoNeural", "it-IT", "Male"), new("en-US-AriaNeural", "en-US", "Female"),
        new("en-US-GuyNeural", "en-US", "Male"), new("en-GB-SoniaNeural", "en-GB", "Female"),
        new("fr-FR-DeniseNeural", "fr-FR", "Female"), new("fr-FR-HenriNeural", "fr-FR", "Male"),
        new("de-DE-KatjaNeural", "de-DE", "Female"), new("de-DE-ConradNeural", "de-DE", "Male"),
        new("es-ES-ElviraNeural", "es-ES", "Female"), new("es-ES-AlvaroNeural", "es-ES", "Male"),
    ];

    public static IReadOnlyList<VoiceInfo> ListVoices() => voices;

    /// <summary>Speaks <paramref name="text"/> with <paramref name="voice"/> at
    /// <paramref name="speed"/> (1 = normal) into <paramref name="outFile"/>.</summary>
    public static Task SynthesizeAsync(string text, string voice, double speed, string outFile, CancellationToken ct) =>
        Task.Run(() =>
        {
            var v = voices.FirstOrDefault(x => x.ShortName == voice)
                    ?? throw new ArgumentException("Voce sconosciuta: " + voice);
            double f0 = v.Gender == "Male" ? 120 : 210, unit = 0.075 / Math.Clamp(speed, 0.3, 3);
            var pcm = new List<short>();
            var rnd = new Random(text.Length);
            foreach (char c in text.ToLowerInvariant())
            {
                ct.ThrowIfCancellationRequested();
                if (Formants(c) is { } f) Voiced(pcm, f0, f.F1, f.F2, unit * 1.6);
                else if (char.IsLetterOrDigit(c)) Noise(pcm, rnd, unit * 0.8);
                else Silence(pcm, unit * (c is '.' or '!' or '?' or '\n' ? 5 : c is ',' or ';' or ':' ? 3 : 1));
                // The pitch sinks a little through a sentence and starts again after its end.
                f0 = c is '.' or '!' or '?' ? (v.Gender == "Male" ? 120 : 210) : Math.Max(f0 * 0.998, 80);
            }
            File.WriteAllBytes(outFile, Wav(pcm));
        }, ct);

    /// <summary>First two formants of the vowel sounds (and of the voiced consonants l, m, n, r).</summary>
    private static (double F1, double F2)? Formants(char c) => c switch
    {
        'a' or 'à' => (800, 1200), 'e' or 'è' or 'é' => (450, 1900), 'i' or 'ì' or 'y' => (300, 2300),
        'o' or 'ò' => (500, 900), 'u' or 'ù' => (320, 800), 'l' or 'm' or 'n' or 'r' => (300, 1200),
        _ => null,
    };

    private static void Voiced(List<short> pcm, double f0, double f1, double f2, double sec)
    {
        int n = (int)(sec * Rate);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate, s = 0;
            for (int k = 1; k * f0 < 4000; k++)
            {
                double h = k * f0;
                s += (Math.Exp(-Math.Pow((h - f1) / 120, 2)) + 0.6 * Math.Exp(-Math.Pow((h - f2) / 160, 2)))
                     * Math.Sin(2 * Math.PI * h * t);
            }
            pcm.Add((short)Math.Clamp(s * Envelope(i, n) * 9000, -32000, 32000));
        }
    }

    private static void Noise(List<short> pcm, Random rnd, double sec)
    {
        int n = (int)(sec * Rate);
        for (int i = 0; i < n; i++) pcm.Add((short)((rnd.NextDouble() * 2 - 1) * Envelope(i, n) * 2500));
    }

    private static void Silence(List<short> pcm, double sec) => pcm.AddRange(new short[(int)(sec * Rate)]);

    /// <summary>10 ms fade in and out, so sounds do not click.</summary>
    private static double Envelope(int i, int n) => Math.Min(1, Math.Min(i, n - 1 - i) / (0.01 * Rate));

    private static byte[] Wav(List<short> pcm)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Count * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Count * 2);
        foreach (var s in pcm) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
