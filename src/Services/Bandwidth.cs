using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NiceExplorer.Services;

/// <summary>
/// Shared download bandwidth: slots for parallel transfers, the per-transfer share
/// of the limit and a one-off speed measurement that sets the limit.
/// </summary>
public static class Bandwidth
{
	public static int LimitKBps = 0;
	public static int MaxDownloads = 2;

	public static readonly DlSlots Downloads = new(() => MaxDownloads);

	private static System.Threading.Tasks.Task? firstCheck;

	// Max parallel torrents (default 2).
	public static int MaxTorrents = 2;
	public static readonly DlSlots Torrents = new(() => MaxTorrents);

	// Last measured download bandwidth in bytes/s. 0 = not measured.
	public static long MeasuredBps;
	// While true a measurement is running: torrents are held at a minimum rate.
	public static volatile bool Measuring;
	// How many torrents are running now: if some are, they are slowed down
	// before measuring so that they do not falsify the result.
	public static int TorrentRunning;

	// Test URLs, tried in order.
	private static readonly string[] TestUrls =
	[
		"https://speed.cloudflare.com/__down?bytes=8000000",   // 8 MB per stream
		"https://proof.ovh.net/files/100Mb.dat",
		"http://ipv4.download.thinkbroadband.com/100MB.zip",
	];

	static Bandwidth() => Load();

	/// <summary>
	/// Apply the saved limits (or the defaults): called at startup and after
	/// every change of the settings.
	/// </summary>
	public static void Load()
	{
		try
		{
			var s = AppSettingsStore.Load();
			LimitKBps = Math.Max(0, s.DownloadLimitKBps);
			// Zero or a negative setting means the default of 2; the result is kept between 1 and
			// 20.
			MaxDownloads = Math.Clamp(s.MaxParallelDownloads > 0 ? s.MaxParallelDownloads : 2, 1, 20);
			MaxTorrents = Math.Clamp(s.MaxParallelTorrents > 0 ? s.MaxParallelTorrents : 2, 1, 20);
		}
		catch { }
	}

	/// <summary>
	/// Current bytes/second cap per transfer, dividing the limit by the transfers
	/// running at that moment (+ <paramref name="extra"/>: transfers not counted in
	/// the slots). 0 = no limit; never below 16 KB/s.
	/// </summary>
	public static long PerShareBps(int extra = 0)
	{
		if (LimitKBps <= 0) return 0;
		var n = Math.Max(1, Downloads.Active + Torrents.Active + extra);
		// For example, a 1000 KB/s limit shared by 3 transfers gives 341,333 B/s each; the 16 KB/s
		// floor means many transfers together can go over the limit.
		return Math.Max(16 * 1024L, (long)LimitKBps * 1024 / n);
	}

	/// <summary>
	/// Rate for the torrent engine: 2 KB/s during a measurement, otherwise the shared share.
	/// </summary>
	public static long TorrentRateBps() => Measuring ? 2 * 1024L : PerShareBps();

	/// <summary>
	/// The first time, measure the bandwidth and, if no limit is set, set it to half
	/// the measured speed; the settings are marked as checked. A measurement that
	/// fails leaves no mark, so the next call measures again.
	/// </summary>
	public static System.Threading.Tasks.Task FirstTorrentCheckAsync(Action<string>? status)
	{
		lock (typeof(Bandwidth))
		{
			// Concurrent callers share the same running check instead of starting a second
			// measurement.
			if (firstCheck != null) return firstCheck;
			// Already measured once: never again.
			if (AppSettingsStore.Load().BandwidthChecked == true) return System.Threading.Tasks.Task.CompletedTask;
			// The task is stored inside the lock, so a check that fails can clear it under the
			// same lock.
			return firstCheck = RunFirstCheckAsync(status);
		}
	}

