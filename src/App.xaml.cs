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

            // Started with a file (Open with, or a file dropped on the program): the viewer opens
            // instead of the main window; its folder button brings the main window up on that file.
            if (e.Args.Length > 0 && File.Exists(e.Args[0]))
            {
                StartupUri = null;
                var viewer = new ViewerWindow(e.Args[0]);
                viewer.OpenFolderRequested += path =>
                {
                    var main = Windows.OfType<MainWindow>().FirstOrDefault() ?? new MainWindow();
                    MainWindow = main;
                    main.Show();
                    main.Activate();
                    main.ShowFolder(Path.GetDirectoryName(path)!, path);
                };
                viewer.Show();
            }
        }
    }
}
