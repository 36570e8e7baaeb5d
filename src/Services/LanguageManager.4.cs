namespace NiceExplorer.Services;

public static partial class LanguageManager
{
    /// <summary>Rows (it, en, fr, de, es, pt) for the window, the panes, the preview and the menus.</summary>
    private static IEnumerable<string[]> ExtraTexts() => Array.Empty<string[]>();

    /// <summary>Rows (it, en, fr, de, es, pt) for the tool dialogs.</summary>
    private static IEnumerable<string[]> ExtraTexts2() => Array.Empty<string[]>();
}