	private static async System.Threading.Tasks.Task RunFirstCheckAsync(Action<string>? status)
	{
		var done = false;
		try
		{
			status?.Invoke("Misuro la banda per impostare il limite dei download (qualche secondo)...");
			var bps = await MeasureNowAsync();
			if (bps > 0)
			{
				var s = AppSettingsStore.Load();
				s.BandwidthChecked = true;
				var measuredKB = (long)Math.Round(bps / 1024.0 / 10) * 10;      // multiple of 10 KB/s, for the message
				// Half the speed, rounded to 10 KB/s, at least 64; for example 5,000,000 B/s gives
				// measuredKB 4880 and halfKB 2440.
				long halfKB = Math.Max(64L, (long)Math.Round(bps / 1024.0 / 2 / 10) * 10);   // half the speed on downloads
				if (s.DownloadLimitKBps <= 0)
				{
					s.DownloadLimitKBps = (int)Math.Min(halfKB, int.MaxValue);
					status?.Invoke($"Banda misurata: circa {measuredKB:N0} KB/s. Download massimo impostato a {halfKB:N0} KB/s, la meta' (lo cambi nelle Preferenze).");
				}
				else status?.Invoke($"Banda misurata: circa {measuredKB:N0} KB/s (il tuo limite di {s.DownloadLimitKBps:N0} KB/s resta com'e').");
				AppSettingsStore.Save(s);
				// Reloads so LimitKBps takes the new value right away.
				Load();
				done = true;
			}
		}
		catch { }
		finally
		{
			if (!done)      // not measured: try again on the next call
				lock (typeof(Bandwidth)) { firstCheck = null; }
		}
	}

	/// <summary>
	/// Measure now (also for a manual button): with torrents running, they are slowed
	/// down first and released when the measurement ends.
	/// </summary>
	public static async System.Threading.Tasks.Task<long> MeasureNowAsync()
	{
		var torrents = TorrentRunning > 0;
		// The 2.5 s pause gives the torrent engine time to drop to the 2 KB/s rate before the test
		// starts.
		if (torrents) { Measuring = true; await System.Threading.Tasks.Task.Delay(2_500); }
		try
		{
			var bps = await MeasureAsync();
			if (bps > 0) MeasuredBps = bps;
			return bps;
		}
		finally { if (torrents) Measuring = false; }
	}

	/// <summary>
	/// Tries the test URLs in order; the first one that gives a result wins (0 if none does).
	/// </summary>
	private static async System.Threading.Tasks.Task<long> MeasureAsync()
	{
		foreach (var url in TestUrls)
		{
			long best = 0;
			try { best = await MeasureFromAsync(url); } catch { }
			if (best > 0) return best;
		}
		return 0;
	}

	/// <summary>One source: as many bytes as possible within 7 seconds with 6 parallel
	/// streams (capped at 30 MB). The speed is computed after a one-second warm-up, when
	/// that gives a usable interval; otherwise over the whole measurement. Less than
	/// 300,000 bytes in total gives 0.</summary>
	private static async System.Threading.Tasks.Task<long> MeasureFromAsync(string url)
	{
		using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
		using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7));
		long total = 0, bytesAtWarm = -1;
		double secondsAtWarm = 0;
		var sw = Stopwatch.StartNew();
		var tasks = Enumerable.Range(0, 6).Select<int, System.Threading.Tasks.Task>(async _ =>
		{
			try
			{
				// The 30 MB cap is checked both before each request and after every read, so no
				// stream keeps going once the total is reached.
				while (!cts.IsCancellationRequested && Interlocked.Read(ref total) < 30L * 1024 * 1024)
				{
					using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
					if (!resp.IsSuccessStatusCode) return;
					using var s = await resp.Content.ReadAsStreamAsync(cts.Token);
					var buf = new byte[64 * 1024];
					int read;
					while ((read = await s.ReadAsync(buf, cts.Token)) > 0)
						if (Interlocked.Add(ref total, read) >= 30L * 1024 * 1024) { cts.Cancel(); break; }
				}
			}
			catch { }
		}).ToList();
		tasks.Add(System.Threading.Tasks.Task.Run(async () =>
		{
			try
			{
				await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
				// Cancellation before one second leaves bytesAtWarm at -1, and the rate then falls back
				// to the whole interval.
				bytesAtWarm = Interlocked.Read(ref total);
				secondsAtWarm = sw.Elapsed.TotalSeconds;
			}
			catch { }
		}));
		await System.Threading.Tasks.Task.WhenAll(tasks);
		var bytes = Interlocked.Read(ref total);
		if (bytes < 300_000) return 0;
		var dt = sw.Elapsed.TotalSeconds - secondsAtWarm;        // measurement after the warm-up
		var db = bytes - bytesAtWarm;
		// The warm-up figure is used only if at least 0.4 s and some bytes follow it; this leaves
		// out connection setup time.
		if (bytesAtWarm >= 0 && dt >= 0.4 && db > 0) return (long)(db / dt);
		// The 0.4 s floor keeps a very short run from giving an inflated speed.
		return (long)(bytes / Math.Max(0.4, sw.Elapsed.TotalSeconds));
	}

	/// <summary>Copy <paramref name="src"/> into <paramref name="dst"/> at the current proportional speed;
	/// <paramref name="copied"/> is told the bytes of every chunk written.</summary>
	public static async System.Threading.Tasks.Task CopyAsync(Stream src, Stream dst, CancellationToken ct, Action<int>? copied = null)
	{
		var th = new Throttler();
		var buf = new byte[80 * 1024];
		int n;
		while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
		{
			await dst.WriteAsync(buf.AsMemory(0, n), ct);
			copied?.Invoke(n);
			// The wait comes after the write, so each chunk goes out at once and the delay keeps
			// the average down.
			await th.WaitAsync(n, ct);
		}
	}

	/// <summary>Throttle: waits so that the bytes passed through stay within the current
	/// per-transfer share of the limit (or the rate <paramref name="rate"/> gives).</summary>
	public sealed class Throttler(Func<long>? rate = null)
	{
		private readonly Stopwatch sw = Stopwatch.StartNew();
		private long bytes;

		public async System.Threading.Tasks.Task WaitAsync(int n, CancellationToken ct)
		{
			var cap = rate?.Invoke() ?? PerShareBps();
			// With no limit, history is cleared so a limit set later starts from zero instead of
			// sleeping off earlier bytes.
			if (cap <= 0) { sw.Restart(); bytes = 0; return; }
			bytes += n;
			var targetSec = (double)bytes / cap;
			var wait = targetSec - sw.Elapsed.TotalSeconds;
			if (wait > 0.02)
				await System.Threading.Tasks.Task.Delay((int)Math.Min(wait * 1000, 2000), ct);
			// Resetting after 4 s makes the rate follow the current share instead of a long-run
			// average.
			if (sw.Elapsed.TotalSeconds > 4) { sw.Restart(); bytes = 0; }   // never keep history for minutes
		}
	}
}

