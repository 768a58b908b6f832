/*
 * Runs the game lifecycle for the launcher window: it checks installed files against the manifest,
 * applies small updates on its own, launches the game (optionally with a one-time passport token),
 * watches the running process on a timer, and handles its exit with crash reporting and a fresh
 * check. Shared fields tie these steps together: _checkGen drops results of superseded checks,
 * _gameSession drops exit events from older sessions, and _cts is replaced for each check or
 * apply. _gameExitFire is the single exit callback, and the process watcher, the watch timer and
 * the kill button all invoke it.
 */
using System.Diagnostics; using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using NG.Shared;

namespace NG.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// gen is the generation of this check. After every await the method compares it with
    /// _checkGen, so a newer check silently wins and this one stops updating the UI. _manifest must
    /// be set before calling.
    /// </summary>
    private async Task CheckFilesAsync(Updater updater, bool fullVerify, int gen, Action<string> phase)
    {
        _cts = new CancellationTokenSource();
        try
        {
            phase("files");
            ShowProgress(true);
            var progress = new UiProgress<UpdateProgress>(p =>
            {
                // Reports from an outdated check, or after the state has left Checking/Retry, are
                // ignored. A report arriving in Retry means the check is alive again, so the state
                // goes back to Checking and the watchdog restarts for this generation.
                // _checkProgressUtc records when progress was last seen.
                if (gen != _checkGen || _state is not (GameState.Checking or GameState.Retry)) return;
                _checkProgressUtc = DateTime.UtcNow;
                if (_state == GameState.Retry)
                {
                    _state = GameState.Checking;
                    RefreshPlayButton();
                    StartCheckWatchdog(gen);
                }
                StatusText.Text = p.Status; Progress.Value = p.Fraction;
            });
            // The manifest and token are copied into locals so the background lambda does not read
            // the fields, which a later call may replace.
            var manifest = _manifest!;
            var token = _cts.Token;
            // Passing the token to Task.Run as well means a cancel before the work starts still
            // ends in OperationCanceledException.
            _plan = await Task.Run(() => updater.CheckAsync(manifest, fullVerify, progress, token), token);
            if (gen != _checkGen) return;
            if (fullVerify) _fullVerifiedFiles = manifest.Files.Count;
            // Mismatches are logged only outside Normal mode, with at most 15 paths; for 20
            // mismatches the log lists 15 paths followed by an ellipsis.
            if (_fileCheckMode != FileCheckMode.Normal && !_plan.IsEmpty)
                Log.Write($"перевірка файлів ({_fileCheckMode}{(fullVerify ? ", SHA-256 усіх" : "")}): не збігаються {_plan.Files.Count} з {manifest.Files.Count}: "
                    + string.Join(", ", _plan.Files.Take(15).Select(f => f.Path)) + (_plan.Files.Count > 15 ? " …" : "")
                    + (_plan.FreshInstall ? " [немає exe — повне встановлення]" : ""));
            ShowProgress(false);
            // Precedence: an empty plan is "ready"; otherwise a fresh install outranks a full pak,
            // which outranks a plain update.
            ReportCheck(_plan.IsEmpty ? "ready" : _plan.FreshInstall ? "need_install" : _plan.FullPak ? "need_full_pak" : "need_update");
            if (_plan.IsEmpty)
            {
                SetState(GameState.Ready, "st_ready");
                string dir = _s.InstallDir;
                // The install dir is captured first, and remembering it runs fire-and-forget off
                // the UI thread.
                _ = Task.Run(() => GameLocation.Remember(dir));
                // Looking for stale game processes happens only in Normal or Manual check mode.
                if (_fileCheckMode == FileCheckMode.Normal || _fileCheckMode == FileCheckMode.Manual)
                    DetectStaleGamesAsync();
            }
            else if (_plan.FreshInstall)
                SetState(GameState.NeedInstall, "st_need_install", Updater.FormatSize(_plan.DownloadBytes), Updater.FormatSize(_plan.DiskBytes + _plan.DownloadBytes));
            else if (_plan.FullPak)
                SetState(GameState.NeedUpdate, "st_need_full", Updater.FormatSize(_plan.DownloadBytes));
            else
                SetState(GameState.NeedUpdate, "st_need_update", Updater.FormatSize(_plan.DownloadBytes));
            // лише чекані файли еталонного розгортання лавер розкладає сам; повне game_pak (локалі,
            // бінарі) ставиться ТІЛЬКИ після «Встановити/Перевстановити» — межа, яку гравець бачить
            if (_state == GameState.NeedUpdate && !_plan.FullPak) await ApplyUpdateAsync();
            else if (_plan.FullPak) Log.Write("план: повне завантаження game_pak у " + _s.InstallDir + " — чекаю підтвердження гравця");
        }
        catch (OperationCanceledException)
        {
            // Cancellation of a superseded check is ignored; for the current check it leaves
            // NeedUpdate with a cancelled message.
            if (gen != _checkGen) return;
            ShowProgress(false); SetState(GameState.NeedUpdate, "st_cancelled");
        }
        catch (Exception ex)
        {
            // Failures are reported only for the current generation, so errors from an abandoned
            // check never overwrite newer state.
            if (gen != _checkGen) return;
            ShowProgress(false); SetErrorState(GameState.NeedUpdate, "st_update_failed", ex);
            ReportCheck("error files " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Needs both the manifest and the plan. It first requires free space for the on-disk bytes
    /// plus the download, e.g. 2 GB + 500 MB needs 2.5 GB. If space is short it keeps the current
    /// state and only shows the size message. After a successful apply it runs a fresh check, so
    /// the final state comes from that check rather than from this method.
    /// </summary>
    private async Task ApplyUpdateAsync()
    {
        if (_manifest is null || _plan is null) return;
        // GetFullPath resolves a relative install dir before its root is taken, so DriveInfo gets
        // an actual drive root.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_s.InstallDir))!);
        long need = _plan.DiskBytes + _plan.DownloadBytes;
        if (drive.AvailableFreeSpace < need) { SetState(_state, "st_disk", Updater.FormatSize(need)); return; }
        _cts = new CancellationTokenSource();
        SetState(GameState.Busy, "st_checking");
        ShowProgress(true); CancelBtn.Visibility = Visibility.Visible;
        try
        {
            // Progress is shown only while Busy, so late reports cannot overwrite the status set
            // after the apply ends.
            var progress = new UiProgress<UpdateProgress>(p => { if (_state == GameState.Busy) { StatusText.Text = p.Status; Progress.Value = p.Fraction; } });
            await new Updater(_s.InstallDir).ApplyAsync(_manifest, _plan, progress, _cts.Token);
            NoteApplied(_plan);
            CancelBtn.Visibility = Visibility.Collapsed;
            await CheckGameAsync(false);
        }
        catch (OperationCanceledException) { SetState(GameState.NeedUpdate, "st_cancelled"); }
        catch (Exception ex) { SetErrorState(GameState.NeedUpdate, "st_update_failed", ex); }
        finally { CancelBtn.Visibility = Visibility.Collapsed; ShowProgress(false); }
    }

    /// <summary>
    /// Launch pipeline: server params, then the passport token if the profile needs one, then
    /// runtime and DLL checks, then stale-process cleanup. After that it starts the process,
    /// attaches the monitors, splash, icon and presence, and arms the exit watcher. Each gate that
    /// fails sets a Ready or Offline message and returns without launching.
    /// </summary>
    private async Task LaunchGameAsync()
    {
        var exe = new Updater(_s.InstallDir).GameExe;
        if (!ServerParams.CanLaunch)
        {
            Log.Write("запуск гри: канал /dl" + Config.Channel + " без параметрів сервера — відмова");
            SetState(GameState.Offline, "st_no_server");
            return;
        }
        // A passport channel forces the Passport10 profile; otherwise the profile comes from
        // settings.
        var profile = ServerParams.IsPassport ? LaunchProfile.Passport10 : ServerParams.Profile(_s);
        string? token = null;
        if (profile.Passport)
        {
            SetState(GameState.Busy, "st_launching");
            try
            {
                // A successful login clears any earlier access-closed notice and stores a new
                // token. "network" and "rate_limited" errors fall through to the token from the
                // last sign-in. Any other error stops the launch with its message.
                var r = await Api.LoginAsync(_user, _hash, "mmorpg");
                if (r.Ok) ShowAccessClosed(null); // портал живий → попереднє «аккаунт закритий» хибно
                if (r.Ok && !string.IsNullOrWhiteSpace(r.Token)) StoreToken(r.Token);
                else if (r.Ok) Log.Write("запуск гри: портал не повернув token (поле token у /api/login відсутнє)");
                else if (r.Error is not ("network" or "rate_limited"))
                {
                    Log.Write("запуск гри: /api/login → " + r.Error + (r.Reason is { Length: > 0 } ? "/" + r.Reason : ""));
                    if (r.IsAccessClosed)
                    {
                        ShowAccessClosed(r.ErrorText());
                        SetState(GameState.Ready, "access_status");
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(r.Message)) SetState(GameState.Ready, "st_text", r.Message);
                    else SetState(GameState.Ready, r.IsHwidLimit ? "err_hwid_limit" : "err_" + r.Error);
                    return;
                } else Log.Write("запуск гри: портал недоступний (" + r.Error + ") — пробую token з входу");
            }
            catch (Exception ex) { Log.Write("запуск гри: /api/login " + ex.GetType().Name); }
            // Резервний ключ: token з останнього входу — якщо портал недоступний або повернув без нього.
            if (_token is not null && DateTime.UtcNow - _tokenUtc < TimeSpan.FromMinutes(8)) token = _token;
            if (token is null) { Log.Write("запуск гри: немає «паспорта» — гру не запускаю"); SetState(GameState.Ready, "st_no_token"); return; }
            _token = null; // token живе один запуск
        }
        // Either check may prompt the player; false means declined or still missing, and the
        // launch stops.
        if (!await EnsureGameRuntimesAsync(exe)) return;
        if (!await EnsureGameDllsAsync(exe)) return;
        // The process is started from the resolved path, which may differ from the updater's exe.
        var launchExe = GameExeAlias.Resolve(_s.InstallDir, exe);
        GameRuntimes.EnsureWerLocalDumps(launchExe);
        ClearStaleGames();
        OfferKillStaleGames();
        var startedUtc = DateTime.UtcNow; // до запуску — щоб знайти свіжі crash-репорти
        var crashUser = _user; // запам’ятали для репорту
        var loginHost = ServerParams.LoginHost;
        // If resolution throws, the original host name is passed on unchanged.
        try { loginHost = await Task.Run(() => HostResolver.ToIPv4(ServerParams.LoginHost)); } catch { }
        Process p;
        try
        {
            SetState(GameState.Running, "st_launching");
            p = GameLauncher.Launch(launchExe, loginHost, ServerParams.LoginPort, _user, _hash, ServerParams.GameLocale(_s), profile, token);
        }
        catch (GameExitedEarlyException early)
        {
            int? code = early.ExitCode;
            await OnGameExitedAsync(null, code, startedUtc, crashUser, ++_gameSession);
            if (_state == GameState.Ready && _statusMsg.key.Length == 0)
                SetState(GameState.Ready, "st_game_closed_early");
            return;
        }
        catch (Exception ex) { Log.Write("запуск гри: " + ex.GetType().Name + ": " + ex.Message); SetState(GameState.Ready, "st_launch_failed"); return; }
        // The session number is captured in the exit callback; the handler ignores callbacks whose
        // number no longer matches _gameSession.
        int session = ++_gameSession;
        _gameProcess = p;
        if (_s.RadioStopOnGame && Radio.IsActive) Radio.Stop("game");
        AccountLinksPanel.NoteLaunch("aa");
        _gameStartedUtc = startedUtc;
        _watch = new GameWatchState(startedUtc);
        _lastHealth = GameHealth.Loading;
        _killedByPlayer = false;
        // Each optional attachment is wrapped on its own, so one failure only logs and never stops
        // the others or the launch.
        try { SysMonitor.Start(p, _user); } catch (Exception mex) { Log.Write("монітор ресурсів: " + mex.GetType().Name); }
        try { new SplashWindow(p).Show(); } catch (Exception sex) { Log.Write("заставка: " + sex.GetType().Name); }
        try { GameIcon.Attach(p); } catch (Exception iex) { Log.Write("іконка вікна гри: " + iex.GetType().Name); }
        PaymentListener.GameRunning = true;
        try { DiscordPresence.Start(p.Id); } catch { }
        // The exit watcher fires on another thread, so the handler is marshalled to the
        // dispatcher. Storing the callback lets the watch timer and the kill button trigger the
        // same handler.
        _gameExitFire = GameProcess.WatchExit(p, () => Dispatcher.BeginInvoke(
            new Action(() => OnGameExitedAsync(p, null, startedUtc, crashUser, session))));
        StartGameWatch();
        if (_gameProcess is not null) WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// An empty missing list returns true without prompting.
    /// </summary>
    private async Task<bool> EnsureGameRuntimesAsync(string exe)
    {
        var miss = await Task.Run(() => GameRuntimes.Check(exe));
        if (miss.Count == 0) return true;
        Log.Write("компоненти Windows: бракує " + string.Join(", ", miss.Select(m => m.Key)));
        return await InstallRuntimesAsync(miss, "rt_ask");
    }

    /// <summary>
    /// Called after an early exit that looks like a missing runtime. Missing DLLs are checked
    /// first; a non-null result means that path already dealt with it. With nothing missing, the
    /// raw code is shown as unsigned hex, e.g. -1 becomes 0xFFFFFFFF.
    /// </summary>
    private async Task OfferRuntimesAfterFailureAsync(int exitCode)
    {
        var exe = new Updater(_s.InstallDir).GameExe;
        if (await ShowMissingGameDllsAsync(exe, "exit_dll", exitCode, null, false) is not null) return;
        var miss = await Task.Run(() => GameRuntimes.Check(exe));
        Log.Write($"гра не стартувала (0x{(uint)exitCode:X8}): бракує {(miss.Count == 0 ? "нічого (компоненти на місці)" : string.Join(", ", miss.Select(m => m.Key)))}");
        if (miss.Count == 0)
        {
            MessageBox.Show(this, Loc.F("rt_failed_unknown", "0x" + ((uint)exitCode).ToString("X8")), "GAME PORTAL", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await InstallRuntimesAsync(miss, "rt_ask_after_fail");
    }

    /// <summary>
    /// Asks with a bulleted list, defaulting to Yes. Declining returns false with a "needed"
    /// message. Install status comes from another thread, so it is written through
    /// Dispatcher.Invoke.
    /// </summary>
    private async Task<bool> InstallRuntimesAsync(List<GameRuntimes.Missing> missing, string askKey)
    {
        var list = string.Join("\n", missing.Select(m => "• " + m.Name));
        bool yes = MessageBox.Show(this, Loc.F(askKey, list), "GAME PORTAL", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.Yes;
        Log.Write("компоненти Windows: встановлення " + (yes ? "підтверджено" : "відхилено") + " гравцем");
        if (!yes)
        {
            SetState(GameState.Ready, "rt_needed");
            return false;
        }
        SetState(GameState.Busy, "rt_preparing");
        var failed = await GameRuntimes.InstallAsync(missing, s => Dispatcher.Invoke(() => StatusText.Text = s));
        // Failures reported by the installer are trusted as they are; if none were reported, a
        // re-check confirms the runtimes are really present.
        var still = failed.Count > 0 ? failed : await Task.Run(() => GameRuntimes.Check(new Updater(_s.InstallDir).GameExe));
        if (still.Count > 0)
        {
            Log.Write("компоненти Windows: не встановлено " + string.Join(", ", still.Select(m => m.Key)));
            MessageBox.Show(this, Loc.F("rt_install_failed", string.Join("\n", still.Select(m => "• " + m.Name + " — " + m.Url))), "GAME PORTAL", MessageBoxButton.OK, MessageBoxImage.Error);
            SetState(GameState.Ready, "rt_needed");
            return false;
        }
        SetState(GameState.Ready, "rt_done");
        return true;
    }

    /// <summary>
    /// Runs once per session: the guard drops events from older sessions. _watch and
    /// _killedByPlayer are read before StopGameWatch, because that call clears _watch.
    /// </summary>
    private async Task OnGameExitedAsync(Process? p, int? knownCode, DateTime startedUtc, string crashUser, int session)
    {
        if (session != _gameSession) return; // застаріла подія — це вже не ця сесія
        bool hadWindow = _watch?.HadWindow ?? false; // для підказки «запустіть ще раз», якщо миготіло й закрилось
        bool killed = _killedByPlayer;
        _killedByPlayer = false;
        StopGameWatch();
        KillGameBtn.Visibility = Visibility.Collapsed;
        PaymentListener.GameRunning = false;
        try { DiscordPresence.Stop(); } catch { }
        _gameProcess = null; _gameExitFire = null;
        // knownCode comes from the early-exit path; otherwise the code is read from the process
        // and may be null.
        var code = knownCode ?? GameProcess.ExitCode(p);
        Log.Write($"гра закрилась: код {code switch { int v => "0x" + ((uint)v).ToString("X8"), null => "?" }}, сесія {(int)(DateTime.UtcNow - startedUtc).TotalSeconds} с");
        SetState(GameState.Checking, "st_checking");
        try { WindowState = WindowState.Normal; Activate(); } catch { }
        var sessionLen = DateTime.UtcNow - startedUtc;
        // An early failure starts file verification right away, so it runs alongside the monitor
        // and crash collection.
        bool early = code is int c && IsEarlyFailure(c, sessionLen);
        Task? verify = early ? VerifyAfterCrashAsync() : null;
        SysMonitor.Report? sys = null;
        try {
            var stopMon = Task.Run(() => SysMonitor.Stop("exit", code));
            // The monitor stop is awaited for at most 10 seconds; on timeout the report is sent
            // without its data.
            if (await Task.WhenAny(stopMon, Task.Delay(TimeSpan.FromSeconds(10))) == stopMon) sys = stopMon.Result;
            else Log.Write("монітор ресурсів: зупинка затрималась — продовжую без нього");
        } catch { }
        bool crashed = code is int k && CrashReporter.IsCrashCode(k);
        try { var collect = CrashReporter.OnGameExitedAsync(code ?? -1, startedUtc, DateTime.UtcNow, crashUser, ServerParams.GameLocale(_s), (_user, _hash), sys);
              // Crash collection gets 40 seconds when the exit code already marks a crash,
              // otherwise 25. The collector can also mark the session as crashed.
              if (await Task.WhenAny(collect, Task.Delay(TimeSpan.FromSeconds(crashed ? 40 : 25))) == collect) crashed |= collect.Result;
              else Log.Write("звіт про збій: збір затримався — продовжую"); }
        catch (Exception ex) { Log.Write("звіт про збій: " + ex.GetType().Name); }
        // The report call is not awaited, but the hardware spec and ID are gathered first. The
        // version has three components.
        try { Api.ReportCrashAsync(new("session", crashUser, code is int v ? "0x" + ((uint)v).ToString("X8") : "unknown",
            crashed, crashed ? "crash" : "exit", (long)(DateTime.UtcNow - startedUtc).TotalSeconds,
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3), await Task.Run(HardwareId.CollectSpecs), await Task.Run(HardwareId.Collect),
            sys?.Summary, Log.Tail(40)));
        } catch { }
        // Counts consecutive crashed sessions; any clean exit resets it to zero.
        _crashStreak = crashed ? _crashStreak + 1 : 0;
        // A crash also triggers verification if the session was short or this is the second crash
        // in a row. A second crash after a long session verifies with early = false.
        if (verify is null && crashed && (sessionLen < EarlyCrashWindow || _crashStreak >= 2))
        { early = sessionLen < EarlyCrashWindow; verify = VerifyAfterCrashAsync(); }
        // The verification path ends the handler here, skipping the runtime offer and the normal
        // check.
        if (verify is not null) { RunSelfUpdateAsync(null, false); await FinishAfterCrashAsync(verify, code, sessionLen, early); return; }
        if (code is int m && GameRuntimes.IsMissingRuntimeExit(m) && DateTime.UtcNow - startedUtc < TimeSpan.FromMinutes(1))
        {
            try { await OfferRuntimesAfterFailureAsync(m); }
            catch (Exception ex) { Log.Write("компоненти Windows після збою: " + ex.GetType().Name); }
        }
        RunSelfUpdateAsync(null, false);
        try { await CheckGameAsync(false); }
        catch (Exception ex) { Log.Write("перевірка після гри: " + ex.GetType().Name); SetState(GameState.Retry, "st_check_failed"); }
        // The no-window hint appears only if no window ever showed, the player did not kill the
        // game, the session lasted under a minute, and the check ended Ready without a message of
        // its own.
        if (!hadWindow && !killed && sessionLen < TimeSpan.FromMinutes(1) && _state == GameState.Ready && _statusMsg.key.Length == 0)
            SetState(GameState.Ready, "st_game_closed_nowindow", code is int v ? "0x" + ((uint)v).ToString("X8") : "?");
    }

    /// <summary>
    /// Stopping first ensures only one timer ticks; the interval is 3 seconds.
    /// </summary>
    private void StartGameWatch()
    {
        StopGameWatch();
        _gameWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _gameWatch.Tick += (_, _) => GameWatchTick();
        _gameWatch.Start();
    }

    /// <summary>
    /// Also clears _watch, which is why the exit handler reads HadWindow before calling this.
    /// </summary>
    private void StopGameWatch() { _gameWatch?.Stop(); _gameWatch = null; _watch = null; }

    private void GameWatchTick()
    {
        try
        {
            var p = _gameProcess;
            // Once the process is gone, the stored exit callback is fired. Without one, a state
            // still in Running falls back to Ready so the UI cannot stay stuck.
            if (p is null || GameProcess.HasExited(p)) { var f = _gameExitFire; if (f is not null) f.Invoke(); else if (_state == GameState.Running) { StopGameWatch(); SetState(GameState.Ready, "st_ready"); } return; }
            // _watch is re-created from the stored start time if something cleared it while the
            // game still runs.
            var w = _watch ??= new GameWatchState(_gameStartedUtc);
            var now = DateTime.UtcNow;
            var mw = GameProcess.MainWindow(p);
            // Hang detection is attempted only when a main window exists.
            var health = w.Update(new(now, Exited: false, HasWindow: mw != IntPtr.Zero, Hung: mw != IntPtr.Zero && GameProcess.IsHung(p), FreshCrashFile: CrashReporter.HasFreshCrashFile(_gameStartedUtc)));
            ApplyGameHealth(health, w.Elapsed(now));
        }
        catch (Exception ex) { Log.Write("сторож гри: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Logs and refreshes the play button only when the health changes. The status text is written
    /// only when it differs. The kill button is visible only during LoadingSlow. Stuck states
    /// restore a minimized window once, on the change.
    /// </summary>
    private void ApplyGameHealth(GameHealth h, TimeSpan elapsed)
    {
        bool changed = h != _lastHealth;
        _lastHealth = h;
        if (changed)
            Log.Write($"гра: стан {h} (від запуску {GameWatchState.Clock(elapsed)}, вікно було={_watch?.HadWindow ?? false})"
                + (GameWatchState.IsStuck(h) ? " — показую «Завершити процес гри»" : ""));
        string text = h switch
        {
            GameHealth.Loading => Loc.F("st_game_loading", GameWatchState.Clock(elapsed)),
            GameHealth.LoadingSlow => Loc.F("st_game_loading_slow", GameWatchState.Clock(elapsed)),
            GameHealth.Hung => Loc.T("st_game_hung"),
            GameHealth.NoWindow => Loc.T((_watch?.HadWindow ?? false) ? "st_game_nowindow" : "st_game_nowindow_start"),
            GameHealth.Crashed => Loc.T("st_game_crashed"),
            _ => "",
        };
        if (StatusText.Text != text) StatusText.Text = text;
        KillGameBtn.Visibility = h == GameHealth.LoadingSlow ? Visibility.Visible : Visibility.Collapsed;
        if (!changed) return;
        RefreshPlayButton();
        if (GameWatchState.IsStuck(h) && WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; Activate(); }
    }

    private async void KillGame_Click(object sender, RoutedEventArgs e) => await KillGameAsync();

    /// <summary>
    /// Two modes: with a running game it kills that process, otherwise it kills leftovers from a
    /// previous launch. _killedByPlayer is set before the kill so the exit handler sees it, and
    /// reset if the kill fails. A successful kill fires the exit callback directly.
    /// </summary>
    private async Task KillGameAsync()
    {
        var p = _gameProcess;
        KillGameBtn.IsEnabled = false; PlayBtn.IsEnabled = false;
        try
        {
            if (p is not null)
            {
                Log.Write($"гра: «Завершити процес гри» натиснуто, pid={GameProcess.Id(p)}, стан {_lastHealth}");
                _killedByPlayer = true;
                if (await Task.Run(() => GameProcess.Kill(p))) { var f = _gameExitFire; f?.Invoke(); }
                else { _killedByPlayer = false; StatusText.Text = Loc.T("st_kill_failed"); }
                return;
            }
            // The list is swapped out first, so a repeated click finds it empty.
            var stale = _staleGames; _staleGames = [];
            if (stale.Count == 0) return;
            Log.Write("гра: «Завершити процес гри» (завислі з попереднього запуску) pid " + string.Join(",", stale.Select(GameProcess.Id)));
            // ToList forces every kill to run before All, so one failure does not skip the rest.
            bool ok = await Task.Run(() => stale.Select(GameProcess.Kill).ToList().All(x => x));
            foreach (var g in stale) g.Dispose();
            KillGameBtn.Visibility = Visibility.Collapsed;
            Log.Write("гра: завислі процеси " + (ok ? "завершено" : "НЕ завершено"));
            if (_state == GameState.Ready)
                SetState(GameState.Ready, ok ? "st_stale_killed" : "st_kill_failed");
            else if (!ok) StatusText.Text = Loc.T("st_kill_failed");
        }
        catch (Exception ex) { Log.Write("гра: завершення " + ex.GetType().Name); StatusText.Text = Loc.T("st_kill_failed"); }
        finally { KillGameBtn.IsEnabled = true; RefreshPlayButton(); }
    }

    /// <summary>
    /// Disposes and forgets the leftover processes; the kill button stays visible only while a game
    /// is running.
    /// </summary>
    private void ClearStaleGames()
    {
        foreach (var g in _staleGames) g.Dispose();
        _staleGames = [];
        if (_gameProcess is null) KillGameBtn.Visibility = Visibility.Collapsed;
    }
}
