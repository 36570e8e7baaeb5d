using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using NiceExplorer.Models;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

/// <summary>Dialogo di scelta per l'import delle connessioni di FileZilla: elenca quelle trovate
/// nel file XML, con una casella per ognuna e i pulsanti per selezionarle/deselezionarle
/// tutte. Espone poi <see cref="Imported"/> con le voci scelte.</summary>
public partial class FtpImportDialog : Window
{
    public ObservableCollection<FileZillaSiteVM> Sites { get; } = new ObservableCollection<FileZillaSiteVM>();
    /// <summary>Le voci di connessione effettivamente da importare (quelle spuntate, tra le supportate).</summary>
    public List<FavoriteEntry> Imported { get; } = new List<FavoriteEntry>();

    public FtpImportDialog(List<FileZillaSite> sites)
    {
        InitializeComponent();
        foreach (var s in sites) Sites.Add(new FileZillaSiteVM(s));
        SitesList.ItemsSource = Sites;
        // Counts unsupported sites for the footer note; with none the note stays empty.
        int skipped = sites.Count(s => !s.Supported);
        SkippedText.Text = skipped > 0 ? $"{skipped} connessione/i non importabile/i (protocollo non supportato)." : "";
    }

    /// <summary>
    /// Selecting all skips unsupported rows so they never appear ticked.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var s in Sites.Where(s => s.Supported)) s.IsSelected = true; }
    private void SelectNone_Click(object sender, RoutedEventArgs e) { foreach (var s in Sites) s.IsSelected = false; }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Window_EscapeToClose(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key == System.Windows.Input.Key.Escape) Cancel_Click(sender, new RoutedEventArgs()); }

    /// <summary>
    /// Supported is checked again here so an unsupported row that somehow ends up ticked is still
    /// not imported. Clearing first keeps the list holding only this click's choice.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        Imported.Clear();
        Imported.AddRange(Sites.Where(s => s.IsSelected && s.Supported).Select(s => s.Entry));
        DialogResult = true;
        Close();
    }
}
