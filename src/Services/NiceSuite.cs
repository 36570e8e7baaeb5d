using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace NiceExplorer.Services;

public sealed record SuiteApp(string Id, string Name, string Exe);

// Apre un file con la app giusta di Nice Suite: le suite condividono lo
// stile, quindi ha senso aprire da Explorer direttamente li'.
public static class NiceSuiteLauncher
{
    private static readonly SuiteApp Photo = new("photo", "Nice Photo Editor", "NicePhotoEditor.exe");
    private static readonly SuiteApp Video = new("video", "Nice Video Maker", "NiceVideoMaker.exe");
    private static readonly SuiteApp Design = new("design", "Nice Design", "NiceDesign.exe");
    private static readonly SuiteApp Three = new("3d", "Nice 3D Maker", "Nice3DMaker.exe");

    // Quello che appartiene a ogni app, prima della foto: un pacchetto
    // Illustrator o SVG si compone in Nice Design, non nel fotoritocco.
    private static readonly HashSet<string> DesignExt = new(StringComparer.OrdinalIgnoreCase)
        { ".svg", ".svgz", ".ai", ".eps", ".indd", ".idml", ".pdf", ".ndz" };
    private static readonly HashSet<string> ThreeExt = new(StringComparer.OrdinalIgnoreCase)
        { ".obj", ".stl", ".fbx", ".glb", ".gltf", ".3ds", ".dae", ".ply", ".n3d" };
    // I video li apre Nice Video Maker: anche l'EVP di Nice Suite.
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".wmv", ".mpg", ".mpeg", ".evp" };

    public static SuiteApp? AppFor(string path)
    {
        // A path with no extension gives an empty string, which none of the sets contain.
        var ext = Path.GetExtension(path);
        // The order of the checks decides overlaps: an extension in DesignExt is sent to Nice
        // Design before the image check runs, and the image check only runs when no set matched.
        if (DesignExt.Contains(ext)) return Design;
        if (ThreeExt.Contains(ext)) return Three;
        if (VideoExt.Contains(ext)) return Video;
        // Any exception from the image check is treated as not an image, so the method returns
        // null.
        try { if (PreviewService.KindFor(path) == PreviewKind.Image) return Photo; } catch { }
        return null;
    }

    // Dove si trova la app: dalle scelte dell'utente, dalla cartella
    // d'installazione di Nice Suite, altrimenti null.
    public static string? FindExe(SuiteApp app)
    {
        try
        {
            // A saved path wins only if the file still exists. If loading the settings fails, the
            // code falls back to the default install folder.
            var chosen = AppSettingsStore.Load().SuitePaths;
            if (chosen is not null && chosen.TryGetValue(app.Id, out var p) && File.Exists(p))
                return p;
        }
        catch { }
        // For example, for Three this is LocalApplicationData\Nice Suite\Nice 3D
        // Maker\Nice3DMaker.exe.
        var guess = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "Nice Suite", app.Name, app.Exe);
        return File.Exists(guess) ? guess : null;
    }

    // Chiede all'utente cosa fare quando la app non c'e'. Ritorna il file
    // scelto, o null se l'utente annulla o apre soltanto la pagina.
    private static string? Ask(SuiteApp app, Window? owner)
    {
        var r = LocMessageBox.Show(owner,
            app.Name + " non e' stato trovato su questo computer.\n\n" +
            "Si: scegli dove si trova (" + app.Exe + "); me lo ricordo per la prossima volta.\n" +
            "No: apri la pagina internet da cui scaricarlo.\n" +
            "Annulla: niente.", "Nice Explorer",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.No)
        {
            try { Process.Start(new ProcessStartInfo("https://downloads.example/nice-suite/" + app.Id + "/") { UseShellExecute = true }); }
            catch { }
            return null;
        }
        // Cancel or closing the box returns null, the same as No.
        if (r != MessageBoxResult.Yes) return null;

        var dlg = new OpenFileDialog
        {
            Title = "Dove si trova " + app.Name + "?",
            Filter = app.Name + "|" + app.Exe + "|Programmi|*.exe",
            FileName = app.Exe,
        };
        if (dlg.ShowDialog(owner) != true) return null;
        // If saving fails, the chosen path is still used for this launch but is not remembered.
        try
        {
            var s = AppSettingsStore.Load();
            s.SuitePaths ??= new();
            s.SuitePaths[app.Id] = dlg.FileName;
            AppSettingsStore.Save(s);
        }
        catch { }
        return dlg.FileName;
    }

    public static void Open(SuiteApp app, IReadOnlyList<string> files, Window? owner,
                            Action<string>? status)
    {
        // The dialog appears only when neither a saved path nor the default location has the
        // executable.
        var exe = FindExe(app) ?? Ask(app, owner);
        if (exe is null) return;
        try
        {
            // Video and 3D apps get all the files in one process, each path quoted and separated
            // by spaces. A path containing a double quote would break this quoting.
            if (app.Id is "video" or "3d")
            {
                Process.Start(new ProcessStartInfo(exe) {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                    Arguments = string.Join(" ", files.Select(f => "\"" + f + "\""))
                });
            }
            else
            {
                // Design and photo apps start one process per file, so at most 10 are started.
                // With 25 selected files, 10 open and the status line reports the cap.
                foreach (var f in files.Take(10))
                    Process.Start(new ProcessStartInfo(exe) {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                        Arguments = "\"" + f + "\"" });
                if (files.Count > 10 && status is not null)
                    status("Aperti i primi 10 file con " + app.Name + ".");
            }
        }
        catch (Exception ex) { status?.Invoke("Impossibile aprire " + app.Name + ": " + ex.Message); }
    }
}
