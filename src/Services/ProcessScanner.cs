using System.Collections.Concurrent;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace NiceExplorer.Services;

// analisi dei processi in esecuzione alla ricerca di quelli sospetti: nomi che ingannano,
// programmi senza firma messi in cartelle temporanee, comandi tipici dei programmi dannosi,
// ricerca online delle infezioni che si riconoscono. Pensato per le persone, non per gli esperti.
public static class ProcessScanner {

	/// <summary>
	/// Windows folder, used to expand \SystemRoot\ paths and to check where processes with system
	/// names are allowed to live.
	/// </summary>
	static readonly string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
	/// <summary>
	/// Lower-case names without extension, compared against the stem of each process name.
	/// </summary>
	static readonly string[] SystemNames = { "svchost","lsass","csrss","winlogon","services","smss","wininit","taskhostw",
		"spoolsv","dllhost","conhost","runtimebroker","sihost","fontdrvhost","dwm","ctfmon","searchindexer","explorer",
		"audiodg","lsm","wuauserv" };
	/// <summary>
	/// Matched as substrings of the stem, so a stem like "xmrig64" also hits.
	/// </summary>
	static readonly string[] MinerOrTool = { "xmrig","minerd","cpuminer","nicehash","mimikatz","lazagne","ethminer",
		"nbminer","phoenixminer","t-rex","gminer","lolminer","cgminer","bfgminer","sgminer","wannacry","meterpreter",
		"netcat","ncat" };
	static readonly string[] OfficeParents = { "winword","excel","powerpnt","outlook","msaccess","mspub","onenote" };
	static readonly string[] ScriptHosts = { "cmd","powershell","pwsh","wscript","cscript","mshta","rundll32",
		"regsvr32","certutil","bitsadmin" };
	/// <summary>
	/// Only tested on the command lines of script hosts. IgnoreCase covers PowerShell flags written
	/// in mixed case.
	/// </summary>
	static readonly Regex BadCommand = new Regex(
		@"-enc(odedcommand)?\s|-w(indowstyle)?\s+hidden|frombase64string|\biex\s*\(|downloadstring|downloadfile|mshta\s+http|regsvr32.*(/i:http|scrobj)|certutil.*-urlcache|bitsadmin.*/transfer|rundll32.*javascript|invoke-expression|net\s+user\s+\S+\s+\S+\s+/add",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);
	/// <summary>
	/// One shared client for every lookup. The 8 second timeout caps how long a single hash query
	/// can hold up the scan.
	/// </summary>
	static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

