/*
 * Builds a modal WPF dialog in code that shows a magnet link's display name and a shortened copy
 * of the link, and asks for a destination folder. The constructor lays out the controls, applies
 * the application's flat button style when it exists, and wires the click handlers. The download
 * handler trims the folder text and creates the folder. Only if that succeeds does it set Folder
 * and close the dialog with DialogResult true. Callers should read Folder only after ShowDialog
 * returns true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NiceExplorer.Services;

namespace NiceExplorer.Controls
{
    /// <summary>
    /// Shown when the clipboard holds a magnet link: asks whether to download it and, if so,
    /// where to save it.
    /// </summary>
    internal sealed class MagnetPromptDialog : Window
    {
        /// <summary>
        /// Read by both the browse and download handlers, so it is assigned in the constructor
        /// before they are wired.
        /// </summary>
        private readonly TextBox folderBox;
        /// <summary>
        /// Stays empty after cancel or a window close; it is set only just before a successful
        /// DialogResult true.
        /// </summary>
        public string Folder { get; private set; } = "";

        // The display name from the magnet's "dn" parameter, or a placeholder.
        private static string NameOf(string magnet)
        {
            try
            {
                // Takes the first "dn=" in the whole link, case-insensitively, wherever it
                // appears.
                int i = magnet.IndexOf("dn=", StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                {
                    // Example: "magnet:?xt=urn:btih:X&dn=My+File%20v2&tr=u" gives
                    // "My+File%20v2&tr=u" here, "My+File%20v2" after the cut at '&', and "My File
                    // v2" after decoding.
                    string n = magnet[(i + 3)..];
                    int amp = n.IndexOf('&');
                    if (amp >= 0) n = n[..amp];
                    // Plus signs become spaces before unescaping, so an encoded "%2B" still
                    // decodes to a literal '+'.
                    n = Uri.UnescapeDataString(n.Replace('+', ' ')).Trim();
                    if (n.Length > 0) return n;
                }
            }
            catch
            {
            }
            // Reached when there is no "dn=", when the decoded name is blank, or when any step
            // above throws.
            return "(nome non indicato nel link)";
        }

        public MagnetPromptDialog(string magnet, string defaultFolder, Window? owner)
        {
            Title = "Link torrent negli appunti";
            Width = 600;
            // The width is fixed and the height follows the content, which changes with how the
            // name wraps.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Owner = owner;
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            Background = DlgUi.Bg1;
            Foreground = DlgUi.Text;
            var panel = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
            panel.Children.Add(new TextBlock { Text = "Hai copiato un link torrent. Vuoi scaricarlo?", FontSize = 15, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock { Text = NameOf(magnet), Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 13 });
            // Cuts the link to 110 characters plus "...", keeping the full link in the tooltip.
            // Character trimming still clips anything that overflows the width.
            panel.Children.Add(new TextBlock
            {
                Text = magnet.Length > 110 ? magnet[..110] + "..." : magnet,
                Foreground = DlgUi.Dim,
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = magnet
            });
            panel.Children.Add(new TextBlock { Text = "Cartella di destinazione:", Foreground = DlgUi.Dim, FontSize = 12, Margin = new Thickness(0, 14, 0, 4) });
            var row = new Grid();
            // The default star column fills the remaining width, leaving the Auto column just wide
            // enough for the browse button.
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            folderBox = new TextBox { Text = defaultFolder, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0), Background = DlgUi.Bg3, Foreground = DlgUi.Text, CaretBrush = DlgUi.Text, BorderBrush = DlgUi.Line };
            var browse = new Button { Content = "Sfoglia...", Height = 28, Width = 90, Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(browse, 1);
            row.Children.Add(folderBox);
            row.Children.Add(browse);
            panel.Children.Add(row);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            // IsDefault lets Enter trigger the download. IsCancel on the other button lets Escape
            // trigger cancel.
            var download = new Button { Content = "Scarica", Width = 110, Height = 32, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new Button { Content = "No, grazie", Width = 110, Height = 32, IsCancel = true };
            // TryFindResource returns null when the style is missing, so the buttons keep their
            // default look. The accent brushes are looked up only after the style is found.
            if (Application.Current?.TryFindResource("FlatToolButton") is Style flat)
            {
                download.Style = flat;
                cancel.Style = flat;
                browse.Style = flat;
                download.Background = (Brush)Application.Current.FindResource("AccentDarkBrush");
                download.Foreground = (Brush)Application.Current.FindResource("AccentTextBrush");
            }
            buttons.Children.Add(download);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            Content = panel;

            browse.Click += (_, _) =>
            {
                var fb = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Dove salvare il torrent?",
                    InitialDirectory = Directory.Exists(folderBox.Text) ? folderBox.Text : null
                };
                // ShowDialog returns a nullable bool, so only an explicit true replaces the text.
                if (fb.ShowDialog(this) == true) folderBox.Text = fb.FolderName;
            };
            download.Click += (_, _) =>
            {
                string folder = folderBox.Text.Trim();
                // A blank folder makes the click do nothing and leaves the dialog open.
                if (folder.Length == 0) return;
                // Also succeeds when the folder already exists. A bad path shows its message and
                // keeps the dialog open for correction.
                try { Directory.CreateDirectory(folder); }
                catch (Exception ex)
                {
                    LocMessageBox.Show(this, "Cartella non valida: " + ex.Message, "Nice Explorer");
                    return;
                }

                Folder = folder;
                // Setting DialogResult closes the modal window and makes ShowDialog return this
                // value.
                DialogResult = true;
            };
            cancel.Click += (_, _) => DialogResult = false;
        }
    }
}
