using System.Runtime.InteropServices;

namespace NiceExplorer.Services;

/// <summary>
/// The text of old Word documents (.doc, binary format), read by the Microsoft Word installed on
/// the PC through COM automation: Word is started hidden, opens the file read-only and quits.
/// </summary>
public static class DocLegacyReader
{
    private static readonly Lazy<Type?> wordType = new(() => Type.GetTypeFromProgID("Word.Application"));
    // One hidden Word at a time.
    private static readonly object gate = new();

    /// <summary>True when Word is installed (its automation class is registered).</summary>
    public static bool WordAvailable => wordType.Value != null;

    /// <summary>The document's text, one paragraph per line; null when Word can't open it.</summary>
    public static string? ExtractText(string path)
    {
        if (wordType.Value is not { } type) return null;
        lock (gate)
        {
            dynamic? word = null, doc = null;
            try
            {
                word = Activator.CreateInstance(type)!;
                word.Visible = false;
                word.DisplayAlerts = 0;   // wdAlertsNone
                doc = word.Documents.Open(path, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false);
                string text = doc.Content.Text;
                // Word ends paragraphs with \r, lines with \v, table cells with \a, pages with \f.
                return text.Replace("\r\a", "\t").Replace('\a', '\t').Replace('\r', '\n').Replace('\v', '\n').Replace('\f', '\n');
            }
            catch { return null; }
            finally
            {
                try { doc?.Close(SaveChanges: false); } catch { }
                try { word?.Quit(SaveChanges: false); } catch { }
                if (doc != null) Marshal.ReleaseComObject(doc);
                if (word != null) Marshal.ReleaseComObject(word);
            }
        }
    }
}