	[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	static extern int GetLongPathName(string shortPath, System.Text.StringBuilder longPath, int size);

	/// <summary>
	/// Returns "y" when the path lies inside any of the folders and "" otherwise, so callers test
	/// Length. The added backslash stops "System32x\" from counting as inside "System32".
	/// </summary>
	static string Under(string path, params string[] dirs) =>
		dirs.Any(d => path.StartsWith(d.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) ? "y" : "";

	/// <summary>
	/// Edit distance where each insertion, deletion or substitution costs 1, e.g. "svch0st" against
	/// "svchost" gives 1.
	/// </summary>
	static int Lev(string a, string b) {
		var d = new int[a.Length + 1, b.Length + 1];
		for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
		for (var j = 0; j <= b.Length; j++) d[0, j] = j;
		for (var i = 1; i <= a.Length; i++)
			for (var j = 1; j <= b.Length; j++)
				d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
					d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
		return d[a.Length, b.Length];
	}

	/// <summary>
	/// Brings WMI and kernel path forms to the plain long form, so comparisons with Win and lookups
	/// in the signature table agree. An empty path is returned unchanged.
	/// </summary>
	static string NormalizePath(string path) {
		if (path.Length == 0) return path;
		if (path.StartsWith(@"\\?\")) path = path[4..];
		// path[11..] keeps the backslash after "\SystemRoot", so "\SystemRoot\System32\a.exe"
		// becomes Win + "\System32\a.exe".
		if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) path = Win + path[11..];
		try {
			var sb = new System.Text.StringBuilder(1024);
			// The result is used only when the call reports a length; otherwise the path stays as
			// it was. This also expands 8.3 short names.
			var r = GetLongPathName(path, sb, sb.Capacity);
			if (r > 0) path = sb.ToString();
		} catch { }
		return path;
	}

	/// <summary>
	/// A WMI failure is swallowed, and whatever was read before it is still returned.
	/// </summary>
	static List<ProcInfo> Enumerate() {
		var list = new List<ProcInfo>();
		try {
			using var s = new ManagementObjectSearcher("root\\cimv2",
				"SELECT Name, ProcessId, ParentProcessId, ExecutablePath, CommandLine, WorkingSetSize FROM Win32_Process",
				new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(20) });
			foreach (ManagementObject o in s.Get()) {
				var pid = Convert.ToInt32(o["ProcessId"]);
				// Skips this program itself and PIDs 0 and 4, which have no executable file.
				if (pid == Environment.ProcessId || pid == 0 || pid == 4) continue;
				list.Add(new ProcInfo {
					Pid = pid,
					Parent = Convert.ToInt32(o["ParentProcessId"] ?? 0),
					Name = o["Name"] as string ?? "",
					Path = NormalizePath(o["ExecutablePath"] as string ?? ""),
					CommandLine = o["CommandLine"] as string ?? "",
					Memory = o["WorkingSetSize"] == null ? 0 : Convert.ToInt64(o["WorkingSetSize"]),
				});
			}
		} catch { }
		// Parent names are resolved after every row is read, so row order does not matter. A
		// parent that has already exited gets "".
		var names = list.ToDictionary(p => p.Pid, p => p.Name);
		foreach (var p in list) p.ParentName = names.TryGetValue(p.Parent, out var n) ? n : "";
		return list;
	}

	// firma digitale di ogni percorso distinto, in parallelo (Authenticode non sai quanto tarda,
	// in alcuni casi va a verificare il certificato online, per questo messo in attesa di almeno
	// qualche istante e con limite massimo prima di andare avanti)
	static Dictionary<string, (string status, string signer)> Signatures(IEnumerable<string> paths,
		CancellationToken ct) {
		// Case-insensitive keys let Judge find a path whatever casing it carries, and each file is
		// checked only once.
		var res = new ConcurrentDictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
		// Paths missing on disk are filtered out and get no status. Cancelling ct makes
		// Parallel.ForEach throw OperationCanceledException.
		Parallel.ForEach(paths.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList(),
			new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
			p => { res[p] = Authenticode.Check(p); });
		return new Dictionary<string, (string, string)>(res, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Returns null on any read failure. The share flags allow hashing a file that a running
	/// process keeps open.
	/// </summary>
	static string? HashOf(string path) {
		try {
			using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
			return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
		} catch { return null; }
	}

	// applica le regole locali (senza internet) a ogni processo
	static void Judge(ProcInfo p, Dictionary<string, (string status, string signer)> sigs) {
		var name = p.Name;
		var stem = Path.GetFileNameWithoutExtension(name).ToLowerInvariant();
		// A path with no entry keeps its default SigStatus, so none of the signature rules below
		// apply to it.
		if (sigs.TryGetValue(p.Path, out var sg)) { p.SigStatus = sg.status; p.Signer = sg.signer; }

		void AddReason(int pts, string why) { p.Score += pts; p.Reasons.Add(why); }

		if (p.Path.Length == 0) {
			// percorso irraggiungibile: tipico dei programmi protetti (antivirus) e, se chi analizza non
			// e' amministratore, dei processi di sistema. Lieve indizio solo se il nome non e' di sistema.
			if (!SystemNames.Contains(stem)) AddReason(1, "non si riesce a leggere dove si trova il file");
		}
		else if (!File.Exists(p.Path)) AddReason(4, "il file non esiste piu' sul disco (il programma e' in memoria ma il file e' sparito)");
		else {
			// A valid signature subtracts 3, which can push the score below zero and offset other
			// hints.
			if (p.SigStatus == "Valid") p.Score -= 3;
			else if (p.SigStatus == "NotSigned") AddReason(2, "senza firma digitale");
			else if (p.SigStatus.Length > 0) AddReason(4, $"firma digitale non valida ({p.SigStatus})");

			var pl = p.Path.ToLowerInvariant();
			// Only the first matching folder class counts. Temp and public folders outrank
			// Downloads, which outranks AppData.
			if (pl.Contains(@"\appdata\local\temp\") || pl.Contains(@"\windows\temp\") ||
				pl.Contains(@"\$recycle.bin\") || pl.Contains(@"\users\public\"))
				AddReason(3, "parte da una cartella temporanea o pubblica");
			else if (pl.Contains(@"\downloads\")) AddReason(2, "parte dalla cartella Download");
			else if ((pl.Contains(@"\appdata\") || pl.Contains(@"\programdata\")) && p.SigStatus != "Valid")
				AddReason(1, "senza firma valida e in AppData/ProgramData");
		}

		// nome di un processo di Windows ma da una parte strana, oppure nome che gli assomiglia
		if (SystemNames.Contains(stem) && p.Path.Length > 0) {
			// explorer must sit directly in the Windows folder, while every other system name must
			// be under System32 or SysWOW64.
			bool legit = stem == "explorer"
				? String.Equals(p.Path, Path.Combine(Win, "explorer.exe"), StringComparison.OrdinalIgnoreCase)
				: Under(p.Path, Path.Combine(Win, "System32"), Path.Combine(Win, "SysWOW64")).Length > 0;
			if (!legit) AddReason(5, $"ha il nome di un processo di Windows ({name}) ma parte da un'altra cartella");
		}
		// assomiglia a un nome di sistema ma non lo e': una sola lettera cambiata, aggiunta o tolta
		else if (stem.Length >= 5 && !SystemNames.Contains(stem)) {
			// Names shorter than 5 are skipped, so short names like "dwm" or "lsm" are never
			// compared.
			bool Close(string s) {
				if (s.Length < 5) return false;
				var d = Lev(stem, s);
				return d == 1;
			}

			var hit = SystemNames.FirstOrDefault(Close);
			if (hit != null) AddReason(4, $"il nome somiglia a quello di un processo di Windows ({hit})");
		}

		// This is a substring test, so the name list matches anywhere inside the stem.
		if (MinerOrTool.Any(m => stem.Contains(m))) AddReason(5, "nome tipico di un programma di mining di criptovalute o di un attacco");

		// interpreti di comandi: comandi sospetti oppure lanciati da un programma di Office
		if (ScriptHosts.Contains(stem)) {
			if (BadCommand.IsMatch(p.CommandLine))
				AddReason(4, "comando tipico dei malware (codifica nascosta, scarico da internet o finestra nascosta)");
			// The parent is compared by its lower-case stem, so "WINWORD.EXE" matches "winword".
			if (OfficeParents.Contains(Path.GetFileNameWithoutExtension(p.ParentName).ToLowerInvariant()))
				AddReason(4, $"lanciato da {p.ParentName} (i documenti Office non dovrebbero aprire script)");
		}
	}

	// interroga hashlookup.circl.lu (database pubblico dei file noti, NSRL + file osservati dal CIRCL).
	// ritorna "known" (noto buono), "malicious" (segnalato malevolo), "unknown" o null se non disponibile.
	static async Task<string?> HashLookupAsync(string sha256, CancellationToken ct) {
		// 404 means the hash is not in the database, so the result is "unknown". Any other failure
		// gives null and leaves the score unchanged, a timeout too. The caller's cancellation is
		// rethrown so the scan stops.
		try {
			using var resp = await http.GetAsync("https://hashlookup.circl.lu/lookup/sha256/" + sha256, ct);
			if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return "unknown";
			if (!resp.IsSuccessStatusCode) return null;
			var body = await resp.Content.ReadAsStringAsync(ct);
			// A plain substring test on the raw response body.
			if (body.Contains("KnownMalicious", StringComparison.OrdinalIgnoreCase)) return "malicious";
			return "known";
		} catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch { return null; }
	}

	public static async Task<List<ProcInfo>> ScanAsync(Action<string> status, CancellationToken ct) {
		status("Leggo i processi aperti...");
		var all = await Task.Run(Enumerate, ct);
		status($"Controllo le firme digitali di {all.Select(p => p.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count(p => p.Length > 0)} programmi...");
		var sigs = await Task.Run(() => Signatures(all.Select(p => p.Path).Where(p => p.Length > 0), ct), ct);

		// Every copy is scored before grouping, and each group then keeps its highest-scoring
		// copy.
		foreach (var p in all) Judge(p, sigs);

		// raggruppa per percorso: la stessa infezione in piu' copie conta una volta sola
		var groups = all.GroupBy(p => p.Path.Length > 0 ? p.Path.ToLowerInvariant() : $"pid:{p.Pid}{p.Name.ToLowerInvariant()}")
			.Select(g => {
				// The representative is the worst copy. Count and Memory are totals across all
				// copies in the group.
				var first = g.OrderByDescending(x => x.Score).First();
				first.Count = g.Count();
				first.Memory = g.Sum(x => x.Memory);
				return first;
			}).ToList();

		// i sospetti piu' gravi: provo a identificarli online cercando l'hash nel database pubblico
		var doubtful = groups.Where(p => p.Score >= 2 && p.Path.Length > 0 && File.Exists(p.Path))
			.OrderByDescending(p => p.Score).Take(40).ToList();
		// At most 40 sequential lookups, each bounded by the client timeout.
		var n = 0;
		foreach (var p in doubtful) {
			ct.ThrowIfCancellationRequested();
			status($"Cerco su internet: {p.Name} ({++n}/{doubtful.Count})...");
			p.Sha256 = await Task.Run(() => HashOf(p.Path) ?? "", ct);
			// An empty hash means the file could not be read, so no lookup is made.
			if (p.Sha256.Length == 0) continue;
			var verdict = await HashLookupAsync(p.Sha256, ct);
			// Scores change after grouping, so the final ordering reflects the online verdict.
			if (verdict == "known") {
				p.Score -= 3;
				p.Online = "File noto nel database NSRL (file software legittimi): buon segno.";
				p.Reasons.Add("il file e' nel database dei file noti");
			} else if (verdict == "malicious") {
				p.Score += 6;
				p.Online = "Il database lo segnala come file malevolo.";
				p.Reasons.Add("segnalato come malevolo nel database online");
			} else if (verdict == "unknown") {
				p.Online = "File non presente nel database dei file noti (non vuol dire che sia dannoso: succede con i programmi poco diffusi o aggiornati da poco).";
			}
		}

		// i piu' gravi in assoluto: cerco cosa sono sul web per avere una descrizione leggibile
		foreach (var p in groups.Where(x => x.Score >= 3).OrderByDescending(x => x.Score).Take(3)) {
			ct.ThrowIfCancellationRequested();
			status($"Cerco sul web: {p.Name}...");
			try {
				// At most three searches, ranked on scores that already include the online
				// adjustment. Failures are ignored, but cancellation is not.
				var r = await WebSearch.SearchAsync(p.Name + " process what is it safe or malware", ct, false);
				// Keeps only lines that start with a single digit, a dot and a space: the first
				// three numbered results, each cut to 200 characters.
				if (r != null) p.Web = string.Join("\n",
					r.Split('\n').Where(l => Regex.IsMatch(l, @"^\d\.\s")).Take(3).Select(l => l.Length > 200 ? l[..200] + "..." : l));
			} catch (OperationCanceledException) { throw; } catch { }
		}

		// Equal scores are ordered by name, ignoring case.
		return groups.OrderByDescending(p => p.Score).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
	}
}
