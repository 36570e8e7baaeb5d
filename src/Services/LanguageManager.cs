using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace NiceExplorer.Services;

// Translates the strings shown in the UI through the text tables; strings that are not
// found there are left untouched.
public static partial class LanguageManager
{

    private static bool initialized;
    private static DispatcherTimer? timer;
    private static bool extraLoaded;

    /// <summary>Raised after the language changes.</summary>
    public static event Action? Changed;

    // Merges the extra text tables into the lookup table and the placeholder patterns, once.
    private static void LoadExtra()
    {
        if (extraLoaded)
        {
            return;
        }

        extraLoaded = true;
        foreach (var row in WindowTexts().Concat(DialogTexts()))
        {
            // Rows without exactly six columns are skipped, since each language index reads one
            // column.
            if (row.Length != 6)
            {
                continue;
            }

            // A row with "{0}" in its first column is a phrase with placeholders and becomes a
            // pattern; other rows are plain lookups keyed by their first column.
            if (row[0].Contains("{0}"))
            {
                var p = new Pattern { Templates = row, Rx = new Regex[6] };
                for (int li = 0; li < 6; li++)
                {
                    // Escape the literal parts, and turn each "{n}" into a lazy named group.
                    var pattern = new StringBuilder("^");
                    foreach (var part in Regex.Split(row[li], @"(\{\d\})"))
                    {
                        pattern.Append(Regex.IsMatch(part, @"^\{\d\}$")
                            ? "(?<g" + part[1] + ">.*?)"
                            : Regex.Escape(part));
                    }

                    pattern.Append('$');
                    // One regex per language lets a string already shown in any language be
                    // matched and re-translated when the language changes.
                    p.Rx[li] = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
                }

                // LiteralLength is the length of the first template without its placeholders; "Copied
                // {0} files" gives 13.
                p.LiteralLength = Regex.Replace(row[0], @"\{\d\}", "").Length;
                Patterns.Add(p);
            }
            else
            {
                // TryAdd keeps the first row for a key, so a later duplicate never replaces it.
                Texts.TryAdd(row[0], new Tr(row[1], row[2], row[3], row[4], row[5]));
            }
        }

        // Patterns with the most literal text are tried first, so a specific phrase wins over a
        // looser one whose lazy groups could swallow the same string.
        Patterns.Sort((x, y) => y.LiteralLength.CompareTo(x.LiteralLength));
    }

    /// <summary>The configured mode (<see cref="System"/> or one of <see cref="Supported"/>).</summary>
    public static string Mode => mode;

    /// <summary>The language actually in use, with <see cref="System"/> resolved.</summary>
    public static string CurrentLanguage => Resolve(mode);

    public static void Initialize()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        LoadExtra();
        // Settings are read after the tables load and before the culture is set, so the first
        // window already gets the saved language.
        mode = Normalize(AppSettingsStore.Load().LanguageMode);
        ApplyCulture();

