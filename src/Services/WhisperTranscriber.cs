/*
 * Turns an audio or video file into SubRip subtitles, and optionally plain text and a translated
 * copy, running the speech model inside the process. EnsureAsync must first download the model
 * into the per-user folder and check its hash. TranscribeAsync checks IsReady and throws if the
 * model is not there. It converts the media to a 16 kHz mono WAV in a temp folder for that run,
 * feeds the WAV to a processor built by CreateFactory, keeps the non-empty segments as timed cues,
 * and writes the files through Save. Progress uses one 0-to-1 scale: audio preparation fills
 * 0–0.1, recognition fills 0.1–0.9, and translation starts at 0.9.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using NAudio.MediaFoundation;
using NAudio.Wave;
using Whisper.net;

namespace NiceExplorer.Services;

// Sottotitoli nostrani: trasforma l'audio/video in un file .srt (e .txt) usando
// Whisper.net -- binding managed sul runtime nativo whisper.cpp, nessun
// eseguibile esterno.
//
// L'audio entra da MediaFoundation direttamente: mp4/mkv/mov/mp3/m4a/wav si
// aprono senza ffmpeg.
public static class WhisperTranscriber
{
    // Il modello di whisper.cpp su Hugging Face, verificato con un hash SHA-256
    // fisso e con la dimensione attesa.
    private const string ModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin";
    /// <summary>
    /// Compared with the lowercase hex digest that Sha returns, so this value must stay lowercase.
    /// </summary>
    private const string ModelSha = "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe";
    /// <summary>
    /// Exact byte length of the model file; IsReady uses it as a completeness check, and the
    /// download progress fraction divides by it.
    /// </summary>
    private const long ModelSize = 147951465;

    // Il modello è sempre ggml-base.
    public static long DownloadBytes => ModelSize;

    /// <summary>
    /// Per-user folder that holds the model; CleanupLegacy deletes any .exe or .dll found here.
    /// </summary>
    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NiceExplorer", "whisper");
    private static string ModelPath => Path.Combine(Dir, "ggml-base.bin");

    /// <summary>
    /// Checks only that the file exists and has the right length; the hash is checked once, at
    /// download time, before the file is moved into place.
    /// </summary>
    public static bool IsReady => File.Exists(ModelPath) && new FileInfo(ModelPath).Length == ModelSize;

    /// <summary>
    /// Media files are recognised by extension only, ignoring case.
    /// </summary>
    private static readonly HashSet<string> AudioExt = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma", ".amr" };
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".webm", ".mpg", ".mpeg", ".3gp", ".mts", ".m2ts", ".flv" };

    /// <summary>
    /// A path with no extension gives an empty extension, which is in neither set, so the result is
    /// false.
    /// </summary>
    public static bool IsMedia(string path)
    {
        var ext = Path.GetExtension(path);
        return AudioExt.Contains(ext) || VideoExt.Contains(ext);
    }

    // Scarica una sola volta il modello in AppData\Local: poi funziona offline.
    // Il modello scaricato è verificato con un controllo SHA-256 fisso nel
    // codice prima di usarlo; se non corrisponde, il file parziale viene rimosso.
    public static async Task EnsureAsync(IProgress<(string, double)>? progress, CancellationToken ct)
    {
        // The folder is created first so that CleanupLegacy and the .part file have somewhere to
        // go; when a complete model already exists, the method returns before any network request.
        Directory.CreateDirectory(Dir);
        CleanupLegacy();
        if (IsReady) return;
        // The whole model streams through this client, so the timeout is disabled and only ct can
        // stop a slow download.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("NiceExplorer/1.0");
        // The download goes to a .part file that is renamed only after the hash matches, so
        // ModelPath never receives a wrong file.
        var tmp = ModelPath + ".part";
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk in
            // 256 KB chunks instead of being buffered in memory.
            using var resp = await http.GetAsync(ModelUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(tmp))
            {
                var buf = new byte[256 * 1024];
                long read = 0; long last = Environment.TickCount64;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    read += n;
                    // Sends at most one progress report per 150 ms of TickCount64; the fraction is
                    // read/ModelSize, so 73975732 bytes read gives 0.5.
                    if (Environment.TickCount64 - last > 150)
                    { last = Environment.TickCount64; progress?.Report(("Scarico il modello (base)...", read / (double)ModelSize)); }
                }
            }
            // The scoped await using blocks have already closed dst, so Sha reads the complete
            // file.
            progress?.Report(("Verifico il modello...", 0.99));
            if (Sha(tmp) != ModelSha) throw new InvalidDataException("Il modello scaricato non e' quello atteso.");
            // overwrite: true replaces any file left at ModelPath that failed the length check.
            File.Move(tmp, ModelPath, overwrite: true);
        }
        catch
        {
            // Any failure, including cancellation or a hash mismatch, deletes the .part file and
            // rethrows the original exception; a failed delete is swallowed so it cannot hide that
            // exception.
            try { File.Delete(tmp); } catch { }
            throw;
        }
        progress?.Report(("Pronto.", 1));
    }

    // Toglie eseguibili e dll rimasti nella cartella del modello.
    private static void CleanupLegacy()
    {
        try
        {
            // Every error is swallowed: cleanup is best effort and never stops a download or a
            // transcription.
            if (!Directory.Exists(Dir)) return;
            foreach (var f in Directory.EnumerateFiles(Dir))
            {
                if (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) File.Delete(f);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns lowercase hex so it can be compared with ModelSha by plain string equality.
    /// </summary>
    private static string Sha(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    // La cartella del file di partenza se è scrivibile, altrimenti Download.
    public static string OutputDir(string media)
    {
        // The path is made absolute first, so a bare file name resolves to the current directory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(media));
        if (dir != null)
        {
            try
            {
                // Whether the folder is writable is tested by creating and deleting a uniquely
                // named file; an exception in either step falls through to Downloads.
                var probe = Path.Combine(dir, ".nice_write_" + Guid.NewGuid().ToString("N"));
                using (File.Create(probe)) { }
                File.Delete(probe);
                return dir;
            }
            catch { }
        }
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(downloads);
        return downloads;
    }

    /// <summary>
    /// Hours come from TotalHours cast to int, so long durations keep counting past 24 instead of
    /// wrapping: 1:02:03.045 becomes "01:02:03,045", and 25 hours becomes "25:00:00,000".
    /// </summary>
    private static string Stamp(TimeSpan t) =>
        string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00},{3:000}", (int)t.TotalHours, t.Minutes, t.Seconds, t.Milliseconds);

    // ── Trascrizione ────────────────────────────────────────────────────────

    public sealed record Cue(string Start, string End, string Text);
    /// <summary>
    /// Files lists each written path in write order; DetectedLanguage is the first non-blank
    /// language reported by a segment, or null.
    /// </summary>
    public sealed record Result(List<string> Files, string? DetectedLanguage);

    /// <summary>
    /// The codes are meant for the lang argument of TranscribeAsync, where "auto" is passed to
    /// WithLanguage as is and also switches on the detection log.
    /// </summary>
    public static readonly (string Code, string Name)[] Languages =
    {
        ("auto", "Automatica (riconoscimento)"),
        ("en", "English (inglese)"), ("fr", "Français (francese)"), ("de", "Deutsch (tedesco)"),
        ("es", "Español (spagnolo)"), ("pt", "Português (portoghese)"), ("it", "Italiano"),
        ("zh", "中文 (cinese)"), ("ja", "日本語 (giapponese)"), ("ko", "한국어 (coreano)"),
        ("ru", "Русский (russo)"), ("uk", "Українська (ucraino)"), ("pl", "Polski (polacco)"),
        ("nl", "Nederlands (olandese)"), ("tr", "Türkçe (turco)"), ("sv", "Svenska (svedese)"),
        ("ro", "Română (rumeno)"), ("cs", "Čeština (ceco)"), ("el", "Ελληνικά (greco)"),
        ("ar", "العربية (arabo)"), ("he", "עברית (ebraico)"), ("hi", "हिन्दी (hindi)"),
        ("th", "ไทย (thailandese)"), ("vi", "Tiếng Việt (vietnamita)"), ("id", "Bahasa Indonesia (indonesiano)"),
    };

    // Riconosce il parlato e salva <nome>.srt, e facoltativamente <nome>.txt e una
    // traduzione in un'altra lingua. L'audio è estratto su disco in una cartella
    // temporanea, così la memoria resta bassa anche per film lunghi.
    public static async Task<Result> TranscribeAsync(string media, string lang, bool txt, string? translateTo,
        IProgress<(string, double)> progress, Action<string> log, CancellationToken ct)
    {
        CleanupLegacy();
        if (!IsReady) throw new InvalidOperationException("Il modello di trascrizione non e' stato scaricato.");
        // Each run gets its own temp folder, so concurrent runs never share in.wav; the finally
        // block deletes the folder even after a failure or a cancel.
        var tmp = Path.Combine(Path.GetTempPath(), "NiceExplorer-trascrizione-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            progress?.Report(("Preparo l'audio...", 0));
            // PrepareAudio is synchronous, so it runs on the thread pool; its own 0–1 fraction is
            // scaled into 0–0.1.
            var wav = await Task.Run(() => PrepareAudio(media, tmp, f => progress?.Report(("Preparo l'audio...", f * 0.1)), ct), ct);

            progress?.Report(("Trascrivo...", 0.1));
            var cues = new List<Cue>();
            string? detected = null;
            using (var factory = CreateFactory())
            {
                var builder = factory.CreateBuilder()
                    .WithLanguage(lang)
                    .WithProgressHandler(p => progress?.Report(("Trascrivo...", 0.1 + 0.8 * Math.Clamp(p, 0, 100) / 100)));
                using var processor = builder.Build();
                await using var fs = File.OpenRead(wav);
                await foreach (var seg in processor.ProcessAsync(fs, ct))
                {
                    // Only the first segment that carries a language sets detected; later segments
                    // cannot change it.
                    if (detected == null && !string.IsNullOrWhiteSpace(seg.Language))
                    {
                        detected = seg.Language;
                        if (lang == "auto") log("Lingua riconosciuta: " + detected);
                    }
                    var text = seg.Text.Trim();
                    // Segments that are empty or only whitespace are dropped, so cue numbering in
                    // SrtText stays contiguous.
                    if (text.Length > 0) cues.Add(new Cue(Stamp(seg.Start), Stamp(seg.End), text));
                }
            }
            // This check comes before the no-speech test, so a cancel that cut the segment loop
            // short is not reported as "no speech".
            ct.ThrowIfCancellationRequested();
            if (cues.Count == 0) throw new InvalidOperationException("Non e' stato riconosciuto nessun parlato.");

            var dir = OutputDir(media);
            var name = Path.GetFileNameWithoutExtension(media);
            var files = new List<string>();
            // dir and name are worked out once and shared, so every output (clip.srt, clip.txt,
            // clip.fr.srt) lands in one folder with one base name.
            Save(".srt", SrtText(cues, cues.Select(x => x.Text).ToList()), ref dir, ref name, files);
            if (txt) Save(".txt", TxtText(cues.Select(x => x.Text)), ref dir, ref name, files);

            // With "auto", the source language is whatever was detected, and it may be null;
            // translation is skipped when source and target match, ignoring case.
            var sourceLang = lang == "auto" ? detected : lang;
            if (translateTo != null && !string.Equals(sourceLang, translateTo, StringComparison.OrdinalIgnoreCase))
            {
                progress?.Report(("Traduco...", 0.9));
                // A null source becomes "Autodetect" and "zh" becomes "zh-CN"; every other code is
                // passed through unchanged.
                var from = sourceLang == null ? "Autodetect" : sourceLang == "zh" ? "zh-CN" : sourceLang;
                try
                {
                    var translated = await ImageTranslate.TranslateTextsAsync(cues.Select(x => x.Text).ToList(), from, translateTo, ct);
                    // The translation reuses the original cue timestamps; SrtText pairs texts with
                    // cues by position.
                    Save("." + translateTo + ".srt", SrtText(cues, translated), ref dir, ref name, files);
                    if (txt) Save("." + translateTo + ".txt", TxtText(translated), ref dir, ref name, files);
                }
                // A translation service that times out ends in a cancellation too: only the
                // user's cancel stops the run, a timeout is a failed translation.
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { log("Traduzione non riuscita (i sottotitoli originali sono stati salvati): " + ex.Message); }
            }
            progress?.Report(("Fatto.", 1));
            return new Result(files, detected);
        }
        finally
        {
            // Best-effort delete: a locked file leaves the folder behind rather than replacing the
            // real result or exception.
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    // Cerca la cartella di estrazione single-file riconoscendola dai moduli
    // nativi già caricati (*_cor3.dll, pdfium.dll): vale solo se contiene
    // runtimes/win-x64/whisper.dll.
    private static string? FindExtractionDir()
    {
        try
        {
            // The first loaded module that matches and whose folder holds
            // runtimes/win-x64/whisper.dll decides the result.
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
            {
                if (m.ModuleName.EndsWith("_cor3.dll", StringComparison.OrdinalIgnoreCase) ||
                    m.ModuleName.Equals("pdfium.dll", StringComparison.OrdinalIgnoreCase))
                {
                    var d = Path.GetDirectoryName(m.FileName);
                    if (d != null && File.Exists(Path.Combine(d, "runtimes", "win-x64", "whisper.dll"))) return d;
                }
            }
        }
        catch { }
        // Null means no suitable folder was found; CreateFactory then loads with the normal base
        // directory.
        return null;
    }

    /// <summary>
    /// Serialises CreateFactory because it temporarily changes a setting shared by the whole
    /// process.
    /// </summary>
    private static readonly object loadGate = new();

    // Carica il whisper nativo: se whisper.dll non è accanto al programma ma nella
    // cartella di estrazione, la base dell'applicazione viene spostata lì solo
    // durante il caricamento e poi ripristinata.
    private static WhisperFactory CreateFactory()
    {
        lock (loadGate)
        {
            var extractionDir = FindExtractionDir();
            var saved = AppContext.BaseDirectory;
            try
            {
                // The base directory is redirected only when an extraction folder was found and
                // whisper.dll is not already beside the program; the trailing separator keeps the
                // usual BaseDirectory form.
                if (extractionDir != null && !File.Exists(Path.Combine(saved, "runtimes", "win-x64", "whisper.dll")))
                    AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", extractionDir + Path.DirectorySeparatorChar);
                return WhisperFactory.FromPath(ModelPath);
            }
            finally
            {
                // Restored in finally, so a failed load still leaves the base directory unchanged
                // for the rest of the process.
                AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", saved);
            }
        }
    }

    private static string PrepareAudio(string media, string tmp, Action<double> report, CancellationToken ct)
    {
        var wav = Path.Combine(tmp, "in.wav");
        try
        {
            using var reader = new MediaFoundationReader(media);
            // The recognition input is 16 kHz, 16-bit, mono PCM; the resampler quality is set to
            // 60.
            using var resampled = new MediaFoundationResampler(reader, new WaveFormat(16000, 16, 1)) { ResamplerQuality = 60 };
            using var writer = new WaveFileWriter(wav, resampled.WaveFormat);
            // 32000 bytes holds one second of the output format: 16000 samples × 2 bytes.
            var buf = new byte[32000]; int n;
            // Max(1, …) prevents division by zero when the source reports no duration.
            double total = Math.Max(1, reader.TotalTime.TotalSeconds);
            int i = 0;
            while ((n = resampled.Read(buf)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                writer.Write(buf, 0, n);
                // Reports every 20 reads, about every 20 seconds of audio, capped at 1; at 300 s
                // of a 600 s file it reports 0.5.
                if (++i % 20 == 0) report(Math.Min(1, reader.CurrentTime.TotalSeconds / total));
            }
            return wav;
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            try { File.Delete(wav); } catch { }
            throw new InvalidOperationException($"Non riesco a estrarre l'audio da questo formato ({Path.GetExtension(media).ToLowerInvariant()}): prova con un file MP4, MP3, M4A o WAV.");
        }
    }

    // Il file va nella cartella scelta, con lo stesso nome del file di partenza
    // più l'estensione; se esiste già si aggiunge un numero. Evita sovrascritture.
    private static string Save(string ext, string text, ref string dir, ref string name, List<string> files)
    {
        var path = Path.Combine(dir, name + ext);
        // Numbering starts at 2: if clip.srt exists, the method tries "clip (2).srt", then "clip
        // (3).srt", until a name is free.
        for (int k = 2; File.Exists(path); k++) path = Path.Combine(dir, $"{name} ({k}){ext}");
        // Written as UTF-8 with a byte-order mark.
        File.WriteAllText(path, text, new UTF8Encoding(true));
        files.Add(path);
        return path;
    }

    /// <summary>
    /// A newline follows the last line too; an empty sequence gives just a newline.
    /// </summary>
    internal static string TxtText(IEnumerable<string> lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;

    /// <summary>
    /// Cues are numbered from 1, with CRLF line ends and a blank line after each; texts[i] is
    /// paired with cs[i], so texts needs at least cs.Count items. One cue gives "1\r\n00:00:01,000
    /// --&gt; 00:00:02,500\r\nHello\r\n\r\n".
    /// </summary>
    internal static string SrtText(IList<Cue> cs, IList<string> texts)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < cs.Count; i++)
            sb.Append(i + 1).Append("\r\n").Append(cs[i].Start).Append(" --> ").Append(cs[i].End).Append("\r\n").Append(texts[i]).Append("\r\n\r\n");
        return sb.ToString();
    }
}
