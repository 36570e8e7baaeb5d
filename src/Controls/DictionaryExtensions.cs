using System.Collections.Generic;

namespace NiceExplorer.Controls;

internal static class DictionaryExtensions
{
    /// <summary>The value of an argument Nicy passed to a tool; "" when it is missing or null.</summary>
    public static string Get(this Dictionary<string, string> args, string key)
        => args.TryGetValue(key, out var v) && v != null ? v : "";
}
