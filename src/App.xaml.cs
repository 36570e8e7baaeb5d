using System.IO;
using System.Windows;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer
{
    public partial class App : Application
    {
        /// <summary>
        /// Reads the saved settings file and applies language and theme before the first window is
        /// created, so it starts in the chosen look.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Load and apply saved language BEFORE creating any windows
            try
            {
                var cfgPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NiceExplorer", "config.json");
                // With no settings file, the language manager and merged theme dictionaries keep
                // their defaults.
                if (File.Exists(cfgPath))
                {
                    var json = System.Text.Json.JsonSerializer.Deserialize<NiceExplorer.Models.AppConfig>(
                        File.ReadAllText(cfgPath));
                    if (json != null)
                    {
                        if (!string.IsNullOrEmpty(json.Language))
                            LanguageManager.CurrentLanguage = json.Language;
                        if (!string.IsNullOrEmpty(json.Theme))
                        {
                            // Removes only the first merged dictionary whose source contains
                            // "Theme."; the break also avoids modifying the collection while it is
                            // being enumerated.
                            foreach (System.Windows.ResourceDictionary dict in Resources.MergedDictionaries)
                            {
                                if (dict.Source != null && dict.Source.OriginalString.Contains("Theme."))
                                {
                                    Resources.MergedDictionaries.Remove(dict);
                                    break;
                                }
                            }
                            // Any theme value other than "Light" selects the dark theme.
                            var themeUri = json.Theme == "Light"
                                ? new Uri("Themes/Theme.Light.xaml", UriKind.Relative)
                                : new Uri("Themes/Theme.Dark.xaml", UriKind.Relative);
                            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = themeUri });
                        }
                    }
                }
            }
            catch { }
        }
    }
}
