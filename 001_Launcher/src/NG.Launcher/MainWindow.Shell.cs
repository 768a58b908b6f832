using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using SoltaNor.Launcher;
using Manifest = NG.Shared.Manifest;

namespace NG.Launcher;

/// <summary>Оболонка вікна: старт і закриття, перевірка гри, стан сервера, самооновлення, перемикач ігор.</summary>
public partial class MainWindow
{
    private readonly Settings _s = Settings.Current;
    private string? _user;
    private string? _hash;
    private readonly List<string> _repaired = [];
    private int _fullVerifiedFiles = -1;
    private (string key, object[] args) _statusMsg = ("", []);
    private readonly List<Notice> _notices = [];
    private readonly List<Notice> _ntfQueue = [];
    private string _ntfEmptyKey = "ntf_none";
    private string _supMineEmptyKey = "sup_mine_none";
    private string _checkPhase = "";
    private DateTime _presenceLast;
    private DateTime _supShownAt;
    private readonly DispatcherTimer _presenceTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _sysMonTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer _ticketTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _statusTicks;
    private readonly Dictionary<long, ReplyState> _replyStates = [];
    private readonly HashSet<long> _shownUnread = [];
    private List<Process> _staleGames = [];
    private readonly AttachmentSet _newAtt = new();
    private static volatile bool _forcedExit;
    private static readonly ImageSource BadgeDot = new DrawingImage(new GeometryDrawing(
        new SolidColorBrush(Color.FromRgb(229, 72, 77)), null, new EllipseGeometry(new Point(8, 8), 8, 8)));

    public MainWindow()
    {
        InitializeComponent();
        Ui.FitToScreen(this, 1100, 680, 1.5);
        var langs = Loc.Languages.Select(l => new LangItem(l.Code, l.Label)).ToList();
        LoginLang.ItemsSource = SetLang.ItemsSource = langs;
        LoginLang.SelectedItem = SetLang.SelectedItem = langs.FirstOrDefault(l => l.Code == Loc.I.Language) ?? langs[0];
        RefreshLangNote();
        SetAllowShots.IsChecked = _s.AllowSupportScreenshots;
        SetSendCrash.IsChecked = _s.SendCrashReports;
        SetSysMon.IsChecked = _s.SysMonitor;
        SetRadioStopGame.IsChecked = _s.RadioStopOnGame;
        SetDiscordDetails.IsChecked = _s.DiscordDetails;
        SetPrtScClip.IsChecked = _s.PrtScClipboard;
        SetPrtScSave.IsChecked = _s.PrtScSaveFile;
        _prtscUiReady = true;
        InitWindowModeSettings();
        SetDir.Text = _s.InstallDir;

        _sysMonTimer.Tick += (_, _) => RefreshSysMonText();
        _statusTimer.Tick += async (_, _) =>
        {
            if (GateSecondsLeft() > 0) { RefreshPlayButton(); return; }   // відлік «Вхід через m:ss»
            if (_readyAtTick == 0 && ++_statusTicks % 30 != 0) return;     // раз на 30 с, а після відліку — одразу
            _readyAtTick = 0;
            ApplyStatus(await Api.GetStatusAsync());
        };
        Loc.I.PropertyChanged += (_, _) => RefreshTexts();
        StartShots();
        StartPresencePolling();
        InitAccount();

        Loaded += async (_, _) =>
        {
            _statusTimer.Start();
            _ = SoltaNor.Launcher.CrashReporter.FlushPendingAsync();
            ApplyStatus(await Api.GetStatusAsync());
        };
        Closing += Window_Closing;
    }

    /// <summary>PrtSc і знімки на запит підтримки — за налаштуваннями й банером АА: при старті й щоразу, як АА знову на екрані.</summary>
    private void StartShots()
    {
        PrtScShot.Start(() => new PrtScShot.Options(_s.PrtScClipboard, _s.PrtScSaveFile), () => false);
        RemoteShots.OnShotNotice = ShowShotBanner;
        RemoteShots.Start(() => _s.AllowSupportScreenshots);
    }

    // ── старт гри / перевірка ───────────────────────────────────────

    private void Play_Click(object sender, RoutedEventArgs e) => RunMainAction();

