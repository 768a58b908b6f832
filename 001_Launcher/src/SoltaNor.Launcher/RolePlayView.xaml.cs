/*
 * Drives the roleplay launcher page. It finds the game folder, compares the installed mod with the
 * server manifest, installs or updates the mod, and then launches or joins the game. Control runs
 * through CheckGameAsync, which searches for the folder off the UI thread, fetches the manifest
 * and hands over to CheckFilesAsync; that method either settles on a state or calls
 * ApplyUpdateAsync, which loops back into CheckGameAsync once the files are written. Every outcome
 * passes through SetState, and Play_Click dispatches on the state it stored. A generation counter
 * lets a newer check silence an older one, and the Busy and Running states block new checks,
 * folder changes and closing the window. When the game exits, a callback restores the player's
 * other mods, files a crash report and starts a fresh check.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using NG.Launcher;
using SettingsBase = NG.Launcher.Settings;
using GameRadio = NG.Launcher.Radio;

namespace SoltaNor.Launcher;

/// <summary>Roleplay launcher screen: install, update and launch the mod, plus settings and support.</summary>
public partial class RolePlayView : UserControl
{
    /// <summary>A game is running or the game folder is busy with an update/verification —
    /// the window must not be closed (the process/installation would be pulled out from under them).</summary>
    public bool IsBusyOrRunning => _state is GameState.Busy or GameState.Running;

    /// <summary>Name of the logged-in account for the nameplate; empty = not logged in.</summary>
    public static string AccountName { get; set; } = "";

    // Restores a pending mod_order.txt left over from a previous run.
    static RolePlayView()
    {
        // A static constructor runs once, before the first instance is built. The restore runs on
        // the thread pool so the page does not wait for disk work. The callback tells
        // RestorePending whether a game process is currently found.
        if (ModIsolation.HasPending)
            Task.Run(() => ModIsolation.RestorePending(() => GameLauncher.FindRunning() != null));
    }

    /// <summary>Supplies the account name and a fresh game login token (host sets this). Returns
    /// ("name", "token", null) when signed in, ("", null, null) when signed out, or
    /// ("", null, reason) when an account exists but may not play (banned / all HWIDs taken).</summary>
    public static Func<Task<(string Name, string? Token, string? Deny)>>? AccountTokenProvider { get; set; }

    /// <summary>
    /// Only the nameplate is redrawn; the host calls this after it changes AccountName.
    /// </summary>
    public void RefreshAccountName() => RefreshPlayer();

    /// <summary>
    /// The single settings object this page reads and writes; every change here is persisted
    /// through _s.Save().
    /// </summary>
    readonly Settings _s = Settings.Current;
    /// <summary>
    /// The detected game install; null until a search finds one, and replaced on every check.
    /// </summary>
    GameInstall? _game;
    /// <summary>
    /// The last manifest fetched by a check; null when the backend could not be reached.
    /// </summary>
    Manifest? _manifest;
    UpdatePlan? _plan;
    /// <summary>
    /// The page starts in Checking; CheckGameAsync sets the first real state through SetState.
    /// </summary>
    GameState _state = GameState.Checking;
    /// <summary>
    /// Each check and install creates a new source here, so Cancel_Click, Play_Click and
    /// Close_Click cancel whichever operation started last.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// _uiReady keeps Toggle_Changed from saving while the constructor fills the checkboxes.
    /// _started stops Loaded, which fires each time the control re-enters the visual tree, from
    /// running startup twice.
    /// </summary>
    bool _uiReady, _started;
    (string Key, object[] Args) _statusMsg = ("", []);
    /// <summary>
    /// These defaults stay in force until a manifest supplies a server with a valid address or a
    /// non-blank name.
    /// </summary>
    string _serverName = "Realm RP";
    string _serverAddress = "play.realm-rp.example:27020";
    /// <summary>
    /// Mods turned off for the current game session; null when none were turned off, which hides
    /// the notice.
    /// </summary>
    IReadOnlyList<ModIsolation.ModEntry>? _modsOff;
    /// <summary>
    /// Every 30 seconds this timer refreshes the server status and, in some states, repeats the
    /// game search.
    /// </summary>
    readonly DispatcherTimer _recheckTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    string? _stagedLauncher;
    bool _selfUpdateBusy;
    int _checkGen;                       // cancels a recheck when the player has chosen another folder
    DateTime _checkProgressUtc;          // last progress event in the current check
    const int CheckStallSeconds = 30;    // longest a check may stand still before the offered retry
    /// <summary>
    /// CheckGameBuild compares this value with the timestamp it reads from the game library; a
    /// mismatch only shows a warning.
    /// </summary>
    const uint SupportedGameTimestamp = 0x6A350E20;
    /// <summary>
    /// The latest server status; it stays null until the first fetch, and RefreshServer then shows
    /// the online text.
    /// </summary>
    ServerStatusInfo? _status;
    /// <summary>
    /// True while a support ticket is being sent; SetSupportBusy sets it and the send button is
    /// disabled meanwhile.
    /// </summary>
    bool _supBusy;
    DispatcherTimer? _shotBannerTimer;
    /// <summary>
    /// Set once the player clicks the screenshot checkbox or sends a ticket; after that
    /// RefreshSupportTexts no longer re-checks the box by default.
    /// </summary>
    bool _supShotsTouched;
    /// <summary>
    /// The last list of tickets that loaded successfully; a failed refresh leaves it unchanged.
    /// </summary>
    List<Support.TicketView>? _myTickets;
    /// <summary>
    /// When set, LoadMyTicketsAsync returns before touching the ticket list.
    /// </summary>
    readonly bool _debugSamples;

    /// <summary>The Window this view is hosted in (the view uses its own title bar, so the chrome is invisible).</summary>
    private Window? HostWindow => Window.GetWindow(this);

    /// <summary>Owner for modal message boxes.</summary>
    private Window OwnerWindow => HostWindow ?? System.Windows.Application.Current.MainWindow!;

    /// <summary>
    /// Each state maps to one play-button text, icon and enabled flag in RefreshPlayButton. Busy,
    /// Running and Checking also decide whether checks and folder changes are allowed.
    /// </summary>
    private enum GameState { Checking, NoGame, GameIncomplete, NeedInstall, NeedUpdate, Busy, Ready, Running, OfflineNoMod, NeedAdmin, GameBusy, Retry }
    /// <summary>
    /// The language picker shows ToString, so items appear by their label while the code is what
    /// gets saved.
    /// </summary>
    private record LangItem(string Code, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// One news card; Url becomes the card's Tag, which News_Click opens.
    /// </summary>
    public record NewsView(string Title, string Text, string Url, ImageSource? ImageSource);

    /// <summary>A support ticket from sup_mine to show in the list; text rendering for the list.</summary>
    public sealed class TicketRow
    {
        /// <summary>
        /// Every property below reads from this ticket on demand, so a row always reflects the
        /// ticket it was built from.
        /// </summary>
        private readonly Support.TicketView t;
        public TicketRow(Support.TicketView t) => this.t = t;

        /// <summary>
        /// Brushes are looked up by key in application resources; a missing key throws here.
        /// </summary>
        private static Brush Res(string key) => (Brush)System.Windows.Application.Current.FindResource(key);
        /// <summary>
        /// Converts Unix seconds to local time in the form day.month.year hours:minutes.
        /// </summary>
        private static string Time(long unix) =>
            DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

        /// <summary>
        /// The category picks the localization key; a ticket of category "bug" is labelled with the
        /// text under "sup_kind_bug".
        /// </summary>
        public string Header => $"№{t.Id} · {Loc.T("sup_kind_" + t.Category)}";
        public string Date => "  " + Time(t.CreatedAt);
        public string Text => t.Text;
        public string StatusText => Loc.T("sup_st_" + t.Status);
        /// <summary>
        /// "new" gets the strong accent, "in_progress" the dimmed accent, and any other status (for
        /// example "closed") the neutral line colour.
        /// </summary>
        public Brush StatusBg => Res(t.Status switch { "new" => "Accent", "in_progress" => "AccentDim", _ => "Line" });
        /// <summary>
        /// The text colour pairs with StatusBg, so each status keeps readable contrast on its own
        /// background.
        /// </summary>
        public Brush StatusFg => Res(t.Status switch { "new" => "AccentText", "in_progress" => "Accent", _ => "Muted" });
        public string Reply => t.Reply;
        /// <summary>
        /// The reply time is appended only when RepliedAt is positive; zero means no time is known.
        /// </summary>
        public string ReplyTitle => Loc.T("sup_reply") + (t.RepliedAt > 0 ? " · " + Time(t.RepliedAt) : "");
        public Visibility ReplyVisibility => t.Reply.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public string NoReply => Loc.T("sup_no_reply");
        /// <summary>
        /// The "no reply yet" line appears only for tickets with no reply that are not closed, so a
        /// closed ticket without a reply shows neither block.
        /// </summary>
        public Visibility NoReplyVisibility => t.Reply.Length == 0 && t.Status != "closed" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Controls exist only after InitializeComponent, so every control access follows it.
    /// </summary>
    public RolePlayView()
    {
        InitializeComponent();
        LoadArt();
        // If the current language is not in the list, the last entry is selected.
        var langs = Loc.Languages.Select(l => new LangItem(l.Code, l.Label)).ToList();
        SetLang.ItemsSource = langs;
        SetLang.SelectedItem = langs.FirstOrDefault(l => l.Code == Loc.I.Language) ?? langs[^1];
        // Stores the game language derived from the shared launcher language, so the two settings
        // agree from the first start.
        _s.GameLanguage = GameLang;
        NavSite.Visibility = string.IsNullOrEmpty("https://realm-rp.example/server") ? Visibility.Collapsed : Visibility.Visible;
        // The separator line before the links is shown only when the site link is shown.
        NavLinksLine.Visibility = NavSite.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;

        // These assignments fire checkbox events; _uiReady is still false, so Toggle_Changed
        // ignores them and nothing is saved back.
        SetPlayerName.Text = _s.PlayerName;
        SetPrefill.IsChecked = _s.PrefillServer;
        SetSendCrash.IsChecked = _s.SendCrashReports;
        SetDiscord.IsChecked = _s.DiscordPresence;
        SetAllowShots.IsChecked = _s.AllowSupportScreenshots;
        SetPrtScClip.IsChecked = _s.PrtScClipboard;
        SetPrtScSave.IsChecked = _s.PrtScSaveFile;
        SetLimitFps.IsChecked = _s.LimitFps;
        _uiReady = true;

        RefreshPlayer();
        RefreshServer();
        RefreshVersion();
        // Game folder detection writes its diagnostics into this page's log.
        GameLocation.LogSink = Log.Write;
        // Any change on the localization object re-renders every text on the page.
        Loc.I.PropertyChanged += (_, _) => RefreshTexts();

        _recheckTimer.Tick += async (_, _) =>
        {
            await RefreshStatusAsync();
            // The game search repeats only while no game or an incomplete game is known, so a
            // finished download is picked up on its own. It is skipped while Settings is open, so
            // the state does not change under the player.
            if ((_state is GameState.NoGame or GameState.GameIncomplete) && SettingsOverlay.Visibility != Visibility.Visible)
                await CheckGameAsync(false);
        };
        _recheckTimer.Start();

        // Startup waits for Loaded so that HostWindow and owner windows exist when dialogs appear.
        Loaded += async (_, _) =>
        {
            if (_started) return;
            _started = true;
            // The status fetch is not awaited, so a slow status endpoint does not hold up startup.
            RefreshStatusAsync();
            await StartupAsync();
        };
        // Screenshots are wired up right away, not on Loaded; the host calls StartShots again when
        // the page returns.
        StartShots();
    }

    /// <summary>PrtSc shots and support screenshots follow this page's settings and banner; the host calls it
    /// again each time the page comes back into view.</summary>
    public void StartShots()
    {
        // The options callback reads the current settings each time it is invoked, so PrtSc
        // toggles apply without restarting the capture.
        PrtScShot.Start(() => new PrtScShot.Options(_s.PrtScClipboard, _s.PrtScSaveFile), () => false);
        RemoteShots.OnShotNotice = ShowShotBanner;
        // The consent callback is read live as well, so turning off support screenshots in
        // Settings takes effect at once.
        RemoteShots.Start(() => _s.AllowSupportScreenshots);
    }

    /// <summary>News and mod version run parallel to the game check: a dead manifest host must not stall readiness.</summary>
    private async Task StartupAsync()
    {
        Log.Write($"start: Realm RP {StartupInfo.Version}, exe {Environment.ProcessPath}, elevated={Elevation.IsElevated}, os {Environment.OSVersion.VersionString}");
        // The manifest request starts here, before the game search, and is handed to the
        // self-update.
        var manifestFetch = Api.GetManifestAsync();
        _ = LoadNewsAsync();
        _ = CrashReporter.FlushPendingAsync();
        // The check is not awaited: news, crash upload and the check run side by side.
        _ = CheckGameAsync(false);
        await RunSelfUpdateAsync(manifestFetch, userClicked: false);
    }

    /// <summary>Launcher self-update; switched off in this build.</summary>
    private Task RunSelfUpdateAsync(Task<Manifest>? manifestTask, bool userClicked)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// When button is false only the text is shown, with no way to start an update from the banner.
    /// </summary>
    private void ShowUpdateBanner(string text, bool button)
    {
        UpdateBannerText.Text = text;
        UpdateBannerBtn.Visibility = button ? Visibility.Visible : Visibility.Collapsed;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void HideUpdateBanner() => UpdateBanner.Visibility = Visibility.Collapsed;

    private async void UpdateLauncher_Click(object sender, RoutedEventArgs e) =>
        await RunSelfUpdateAsync(null, userClicked: true);

    /// <summary>News under the play button: at most three entries.</summary>
    private async Task LoadNewsAsync()
    {
        // Only the first three entries are shown; images come either from the web or the bundled
        // fallback.
        List<NewsItem> news = await Api.GetNewsAsync();
        ImageSource fallback = LoadImage("news.jpg")!;
        // Only http(s) images are loaded from the site; anything else gets the local picture.
        NewsList.ItemsSource = news.Take(3).Select(n => new NewsView(n.Title, n.Text, n.Url,
            Uri.TryCreate(n.Image, UriKind.Absolute, out Uri? image) && (image.Scheme == "http" || image.Scheme == "https")
                ? new BitmapImage(image) : fallback)).ToList();
        // The "no news" label depends on the full list, not on the three shown, so it appears only
        // for an empty list.
        NoNews.Visibility = news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void News_Click(object sender, MouseButtonEventArgs e)
    {
        // The card's Tag holds its URL; anything that is not an absolute http or https address is
        // ignored.
        if (sender is FrameworkElement { Tag: string tag } && Uri.TryCreate(tag, UriKind.Absolute, out Uri? url) &&
            (url.Scheme == "http" || url.Scheme == "https"))
            OpenUrl(url.AbsoluteUri);
    }

    // ---------------------------------------------------------------- game state

    private async Task CheckGameAsync(bool fullVerify)
    {
        // A check never interrupts an install or a running game. Callers that must force a check
        // set _state to Checking before calling.
        if (_state is GameState.Busy or GameState.Running) return;

        // Each new check takes over from the previous one; a slow manifest
        // must not overwrite the state chosen later.
        int gen = ++_checkGen;
        // Gives the watchdog a fresh starting point, so a stall from an earlier check does not
        // carry over.
        _checkProgressUtc = DateTime.UtcNow;
        // The no-game / incomplete hint stays up while the folder is searched again.
        if (_state is not (GameState.NoGame or GameState.GameIncomplete))
            SetState(GameState.Checking, "st_detecting");

        try
        {
            // The search is blocking (registry/disk): run it off the UI thread and give up after 20 s.
            Task<GameInstall?> find = Task.Run(() => GameLocation.FindBest(_s.GameDir, _s.GameDirManual));
            // When the delay wins, the search task is left running and its result is never read.
            if (await Task.WhenAny(find, Task.Delay(TimeSpan.FromSeconds(20))) != find)
            {
                Log.Write("game detection: timed out after 20 s");
                // Only the newest check may report the timeout; an older one just exits.
                if (gen == _checkGen) SetState(GameState.Retry, "st_check_stuck");
                return;
            }
            if (gen != _checkGen) return;
            _game = await find;
            // Both refreshes run before the null check, so Settings shows "no folder" and the
            // language hint clears when nothing is found.
            RefreshGameInfo();
            RefreshLangHint();

            if (_game is null)
            {
                SetState(GameState.NoGame, "st_no_game");
                return;
            }
            // Windows paths are case-insensitive, so a change in letter case alone is not saved as
            // a new folder.
            if (!string.Equals(_s.GameDir, _game.Root, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write($"game folder: {(_s.GameDir.Length == 0 ? "(none)" : _s.GameDir)} → {_game.Root} ({_game.Source})");
                _s.GameDir = _game.Root;
                // A folder found automatically clears the manual flag; a folder the player chose
                // keeps it.
                if (_game.Source != "manual")
                    _s.GameDirManual = false;
                _s.Save();
            }
            // A DownloadFraction of 0.4237 is shown as "42.37%" through the 0.## format; without a
            // fraction the message has no percentage.
            if (!_game.IsComplete)
            {
                // The game is still downloading: show how far it got when that is known.
                if (_game.DownloadFraction is { } fraction)
                    SetState(GameState.GameIncomplete, "st_game_incomplete", $"{fraction * 100d:0.##}%");
                else
                    SetState(GameState.GameIncomplete, "st_game_incomplete_nopct");
                return;
            }

            CheckGameBuild();
            RefreshLangHint();
            SetState(GameState.Checking, "st_checking");
            // The watchdog starts only now, so the folder search (which has its own 20-second
            // timeout) is not counted as a stall.
            StartCheckWatchdog(gen);

            var updater = new Updater(_game.Root);
            // The manifest is fetched again on every check, so a recheck sees the backend's
            // current mod version.
            try { _manifest = await Api.GetManifestAsync(); }
            catch (Exception ex)
            {
                Log.Write("mod check: manifest " + ex.GetType().Name);
                _manifest = null;
            }
            if (gen != _checkGen) return;                       // the player chose another folder meanwhile

            if (_manifest is null)
            {
                RefreshGameInfo();
                // Offline, the game counts as ready when any mod file or d3d12.dll is already
                // present; otherwise it is offline with no mod.
                if (updater.AnyInstalled || File.Exists(Path.Combine(_game.BinDir, "d3d12.dll")))
                    SetState(GameState.Ready, "st_offline");
                else
                    SetState(GameState.OfflineNoMod, "st_offline_nomod");
                return;
            }

            // Use the server address and name the backend currently names.
            if (_manifest.Server is { } srv)
            {
                // An invalid address from the backend is ignored and the previous address stays.
                if (ModConfig.IsValidAddress(srv.Address)) _serverAddress = srv.Address;
                if (!string.IsNullOrWhiteSpace(srv.Name)) _serverName = srv.Name;
                RefreshServer();
            }

            await CheckFilesAsync(updater, fullVerify, gen);
        }
        catch (Exception ex)
        {
            // A failure in a superseded check is dropped so it cannot override the newer check's
            // state.
            if (gen != _checkGen) return;
            Log.Write("mod check: " + ex.GetType().Name + ": " + ex.Message);
            ShowProgress(false);
            SetState(GameState.Retry, "st_check_failed");
        }
    }

    /// <summary>A safety net for silent stalls: if the check makes no progress for 30 seconds,
    /// offer a retry.</summary>
    private void StartCheckWatchdog(int gen)
    {
        // The timer ticks every 5 seconds, so a stall is reported 30 to 35 seconds after the last
        // progress. With progress last at t=0, the tick at 30 s sees 30 s elapsed, which is not
        // under 30, and offers the retry.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) =>
        {
            // The timer stops itself once a newer check starts or the state leaves Checking, such
            // as Ready, Busy or Retry.
            if (gen != _checkGen || _state != GameState.Checking) { timer.Stop(); return; }
            if (DateTime.UtcNow - _checkProgressUtc < TimeSpan.FromSeconds(CheckStallSeconds)) return;
            timer.Stop();
            Log.Write($"mod check: no progress for {CheckStallSeconds} s — offering retry");
            SetState(GameState.Retry, "st_check_stuck");
        };
        timer.Start();
    }

    private async Task CheckFilesAsync(Updater updater, bool fullVerify, int gen)
    {
        // Cancel_Click cancels this source while files are being checked.
        _cts = new CancellationTokenSource();
        try
        {
            ShowProgress(true);
            var progress = new UiProgress<UpdateProgress>(p =>
            {
                // Events after cancel or under another check do not steal the progress bar.
                if (gen != _checkGen || Progress.Visibility != Visibility.Visible) return;
                // Each accepted progress report pushes back the watchdog deadline.
                _checkProgressUtc = DateTime.UtcNow;
                StatusText.Text = p.Status;
                Progress.Value = p.Fraction;
            });
            _plan = await updater.CheckAsync(_manifest!, fullVerify, progress, _cts.Token);
            if (gen != _checkGen) return;
            ShowProgress(false);
            RefreshGameInfo();

            // An empty plan means ready. A fresh install waits on NeedInstall for the player's
            // confirmation in Play_Click. Any other plan is applied right away.
            if (_plan.IsEmpty)
                SetState(GameState.Ready, "st_ready");
            else if (_plan.FreshInstall)
                SetState(GameState.NeedInstall, "st_need_install", Updater.FormatSize(_plan.DownloadBytes));
            else
            {
                // An update is applied right away; ApplyUpdateAsync runs the check again afterwards.
                SetState(GameState.NeedUpdate, "st_need_update", Updater.FormatSize(_plan.DownloadBytes));
                await ApplyUpdateAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation of an older check is dropped; the current one ends on Retry with the
            // cancelled message.
            if (gen != _checkGen) return;
            ShowProgress(false);
            SetState(GameState.Retry, "st_cancelled");
        }
        catch (Exception ex)
        {
            if (gen != _checkGen) return;
            ShowProgress(false);
            Log.Write("mod check: " + ex.GetType().Name + ": " + ex.Message);
            SetState(GameState.Retry, "st_error", ex.Message);
        }
    }

    /// <summary>The player must confirm every install: it downloads hundreds of megabytes and fills up the disk.</summary>
    private bool ConfirmInstall()
    {
        // With no plan or no game there is nothing to confirm, so the install does not start.
        if (_plan is null || _game is null) return false;
        // Space needed is the installed size plus the download size: a 300 MB download with 900 MB
        // on disk needs 1.2 GB free.
        long needed = _plan.DiskBytes + _plan.DownloadBytes;
        string drive = "?"; string free = "?";
        // If the drive cannot be read, free space counts as unlimited and the dialog just asks.
        long freeBytes = long.MaxValue;
        try
        {
            var info = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_game.Root))!);
            // A drive name such as "C:\" is shown as "C:".
            drive = info.Name.TrimEnd('\\');
            freeBytes = info.AvailableFreeSpace;
            free = Updater.FormatSize(freeBytes);
        }
        catch { }
        string text = Loc.F("install_ask", _game.Root, Updater.FormatSize(_plan.DownloadBytes), Updater.FormatSize(needed), drive, free);
        if (freeBytes < needed)
            text += "\n\n" + Loc.F("install_low", Updater.FormatSize(needed - freeBytes));
        // With too little space the dialog offers only OK and the result is forced to false, so
        // the player can acknowledge the warning but not start the install.
        bool ok = MessageBox.Show(OwnerWindow, text, "Realm RP",
                      freeBytes < needed ? MessageBoxButton.OK : MessageBoxButton.OKCancel,
                      freeBytes < needed ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.OK
                  && freeBytes >= needed;
        // One log line records the folder, the space needed, the space free and the player's
        // answer.
        Log.Write($"встановлення мода: {_game.Root}, потрібно {Updater.FormatSize(needed)}, вільно {free} → {(ok ? "так" : "ні")}");
        return ok;
    }

    private async Task ApplyUpdateAsync()
    {
        if (_manifest is null || _plan is null || _game is null) return;

        // Install/update with insufficient disk space would end with half-written files, so stop before downloading.
        try
        {
            // If the drive cannot be read, the exception is swallowed and the install goes ahead.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_game.Root))!);
            long needed = _plan.DiskBytes + _plan.DownloadBytes;
            if (drive.AvailableFreeSpace < needed)
            {
                // The state stays as it was and only the message changes to show the space needed.
                SetState(_state, "st_disk", Updater.FormatSize(needed));
                return;
            }
        }
        catch { }

        // Cancellation and general errors return to this state, so the player can try again from
        // the same button.
        GameState prev = _state;
        _cts = new CancellationTokenSource();
        // Busy keeps new checks, folder changes, uninstall and window closing away while files are
        // written.
        SetState(GameState.Busy, "st_checking");
        ShowProgress(true);
        // The cancel button is visible only during an install or update; the finally block hides
        // it on every exit path.
        CancelBtn.Visibility = Visibility.Visible;
        try
        {
            var progress = new UiProgress<UpdateProgress>(p =>
            {
                if (Progress.Visibility != Visibility.Visible) return;   // cancelled → the question stays
                StatusText.Text = p.Status;
                Progress.Value = p.Fraction;
            });
            var updater = new Updater(_game.Root);
            await updater.ApplyAsync(_manifest, _plan, progress, _cts.Token);
            CancelBtn.Visibility = Visibility.Collapsed;
            ShowProgress(false);
            // CheckGameAsync returns at once while the state is Busy, so the state is reset first
            // to let the post-install check run.
            _state = GameState.Checking;
            await CheckGameAsync(false);
        }
        catch (OperationCanceledException)
        {
            SetState(prev, "st_cancelled");
        }
        catch (NeedElevationException ex)
        {
            Log.Write("mod install: " + ex.Message);
            SetState(GameState.NeedAdmin, "st_need_admin");
            OfferElevation(ex.Dir);
        }
        catch (GameRunningException)
        {
            SetState(GameState.GameBusy, "st_game_running");
        }
        catch (Exception ex)
        {
            Log.Write("mod install: " + ex.GetType().Name + ": " + ex.Message);
            SetState(prev, "st_error", ex.Message);
        }
        finally
        {
            CancelBtn.Visibility = Visibility.Collapsed;
            ShowProgress(false);
        }
    }

    private void OfferElevation(string dir)
    {
        // An elevated process that still lacks rights gets no second offer.
        if (Elevation.IsElevated) return;
        if (MessageBox.Show(OwnerWindow, Loc.F("need_admin_ask", dir), "Realm RP",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.Yes)
            RestartElevated();
    }

    private void RestartElevated()
    {
        // The app shuts down only once the elevated copy has started; on failure this instance
        // stays open.
        if (Elevation.RestartElevated(""))
            System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Dispatches on the state that SetState last stored, so the button always does what its label
    /// says.
    /// </summary>
    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        switch (_state)
        {
            case GameState.NoGame:
                await ChooseGameDirAsync();
                break;
            // The guard runs only in NeedInstall. If the player declines, no case matches and the
            // switch falls to default, so nothing happens.
            case GameState.NeedInstall when ConfirmInstall():
            case GameState.NeedUpdate:
                await ApplyUpdateAsync();
                break;
            case GameState.NeedAdmin:
                RestartElevated();
                break;
            case GameState.OfflineNoMod:
            case GameState.Retry:
            case GameState.GameIncomplete:
            case GameState.GameBusy:
                // Drop a check that may still be running before starting a fresh one.
                try { _cts?.Cancel(); } catch { }
                // The state is forced to Checking so CheckGameAsync is not blocked by a leftover
                // Busy state.
                _state = GameState.Checking;
                await CheckGameAsync(false);
                break;
            case GameState.Ready:
                await LaunchGameAsync();
                break;
            default: return;
        }
    }

    private async void Secondary_Click(object sender, RoutedEventArgs e)
    {
        // RefreshPlayButton shows the secondary button only for GameIncomplete, OfflineNoMod and
        // Retry; NoGame is also handled here.
        switch (_state)
        {
            case GameState.NoGame:
            case GameState.GameIncomplete:
            case GameState.OfflineNoMod:
            case GameState.Retry:
                await ChooseGameDirAsync();
                break;
        }
    }

    private async Task LaunchGameAsync()
    {
        if (_game is null) return;
        // A local copy keeps this launch and its exit callback on the same install, even if _game
        // is replaced by a later check.
        var game = _game;
        try
        {
            SetState(GameState.Running, "st_launching");
            var running = GameLauncher.FindRunning();       // one instance of the game must not spawn two processes
            string? ngLogin = null, ngToken = null;
            // A token is requested only for a fresh launch; joining a game that is already running
            // needs no new login.
            if (running is null && AccountTokenProvider is not null)
            {
                var (name, token, deny) = await AccountTokenProvider();
                if (deny is not null || token is null)
                {
                    // Not a dialog: show the reason in the launcher status line.
                    Log.Write("launch: Realm account token — " + (deny ?? "none"));
                    // "banned" and "hwid_limit" get their own messages. Any other reason, or no
                    // token with no reason, shows "no account". The state stays Ready so the
                    // player can try again.
                    var key = deny switch
                    {
                        "banned" => "st_account_banned",
                        "hwid_limit" => "st_account_hwid_limit",
                        _ => "st_no_account"
                    };
                    SetState(GameState.Ready, key);
                    return;
                }
                ngLogin = name;
                ngToken = token;
            }
            // The multiplayer config is written when server prefill is on or a login token exists.
            // With prefill off, joinHost stays null and only name and login go in.
            if (running is null && (_s.PrefillServer || ngToken is not null))
            {
                // Write an IPv4 literal so the game does not have to resolve the host itself.
                string? joinHost = null;
                if (_s.PrefillServer)
                {
                    string srv = _serverAddress;
                    try
                    {
                        // The lookup runs off the UI thread; if it throws, the original address is
                        // written unchanged.
                        joinHost = await Task.Run(() =>
                            HostResolver.AddressToIPv4(srv, Log.Write));
                    }
                    catch
                    {
                        joinHost = srv;
                    }
                    // The log shows the address only when resolution changed it.
                    if (joinHost != srv) Log.Write($"server address: {srv} → {joinHost}");
                }
                try { ModConfig.WriteMultiplayer(game.Root, joinHost, _s.PlayerName, _serverName, ngLogin, ngToken); }
                catch (Exception ex) { Log.Write($"mod config: not written ({ex.GetType().Name}: {ex.Message})"); }
            }
            if (running is null)
            {
                // Each user.cfg setting is written separately, and a failure in one is logged
                // without stopping the launch.
                try { GameLanguage.Apply(game.Root, GameLang); }          // language every launch
                catch (Exception ex) { Log.Write($"game language: user.cfg not written ({ex.GetType().Name}: {ex.Message})"); }
                if (_s.SkipIntro)
                {
                    try { GameIntro.Apply(game.Root); }
                    catch (Exception ex) { Log.Write($"intro skip: user.cfg not written ({ex.GetType().Name}: {ex.Message})"); }
                }
                try { GameFpsLimit.Apply(game.Root, _s.LimitFps); }
                catch (Exception ex) { Log.Write($"fps limit: user.cfg not written ({ex.GetType().Name}: {ex.Message})"); }

                // The player's other mods are turned off while the game runs and switched back on
                // once the game process is gone.
                try
                {
                    // Isolation scans the game's mod folder and the workshop folder off the UI
                    // thread. The notice is shown only when it succeeded and actually turned other
                    // mods off.
                    var isolation = await Task.Run(() => ModIsolation.Apply(game.Root, ModIsolation.WorkshopDir(game.Root)));
                    _modsOff = isolation.Error is null && isolation.Others.Count > 0 ? isolation.Others : null;
                }
                catch (Exception ex) { _modsOff = null; Log.Write("mods: " + ex.GetType().Name + ": " + ex.Message); }
                RefreshModsNotice();
            }
            DateTime startedUtc = DateTime.UtcNow;

            // A game that is already running is only joined: no launch and no splash.
            var proc = running;
            SplashWindow? splash = null;       // covers the wait until the game window is up
            if (proc is null)
            {
                var start = GameLauncher.Launch(game);
                // The splash gets the process finder and a two-minute limit, so it can close when
                // the game appears.
                splash = new SplashWindow(GameLauncher.FindRunning, TimeSpan.FromMinutes(2));
                splash.Show();
                SetState(GameState.Running, "st_waiting_game");
                // If Launch gives no process, the launcher waits up to three minutes for one to
                // show up.
                proc = start.Process ?? await GameLauncher.WaitForProcessAsync(TimeSpan.FromMinutes(3), CancellationToken.None);
            }
            if (proc is null)
            {
                // 3 minutes without the process: the game never opened or crashed before it appeared.
                Log.Write("launch: the game process did not appear within 3 minutes" + (ModIsolation.HasPending ? " (mod_order.txt stays until the game exits or the next launcher start)" : ""));
                splash?.FadeOut();
                SetState(GameState.Ready, "st_ready");
                return;
            }
            Log.Write($"launch: game running pid={GameProcess.Id(proc)}");
            // Radio stops only when the shared setting asks for it and the radio is playing.
            if (SettingsBase.Current.RadioStopOnGame && GameRadio.IsActive)
                GameRadio.Stop("game rp");
            // Only a fresh launch is recorded; joining a running game is not.
            if (running is null)
                AccountLinksPanel.NoteLaunch("rp");
            try { DiscordPresence.Start(); } catch { }

            // The mod version is read before the game runs, so the crash report describes the
            // files the game started with.
            string? modVersion = new Updater(game.Root).InstalledModVersion;
            // The exit callback is marshalled to the UI thread because it touches controls and
            // page state.
            GameProcess.WatchExit(proc, () => Dispatcher.InvokeAsync(async () =>
            {
                try { DiscordPresence.Stop(); } catch { }
                int? exitCode = GameProcess.ExitCode(proc);
                // The exit code is shown as eight hex digits of its unsigned value: -1 becomes
                // 0xFFFFFFFF. An unknown code prints "?".
                Log.Write("game exited, code " + (exitCode is { } c ? "0x" + ((uint)c).ToString("X8") : "?"));
                // The player's own mods switch on again as soon as the game is closed; off the UI thread.
                try { await Task.Run(() => ModIsolation.RestorePending(() => GameLauncher.FindRunning() != null)); }
                catch (Exception ex) { Log.Write("mods: restore " + ex.GetType().Name); }
                _modsOff = null;
                RefreshModsNotice();

                // The launcher window is restored and brought forward before the crash report, so
                // any crash dialog shows on a visible window.
                if (HostWindow is Window hw) { hw.WindowState = WindowState.Normal; hw.Activate(); }
                try { await CrashReporter.OnGameExitedAsync(exitCode, startedUtc, DateTime.UtcNow, game.Root, modVersion); }
                catch (Exception ex) { Log.Write("crash report: " + ex.GetType().Name); }
                // Running would block CheckGameAsync, so the state is reset first; the check then
                // picks up mod updates released while the game ran.
                _state = GameState.Checking;
                _ = RunSelfUpdateAsync(null, userClicked: false);
                await CheckGameAsync(false);                        // caught up while we played
            }));

            // When the game closed within seconds (crash before the window opened), the window is not minimized.
            if (GameProcess.HasExited(proc)) return;
            if (HostWindow is Window w) w.WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            Log.Write("launch: " + ex.GetType().Name + ": " + ex.Message);
            // If the launch fails, mods turned off by this attempt are switched back on at once
            // instead of waiting for a game exit.
            try { ModIsolation.RestorePending(() => GameLauncher.FindRunning() != null); } catch { }
            _modsOff = null;
            RefreshModsNotice();
            SetState(GameState.Ready, "st_error", ex.Message);
        }
    }

    private void RefreshModsNotice()
    {
        // The notice gives the count of disabled mods and a short list of names built by
        // ShortNames with a limit of 3 and the localized "more" text.
        if (_modsOff is { Count: > 0 })
        {
            ModsNoticeText.Text = Loc.F("mods_disabled", _modsOff.Count, ModIsolation.ShortNames(_modsOff, 3, Loc.T("mods_more")));
            ModsNoticeText.Visibility = Visibility.Visible;
        }
        else
            ModsNoticeText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Warns when WHGame.dll is not the build the mod was made for; a different build does not block the launch.</summary>
    private void CheckGameBuild()
    {
        // A null timestamp (no game, or nothing could be read) hides the warning, just as a
        // matching build does.
        uint? ts = _game is null ? null : ModConfig.WhGameTimestamp(_game.Root);
        if (ts is { } found && found != SupportedGameTimestamp)
        {
            // Both values are shown as 0x followed by eight hex digits, so the player can compare
            // them.
            WarnText.Text = Loc.F("game_version_warn", "0x" + found.ToString("X8"), "0x" + SupportedGameTimestamp.ToString("X8"));
            WarnText.Visibility = Visibility.Visible;
            Log.Write($"game build: WHGame.dll timestamp 0x{found:X8}, mod supports 0x{SupportedGameTimestamp:X8}");
        }
        else
            WarnText.Visibility = Visibility.Collapsed;
    }

    /// <summary>Warns when the text pak for the chosen game language is missing from the game folder.</summary>
    private void RefreshLangHint()
    {
        string? hint = null;
        // The hint appears only for a complete install whose text pak for the chosen language is
        // missing.
        if (_game is { IsComplete: true } && !File.Exists(GameLanguage.TextPak(_game.Root, GameLang)))
            hint = Loc.F("lang_pak_missing", Path.GetFileName(GameLanguage.TextPak(_game.Root, GameLang)));
        // Steam downloads the text pack of the language it has the game under: when that is another one, say where to change it.
        if (hint is not null && GameLanguage.SteamLanguage(_game!.Root) is { } steam &&
            !steam.Equals(GameLanguage.CVarValue(GameLang), StringComparison.OrdinalIgnoreCase))
            hint = Loc.F("steam_lang_hint", SteamLanguageName(steam), SteamLanguageName(GameLanguage.CVarValue(GameLang)));
        // The same hint goes to the home page and to the settings page, and both hide when there
        // is none.
        foreach (TextBlock label in new[] { LangHintText, SetGameLangHint })
        {
            label.Text = hint ?? "";
            label.Visibility = hint is null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Readable name for a Steam language id.</summary>
    private static string SteamLanguageName(string steamId)
    {
        // With an English interface, an id of "ukrainian" is shown as "Ukrainian". Ids of one
        // character skip this and go to the table.
        if (Loc.I.Language == "en" && steamId.Length > 1)
            return char.ToUpperInvariant(steamId[0]) + steamId[1..].ToLowerInvariant();
        // Other interface languages use each language's own name; unknown ids are shown as they
        // are.
        return steamId.ToLowerInvariant() switch
        {
            "ukrainian" => "Українська",
            "russian" => "Русский",
            "english" => "English",
            "german" => "Deutsch",
            "french" => "Français",
            "czech" => "Čeština",
            "polish" => "Polski",
            _ => steamId,
        };
    }

    /// <summary>Game language, derived from the shared launcher language setting.</summary>
    private static string GameLang => GameLanguage.Normalize(SettingsBase.Current.Language);

    /// <summary>
    /// Cancels the current check or install; the method that owns the token handles the resulting
    /// exception.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    // ---------------------------------------------------------------- ui helpers

    private void SetState(GameState state, string statusKey, params object[] args)
    {
        // The key and arguments are kept before the error text is swapped, so the log below gets
        // the original message.
        _state = state;
        _statusMsg = (statusKey, args);
        // Why the launch / check ended on this state — one line in the log.
        if (statusKey is "st_error" or "st_disk" or "st_offline" or "st_offline_nomod" or "st_no_game")
            Log.Write(statusKey + ": " + string.Join(" ", args));
        // Only a localized (Cyrillic) error text is shown as it is; anything else gets the generic line.
        if (statusKey == "st_error" &&
            !(args.Length > 0 && args[0] is string errText && errText.Any(ch => ch >= 0x0400 && ch <= 0x04FF)))
        {
            statusKey = "st_error_generic";
            args = [];
            _statusMsg = (statusKey, args);
        }
        // The stored key and arguments also let RefreshTexts render the same message again after a
        // language change.
        StatusText.Text = Loc.F(statusKey, args);
        RefreshPlayButton();
    }

    /// <summary>
    /// States not listed (Checking and Busy) fall to the default: a disabled wait button.
    /// </summary>
    private void RefreshPlayButton()
    {
        (string key, string icon, bool enabled) = _state switch
        {
            GameState.NeedInstall => ("btn_install", "\uE896", true),
            GameState.NeedUpdate => ("btn_update", "\uE896", true),
            GameState.Ready => ("btn_play", "\uE768", true),
            GameState.Running => ("btn_running", "\uE768", false),
            GameState.NoGame => ("btn_choose_dir", "\uE8B7", true),
            GameState.NeedAdmin => ("btn_admin", "\uE7EF", true),
            GameState.GameIncomplete or GameState.OfflineNoMod or GameState.GameBusy => ("btn_recheck", "\uE72C", true),
            GameState.Retry => ("btn_retry", "\uE72C", true),
            _ => ("btn_wait", "\uE895", false),
        };
        PlayText.Text = Loc.T(key);
        PlayIcon.Text = icon;
        PlayBtn.IsEnabled = enabled;

        // The short hero text is used when there is no game or no mod yet; the full description
        // otherwise.
        HeroDesc.Text = Loc.T(_state is GameState.NoGame or GameState.NeedInstall ? "hero_short" : "hero_desc");

        string? secKey = _state is GameState.GameIncomplete or GameState.OfflineNoMod or GameState.Retry
            ? "btn_choose_dir" : null;
        // A null content together with Collapsed hides the secondary button for every other state.
        SecondaryBtn.Content = secKey is null ? null : Loc.T(secKey);
        SecondaryBtn.Visibility = secKey is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowProgress(bool on)
    {
        // Hidden, not Collapsed, keeps the layout steady. Progress callbacks also treat a hidden
        // bar as the signal to ignore late reports.
        Progress.Visibility = on ? Visibility.Visible : Visibility.Hidden;
        if (!on) Progress.Value = 0;
    }

    private void RefreshGameInfo()
    {
        // Without a game, the settings page shows "no folder" and an empty source.
        if (_game is null)
        {
            GameInfoText.Text = "Kingdom Come: Deliverance II";
            SetDir.Text = Loc.T("set_dir_none");
            SetDirSource.Text = "";
            return;
        }
        // The installed version file wins; the manifest version fills in only when no file is
        // found.
        string? ver = new Updater(_game.Root).InstalledModVersion;
        // Right after a fresh install there is no file yet — the mod version from the backend still appears correctly.
        ver ??= _manifest?.ModVersion;
        // The distribution and source each pick a localization key, such as "src_" plus the source
        // name.
        GameInfoText.Text = "KCD II • " + Loc.T("src_" + _game.Distribution) +
            (ver is not null ? " • " + Loc.F("mod_version", ver) : "");
        SetDir.Text = _game.Root;
        SetDirSource.Text = Loc.F("set_source", Loc.T("src_" + _game.Source));
    }

    private async Task RefreshStatusAsync()
    {
        _status = await Api.GetStatusAsync();
        RefreshServer();
    }

    private void RefreshServer()
    {
        // A null status shows "online" with the accent dot. Only an explicit Online == false shows
        // offline in the danger colour, and the player count appears only when online and known.
        ServerStatusInfo? st = _status;
        ServerText.Text = st?.Online == true
            ? (st.Players is { } n ? Loc.F("players_online", n) : Loc.T("server_online"))
            : (st?.Online == false ? Loc.T("server_offline") : Loc.T("server_online"));
        ServerDot.Fill = (Brush)FindResource(st?.Online == false ? "Danger" : "Accent");
        SetServerText.Text = Loc.F("set_server", _serverAddress);
    }

    private void RefreshPlayer()
    {
        string name = AccountName;
        // An empty account name shows a placeholder and a "?" avatar; otherwise the avatar is the
        // first letter in uppercase.
        UserNameText.Text = name.Length > 0 ? name : Loc.T("player_unnamed");
        AvatarLetter.Text = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";
    }

    private void RefreshVersion() => VersionText.Text = Loc.F("set_version", StartupInfo.Version);

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Setting the nav state here keeps the radio nav in step when Settings is opened from
        // other buttons such as EditName_Click.
        NavSettings.IsChecked = true;
        RefreshGameInfo();
        SupportOverlay.Visibility = Visibility.Collapsed;   // one overlay at a time
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>Back to the game page; closes whatever overlay is open.</summary>
    private void Home_Click(object sender, RoutedEventArgs e) => ShowGamePage();

    /// <summary>Closes the overlays and points the nav back to the game page.</summary>
    public void ResetToHome() => ShowGamePage();

    private void ShowGamePage()
    {
        // Leaving the page saves a pending name; an invalid name stays unsaved and its error stays
        // visible.
        CommitPlayerName();                                 // the player left while the name had not been confirmed with Enter
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SupportOverlay.Visibility = Visibility.Collapsed;
        NavGame.IsChecked = true;
    }

    private void EditName_Click(object sender, RoutedEventArgs e)
    {
        // Reuses the Settings path so the overlay and nav state match, then focuses and selects
        // the name for quick editing.
        Settings_Click(sender, e);
        SetPlayerName.Focus();
        SetPlayerName.SelectAll();
    }

    private void Lang_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Re-selecting the current language does nothing. This also stops the loop when
        // RefreshTexts updates the picker after a language change.
        if (SetLang.SelectedItem is not LangItem item || item.Code == Loc.I.Language) return;
        // The shared launcher setting holds the language too, so both interfaces switch together.
        SettingsBase.Current.Language = item.Code;
        // The shared setting is saved and the shared localization switched before this page's own
        // copy, so the other interfaces follow as well.
        SettingsBase.Current.Save();
        NG.Launcher.Loc.I.SetLanguage(item.Code);
        // This view keeps its own settings as well.
        _s.Language = item.Code;
        _s.GameLanguage = GameLang;
        _s.Save();
        Loc.I.SetLanguage(item.Code);
        // If the game is running, the new language only takes effect after a restart, and the page
        // says so.
        bool running = GameLauncher.FindRunning() != null;
        Log.Write($"launcher+game language: {item.Code} (g_language {GameLanguage.CVarValue(GameLang)})"
            + (running ? ", game running — after restart" : ""));
        SetLangRunning.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        RefreshLangHint();
    }

    private void Toggle_Changed(object sender, RoutedEventArgs e)
    {
        // Every toggle is read and saved together, whichever one fired the event.
        if (!_uiReady) return;
        _s.PrefillServer = SetPrefill.IsChecked == true;
        _s.SendCrashReports = SetSendCrash.IsChecked == true;
        _s.DiscordPresence = SetDiscord.IsChecked == true;
        // Consent is logged only when its value actually changes.
        if (_s.AllowSupportScreenshots != (SetAllowShots.IsChecked == true))
            Log.Write("support screenshots: consent " + (SetAllowShots.IsChecked == true ? "on" : "off"));
        _s.AllowSupportScreenshots = SetAllowShots.IsChecked == true;
        _s.PrtScClipboard = SetPrtScClip.IsChecked == true;
        _s.PrtScSaveFile = SetPrtScSave.IsChecked == true;
        _s.LimitFps = SetLimitFps.IsChecked == true;
        _s.Save();
    }

    private void PlayerName_LostFocus(object sender, RoutedEventArgs e) => CommitPlayerName();

    private void PlayerName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) CommitPlayerName();
    }

    private void CommitPlayerName()
    {
        // An empty name is allowed and clears the saved name.
        string value = SetPlayerName.Text.Trim();
        // An invalid name shows the error and leaves the saved name unchanged.
        if (value.Length > 0 && !ModConfig.IsValidDisplayName(value))
        {
            SetPlayerNameError.Text = Loc.T("name_invalid");
            SetPlayerNameError.Visibility = Visibility.Visible;
            return;
        }
        SetPlayerNameError.Visibility = Visibility.Collapsed;
        // An unchanged name is not saved or logged again.
        if (value == _s.PlayerName) return;
        _s.PlayerName = value;
        _s.Save();
        RefreshPlayer();
        Log.Write("player name changed");
    }

    /// <summary>
    /// Clearing the saved folder and the manual flag makes FindBest search on its own again.
    /// </summary>
    private async void Detect_Click(object sender, RoutedEventArgs e)
    {
        if (_state is GameState.Busy or GameState.Running) return;
        _s.GameDir = "";
        _s.GameDirManual = false;
        _s.Save();
        // Forced to Checking so CheckGameAsync is not skipped by a leftover state.
        _state = GameState.Checking;
        await CheckGameAsync(false);
        RefreshGameInfo();
    }

    private async void ChangeDir_Click(object sender, RoutedEventArgs e) => await ChooseGameDirAsync();

    private async Task ChooseGameDirAsync()
    {
        if (_state is GameState.Busy or GameState.Running) return;
        // The dialog opens at the current game folder, then at the saved folder; a folder that no
        // longer exists gives an empty starting point.
        string initial = _game?.Root ?? (_s.GameDir.Length > 0 ? _s.GameDir : "");
        var dlg = new OpenFolderDialog { Title = Loc.T("choose_dir"), InitialDirectory = Directory.Exists(initial) ? initial : "" };
        if (dlg.ShowDialog(OwnerWindow) != true) return;

        // The chosen folder is normalized first and must contain the game executable before
        // anything is saved.
        string root = GameLocation.Normalize(dlg.FolderName);
        if (!GameLocation.HasExe(root))
        {
            MessageBox.Show(OwnerWindow, Loc.F("err_not_game_dir", root), "Realm RP", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;                                         // dismissed: the old selection stays in force
        }
        Log.Write("game folder chosen by the player: " + root);
        _s.GameDir = root;
        // The manual flag marks the folder as the player's own choice; an automatic detection
        // later clears it.
        _s.GameDirManual = true;
        _s.Save();
        _state = GameState.Checking;
        await CheckGameAsync(false);
        RefreshGameInfo();
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        if (_state is GameState.Busy or GameState.Running) return;
        ShowGamePage();                                     // the check lives on the home screen
        _state = GameState.Checking;
        // True asks the updater to verify every file, not just the quick check.
        await CheckGameAsync(true);
    }

    private void OpenDir_Click(object sender, RoutedEventArgs e)
    {
        if (_game is not null && Directory.Exists(_game.Root))
            OpenExplorer(_game.Root);
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // Logs are copied into a snapshot folder, which Explorer opens. If that fails, the app's
        // roaming folder is opened.
        try { OpenExplorer(CrashReporter.SnapshotLogs(_game?.Root)); }
        catch (Exception ex) { Log.Write("open logs: " + ex.GetType().Name); OpenExplorer(Brand.RoamingDir); }
    }

    private void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null path means no bundle was created, and nothing is shown.
            string? path = CrashReporter.CreateDiagnostics(_game?.Root, _game is null ? null : new Updater(_game.Root).InstalledModVersion);
            if (path is null) return;
            // Explorer's /select switch opens the folder with the new file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
            MessageBox.Show(OwnerWindow, Loc.F("diag_done", path), "Realm RP", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Log.Write("diagnostics: " + ex.GetType().Name); }
    }

    private async void UninstallMod_Click(object sender, RoutedEventArgs e)
    {
        // Uninstall is refused with no game and while the game folder is busy.
        if (_game is null || _state is GameState.Busy or GameState.Running) return;
        // The dialog defaults to No, so pressing Enter does not remove the mod.
        if (MessageBox.Show(OwnerWindow, Loc.F("uninstall_mod_ask", _game.Root), "Realm RP",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            int removed = new Updater(_game.Root).Uninstall();
            MessageBox.Show(OwnerWindow, Loc.F("uninstall_mod_done", removed), "Realm RP", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (NeedElevationException ex) { OfferElevation(ex.Dir); return; }
        catch (GameRunningException) { SetState(GameState.GameBusy, "st_game_running"); return; }
        catch (Exception ex)
        {
            MessageBox.Show(OwnerWindow, Loc.F("st_error", ex.Message), "Realm RP", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // After a successful removal the page returns home and runs a check, which will then offer
        // a fresh install.
        ShowGamePage();
        _state = GameState.Checking;
        await CheckGameAsync(false);
    }

    private void Link_Click(object sender, RoutedEventArgs e)
    {
        // The links are radio buttons for styling; unchecking keeps them from looking selected.
        if (sender is RadioButton rb) rb.IsChecked = false;     // link buttons do not stay checked
        // The Tag chooses the link; an unknown tag or an empty URL opens nothing.
        string url = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "site" => "https://realm-rp.example/server",
            "discord" => "",
            "tg" => "https://t.me/realm_rp_example",
            _ => ""
        };
        if (!string.IsNullOrEmpty(url)) OpenUrl(url);
    }

    private void RefreshTexts()
    {
        // An empty key means no status has been set yet, so the XAML text stays.
        if (_statusMsg.Key.Length > 0) StatusText.Text = Loc.F(_statusMsg.Key, _statusMsg.Args);
        // Keep the language list in step with the current interface language.
        if (SetLang.ItemsSource is List<LangItem> langs &&
            (SetLang.SelectedItem as LangItem)?.Code != Loc.I.Language)
            SetLang.SelectedItem = langs.FirstOrDefault(l => l.Code == Loc.I.Language);
        RefreshPlayButton();
        RefreshGameInfo();
        RefreshModsNotice();
        RefreshServer();
        RefreshPlayer();
        RefreshVersion();
        // The build warning is rebuilt only while it is shown, since CheckGameBuild also decides
        // whether it is visible.
        if (WarnText.Visibility == Visibility.Visible)
            CheckGameBuild();   // retranslate the warning
        RefreshLangHint();
        // The name error is translated again only while it is visible, so no hidden error text
        // gets set.
        if (SetPlayerNameError.Visibility == Visibility.Visible)
            SetPlayerNameError.Text = Loc.T("name_invalid");
        RefreshSupportTexts();
    }

    private void LoadArt()
    {
        HeroArt.Source = LoadImage("hero.jpg");
    }

    private static ImageSource? LoadImage(string name)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // Images come from the app's own resources through a pack URI under Assets/RolePlay.
            bmp.UriSource = new Uri(
                "pack://application:,,,/Assets/RolePlay/" + name);
            // OnLoad reads the whole image during EndInit, and Freeze makes the bitmap read-only,
            // so it can be shared and shown from any thread.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;    // art is optional: no art is not an error
        }
    }

    private void HeroClip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip follows the new size, so the hero image keeps 13-unit rounded corners at every
        // window size.
        HeroClip.Clip = new RectangleGeometry(new Rect(e.NewSize), 13, 13);
    }

    private static void OpenUrl(string url)
    {
        // Shell execution opens the URL in the default browser; failures are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private static void OpenExplorer(string dir)
    {
        // The path is quoted so folders with spaces open correctly.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = false }); } catch { }
    }

    // ---------------------------------------------------------------- support

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // The player name is committed first, as when going home, because the overlay switch
        // leaves the settings page.
        CommitPlayerName();
        NavSupport.IsChecked = true;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SupportOverlay.Visibility = Visibility.Visible;
        // The character field is filled with the account name only while it is empty, so the
        // player's own entry is never overwritten.
        if (SupCharacter.Text.Length == 0) SupCharacter.Text = AccountName;   // prefill once
        RefreshSupportTexts();
        // Tickets load in the background; the overlay opens at once.
        _ = LoadMyTicketsAsync();
    }

    /// <summary>
    /// The Tag of the first checked kind button is the category sent with the ticket; "bug" is used
    /// when none is checked.
    /// </summary>
    private string SupportKind =>
        new RadioButton[] { SupKindBug, SupKindPlayer, SupKindQuestion, SupKindOther }
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "bug";

    private void SupKind_Checked(object sender, RoutedEventArgs e)
    {
        if (SupMessage is not null) RefreshSupportTexts();   // sibling controls fire while InitializeComponent is still on the stack
    }

    private void RefreshSupportTexts()
    {
        if (SupMessage is null) return;                     // the same sibling-event constraint
        // The message box's Tag holds the placeholder, which changes with the ticket kind through
        // a key such as "sup_ph_bug".
        SupMessage.Tag = Loc.T("sup_ph_" + SupportKind);
        // Recent screenshots are read again on every refresh, so the count stays current.
        List<string> shots = SupportShots.Recent();
        SupAttachShots.Content = Loc.F("sup_attach_shots", shots.Count);
        SupAttachShots.IsEnabled = shots.Count > 0;
        // With no screenshots the box is cleared and disabled; the hint below then explains how
        // many are kept.
        if (shots.Count == 0)
            SupAttachShots.IsChecked = false;
        else if (!_supShotsTouched)
            SupAttachShots.IsChecked = true;                // default on, but only the first time: the player may clear it
        SupShotsHint.Text = Loc.F("sup_attach_shots_none", SupportShots.Keep);
        SupShotsHint.Visibility = shots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SupSendText.Text = Loc.T(_supBusy ? "sup_sending" : "sup_send");
        if (_myTickets is not null) RenderMyTickets(_myTickets);
    }

    private void SupAttachShots_Click(object sender, RoutedEventArgs e) => _supShotsTouched = true;

    private void SupMessage_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Shows used and allowed length, such as "42 / 2000" when MaxLength is 2000.
        SupCounter.Text = $"{SupMessage.Text.Length} / {SupMessage.MaxLength}";
    }

    private void ShowSupportStatus(string text, bool ok)
    {
        SupStatus.Text = text;
        // The same label shows success in the accent colour and errors in the danger colour.
        SupStatus.Foreground = (Brush)FindResource(ok ? "Accent" : "Danger");
    }

    private async void SupSend_Click(object sender, RoutedEventArgs e)
    {
        // A second click during a send is ignored.
        if (_supBusy) return;
        string text = SupMessage.Text.Trim();
        // The minimum counts characters after trimming: "  help me  " has 7 and is rejected.
        if (text.Length < 10) { ShowSupportStatus(Loc.T("sup_err_message"), false); SupMessage.Focus(); return; }
        // Marks the screenshot box as touched, so RefreshSupportTexts does not tick it again after
        // this send.
        _supShotsTouched = true;
        string kind = SupportKind;
        string contact = SupContact.Text.Trim();
        string character = SupCharacter.Text.Trim();
        // The screenshot list is read at send time, so files captured since the overlay opened are
        // included.
        List<string> shots = SupAttachShots.IsChecked == true ? SupportShots.Recent() : [];
        bool withLogs = SupAttachLogs.IsChecked == true;
        string? root = _game?.Root;
        string? modVersion = root is null ? null : new Updater(root).InstalledModVersion;

        SetSupportBusy(true);
        ShowSupportStatus("", true);
        Support.Result result;
        try
        {
            byte[]? logs = null;
            if (withLogs)
            {
                // If the log archive fails, the ticket is still sent, just without logs.
                try { logs = await Task.Run(() => CrashReporter.BuildSupportLogs(root, modVersion)); }
                catch (Exception ex) { Log.Write("support: logs zip " + ex.GetType().Name); }
            }
            result = await Support.SubmitAsync(kind, text, contact, character,
                CollectTech(modVersion), shots, logs, CancellationToken.None);
        }
        catch (Exception ex) { Log.Write("support: " + ex.GetType().Name); result = new(false, null, "net"); }
        finally { SetSupportBusy(false); }

        if (result.Ok)
        {
            Log.Write($"support: ticket #{result.Id} sent ({kind}, {shots.Count} shots, logs {(withLogs ? "yes" : "no")})");
            SupMessage.Text = "";                           // cleared so the same text is not sent twice
            ShowSupportStatus(Loc.F("sup_ok", result.Id?.ToString() ?? "?"), true);
            // After a successful send the ticket list reloads, so the new ticket appears.
            await LoadMyTicketsAsync();
        }
        else
        {
            string err = result.Error ?? "unknown";
            Log.Write("support: error " + err);
            string loc = "sup_err_" + err;
            // The error code selects "sup_err_" plus the code. If that lookup returns the key
            // itself, the raw code is shown inside the generic "sup_err_other" message.
            ShowSupportStatus(Loc.T(loc) != loc ? Loc.T(loc) : Loc.F("sup_err_other", err), false);
        }
    }

    private void SetSupportBusy(bool busy)
    {
        // The send label follows the busy flag, and RefreshSupportTexts reads the same flag after
        // a language change.
        _supBusy = busy;
        SupSendBtn.IsEnabled = !busy;                       // no second send while one is in flight
        SupSendText.Text = Loc.T(busy ? "sup_sending" : "sup_send");
    }

    /// <summary>Version, OS, language and screen size for the ticket.</summary>
    private Support.Tech CollectTech(string? modVersion)
    {
        string os = RuntimeInformation.OSDescription;
        // The screen size comes from SystemParameters, which WPF reports in device-independent
        // units, truncated to whole numbers.
        string screen = $"{(int)SystemParameters.PrimaryScreenWidth}x{(int)SystemParameters.PrimaryScreenHeight}";
        return new(StartupInfo.Version, modVersion, os, GameLang, screen);
    }

    private async void SupRefresh_Click(object sender, RoutedEventArgs e) => await LoadMyTicketsAsync();

    private async Task LoadMyTicketsAsync()
    {
        // A null list means the request failed, while an empty list means the account has no
        // tickets.
        List<Support.TicketView>? list = await Support.MineAsync(CancellationToken.None);
        if (_debugSamples) return;
        if (list is null)
        {
            // A failed refresh must not wipe a list that is already shown: report the problem, keep what is on screen.
            if (_myTickets is null)
            {
                SupMineEmpty.Text = Loc.T("sup_mine_offline");
                SupMineEmpty.Visibility = Visibility.Visible;
                SupMineList.ItemsSource = null;
            }
            return;
        }
        _myTickets = list;
        RenderMyTickets(list);
    }

    private void RenderMyTickets(List<Support.TicketView> list)
    {
        // The empty label always gets the "no tickets" text here, which replaces an earlier
        // offline message once a load succeeds.
        SupMineEmpty.Text = Loc.T("sup_mine_none");
        SupMineEmpty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each ticket is wrapped in a TicketRow, which supplies its texts and brushes.
        SupMineList.ItemsSource = list.Select(t => new TicketRow(t)).ToList();
    }

    private void ShowShotBanner(string text)
    {
        ShotBannerText.Text = text;
        ShotBanner.Visibility = Visibility.Visible;
        // The previous timer is stopped, so a new notice stays up its full 8 seconds.
        _shotBannerTimer?.Stop();
        _shotBannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _shotBannerTimer.Tick += (_, _) => { ShotBanner.Visibility = Visibility.Collapsed; _shotBannerTimer.Stop(); };
        _shotBannerTimer.Start();
    }

    private void DebugSupportView(bool filled, bool scrollEnd)
    {
    }

    // ---------------------------------------------------------------- chrome buttons

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        // Minimizing goes through the host window, because this view draws its own title bar.
        if (HostWindow is { } w) w.WindowState = WindowState.Minimized;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();                                           // a running check must not touch disposed state
        NG.Launcher.MainWindow.ArmForcedExit();
        // Closing goes through the host window, so the window's own closing logic runs as well.
        HostWindow?.Close();
    }

}
