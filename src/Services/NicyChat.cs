using System.IO;
using System.Text.RegularExpressions;
using NicyModel;

namespace NiceExplorer.Services;

/// <summary>
/// Nicy without its interface: keeps the conversation, hands the model the situation, the material
/// and the tools, runs the tool the model asks for through the host of the panel and returns the
/// text to show.
/// </summary>
public sealed class NicyChat
{
    /// <summary>The language model behind Nicy and the text assist.</summary>
    internal static readonly LanguageModel Model = new();

    private const string Persona = "Sei Nicy, l'assistente di Nice Explorer. Rispondi in italiano, in breve e con un tono solare, "
        + "usando il materiale che ti viene dato. Quando l'utente chiede un'azione che uno strumento sa fare, chiedi quello strumento con i suoi argomenti.";

    /// <summary>What the main window runs (MainWindow.NicyRunTool).</summary>
    public static readonly IReadOnlyList<Tool> FolderTools = new Tool[]
    {
        new("rename_replace", "rinomina in blocco sostituendo un testo nei nomi", "find", "with"),
        new("rename_number", "rinomina in blocco con un testo e un numero progressivo", "text", "start", "digits"),
        new("rename_case", "cambia maiuscole e minuscole dei nomi (lower, upper, title, sentence)", "case"),
        new("convert_images", "converte in blocco le immagini della cartella (JPG, PNG, WEBP, BMP, TIFF, GIF)", "from", "to", "quality", "max_size"),
        new("rename_file", "rinomina il file selezionato", "name"),
        new("convert_file", "converte l'immagine selezionata in un altro formato", "to", "quality", "max_size"),
        new("new_folder", "crea una cartella nella cartella aperta", "name"),
        new("find_text", "cerca un testo dentro i file della cartella", "query"),
        new("duplicates", "cerca i file doppi"),
        new("organize", "mette in ordine i file in sottocartelle", "by"),
        new("transcribe", "trascrive un audio o un video"),
        new("youtube", "scarica un video o l'audio MP3 da YouTube"),
        new("torrent", "scarica un torrent"),
    };

    /// <summary>What the preview runs on the file it shows (FullPreviewOverlay.RunNicyTool).</summary>
    public static readonly IReadOnlyList<Tool> PreviewTools = new Tool[]
    {
        new("fix_text", "corregge il testo aperto"),
        new("expand_text", "amplia il testo aperto"),
        new("rewrite_text", "riformula il testo aperto (semplice, formale, simpatico, breve)", "style"),
        new("rotate", "ruota l'immagine (90, -90, 180)", "degrees"),
        new("flip", "riflette l'immagine (h orizzontale, v verticale)", "dir"),
        new("resize", "ridimensiona l'immagine in percentuale", "percent"),
        new("upscale", "ingrandisce l'immagine con l'intelligenza artificiale (2 o 4 volte)", "factor"),
        new("remove_background", "toglie lo sfondo dall'immagine"),
        new("denoise", "riduce il rumore dell'immagine"),
        new("ocr", "legge il testo dell'immagine e lo salva in un file"),
        new("translate_text", "traduce il testo dell'immagine (mode: replace lo sostituisce)", "mode"),
        new("rename_file", "rinomina il file aperto", "name"),
        new("convert_file", "converte l'immagine in un altro formato", "to", "quality", "max_size"),
    };

    private static readonly Tool WeatherTool = new("meteo", "il meteo di adesso e dei prossimi giorni in una citta'", "citta");

    private readonly List<Turn> turns = new();

    /// <summary>
    /// The situation given to the model with the material: the open folder and its selection
    /// (main window), the file shown or selected and what it is.
    /// </summary>
    public static string Situation((string? Dir, List<string> Names)? folder, string? file, string? fileDescription)
    {
        var lines = new List<string>();
        if (folder is var (dir, names))
        {
            if (dir != null) lines.Add("Cartella aperta: " + dir);
            if (names.Count > 0) lines.Add("Selezionati: " + string.Join(", ", names));
        }
        if (file != null) lines.Add("File: " + Path.GetFileName(file) + (fileDescription is { Length: > 0 } d ? " (" + d + ")" : ""));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Asks the model. The preview's runner, when there is one, wins over the main window's and
    /// brings its own tools; with neither only the weather is offered. News about the question join
    /// the material. A tool asked for runs through the runner and its reply is the answer; the
    /// weather tool is run here and its report goes back to the model.
    /// </summary>
    public async Task<string> AskAsync(string question, string situation, string material,
        Func<string, Dictionary<string, string>, string>? previewRunner,
        Func<string, Dictionary<string, string>, string>? folderRunner, CancellationToken ct = default)
    {
        var (tools, runner) = previewRunner != null ? (PreviewTools, previewRunner)
            : folderRunner != null ? (FolderTools, folderRunner) : (Array.Empty<Tool>(), null);
        if (await DravezaNews.GetAsync(question, ct) is { } news)
            material += "\n\nNotizie recenti:\n" + news;
        material = (situation + "\n\n" + material).Trim();
        turns.Add(new Turn(true, question));
        var offered = tools.Append(WeatherTool).ToList();
        var reply = await Model.ChatAsync(new ChatRequest(Persona, material, turns, offered), ct);
        string answer;
        if (reply.Tool is null) answer = reply.Text;
        else if (reply.Tool == WeatherTool.Name)
        {
            var city = reply.Args?.GetValueOrDefault("citta") ?? "";
            answer = await Weather.GetAsync(city, ct) is { } report
                ? (await Model.ChatAsync(new ChatRequest(Persona, report, turns, Array.Empty<Tool>()), ct)).Text
                : $"Non sono riuscita a trovare il meteo di \"{city}\".";
        }
        else answer = runner?.Invoke(reply.Tool, reply.Args ?? new()) is { Length: > 0 } said
            ? said : $"Lo strumento \"{reply.Tool}\" qui non c'e'.";
        turns.Add(new Turn(false, answer));
        return answer;
    }

    /// <summary>Searches the web for <paramref name="query"/> and answers the question from the results, listing the first three as sources.</summary>
    public async Task<string> AskWebAsync(string question, string situation, string query, CancellationToken ct = default)
    {
        var found = await WebSearch.SearchAsync(query, ct, true);
        if (found is null)
            return "Non sono riuscita a cercare su internet: controlla la connessione e il servizio di ricerca nelle impostazioni (WebSearchUrl).";
        var answer = await AskAsync(question, situation, found, null, null, ct);
        var sources = found.Split('\n').Where(l => Regex.IsMatch(l, @"^\d\.\s")).Take(3);
        return answer + "\n\nFonti:\n" + string.Join("\n", sources);
    }

    /// <summary>The model's summary of the text of a file, or why there is none.</summary>
    public async Task<string> SummarizeAsync(string path, CancellationToken ct = default)
    {
        var (text, msg) = await SummaryText.GetAsync(path, ct);
        var answer = text.Length == 0 ? msg : await Model.SummarizeAsync(text, ct);
        turns.Add(new Turn(true, "Riassumi " + Path.GetFileName(path)));
        turns.Add(new Turn(false, answer));
        return answer;
    }
}
