/*
 * Holds the data behind a runtime translator: a table keyed by exact Italian interface strings,
 * each paired with English, French, German, Spanish and Portuguese renderings. It also holds the
 * language-selection state and the empty lookup structures that the members of this static partial
 * class share. The selection starts at the "system" sentinel, and the Windows UI language is read
 * once into SystemLanguage when the type is initialised. The rendering order inside each entry
 * (en, fr, de, es, pt) matches the order LangOrder lists after "it", so the two must change
 * together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NiceExplorer.Services;

/// <summary>Runtime translation dictionary.</summary>
public static partial class LanguageManager
{
    /// <summary>"system" follows the Windows UI language.</summary>
    public const string System = "system";

    /// <summary>Languages the translation covers (Italian is the source).</summary>
    public static readonly string[] Supported = { "it", "en", "fr", "de", "es", "pt" };

    /// <summary>
    /// One translation row, with positional fields in the fixed order English, French, German,
    /// Spanish, Portuguese. It has no Italian field because the Italian text is the dictionary key.
    /// As a record it is immutable once built and compares by value. For example, the row for
    /// "Salva" has En "Save", De "Speichern" and Pt "Salvar". Because the constructor is
    /// positional, a new entry must give its five strings in exactly this order, or a language
    /// silently gets another's text.
    /// </summary>
    private sealed record Tr(string En, string Fr, string De, string Es, string Pt);

    /// <summary>
    /// The current language selection, starting at the "system" sentinel so the default follows the
    /// Windows UI language. The sentinel is deliberately not a two-letter code, so it can never be
    /// mistaken for an entry of Supported or LangOrder. The field is mutable static state, shared
    /// by every caller in the process.
    /// </summary>
    private static string mode = System;

    // The Italian source text is the dictionary key.
    private static readonly Dictionary<string, Tr> Texts = new(StringComparer.Ordinal)
    {
["Preferenze"] = new("Preferences","Préférences","Einstellungen","Preferencias","Preferências"),
    ["Preferenze..."] = new("Preferences...","Préférences...","Einstellungen...","Preferencias...","Preferências..."),
    ["Aspetto"] = new("Appearance","Apparence","Darstellung","Apariencia","Aparência"),
    ["Tema dell'applicazione"] = new("Application theme","Thème de l'application","Anwendungsdesign","Tema de la aplicación","Tema do aplicativo"),
    ["Lingua"] = new("Language","Langue","Sprache","Idioma","Idioma"),
    ["Lingua dell'applicazione"] = new("Application language","Langue de l'application","Anwendungssprache","Idioma de la aplicación","Idioma do aplicativo"),
    ["Automatico (come Windows)"] = new("Automatic (like Windows)","Automatique (comme Windows)","Automatisch (wie Windows)","Automático (como Windows)","Automático (como o Windows)"),
    ["Scuro"] = new("Dark","Sombre","Dunkel","Oscuro","Escuro"),
    ["Chiaro"] = new("Light","Clair","Hell","Claro","Claro"),
    ["Automatico (lingua di Windows)"] = new("Automatic (Windows language)","Automatique (langue de Windows)","Automatisch (Windows-Sprache)","Automático (idioma de Windows)","Automático (idioma do Windows)"),
    ["Con Automatico, Nice Explorer segue il tema scelto nelle impostazioni di Windows."] = new("With Automatic, Nice Explorer follows the theme selected in Windows settings.","En mode Automatique, Nice Explorer suit le thème choisi dans Windows.","Bei Automatisch folgt Nice Explorer dem Windows-Design.","Con Automático, Nice Explorer sigue el tema elegido en Windows.","Com Automático, o Nice Explorer segue o tema escolhido no Windows."),
    ["La lingua Automatica usa la lingua di Windows; se non e' disponibile viene usato l'inglese."] = new("Automatic uses the Windows language; English is used when it is unavailable.","Le mode Automatique utilise la langue de Windows ; l'anglais est utilisé si elle n'est pas disponible.","Automatisch verwendet die Windows-Sprache; falls sie nicht verfügbar ist, wird Englisch verwendet.","Automático usa el idioma de Windows; si no está disponible se usa inglés.","Automático usa o idioma do Windows; se não estiver disponível, será usado o inglês."),
    ["Salva"] = new("Save","Enregistrer","Speichern","Guardar","Salvar"),
    ["Annulla"] = new("Cancel","Annuler","Abbrechen","Cancelar","Cancelar"),
    ["Chiudi"] = new("Close","Fermer","Schließen","Cerrar","Fechar"),
    ["Apri"] = new("Open","Ouvrir","Öffnen","Abrir","Abrir"),
    ["Aggiungi ai preferiti"] = new("Add to favorites","Ajouter aux favoris","Zu Favoriten hinzufügen","Añadir a favoritos","Adicionar aos favoritos"),
    ["Rimuovi"] = new("Remove","Supprimer","Entfernen","Quitar","Remover"),
    ["Modifica"] = new("Edit","Modifier","Bearbeiten","Editar","Editar"),
    ["Esporta..."] = new("Export...","Exporter...","Exportieren...","Exportar...","Exportar..."),
    ["Indietro"] = new("Back","Précédent","Zurück","Atrás","Voltar"),
    ["Avanti"] = new("Forward","Suivant","Vorwärts","Adelante","Avançar"),
    ["Aggiorna"] = new("Refresh","Actualiser","Aktualisieren","Actualizar","Atualizar"),
    ["Cartella superiore"] = new("Parent folder","Dossier parent","Übergeordneter Ordner","Carpeta superior","Pasta superior"),
    ["Elimina i file selezionati (Canc)"] = new("Delete selected files (Del)","Supprimer les fichiers sélectionnés (Suppr)","Ausgewählte Dateien löschen (Entf)","Eliminar archivos seleccionados (Supr)","Excluir arquivos selecionados (Del)"),
    ["Nuova cartella o nuovo file di testo"] = new("New folder or text file","Nouveau dossier ou fichier texte","Neuer Ordner oder neue Textdatei","Nueva carpeta o archivo de texto","Nova pasta ou arquivo de texto"),
    ["Elenco"] = new("List","Liste","Liste","Lista","Lista"),
    ["Icone"] = new("Icons","Icônes","Symbole","Iconos","Ícones"),
    ["Caricamento..."] = new("Loading...","Chargement...","Wird geladen...","Cargando...","Carregando..."),
    ["Anteprima non disponibile per questo tipo di file."] = new("Preview is not available for this file type.","Aucun aperçu disponible pour ce type de fichier.","Für diesen Dateityp ist keine Vorschau verfügbar.","La vista previa no está disponible para este tipo de archivo.","A visualização não está disponível para este tipo de arquivo."),
    ["Generazione anteprima..."] = new("Generating preview...","Création de l'aperçu...","Vorschau wird erstellt...","Generando vista previa...","Gerando visualização..."),
    ["Risorse del computer"] = new("This PC","Ce PC","Dieser PC","Este equipo","Este PC"),
    ["Nome"] = new("Name","Nom","Name","Nombre","Nome"),
    ["Dimensione"] = new("Size","Taille","Größe","Tamaño","Tamanho"),
    ["Modificato"] = new("Modified","Modifié","Geändert","Modificado","Modificado"),
    ["Tipo"] = new("Type","Type","Typ","Tipo","Tipo"),
    ["PREFERITI"] = new("FAVORITES","FAVORIS","FAVORITEN","FAVORITOS","FAVORITOS"),
    ["CARTELLE"] = new("FOLDERS","DOSSIERS","ORDNER","CARPETAS","PASTAS"),
    ["RETE"] = new("NETWORK","RÉSEAU","NETZWERK","RED","REDE"),
    ["TRASFERIMENTI"] = new("TRANSFERS","TRANSFERTS","ÜBERTRAGUNGEN","TRANSFERENCIAS","TRANSFERÊNCIAS"),
    ["Nuova connessione FTP"] = new("New FTP connection","Nouvelle connexion FTP","Neue FTP-Verbindung","Nueva conexión FTP","Nova conexão FTP"),
    ["Apri nel pannello di destra"] = new("Open in right pane","Ouvrir dans le volet droit","Im rechten Bereich öffnen","Abrir en el panel derecho","Abrir no painel direito"),
    ["Cerca computer"] = new("Find computer","Rechercher un ordinateur","Computer suchen","Buscar equipo","Procurar computador"),
    ["Nome o indirizzo di un computer, es. NAS o 192.168.1.20"] = new("Computer name or address, e.g. NAS or 192.168.1.20","Nom ou adresse d'un ordinateur, ex. NAS ou 192.168.1.20","Name oder Adresse eines Computers, z. B. NAS oder 192.168.1.20","Nombre o dirección de un equipo, p. ej. NAS o 192.168.1.20","Nome ou endereço de um computador, ex. NAS ou 192.168.1.20"),
    ["Schede aperte"] = new("Open tabs","Onglets ouverts","Geöffnete Tabs","Pestañas abiertas","Abas abertas"),
    ["Nuova scheda"] = new("New tab","Nouvel onglet","Neuer Tab","Nueva pestaña","Nova aba"),
    ["Chiudi scheda"] = new("Close tab","Fermer l'onglet","Tab schließen","Cerrar pestaña","Fechar aba"),
    ["Doppio pannello"] = new("Dual pane","Double volet","Zwei Bereiche","Panel doble","Painel duplo"),
    ["Dimensione cartelle"] = new("Folder sizes","Taille des dossiers","Ordnergrößen","Tamaño de carpetas","Tamanho das pastas"),
    ["Ricalcola"] = new("Recalculate","Recalculer","Neu berechnen","Recalcular","Recalcular"),
    ["Ricalcola ora le dimensioni delle cartelle mostrate"] = new("Recalculate the displayed folder sizes now","Recalculer maintenant la taille des dossiers affichés","Angezeigte Ordnergrößen jetzt neu berechnen","Recalcular ahora el tamaño de las carpetas mostradas","Recalcular agora o tamanho das pastas exibidas"),
    ["Altri strumenti"] = new("More tools","Autres outils","Weitere Werkzeuge","Más herramientas","Mais ferramentas"),
    ["Strumenti ▼"] = new("Tools ▼","Outils ▼","Werkzeuge ▼","Herramientas ▼","Ferramentas ▼"),
    ["Luminosita'"] = new("Brightness","Luminosité","Helligkeit","Brillo","Brilho"),
    ["Regola la luminosita' dell'anteprima (per privacy)"] = new("Adjust preview brightness (for privacy)","Régler la luminosité de l'aperçu (confidentialité)","Vorschauhelligkeit anpassen (Datenschutz)","Ajustar el brillo de la vista previa (privacidad)","Ajustar o brilho da visualização (privacidade)"),
    ["Reset"] = new("Reset","Réinitialiser","Zurücksetzen","Restablecer","Redefinir"),
    ["Testo"] = new("Text","Texte","Text","Texto","Texto"),
    ["Tabella"] = new("Table","Tableau","Tabelle","Tabla","Tabela"),
    ["Scarica da YouTube (video / MP3)..."] = new("Download from YouTube (video / MP3)...","Télécharger depuis YouTube (vidéo / MP3)...","Von YouTube herunterladen (Video / MP3)...","Descargar de YouTube (vídeo / MP3)...","Baixar do YouTube (vídeo / MP3)..."),
    ["Rinomina in blocco..."] = new("Batch rename...","Renommer par lot...","Stapelweise umbenennen...","Renombrar por lotes...","Renomear em lote..."),
    ["Converti immagini in blocco..."] = new("Batch convert images...","Convertir des images par lot...","Bilder stapelweise konvertieren...","Convertir imágenes por lotes...","Converter imagens em lote..."),
    ["Stampa i file selezionati..."] = new("Print selected files...","Imprimer les fichiers sélectionnés...","Ausgewählte Dateien drucken...","Imprimir archivos seleccionados...","Imprimir arquivos selecionados..."),
    ["Scansiona documento (JPG)..."] = new("Scan document (JPG)...","Numériser un document (JPG)...","Dokument scannen (JPG)...","Escanear documento (JPG)...","Digitalizar documento (JPG)..."),
    ["Scansiona documento (PNG)..."] = new("Scan document (PNG)...","Numériser un document (PNG)...","Dokument scannen (PNG)...","Escanear documento (PNG)...","Digitalizar documento (PNG)..."),
    ["Connessione in corso..."] = new("Connecting...","Connexion en cours...","Verbindung wird hergestellt...","Conectando...","Conectando..."),
    ["Ricerca in corso..."] = new("Searching...","Recherche en cours...","Suche läuft...","Buscando...","Procurando..."),
    ["Sposta sul pannello destro"] = new("Move to right pane","Déplacer vers le volet droit","In den rechten Bereich verschieben","Mover al panel derecho","Mover para o painel direito"),
    ["Sposta sul pannello sinistro"] = new("Move to left pane","Déplacer vers le volet gauche","In den linken Bereich verschieben","Mover al panel izquierdo","Mover para o painel esquerdo"),
    ["Apri con programma esterno"] = new("Open with external program","Ouvrir avec un programme externe","Mit externem Programm öffnen","Abrir con programa externo","Abrir com programa externo"),
    ["Apri con..."] = new("Open with...","Ouvrir avec...","Öffnen mit...","Abrir con...","Abrir com..."),
    ["Copia"] = new("Copy","Copier","Kopieren","Copiar","Copiar"),
    ["Taglia"] = new("Cut","Couper","Ausschneiden","Cortar","Recortar"),
    ["Incolla"] = new("Paste","Coller","Einfügen","Pegar","Colar"),
    ["Elimina"] = new("Delete","Supprimer","Löschen","Eliminar","Excluir"),
    ["Rinomina"] = new("Rename","Renommer","Umbenennen","Renombrar","Renomear"),
    ["Nuova cartella"] = new("New folder","Nouveau dossier","Neuer Ordner","Nueva carpeta","Nova pasta"),
    ["Nuovo file di testo"] = new("New text file","Nouveau fichier texte","Neue Textdatei","Nuevo archivo de texto","Novo arquivo de texto"),
    ["Converti in..."] = new("Convert to...","Convertir en...","Konvertieren in...","Convertir a...","Converter para..."),
    ["Ritaglia..."] = new("Crop...","Recadrer...","Zuschneiden...","Recortar...","Cortar..."),
    ["Ritaglia"] = new("Crop","Recadrer","Zuschneiden","Recortar","Cortar"),
    ["Ridimensiona"] = new("Resize","Redimensionner","Größe ändern","Redimensionar","Redimensionar"),
    ["Ruota ▼"] = new("Rotate ▼","Rotation ▼","Drehen ▼","Girar ▼","Girar ▼"),
    ["Livelli"] = new("Levels","Niveaux","Tonwerte","Niveles","Níveis"),
    ["Rimuovi oggetto"] = new("Remove object","Supprimer l'objet","Objekt entfernen","Eliminar objeto","Remover objeto"),
    ["Ripristina"] = new("Restore","Restaurer","Wiederherstellen","Restaurar","Restaurar"),
    ["Cerca"] = new("Find","Rechercher","Suchen","Buscar","Localizar"),
    ["Sostituisci"] = new("Replace","Remplacer","Ersetzen","Reemplazar","Substituir"),
    ["Sostituisci con..."] = new("Replace with...","Remplacer par...","Ersetzen durch...","Reemplazar con...","Substituir por..."),
    ["Applica"] = new("Apply","Appliquer","Anwenden","Aplicar","Aplicar"),
    ["Proporzioni"] = new("Aspect ratio","Proportions","Seitenverhältnis","Proporciones","Proporções"),
    ["Libero"] = new("Free","Libre","Frei","Libre","Livre"),
    ["Rettangolo"] = new("Rectangle","Rectangle","Rechteck","Rectángulo","Retângulo"),
    ["Mano libera"] = new("Freehand","Main levée","Freihand","Mano alzada","Mão livre"),
    ["Selezione"] = new("Selection","Sélection","Auswahl","Selección","Seleção"),
    ["Tutto"] = new("All","Tout","Alles","Todo","Tudo"),
    ["Schermo intero (F)"] = new("Full screen (F)","Plein écran (F)","Vollbild (F)","Pantalla completa (F)","Tela cheia (F)"),
    ["Pagina precedente"] = new("Previous page","Page précédente","Vorherige Seite","Página anterior","Página anterior"),
    ["Pagina successiva"] = new("Next page","Page suivante","Nächste Seite","Página siguiente","Próxima página"),
    ["Mostra la cartella in Nice Explorer"] = new("Show folder in Nice Explorer","Afficher le dossier dans Nice Explorer","Ordner in Nice Explorer anzeigen","Mostrar carpeta en Nice Explorer","Mostrar pasta no Nice Explorer"),
    ["Apri con il lettore predefinito"] = new("Open with default player","Ouvrir avec le lecteur par défaut","Mit Standardplayer öffnen","Abrir con el reproductor predeterminado","Abrir com o player padrão"),
    ["Nome connessione"] = new("Connection name","Nom de la connexion","Verbindungsname","Nombre de conexión","Nome da conexão"),
    ["Protocollo"] = new("Protocol","Protocole","Protokoll","Protocolo","Protocolo"),
    ["Porta"] = new("Port","Port","Port","Puerto","Porta"),
    ["Utente"] = new("User","Utilisateur","Benutzer","Usuario","Usuário"),
    ["Password"] = new("Password","Mot de passe","Passwort","Contraseña","Senha"),
    ["Cartella remota iniziale"] = new("Initial remote folder","Dossier distant initial","Remote-Startordner","Carpeta remota inicial","Pasta remota inicial"),
    ["Cartella locale collegata (per la navigazione sincronizzata)"] = new("Linked local folder (for synchronized navigation)","Dossier local lié (navigation synchronisée)","Verknüpfter lokaler Ordner (synchronisierte Navigation)","Carpeta local vinculada (navegación sincronizada)","Pasta local vinculada (navegação sincronizada)"),
    ["Sfoglia..."] = new("Browse...","Parcourir...","Durchsuchen...","Examinar...","Procurar..."),
    ["Connetti"] = new("Connect","Connecter","Verbinden","Conectar","Conectar"),
    ["Importa XML di FileZilla..."] = new("Import FileZilla XML...","Importer le XML FileZilla...","FileZilla-XML importieren...","Importar XML de FileZilla...","Importar XML do FileZilla..."),
    ["Importa connessioni da FileZilla"] = new("Import connections from FileZilla","Importer les connexions depuis FileZilla","Verbindungen aus FileZilla importieren","Importar conexiones desde FileZilla","Importar conexões do FileZilla"),
    ["Seleziona tutto"] = new("Select all","Tout sélectionner","Alles auswählen","Seleccionar todo","Selecionar tudo"),
    ["Deseleziona tutto"] = new("Clear selection","Tout désélectionner","Auswahl aufheben","Deseleccionar todo","Desmarcar tudo"),
    ["Importa selezionate"] = new("Import selected","Importer la sélection","Ausgewählte importieren","Importar seleccionadas","Importar selecionadas"),
    ["Pronto."] = new("Ready.","Prêt.","Bereit.","Listo.","Pronto."),
    ["Scarica"] = new("Download","Télécharger","Herunterladen","Descargar","Baixar"),
    ["Scarica da YouTube"] = new("Download from YouTube","Télécharger depuis YouTube","Von YouTube herunterladen","Descargar de YouTube","Baixar do YouTube"),
    ["Indirizzo del video:"] = new("Video address:","Adresse de la vidéo :","Videoadresse:","Dirección del vídeo:","Endereço do vídeo:"),
    ["Video (MP4, fino a 720p)"] = new("Video (MP4, up to 720p)","Vidéo (MP4, jusqu'à 720p)","Video (MP4, bis 720p)","Vídeo (MP4, hasta 720p)","Vídeo (MP4, até 720p)"),
    ["Solo audio (M4A)"] = new("Audio only (M4A)","Audio uniquement (M4A)","Nur Audio (M4A)","Solo audio (M4A)","Somente áudio (M4A)"),
    ["Rinomina in blocco"] = new("Batch rename","Renommer par lot","Stapelweise umbenennen","Renombrar por lotes","Renomear em lote"),
    ["Converti immagini in blocco"] = new("Batch convert images","Convertir des images par lot","Bilder stapelweise konvertieren","Convertir imágenes por lotes","Converter imagens em lote"),
    };

    /// <summary>
    /// One pattern entry, made of parallel arrays of template strings and Regex objects plus an
    /// integer length. All fields are public and mutable, and there is no constructor. A fresh
    /// instance therefore has null arrays and a zero length until they are assigned. Nothing in the
    /// type ties the two array lengths together, so whoever fills an entry must keep them
    /// consistent.
    /// </summary>
    private sealed class Pattern { public string[] Templates; public Regex[] Rx; public int LiteralLength; }
    /// <summary>
    /// Starts empty. Because it is readonly, only the list reference is fixed; entries can still be
    /// added, removed or replaced on the shared static instance, and any order they are added in is
    /// kept.
    /// </summary>
    private static readonly List<Pattern> Patterns = new();
    /// <summary>
    /// A string-to-string map that starts empty. It uses ordinal comparison, so keys match only by
    /// exact character sequence, case-sensitive and culture-insensitive: "Salva" and "salva" are
    /// different keys. Being a static Dictionary, anything stored here lives for the whole process
    /// unless removed.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// The same six codes as Supported, in the same order. Index 0 is "it", the key language. After
    /// it, indexes 1 to 5 ("en", "fr", "de", "es", "pt") line up with Tr's fields En, Fr, De, Es
    /// and Pt. Adding a language therefore needs a matching Tr field in the same position, a new
    /// string in every Texts entry, and the code in Supported.
    /// </summary>
    private static readonly string[] LangOrder = { "it", "en", "fr", "de", "es", "pt" };
    /// <summary>
    /// Evaluated once, when the type is initialised, from the UI culture of the thread that first
    /// touches the class. Later changes to CurrentUICulture are not reflected. The two-letter name
    /// drops the region: "it-IT" and "it-CH" both give "it", and "pt-BR" gives "pt". A Windows
    /// language outside the list, such as Japanese, gives "ja", which matches no entry in Supported
    /// or LangOrder. ToLowerInvariant keeps comparisons with the lowercase codes above independent
    /// of the current culture's casing rules.
    /// </summary>
    private static readonly string SystemLanguage =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
}
