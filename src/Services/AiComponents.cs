/*
 * Makes sure the ONNX runtime DLL and the model files for each AI feature are present under a
 * per-user folder, downloading and checking them on demand. The Ready and DownloadBytes properties
 * only check that files exist and have the expected length, so the UI can query them cheaply. The
 * Ensure methods check SHA-256 hashes, fetch whatever is missing through DownloadAsync into a
 * ".part" file, and move it into place only after its hash matches. Every Ensure method first runs
 * EnsureOrtAsync on a shared HttpClient and then handles its own model. Progress is reported as
 * one 0..1 fraction weighted by byte sizes.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NiceExplorer.Services
{
    /// <summary>
    /// Scarica (al primo uso) i componenti per le funzioni di intelligenza
    /// artificiale: il runtime ONNX e i modelli.
    /// </summary>
    public static class AiComponents
    {
        // onnxruntime.dll viene preso dal pacchetto ufficiale e verificato per hash.
        private const string OrtZipUrl = "https://github.com/microsoft/onnxruntime/releases/download/v1.17.3/onnxruntime-win-x64-1.17.3.zip";
        /// <summary>
        /// This is the path inside the zip archive, and it must match exactly. If GetEntry finds
        /// nothing, EnsureOrtAsync throws InvalidDataException before any DLL is written.
        /// </summary>
        private const string OrtZipEntry = "onnxruntime-win-x64-1.17.3/lib/onnxruntime.dll";
        /// <summary>
        /// This is the hash of the extracted DLL, not of the zip. The downloaded archive itself is
        /// never hashed.
        /// </summary>
        private const string OrtDllSha = "55ea84749510ee412a3e41b5b41eefd4e2bb05d3f14e5cdb865ae8deb9d1d267";
        /// <summary>
        /// This size is used only to weight progress and to estimate download bytes. The downloaded
        /// zip is never compared against it.
        /// </summary>
        internal const long OrtZipSize = 62029994;

        // Il modello: LaMa fp32, 208 MB. Pesa ma riempie il buco da solo.
        private const string LamaUrl = "https://huggingface.co/Carve/LaMa-ONNX/resolve/main/lama_fp32.onnx";
        private const string LamaSha = "1faef5301d78db7dda502fe59966957ec4b79dd64e16f03ed96913c7a4eb68d6";
        /// <summary>
        /// IsReady treats the model as present when its length equals this value. EnsureAsync also
        /// checks the hash.
        /// </summary>
        private const long LamaSize = 208044816;

        // Il modello di ingrandimento: Real-ESRGAN, 4x, 4,6 MB.
        private const string UpscaleUrl = "https://models.example/real-esrgan-general-x4v3/model.onnx";
        private const string UpscaleSha = "83adcbbe5f96dc323c839abef6ca540e719bbdbd4c1bc91ffc7526f83073bedf";
        private const long UpscaleSize = 4876654;

        // Il modello dello sfondo: IS-Net, roba di rembg.
        private const string BackgroundUrl = "https://github.com/danielgatis/rembg/releases/download/v0.0.0/isnet-general-use.onnx";
        private const string BackgroundSha = "60920e99c45464f2ba57bee2ad08c919a52bbf852739e96947fbb4358c0d964a";
        private const long BackgroundSize = 178648008;

        // Il modello del rumore: SCUNet fp32 color, in due file (grafo e dati).
        private const string DenoiseBase = "https://models.example/scunet-onnx/";
        /// <summary>
        /// This hash is compared only against the freshly downloaded graph, before its header byte
        /// is patched. The stored graph afterwards no longer matches it.
        /// </summary>
        private const string DenoiseGraphSha = "231be201ab413dbc999d7951caa9844846b93a12a40a41e037d6b5888ed4e88c";
        private const long DenoiseGraphSize = 3798678;
        /// <summary>
        /// The data file is checked by both size and hash, on reuse as well as after download.
        /// </summary>
        private const string DenoiseDataSha = "98825ea1210b641c71e5f052f582c70c49fd44b35387ebe2c034268c17df3feb";
        private const long DenoiseDataSize = 73138176;

        /// <summary>
        /// This folder holds every runtime and model file, under the user's local application data.
        /// Its path is recomputed on each access.
        /// </summary>
        public static string Dir => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "NiceExplorer", "ai");

        public static string DllPath => Path.Combine(Dir, "onnxruntime.dll");
        public static string UpscalePath => Path.Combine(Dir, "realesr_general_x4v3.onnx");

        /// <summary>Byte da scaricare perche' l'ingrandimento funzioni.</summary>
        public static long UpscaleDownloadBytes
            => (File.Exists(DllPath) ? 0 : OrtZipSize) + (UpscaleReady ? 0 : UpscaleSize);

        /// <summary>
        /// The check covers existence plus exact length, with no hash. A truncated or corrupt file
        /// of the right size still counts as ready until an Ensure call hashes it.
        /// </summary>
        public static bool UpscaleReady => File.Exists(DllPath) && File.Exists(UpscalePath)
            && new FileInfo(UpscalePath).Length == UpscaleSize;

        public static string BackgroundPath => Path.Combine(Dir, "isnet_general_use.onnx");

        public static bool BackgroundReady => File.Exists(DllPath) && File.Exists(BackgroundPath)
            && new FileInfo(BackgroundPath).Length == BackgroundSize;

        /// <summary>
        /// Example: with the DLL missing and no model, this is 62029994 + 178648008 = 240678002
        /// bytes. With the DLL present and the model ready, it is 0.
        /// </summary>
        public static long BackgroundDownloadBytes
            => (File.Exists(DllPath) ? 0 : OrtZipSize) + (BackgroundReady ? 0 : BackgroundSize);

        /// <summary>Assicura il runtime e il modello dello sfondo.</summary>
        public static async Task EnsureBackgroundAsync(
            IProgress<(string what, double fraction)> progress, CancellationToken ct)
        {
            // The directory must exist before DownloadAsync creates ".part" files inside it. The
            // call does nothing if the directory is already there.
            Directory.CreateDirectory(Dir);
            // The timeout is turned off so that downloads of hundreds of MB are not aborted by
            // HttpClient's default 100-second limit. Only the token can stop them.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NiceExplorer/1.0");
            // The runtime's share of the bar is zero when the DLL file already exists. Example:
            // with the DLL missing, total = 240678002, and runtime progress 0.5 maps to 0.5 ×
            // 62029994 / 240678002 ≈ 0.129.
            long ortPart = File.Exists(DllPath) ? 0 : OrtZipSize;
            long total = ortPart + BackgroundSize;
            await EnsureOrtAsync(http,
                (t, f) => progress.Report((t, f * ortPart / total)), ct);
            // The condition short-circuits, so the 178 MB hash is computed only when the file
            // already has the right size.
            if (!BackgroundReady || Sha256(BackgroundPath) != BackgroundSha)
            {
                // Downloading to ".part" means a half-written file never appears under the final
                // name that BackgroundReady checks.
                string tmp = BackgroundPath + ".part";
                await DownloadAsync(http, BackgroundUrl, tmp,
                    d => progress.Report(("Scarico il modello per lo sfondo...", (ortPart + d) / (double)total)), ct);
                progress.Report(("Verifico il modello...", 0.99));
                if (Sha256(tmp) != BackgroundSha)
                { File.Delete(tmp); throw new InvalidDataException("Il modello scaricato non e' quello atteso."); }
                // overwrite replaces an existing model whose size or hash was wrong.
                File.Move(tmp, BackgroundPath, overwrite: true);
            }
            progress.Report(("Pronto.", 1));
        }

        public static string DenoisePath => Path.Combine(Dir, "scunet_color_real_psnr.onnx");
        private static string DenoiseDataPath => DenoisePath + ".data";

        public static bool DenoiseReady => File.Exists(DllPath) && File.Exists(DenoisePath)
            && new FileInfo(DenoisePath).Length == DenoiseGraphSize
            && File.Exists(DenoiseDataPath) && new FileInfo(DenoiseDataPath).Length == DenoiseDataSize;

        public static long DenoiseDownloadBytes
            => (File.Exists(DllPath) ? 0 : OrtZipSize) + (DenoiseReady ? 0 : DenoiseGraphSize + DenoiseDataSize);

        /// <summary>Assicura il runtime e i due file del modello del rumore.</summary>
        public static async Task EnsureDenoiseAsync(
            IProgress<(string what, double fraction)> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(Dir);
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NiceExplorer/1.0");
            long ortPart = File.Exists(DllPath) ? 0 : OrtZipSize;
            long total = ortPart + DenoiseGraphSize + DenoiseDataSize;
            await EnsureOrtAsync(http,
                (t, f) => progress.Report((t, f * ortPart / total)), ct);
            // The graph is fetched first and the data file second. The offset "before" places each
            // file's bytes after the runtime and any earlier file in the shared progress fraction.
            await Part("scunet_color_real_psnr.onnx", DenoiseGraphSha, DenoiseGraphSize, ortPart);
            await Part("scunet_color_real_psnr.onnx.data", DenoiseDataSha, DenoiseDataSize,
                ortPart + DenoiseGraphSize);
            progress.Report(("Pronto.", 1));

            async Task Part(string name, string sha, long size, double before)
            {
                string path = Path.Combine(Dir, name);
                // Only the graph name ends with ".onnx". "scunet_color_real_psnr.onnx.data" ends
                // with ".data", so isGraph is false for it.
                bool isGraph = name.EndsWith(".onnx");
                // Il grafo viene modificato dopo lo scarico, quindi si controlla
                // solo dalla dimensione; il dato esterno anche dall'hash.
                if (File.Exists(path) && new FileInfo(path).Length == size
                    && (isGraph || Sha256(path) == sha))
                    return;
                string tmp = path + ".part";
                await DownloadAsync(http, DenoiseBase + name, tmp,
                    d => progress.Report(("Scarico il modello per il rumore...", (before + d) / total)), ct);
                // The hash is checked before the header patch below. This is why an existing graph
                // is later accepted by size alone: its patched bytes would never match
                // DenoiseGraphSha.
                if (Sha256(tmp) != sha)
                { File.Delete(tmp); throw new InvalidDataException("Il modello scaricato non e' quello atteso."); }
                // Il grafo dichiara la versione IR 10 dell'ONNX, che onnxruntime
                // 1.17 non conosce: la si abbassa a 9.
                if (isGraph)
                {
                    // The file is patched in place while still named ".part", so DenoisePath only
                    // appears once the patch is done.
                    using var fs = new FileStream(tmp, FileMode.Open, FileAccess.ReadWrite);
                    byte[] head = new byte[2];
                    // ReadExactly throws if the file has fewer than two bytes.
                    fs.ReadExactly(head);
                    // Only the exact pair 0x08, 0x0A is changed. Any other header is left
                    // untouched.
                    if (head[0] == 0x08 && head[1] == 0x0A)
                    {
                        fs.Position = 1;
                        // One byte is overwritten and none are inserted, so the length stays
                        // DenoiseGraphSize and DenoiseReady still accepts the file.
                        fs.WriteByte(0x09);
                    }
                }
                File.Move(tmp, path, overwrite: true);
            }
        }

        public static string LamaPath => Path.Combine(Dir, "lama_fp32.onnx");

        /// <summary>Quanto andrebbe scaricato se mancasse tutto (per i messaggi).</summary>
        public static long DownloadBytes => OrtZipSize + LamaSize;

        /// <summary>
        /// IsReady does not hash anything; EnsureAsync does.
        /// </summary>
        public static bool IsReady => File.Exists(DllPath) && File.Exists(LamaPath)
            && new FileInfo(LamaPath).Length == LamaSize;

        /// <summary>
        /// Assicura che runtime e modello ci siano, scaricandoli se serve.
        /// </summary>
        public static async Task EnsureAsync(
            IProgress<(string what, double fraction)> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(Dir);
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NiceExplorer/1.0");
            // total always includes the zip size, even when the DLL is already present. In that
            // case progress jumps to 62029994 / 270074810 ≈ 0.23 before the model download starts.
            double total = OrtZipSize + LamaSize;
            double done = 0;

            await EnsureOrtAsync(http,
                (t, f) => progress.Report((t, f * OrtZipSize / total)), ct);
            done += OrtZipSize;

            // When the sizes match, the 208 MB file is hashed on every call.
            if (!File.Exists(LamaPath) || new FileInfo(LamaPath).Length != LamaSize
                || Sha256(LamaPath) != LamaSha)
            {
                string tmp = LamaPath + ".part";
                await DownloadAsync(http, LamaUrl, tmp,
                    d => progress.Report(("Scarico il modello LaMa...", (done + d) / total)), ct);
                progress.Report(("Verifico il modello...", 0.99));
                if (Sha256(tmp) != LamaSha)
                {
                    File.Delete(tmp);
                    throw new InvalidDataException("Il modello scaricato non e' quello atteso.");
                }
                File.Move(tmp, LamaPath, overwrite: true);
            }

            progress.Report(("Pronto.", 1));
        }

        internal static async Task EnsureOrtAsync(HttpClient http, Action<string, double> report, CancellationToken ct)
        {
            // The DLL is hashed whenever it exists. On a mismatch the whole zip is downloaded
            // again, because no partial repair is attempted.
            if (File.Exists(DllPath) && Sha256(DllPath) == OrtDllSha) return;
            // The archive gets a fixed name in Dir. DownloadAsync deletes it on failure, and it is
            // deleted after extraction.
            string zip = Path.Combine(Dir, "ort.zip.part");
            await DownloadAsync(http, OrtZipUrl, zip,
                d => report("Scarico onnxruntime...", d / (double)OrtZipSize * 0.97), ct);
            report("Estraggo onnxruntime...", 0.98);
            string tmp = DllPath + ".part";
            // The using block closes the archive before File.Delete(zip) below, which would
            // otherwise fail on a file that is still open.
            using (var za = ZipFile.OpenRead(zip))
            {
                var e = za.GetEntry(OrtZipEntry) ?? throw new InvalidDataException(
                    "onnxruntime.dll non trovato nel pacchetto scaricato.");
                using var s = e.Open();
                using var d = File.Create(tmp);
                await s.CopyToAsync(d, ct);
            }
            File.Delete(zip);
            // On a hash mismatch only the extracted ".part" is removed. The existing DllPath is
            // left as it was.
            if (Sha256(tmp) != OrtDllSha)
            {
                File.Delete(tmp);
                throw new InvalidDataException("Il file onnxruntime.dll scaricato non e' quello atteso.");
            }
            File.Move(tmp, DllPath, overwrite: true);
        }

        /// <summary>Assicura il runtime e il solo modello di ingrandimento.</summary>
        public static async Task EnsureUpscaleAsync(
            IProgress<(string what, double fraction)> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(Dir);
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NiceExplorer/1.0");
            long ortPart = File.Exists(DllPath) ? 0 : OrtZipSize;
            long total = ortPart + UpscaleSize;
            await EnsureOrtAsync(http,
                (t, f) => progress.Report((t, f * ortPart / total)), ct);
            // The upscale model is downloaded again when its size is wrong or its hash differs.
            if (!UpscaleReady || Sha256(UpscalePath) != UpscaleSha)
            {
                string tmp = UpscalePath + ".part";
                await DownloadAsync(http, UpscaleUrl, tmp,
                    d => progress.Report(("Scarico il modello di ingrandimento...", (ortPart + d) / (double)total)), ct);
                if (Sha256(tmp) != UpscaleSha)
                {
                    File.Delete(tmp);
                    throw new InvalidDataException("Il modello scaricato non e' quello atteso.");
                }
                File.Move(tmp, UpscalePath, overwrite: true);
            }
            progress.Report(("Pronto.", 1));
        }

        internal static async Task DownloadAsync(HttpClient http, string url, string target,
            Action<long> report, CancellationToken ct)
        {
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in chunks instead of being buffered whole in memory.
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                // A non-success status throws here, before the target file is created. The catch
                // then finds nothing to delete.
                resp.EnsureSuccessStatusCode();
                using var src = await resp.Content.ReadAsStreamAsync(ct);
                // File.Create truncates any leftover file, so an interrupted download always
                // restarts from zero.
                using var dst = File.Create(target);
                var buf = new byte[256 * 1024];
                long read = 0;
                long last = Environment.TickCount64;
                int n;
                // The loop reads into a 256 KB buffer until the stream returns 0, and writes each
                // chunk with the same token.
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    read += n;
                    // Reports are throttled to roughly one every 150 ms, so the UI is not flooded
                    // on fast connections.
                    if (Environment.TickCount64 - last > 150)
                    {
                        last = Environment.TickCount64;
                        report(read);
                    }
                }
                // This final report guarantees the caller sees the full byte count, even if the
                // last throttled report was skipped.
                report(read);
            }
            catch
            {
                // Any failure, including cancellation, removes the partial file. Errors from the
                // delete itself are swallowed so that the original exception is rethrown.
                try { File.Delete(target); } catch { }
                throw;
            }
        }

        internal static string Sha256(string path)
        {
            using var fs = File.OpenRead(path);
            // The hex string is lower-cased because every stored hash constant is lower-case and
            // compared with ordinal !=.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
    }
}
