/*
 * Gathers hardware and Windows details through WMI, the registry and DriveInfo, and samples live
 * CPU, RAM, GPU and fan readings. ReadStatic runs once and returns ordered InfoSection objects
 * holding lines, search links and prepared questions. It also inserts an upgrade-advice section
 * built by Hints and drops sections that end up with no lines. Sampler reads CPU and RAM on each
 * Sample call, while a background loop refreshes GPU data about every two seconds and fans at most
 * every five, and Sample copies those cached values. ToText turns sections and an optional
 * snapshot into plain text.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace NiceExplorer.Services;

/// <summary>Informazioni reali del computer: statiche (lette una volta) e in tempo reale (campionate a ondate).</summary>
public static class SystemInfo
{
    /// <summary>
    /// Filled in Sample. dwLength must hold the struct size before the call, which is why Sample
    /// sets it from Marshal.SizeOf.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX s);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Uses binary units, with thresholds at 2^40, 2^30 and 2^20 bytes. For example, 3221225472
    /// gives "3 GB" and 1572864 gives "1.5 MB". Anything under 1 MB, including 0, is shown in KB,
    /// and the decimal separator follows the current culture.
    /// </summary>
    private static string Fmt(long b)
    {
        if (b >= 1L << 40) return $"{b / (double)(1L << 40):0.##} TB";
        if (b >= 1L << 30) return $"{b / (double)(1L << 30):0.##} GB";
        if (b >= 1L << 20) return $"{b / (double)(1L << 20):0.#} MB";
        return $"{b / 1024d:0.#} KB";
    }

    // --- WMI senza PowerShell ---
    private static List<Dictionary<string, object?>> Wmi(string cls, string? ns = null, string? where = null)
    {
        // Builds a WQL SELECT * on the class and appends the where clause as given, in root\cimv2
        // unless another namespace is passed. Each object becomes a case-insensitive name-to-value
        // dictionary. A missing class or namespace, a timeout past 10 seconds or any other error
        // returns whatever was collected so far, which may be an empty list.
        var lista = new List<Dictionary<string, object?>>();
        try
        {
            var q = "SELECT * FROM " + cls + (where is null ? "" : " WHERE " + where);
            using var s = new ManagementObjectSearcher(ns ?? @"root\cimv2", q,
                new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = false });
            foreach (ManagementObject o in s.Get())
            {
                var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyData p in o.Properties) d[p.Name] = p.Value;
                lista.Add(d);
            }
        }
        catch { }
        return lista;
    }
    /// <summary>
    /// A missing key or a null value gives an empty string. Other values are converted with the
    /// invariant culture and trimmed.
    /// </summary>
    private static string S(Dictionary<string, object?> d, string k)
        => d.TryGetValue(k, out var v) && v is not null ? Convert.ToString(v, CultureInfo.InvariantCulture)!.Trim() : "";
    /// <summary>
    /// A missing, null or non-convertible value gives 0, and callers treat 0 as unknown.
    /// </summary>
    private static long L(Dictionary<string, object?> d, string k)
    {
        try { return d.TryGetValue(k, out var v) && v is not null ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0; } catch { return 0; }
    }
    /// <summary>
    /// Maps SMBIOS memory type codes to generation names. Unlisted codes give an empty string,
    /// which the later double-space Replace and Trim squeeze out.
    /// </summary>
    private static string MemType(long t) => t switch { 20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 27 => "LPDDR", 28 => "LPDDR2", 29 => "LPDDR3", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5", _ => "" };

    // ==================== STATICO ====================
    public static List<InfoSection> ReadStatic()
    {
        // Section adds each new section to res straight away, so sections appear in the order they
        // are created. The upgrade section is inserted separately near the end.
        var res = new List<InfoSection>();
        InfoSection Section(string title)
        {
            var sec = new InfoSection(title, new List<InfoLine>());
            res.Add(sec);
            return sec;
        }

        // Only the first instance of each class is used. Either may be null when WMI fails, and
        // each later use of cs or os checks for that first.
        var cs = Wmi("Win32_ComputerSystem").FirstOrDefault();
        var os = Wmi("Win32_OperatingSystem").FirstOrDefault();

        var sistema = Section("Sistema");
        if (cs is not null)
        {
            sistema.Lines.Add(new InfoLine("Computer", S(cs, "Name")));
            sistema.Lines.Add(new InfoLine("Produttore e modello", (S(cs, "Manufacturer") + " " + S(cs, "Model")).Trim()));
        }
        if (os is not null)
        {
            sistema.Lines.Add(new InfoLine("Windows", $"{S(os, "Caption")} ({S(os, "OSArchitecture")}) versione {S(os, "Version")}"));
            try
            {
                // LastBootUpTime is a WMI datetime string, and a parse failure just leaves out the
                // uptime line. Under one day the text gives hours and minutes, for example "5 ore
                // 12 minuti". Otherwise it gives days and hours.
                var up = ManagementDateTimeConverter.ToDateTime(S(os, "LastBootUpTime"));
                var span = DateTime.Now - up;
                sistema.Lines.Add(new InfoLine("Acceso da", span.Days > 0 ? $"{span.Days} giorni {span.Hours} ore" : $"{span.Hours} ore {span.Minutes} minuti"));
            }
            catch { }
        }

        var mb = Wmi("Win32_BaseBoard").FirstOrDefault();
        var bios = Wmi("Win32_BIOS").FirstOrDefault();
        var sched = Section("Scheda madre e BIOS");
        if (mb is not null) sched.Lines.Add(new InfoLine("Scheda madre", (S(mb, "Manufacturer") + " " + S(mb, "Product")).Trim()));
        if (bios is not null)
        {
            string data = "";
            // An unparsable release date leaves data empty, and Trim then removes the trailing
            // space.
            try { var d = ManagementDateTimeConverter.ToDateTime(S(bios, "ReleaseDate")); data = d.ToString("dd/MM/yyyy"); } catch { }
            sched.Lines.Add(new InfoLine("BIOS", $"{S(bios, "Manufacturer")} {S(bios, "SMBIOSBIOSVersion")} {data}".Trim()));
        }

        var cpus = Wmi("Win32_Processor");
        var procSec = Section("Processore");
        foreach (var c in cpus)
        {
            // Runs of whitespace in the CPU name are collapsed to single spaces. A block of lines
            // is added for each processor WMI reports.
            procSec.Lines.Add(new InfoLine("Modello", Regex.Replace(S(c, "Name"), @"\s+", " ")));
            procSec.Lines.Add(new InfoLine("Core / thread", $"{L(c, "NumberOfCores")} core, {L(c, "NumberOfLogicalProcessors")} thread"));
            // Clock speeds arrive in MHz and are shown in GHz, so 2400 becomes 2.40.
            procSec.Lines.Add(new InfoLine("Frequenza", $"{L(c, "CurrentClockSpeed") / 1000.0:0.00} GHz attuale, {L(c, "MaxClockSpeed") / 1000.0:0.00} GHz massima"));
            long l2 = L(c, "L2CacheSize"), l3 = L(c, "L3CacheSize");
            // Cache sizes arrive in KB and are scaled to bytes for Fmt, so an L3 of 8192 becomes
            // "8 MB". The line is skipped when both sizes are 0.
            if (l2 + l3 > 0) procSec.Lines.Add(new InfoLine("Cache", $"L2 {Fmt(l2 * 1024)}, L3 {Fmt(l3 * 1024)}"));
            if (S(c, "SocketDesignation").Length > 0) procSec.Lines.Add(new InfoLine("Socket", S(c, "SocketDesignation")));
        }
        if (cs is not null)
        {
            string nome = (S(cs, "Manufacturer") + " " + S(cs, "Model")).Trim();
            // The tuple holds the button caption, the full request text and an English search
            // phrase. When no processor is reported, an empty dictionary is passed, so the CPU
            // name comes out empty.
            procSec.NicyAsks.Add(("Chiedi a Nicy: si puo' cambiare il processore?",
                $"Cerca su internet: posso cambiare o aggiornare il processore del mio {nome}? Ho un {Regex.Replace(S(cpus.FirstOrDefault() ?? new(), "Name"), @"\s+", " ")}.",
                nome + " can the CPU be upgraded replaced socket"));
        }

        var ramSec = Section("Memoria RAM");
        var ram = Wmi("Win32_PhysicalMemory");
        // Total RAM is the sum of module capacities. With no modules reported it falls back to the
        // computer-system total, and it stays 0 when both are missing.
        long totRam = ram.Sum(m => L(m, "Capacity"));
        if (totRam == 0 && cs is not null) totRam = L(cs, "TotalPhysicalMemory");
        ramSec.Lines.Add(new InfoLine("Totale", Fmt(totRam)));
        var arr = Wmi("Win32_PhysicalMemoryArray").FirstOrDefault();
        bool laptopRam = false;
        if (arr is not null)
        {
            long slotTot = L(arr, "MemoryDevices");
            long maxKb = L(arr, "MaxCapacityEx") > 0 ? L(arr, "MaxCapacityEx") : L(arr, "MaxCapacity");
            bool hasSoDimm = ram.Any(m => L(m, "FormFactor") == 12); // 12 = SO-DIMM
            // Laptop mode needs at least one SO-DIMM and more than 4 declared slots. For example,
            // 16 declared slots with two SO-DIMMs gives the generic-values warning, while 4
            // declared slots gives the plain used-of-total line. MaxCapacityEx is preferred, and
            // both capacities are in KB.
            laptopRam = slotTot > 0 && hasSoDimm && slotTot > 4;
            if (laptopRam)
                // Nei portatili il BIOS dichiara spesso valori generici, non quelli reali del modello.
                ramSec.Lines.Add(new InfoLine("Slot", $"{ram.Count} modulo/i installato/i. Il BIOS dichiara {slotTot} slot e " +
                    $"{(maxKb > 0 ? Fmt(maxKb * 1024) : "?")} massimi, ma nei portatili sono valori generici: di solito gli slot sono 2. Controlla le specifiche del tuo modello."));
            else if (slotTot > 0)
                ramSec.Lines.Add(new InfoLine("Slot", $"{ram.Count} occupati su {slotTot}" + (maxKb > 0 ? "  (massimo dichiarato dal BIOS: " + Fmt(maxKb * 1024) + ")" : "")));
        }
        // Modules are numbered from 1 in WMI order. Configured speed is preferred over rated
        // speed, and the double-space Replace removes gaps left by empty fields.
        int i = 1;
        foreach (var m in ram)
        {
            string tipo = MemType(L(m, "SMBIOSMemoryType"));
            long mhz = L(m, "ConfiguredClockSpeed") > 0 ? L(m, "ConfiguredClockSpeed") : L(m, "Speed");
            ramSec.Lines.Add(new InfoLine($"Modulo {i++} ({S(m, "DeviceLocator")})",
                $"{Fmt(L(m, "Capacity"))} {tipo} {(mhz > 0 ? mhz + " MT/s" : "")} {S(m, "Manufacturer")} {S(m, "PartNumber")}".Replace("  ", " ").Trim()));
        }
        if (ram.Count > 0)
        {
            // Shopping links use only the first module's type, speed and form factor. The second
            // link searches twice the module size, with a floor of 4 GB: an 8 GB module searches
            // 16GB, and a 2 GB module searches 8GB.
            var r = ram[0];
            string tipo = MemType(L(r, "SMBIOSMemoryType"));
            long mhz = L(r, "ConfiguredClockSpeed") > 0 ? L(r, "ConfiguredClockSpeed") : L(r, "Speed");
            string fattore = L(r, "FormFactor") == 12 ? "SO-DIMM" : "DIMM";
            long moduleGb = Math.Max(4, L(r, "Capacity") >> 30);
            string q = $"RAM {tipo} {(mhz > 0 ? mhz + "MHz" : "")} {fattore}".Replace("  ", " ").Trim();
            ramSec.Links.Add(($"Cerca su Amazon: {q}", Amazon(q)));
            ramSec.Links.Add(($"Cerca su Amazon: {q} {moduleGb * 2} GB", Amazon(q + " " + moduleGb * 2 + "GB")));
            if (cs is not null)
                ramSec.Links.Add(($"Quanta RAM regge il mio modello?", Web((S(cs, "Manufacturer") + " " + S(cs, "Model")).Trim() + " maximum RAM upgrade memory specifications")));
            if (cs is not null)
            {
                string modello = (S(cs, "Manufacturer") + " " + S(cs, "Model")).Trim();
                ramSec.NicyAsks.Add(("Chiedi a Nicy: che RAM posso montare?",
                    $"Cerca su internet: quanta RAM massima regge il mio {modello} e che moduli {tipo} {fattore} sono compatibili per l'upgrade? Ora ho {Fmt(totRam)} ({tipo} {(mhz > 0 ? mhz + " MT/s" : "")}).",
                    $"{modello} maximum RAM supported {tipo} {fattore} upgrade"));
            }
        }

        // Video memory comes from the registry first, and WMI AdapterRAM is used only when that
        // gives 0. Names are kept in gpus for the graphics-card links in the no-battery branch.
        var gpu = Section("Scheda video");
        var gpus = new List<string>();
        foreach (var g in Wmi("Win32_VideoController"))
        {
            string nome = S(g, "Name");
            long mem = VramFromRegistry(nome);
            if (mem == 0) mem = L(g, "AdapterRAM");
            gpus.Add(nome);
            gpu.Lines.Add(new InfoLine("Modello", nome));
            if (mem > 0) gpu.Lines.Add(new InfoLine("Memoria video", Fmt(mem)));
            // The driver date is appended only when the WMI string has at least 8 characters.
            // SafeDate still returns an empty string for a bad value.
            gpu.Lines.Add(new InfoLine("Driver", S(g, "DriverVersion") + (S(g, "DriverDate").Length >= 8 ? " del " + SafeDate(S(g, "DriverDate")) : "")));
            if (L(g, "CurrentHorizontalResolution") > 0)
                gpu.Lines.Add(new InfoLine("Risoluzione", $"{L(g, "CurrentHorizontalResolution")} x {L(g, "CurrentVerticalResolution")} a {L(g, "CurrentRefreshRate")} Hz"));
        }

        var dischi = Section("Dischi");
        foreach (var dsk in Wmi("Win32_DiskDrive"))
            dischi.Lines.Add(new InfoLine(S(dsk, "Model"), $"{Fmt(L(dsk, "Size"))}  {S(dsk, "InterfaceType")}  {S(dsk, "MediaType")}".Trim()));
        try
        {
            // Only ready fixed drives are listed. Used space is total size minus the free space
            // available to the current user.
            foreach (var dr in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed))
                dischi.Lines.Add(new InfoLine("Unita' " + dr.Name, $"{Fmt(dr.TotalSize - dr.AvailableFreeSpace)} usati su {Fmt(dr.TotalSize)} ({dr.DriveFormat}), {Fmt(dr.AvailableFreeSpace)} liberi"));
        }
        catch { }
        // Disk links are based on the first physical disk only, fetched with a second query. Its
        // size in whole GB picks the suggestion: 900 or more gives 2 TB, 450 to 899 gives 1 TB,
        // and anything less gives 512 GB. NVMe is detected from the model or the PNP device id
        // text.
        var dd0 = Wmi("Win32_DiskDrive").FirstOrDefault();
        if (dd0 is not null)
        {
            bool nvme = S(dd0, "Model").Contains("NVMe", StringComparison.OrdinalIgnoreCase) || S(dd0, "PNPDeviceID").Contains("NVMe", StringComparison.OrdinalIgnoreCase);
            long gb = L(dd0, "Size") >> 30;
            long taglia = gb >= 900 ? 2000 : gb >= 450 ? 1000 : 512;
            string q = nvme ? "SSD NVMe M.2 2280 PCIe " + (taglia >= 1000 ? taglia / 1000 + "TB" : taglia + "GB")
                            : "SSD SATA 2.5 pollici " + (taglia >= 1000 ? taglia / 1000 + "TB" : taglia + "GB");
            dischi.Links.Add(($"Cerca su Amazon: {q}", Amazon(q)));
            if (cs is not null)
                dischi.Links.Add(($"Che SSD accetta il mio modello?", Web((S(cs, "Manufacturer") + " " + S(cs, "Model")).Trim() + " SSD upgrade M.2 slot compatible")));
            if (cs is not null)
            {
                string modello = (S(cs, "Manufacturer") + " " + S(cs, "Model")).Trim();
                dischi.NicyAsks.Add(("Chiedi a Nicy: che SSD posso montare?",
                    $"Cerca su internet: che SSD posso montare nel mio {modello}? Adesso ho {S(dd0, "Model")} ({Fmt(L(dd0, "Size"))}).",
                    $"{modello} SSD upgrade M.2 NVMe slots compatible"));
            }
        }

        var rete = Section("Rete");
        // Only physical adapters are queried. Speed is shown in Mbit/s only when it is positive
        // and below half of long.MaxValue; otherwise the line shows just the MAC address.
        foreach (var n in Wmi("Win32_NetworkAdapter", where: "PhysicalAdapter=True"))
            rete.Lines.Add(new InfoLine(S(n, "Name"), (S(n, "MACAddress") + "  " + (L(n, "Speed") > 0 && L(n, "Speed") < long.MaxValue / 2 ? L(n, "Speed") / 1000000 + " Mbit/s" : "")).Trim()));

        var audio = Section("Audio");
        foreach (var a in Wmi("Win32_SoundDevice"))
            audio.Lines.Add(new InfoLine(S(a, "Name"), S(a, "Manufacturer")));

        var scr = Section("Schermi");
        foreach (var m in Wmi("Win32_DesktopMonitor"))
            scr.Lines.Add(new InfoLine(S(m, "Name"), L(m, "ScreenWidth") > 0 ? $"{L(m, "ScreenWidth")} x {L(m, "ScreenHeight")}" : ""));

        // The battery section exists only when WMI reports a battery. Without one, the else branch
        // instead adds motherboard-based CPU and graphics-card links and questions to the
        // processor and video sections.
        var bat = Wmi("Win32_Battery");
        if (bat.Count > 0)
        {
            var batSec = Section("Batteria");
            foreach (var b in bat) batSec.Lines.Add(new InfoLine(S(b, "Name"), $"{L(b, "EstimatedChargeRemaining")}% di carica"));
            if (cs is not null)
            {
                string modello = (S(cs, "Manufacturer") + " " + S(cs, "Model")).Trim();
                batSec.Links.Add(($"Cerca su Amazon: batteria per {modello}", Amazon("batteria portatile " + modello)));
                batSec.Links.Add(($"Cerca su Amazon: alimentatore per {modello}", Amazon("alimentatore caricabatterie " + modello)));
                batSec.NicyAsks.Add(("Chiedi a Nicy: batteria di ricambio",
                    $"Cerca su internet: qual e' la batteria di ricambio giusta per il mio {modello}?",
                    modello + " replacement battery part number"));
            }
        }
        else
        {
            // Senza batteria: domande a Nicy sull'upgrade delle parti della scheda madre.
            string modello = mb is not null ? (S(mb, "Manufacturer") + " " + S(mb, "Product")).Trim() : "";
            string socket = S(cpus.FirstOrDefault() ?? new Dictionary<string, object?>(), "SocketDesignation");
            string cpuNome = Regex.Replace(S(cpus.FirstOrDefault() ?? new(), "Name"), @"\s+", " ");
            if (modello.Length > 0)
            {
                procSec.Links.Add(("Che processori supporta la mia scheda madre?", Web(modello + " CPU support list compatible processors BIOS version")));
                procSec.NicyAsks.Add(("Chiedi a Nicy: che CPU posso montare?",
                    $"Cerca su internet: quali processori compatibili e piu' potenti posso montare sulla mia scheda madre {modello} (socket {socket})? Adesso ho un {cpuNome}. Serve un aggiornamento del BIOS?",
                    $"{modello} CPU support list socket {socket} compatible processors BIOS update"));
            }
            if (socket.Length > 0)
                procSec.Links.Add(("Cerca su Amazon: processori per socket " + socket, Amazon("processore CPU socket " + socket)));

            // The dedicated card is the first name containing neither "Intel" nor "Basic". If
            // there is none, the first adapter name, or an empty string, is used in the question.
            string? gpuDedicata = gpus.FirstOrDefault(n => !n.Contains("Intel", StringComparison.OrdinalIgnoreCase) && !n.Contains("Basic", StringComparison.OrdinalIgnoreCase));
            string gpuName = gpuDedicata ?? gpus.FirstOrDefault() ?? "";
            gpu.Links.Add(gpuDedicata is not null ? ("Cerca su Amazon: schede video piu' potenti di " + gpuDedicata, Amazon("scheda video " + gpuDedicata.Replace("NVIDIA ", "").Replace("AMD ", "")))
                                                  : ("Cerca su Amazon: schede video", Amazon("scheda video PCI Express")));
            gpu.NicyAsks.Add(("Chiedi a Nicy: che scheda video posso montare?",
                $"Cerca su internet: quale scheda video piu' potente della mia ({(gpuName.Length > 0 ? gpuName : "scheda video integrata")}) posso montare su una scheda madre {modello}? Che alimentatore serve e c'e' lo slot PCI Express giusto?",
                gpuName + " upgrade best graphics card compatible " + modello + " PCIe power supply requirements"));
        }

        // --- Proposte di upgrade, con consigli concreti ---
        var upgrade = new InfoSection("Cosa conviene aggiornare", new List<InfoLine>());
        // The advice section is created outside Section, so it is not appended to res. It always
        // has at least one line, because Hints adds a fallback.
        int nu = 1;
        foreach (var h in Hints(totRam, ram.Count, laptopRam, arr, bios, Wmi("Win32_VideoController")))
            upgrade.Lines.Add(new InfoLine((nu++).ToString(), h));
        upgrade.NicyAsks.Add(("Riepilogo di Nicy", "Fammi un breve riepilogo di cosa converrebbe aggiornare sul mio computer.", ""));
        // Inserting at index 1 puts the advice right after "Sistema", or first if res were empty.
        // RemoveAll then drops every section without lines, including "Sistema" when WMI returned
        // nothing for it.
        res.Insert(Math.Min(1, res.Count), upgrade);

        res.RemoveAll(s => s.Lines.Count == 0);
        return res;
    }

    /// <summary>
    /// Both helpers percent-encode the query with Uri.EscapeDataString, so spaces and symbols in
    /// model names stay inside a single query parameter.
    /// </summary>
    private static string Amazon(string q) => "https://www.amazon.it/s?k=" + Uri.EscapeDataString(q) + "&tag=AMAZON_ASSOCIATE_TAG";
    private static string Web(string q) => "https://www.google.com/search?q=" + Uri.EscapeDataString(q);

    /// <summary>
    /// Advice lines come in a fixed order: RAM, low disk space, mechanical disks, battery wear,
    /// BIOS age, then video driver age. A single fallback line is used when none of these apply,
    /// and each check that reads WMI, drives or dates fails silently.
    /// </summary>
    private static List<string> Hints(long totalRam, int modCount, bool laptopRam, Dictionary<string, object?>? arr, Dictionary<string, object?>? bios, List<Dictionary<string, object?>> gpus)
    {
        var h = new List<string>();
        // gb is whole GB, obtained by a shift, so 15.9 GB of RAM counts as 15. Up to 8 gives the
        // strong advice and up to 16 the milder one, while 0 or more than 16 gives no RAM line.
        long gb = totalRam >> 30;
        long slotTot = arr is not null ? L(arr, "MemoryDevices") : 0;
        // The slot note depends on the declared slot count. Laptop mode asks the user to check the
        // real count; more slots than modules means one is free; known slots that are all filled
        // mean the modules must be replaced; otherwise no note is added.
        string slots = laptopRam && slotTot > 4 ? " Controlla quanti slot ha il tuo modello (di solito 2 nei portatili): se ce n'e' uno libero basta aggiungere un modulo."
                     : slotTot > modCount ? " C'e' uno slot libero: basta aggiungere un modulo."
                     : slotTot > 0 && modCount >= slotTot ? " Gli slot sono tutti occupati: vanno sostituiti i moduli." : "";
        if (gb > 0 && gb <= 8) h.Add($"RAM: hai solo {gb} GB; oggi ne servono almeno 16 GB per lavorare comodi. E' l'aggiornamento che si nota di piu'.{slots}");
        else if (gb > 0 && gb <= 16) h.Add($"RAM: {gb} GB bastano per l'uso normale; con molte schede del browser, programmi pesanti o macchine virtuali conviene passare a 32 GB.{slots}");
        try
        {
            foreach (var d in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed && x.TotalSize > 0))
            {
                // Free space as a percentage: for example, 40 GB free of 500 GB is 8%, below the
                // 15% threshold, so a line is added.
                double libero = d.AvailableFreeSpace * 100.0 / d.TotalSize;
                if (libero < 15) h.Add($"Disco {d.Name}: libero solo il {libero:0}% ({Fmt(d.AvailableFreeSpace)}). Fai pulizia (Strumenti > Pulizia del disco) o passa a un disco piu' grande.");
            }
        }
        catch { }
        // Queries the storage namespace, where a MediaType of 3 is treated as a mechanical disk.
        // One line is added per such disk.
        foreach (var pd in Wmi("MSFT_PhysicalDisk", @"root\Microsoft\Windows\Storage"))
            if (L(pd, "MediaType") == 3) h.Add($"Disco: {S(pd, "FriendlyName")} e' un disco meccanico (HDD). Sostituirlo con un SSD rende il computer molto piu' veloce.");
        try
        {
            var cur = Wmi("BatteryFullChargedCapacity", @"root\WMI").FirstOrDefault();
            var des = Wmi("BatteryStaticData", @"root\WMI").FirstOrDefault();
            long full = cur is not null ? L(cur, "FullChargedCapacity") : 0;
            long designed = des is not null ? L(des, "DesignedCapacity") : 0;
            // Health compares full-charge capacity with design capacity. Below 70% suggests
            // replacement: 35000 of 50000 is exactly 70% and counts as good, while 34000 gives
            // 68%. The good-state percentage is capped at 100, and a missing value on either side
            // adds nothing.
            if (full > 0 && designed > 0 && full < designed * 0.7) h.Add($"Batteria: tiene solo il {full * 100 / designed}% della capacita' originale: conviene sostituirla.");
            else if (full > 0 && designed > 0) h.Add($"Batteria: in buono stato, tiene il {Math.Min(100, full * 100 / designed)}% della capacita' originale.");
        }
        catch { }
        try
        {
            DateTime? data = bios is not null ? ManagementDateTimeConverter.ToDateTime(S(bios, "ReleaseDate")) : null;
            // A BIOS older than 3 × 365 days triggers an update hint. A null bios or an unparsable
            // date adds nothing.
            if (data.HasValue && (DateTime.Now - data.Value).TotalDays > 3 * 365) h.Add($"BIOS: e' del {data:dd/MM/yyyy}. Controlla sul sito del produttore se c'e' un aggiornamento (stabilita' e sicurezza).");
        }
        catch { }
        // Each adapter whose driver date is more than a year old gets its own line. A bad date
        // skips only that adapter.
        foreach (var g in gpus)
        {
            try
            {
                var d = ManagementDateTimeConverter.ToDateTime(S(g, "DriverDate"));
                if ((DateTime.Now - d).TotalDays > 365) h.Add($"Driver video: quello di {S(g, "Name")} e' del {d:dd/MM/yyyy}. Aggiornalo dal sito del produttore.");
            }
            catch { }
        }
        if (h.Count == 0) h.Add("Niente di urgente: la configurazione e' in buona forma.");
        return h;
    }

    /// <summary>Memoria video dal registro di Windows: e' a 64 bit, WMI la arrotonda a 4 GB.</summary>
    private static long VramFromRegistry(string name)
    {
        try
        {
            // Walks each subkey of this class key and returns the memory size from the first
            // subkey whose DriverDesc exactly matches the WMI name. The value may be stored as a
            // QWORD or as raw bytes; bytes are read as Int64 from the first eight. No match gives
            // 0.
            using var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (cls is null) return 0;
            foreach (var num in cls.GetSubKeyNames())
            {
                using var k = cls.OpenSubKey(num);
                if (k?.GetValue("DriverDesc") as string != name) continue;
                object? v = k.GetValue("HardwareInformation.qwMemorySize");
                if (v is long l) return l;
                if (v is byte[] b && b.Length >= 8) return BitConverter.ToInt64(b, 0);
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Returns dd/MM/yyyy for a valid WMI date string, and an empty string otherwise.
    /// </summary>
    private static string SafeDate(string wmi)
    {
        try { var d = ManagementDateTimeConverter.ToDateTime(wmi); return d.ToString("dd/MM/yyyy"); }
        catch { return ""; }
    }

    /// <summary>Testo pronto per l'utente: le proprieta' del computer e, se c'e', il report live.</summary>
    public static string ToText(IEnumerable<InfoSection> sections, LiveSnapshot? live)
    {
        // Each section title is uppercased and each line is indented two spaces as "Label: Value".
        // In the live block, thread percentages are rounded to whole numbers, and the fan note is
        // printed only when there are no fan readings.
        var sb = new StringBuilder();
        foreach (var s in sections)
        {
            sb.AppendLine(s.Title.ToUpperInvariant());
            foreach (var l in s.Lines) sb.AppendLine($"  {l.Label}: {l.Value}");
            sb.AppendLine();
        }
        if (live is not null)
        {
            sb.AppendLine("USO IN TEMPO REALE");
            sb.AppendLine($"  CPU: {live.CpuTotal:0}%  (thread: {string.Join(" ", live.Threads.Select(t => t.ToString("0")))})");
            sb.AppendLine($"  RAM: {Fmt(live.RamUsed)} su {Fmt(live.RamTotal)}");
            foreach (var g in live.Gpus) sb.AppendLine($"  {g.Name}: {g.Usage:0}%, memoria video {Fmt(g.Mem)}");
            foreach (var f in live.Fans) sb.AppendLine($"  Ventola {f.Name}: {f.Rpm} giri/min");
            if (live.Fans.Count == 0) sb.AppendLine($"  Ventole: {live.FanNote}");
        }
        return sb.ToString();
    }

    // ==================== CAMPIONATORE ====================
    public sealed class Sampler : IDisposable
    {
        /// <summary>
        /// The CPU counters are read on the caller's thread in Sample. The GPU and fan fields are
        /// written by the background loop and read by Sample, and the loop assigns new lists to
        /// gpuCache and fans instead of editing the ones Sample may be copying.
        /// </summary>
        private PerformanceCounter? cpuTotal;
        private readonly List<PerformanceCounter> cores = new();
        private volatile bool disposed;
        private volatile bool gpuAvail;
        private DateTime fanRead = DateTime.MinValue;
        private List<(string Name, int Rpm)> fans = new();
        private string fanNote = "";
        private string[] adapterNames = Array.Empty<string>();
        private volatile List<(string Name, double Usage, long Mem)> gpuCache = new();

        public Sampler()
        {
            try
            {
                // Creates a total counter and one counter per logical processor index. If a
                // constructor throws, the counters built so far are kept and Sample reports 0 for
                // the rest. The first NextValue of a counter returns 0, so readings become
                // meaningful from the second Sample onwards.
                cpuTotal = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                int n = Environment.ProcessorCount;
                for (int i = 0; i < n; i++) cores.Add(new PerformanceCounter("Processor", "% Processor Time", i.ToString()));
            }
            catch { }
            // I nomi delle schede video si leggono una volta sola, in sottofondo.
            System.Threading.Tasks.Task.Run(() =>
            {
                // Adapter names are read once, on the background task, before the loop starts.
                // They serve only as a fallback when naming a single GPU.
                try { adapterNames = SystemInfo.Wmi("Win32_VideoController").Select(g => SystemInfo.S(g, "Name")).Where(x => x.Length > 0).ToArray(); }
                catch { }
                BackgroundLoop();
            });
        }

        /// <summary>Mappa adattatore: AdapterLuid -> nome reale della scheda video.</summary>
        private static Dictionary<string, string> LuidNames()
        {
            // Keys use the same form as the performance-counter instance names: the 64-bit
            // AdapterLuid split into high and low 32-bit halves, each written as eight hex digits.
            // For example, 0x0000000100000ABC becomes luid_0x00000001_0x00000abc. Subkeys without
            // a description or a QWORD LUID are skipped.
            var res = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX");
                if (root is null) return res;
                foreach (var sub in root.GetSubKeyNames())
                {
                    using var k = root.OpenSubKey(sub);
                    string? desc = k?.GetValue("Description") as string;
                    if (desc is null || k!.GetValue("AdapterLuid") is not long luid) continue;
                    res[$"luid_0x{(uint)(luid >> 32):x8}_0x{(uint)luid:x8}"] = desc;
                }
            }
            catch { }
            return res;
        }

        private static string LuidOf(string inst)
        {
            // Extracts the luid_0x…_0x… part of a counter instance name, so memory and engine
            // entries for one adapter share a key. A name without that part is used whole.
            var m = Regex.Match(inst, @"luid_0x[0-9a-fA-F]+_0x[0-9a-fA-F]+");
            return m.Success ? m.Value : inst;
        }

        private void ReadFans()
        {
            // The read time is stamped first, so the loop waits five seconds even when this read
            // fails or finds nothing. Sources are tried in order and the first that yields any
            // reading wins: the fan sensors in the two hardware-monitor namespaces, then
            // Win32_Fan's DesiredSpeed.
            fanRead = DateTime.Now;
            fans = new();
            fanNote = "";
            // Fonte migliore: un monitor hardware in esecuzione (espone le ventole in WMI).
            foreach (var ns in new[] { @"root\LibreHardwareMonitor", @"root\OpenHardwareMonitor" })
            {
                // Sensor values are parsed with the invariant culture and rounded to whole RPM.
                // Values that do not parse are skipped.
                foreach (var s in SystemInfo.Wmi("Sensor", ns, "SensorType='Fan'"))
                    if (double.TryParse(SystemInfo.S(s, "Value"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                        fans.Add((SystemInfo.S(s, "Name"), (int)Math.Round(v)));
                if (fans.Count > 0) return;
            }
            // Altra fonte: i dispositivi del tipo "Fan" e la loro DesiredSpeed.
            var devs = SystemInfo.Wmi("Win32_Fan");
            foreach (var d in devs)
            {
                long rpm = SystemInfo.L(d, "DesiredSpeed");
                if (rpm > 0) fans.Add((SystemInfo.S(d, "Name"), (int)rpm));
            }
            // The note is set only when no source gave a reading, and its wording depends on
            // whether Win32_Fan reported any device at all.
            if (fans.Count == 0)
                fanNote = devs.Count > 0
                    ? $"Windows vede {devs.Count} ventola/e ma non ne comunica la velocita' (RPM). Per vederla apri LibreHardwareMonitor (come amministratore): qui comparira' da sola."
                    : "Windows non comunica la velocita' delle ventole (RPM) di questo computer. Per vederla apri LibreHardwareMonitor (come amministratore): qui comparira' da sola.";
        }

        /// <summary>
        /// Returns at once. CPU and RAM are read now, while GPU and fan data are whatever the
        /// background loop stored last, copied into new lists so the snapshot does not change
        /// afterwards.
        /// </summary>
        public LiveSnapshot Sample()
        {
            var s = new LiveSnapshot();
            try
            {
                s.CpuTotal = cpuTotal?.NextValue() ?? 0;
                // A counter that throws reports 0 for its thread rather than being dropped, so
                // Threads keeps one entry per counter.
                s.Threads = cores.Select(c => { try { return (double)c.NextValue(); } catch { return 0.0; } }).ToArray();
            }
            catch { }
            try
            {
                var st = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                // Used RAM is total physical memory minus available physical memory. If the call
                // fails, both values stay 0.
                if (GlobalMemoryStatusEx(ref st)) { s.RamTotal = (long)st.ullTotalPhys; s.RamUsed = (long)(st.ullTotalPhys - st.ullAvailPhys); }
            }
            catch { }
            s.GpuAvailable = gpuAvail;
            s.Gpus = new(gpuCache);
            s.Fans = new(fans);
            s.FanNote = fanNote;
            return s;
        }

        /// <summary>Le letture pesanti (GPU e ventole) girano in sottofondo: cosi' Sample() e' sempre immediato.</summary>
        private void BackgroundLoop()
        {
            // Each pass builds a fresh local snapshot and publishes the GPU results only at the
            // end. Passes repeat roughly every two seconds plus query time until Dispose sets the
            // flag.
            while (!disposed)
            {
                var local = new LiveSnapshot();
                try
                {
                    // Memoria e utilizzo dei motori si sommano per adattatore (LUID).
                    var mem = SystemInfo.Wmi("Win32_PerfFormattedData_GPUPerformanceCounters_GPUAdapterMemory");
                    // Only engines with non-zero utilisation are returned, so an idle adapter
                    // shows up only through its memory entry.
                    var engines = SystemInfo.Wmi("Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine", where: "UtilizationPercentage > 0");
                    var memByLuid = new Dictionary<string, long>();
                    // Dedicated memory in use is summed over every instance that shares a LUID.
                    foreach (var m in mem) memByLuid[LuidOf(SystemInfo.S(m, "Name"))] = memByLuid.GetValueOrDefault(LuidOf(SystemInfo.S(m, "Name"))) + SystemInfo.L(m, "DedicatedUsage");
                    var byLuid = new Dictionary<string, Dictionary<string, double>>();
                    // Every adapter with a memory entry gets a slot, so it is listed even at 0%
                    // use.
                    foreach (var k in memByLuid.Keys) byLuid[k] = new Dictionary<string, double>();
                    foreach (var e in engines)
                    {
                        string name = SystemInfo.S(e, "Name");
                        // The engine type is the text after engtype_ at the end of the name, and
                        // utilisation is summed per type. The adapter's figure is the highest
                        // type, capped at 100: two 3D instances at 30 and 25 plus a copy engine at
                        // 10 give a 3D total of 55, so the adapter shows 55%.
                        var m = Regex.Match(name, @"engtype_(\w+)$");
                        if (!m.Success) continue;
                        string luid = LuidOf(name);
                        if (!byLuid.TryGetValue(luid, out var d)) byLuid[luid] = d = new Dictionary<string, double>();
                        d[m.Groups[1].Value] = d.GetValueOrDefault(m.Groups[1].Value) + SystemInfo.L(e, "UtilizationPercentage");
                    }
                    local.GpuAvailable = byLuid.Count > 0;
                    // Ogni adattatore sul suo nome, in ordine stabile di LUID.
                    var luidNames = LuidNames();
                    int gi = 1;
                    // Se il registro non da' il nome e c'e' un solo adattatore, si usa l'elenco WMI.
                    bool useWmiName = byLuid.Count == 1 && adapterNames.Length >= 1;
                    foreach (var kv in byLuid.OrderBy(k => k.Key))
                    {
                        // Names are chosen in this order: the registry description by LUID; then,
                        // when there is exactly one adapter, the first WMI name without "Basic"
                        // (or simply the first); otherwise a numbered label. Adapters named like
                        // the basic render driver are skipped and do not use up a number.
                        string name = luidNames.TryGetValue(kv.Key, out var known) ? known : useWmiName ? adapterNames.FirstOrDefault(n => !n.Contains("Basic", StringComparison.OrdinalIgnoreCase)) ?? adapterNames[0] : $"Scheda video {gi}";
                        if (name.Contains("Basic Render", StringComparison.OrdinalIgnoreCase)) continue;
                        local.Gpus.Add((name, Math.Min(100, kv.Value.Values.DefaultIfEmpty(0).Max()), memByLuid.GetValueOrDefault(kv.Key)));
                        gi++;
                    }
                }
                catch { }
                // Published even when the queries threw. In that case the GPU list is empty and
                // GpuAvailable is false.
                gpuAvail = local.GpuAvailable;
                gpuCache = local.Gpus;
                // Fans are read again only when more than five seconds have passed since the last
                // attempt. A failure keeps the previous stamp set by ReadFans.
                if (DateTime.Now - fanRead > TimeSpan.FromSeconds(5))
                    try { ReadFans(); } catch { }
                // Dorme a pezzi da 100 ms: dopo Dispose il ciclo si ferma entro 100 ms, non 2 secondi.
                for (int i = 0; i < 20 && !disposed; i++) System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Does not wait for the background task. It only sets the flag the loop checks between
        /// sleeps and then releases the CPU counters.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            cpuTotal?.Dispose();
            foreach (var c in cores) c.Dispose();
        }
    }
}
