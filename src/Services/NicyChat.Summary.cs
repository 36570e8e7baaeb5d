using System.IO;
using NicyModel;

namespace NiceExplorer.Services;

public sealed partial class NicyChat
{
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
