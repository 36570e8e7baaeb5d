using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NiceExplorer.Services
{
    public class AppSettings
    {
        public string? LastPath { get; set; }
        /// <summary>
        /// Nullable lists and dictionaries stay null when the key is absent from the JSON, so
        /// readers must handle null.
        /// </summary>
        public List<string>? SystemExtensions { get; set; }
        /// <summary>
        /// Defaults apply to a new file and to any key missing from an older file, since the
        /// deserializer keeps initialized values.
        /// </summary>
        public string TtsEngine { get; set; } = "hd";
        public string? TtsVoice { get; set; }
        public double TtsRate { get; set; } = 1.0;
        public string ThemeMode { get; set; } = "system";
        public string LanguageMode { get; set; } = "system";
        public string OcrLanguage { get; set; } = "auto";
        public string? LastFtpKey { get; set; }
        public string? LastFtpLocalBase { get; set; }
        public string? LastFtpRemoteBase { get; set; }
        public string? LastFtpRemotePath { get; set; }

        public double? WindowLeft { get; set; }
        public double? WindowTop { get; set; }
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }
        /// <summary>
        /// Unlike ViewerMaximized, this one is not nullable, so a missing key reads as false.
        /// </summary>
        public bool WindowMaximized { get; set; }
        public double? SidebarWidth { get; set; }
        public double? PreviewHeight { get; set; }
        public bool DualPane { get; set; }
        public bool CalcFolderSizes { get; set; }

        public string? BalloonFont { get; set; }
        /// <summary>
        /// Non-nullable numbers read 0 when never saved; 0 means "not set" here, not a real value.
        /// </summary>
        public int BalloonShape { get; set; }
        /// <summary>Grandezza dei palloncini relativa allo schermo.</summary>
        public double BalloonSizeRel { get; set; }
        public List<BalloonStyle>? BalloonStyles { get; set; }
        public string? BalloonStyleName { get; set; }
        /// <summary>Limite di velocita' dei download FTP in KB/s.</summary>
        public int DownloadLimitKBps { get; set; }
        /// <summary>Quanti download FTP possono scorrere insieme.</summary>
        public int MaxParallelDownloads { get; set; }
        /// <summary>Quanti torrent possono scorrere insieme.</summary>
        public int MaxParallelTorrents { get; set; }
        /// <summary>I torrent usano solo meta' della banda.</summary>
        public bool? TorrentHalfBandwidth { get; set; }
        /// <summary>
        /// Nullable booleans tell "never asked" (null) apart from an explicit false.
        /// </summary>
        public bool? BandwidthChecked { get; set; }
        /// <summary>Vista su due pagine affiancate (null se mai impostata).</summary>
        public bool? PdfSpread { get; set; }
        /// <summary>Hanno gia' visto la guida sull'intelligenza artificiale.</summary>
        public bool AiHelpIntroSeen { get; set; }
        public int? SortKey { get; set; }
        public List<string>? OrganizeRules { get; set; }
        public List<string>? OrganizeNameRules { get; set; }
        public bool? SortReversed { get; set; }

        /// <summary>
        /// Percorsi associati a un nome.
        /// Chiave nome, valore percorso.
        /// </summary>
        public Dictionary<string, string>? SuitePaths { get; set; }
        public bool? AskMagnetFromClipboard { get; set; }

        /// <summary>Aggiunta automatica dei magnet trovati.</summary>
        public bool? AutoMagnet { get; set; }

        /// <summary>Dove vanno salvati i magnet aggiunti in automatico.</summary>
        public string? AutoMagnetFolder { get; set; }

        /// <summary>Dove e quanto grande era la finestra dell'anteprima, fra un'apertura e l'altra.</summary>
        public double? ViewerLeft { get; set; }
        public double? ViewerTop { get; set; }
        public double? ViewerWidth { get; set; }
        public double? ViewerHeight { get; set; }
        public bool? ViewerMaximized { get; set; }

        /// <summary>Il punteggio piu' alto del gioco.</summary>
        public int? GameHighScore { get; set; }

        /// <summary>Il nome di chi ha fatto il punteggio piu' alto.</summary>
        public string? GameHighName { get; set; }

        /// <summary>Quanto spesso si apre ogni cartella e quando l'ultima volta.</summary>
        public Dictionary<string, FolderUsage>? Usage { get; set; }

        /// <summary>Cartelle di cui e' gia' stato scartato il suggerimento, da non riproporre.</summary>
        public List<string>? DismissedSuggestions { get; set; }

        /// <summary>Address of the web search service (SearXNG or compatible) that WebSearch queries.</summary>
        public string? WebSearchUrl { get; set; }
    }

    /// <summary>Punteggio d'uso di una cartella e quando e' stato aggiornato l'ultima volta.</summary>
    public class FolderUsage
    {
        public double Score { get; set; }
        /// <summary>
        /// Written and read through System.Text.Json's default DateTime format, which keeps the
        /// Kind.
        /// </summary>
        public DateTime Updated { get; set; }
    }

    /// <summary>
    /// Le impostazioni che il programma ricorda tra un avvio e l'altro.
    /// </summary>
    public static class AppSettingsStore
    {
        /// <summary>
        /// Roaming AppData, unlike the AI files, which go under LocalApplicationData.
        /// </summary>
        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NiceExplorer");

        private static string FilePath => Path.Combine(Dir, "settings.json");

        /// <summary>C'è già un file di impostazioni?</summary>
        public static bool Exists => File.Exists(FilePath);

        /// <summary>
        /// Never throws: a missing, unreadable or malformed file, or a JSON null, all give default
        /// settings, and the bad file is later overwritten by Save.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new AppSettings();
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
            catch
            {
                return new AppSettings();
            }
        }

        /// <summary>
        /// Failures are swallowed; the settings just aren't persisted. Writes the whole object, so
        /// callers must Load, change and Save to keep other fields.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Written in place, not via a temporary file; an interrupted write leaves a file
                // Load turns into defaults.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
            }
            catch
            {
            }
        }
    }
}
