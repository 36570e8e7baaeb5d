/*
 * Plays audio files from a queue with a WPF MediaPlayer, through one shared Instance. The player
 * and its 500 ms position timer are created lazily on the first load or resume. Their event
 * handlers advance the queue when a track ends or fails. The commands that change the queue or the
 * track move index and call Load, which opens and plays the track, then calls Changed to refresh
 * each track's IsCurrent flag and the bound properties. An index of -1 means nothing is current,
 * both for an empty queue and after the queue has played to its end.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;

namespace NiceExplorer.Services;

/// <summary>Voce della coda con lo stato per l'indicazione in elenco.</summary>
public sealed class AudioTrack : INotifyPropertyChanged
{
    public string Path { get; }
    private string? title;
    /// <summary>
    /// A null title falls back to the file name without extension; the player itself never supplies
    /// one.
    /// </summary>
    public string Title => title ?? System.IO.Path.GetFileNameWithoutExtension(Path);
    private bool current;
    /// <summary>
    /// The event fires only on a real change, so the refresh loop in Changed notifies just the old
    /// and new current tracks.
    /// </summary>
    public bool IsCurrent { get => current; set { if (current == value) return; current = value; PropertyChanged?.Invoke(this, new(nameof(IsCurrent))); } }
    public event PropertyChangedEventHandler? PropertyChanged;

    public AudioTrack(string path, string? title = null)
    {
        Path = path;
        this.title = title;
    }
}

/// <summary>Riproduttore audio collegato alla coda del riquadro (istanza condivisa per finestra).</summary>
public sealed class AudioPlayer : INotifyPropertyChanged
{
    public static readonly string[] Extensions =
        { ".mp3", ".wav", ".flac", ".ogg", ".oga", ".opus", ".m4a", ".aac", ".wma", ".aiff", ".aif", ".mka" };

    public static bool IsAudio(string path) => Extensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Messaggi informativi (es. brano non riproducibile), tradotti.</summary>
    public event Action<string>? Message;

    public static AudioPlayer Instance { get; } = new();

    private MediaPlayer? player;
    private DispatcherTimer? timer;

    public ObservableCollection<AudioTrack> Queue { get; } = new();
    /// <summary>
    /// Current checks the range, so an index left stale by a queue change yields null instead of
    /// throwing.
    /// </summary>
    private int index = -1;
    public AudioTrack? Current => index >= 0 && index < Queue.Count ? Queue[index] : null;
    private bool playing;
    public bool IsPlaying => playing;
    public int CurrentIndex => index;
    private double duration;
    /// <summary>
    /// The volume is kept here so it can be applied when the player is created later.
    /// </summary>
    private double volume = 0.8;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(params string[] names) { foreach (var n in names) PropertyChanged?.Invoke(this, new(n)); }

    public bool HasQueue => Queue.Count > 0;
    public double Duration => duration;
    /// <summary>
    /// The position is read live from the player on every get, and is 0 before any player exists.
    /// </summary>
    public double Position => player?.Position.TotalSeconds ?? 0;
    /// <summary>
    /// Values are clamped to 0..1, so 1.3 becomes 1.
    /// </summary>
    public double Volume { get => volume; set { volume = Math.Clamp(value, 0, 1); if (player != null) player.Volume = volume; Raise(nameof(Volume)); } }

    /// <summary>Azzera le selezioni dei riquadri prima che la coda cambi ordine/contenuto.</summary>
    public event Action? QueueReset;

    private MediaPlayer Player()
    {
        if (player != null) return player;
        player = new MediaPlayer { Volume = volume };
        // Without a TimeSpan duration, the duration stays 0, which Seek treats as unknown.
        player.MediaOpened += (_, _) => { duration = player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0; Raise(nameof(Duration)); };
        // media esaurito = brano finito: passa al successivo e riprende; in coda finita la coda rimane visibile
        player.MediaEnded += (_, _) => Next(true);
        // brano non riproducibile: avvisa e passa al successivo
        player.MediaFailed += (_, e) =>
        {
            var cur = Current;
            Message?.Invoke(string.Format(LanguageManager.T("Impossibile riprodurre {0}"), cur?.Title ?? "")
                + (e.ErrorException != null ? ": " + e.ErrorException.Message : ""));
            // At the end of the queue this stops playback and clears index, as it does for a track
            // that ends normally.
            Next(true);
        };
        // The timer is never stopped; it raises Position every half second for as long as the
        // player exists.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => Raise(nameof(Position));
        timer.Start();
        return player;
    }

    private void Changed()
    {
        for (int k = 0; k < Queue.Count; k++) Queue[k].IsCurrent = k == index;
        Raise(nameof(Current), nameof(IsPlaying), nameof(HasQueue), nameof(Position), nameof(Duration));
    }

    private void Load(int i)
    {
        index = i;
        // The duration stays 0 until MediaOpened reports the new track's length.
        duration = 0;
        var p = Player();
        // Relative paths become absolute URIs; errors thrown here are handled below, and errors
        // reported later arrive through MediaFailed.
        try { p.Open(new Uri(Path.GetFullPath(Queue[i].Path))); }
        catch (Exception ex)
        {
            // formato non riproducibile: segna e passa al successivo invece di restare silenziosamente bloccato
            Message?.Invoke(string.Format(LanguageManager.T("Impossibile riprodurre {0}"), Queue[i].Title) + ": " + ex.Message);
            playing = false;
            Changed();
            // Each failing track recurses into the next one; if the last track fails, index stays
            // on it with playing false.
            if (i + 1 < Queue.Count) Load(i + 1);
            return;
        }
        p.Play();
        playing = true;
        Changed();
    }

    /// <summary>Sostituisce la coda con i brani indicati e avvia il primo.</summary>
    public void PlayNow(IEnumerable<string> paths)
    {
        // The paths are read once; an empty sequence leaves the current queue untouched.
        var list = paths.ToList();
        if (list.Count == 0) return;
        // Selections are reset before Clear so the panes drop them before the items disappear.
        QueueReset?.Invoke();
        Queue.Clear();
        foreach (var p in list) Queue.Add(new AudioTrack(p));
        Load(0);
    }

    /// <summary>Accoda brani senza interrompere quello corrente (parte il primo inserito se la coda è vuota).</summary>
    public void Enqueue(IEnumerable<string> paths) => Enqueue(paths.Select(p => new AudioTrack(p)));
    public void Enqueue(IEnumerable<AudioTrack> tracks)
    {
        int before = Queue.Count;
        foreach (var t in tracks) Queue.Add(t);
        // Nothing was added, so there is nothing to start or refresh.
        if (Queue.Count == before) return;
        // With nothing current, playback starts at the first added track: a finished queue of 3
        // plus 2 new tracks plays index 3.
        if (index < 0) Load(before);
        else Changed();
    }

    /// <summary>Avvia la riproduzione dalla voce scelta in coda.</summary>
    public void PlayIndex(int i) { if (i >= 0 && i < Queue.Count) Load(i); }

    public void TogglePause()
    {
        // With no current track, resuming restarts the queue from the first track.
        if (Current == null) { if (Queue.Count > 0) Load(0); return; }
        if (playing) { player?.Pause(); playing = false; }
        else { Player().Play(); playing = true; }
        Changed();
    }

    public void Next(bool auto = false)
    {
        // A manual Next on the last track does nothing; only the automatic advance stops playback
        // and resets the index.
        if (index + 1 < Queue.Count) Load(index + 1);
        else if (auto)
        {
            // fine coda: ferma e aggiorna la visualizzazione; i brani restano in elenco
            player?.Stop();
            playing = false;
            index = -1;
            Changed();
        }
    }

    public void Previous()
    {
        // Past 3 seconds, or on the first track, this rewinds instead: at 2 s on the second track
        // it goes back to the first.
        if (Position > 3 || index <= 0)
        {
            if (player != null) player.Position = TimeSpan.Zero;
            Raise(nameof(Position));
        }
        else Load(index - 1);
    }

    public void Seek(double seconds)
    {
        if (player == null) return;
        // With duration 180, a seek to 200 lands on 180; with an unknown duration, only negative
        // values are clipped.
        player.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, duration > 0 ? duration : seconds));
        Raise(nameof(Position));
    }

    public void Remove(AudioTrack t)
    {
        int k = Queue.IndexOf(t);
        if (k < 0) return;
        // This must be captured before RemoveAt shifts the indexes.
        bool wasCurrent = k == index;
        Queue.RemoveAt(k);
        if (wasCurrent)
        {
            // The following track slides into position k and starts; removing the last track stops
            // playback instead.
            if (k < Queue.Count) Load(k);
            else { player?.Stop(); playing = false; index = -1; Changed(); }
        }
        else { if (k < index) index--; Changed(); }
    }

    public void Clear()
    {
        QueueReset?.Invoke();
        player?.Stop();
        playing = false;
        index = -1;
        duration = 0;
        Queue.Clear();
        Changed();
    }
}
