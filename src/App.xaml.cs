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
                // With no settings file, the language follows the system and so does the theme.
                LanguageManager.Initialize();
                ThemeManager.Apply(AppSettingsStore.Load().ThemeMode);
            }
            catch { }
        }
    }
}
