/*
 * Collects the name and an optional password for a new ZIP archive in the current folder. On "Crea
 * ZIP" it validates the input, fills DestPath and Password, and sets DialogResult to true. Setting
 * DialogResult works only for a window opened with ShowDialog. Callers read the two properties
 * after that call returns true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

internal sealed class ZipDialog : Window
{
    /// <summary>
    /// Null until the user confirms; after that it holds the path produced by ZipCreator.FreeName.
    /// </summary>
    public string? DestPath { get; private set; }
    /// <summary>
    /// Null when the password field was left empty.
    /// </summary>
    public string? Password { get; private set; }

    public ZipDialog(Window owner, string folder, string defaultName, int count)
    {
        // Only the frame's title, size and startup location are copied onto this window.
        var frame = FileToolUi.Frame(owner, "Crea archivio ZIP", 460, 330);
        Title = frame.Title;
        Width = frame.Width;
        Height = frame.Height;
        MinWidth = 420;
        MinHeight = 300;
        ShowInTaskbar = false;
        Owner = owner;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = frame.WindowStartupLocation;
        Background = DlgUi.Bg1;
        Foreground = DlgUi.Text;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = $"{count} elementi selezionati. Nome dell'archivio (verra' creato in questa cartella):",
            Foreground = DlgUi.Text, TextWrapping = TextWrapping.Wrap
        });
        var name = new TextBox { Text = defaultName, Margin = new Thickness(0, 6, 0, 10), Padding = new Thickness(4, 3, 4, 3), FontSize = 13 };
        panel.Children.Add(name);

        panel.Children.Add(new TextBlock { Text = "Password (facoltativa):", Foreground = DlgUi.Text });
        var pw1 = new PasswordBox { Margin = new Thickness(0, 4, 0, 6), Padding = new Thickness(4, 3, 4, 3) };
        var pw2 = new PasswordBox { Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(4, 3, 4, 3), ToolTip = "Ripeti la password" };
        panel.Children.Add(pw1);
        panel.Children.Add(pw2);
        panel.Children.Add(new TextBlock
        {
            Text = "Con la password lo ZIP e' cifrato AES-256: si apre con 7-Zip o WinRAR (non con Esplora risorse). Senza password si apre ovunque.",
            Foreground = DlgUi.Dim, FontSize = 11, TextWrapping = TextWrapping.Wrap
        });
        var err = new TextBlock { Foreground = Brushes.IndianRed, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(err);

        var ok = FileToolUi.Btn("Crea ZIP", 100);
        ok.IsDefault = true;
        var cancel = FileToolUi.Btn("Annulla", 90);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;

        ok.Click += (_, _) =>
        {
            var n = name.Text.Trim();
            // A trailing ".zip" is removed in any letter case, so "Foto.ZIP" becomes "Foto" before
            // validation.
            if (n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
            // A name that ends up empty, such as ".zip" alone, is rejected, as is any name
            // containing a character invalid in file names.
            if (n.Length == 0 || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { err.Text = "Il nome non e' valido."; return; }
            // Two empty boxes count as matching, which means no password.
            if (pw1.Password != pw2.Password) { err.Text = "Le due password non coincidono."; return; }
            DestPath = ZipCreator.FreeName(folder, n);
            Password = pw1.Password.Length > 0 ? pw1.Password : null;
            // Setting DialogResult closes the modal dialog.
            DialogResult = true;
        };
        // Selecting all the text lets typing replace the suggested name at once.
        Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
    }
}