        // Catch windows and context menus as soon as they load. A ContextMenu is not part of
        // the window's visual tree, so the periodic pass never sees it.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply((DependencyObject)sender)));
        EventManager.RegisterClassHandler(typeof(ContextMenu), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply((DependencyObject)sender)));

        // Background priority keeps the periodic pass behind input and rendering.
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(350) };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
    }

    /// <summary>Re-applies the translation to every open window. Skipped for Italian unless forced.</summary>
    private static void Refresh(bool force = false)
    {
        // Italian is the key language, so with no forced refresh the periodic pass has nothing to
        // change.
        if (Application.Current == null || (!force && CurrentLanguage == "it"))
        {
            return;
        }

        foreach (Window window in Application.Current.Windows)
        {
            Apply(window);
        }
    }

    /// <summary>Switches the language, saves it and re-applies it to the existing UI.</summary>
    public static void SetMode(string value)
    {
        mode = Normalize(value);

        var settings = AppSettingsStore.Load();
        settings.LanguageMode = mode;
        AppSettingsStore.Save(settings);

        ApplyCulture();
        // Cached results belong to the previous language and must go before the forced refresh.
        Cache.Clear();
        // Forced so that switching to Italian still rewrites text left in another language.
        Refresh(force: true);
        Changed?.Invoke();
    }

    public static string Normalize(string? value)
    {
        value = value?.ToLowerInvariant();
        // Anything unrecognised, including null, falls back to following the system language.
        return value == System || Supported.Contains(value) ? value! : System;
    }

    /// <summary>Translates a single string into the current language, caching the result.</summary>
    public static string T(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        LoadExtra();
        if (Cache.TryGetValue(text, out var cached))
        {
            return cached;
        }

        var result = Translate(text, 0);
        // The cache is dropped whole once it grows past 4000 entries, bounding memory for strings
        // such as file names that never repeat.
        if (Cache.Count > 4000)
        {
            Cache.Clear();
        }

        Cache[text] = result;
        return result;
    }

    // When nothing else matches, translate the part before ": ". A status line is a phrase
    // followed by ": " and a detail; only the phrase is looked up.
    private static string Translate(string text, int depth)
    {
        int index = Array.IndexOf(LangOrder, CurrentLanguage);
        if (index < 0)
        {
            // An unknown language uses the English column.
            index = 1;
        }

        string key = Canonical(text);
        if (Texts.TryGetValue(key, out var tr))
        {
            // Index 0 is the key's own language, so the canonical key itself is the translation;
            // any other index picks that column, and an index outside 2 to 5 falls back to
            // English.
            return index == 0 ? key : index switch { 2 => tr.Fr, 3 => tr.De, 4 => tr.Es, 5 => tr.Pt, _ => tr.En };
        }

        foreach (var p in Patterns)
        {
            for (int i = 0; i < 6; i++)
            {
                var match = p.Rx[i].Match(text);
                if (match.Success)
                {
                    // The target template is filled with the groups captured from the source; a
                    // placeholder the source lacks becomes empty.
                    return Regex.Replace(p.Templates[index], @"\{(\d)\}",
                        x => match.Groups["g" + x.Groups[1].Value].Value);
                }
            }
        }

        int colon = text.IndexOf(": ", StringComparison.Ordinal);
        // Only one level of splitting is done, and only when the phrase before ": " is 3 to 69
        // characters long.
        if (depth == 0 && colon is > 2 and < 70)
        {
            // The head keeps its colon, so a table entry like "Error:" is what gets looked up.
            string head = text[..(colon + 1)];
            string translatedHead = Translate(head, 1);
            // If the head is unknown the whole string is returned unchanged rather than rebuilt.
            if (translatedHead != head)
            {
                return translatedHead + text[(colon + 1)..];
            }
        }

        return text;
    }

    // Rewrites the strings shown in a window: window title, button content, headers and tooltips.
    public static void Apply(DependencyObject root)
    {
        LoadExtra();

        // Guard against visiting a node twice through the visual and the logical tree.
        var seen = new HashSet<DependencyObject>();
        Walk(root, seen);
    }

    private static void Set(string current, Action<string> assign)
    {
        string translated = T(current);
        // Assigning only on change avoids rewriting a property every tick, which would also clear
        // any local value needlessly.
        if (translated != current)
        {
            assign(translated);
        }
    }

    private static void Walk(DependencyObject node, HashSet<DependencyObject> seen)
    {
        // The seen set also stops the walk from looping when a node is reachable through both
        // trees.
        if (!seen.Add(node))
        {
            return;
        }

        if (node is Window window && window.Title.Length > 0)
        {
            Set(window.Title, t => window.Title = t);
        }

        // Only text that is not data-bound is rewritten.
        if (node is TextBlock text)
        {
            // A TextBlock with several inlines would lose its formatting if Text were replaced.
            if (!BindingOperations.IsDataBound(text, TextBlock.TextProperty) && text.Inlines.Count <= 1)
            {
                Set(text.Text, t => text.Text = t);
            }
        }
        else if (node is ContentControl cc && cc.Content is string ccText
            && !BindingOperations.IsDataBound(cc, ContentControl.ContentProperty))
        {
            Set(ccText, t => cc.Content = t);
        }

        if (node is HeaderedContentControl hcc && hcc.Header is string hccText)
        {
            Set(hccText, t => hcc.Header = t);
        }

        if (node is HeaderedItemsControl hic && hic.Header is string hicText
            && !BindingOperations.IsDataBound(hic, HeaderedItemsControl.HeaderProperty))
        {
            Set(hicText, t => hic.Header = t);
        }

        if (node is FrameworkElement fe && fe.ToolTip is string tip)
        {
            Set(tip, t => fe.ToolTip = t);
        }

        // ListView column headers live in the GridView, not as controls themselves.
        if (node is ListView lv && lv.View is GridView grid)
        {
            foreach (var col in grid.Columns)
            {
                if (col.Header is string colHeader)
                {
                    Set(colHeader, t => col.Header = t);
                }
            }
        }

        // Walk both the visual and the logical tree.
        try
        {
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                Walk(VisualTreeHelper.GetChild(node, i), seen);
            }
        }
        catch
        {
            // Not a visual node, or its tree is gone.
        }

        try
        {
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            {
                Walk(child, seen);
            }
        }
        catch
        {
            // Not a logical node.
        }
    }

    // Maps a string in any of the table's languages back to its key.
    private static string Canonical(string text)
    {
        if (Texts.ContainsKey(text))
        {
            return text;
        }

        // The current language's own column is tried first: a word that is one entry's translation
        // here and another entry's elsewhere ("Recortar" is crop in Spanish, cut in Portuguese)
        // keeps its meaning when the window pass translates it again.
        int index = Array.IndexOf(LangOrder, CurrentLanguage);
        foreach (var entry in Texts)
        {
            var tr = entry.Value;
            if (index > 0 && text == (index switch { 2 => tr.Fr, 3 => tr.De, 4 => tr.Es, 5 => tr.Pt, _ => tr.En }))
            {
                return entry.Key;
            }
        }

        // This is a linear scan over every entry; it runs only on cache misses.
        foreach (var entry in Texts)
        {
            var tr = entry.Value;
            if (text == tr.En || text == tr.Fr || text == tr.De || text == tr.Es || text == tr.Pt)
            {
                return entry.Key;
            }
        }

        return text;
    }

    private static string Resolve(string value)
    {
        if (value != System)
        {
            return value;
        }

        string language = SystemLanguage;
        // A system language outside the supported list uses English.
        return Supported.Contains(language) ? language : "en";
    }

    private static void ApplyCulture()
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(CurrentLanguage);
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch
        {
            // Unknown culture name.
        }
    }
}