/// <summary>Slots for parallel transfers: the maximum is read again at every attempt.</summary>
public sealed class DlSlots(Func<int> max)
{
	private int active;
	private readonly object gate = new();
	public int Active { get { lock (gate) return active; } }
	public async System.Threading.Tasks.Task<IDisposable> AcquireAsync(CancellationToken ct)
	{
		while (true)
		{
			lock (gate)
				if (active < Math.Max(1, max()))
				{
					active++;
					return new Release(this);
				}
			// Polls every 400 ms; cancellation throws from Delay and no slot is taken.
			await System.Threading.Tasks.Task.Delay(400, ct);
		}
	}
	private sealed class Release(DlSlots s) : IDisposable
	{
		private DlSlots? s = s;
		public void Dispose()
		{
			// Exchange makes Dispose idempotent: a second call finds null and does not decrement
			// twice.
			var owner = System.Threading.Interlocked.Exchange(ref this.s, null);
			if (owner is null) return;
			lock (owner.gate) owner.active--;
		}
	}
}

/// <summary>
/// Write-only stream that slows the writes down to the current per-transfer share
/// of the limit (<see cref="Bandwidth.PerShareBps(int)"/>), re-read at every write;
/// <c>extra</c> counts this transfer among those sharing the limit.
/// </summary>
public sealed class ThrottledWriteStream(Stream inner, int extra = 1) : Stream
{
	private long bytes;
	private readonly Stopwatch sw = Stopwatch.StartNew();

	public override void Write(byte[] buffer, int offset, int count)
	{
		inner.Write(buffer, offset, count);
		// PerShareBps() is re-read at every step: when a transfer starts/stops
		// the cap follows; extra counts this file among those sharing the limit.
		var cap = Bandwidth.PerShareBps(extra);
		if (cap <= 0) { sw.Restart(); bytes = 0; return; }
		bytes += count;
		var targetSec = (double)bytes / cap;
		var wait = targetSec - sw.Elapsed.TotalSeconds;
		if (wait > 0.02)
			Thread.Sleep((int)Math.Min(wait * 1000, 2000));
		if (sw.Elapsed.TotalSeconds > 4) { sw.Restart(); bytes = 0; }   // never keep history for minutes
	}

	public override bool CanRead => false;
	public override bool CanSeek => false;
	public override bool CanWrite => true;
	public override long Length => inner.Length;
	public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
	public override void Flush() => inner.Flush();
	public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();
	protected override void Dispose(bool disposing)
	{
		// The inner stream is owned by this wrapper and is disposed with it.
		if (disposing) inner.Dispose();
		base.Dispose(disposing);
	}
}
