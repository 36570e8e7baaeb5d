/*
 * Builds a FavoriteEntry for an FTP, FTPS or SFTP connection from the form fields and exposes it
 * in Result, either as a new connection or, through the second constructor, as an edited copy of
 * an existing one. ProtocolBox index 0 means FTP, 1 FTPS and 2 SFTP throughout. The FileZilla
 * import path instead parses an XML file, lets FtpImportDialog pick entries, fills
 * ImportedFromFileZilla and closes with DialogResult true while Result stays null, so callers must
 * check both.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>Dialogo "Nuova connessione FTP" (anche FTPS/SFTP).</summary>
public partial class FtpConnectDialog : Window
{
    /// <summary>
    /// Set only by Connect_Click; null after cancel or after a FileZilla import.
    /// </summary>
    public FavoriteEntry? Result { get; private set; }

    public FtpConnectDialog()
    {
        InitializeComponent();
    }

    // Modifica di una connessione esistente.
    private bool editPinned;
    /// <summary>
    /// True for a new connection; the edit constructor copies the flag from the existing entry so
    /// saving keeps it.
    /// </summary>
    private bool editIsConnection = true;
    private bool isEdit;

    /// <summary>
    /// Chains to the parameterless constructor so the controls exist before they are filled.
    /// </summary>
    public FtpConnectDialog(FavoriteEntry existing) : this()
    {
        NameBox.Text = existing.Name;
        HostBox.Text = existing.Host;
        UserBox.Text = existing.User;
        PassBox.Password = FavoritesStore.DecryptPassword(existing.PasswordEnc);
        RemotePathBox.Text = existing.RemotePath;
        // SFTP wins if both UseSftp and UseFtps are set.
        ProtocolBox.SelectedIndex = existing.UseSftp ? 2 : (existing.UseFtps ? 1 : 0);
        // Assigned after the protocol because changing SelectedIndex can run
        // ProtocolBox_SelectionChanged, which overwrites PortBox with 21 or 22.
        PortBox.Text = existing.Port.ToString();
        LocalPathBox.Text = existing.LocalPath ?? "";
        editPinned = existing.Pinned;
        editIsConnection = existing.IsConnection;
        isEdit = true;
        Title = "Modifica connessione FTP";
        ConnectButton.Content = "Salva";
    }

    /// <summary>Import delle connessioni dall'elenco di FileZilla: riempie questo elenco e chiude
    /// il dialogo, così l'app poi importa quelle connessioni.</summary>
    public List<FavoriteEntry> ImportedFromFileZilla { get; } = new();

    private void BrowseLocal_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = LanguageManager.T("Cartella locale collegata a questa connessione") };
        // The current text is used as the start folder only when it names an existing directory.
        if (Directory.Exists(LocalPathBox.Text)) dlg.InitialDirectory = LocalPathBox.Text;
        if (dlg.ShowDialog(this) == true) LocalPathBox.Text = dlg.FolderName;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Window_EscapeToClose(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key == System.Windows.Input.Key.Escape) Cancel_Click(sender, new RoutedEventArgs()); }

    private void ProtocolBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Porta di default in base al protocollo (SFTP = 22, FTP/FTPS = 21).
        if (PortBox == null) return;
        // The null check above covers the event firing while InitializeComponent is still loading
        // controls; a port typed by hand is replaced here.
        PortBox.Text = ProtocolBox.SelectedIndex == 2 ? "22" : "21";
    }

    private void ImportFileZilla_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = LanguageManager.T("Scegli il file XML esportato da FileZilla (Gestore siti > Esporta)"),
            Filter = LanguageManager.T("File XML di FileZilla (*.xml)|*.xml|Tutti i file (*.*)|*.*")
        };
        if (dlg.ShowDialog(this) != true) return;
        List<FileZillaSite> sites;
        // Any parse error is shown and the dialog stays open.
        try { sites = FileZillaImport.Parse(dlg.FileName); }
        catch (System.Exception ex) { LocMessageBox.Show("Impossibile leggere questo file: " + ex.Message, "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        if (sites.Count == 0) { LocMessageBox.Show("Non ho trovato connessioni in questo file.", "Nice Explorer", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var picker = new FtpImportDialog(sites) { Owner = this };
        // Closes only when the picker was confirmed with at least one entry; otherwise the user
        // remains in this dialog.
        if (picker.ShowDialog() == true && picker.Imported.Count > 0)
        {
            ImportedFromFileZilla.AddRange(picker.Imported);
            DialogResult = true;
            Close();
        }
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(HostBox.Text)) { LocMessageBox.Show("Inserisci l'indirizzo del server FTP.", "Nice Explorer"); return; }
        // An unparsable port falls back to the protocol default, e.g. "abc" with SFTP selected
        // gives 22.
        if (!int.TryParse(PortBox.Text, out int port))
            port = ProtocolBox.SelectedIndex == 2 ? 22 : 21;
        // Name falls back to the untrimmed host text; Pinned survives only when editing; the
        // password is encrypted again from the box.
        Result = new FavoriteEntry
        {
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? HostBox.Text : NameBox.Text,
            IsFtp = true,
            Host = HostBox.Text.Trim(),
            Port = port,
            User = UserBox.Text.Trim(),
            PasswordEnc = FavoritesStore.EncryptPassword(PassBox.Password),
            RemotePath = string.IsNullOrWhiteSpace(RemotePathBox.Text) ? "/" : RemotePathBox.Text.Trim(),
            UseFtps = ProtocolBox.SelectedIndex == 1,
            UseSftp = ProtocolBox.SelectedIndex == 2,
            LocalPath = string.IsNullOrWhiteSpace(LocalPathBox.Text) ? null : LocalPathBox.Text.Trim(),
            Pinned = isEdit && editPinned,
            IsConnection = editIsConnection,
        };
        DialogResult = true;
        Close();
    }
}
