using System.IO;

namespace NiceExplorer.Services;

/// <summary>Retries a file action while another program still holds the file.</summary>
public static class FileLock
{
    public static void Retry(string path, Action action, int tries, int delayMs)
    {
        for (int i = 1; ; i++)
        {
            try { action(); return; }
            catch (IOException) when (i < tries && File.Exists(path)) { Thread.Sleep(delayMs); }
            catch (UnauthorizedAccessException) when (i < tries && File.Exists(path)) { Thread.Sleep(delayMs); }
        }
    }
}