    /// <summary>Перевірка гри: тека (один раз), маніфест, файли. Повна SHA-256 — для Manual і AfterCrash.</summary>
    private async Task CheckGameAsync(bool fromStart = false, bool noInternetIsFatal = false)
    {
        int gen = ++_checkGen;
        CheckProgress("dir");
        SetState(GameState.Checking, CheckingStatusKey);
        StartCheckWatchdog(gen);
        try
        {
            if (!_gameDirResolved)
            {
                await ResolveGameDirAsync();
                _gameDirResolved = true;
                SetDir.Text = _s.InstallDir;
            }
            CheckProgress("manifest");
            var fetch = Api.GetManifestAsync();
            if (fromStart) _ = RunSelfUpdateAsync(fetch, false);   // той самий маніфест — без другого запиту
            Manifest? m = null;
            try
            {
                // перед запуском маніфест чекаємо недовго: тоді перевіряємо за попереднім
                if (_fileCheckMode != FileCheckMode.PreLaunch || await Task.WhenAny(fetch, Task.Delay(PreLaunchManifestWait)) == fetch)
                    m = await fetch;
            }
            catch (Exception ex) { Log.Write("перевірка гри: маніфест " + ex.GetType().Name); }
            if (gen != _checkGen) return;
            if (m?.RedirectChannel is { Length: > 0 } rc && rc != Config.Channel)
            {
                // сервер переїхав на інший канал (10.0): новий клієнт — у Game10 поруч зі старою грою
                Log.Write($"канал: /dl{Config.Channel} → /dl{rc}");
                Config.Channel = rc;
                if (!_redirectNoticeShown) { _redirectNoticeShown = true; MessageBox.Show(this, Loc.T("redirect_10"), "NG WORLD"); }
                var g10 = Path.Combine(Path.GetDirectoryName(_s.InstallDir)!, "Game10");
                if (!string.Equals(_s.InstallDir, g10, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("папка гри: " + _s.InstallDir + " → " + g10);
                    _s.InstallDir = SetDir.Text = g10;
                    _s.Save();
                }
                m = await Api.GetManifestAsync();
                if (gen != _checkGen) return;
            }
            if (m is null && (noInternetIsFatal || _manifest is null))
            {
                SetState(GameState.Offline, "st_offline");
                ReportCheck("offline");
                return;
            }
            if (m is null) Log.Write("перевірка гри: маніфест недоступний — перевіряю за попереднім");
            _manifest = m ?? _manifest;
            if (m is not null) Radio.Configure(m.Radio);
            await CheckFilesAsync(new Updater(_s.InstallDir), _fileCheckMode is FileCheckMode.Manual or FileCheckMode.AfterCrash, gen, CheckProgress);
        }
        catch (Exception ex)
        {
            if (gen != _checkGen) return;
            Log.Write($"перевірка гри ({_checkPhase}): {ex.GetType().Name}: {ex.Message}");
            ShowProgress(false);
            SetState(GameState.Retry, "st_check_failed");
            ReportCheck("error " + _checkPhase + " " + ex.GetType().Name);
        }
        finally
        {
            // відкладене оновлення лаунчера: перевірка (і оновлення гри) завершились, гра не стартує
            if (gen == _checkGen && _stagedLauncher is not null && _fileCheckMode != FileCheckMode.PreLaunch
                && _state is not (GameState.Checking or GameState.Busy or GameState.Running))
                _ = RunSelfUpdateAsync(null, false);
        }
    }

    /// <summary>Страховка від тихого зависання: без руху CheckStallSeconds — пропонуємо «Повторити».</summary>
    private void StartCheckWatchdog(int gen)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) =>
        {
            if (gen != _checkGen || _state != GameState.Checking) { timer.Stop(); return; }
            if (DateTime.UtcNow - _checkProgressUtc < TimeSpan.FromSeconds(CheckStallSeconds)) return;
            timer.Stop();
            Log.Write($"перевірка гри: {CheckStallSeconds} с без руху ({_checkPhase}) — пропоную повторити");
            SetState(GameState.Retry, "st_check_stuck");
            ReportCheck("stuck " + _checkPhase);
        };
        timer.Start();
    }

    /// <summary>Підсумок перевірки — у «слід»; на портал іде лише перший за запуск лаунчера.</summary>
    private void ReportCheck(string result)
    {
        try
        {
            Log.Write("перевірка гри: " + result);
            StartupTrace.Step("check", result);
            if (_checkReported) return;
            _checkReported = true;
            Api.ReportCrashAsync(new
            {
                kind = "check",
                user = _user,
                version = StartupTrace.Version,
                result,
                phase = _checkPhase,
                installDir = _s.InstallDir,
                elevated = Elevation.IsElevated,
                trace = Log.Tail(30)
            });
        }
        catch (Exception ex) { Log.Write("звіт перевірки: " + ex.GetType().Name); }
    }

    private async Task<bool> EnsureGameDllsAsync(string exe) =>
        await ShowMissingGameDllsAsync(exe, "prelaunch", null, null, prelaunch: true) is not false;

    private void StoreToken(string token)
    {
        _token = token;
        _tokenUtc = DateTime.UtcNow;
    }

    private void ShowAccessClosed(string? text)
    {
        AccessCard.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        AccessAccount.Text = Loc.F("access_account", _user ?? "");
        AccessText.Text = text ?? "";
    }

    // ── сервер: стан і вхід ─────────────────────────────────────────

    private void ApplyStatus(ServerStatus? st)
    {
        if (st is null)
        {
            if (++_statusFails < 3 || _server == ServerGate.Unknown) return;   // один збій — не привід
            Log.Write("сервер: стан недоступний");
            _server = ServerGate.Unknown;
            ServerText.Text = Loc.T("server_offline");
            ServerDot.Fill = (Brush)FindResource("Muted");
            RefreshPlayButton();
            return;
        }
        _statusUtc = DateTime.UtcNow;
        _statusFails = 0;
        _loginOpen = st.LoginOpen;
        if (st.ReadyIn is > 0) _readyAtTick = Environment.TickCount64 + st.ReadyIn.Value * 1000L;
        var gate = !st.Online ? ServerGate.Off
            : st.ReadyIn is > 0 ? ServerGate.Gate
            : st.LoginOpen == false ? ServerGate.Closed
            : ServerGate.Open;
        if (gate != _server) Log.Write($"сервер: {_server} → {gate}, гравців {st.Players}" + (st.ReadyIn is > 0 ? $", вхід через {st.ReadyIn} с" : ""));
        _server = gate;
        ServerText.Text = st.Online ? Loc.F("players_online", st.Players) : Loc.T("server_offline");
        ServerDot.Fill = (Brush)FindResource(st.Online ? "Accent" : "Danger");
        RefreshPlayButton();
    }

    private int GateSecondsLeft() =>
        (int)Math.Max(0, Math.Ceiling((_readyAtTick - Environment.TickCount64) / 1000.0));

    // ── самооновлення лаунчера ──────────────────────────────────────

    /// <summary>Нова версія з маніфесту: завантажити; поки йде перевірка, оновлення гри чи гра — чекати
    /// (CheckGameAsync повертається сюди), далі встановити й перезапуститись.</summary>
    private async Task RunSelfUpdateAsync(Task<Manifest?>? manifestTask, bool userClicked)
    {
        if (_selfUpdateBusy) return;
        _selfUpdateBusy = true;
        string v = "?";
        try
        {
            var m = await (manifestTask ?? Api.GetManifestAsync());
            if (m is null || !await SelfUpdate.IsNeededAsync(m)) return;
            v = m.Launcher.Version;
            if (_stagedLauncher is null)
            {
                ShowUpdateBanner(Loc.T("st_launcher_update"), false);
                _stagedLauncher = await SelfUpdate.DownloadAsync(m, new Progress<int>(p => ShowUpdateBanner(Loc.F("upd_downloading", v, p), false)), CancellationToken.None);
                Log.Write($"самооновлення: {v} завантажено");
            }
            if (_state is GameState.Checking or GameState.Busy or GameState.Running)
            {
                ShowUpdateBanner(Loc.F("upd_waiting", v), false);
                return;
            }
            ShowUpdateBanner(Loc.F("upd_installing", v), false);
            // тека лаунчера закрита на запис: UAC — лише після натискання «Оновити», спершу пояснення
            if (await SelfUpdate.InstallAsync(_stagedLauncher, userClicked, () => MessageBox.Show(this, Loc.F("upd_uac_note", v), "NG WORLD")) == SelfUpdate.Outcome.Restarting)
            {
                Log.Write($"самооновлення: {v} встановлено — перезапуск");
                ArmForcedExit();
                Application.Current.Shutdown();
                return;
            }
            _stagedLauncher = null;
            ShowUpdateBanner(Loc.F("upd_failed", v), true);
        }
        catch (Exception ex)
        {
            Log.Write($"самооновлення ({v}): {ex.GetType().Name}: {ex.Message}");
            _stagedLauncher = null;
            if (v != "?" || userClicked) ShowUpdateBanner(Loc.F("upd_failed", v), true);
        }
        finally { _selfUpdateBusy = false; }
    }

    private void ShowUpdateBanner(string text, bool button)
    {
        UpdateBannerText.Text = text;
        UpdateBannerBtn.Visibility = button ? Visibility.Visible : Visibility.Collapsed;
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private async void UpdateLauncher_Click(object sender, RoutedEventArgs e) => await RunSelfUpdateAsync(null, true);

    // ── підтримка, бейджі, посилання ────────────────────────────────

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        NavSupport.IsChecked = true;
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SupportOverlay.Visibility = Visibility.Visible;
        _sysMonTimer.Stop();
        _supShownAt = DateTime.UtcNow;
        HookAttachments();
        _ = RefreshTicketsAsync();
    }

    private void SetUnreadBadge(int n)
    {
        _unread = n;
        SupBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        SupBadgeText.Text = n > 9 ? "9+" : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SupBadge.ToolTip = Loc.F("sup_badge_tip", n);
        UpdateTaskbarBadge();
    }

    /// <summary>Червона крапка на кнопці в панелі завдань: непрочитані повідомлення й відповіді підтримки.</summary>
    private void UpdateTaskbarBadge()
    {
        TaskbarItemInfo ??= new TaskbarItemInfo();
        TaskbarItemInfo.Overlay = _ntfUnread + _unread > 0 ? BadgeDot : null;
        TaskbarItemInfo.Description = string.Join("\n",
            new[] { _ntfUnread > 0 ? Loc.F("ntf_badge_tip", _ntfUnread) : "", _unread > 0 ? Loc.F("sup_badge_tip", _unread) : "" }
                .Where(t => t.Length > 0));
    }

    private void ShowSupportStatus(string text, bool ok)
    {
        SupStatus.Text = text;
        SupStatus.Foreground = (Brush)FindResource(ok ? "Accent" : "Danger");
    }

    internal static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(HostResolver.BrowserUrl(url)) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Log.Write("посилання: " + ex.GetType().Name); }
    }

    /// <summary>Тексти, які ставить код, — заново після зміни мови.</summary>
    private void RefreshTexts()
    {
        if (_statusMsg.key.Length > 0) StatusText.Text = Loc.F(_statusMsg.key, _statusMsg.args);
        NtfEmpty.Text = Loc.T(_ntfEmptyKey);
        SupMineEmpty.Text = Loc.T(_supMineEmptyKey);
        RefreshPlayButton();
        RefreshLangNote();
        RefreshModeList();
        RefreshResolutionList();
    }

    // ── АА / RP ─────────────────────────────────────────────────────

    /// <summary>"rp" — екран NG Bohemia (один RolePlayView на весь запуск) поверх АА; "aa" — знову АА.</summary>
    public void SelectGame(string game)
    {
        bool rp = game == "rp";
        if (rp)
        {
            if (_rpView is null)
            {
                RolePlayView.AccountTokenProvider = RpTokenAsync;
                RpHost.Children.Insert(0, _rpView = new RolePlayView());
            }
            else _rpView.StartShots();   // знімки знову за налаштуваннями й банером RP
            SoltaNor.Launcher.Loc.I.SetLanguage(Loc.I.Language);   // мова RP іде за лаунчером
            RolePlayView.AccountName = _user ?? "";
            _rpView.RefreshAccountName();
            _rpView.ResetToHome();
        }
        else StartShots();
        RpHost.Visibility = rp ? Visibility.Visible : Visibility.Collapsed;
        AaScreen.Visibility = rp ? Visibility.Collapsed : Visibility.Visible;
        Log.Write("гра: " + (rp ? "NG Bohemia" : "NG MMORPG"));
    }

    /// <summary>Ключ входу в RP з порталу NG (той самий акаунт, що й для АА).</summary>
    private async Task<(string Name, string? Token, string? Deny)> RpTokenAsync()
    {
        if (string.IsNullOrEmpty(_hash)) return ("", null, null);
        var r = await Api.LoginAsync(_user, _hash, "rp");
        if (r.Ok) return (r.Username ?? _user ?? "", r.Token, null);
        return ("", null, r.IsHwidLimit ? "hwid_limit" : r.Error == "banned" ? "banned" : null);
    }

    // ── вікно: перетягування, згорнути, закрити ─────────────────────

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.GetPosition(this).Y <= 36) DragMove();   // смуга заголовка (і в АА, і в RP)
    }

    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Оновлення гри чи зайнятий RP не обриваємо — вікно лише згортається. Гра запущена —
    /// Discord передаємо фоновому процесу.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_state == GameState.Busy || _rpView is { IsBusyOrRunning: true })
        {
            Log.Write("закриття: триває оновлення або гра RP — вікно згорнуто");
            e.Cancel = true;
            WindowState = WindowState.Minimized;
            return;
        }
        DiscordPresence.HandOff();
        ArmForcedExit();
    }

    /// <summary>Процес завершиться, навіть якщо після закриття вікна його щось тримає (потоки, хуки, запити).</summary>
    public static void ArmForcedExit() => _forcedExit = true;

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        if (_forcedExit)
            new Thread(() => { Thread.Sleep(TimeSpan.FromSeconds(5)); Environment.Exit(0); })
                { IsBackground = true, Name = "forced-exit" }.Start();
    }
}
