using System.IO;
using System.Windows;

namespace NiceExplorer.Services;

/// <summary>
/// Copy/cut/paste of files. Copy and cut put the standard CF_HDROP (plus the
/// "Preferred DropEffect" flag) on the system clipboard so they interoperate with Explorer;
/// paste then hands the files to the file operation queue.
/// </summary>
public static class ClipboardOps
{
    private const string PreferredDropEffect = "Preferred DropEffect";
    private static readonly HashSet<string> cut = new(StringComparer.OrdinalIgnoreCase);

    public static event Action<IReadOnlyCollection<string>>? CutChanged;

    /// <summary>
    /// Paths are stored trimmed, so lookup trims the same way.
    /// </summary>
    public static bool IsCut(string path) => cut.Count > 0 && cut.Contains(path.TrimEnd('\\'));

    private static void SetCut(IEnumerable<string>? paths)
    {
        var before = cut.ToList();
        cut.Clear();
        if (paths != null) foreach (var p in paths) cut.Add(p.TrimEnd('\\'));
        // Reports both formerly and newly cut paths so views can redraw marks that appeared and
        // that vanished.
        CutChanged?.Invoke(before.Concat(cut).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    public static void ClearCut() { if (cut.Count > 0) SetCut(null); }

    public static bool HasCut => cut.Count > 0;

    public static void CopyFiles(List<string> paths)
    {
        SetClipboard(paths, move: false);
        // Copy replaces whatever was cut, so stale cut marks are cleared.
        SetCut(null);
    }

    public static void CutFiles(List<string> paths)
    {
        if (paths.Count == 0) return;
        SetClipboard(paths, move: true);
        SetCut(paths);
    }

    private static void SetClipboard(List<string> paths, bool move)
    {
        if (paths.Count == 0) return;
        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, paths.ToArray());
        // Four little-endian bytes; 2 means move, 1 means copy.
        var effect = BitConverter.GetBytes(move ? 2 : 1); // DROPEFFECT_MOVE / DROPEFFECT_COPY
        data.SetData(PreferredDropEffect, new MemoryStream(effect));
        // Clipboard access can throw when another process holds it; failure is ignored.
        try { Clipboard.SetDataObject(data, copy: true); } catch { }
    }

    /// <summary>Puts the paths on the clipboard as plain text — one per line — so they can be
    /// pasted into documents, chats and address bars.</summary>
    public static void CopyAsPath(List<string> paths)
    {
        if (paths.Count == 0) return;
        try { Clipboard.SetText(string.Join(Environment.NewLine, paths)); } catch { }
    }

    /// <summary>True when the system clipboard holds files (so paste menu items stay enabled).</summary>
    public static bool HasFiles()
    {
        try { return Clipboard.ContainsFileDropList(); }
        catch { return false; }
    }

    /// <summary>Returns (paths, isCut) if the clipboard holds files, else null.</summary>
    public static (string[] paths, bool move)? Read()
    {
        try
        {
            if (!Clipboard.ContainsFileDropList()) return null;
            var paths = Clipboard.GetFileDropList().Cast<string>().ToArray();
            // Without the flag, or with fewer than four bytes, paste copies.
            bool move = false; // plain copy unless Explorer says cut
            if (Clipboard.ContainsData(PreferredDropEffect) &&
                Clipboard.GetData(PreferredDropEffect) is MemoryStream ms)
            {
                var b = ms.ToArray();
                // Tests the move bit rather than equality, since the value may combine flags.
                if (b.Length >= 4) move = (BitConverter.ToInt32(b, 0) & 2) != 0;
            }
            // An empty drop list is treated as no files.
            return paths.Length == 0 ? null : (paths, move);
        }
        catch { return null; }
    }

    /// <summary>
    /// Pastes the current clipboard (copy or cut) into <paramref name="destFolder"/>.
    /// </summary>
    public static async Task PasteIntoAsync(string destFolder)
    {
        var clip = Read();
        if (clip is null) return;
        var (paths, move) = clip.Value;
        await FileOps.EnqueueAsync(paths, destFolder, move);
        // After a move the source files are gone, so the cut marks and the clipboard entry are
        // cleared to stop a second paste.
        if (move)
        {
            ClearCut();
            try { if (HasFiles()) Clipboard.Clear(); } catch { }
        }
    }
}
