/*
 * A pointer-driven mini game that draws itself over transparent content: the cat sits at the
 * clamped mouse position and must dodge scrolling rows of rotated icon tiles, then boss bullets,
 * then stand inside bonus circles as they arrive. Start subscribes OnFrame to
 * CompositionTarget.Rendering; each frame takes dt from a Stopwatch and runs Step, and Step moves
 * through the phases tile rows, StartBoss, StartBonus, Banner and then the next level, then
 * invalidates the Surface child, which paints through Draw. All phases share the objs list (tiles
 * and bullets), bosses, panels, levelTime and the St state, and pausing is carried by waitClick.
 * At game over a record score is entered as three characters through the mouse or window keys and
 * saved with AppSettingsStore.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NiceExplorer.Services;

namespace NiceExplorer.Controls;

// Easter egg nascosto: gioco del gattino blu che schiva le icone del contenuto.
public sealed class CatGame : Grid
{
    /// <summary>
    /// Child element that paints the whole game by calling back into Draw; its
    /// ActualWidth/ActualHeight are what W and H read, and it takes no hits so mouse events land on
    /// the Grid and its Transparent background.
    /// </summary>
    private readonly Surface surf;
    private readonly Button playBtn;
    private readonly Button retryBtn;
    /// <summary>
    /// Theme-tinted folder icon rebuilt by BuildIcons; it stays null when IconCache throws, and
    /// FillRegion then picks only from icons.
    /// </summary>
    private ImageSource? folderIcon;
    /// <summary>
    /// Game phases: Idle (nothing drawn), Playing (tiles, boss or bonus), Banner (countdown before
    /// the next level, nothing moves) and Over (death screen with optional name entry).
    /// </summary>
    private enum St
    {
        Idle,
        Playing,
        Banner,
        Over
    }

    private St st;
    /// <summary>
    /// True while OnFrame is hooked to Rendering; Start and Stop test it so the handler is never
    /// added twice or removed when absent.
    /// </summary>
    private bool running;
    /// <summary>
    /// Copy of waitClick taken at the top of each Step; StartJump reads it.
    /// </summary>
    private bool paused;
    /// <summary>
    /// While true Step returns at once and the game waits for a left click within ResumeRadius of
    /// pausePos.
    /// </summary>
    private bool waitClick;
    private Point pausePos;
    /// <summary>
    /// Last clamped pointer position seen by an unpaused Step; it becomes the pause point when the
    /// pointer leaves, or on Esc or right click.
    /// </summary>
    private Point lastInside;
    /// <summary>
    /// Tiles (Kind 3) and boss bullets (Kind 4) live together here: Step moves and culls them,
    /// HitAt tests them, Draw paints them.
    /// </summary>
    private readonly List<Obj> objs = new();
    private readonly Random rnd = new();
    private readonly List<ImageSource> icons = new();
    private readonly System.Diagnostics.Stopwatch clock = new();
    /// <summary>
    /// score is a double because it grows by fractions of dt each frame; it is truncated to int for
    /// display, for the record check and for saving.
    /// </summary>
    private int level; private double score;
    /// <summary>
    /// Seconds since the last StartLevel, StartBoss or StartBonus reset; all ramps and phase limits
    /// are measured against it.
    /// </summary>
    private double levelTime;
    private double bannerTime;
    /// <summary>
    /// Remaining no-collision time in seconds: 1.0 at each level, boss and bonus start, 0.5 after
    /// resuming; Draw makes the cat blink while it is positive.
    /// </summary>
    private double invuln;
    /// <summary>
    /// travel accumulates scrolled distance until it reaches nextGap, which triggers the next row;
    /// corridor is the lateral centre of the gap in the newest row.
    /// </summary>
    private double travel; private double nextGap; private double corridor;
    /// <summary>
    /// rowIdx counts rows spawned in this level, belts included; beltCount alternates the slide
    /// direction of successive belts.
    /// </summary>
    private int rowIdx; private int beltCount;
    /// <summary>
    /// Zigzag direction (+1 or -1) for Pattern 2, flipped in SpawnRow when the corridor hits lo or
    /// hi.
    /// </summary>
    private double zdir = 1;
    /// <summary>
    /// Row indices, chosen in StartLevel, that spawn a sliding belt instead of a normal row.
    /// </summary>
    private readonly HashSet<int> beltRows = new();
    /// <summary>
    /// When set, the next SpawnRow moves the corridor to the opposite extreme instead of following
    /// the pattern.
    /// </summary>
    private bool pendingSwitch;
    /// <summary>
    /// Stopwatch time of the previous frame; OnFrame subtracts it to get dt.
    /// </summary>
    private double lastT;
    private const double LevelSeconds = 21.0; // durata della fase a tegole
    private const double BossSeconds = 25.0; // durata del boss
    private const double JumpSeconds = 1.0; // fase di salto
    private const double JumpCooldown = 1.0; // ricarica dopo il salto
    private double jumpT = -1; // <0 spento, altrimenti fase 0..1 nel salto
    /// <summary>
    /// Seconds left before another jump is allowed; it counts down only while no jump is running.
    /// </summary>
    private double jumpCool;
    /// <summary>
    /// ShadowFor cache: the bitmap plus the size and theme it was made for; a change in either
    /// rebuilds it.
    /// </summary>
    private ImageSource? shadowImg;
    private double shadowSize;
    private bool shadowLight;

    /// <summary>
    /// Characters CycleChar steps through; every letter or digit HandleNameKey can type is in it,
    /// so IndexOf finds it.
    /// </summary>
    private const string NameAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private int highScore;
    private string highName = "---";
    /// <summary>
    /// The three record initials, reset to 'A' by GameOver.
    /// </summary>
    private readonly char[] nameChars = new[] { 'A', 'A', 'A' };
    /// <summary>
    /// True only on the Over screen when the truncated score beats highScore, until ConfirmName
    /// clears it.
    /// </summary>
    private bool entering;
    /// <summary>
    /// Index 0..2 of the initial being edited.
    /// </summary>
    private int namePos;
    /// <summary>
    /// Window whose PreviewKeyDown is hooked on Loaded, kept so Unloaded can unhook the same
    /// instance.
    /// </summary>
    private Window? keyWindow;
    private bool overContent;
    /// <summary>
    /// Set by PlayNow: Armed = false cannot stop such a game, and Stop or Quit raise Stopped once
    /// and clear it.
    /// </summary>
    private bool forced;
    /// <summary>
    /// Theme the icons list was built for; BuildIcons rebuilds when ThemeManager.IsLight differs.
    /// </summary>
    private bool iconsLight;
    /// <summary>
    /// Death point and the missed bonus circle (null for other deaths), both drawn on the Over
    /// screen.
    /// </summary>
    private Point overAt;
    private Panel? overPanel;
    private bool inBonus;
    private readonly List<Panel> panels = new();
    /// <summary>
    /// Seconds until the next bonus circle spawns; it can drop below zero, and the leftover is kept
    /// by adding the interval.
    /// </summary>
    private double bonusSpawn;
    /// <summary>
    /// Circles spawned in this bonus; it drives the shrinking size in SpawnPanel and exempts the
    /// first circle from the distance rule.
    /// </summary>
    private int bonusSpawned;
    /// <summary>
    /// Centre of the previous bonus circle, so each new one lands within reach of it.
    /// </summary>
    private Point lastHole;

    // Timeline del bonus
    private const double BonusTravel = 3.0; // secondi del tragitto dell'ondata
    private const double BonusSlowUntil = 8.0; // fino a quando lo spawn rallenta
    private const double BonusSpawnUntil = 16.0; // lo spawn smette
    /// <summary>
    /// Panel T at which a circle is removed; between 1.0 and this value it fades out.
    /// </summary>
    private const double BonusEndT = 1.17;

    private bool inBoss;
    /// <summary>
    /// Active bosses of the current boss phase, filled by InitBoss with one or two entries.
    /// </summary>
    private readonly List<Boss> bosses = new();
    private const double ShotEvery = 0.11; // secondi tra i proiettili delle ondate
    private const double BossIntro = 1.5; // secondi di avviso prima del boss
    private const double BossEntry = 2.5; // secondi per entrare in posizione
    private const double BossShootAt = 4.0; // quando i boss sparano
    private const double BurstGap = 0.9; // secondi di pausa fra le ondate di proiettili

    /// <summary>
    /// Builds the drawing surface and the two buttons, then wires mouse input by state: right click
    /// pauses or edits the name or exits, left click resumes or jumps or edits, the wheel cycles
    /// characters. Keyboard input is hooked on the host window once loaded.
    /// </summary>
    public CatGame()
    {
        // Nessuno sfondo proprio: trasparente, ma serve una superficie colpibile
        // per i click, altrimenti passano attraverso al contenuto.
Background = Brushes.Transparent;
        // Added first so the buttons added later sit above it in z-order.
        surf = new Surface(this) { IsHitTestVisible = false };
        Children.Add(surf);
        playBtn = MakeButton("Gioca", new Thickness(0, 0, 0, 14));
        playBtn.VerticalAlignment = VerticalAlignment.Bottom;
        // Both buttons call Start, which resets score, level and every phase list, so replay is a
        // full restart.
        playBtn.Click += (_, _) => Start();
        retryBtn = MakeButton("Rigioca", new Thickness(0, 90, 0, 0));
        retryBtn.Click += (_, _) => Start();
        Children.Add(playBtn);
        Children.Add(retryBtn);
        // Both buttons start hidden; UpdateButtons shows them again by state and pointer.
        retryBtn.Visibility = Visibility.Collapsed;
        playBtn.Visibility = Visibility.Collapsed;
        // The Play button shows only while the pointer is over the control or OverContent is set,
        // so enter and leave refresh it.
        MouseEnter += (_, _) => UpdateButtons();
        MouseLeave += (_, _) => UpdateButtons();

        // Click destro: in gioco mette in pausa; a fine partita torna al
        // carattere precedente del nome, altrimenti esce.
        MouseRightButtonUp += (_, e) =>
        {
            // Name entry is checked first so a right click there steps back a character instead of
            // leaving the Over screen.
            if (st == St.Over && entering)
            {
                BackName();
                e.Handled = true;
                return;
            }
            if (st == St.Over) { Stop(); e.Handled = true; return; }
            // During Playing or Banner a right click only pauses; resuming always needs a left
            // click near the frozen cat.
            if (st != St.Idle)
            {
                if (!waitClick)
                    EnterPause(lastInside);
                e.Handled = true;
            }
        };

        // Click sinistro: in pausa riprende, in gioco salta, a fine partita
        // avanza nel nome.
        MouseLeftButtonDown += (_, e) =>
        {
            // waitClick is tested first, so a click that resumes never also starts a jump.
            if (waitClick)
                TryResume(e.GetPosition(surf));
            else if (st == St.Playing && !inBonus)
                StartJump();
            else if (st == St.Over && entering)
                Advance();
            // Outside Idle every click is marked handled so it does not reach the content under
            // the overlay.
            if (st != St.Idle)
                e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) => { if (st != St.Idle) e.Handled = true; };
        MouseWheel += (_, e) =>
        {
            if (st == St.Over && entering)
            {
                // Wheel up (positive Delta) moves one character forward in NameAlphabet, wheel
                // down one back.
                CycleChar(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
            }
        };
        // Loaded here so the Record line shows the saved values before the first game.
        LoadHigh();
        Unloaded += (_, _) =>
        {
            // Leaving the tree stops the game, which also unhooks Rendering and saves any pending
            // name.
            Stop();
            if (keyWindow != null) keyWindow.PreviewKeyDown -= OnWindowKey;
        };
        Loaded += (_, _) =>
        {
            // GetWindow returns null when the control is not hosted in a Window; keys are then not
            // hooked.
            keyWindow = Window.GetWindow(this);
            if (keyWindow != null)
            {
                // Iscritto una volta: a ogni rientro si toglierebbe e rimetterebbe.
                keyWindow.PreviewKeyDown -= OnWindowKey;
                // Removing before adding keeps exactly one subscription even when Loaded fires
                // again after an unload.
                keyWindow.PreviewKeyDown += OnWindowKey;
            }
            // Stile pulsanti coerente con il resto: applicato dal code-behind.
            if (TryFindResource("IconButton") is Style isty)
                playBtn.Style = retryBtn.Style = isty;
            playBtn.Padding = retryBtn.Padding = new Thickness(12, 3, 12, 3);
            playBtn.Width = retryBtn.Width = double.NaN;
            playBtn.MinWidth = retryBtn.MinWidth = 70;
            playBtn.Height = retryBtn.Height = 26;
        };
    }

    // Il gatto salta: 0..1..0 durante la fase, 0 a riposo.
    private double JumpH => jumpT < 0 ? 0 : Math.Sin(Math.PI * Math.Min(1.0, jumpT / JumpSeconds));

    // Ombra del gatto: l'icona sfocata, disegnata a parte a meta'
    // opacita', cosi' sotto il gatto sta una zona piu' scura.
    private ImageSource ShadowFor(ImageSource icon, double size)
    {
        // Returns the cached blurred bitmap when size and theme match; otherwise renders the icon
        // blurred with radius max(1.5, 12% of size) into a square twice the icon's side, which
        // Draw paints at 2 × CatSize to match.
        bool light = ThemeManager.IsLight;
        if (shadowImg != null && Math.Abs(shadowSize - size) < 0.01 && shadowLight == light)
            return shadowImg;
        // A square twice the icon's side leaves room around the centred icon for the blur to
        // spread without being cut.
        double pad = size * 2;
        var img = new System.Windows.Controls.Image { Source = icon, Width = size, Height = size,
            Effect = new System.Windows.Media.Effects.BlurEffect { Radius = Math.Max(1.5, size * 0.12) } };
              var canvas = new Grid { Width = pad, Height = pad };
        canvas.Children.Add(img);
        // The grid belongs to no visual tree, so Measure, Arrange and UpdateLayout are needed to
        // size it before RenderTargetBitmap can draw it.
        canvas.Measure(new Size(pad, pad));
        canvas.Arrange(new Rect(0, 0, pad, pad));
        canvas.UpdateLayout();
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(pad), (int)Math.Ceiling(pad), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(canvas);
        // Frozen so the cached bitmap cannot change and is cheap to draw every frame.
        rtb.Freeze();
        shadowImg = rtb;
        shadowSize = size;
        shadowLight = light;
        return rtb;
    }

    // Dove tornare: fissato nel punto di pausa, non segue il mouse.
    private double ResumeRadius => Math.Max(22, CatSize * 1.6);

    /// <summary>
    /// Freezes the game at the given point: the hand cursor marks where to click, and the redraw
    /// shows the paused frame at once, because Step stops advancing as soon as waitClick is set.
    /// </summary>
    private void EnterPause(Point at)
    {
        waitClick = true;
        pausePos = at;
        Cursor = Cursors.Hand; // indica il punto da cliccare
        surf.InvalidateVisual();
    }

    /// <summary>
    /// Resumes only when the click lands inside the circle of radius max(22, 1.6 × CatSize) around
    /// pausePos, compared through squared distances. Example with radius 22, pause (100,100) and
    /// click (120,110): 400 + 100 = 500 &gt; 484, so the click is ignored.
    /// </summary>
    private void TryResume(Point click)
    {
        double dx = click.X - pausePos.X, dy = click.Y - pausePos.Y;
        if (dx * dx + dy * dy > ResumeRadius * ResumeRadius) return;
        waitClick = false;
        // Half a second of grace, so the cat cannot die on the first frame after resuming.
        invuln = 0.5;
        Cursor = Cursors.None;
    }

    /// <summary>
    /// A jump starts only when none is running, the cooldown has expired, no bonus is active and
    /// the game is not paused; Step then advances jumpT.
    /// </summary>
    private void StartJump()
    {
        // Ricarica dopo ogni salto, non per partita.
        if (jumpT >= 0 || jumpCool > 0 || inBonus || paused) return;
        jumpT = 0;
    }

    /// <summary>
    /// Reads the saved record; a missing score becomes 0, an empty name becomes "---", and on any
    /// exception the values already in memory are kept.
    /// </summary>
    private void LoadHigh()
    {
        try
        {
            var s = AppSettingsStore.Load();
            highScore = s.GameHighScore ?? 0;
            highName = string.IsNullOrEmpty(s.GameHighName) ? "---" : s.GameHighName!;
        }
        catch { }
    }

    /// <summary>
    /// Moves the cursor right through positions 0 and 1; at position 2 the same action confirms the
    /// name.
    /// </summary>
    private void Advance()
    {
        if (namePos < 2) namePos++;
        else ConfirmName();
        surf.InvalidateVisual();
    }

    /// <summary>
    /// Moves the cursor left, stopping at 0.
    /// </summary>
    private void BackName()
    {
        if (namePos > 0) namePos--;
        surf.InvalidateVisual();
    }

    /// <summary>
    /// Steps the current character through NameAlphabet with wraparound; adding Length keeps the
    /// modulo non-negative, e.g. 'A' (index 0) with d = -1 gives (0 - 1 + 36) % 36 = 35, the last
    /// character.
    /// </summary>
    private void CycleChar(int d)
    {
        int i = NameAlphabet.IndexOf(nameChars[namePos]);
        nameChars[namePos] = NameAlphabet[(i + d + NameAlphabet.Length) % NameAlphabet.Length];
        surf.InvalidateVisual();
    }

    /// <summary>
    /// Does nothing unless a record is being entered, so Stop can call it every time. It stores the
    /// truncated score and the initials, then saves them; a failed save keeps the new record in
    /// memory only.
    /// </summary>
    private void ConfirmName()
    {
        if (!entering) return;
        entering = false;
        // score still holds the finished game's value here because only Start resets it.
        highScore = (int)score;
        highName = new string(nameChars);
        try
        {
            var s = AppSettingsStore.Load();
            s.GameHighScore = highScore;
            s.GameHighName = highName;
            AppSettingsStore.Save(s);
        }
        catch { }
        UpdateButtons();
        surf.InvalidateVisual();
    }

    /// <summary>
    /// Maps a key to a name-editing action and returns true if the key was used. A–Z and both digit
    /// rows are contiguous in the Key enum, so e.g. Key.C - Key.A = 2 gives 'C'; a typed character
    /// is written and the cursor moves on.
    /// </summary>
    private bool HandleNameKey(KeyEventArgs e)
    {
        // Lettere e numeri col tastierino: scrivi e va avanti da sola.
        char? typed = null;
        if (e.Key >= Key.A && e.Key <= Key.Z) typed = (char)('A' + (e.Key - Key.A));
        else if (e.Key >= Key.D0 && e.Key <= Key.D9) typed = (char)('0' + (e.Key - Key.D0));
        else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) typed = (char)('0' + (e.Key - Key.NumPad0));
        if (typed != null)
        {
            nameChars[namePos] = typed.Value;
            Advance();
            return true;
        }
        switch (e.Key)
        {
            case Key.Enter:
                ConfirmName();
                return true;
            case Key.Back:
                BackName();
                return true;
            case Key.Up:
                CycleChar(1);
                return true;
            case Key.Down:
                CycleChar(-1);
                return true;
            case Key.Left:
                BackName();
                return true;
            case Key.Right:
                Advance();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Window-level preview handler, so keys work even though the game holds no keyboard focus;
    /// keys whose source is a TextBox are left alone. During name entry it edits the name; in
    /// Playing or Banner, Esc pauses and B, L and O jump to boss, next level or bonus.
    /// </summary>
    private void OnWindowKey(object sender, KeyEventArgs e)
    {
        if (st == St.Over && entering && e.OriginalSource is not TextBox)
        {
            if (HandleNameKey(e)) e.Handled = true;
            return;
        }
        // Idle and Over without name entry ignore keys, so the window keeps its normal shortcuts.
        if (st != St.Playing && st != St.Banner) return;
        if (e.OriginalSource is TextBox) return;
        if (e.Key == Key.Escape)
        {
            // Esc mette in pausa; per riprendere serve il click.
            if (!waitClick) { EnterPause(lastInside); e.Handled = true; }
            return;
        }
        switch (e.Key)
        {
            // objs is cleared before each jump so tiles and bullets of the old phase do not carry
            // over; st is set to Playing so a running Banner is cut short.
            case Key.B: objs.Clear(); inBonus = false; panels.Clear(); StartBoss(); st = St.Playing; break;
            // The Banner normally does level++ and StartLevel; this key does the same at once.
            case Key.L: objs.Clear(); level++; StartLevel(); st = St.Playing; break;
            case Key.O: objs.Clear(); StartBonus(); st = St.Playing; break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Focusable is false so clicking a button does not take keyboard focus away from the window.
    /// </summary>
    private Button MakeButton(string text, Thickness margin)
    {
        return new Button
        {
            Content = LanguageManager.T(text),
            FontSize = 11,
            Padding = new Thickness(12, 3, 12, 3),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin,
            Focusable = false,
            MinWidth = 70,
            Height = 26
        };
    }

    // Il pannello attiva il gioco con la nostra icona selezionata.
    public bool Armed
    {
        // Armed is read straight from Visibility, so the setter's early return also covers
        // external visibility changes.
        get => Visibility == Visibility.Visible;
        set
        {
            // Disarming is ignored while a game started through PlayNow is running; otherwise
            // disarming stops the game before hiding.
            if (value == Armed) return;
            // Lo sgancio non spegne da solo un gioco lanciato dal menu.
            if (!value && forced && st != St.Idle) return;
            if (!value) Stop();
            Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            UpdateButtons();
        }
    }

    /// <summary>
    /// True in Playing, Banner and Over alike; only Idle counts as not playing.
    /// </summary>
    public bool IsPlaying => st != St.Idle;

    // Esce dal gioco e si spegne, anche lanciato dal menu (il quadratino lo
    // deseleziona via Stopped, perche' il pannello non torna Armed).
    public void Quit()
    {
        // Nothing to leave when idle and not forced. forced is cleared before Stop, so Stop does
        // not raise Stopped itself and this method raises it exactly once.
        if (st == St.Idle && !forced) return;
        bool gameMode = forced;
        forced = false;
        Stop();
        Visibility = Visibility.Collapsed;
        if (gameMode) Stopped?.Invoke();
    }

    // Sopra il contenuto, a gioco fermo, niente fondo: i click passano sotto.
    public bool OverContent
    {
        // While idle, a null background makes the Grid transparent to hit-testing, so clicks reach
        // the content below; with a running game it keeps its Transparent background and its
        // clicks.
        get => overContent;
        set
        {
            if (overContent == value) return;
            overContent = value;
            Background = value && st == St.Idle ? null : Brushes.Transparent;
            UpdateButtons();
        }
    }

    // Dal menu: gioca subito, a schermo intero e in pausa, come se fosse armato.
    public void PlayNow()
    {
        // forced is set before Start so the game survives later Armed changes. The game then opens
        // paused at the surface centre, so the first click on the cat starts play.
        forced = true;
        Visibility = Visibility.Visible;
        Background = Brushes.Transparent;
        Start();
        // W and H fall back to 1 before layout, so an unlaid-out surface puts the pause point at
        // (0.5, 0.5).
        var c = new Point(W / 2, H / 2);
        lastInside = c;
        EnterPause(c);
    }

    public event Action? Stopped;

    /// <summary>
    /// Refreshes the button texts through LanguageManager on every call, then shows Play only when
    /// idle with the pointer over the control or OverContent set, and Rigioca only on the Over
    /// screen once name entry is finished.
    /// </summary>
    private void UpdateButtons()
    {
        playBtn.Content = LanguageManager.T("Gioca");
        retryBtn.Content = LanguageManager.T("Rigioca");
        playBtn.Visibility = st == St.Idle && (IsMouseOver || overContent) ? Visibility.Visible : Visibility.Collapsed;
        retryBtn.Visibility = st == St.Over && !entering ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Icon and text colour: black on the light theme, white on the dark one.
    /// </summary>
    private static Color Fg(bool light) => light ? Colors.Black : Colors.White;

    private static Color Bg(bool light) =>
        light ? Color.FromRgb(214, 214, 214) : Color.FromRgb(44, 44, 44); // come il fondo del nostro pannello

    /// <summary>
    /// Rebuilds the tile icon set only when it is empty or the theme changed since the last build.
    /// Each source has its own try, so one failing source drops only its own icon.
    /// </summary>
    private void BuildIcons()
    {
        // Al cambio tema le icone ricalcolano i colori.
        bool light = ThemeManager.IsLight;
        if (icons.Count > 0 && iconsLight == light) return;
        icons.Clear();
        folderIcon = null;
        iconsLight = light;
        var fg = Fg(light);
        try
        {
            folderIcon = Tint(IconCache.GetIcon("", directory: true, open: false), fg);
        }
        catch { }
        // Each extension becomes a drawn document icon with the extension as its label (see
        // MakeDoc).
        string[] exts = { ".jpg", ".png", ".gif", ".pdf", ".zip", ".mp3", ".mp4", ".docx", ".xlsx", ".txt",
            ".html", ".css", ".js", ".json", ".csv", ".php", ".psd", ".svg", ".webp", ".md" };
        foreach (var ext in exts)
        {
            try { icons.Add(MakeDoc(ext, light)); } catch { }
        }
        try
        {
            var drive = IconCache.GetDriveIcon(@"C:\");
            if (drive != null) icons.Add(Tint(drive, fg));
        }
        catch { }
        // Not tinted, unlike the other loaded icons; it is used as found.
        var tools = Application.Current.TryFindResource("ToolsIconSource") as ImageSource;
        if (tools != null) icons.Add(tools);
        try
        {
            var icoImg = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/icona.ico", UriKind.Absolute));
            icons.Add(Tint(icoImg, fg));
        }
        catch { }
        // The upload icon is listed twice, so random picks draw it about twice as often as the
        // download one.
        icons.Add(MakeFtpIcon(true, light));
        icons.Add(MakeFtpIcon(false, light));
        icons.Add(MakeFtpIcon(true, light));
        // Spawns index icons[rnd.Next(icons.Count)], which needs at least one entry.
        if (icons.Count == 0) icons.Add(MakeDoc(".txt", light));
    }

    /// <summary>
    /// Recolours any bitmap to one flat colour while keeping its shape: after converting to Bgra32,
    /// every pixel's RGB is replaced by the colour scaled by that pixel's alpha, and the buffer is
    /// rebuilt as premultiplied Pbgra32. Example: alpha 128 and blue 255 store 255 × 128 / 255 =
    /// 128. The cast to BitmapSource throws for other image types, and every caller wraps Tint in
    /// try.
    /// </summary>
    private static ImageSource Tint(ImageSource src, Color c)
    {
        // Le icone di sistema (es. hard disk) sono a piu' colori: il
        // tutto-nero confonderebbe il bersaglio. Tengo l'alpha, coloro l'RGB.
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            (System.Windows.Media.Imaging.BitmapSource)src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // Four bytes per pixel in Bgra32, so each row is w × 4 bytes with no padding.
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        int stride = w * 4;
        var px = new byte[stride * h];
        bgra.CopyPixels(px, stride, 0);
        for (int i = 0; i < px.Length; i += 4)
        {
            int a = px[i + 3];
            px[i] = (byte)(c.B * a / 255); // formato premoltiplicato di Pbgra32
            px[i + 1] = (byte)(c.G * a / 255);
            px[i + 2] = (byte)(c.R * a / 255);
        }
        var outImg = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32, null, px, stride);
        outImg.Freeze();
        return outImg;
    }

    /// <summary>
    /// Draws a 96×96 DIP page with a folded top-right corner in the foreground colour, the fold in
    /// the background colour, and the label in the background colour at 60% of the page height. The
    /// label starts at 32.64 and shrinks to fit 88% of the page width: cw = 65.28 × 0.88 ≈ 57.4, so
    /// a label 80 wide is redrawn at 32.64 × 57.4 / 80 ≈ 23.4.
    /// </summary>
    private static ImageSource MakeDoc(string ext, bool light)
    {
        var fg = new SolidColorBrush(Fg(light));
        var bg = new SolidColorBrush(Bg(light));
        string label = ext.TrimStart('.').ToUpperInvariant();
        FormattedText Make(double size) => new(label, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.Bold, FontStretches.Normal), size, bg, 1);

        // Documento verticale con l'angolo in alto a destra piegato.
        const double x0 = 15.36, x1 = 80.64, y0 = 3.84, y1 = 92.16, fold = 24.96;

        // Drawn on a DrawingVisual and baked into a frozen bitmap, so every tile draw is a single
        // image draw.
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var doc = new StreamGeometry();
            using (var d = doc.Open())
            {
                d.BeginFigure(new Point(x0, y0), true, true);
                d.LineTo(new Point(x1 - fold, y0), true, false);
                d.LineTo(new Point(x1, y0 + fold), true, false);
                d.LineTo(new Point(x1, y1), true, false);
                d.LineTo(new Point(x0, y1), true, false);
            }
            doc.Freeze();
            dc.DrawGeometry(fg, null, doc);
            var flap = new StreamGeometry();
            using (var d = flap.Open())
            {
                d.BeginFigure(new Point(x1 - fold, y0), true, true);
                d.LineTo(new Point(x1 - fold, y0 + fold), true, false);
                d.LineTo(new Point(x1, y0 + fold), true, false);
            }
            flap.Freeze();
            dc.DrawGeometry(bg, null, flap);
            // The text may fill at most 88% of the page width.
            double cw = (x1 - x0) * 0.88;
            const double ch = 32.64;
            double size = ch;
            var ft = Make(size);
            if (ft.Width > cw) { size *= cw / ft.Width; ft = Make(size); }
            dc.DrawText(ft,
                new Point((x0 + x1) / 2 - ft.Width / 2, y0 + (y1 - y0) * 0.6 - ft.Height / 2));
        }
        // 96×96 pixels at 96 DPI, matching the 96-DIP coordinates used above one to one.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(96, 96, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    // Icona di trasferimento in pieno, di verso opposto per il carico.
    private static ImageSource MakeFtpIcon(bool up, bool light)
    {
        // Two rounded boxes, each with a dot and a line in the background colour, with a filled
        // arrow across the lower half: pointing up (tip at y 52) when up is true, down (tip at y
        // 95) otherwise. The arrow is outlined in the background colour so it stays visible where
        // it overlaps the boxes.
        var fg = new SolidColorBrush(Fg(light));
        var bg = new SolidColorBrush(Bg(light));
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRoundedRectangle(fg, null, new Rect(10, 6, 76, 32), 6, 6);
            dc.DrawRoundedRectangle(fg, null, new Rect(10, 42, 76, 32), 6, 6);
            dc.DrawEllipse(bg, null, new Point(24, 22), 4, 4);
            dc.DrawEllipse(bg, null, new Point(24, 58), 4, 4);
            var line = new Pen(bg, 3);
            dc.DrawLine(line, new Point(38, 22), new Point(74, 22));
            dc.DrawLine(line, new Point(38, 58), new Point(74, 58));
            var arr = new StreamGeometry();
            using (var s = arr.Open())
            {
                if (up)
                {
                    s.BeginFigure(new Point(48, 52), true, true);
                    s.LineTo(new Point(74, 80), true, false);
                    s.LineTo(new Point(58, 80), true, false);
                    s.LineTo(new Point(58, 95), true, false);
                    s.LineTo(new Point(38, 95), true, false);
                    s.LineTo(new Point(38, 80), true, false);
                    s.LineTo(new Point(22, 80), true, false);
                }
                else
                {
                    s.BeginFigure(new Point(48, 95), true, true);
                    s.LineTo(new Point(74, 67), true, false);
                    s.LineTo(new Point(58, 67), true, false);
                    s.LineTo(new Point(58, 52), true, false);
                    s.LineTo(new Point(38, 52), true, false);
                    s.LineTo(new Point(38, 67), true, false);
                    s.LineTo(new Point(22, 67), true, false);
                }
            }
            arr.Freeze();
            dc.DrawGeometry(fg, new Pen(bg, 3), arr);
        }
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(96, 96, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Resets every per-game field and begins level 1 in Playing. level is set before StartLevel
    /// because StartLevel reads it for row count and belts, and icons are built before any spawn
    /// indexes them.
    /// </summary>
    private void Start()
    {
        LoadHigh();
        waitClick = false;
        jumpT = -1;
        jumpCool = 0;
        entering = false;
        // The starting pointer position becomes the pause point if the pointer is already outside.
        lastInside = MousePos();
        BuildIcons();
        objs.Clear();
        score = 0; level = 1;
        StartLevel();
        st = St.Playing;
        Cursor = Cursors.None;
        Background = Brushes.Transparent; // sopra le icone non serve piu' la tinta opaca
        UpdateButtons();
        if (!running)
        {
            running = true;
            // Rendering fires once per composited frame, which drives OnFrame.
            CompositionTarget.Rendering += OnFrame;
        }

        // The clock restarts with lastT at 0 so the first dt measures from now, not from an
        // earlier game.
        clock.Restart();
        lastT = 0;
        surf.InvalidateVisual();
    }

    /// <summary>
    /// Ends any game and returns to Idle. ConfirmName runs first, while entering is still true, so
    /// a record being entered is saved even when the player leaves mid-entry.
    /// </summary>
    private void Stop()
    {
        ConfirmName();
        waitClick = false;
        jumpT = -1;
        jumpCool = 0;
        entering = false;
        if (running)
        {
            running = false;
            CompositionTarget.Rendering -= OnFrame;
        }

        clock.Stop();
        objs.Clear();
        st = St.Idle;
        Cursor = null;
        // With OverContent set, idle goes back to a null background so clicks pass through again.
        Background = overContent ? null : Brushes.Transparent; // a fine gioco niente tinta
        UpdateButtons();
        surf.InvalidateVisual();
        // Stopped is raised only for PlayNow games, and forced is cleared so it is raised once.
        if (forced)
        {
            forced = false;
            Stopped?.Invoke();
        }
    }

    /// <summary>
    /// Freezes the game in Over at the current pointer; OnFrame keeps repainting but no longer
    /// calls Step. Name entry opens only when the truncated score is strictly higher than the
    /// record.
    /// </summary>
    private void GameOver(Panel? missed = null)
    {
        overAt = MousePos(); // dove e' morto
        overPanel = missed;
        st = St.Over;
        entering = (int)score > highScore;
        namePos = 0;
        nameChars[0] = nameChars[1] = nameChars[2] = 'A';
        Cursor = null;
        UpdateButtons();
    }

    /// <summary>
    /// Resets phase state for the current level and picks which rows will be belts. The row-count
    /// estimate is 20 s of top speed divided by RowGap: with MinDim 500 at level 1, 20 × 500 ×
    /// 0.568 × 1 × 0.95 / 80 ≈ 67 rows.
    /// </summary>
    private void StartLevel()
    {
        // objs si svuota altrove: chiamarlo qui cancellava anche i boss appena nati.
        inBoss = false;
        bosses.Clear();
        inBonus = false;
        panels.Clear();
        levelTime = 0;
        travel = 0;
        rowIdx = 0;
        nextGap = 0;
        zdir = 1;
        beltCount = 0;
        pendingSwitch = false;
        beltRows.Clear();
        // The speed factor is 1.12^(level-1) capped at BossEntry's value 2.5, the same cap Speed
        // uses; the cap is reached at level 10 (1.12^9 ≈ 2.77).
        int rowsCount = (int)(20 * MinDim * 0.568 * Math.Min(Math.Pow(1.12, level - 1), BossEntry) * 0.95 / RowGap);
        // Belt count grows by one per level, from 2 at level 1 up to 8.
        int belts = Math.Min(level + 1, 8);
        // Up to 400 random tries place belt rows at indices from 5 to rowsCount-4, each at least 5
        // rows from the others; rowsCount > 12 keeps the rnd.Next range valid.
        for (int tryN = 0; tryN < 400 && !IsBoss && beltRows.Count < belts && rowsCount > 12; tryN++)
        {
            int r = rnd.Next(5, rowsCount - 3);
            bool clear = true;
            foreach (var other in beltRows)
                if (Math.Abs(other - r) < 5) clear = false;
            if (clear) beltRows.Add(r);
        }

        // The first row's gap starts at the middle of the lateral axis.
        corridor = Lateral / 2;
        invuln = 1.0;
    }

    private int PathNo => level;
    /// <summary>
    /// Scroll direction changes every level: level 1 down (0), 2 left (1), 3 up (2), 4 right (3), 5
    /// down again.
    /// </summary>
    private int Dir => (PathNo - 1) % 4;         // a ogni livello, verso cambiato
    /// <summary>
    /// The row pattern shifts by one every four levels: levels 1–4 give patterns 0,1,2,3, levels
    /// 5–8 give 1,2,3,0, level 9 starts at 2.
    /// </summary>
    private int Pattern => (PathNo - 1 + (PathNo - 1) / 4) % 4; // un pattern nuovo a ogni ciclo

    /// <summary>
    /// At least 1, so sizes and divisions stay valid before the surface is laid out.
    /// </summary>
    private double W => Math.Max(1, surf.ActualWidth);
    private double H => Math.Max(1, surf.ActualHeight);
    private double MinDim => Math.Min(W, H);
    /// <summary>
    /// Length of the axis across the scroll: width when the scroll is vertical (Dir 0 or 2), height
    /// when it is horizontal.
    /// </summary>
    private double Lateral => Dir % 2 == 0 ? W : H;

    /// <summary>
    /// MinDim 500 gives 42.5, clamped to 26; MinDim 200 gives 17, clamped to 18.
    /// </summary>
    private double PlayerSize => Math.Clamp(MinDim * 0.085, 18, 26);

    /// <summary>
    /// With PlayerSize 26 the cat is 18.2 DIPs and its hit radius (PlayerR, 0.44 × CatSize) about
    /// 8.
    /// </summary>
    private double CatSize => PlayerSize * 0.7;

    // Raggio di hit proporzionale al gatto, non all'antialiasing del perimetro.
    private double PlayerR => CatSize * 0.44;

    // Distanza fra le righe di tegole, realistica rispetto al gatto.
    private double RowGap => MinDim * 0.16;

    // Velocita' crescente con il livello, poi si ferma a velocita' costante.
    private double Speed
    {
        get
        {
            // With MinDim 500 at level 1 the top speed is 284 px/s; the row phase starts at 60% of
            // it (170.4) and reaches full speed linearly after 6 s.
            double vmax = MinDim * 0.568 * Math.Min(Math.Pow(1.12, level - 1), BossEntry);
            double ramp = Math.Min(1.0, levelTime / 6.0);
            return vmax * (0.6 + 0.4 * ramp);
        }
    }

    /// <summary>
    /// The gap is 3.4 PlayerSize at level 1, 0.1 narrower per level, down to 3.0 from level 5; with
    /// PlayerSize 26 that is 88.4 to 78.
    /// </summary>
    private double GapWidth => Math.Max(3.4 - 0.1 * (level - 1), 3.0) * PlayerSize;

    /// <summary>
    /// Distance beyond the leading edge where new rows appear; MinDim 500 gives 45 + 9.6 + 6 =
    /// 60.6.
    /// </summary>
    private double AnchorOut => MinDim * 0.09 + RowGap * 0.12 + 6;

    // Slalom: ogni riga si sposta del massimo di quando il gatto attraversa
    // una riga intera, cosi' non si inventa un passaggio irraggiungibile.
    private double MaxStep => RowGap * Math.Min(0.4 + 0.02 * (level - 1), 0.5);

    /// <summary>
    /// Per-frame driver. dt is capped at 0.05 s, so a long stall between frames moves objects as if
    /// only one short frame had passed. In Idle and Over it only repaints.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        double t = clock.Elapsed.TotalSeconds;
        double dt = Math.Min(0.05, t - lastT);
        lastT = t;
        if (st == St.Idle || st == St.Over)
        {
            surf.InvalidateVisual();
            return;
        }

        Step(dt);
        surf.InvalidateVisual();
    }

    /// <summary>
    /// Advances one frame in a fixed order: pause check, timers and jump, Banner countdown,
    /// scrolling and cleanup, then one phase branch (bonus, boss, row spawning or boss start), and
    /// collision last.
    /// </summary>
    private void Step(double dt)
    {
        // Uscito dalla pagina il mouse non segna piu' l'avanzamento: pausa.
        // Anche la fase di salto: il tempo si ferma come a pausa.
        if (!waitClick && !IsMouseOver) EnterPause(lastInside);
        paused = waitClick;
        if (paused) return;
        // Updated only while running, so the pause point is never a position taken during a pause.
        lastInside = MousePos();

        // It can go below zero; only whether it is positive matters.
        if (invuln > 0) invuln -= dt;
        // Il salto procede in tempo reale: il gatto resta li' dov'e'.
        if (jumpT >= 0)
        {
            // The jump runs for JumpSeconds, then the cooldown starts; HitAt is skipped for the
            // whole jump.
            jumpT += dt;
            if (jumpT >= JumpSeconds)
            {
                jumpT = -1;
                jumpCool = JumpCooldown;
            }
        }
        else if (jumpCool > 0)
        {
            jumpCool -= dt;
        }

        // The Banner lasts 2.2 s, then the level goes up and rows start again; the early return
        // freezes all objects and skips collision meanwhile.
        if (st == St.Banner)
        {
            bannerTime -= dt;
            if (bannerTime <= 0)
            {
                level++;
                StartLevel();
                st = St.Playing;
            }

            return;
        }

        levelTime += dt;
        // Points per second grow with the level: 12 at level 1, 20 at level 5.
        score += dt * (10 + 2 * level); // i punti salgono col tempo di gioco

        // Solo il playfield avanza: gli anchor sono fuori schermo e vengono
        // mossi lateralmente dallo slalom.
        double adv = Speed * dt;
        double sgx = 0, sgy = 0;
        switch (Dir)
        {
            case 0:
                sgy = adv;
                break; // verso il basso
            case 1:
                sgx = -adv;
                break; // verso sinistra
            case 2:
                sgy = -adv;
                break; // verso l'alto
            default:
                sgx = adv;
                break; // verso destra
        }

        foreach (var o in objs)
        {
            // Bullets ignore scroll, spin and slide and move only by their own velocity.
            if (o.Kind == 4)
            {
                // Proiettile: viaggia dritto, niente avanzamento ne' slalom.
                o.X += o.Vx * dt;
                o.Y += o.Vy * dt;
                continue;
            }

            o.X += sgx;
            o.Y += sgy;
            o.Ang += o.Spin * dt;
            // Belt tiles also slide across the scroll and wrap inside [LMin, LMax]. Example: lo
            // -62, hi 562 (range 624), X 565 becomes -59.
            if (o.Vel != 0)
            {
                double lrange = o.LMax - o.LMin;
                if (Dir % 2 == 0)
                {
                    o.X += o.Vel * dt;
                    if (o.X > o.LMax) o.X -= lrange;
                    else if (o.X < o.LMin) o.X += lrange;
                }
                else
                {
                    o.Y += o.Vel * dt;
                    if (o.Y > o.LMax) o.Y -= lrange;
                    else if (o.Y < o.LMin) o.Y += lrange;
                }
            }
        }

        // Bullets are dropped 40 DIPs outside any edge; tiles only once they are fully past the
        // trailing edge for the current direction.
        objs.RemoveAll(o =>
            o.Kind == 4 ? (o.X < -40 || o.X > W + 40 || o.Y < -40 || o.Y > H + 40) :
            Dir switch
            {
                0 => o.Y - o.R > H + 2, // scende: esce dal basso
                1 => o.X + o.R < -2, // va a sinistra: esce da sinistra
                2 => o.Y + o.R < -2, // sale: esce dall'alto
                _ => o.X - o.R > W + 2 // va a destra: esce da destra
            });

        // Exactly one phase runs per frame: bonus first, then boss, then row spawning between 1 s
        // and LevelSeconds, and finally the boss start once the last row has left the screen.
        if (inBonus)
        {
            BonusStep(dt);
        }
        else if (IsBoss)
        {
            BossStep(dt);
            // After BossSeconds the bosses stop firing, and the bonus begins only once every
            // bullet has left the screen.
            if (levelTime >= BossSeconds && objs.Count == 0) StartBonus();
        }
        else if (levelTime < LevelSeconds && levelTime > 1.0)
        {
            // Parte un secondo dopo l'inizio del livello
            travel += adv;
            if (travel >= nextGap)
            {
                // The overshoot is carried into the next gap so spacing does not drift with frame
                // length.
                travel -= nextGap;
                // rowIdx is incremented inside SpawnRow and SpawnBelt, so the beltRows test and
                // the % 3 test below already refer to the next row.
                bool belt = beltRows.Contains(rowIdx);
                if (belt) SpawnBelt();
                else SpawnRow();
                // The gap is 2.6 RowGap around belts. In Pattern 3, before a row that jumps it is
                // the larger of 2.2 RowGap and the scroll covered in 0.585 × Lateral / 300 s; e.g.
                // Lateral 500 and Speed 284 give 0.975 s × 284 ≈ 277.
                nextGap = belt || beltRows.Contains(rowIdx) ? RowGap * 2.6 :
                    Pattern == 3 && rowIdx % 3 == 0 ? Math.Max(RowGap * 2.2, 0.585 * Lateral / 300.0 * Speed) : RowGap;
                // I livelli a corsia cambiano lato; la sinusoide e il salto fuori schermo no
                pendingSwitch = !belt && rowIdx >= 4 && Pattern != 1 && Pattern != 3 && !beltRows.Contains(rowIdx) && rnd.NextDouble() < 0.12;
                // The gap before a flip is at least the scroll covered in 1.3 × (Lateral -
                // GapWidth) / 300 s; e.g. Lateral 500, gap 88.4 and Speed 284 give about 1.78 s,
                // or 506 DIPs.
                if (pendingSwitch) nextGap = Math.Max(nextGap, 1.3 * (Lateral - GapWidth) / 300.0 * Speed);
            }
        }
        else if (levelTime >= LevelSeconds && objs.Count == 0)
        {
            StartBoss();
        }

        // Collision is checked last, against this frame's positions, and is skipped while
        // invulnerable or in the air.
        if (invuln <= 0 && jumpT < 0 && Hit())
            GameOver();
    }

    private Point MousePos()
    {
        // Clamped to the surface, so the cat and all hit tests stay on screen even when the
        // pointer is outside.
        var p = Mouse.GetPosition(surf);
        return new Point(Math.Clamp(p.X, 0, W), Math.Clamp(p.Y, 0, H));
    }

    private bool Hit() { return HitAt(MousePos(), PlayerR); }

    /// <summary>
    /// Tests a circle of radius r against the visible bosses, then against every object. Rotated
    /// tiles use a circle-versus-box test in the tile's own frame: the point is rotated by -Ang and
    /// its overshoot beyond the half-extents is measured. Example: Hw = Hh = 10, local (13,0) gives
    /// ex = 3, and 9 &lt; 8² counts as a hit.
    /// </summary>
    private bool HitAt(Point p, double r)
    {
        // I boss si colpiscono solo a pieno schermo, non durante l'avviso.
        if (IsBoss && levelTime >= BossIntro && levelTime < BossSeconds && st != St.Banner)
            foreach (var b in bosses)
            {
                // Same window as the boss drawing in Draw: from BossIntro to BossSeconds, outside
                // the Banner.
                var bp = BossPos(b);
                double bdx = p.X - bp.X, bdy = p.Y - bp.Y;
                double brr = BossHitR(b) + r;
                if (bdx * bdx + bdy * bdy < brr * brr) return true;
            }
        foreach (var o in objs)
        {
            double dx = p.X - o.X, dy = p.Y - o.Y;
            if (o.Kind == 1 || o.Kind == 3)
            {
                // Rettangolo ruotato: porto il punto nel suo sistema di riferimento.
                double cos = Math.Cos(-o.Ang), sin = Math.Sin(-o.Ang);
                double lx = dx * cos - dy * sin, ly = dx * sin + dy * cos;
                double ex = Math.Max(Math.Abs(lx) - o.Hw, 0), ey = Math.Max(Math.Abs(ly) - o.Hh, 0);
                if (ex * ex + ey * ey < r * r) return true;
            }
            else
            {
                // Kind 2 uses only 62% of its radius; other round kinds, bullets included, use the
                // full radius.
                double hitR = (o.Kind == 2 ? o.R * 0.62 : o.R) + r;
                if (dx * dx + dy * dy < hitR * hitR) return true;
            }
        }
        return false;
    }

    // Bonus: cerchi che spuntano e arrivano veloci, il gatto deve starci dentro.
    private void StartBonus()
    {
        // Starts the bonus from a clean state: no bosses, tiles, bullets or jumps (jumps stay
        // blocked during the bonus), the first circle after 0.6 s, and one second of
        // invulnerability.
        inBoss = false;
        bosses.Clear();
        objs.Clear();
        panels.Clear();
        jumpT = -1;
        jumpCool = 0;
        inBonus = true;
        levelTime = 0;
        bonusSpawn = 0.6;
        bonusSpawned = 0;
        invuln = 1.0;
    }

    private void BonusStep(double dt)
    {
        // Circles spawn every 2 s until 8 s and every 1 s after, up to 16 s: roughly at 0.6, 2.6,
        // 4.6, 6.6, then 8.6 to 15.6, about twelve in all.
        bonusSpawn -= dt;
        if (levelTime < BonusSpawnUntil && bonusSpawn <= 0)
        {
            double interval = levelTime < BonusSlowUntil ? 2.0 : 1.0; // poi accelera
            SpawnPanel(interval);
            bonusSpawn += interval;
        }

        // T reaches 1 after BonusTravel (3 s), the moment the circle is checked.
        foreach (var p in panels) p.T += dt / BonusTravel;
        // Un colpo per volta: il processo si ferma al primo morto.
        for (int i = 0; i < panels.Count; i++)
        {
            var p = panels[i];
            // At arrival the pointer must be within R of the circle centre; the first miss ends
            // the game with that circle shown, and each passed circle is worth 50 points and is
            // checked only once.
            if (!p.Passed && p.T >= 1.0)
            {
                var m = MousePos();
                double dx = m.X - p.Hx, dy = m.Y - p.Hy;
                if (dx * dx + dy * dy > p.R * p.R) { GameOver(p); return; }
                p.Passed = true;
                score += 50;
            }

            // The index steps back after RemoveAt so the element shifted into slot i is not
            // skipped.
            if (p.T >= BonusEndT) panels.RemoveAt(i--);
        }

        // The bonus ends only after spawning has stopped and the last circle has faded, about 19 s
        // in; a 2.2 s Banner then leads to the next level.
        if (levelTime >= BonusSpawnUntil && panels.Count == 0)
        {
            inBonus = false;
            st = St.Banner;
            bannerTime = 2.2;
        }
    }

    /// <summary>
    /// Places a new circle within reach of the previous one. Its radius shrinks from 5 to 1.56
    /// PlayerSize over the first 11 spawns, capped at 0.32 MinDim: PlayerSize 26 and MinDim 500
    /// give 130 first and 40.56 from the twelfth.
    /// </summary>
    private void SpawnPanel(double interval)
    {
        double prog = Math.Min(1.0, bonusSpawned / 11.0);
        // Parte piu' grande e cala.
        double maxSize = Math.Min(PlayerSize * (5.0 + (1.56 - 5.0) * prog), MinDim * 0.32);
        // The margin keeps the whole circle on screen, never beyond half the shorter side.
        double margin = Math.Min(maxSize + 6, MinDim / 2 - 1);
        // Reach allowed from the previous centre: 400 DIPs at the 2 s interval, 200 at the 1 s
        // interval.
        double maxDist = 200 * interval;
        double hx = W / 2, hy = H / 2;
        // Up to 60 random centres are tried; when none is close enough, the last one drawn is
        // kept.
        for (int t = 0; t < 60; t++)
        {
            hx = margin + rnd.NextDouble() * Math.Max(1, W - 2 * margin);
            hy = margin + rnd.NextDouble() * Math.Max(1, H - 2 * margin);
            if (bonusSpawned == 0 ||
                Math.Sqrt((hx - lastHole.X) * (hx - lastHole.X) + (hy - lastHole.Y) * (hy - lastHole.Y)) <= maxDist) break;
        }

        lastHole = new Point(hx, hy);
        bonusSpawned++;
        panels.Add(new Panel { T = 0, Hx = hx, Hy = hy, R = maxSize });
    }

    /// <summary>
    /// Draws each circle as a screen-wide cover with its hole cut out, oldest circles last so they
    /// lie on top. A scale going from 6 at T = 0 to 1 at T = 1 shrinks the hole and pulls it toward
    /// the screen centre by 1/scale; after arrival the scale keeps falling to its 0.15 floor, so
    /// the hole swells while it fades.
    /// </summary>
    private void DrawPanels(DrawingContext dc, Size sz, bool light)
    {
        double cx = sz.Width / 2, cy = sz.Height / 2;
        byte scrim = 242;
        byte fin = (byte)(light ? 154 : 176); // il colore resta meno visibile
        var outer = new RectangleGeometry(new Rect(0, 0, sz.Width, sz.Height));
        var fg = Fg(light);
        foreach (var p in panels.OrderBy(q => q.T))
        {
            double pt = p.T;
            // Arrivo verso il punto dove resta (a 1.0): parte piu' larga e
            // scende veloce, sempre sopra il fondo.
            double scale = Math.Max(0.15, 6.0 + (1.0 - 6.0) * pt);
            // Example: T = 0.5 gives scale 3.5, so the hole has about 0.29 of its final radius and
            // sits 0.29 of the way from the centre.
            double k = 1 / scale;
            // The ring stays fully opaque until arrival, then fades linearly to 0 at BonusEndT.
            double wash = pt <= 1.0 ? 1.0 : Math.Max(0, 1 - (pt - 1.0) / (BonusEndT - 1.0));
            // Before arrival the grey cover darkens from 242 toward 176 (dark theme) or 154 (light
            // theme) as T grows.
            byte fill = (byte)(scrim + (fin - scrim) * Math.Min(1, pt));
            double px = cx + (p.Hx - cx) * k, py = cy + (p.Hy - cy) * k;
            double pr = p.R * k;
            var inner = new EllipseGeometry(new Point(px, py), pr, pr);
            var compound = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);
            // After arrival the cover switches to the solid foreground colour, stays opaque until
            // T ≈ 1.067, then fades out by BonusEndT.
            var fillColor = pt < 1.0
                ? Color.FromArgb(120, fill, fill, fill)
                : Color.FromArgb((byte)(255 * (pt <= 1.0666666666666667 ? 1.0 : Math.Max(0, 1 - (pt - 1.0666666666666667) / (BonusEndT - 1.0666666666666667)))), fg.R, fg.G, fg.B);
            dc.DrawGeometry(new SolidColorBrush(fillColor), null, compound);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(255 * wash), fg.R, fg.G, fg.B)), 2), new Point(px, py), pr, pr);
        }
    }

    private bool IsBoss => inBoss;

    /// <summary>
    /// Boss strength follows the level, with 1 as the minimum.
    /// </summary>
    private int BossNo => Math.Max(1, level);
    private double BossSpeedFactor => 1.0 + 0.12 * (BossNo - 1);
    private double BossR => MinDim * 0.075;
    // Icona che diventa boss: lato del quadrato con l'hitbox circolare che la ingloba.
    private double BossIconSide => MinDim * 0.095;
    /// <summary>
    /// InitBoss gives each boss an icon whenever icons is not empty; the circle of radius BossR is
    /// used only when it has none.
    /// </summary>
    private double BossHitR(Boss b) => b.Img == null ? BossR : BossIconSide * 0.5;
    private double BulletR => Math.Max(3.5, MinDim * 0.02);
    /// <summary>
    /// At boss 1 with MinDim 500: 500 × 0.55 × 1.5 × 1.0 = 412.5 px/s. Each further boss adds 12%
    /// through BossSpeedFactor.
    /// </summary>
    private double StreamSpeed => MinDim * 0.55 * BossIntro * BossSpeedFactor;
    /// <summary>
    /// The same 1.5 factor as StreamSpeed: MinDim 500 at boss 1 gives 337.5 px/s, and centre bosses
    /// fire at 70% of it.
    /// </summary>
    private double RoseSpeed => MinDim * 0.45 * BossIntro * BossSpeedFactor; // velocita' unica per tutte le ondate al livello
    /// <summary>
    /// 10 bullets per ring at boss 1, two more per boss, at most 24 (from boss 8).
    /// </summary>
    private int RoseN => Math.Min(10 + 2 * (BossNo - 1), 24);
    /// <summary>
    /// 10 aimed shots per burst at boss 1, two more per boss, at most 20 (from boss 6).
    /// </summary>
    private int BurstN => Math.Min(10 + 2 * (BossNo - 1), 20);

    // I boss girano lungo l'inset dei margini dello schermo.
    private double BossInset(Boss b) => BossHitR(b) + 3;

    /// <summary>
    /// Perimeter of the rectangle inset by BossInset; e.g. W 800, H 500, MinDim 500 give inset
    /// 26.75 and 2 × (746.5 + 446.5) = 2386.
    /// </summary>
    private double BossPer(Boss b)
    {
        double ins = BossInset(b);
        return 2 * (Math.Max(1, W - 2 * ins) + Math.Max(1, H - 2 * ins));
    }

    /// <summary>
    /// Maps a boss to its screen point. Entry progress runs from BossIntro over BossEntry seconds
    /// with ease-out 1 - (1-p)²; p = 0.5 gives 0.75. Edge bosses take S clockwise from the top-left
    /// corner along the inset rectangle.
    /// </summary>
    private Point BossPos(Boss b)
    {
        double p = Math.Clamp((levelTime - BossIntro) / BossEntry, 0, 1);
        p = 1 - (1 - p) * (1 - p); // easing: parte forte, rallenta vicino al suo posto
        if (b.Center)
        {
            // Arriva al centro da un lato, poi oscilla in orizzontale.
            const double hold = 4.0, travel = 12.0;
            // Until 4 s a centre boss slides in horizontally from outside the chosen side to the
            // middle; after that it swings ±W/6 around the centre with a 12 s period.
            double r = BossIconSide;
            if (levelTime < hold)
            {
                double x0 = b.FromLeft ? -r : W + r;
                return new Point(x0 + (W / 2 - x0) * p, H / 2);
            }

            double tn = (levelTime - hold) / travel;
            return new Point(W / 2 + (W / 6) * Math.Sin(2 * Math.PI * tn), H / 2);
        }

        double ins = BossInset(b), ir = BossIconSide;
        double iw = Math.Max(1, W - 2 * ins), ih = Math.Max(1, H - 2 * ins);
        double per = 2 * (iw + ih);
        // Double modulo wraps negative S into the perimeter: S = -10 with per 2386 gives 2376.
        double s = ((b.S % per) + per) % per;
        // Before full entry the boss is pushed outward from its edge, by ins + 1.5 × BossIconSide
        // at p = 0 and by nothing at p = 1.
        double @out = (1 - p) * (ins + BossIconSide * BossIntro);
        if (s < iw) return new Point(ins + s, ins - @out);
        s -= iw;
        if (s < ih) return new Point(ins + iw + @out, ins + s);
        s -= ih;
        if (s < iw) return new Point(ins + iw - s, ins + ih + @out);
        s -= iw;
        return new Point(ins - @out, ins + ih - s);
    }

    /// <summary>
    /// The boss phase reuses levelTime from 0 and the level number as boss strength.
    /// </summary>
    private void StartBoss()
    {
        inBoss = true;
        levelTime = 0;
        invuln = 1.0;
        InitBoss();
    }

    /// <summary>
    /// Level 1 has one edge boss that streams and fires roses, level 2 one centre boss doing both;
    /// from level 3 odd levels pair a centre rose boss with an edge stream boss, even levels a
    /// centre stream boss with an edge rose boss.
    /// </summary>
    private void InitBoss()
    {
        bosses.Clear();
        if (BossNo == 1) bosses.Add(new Boss { Streams = true, Roses = true });
        else if (BossNo == 2) bosses.Add(new Boss { Center = true, Streams = true, Roses = true });
        else if (BossNo % 2 == 1) { bosses.Add(new Boss { Center = true, Roses = true }); bosses.Add(new Boss { Streams = true }); }
        else { bosses.Add(new Boss { Center = true, Streams = true }); bosses.Add(new Boss { Roses = true }); }
        int bi = 0;
        foreach (var b in bosses)
        {
            b.S = rnd.NextDouble() * BossPer(b);
            b.Dir = rnd.Next(2) == 0 ? 1 : -1; // senso del percorso
            b.Flip = 3 + rnd.NextDouble() * 3; // dopo quanto si rigira
            b.FromLeft = rnd.Next(2) == 0;
            // Countdowns begin only at BossShootAt (4 s), so the first stream shot comes 0.3 s
            // after that and a second boss's 0.3 s later.
            b.ShotT = BossIntro * 0.2 + BossIntro * 0.2 * bi; // prima i proiettili (anticipati)
            // The first ring, counted from 4 s, comes after 1.5–2.5 s for bosses that only fire
            // roses, after 3–5.5 s for bosses that also stream, and 0.8 s later for the second
            // boss.
            b.RoseT = (!b.Streams ? BossIntro + rnd.NextDouble() : 3.0 + rnd.NextDouble() * BossEntry)
                + 0.8 * bi; // le rose a scompensare
            if (icons.Count > 0) b.Img = icons[rnd.Next(icons.Count)]; // ogni boss ha la sua icona
            bi++;
        }
    }

    // Mira continua sul mouse.
    private Point AimPoint() => MousePos();

    private void BossStep(double dt)
    {
        // Bosses are stepped in list order and all add their bullets to objs.
        foreach (var b in bosses) BossStepOne(b, dt);
    }

    /// <summary>
    /// Bosses stay still and silent until 4 s. Edge bosses then run the perimeter at 0.35 MinDim ×
    /// (1 + 0.1 per boss) px/s and reverse every 3–7 s; adding per before % keeps S positive when
    /// moving backwards.
    /// </summary>
    private void BossStepOne(Boss b, double dt)
    {
        if (levelTime < BossShootAt) return;
        if (!b.Center)
        {
            double per = BossPer(b);
            b.S = (b.S + b.Dir * (MinDim * 0.35) * (1.0 + 0.1 * (BossNo - 1)) * dt + per) % per;
            // Ogni tanto gira: cambia anche il senso del percorso.
            b.Flip -= dt;
            if (b.Flip <= 0) { b.Dir = -b.Dir; b.Flip = 3 + rnd.NextDouble() * 4; }
        }
        // After BossSeconds the bosses stop firing, and Step starts the bonus once every bullet is
        // gone.
        if (levelTime >= BossSeconds) { b.Winding = false; return; }
        var bp = BossPos(b);
        if (b.Streams)
        {
            // Aimed bursts: a shot every 0.11 s at the current pointer; after BurstN shots there
            // is a 0.9 s pause, then the next burst fires at once. Boss 1 fires 10 shots over
            // about 1.1 s, then pauses.
            if (b.GapT > 0)
            {
                b.GapT -= dt;
            }
            else
            {
                b.ShotT -= dt;
                while (b.ShotT <= 0 && b.GapT <= 0)
                {
                    b.ShotT += ShotEvery;
                    var aim = AimPoint();
                    FireBullet(bp, Math.Atan2(aim.Y - bp.Y, aim.X - bp.X), StreamSpeed);
                    if (++b.Burst >= BurstN)
                    {
                        b.Burst = 0;
                        b.GapT = BurstGap;
                        b.ShotT = 0;
                    }
                }
            }
        }

        if (b.Roses)
        {
            b.RoseT -= dt;
            // Un attimo prima di sparare si vede carica scoppiettando.
            b.Winding = b.RoseT > 0 && b.RoseT <= 0.6;
            // Winding is true during the last 0.6 s before a ring, which Draw shows as a pulsing
            // circle.
            if (b.RoseT <= 0)
            {
                // The next ring comes 4–7 s later for bosses that also stream, 2–3.2 s later
                // otherwise.
                b.RoseT = TryRose(bp, b.Center) ? (b.Streams ? 4 + rnd.NextDouble() * 3 : 2 + rnd.NextDouble() * 1.2) : 0.4;
                b.Winding = false;
            }
        }
    }

    // Rosa centrata nel boss, con un vuoto verso il gatto.
    private bool TryRose(Point bp, bool center = false)
    {
        // Fires a ring of n bullets at random rotation, plus a second ring offset by half a step
        // at 70% speed. Bullets are left out within `half` radians of the aim direction, which is
        // jittered by up to ±1 rad; centre bosses use 70% of the count (10 gives 7) and of the
        // speed.
        double sf = center ? 0.7 : 1.0;
        var aim = AimPoint();
        double ddx = aim.X - bp.X, ddy = aim.Y - bp.Y;
        double dist = Math.Sqrt(ddx * ddx + ddy * ddy);
        int n = center ? Math.Max(4, (int)Math.Round(RoseN * 0.7)) : RoseN;
        double aim0 = Math.Atan2(ddy, ddx) + (rnd.NextDouble() * 2 - 1);
        // Gap half-width: 1.3 × the angle that cat plus bullet plus 6 DIPs span at this distance,
        // clamped to 0.22–0.60 rad. Example: PlayerR 8, BulletR 10, distance 200 give asin(0.12) ×
        // 1.3 ≈ 0.156, raised to 0.22.
        double half = Math.Clamp(1.3 * Math.Asin(Math.Min(1.0, (PlayerR + BulletR + 6) / Math.Max(dist, 30))), 0.22, 0.60);
        double off = rnd.NextDouble() * Math.PI * 2;
        for (int i = 0; i < n; i++)
        {
            double a1 = off + i * 2 * Math.PI / n;
            double a2 = off + (i + 0.5) * 2 * Math.PI / n;
            if (AngDiff(a1, aim0) > half) FireBullet(bp, a1, RoseSpeed * sf);
            if (AngDiff(a2, aim0) > half) FireBullet(bp, a2, RoseSpeed * 0.7 * sf);
        }
        return true;
    }

    /// <summary>
    /// Smallest absolute angle between two directions, from 0 to π. Example: 0.1 and 6.2 give -6.1,
    /// wrapped to 0.183.
    /// </summary>
    private static double AngDiff(double a, double b)
    {
        double d = (a - b) % (Math.PI * 2);
        if (d > Math.PI) d -= Math.PI * 2;
        else if (d < -Math.PI) d += Math.PI * 2;
        return Math.Abs(d);
    }

    /// <summary>
    /// Bullets start at the boss centre with a fixed velocity along the angle; Step moves them
    /// straight and culls them off screen.
    /// </summary>
    private void FireBullet(Point bp, double ang, double speed)
    {
        objs.Add(new Obj
        {
            Kind = 4, X = bp.X, Y = bp.Y, R = BulletR,
            Vx = Math.Cos(ang) * speed, Vy = Math.Sin(ang) * speed
        });
    }

    /// <summary>
    /// Moves the corridor by the level's pattern and spawns one row with a gap there. lo and hi
    /// keep the whole gap at least 2 DIPs inside the lateral edges, and per-row moves are bounded
    /// by MaxStep (0.4 RowGap at level 1, rising 0.02 per level to 0.5).
    /// </summary>
    private void SpawnRow()
    {
        double lat = Lateral;
        double gw = GapWidth;
        // Margine fisso: dal quadrato del gatto, non scala con la corsia.
        double margin = 2;
        // Example: Lateral 500 and gap 88.4 allow centres from 46.2 to 453.8.
        double lo = gw / 2 + margin, hi = lat - gw / 2 - margin;
        if (pendingSwitch)
        {
            // Tegole ferme, il vuoto salta dall'altra parte e resta li'.
            corridor = corridor < lat / 2 ? hi : lo;
            // The flip is used up here; the row gets the opposite extreme instead of a pattern
            // step.
            pendingSwitch = false;
        }
        else switch (Pattern)
        {
            // Random drift of up to ±MaxStep per row, e.g. ±32 with RowGap 80 at level 1.
            case 0: // corsia a deriva casuale
                corridor += (rnd.NextDouble() * 2 - 1) * MaxStep;
                break;
            case 1: // sinusoide attorno al centro
            {
                // omega is capped so the row-to-row change, about amp × omega, stays at most 0.9
                // MaxStep and at most 0.45 rad per row.
                double amp = Math.Max(1, (hi - lo) / 2 * 0.95);
                double omega = Math.Min(0.45, MaxStep * BurstGap / amp);
                corridor = lat / 2 + amp * Math.Sin(rowIdx * omega);
                break;
            }
            case 2: // zigzag
                // Steps 0.9 MaxStep per row (the factor is BurstGap's value) and bounces at lo and
                // hi.
                corridor += zdir * MaxStep * BurstGap;
                if (corridor > hi) { corridor = hi; zdir = -1; }
                else if (corridor < lo) { corridor = lo; zdir = 1; }
                break;
            default: // ogni tre righe un salto laterale ampio
                if (rowIdx % 3 == 0)
                {
                    // Rows whose index before the increment is a multiple of 3 jump by up to ±45%
                    // of the lateral length; Step gives them the longer gap before.
                    corridor += (rnd.NextDouble() * 2 - 1) * lat * 0.45;
                }
                break;
        }
        // Every pattern ends clamped, so the gap never leaves the playable band.
        corridor = Math.Clamp(corridor, lo, hi);
        rowIdx++;
        // Tiles are 8.5–17% of the shorter side, 42.5–85 for MinDim 500.
        double minTile = MinDim * 0.085, maxTile = MinDim * 0.17;
        // Percorso: due buchi vicini e spostati insieme, come due varchi
        // distinti anziche' un finestrone unico (livelli 1-3).
        if (level <= 3)
        {
            // Riga vuota ogni tanto: un respiro di una riga sola.
            if (level >= 2 && rowIdx > 3 && rowIdx % (level == 2 ? 6 : 8) == 0) return;
            // Levels 1–3 try a second gap half the lateral length away, used only when at least
            // one minimum tile fits between the two. Example: Lateral 500, corridor 120 gives 370;
            // 250 ≥ 88.4 + 42.5, so the row gets two gaps.
            double c2 = corridor < lat / 2 ? corridor + lat / 2 : corridor - lat / 2;
            c2 = Math.Clamp(c2, lo, hi);
            if (Math.Abs(c2 - corridor) >= gw + minTile)
            {
                double a = Math.Min(corridor, c2), b = Math.Max(corridor, c2);
                FillRegion(0, a - gw / 2, minTile, maxTile);
                FillRegion(a + gw / 2, b - gw / 2, minTile, maxTile);
                FillRegion(b + gw / 2, lat, minTile, maxTile);
                return;
            }
        }

        // One gap: tiles fill from the edge to the gap and from the gap to the far edge; a stretch
        // shorter than minTile stays empty.
        FillRegion(0, corridor - gw / 2, minTile, maxTile);
        FillRegion(corridor + gw / 2, lat, minTile, maxTile);
    }

    /// <summary>
    /// Spawns a belt: two lanes of tiles spread across an extended range that slides sideways and
    /// wraps, with one gap per lane. Successive belts slide in alternating directions at 45 + 12 ×
    /// level px/s, at most 130.
    /// </summary>
    private void SpawnBelt()
    {
        double lat = Lateral, beltW = MinDim * 0.15;
        // Anchor larghi in fondo e in cima: il nastro scorre oltre i bordi.
        double margin = beltW / 2 + 2;
        // The range reaches beltW/2 + 2 beyond both edges, so wrapping tiles reappear outside the
        // screen.
        double lo = -margin, hi = lat + margin;
        double len = hi - lo;
        double gapW = GapWidth * 1.15;
        int lanes = 2;
        // Each of the two lanes is len / 2 long and leaves a gap of gapW wide. perLane is how many
        // beltW items fit in the rest.
        double span = len / lanes - gapW;
        // Example: Lateral 500, MinDim 500 give beltW 75 and length 579; each lane is 289.5 long,
        // minus a 101.66 gap leaves 187.84, so 2 tiles fit.
        int perLane = (int)(span / beltW); // icone che ci stanno tra due varchi
        int wanted = Math.Min(45 + 12 * level, 130); // velocita' di slittamento
        double speed = wanted * (beltCount++ % 2 == 0 ? 1 : -1);
        // A random phase shifts the whole pattern along the loop, so the gaps land in different
        // places on each belt.
        double o = rnd.NextDouble() * len;
        for (int l = 0; l < lanes; l++)
        for (int i = 0; i < perLane; i++)
        {
            // Lane start, plus phase, plus half a gap, plus half the unused span so tiles sit
            // centred, plus the centre of slot i, all wrapped around the loop length.
            double along = (l * len / lanes + o + gapW / 2 + (span - perLane * beltW) / 2 +
                            (i + 0.5) * beltW) % len;
            double v = lo + along;
            // A square hitbox inscribed in the tile's circle of radius beltW/2 (half-side r/√2).
            double half = beltW / 2 / 1.4142;
            var obj = new Obj
            {
                R = beltW / 2, Kind = 3, Img = icons[rnd.Next(icons.Count)],
                Hw = half, Hh = half,
                Ang = rnd.NextDouble() * Math.PI * 2,
                Spin = (0.12 + rnd.NextDouble() * 0.35) * (rnd.Next(2) == 0 ? -1 : 1),
                Vel = speed, LMin = lo, LMax = hi
            };
            // Belt tiles start just past the leading edge at AnchorOut like normal rows, so
            // scrolling brings them on screen.
            switch (Dir)
            {
                case 0:
                    obj.X = v;
                    obj.Y = -AnchorOut;
                    break; // anchor in cima
                case 1:
                    obj.X = W + AnchorOut;
                    obj.Y = v;
                    break; // anchor a destra
                case 2:
                    obj.X = v;
                    obj.Y = H + AnchorOut;
                    break; // anchor in fondo
                default:
                    obj.X = -AnchorOut;
                    obj.Y = v;
                    break; // anchor a sinistra
            }

            objs.Add(obj);
        }

        rowIdx++;
    }

    /// <summary>
    /// Walks from a toward b placing tiles of random size between minD and min(maxD, what is left),
    /// stopping when less than minD remains. Each slot is left empty 22% of the time on levels 1–3
    /// and 10% after, and slots are spaced by up to 15% of their size.
    /// </summary>
    private void FillRegion(double a, double b, double minD, double maxD)
    {
        double c = a;
        // Tiles are scattered along the scroll axis by up to ±12% of RowGap, so a row is not a
        // straight line.
        double jitter = RowGap * 0.12;
        while (b - c >= minD)
        {
            double d = minD + rnd.NextDouble() * (Math.Min(maxD, b - c) - minD);
            double along = c + d / 2;
            if (rnd.NextDouble() > (level <= 3 ? 0.22 : 0.1))
            {
                double jit = (rnd.NextDouble() * 2 - 1) * jitter;
                // Le cartelle entrano da fuori, come le altre tegole, non in mezzo.
                var im = rnd.NextDouble() < 0.34 && folderIcon != null ? folderIcon :
                    icons[rnd.Next(icons.Count)];
                // The square hitbox is inscribed in the slot's circle; Draw paints the icon
                // slightly larger, at side Hw × 2 / 0.95.
                double half = d / 2 / 1.4142; // icona dentro il quadrato di hitbox
                var o = new Obj
                {
                    R = d / 2, Kind = 3, Img = im, Hw = half, Hh = half,
                    Ang = rnd.NextDouble() * Math.PI * 2,
                    Spin = (0.12 + rnd.NextDouble() * 0.35) * (rnd.Next(2) == 0 ? -1 : 1)
                };
                switch (Dir)
                {
                    case 0:
                        o.X = along;
                        o.Y = -AnchorOut - jit;
                        break;
                    case 1:
                        o.X = W + AnchorOut - jit;
                        o.Y = along;
                        break;
                    case 2:
                        o.X = along;
                        o.Y = H + AnchorOut - jit;
                        break;
                    default:
                        o.X = -AnchorOut - jit;
                        o.Y = along;
                        break;
                }

                objs.Add(o);
            }

            c += d + rnd.NextDouble() * d * 0.15;
        }
    }

    /// <summary>
    /// Builds text in the current UI culture with the control's DPI scale, so text stays sharp on
    /// scaled displays.
    /// </summary>
    private FormattedText Text(string s, double size, Brush b, bool bold = false) =>
        new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), size, b,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Centres the text horizontally on cx; y is its top edge.
    /// </summary>
    private void Center(DrawingContext dc, FormattedText ft, double cx, double y)
    {
        dc.DrawText(ft, new Point(cx - ft.Width / 2, y));
    }

    /// <summary>
    /// Paints in two clipped passes: the playfield (background, circles, objects, bosses, intro
    /// texts and score line) at half opacity when paused, then the cat, pause hint, banner and Over
    /// screen at full opacity. Every Push has a matching Pop, including the opacity pushed only
    /// when paused.
    /// </summary>
    private void Draw(DrawingContext dc, Size sz)
    {
        if (st == St.Idle) return;
        // Le tegole riprendono la scala di grigi delle icone, col tema.
        bool light = ThemeManager.IsLight;
        var bg = new SolidColorBrush(Bg(light));
        var fg = light ? Brushes.Black : Brushes.White;
        // Computed from waitClick directly, because the paused field changes only inside Step.
        bool paused = waitClick && (st == St.Playing || st == St.Banner);
        if (paused) dc.PushOpacity(0.5);
              dc.DrawRectangle(bg, null, new Rect(0, 0, sz.Width, sz.Height));
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, sz.Width, sz.Height)));
        if (inBonus) DrawPanels(dc, sz, light);
        foreach (var o in objs)
        {
            switch (o.Kind)
            {
                case 1:
                    dc.PushTransform(new RotateTransform(o.Ang * 180 / Math.PI, o.X, o.Y));
                    dc.DrawRectangle(fg, null, new Rect(o.X - o.Hw, o.Y - o.Hh, o.Hw * 2, o.Hh * 2));
                    dc.Pop();
                    break;
                case 4: // proiettile del boss
                    dc.DrawEllipse(fg, null, new Point(o.X, o.Y), o.R, o.R);
                    break;
                default:
                    if (o.Img != null)
                    {
                        // The image is drawn about 5% larger than the hitbox square, so the
                        // collision box sits slightly inside the visible icon.
                        double side = o.Hw * 2 / 0.95; // hitbox quadrata ingloba l'icona (Margin 0.95)
                        dc.PushTransform(new RotateTransform(o.Ang * 180 / Math.PI, o.X, o.Y));
                        dc.DrawImage(o.Img, new Rect(o.X - side / 2, o.Y - side / 2, side, side));
                        dc.Pop();
                    }

                    break;
            }
        }

        // Bosses are shown in exactly the window in which HitAt can collide with them.
        if (IsBoss && levelTime >= BossIntro && levelTime < BossSeconds && st != St.Banner)
        {
            foreach (var b in bosses)
            {
                var bp = BossPos(b);
                if (b.Img != null)
                {
                    dc.DrawImage(b.Img, new Rect(bp.X - BossIconSide / 2, bp.Y - BossIconSide / 2,
                        BossIconSide, BossIconSide));
                }
                else
                {
                    dc.DrawEllipse(fg, null, bp, BossR, BossR);
                }
                // Prima dello sparo: la carica si vede scoppiettando.
                if (b.Winding)
                {
                    double wr = BossHitR(b) * (1.35 + 0.25 * Math.Sin(clock.Elapsed.TotalSeconds * 22));
                    dc.DrawEllipse(null, new Pen(fg, 2), bp, wr, wr);
                }
            }
        }

        // Each intro text shows for the first BossIntro seconds of its phase.
        if (inBonus && levelTime < BossIntro && st == St.Playing)
            Center(dc, Text("Watch out!", 22, fg, true), sz.Width / 2,
                sz.Height * 2 / 3 - 15);
        if (IsBoss && levelTime < BossIntro && st == St.Playing)
            Center(dc, Text("Boss time!", 22, fg, true), sz.Width / 2,
                sz.Height * 2 / 3 - 15);

        // In gioco: in alto a sinistra i punti, in alto a destra il livello.
        dc.DrawText(Text(string.Format(LanguageManager.T("Punteggio {0}"), (int)score), 11,
            fg), new Point(6, 4));
        // Level at the top right, right-aligned 6 DIPs from the edge; the record goes in the
        // middle.
        var lvl = Text(string.Format(LanguageManager.T("Livello {0}"), level), 11, fg);
        dc.DrawText(lvl,
            new Point(sz.Width - lvl.Width - 6, 4));
        var hi = Text(string.Format(LanguageManager.T("Record {0}"), highScore) + "  " + highName, 11, fg);
        dc.DrawText(hi, new Point((sz.Width - hi.Width) / 2, 4));
        dc.Pop(); // toglie il clip del campo di gioco
        if (paused) dc.Pop();
        // A second full-frame clip for the overlays, popped at the end of Draw.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, sz.Width, sz.Height)));
        if (st != St.Over)
        {
            // While paused the cat stays at pausePos, where the resume click must land.
            var p = paused ? pausePos : MousePos();
            // While invulnerable the cat is hidden on every other eighth of a second.
            bool blink = invuln > 0 && (int)(clock.Elapsed.TotalSeconds * 8) % 2 == 0;
            if (!blink)
            {
            if (Application.Current.TryFindResource("NicyIconSource") is ImageSource cat)
            {
                // The jump height is sin(π × jumpT / JumpSeconds): 0 at start and end, 1 halfway,
                // about 0.71 a quarter in.
                double lift = JumpH;
                // At the top of a jump the cat is 12/28 ≈ 43% larger, e.g. 18.2 grows to 26.
                double s = CatSize * (1 + (lift * 12.0 / 28.0));
                if (lift > 0)
                {
                    // The shadow moves down and right by up to 1.2 CatSize as the cat rises, and
                    // is drawn at half opacity.
                    double shadowDrop = CatSize * 1.2 * lift;
                    var shadow = ShadowFor(cat, CatSize);
                    dc.PushOpacity(0.5);
                    dc.DrawImage(shadow, new Rect(p.X + shadowDrop - CatSize, p.Y + shadowDrop - CatSize, CatSize * 2, CatSize * 2));
                    dc.Pop();
                }

                // In pausa lampeggia in blu, fermo nello stesso punto.
                if (paused)
                {
                    // The cat's shape is used as an opacity mask to paint a blue silhouette,
                    // alternating between full and 0.3 opacity every quarter second.
                    dc.PushOpacity((int)(clock.Elapsed.TotalSeconds * 4) % 2 == 0 ? 1.0 : 0.3);
                    dc.PushOpacityMask(new ImageBrush(cat) { Stretch = Stretch.Uniform });
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(30, 123, 255)), null,
                        new Rect(p.X - s / 2, p.Y - s / 2, s, s));
                    dc.Pop();
                    dc.Pop();
                }
                else
                {
                    dc.DrawImage(cat, new Rect(p.X - s / 2, p.Y - s / 2, s, s));
                }
            }
            } // fine lampeggio invuln
        }

        if (paused)
        {
            // Nessun mirino: il gatto tornera' a vista dov'e' adesso.
            dc.DrawEllipse(null, new Pen(fg, 1.5), pausePos, ResumeRadius, ResumeRadius);
            // The ring around the frozen cat is exactly the area TryResume accepts.
            Center(dc, Text(LanguageManager.T("Pausa: clicca sul gattino blu, dove si e' fermato, per riprendere"), 12, fg),
                sz.Width / 2, sz.Height / 2 - 8);
        }

        // Shows the level that the end of the Banner will start.
        if (st == St.Banner)
            Center(dc, Text(string.Format(LanguageManager.T("Livello {0}"), level + 1), 26, fg, true),
                sz.Width / 2,
                sz.Height * 2 / 3 - 18);

        if (st == St.Over)
        {
            // The background colour at 40% alpha (102/255) dims the last frame behind the Over
            // text.
            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(102, bg.Color.R, bg.Color.G, bg.Color.B)), null,
                new Rect(0, 0, sz.Width, sz.Height));
            Center(dc, Text(LanguageManager.T("GAME OVER"), 26, fg, true), sz.Width / 2,
                sz.Height / 2 - 62);
            Center(dc, Text(string.Format(LanguageManager.T("Punteggio {0}"), (int)score), 15, fg), sz.Width / 2,
                sz.Height / 2 - 24);
            if (entering)
            {
                Center(dc, Text(LanguageManager.T("NUOVO RECORD!"), 13, fg, true), sz.Width / 2,
                    sz.Height / 2 - 2);
                // Three 28-wide cells centred on the screen; the cell at namePos is underlined.
                double cw = 28, left = sz.Width / 2 - cw * 1.5, by = sz.Height / 2 + 14;
                for (int i = 0; i < 3; i++)
                {
                    var ft = Text(nameChars[i].ToString(), 26, fg, true);
                    dc.DrawText(ft, new Point(left + i * cw + (cw - ft.Width) / 2, by));
                    if (i == namePos)
                        dc.DrawRectangle(fg, null,
                            new Rect(left + i * cw + 3, by + 36, cw - 6, 3));
                }

                Center(dc,
                    Text(LanguageManager.T("Scrivi o usa rotella e clic. Invio conferma"), 10, fg),
                    sz.Width / 2,
                    sz.Height / 2 + 58);
            }

            // Il cerchio del bonus mancato e il gatto rosso dove e' morto.
            if (overPanel != null)
                dc.DrawEllipse(null, new Pen(fg, 3), new Point(overPanel.Hx, overPanel.Hy),
                    overPanel.R, overPanel.R);
            // The cat's shape as a mask fills a red silhouette at the point of death.
            if (Application.Current.TryFindResource("NicyIconSource") is ImageSource cat)
            {
                var rect = new Rect(overAt.X - CatSize / 2, overAt.Y - CatSize / 2, CatSize, CatSize);
                dc.PushOpacityMask(new ImageBrush(cat) { Stretch = Stretch.Uniform, Viewbox = new Rect(0, 0, 1, 1) });
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(224, 32, 32)), null, rect);
                dc.Pop();
            }
        }
        dc.Pop(); // toglie il clip dell'intero frame
    }

    private static void Poly(DrawingContext dc, Brush b, params Point[] pts)
    {
        var fig = new PathFigure { StartPoint = pts[0], IsClosed = true, IsFilled = true };
        for (int i = 1; i < pts.Length; i++) fig.Segments.Add(new LineSegment(pts[i], false));
        var g = new PathGeometry();
        g.Figures.Add(fig);
        g.Freeze();
        dc.DrawGeometry(b, null, g);
    }

    /// <summary>
    /// A mutable record shared by tiles and bullets; which fields matter depends on Kind, and Step,
    /// HitAt and Draw each switch on it.
    /// </summary>
    private sealed class Obj
    {
        public double X;
        public double Y;
        /// <summary>
        /// Radius for round hit tests and for the off-screen cull margin.
        /// </summary>
        public double R;
        public double Hw;
        public double Hh; // metà che contiene l'icona, hitbox e centratura
        public double Ang; // rotazione (kind 3)
        public double Spin; // rotazione nel tempo, rad/s (kind 3)
        public int Kind; // 1 rettangolo, 2 palla ridotta, 3 icona ruotata, 4 proiettile, altrimenti palla
        public ImageSource? Img;
        /// <summary>
        /// Sideways slide speed in DIPs per second for belt tiles, wrapped between LMin and LMax; 0
        /// means the tile does not slide.
        /// </summary>
        public double Vel;
        public double LMin;
        public double LMax; // slittano lungo la corsia (kind 3)
        public double Vx;
        public double Vy; // proiettile (kind 4)
    }

    // Cerchio del bonus che spunta a caso e arriva da solo: il gatto deve
    // trovarsi dentro quando arriva, altrimenti si muore.
    private sealed class Panel
    {
        /// <summary>
        /// BonusStep adds dt / BonusTravel per frame; the check happens at 1.0 and removal at
        /// BonusEndT.
        /// </summary>
        public double T; // 0..1 arrivo, poi fino a BonusEndT svanisce
        public double Hx; // dove spunta e poi aspetta
        public double Hy;
        public double R; // raggio del cerchio in cui stare col mouse
        /// <summary>
        /// Set once the circle has been checked at arrival, so it scores only once.
        /// </summary>
        public bool Passed;
    }

    /// <summary>
    /// Boss settings and timers: Center selects the sliding-then-swinging path over the perimeter
    /// run, and Streams and Roses select the attacks BossStepOne runs.
    /// </summary>
    private sealed class Boss
    {
        public bool Center;
        public bool Streams;
        public bool Roses;
        public bool Winding; // carica di fuoco prima dello sparo
        public double S; // posizione sui margini (boss non centrali)
        public double Dir = 1; // senso nel percorso
        public double Flip; // tempo residuo a questo percorso
        /// <summary>
        /// Side a centre boss enters from.
        /// </summary>
        public bool FromLeft;
        public double ShotT; // prossimo proiettile delle ondate
        public double RoseT; // prossima ondata a rosa
        public double GapT; // pausa fra le ondate di proiettili
        public int Burst; // proiettili gia' sparati in questa ondata
        public ImageSource? Img; // icona del boss
    }

    /// <summary>
    /// A plain element whose OnRender forwards to CatGame.Draw, so InvalidateVisual on it repaints
    /// the game under the buttons.
    /// </summary>
    private sealed class Surface : FrameworkElement
    {
        private readonly CatGame g;

        public Surface(CatGame game)
        {
            g = game;
        }

        protected override void OnRender(DrawingContext dc) =>
            g.Draw(dc, new Size(ActualWidth, ActualHeight));
    }
}
