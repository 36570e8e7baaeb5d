using FluentFTP;

namespace NiceExplorer.Services;

// Forwards FluentFTP's protocol log lines (the commands included in its output are the ones
// actually sent over the wire). Listing lines arrive as many tiny entries; skipped.
public class FtpLogRelay : IFtpLogger
{
    private readonly Action<string> onLine;
    public FtpLogRelay(Action<string> onLine) => this.onLine = onLine;

    /// <summary>
    /// Log is called synchronously on the logging thread, so onLine must not block for long.
    /// Entries without a message are dropped.
    /// </summary>
    public void Log(FtpLogEntry entry)
    {
        var m = entry.Message;
        if (m == null || m.StartsWith("Listing:", StringComparison.Ordinal)) return;
        onLine(m);
    }
}
