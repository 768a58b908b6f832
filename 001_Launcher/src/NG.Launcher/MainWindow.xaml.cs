/*
 * Checks for leftover game processes, draws the play button and status line, handles the settings
 * controls, and finds the game's install folder. SetState is the only method here that writes
 * _state and _statusMsg; it then calls RefreshPlayButton, which redraws the button from _state,
 * _watch, _server and the countdown. Each settings handler writes the _s object and saves it at
 * once. The _modeUiReady and _prtscUiReady flags mute handlers while controls are filled in by
 * code. Slow process and filesystem scans run through Task.Run, and their results are applied only
 * after the state they depend on is checked again.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SoltaNor.Launcher;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;


namespace NG.Launcher;

public partial class MainWindow : Window
{
    // ----- Game lifecycle ------------------------------------------------------

    async Task DetectStaleGamesAsync()
    {
        // Returns early when a launched game is tracked, a scan is already running, or the window
        // is not idle in Ready. _staleCheckBusy stops two scans from overlapping.
        if (_gameProcess != null || _staleCheckBusy || _state != GameState.Ready)
            return;
        _staleCheckBusy = true;
        try
        {
            string dir = _s.InstallDir;
            // Enumerating processes and probing their windows happens off the UI thread. Every
            // process in the returned list is owned by the caller and must be disposed.
            var found = await Task.Run(() =>
            {
                var kept = new List<Process>();
                foreach (var p in GameExeAlias.FindOurs(dir))
                {
                    DateTime start;
                    // StartTime can throw, for example on access denial or when the process has
                    // already exited. MinValue then makes the process look long-running, so the
                    // grace period does not protect it.
                    try { start = p.StartTime.ToUniversalTime(); }
                    catch { start = DateTime.MinValue; }
                    // A process younger than FirstWindowGrace may have no main window yet, so
                    // during that time only a hung one is kept. Example: started 3 s ago, no
                    // window, grace longer than 3 s, not hung → disposed.
                    bool justStarted = DateTime.UtcNow - start <= GameWatchState.FirstWindowGrace;
                    // A process is kept only if it is alive and either hung or still windowless
                    // after the grace period. Every other process is disposed on the spot.
                    if (!GameProcess.HasExited(p) && (GameProcess.IsHung(p) || (!justStarted && GameProcess.MainWindow(p) == IntPtr.Zero)))
                        kept.Add(p);
                    else
                        p.Dispose();
                }
                return kept;
            });

            // The state is checked again after the await because a game launch or a status change
            // may have happened while the scan ran. Nothing is stored in that case, so the found
            // processes are disposed.
            if (_gameProcess != null || _state != GameState.Ready)
            {
                foreach (var p in found) p.Dispose();
                return;
            }
            // The previous list is released before it is replaced, so _staleGames holds only the
            // latest scan, even when that scan found nothing.
            ClearStaleGames();
            _staleGames = found;
            if (found.Count == 0)
                return;
            Log.Write("гра: у теці гри завислий процес без запуску з лаунчера (pid " + string.Join(",", found.Select(GameProcess.Id)) + ") — показую «Завершити процес гри»");
            // The state stays Ready, but a status key is now set. A non-empty key also stops
            // RefreshPlayButton from putting the server note in the status line.
            SetState(GameState.Ready, "st_stale_found");
            KillGameBtn.Visibility = Visibility.Visible;
        }
        catch (Exception e)
        {
            Log.Write("гра: пошук завислих процесів " + e.GetType().Name);
        }
        finally { _staleCheckBusy = false; }
    }

    void OfferKillStaleGames()
    {
        // Declared outside the try so that finally disposes every collected process, whether the
        // player agrees, refuses or an exception is thrown.
        var stale = new List<Process>();
        try
        {
            foreach (var p in GameExeAlias.FindOurs(_s.InstallDir))
            {
                // This test uses GameProcess.LooksStale alone, without the start-time grace used
                // by DetectStaleGamesAsync.
                if (!GameProcess.LooksStale(p))
                    p.Dispose();
                else
                    stale.Add(p);
            }
            if (stale.Count == 0)
                return;
            Log.Write($"запуск гри: завислих копій гри {stale.Count} (pid {string.Join(",", stale.Select(GameProcess.Id))})");
            // Any answer other than Yes leaves the processes running; the finally block still
            // disposes them.
            if (MessageBox.Show(this, Loc.T("ask_kill_stale"), "NG WORLD",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            foreach (var p in stale)
                if (!GameProcess.Kill(p))
                    Log.Write($"запуск гри: pid {GameProcess.Id(p)} не завершено");
        }
        catch (Exception e)
        {
            Log.Write("запуск гри: завислі копії " + e.GetType().Name);
        }
        finally
        {
            foreach (var p in stale) p.Dispose();
        }
    }

    /// <summary>
    /// Picks the status text from the exception. Access denial while not elevated, on the exception
    /// itself or one inner level down, gives need_admin. A message containing Cyrillic characters
    /// (U+0400 to U+04FF) is shown word for word through st_error. Anything else falls back to
    /// fallbackKey. Example: an IOException with a Latin-only message → fallbackKey.
    /// </summary>
    void SetErrorState(GameState state, string fallbackKey, Exception ex)
    {
        Log.Write($"{fallbackKey}: {ex.GetType().Name}: {ex.Message}");
        if ((!Elevation.IsElevated) && (ex is UnauthorizedAccessException || ex.InnerException is UnauthorizedAccessException))
        {
            SetState(state, "need_admin");
        }
        else if (ex.Message.Any(c => c >= 0x0400 && c <= 0x04FF))
        {
            SetState(state, "st_error", ex.Message);
        }
        else
        {
            SetState(state, fallbackKey);
        }
    }


    /// <summary>
    /// Only signals the token; the operation that created _cts has to observe it. The
    /// null-conditional makes a click with nothing in progress do nothing.
    /// </summary>
    void Cancel_Click(object s, RoutedEventArgs e) => _cts?.Cancel();
}

public partial class MainWindow
{

    // ----- UI helpers ----------------------------------------------------------

    void SetState(GameState state, string statusKey, params object[] args)
    {
        // st_ready is stored as an empty key, which RefreshPlayButton reads as "no message" and
        // may replace with the server note.
        _state = state;
        _statusMsg = statusKey == "st_ready" ? ("", Array.Empty<object>()) : (statusKey, args);
        // Only these three keys are logged, so routine status changes do not fill the log.
        if (statusKey == "st_error" || statusKey == "st_disk" || statusKey == "st_offline")
            Log.Write(statusKey + ": " + string.Join(" ", args));
        StatusText.Text = statusKey == "st_ready" ? "" : Loc.F(statusKey, args);
        RefreshPlayButton();
    }

    void RefreshPlayButton()
    {
        // Sets the base look for each state. The blocks below can override it, in order, for a
        // stuck game, the ready countdown and the server gate. Offline uses the update label and
        // stays enabled.
        var (key, icon, enabled) = _state switch
        {
            GameState.NeedInstall => ("btn_install", "\uE896", true),   // Download
            GameState.NeedUpdate => ("btn_update", "\uE72C", true),     // Refresh
            GameState.Ready => ("btn_play", "\uE768", true),            // Play
            GameState.Running => ("btn_running", "\uE768", false),
            GameState.Offline => ("btn_update", "\uE72C", true),
            GameState.Retry => ("btn_retry", "\uE72C", true),
            _ => ("btn_wait", "\uE895", false),                         // Sync (still busy)
        };
        PlayText.Text = Loc.T(key);
        PlayIcon.Text = icon;
        PlayBtn.IsEnabled = enabled;
        // Clears any tooltip left by an earlier override.
        PlayBtn.ToolTip = null;

        // When the watcher marks the running game as Stuck, the disabled running button becomes an
        // enabled kill button.
        if (_state == GameState.Running && _watch is { Stuck: true })
        {
            PlayText.Text = Loc.T("btn_kill_big");
            PlayIcon.Text = "\uE711";
            PlayBtn.IsEnabled = true;
            PlayBtn.ToolTip = Loc.T("kill_game_tip");
        }

        string serverNote = "";
        bool waiting = false;
        if (_state == GameState.Ready)
        {
            // While the countdown is above zero it takes priority, and the server-gate block below
            // is skipped. Example: wait = 125 → label "2:05".
            int wait = GateSecondsLeft();
            if (wait > 0)
            {
                PlayText.Text = Loc.F("btn_ready_in", $"{wait / 60}:{wait % 60:00}");
                PlayIcon.Text = "\uE916";                               // Stopwatch
                PlayBtn.IsEnabled = false;
                PlayBtn.ToolTip = Loc.T("ready_in_tip");
                waiting = true;
            }
        }
        // Any gate value other than Open disables play. Values not listed get the checking look.
        if (!waiting && _state == GameState.Ready && _server != ServerGate.Open)
        {
            (string k, string ic, string tip) = _server switch
            {
                ServerGate.Off => ("btn_server_off", "\uE7E8", "server_off_tip"),            // PowerButton
                ServerGate.Closed => ("btn_login_closed", "\uE72E", "login_closed_tip"),       // Lock
                _ => ("btn_server_check", "\uE895", "server_check_tip"),                       // Sync (checking)
            };
            PlayText.Text = Loc.T(k);
            PlayIcon.Text = ic;
            PlayBtn.IsEnabled = false;
            PlayBtn.ToolTip = Loc.T(tip);
            if (_server == ServerGate.Off)
                serverNote = Loc.T("server_off_tip");
        }
        // The server note fills the status line only when no status key is set, so an error
        // message is never overwritten.
        if (_state == GameState.Ready && _statusMsg.key.Length == 0)
            StatusText.Text = serverNote;
        HeroDesc.Text = Loc.T(_state == GameState.NeedInstall ? "hero_short" : "hero_desc");
    }



    /// <summary>
    /// Asks before installing and compares the space needed with the free space on the target
    /// drive. Yes returns true only when there is enough room. No opens the folder picker and, if a
    /// folder is chosen, re-checks the game there, but still returns false. Cancel returns false.
    /// </summary>
    async Task<bool> ConfirmInstallAsync()
    {
        if (_plan == null) return false;
        // Both the download and the unpacked data are counted. Example: 40 GB on disk + 15 GB
        // download → need = 55 GB.
        long need = _plan.DiskBytes + _plan.DownloadBytes;
        string drive, free;
        long freeBytes;
        try
        {
            // GetFullPath resolves a relative folder first, so GetPathRoot returns a real drive
            // root.
            var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_s.InstallDir))!);
            drive = di.Name.TrimEnd('\\');
            freeBytes = di.AvailableFreeSpace;
            free = Updater.FormatSize(freeBytes);
        }
        catch { drive = "?"; freeBytes = long.MaxValue; free = "?"; }

        string text = Loc.F("install_ask", _s.InstallDir, Updater.FormatSize(_plan.DownloadBytes),
            Updater.FormatSize(need), Updater.FormatSize(_plan.DiskBytes), drive, free);
        if (freeBytes < need)
            text += "\n\n" + Loc.F("install_low", Updater.FormatSize(need - freeBytes));

        // When space is short, the default button becomes No and the icon a warning, so pressing
        // Enter leads to choosing another folder.
        var r = MessageBox.Show(this, text, Loc.T("game_aa_name"), MessageBoxButton.YesNoCancel,
            freeBytes < need ? MessageBoxImage.Warning : MessageBoxImage.Question,
            freeBytes < need ? MessageBoxResult.No : MessageBoxResult.Yes);
        Log.Write($"встановлення: {_s.InstallDir}, потрібно {Updater.FormatSize(need)}, вільно {free} → {r}");

        if (r == MessageBoxResult.No && ChooseInstallDir(firstInstall: true))
        {
            SetDir.Text = _s.InstallDir;
            await CheckGameAsync(fromStart: false);
        }
        // Even an explicit Yes is refused when there is not enough free space.
        return r == MessageBoxResult.Yes && freeBytes >= need;
    }



    void ShowProgress(bool on)
    {
        Progress.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Hiding also resets the value, so the next operation starts from zero.
        if (!on) Progress.Value = 0;
    }



    void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Leaving the support overlay marks the tickets shown there as seen; the call is not
        // awaited.
        if (SupportOverlay.Visibility == Visibility.Visible)
            _ = AckShownTicketsAsync();
        NavSettings.IsChecked = true;
        SetDir.Text = _s.InstallDir;
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // Shows the version as major.minor.build, or "?" when the assembly has none.
        VersionText.Text = Loc.F("set_version", v?.ToString(3) ?? "?");
        SupportOverlay.Visibility = Visibility.Collapsed;
        SettingsOverlay.Visibility = Visibility.Visible;
        // Refreshes once now; the timer then keeps the text current until ShowGamePage stops it.
        RefreshSysMonText();
        _sysMonTimer.Start();
    }

    void Home_Click(object sender, RoutedEventArgs e) => ShowGamePage();

    /// <summary>
    /// Leaving settings or support always stops the system-monitor timer, so the timer runs only
    /// while settings are open.
    /// </summary>
    void ShowGamePage()
    {
        if (SupportOverlay.Visibility == Visibility.Visible)
            _ = AckShownTicketsAsync();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        SupportOverlay.Visibility = Visibility.Collapsed;
        _sysMonTimer.Stop();
        NavGame.IsChecked = true;
    }

    async void RefreshSysMonText()
    {
        // async void method whose exceptions are caught and logged below. It does no sampling
        // while settings are hidden or the window is minimized.
        if (SettingsOverlay.Visibility != Visibility.Visible || WindowState == WindowState.Minimized) return;
        if (!_s.SysMonitor) { SysMonText.Text = Loc.T("sysmon_off"); return; }
        try
        {
            // _gameProcess is read on the UI thread before the background call, because the field
            // can change while that call runs.
            var game = _gameProcess;
            var now = await Task.Run(() => SysMonitor.Take(game, settleOnce: true));
            SysMonText.Text = Loc.T("sysmon_now") + " " + SysMonitor.Describe(now);
        }
        catch (Exception e)
        {
            Log.Write("монітор: панель " + e.GetType().Name);
        }
    }

    void Lang_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores items that are not LangItem, and choices already matching both the current UI
        // language and the saved setting. This also ends the loop started by setting SelectedItem
        // on both combo boxes below.
        if (sender is not ComboBox { SelectedItem: LangItem li } || (li.Code == Loc.I.Language && _s.Language == li.Code))
            return;
        _s.Language = li.Code;
        _s.Save();
        Loc.I.SetLanguage(li.Code);
        // Keeps the login and settings language lists showing the same choice.
        LoginLang.SelectedItem = SetLang.SelectedItem = li;
        bool running = IsAnyGameRunning();
        Log.Write($"мова лаунчера і гри: {li.Code} (слот клієнта {ServerParams.GameLocale(_s)}){(running ? ", гра запущена — після перезапуску" : "")}");
        // While a game is running, a note explains that the new language takes effect after the
        // game restarts.
        SetLangRunning.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        RefreshLangNote();
    }

    bool IsAnyGameRunning()
    {
        var p = _gameProcess;
        // Checks the tracked process first, then searches the whole system. A search that throws
        // counts as no game running.
        if (p != null && !GameProcess.HasExited(p)) return true;
        try { return GameLauncher.FindRunning() != null; } catch { return false; }
    }

    void RefreshLangNote()
    {
        string? forced = ServerParams.GameLocaleForced;
        // When the server forces a game locale, the note names that locale instead of showing the
        // general text.
        SetLangNote.Text = forced == null
            ? Loc.T("set_lang_note")
            : Loc.F("set_lang_forced", forced);
    }

    void AllowShots_Changed(object sender, RoutedEventArgs e)
    {
        bool on = SetAllowShots.IsChecked == true;
        // Like the other toggle handlers, it returns when the saved value already matches, so
        // setting IsChecked from code neither saves nor logs.
        if (_s.AllowSupportScreenshots == on) return;
        _s.AllowSupportScreenshots = on;
        _s.Save();
        Log.Write("знімки підтримкою: згоду " + (on ? "увімкнено" : "вимкнено"));
    }

    void SendCrash_Changed(object sender, RoutedEventArgs e)
    {
        bool on = SetSendCrash.IsChecked == true;
        if (_s.SendCrashReports == on) return;
        _s.SendCrashReports = on;
        _s.Save();
        Log.Write("звіти про збої: " + (on ? "увімкнено" : "вимкнено"));
    }

    void SysMon_Changed(object sender, RoutedEventArgs e)
    {
        bool on = SetSysMon.IsChecked == true;
        if (_s.SysMonitor == on) return;
        _s.SysMonitor = on;
        _s.Save();
        // Turning the monitor off stops it. Turning it on starts it only when a launched game is
        // tracked. Errors are ignored so the setting is still saved.
        if (!on)
            try { SysMonitor.Stop("disabled"); } catch { }
        else if (_gameProcess is Process gp)
            try { SysMonitor.Start(gp, _user); } catch { }
        Log.Write("монітор ресурсів: " + (on ? "увімкнено" : "вимкнено"));
        RefreshSysMonText();
    }

    void RadioStopGame_Changed(object sender, RoutedEventArgs e)
    {
        bool on = SetRadioStopGame.IsChecked == true;
        if (_s.RadioStopOnGame == on) return;
        _s.RadioStopOnGame = on;
        _s.Save();
        Log.Write("радіо: вимикати при вході в гру — " + (on ? "увімкнено" : "вимкнено"));
    }

    void PrtSc_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes until _prtscUiReady is true, so loading the two checkboxes does not save
        // a half-set pair.
        if (!_prtscUiReady) return;
        bool clip = SetPrtScClip.IsChecked == true;
        bool file = SetPrtScSave.IsChecked == true;
        if (_s.PrtScClipboard == clip && _s.PrtScSaveFile == file) return;
        _s.PrtScClipboard = clip;
        _s.PrtScSaveFile = file;
        _s.Save();
        Log.Write("PrtSc: буфер обміну " + (clip ? "увімкнено" : "вимкнено") + ", файл " + (file ? "увімкнено" : "вимкнено"));
    }


    void InitWindowModeSettings()
    {
        try
        {
            // Chooses a mode only once: the game's own setting if a game config exists, otherwise
            // the default for new players. It is saved right away so the choice is not made again.
            if (_s.WindowMode == null)
            {
                _s.WindowMode = ClientConfig.HasGameConfig() ? "game" : GameWindow.DefaultModeForNewPlayer();
                _s.Save();
                Log.Write("режим вікна гри: за замовчуванням " + _s.WindowMode);
            }
            RefreshModeList();
            RefreshResolutionList();
        }
        catch (Exception e)
        {
            Log.Write("режим вікна гри: налаштування " + e.GetType().Name);
        }
        // Set even after a failure, so later changes made by the player are still handled.
        _modeUiReady = true;
    }

    void RefreshModeList()
    {
        var items = GameWindow.Modes.Select(m => new ModeItem(m, Loc.T("wm_" + m))).ToList();
        // Lowers the guard while ItemsSource and SelectedItem are replaced, so WinMode_Changed
        // ignores these changes made by code. The previous value is restored afterwards.
        bool ready = _modeUiReady;
        _modeUiReady = false;
        SetWinMode.ItemsSource = items;
        // A saved mode that is not in the list falls back to the last entry of GameWindow.Modes.
        SetWinMode.SelectedItem = items.FirstOrDefault(i => i.Code == _s.WindowMode) ?? items[^1];
        _modeUiReady = ready;
    }

    void RefreshResolutionList()
    {
        // A missing mode is treated as game mode.
        string mode = _s.WindowMode ?? "game";
        var disp = GameWindow.GetPrimary();
        var items = new List<ResItem>();
        string hint;
        // Game mode, or no primary display info, gives a single entry, so the list is disabled
        // further down.
        if (mode == "game" || disp == null)
        {
            items.Add(new ResItem("", Loc.T("wm_res_game")));
            hint = Loc.T("wm_hint_game");
        }
        else if (mode == "borderless")
        {
            items.Add(new ResItem("", Loc.F("wm_res_native", disp.Native)));
            hint = Loc.T("wm_hint_borderless");
        }
        else
        {
            // Window mode lists only sizes that fit the display; other modes list every display
            // mode. The first item, with an empty key, stands for the automatic choice.
            var fits = mode == "window" ? GameWindow.WindowFits(disp) : disp.Modes;
            var auto = mode == "window" ? GameWindow.AutoWindow(disp) : disp.Native;
            items.Add(new ResItem("", Loc.F("wm_res_auto", auto)));
            items.AddRange(fits.Select(r => new ResItem(r.Key, r.Equals(disp.Native)
                ? Loc.F("wm_res_native", r) : r.ToString())));
            hint = Loc.T(mode == "window" ? "wm_hint_window" : "wm_hint_fullscreen");
        }
        // Displays taller than 1440 pixels get an extra hint in every mode except game mode.
        if (disp != null && disp.Native.Height > 1440 && mode != "game")
            hint += " " + Loc.T("wm_hint_4k");

        bool ready = _modeUiReady;
        _modeUiReady = false;
        SetWinRes.ItemsSource = items;
        // The saved resolution is matched only by a non-empty key. If the saved key is not in the
        // current list, the automatic first item is selected.
        SetWinRes.SelectedItem = items.FirstOrDefault(i => i.Key.Length > 0 && i.Key == _s.WindowResolution) ?? items[0];
        SetWinRes.IsEnabled = items.Count > 1;
        SetWinHint.Text = hint + " " + Loc.T("wm_next_launch");
        _modeUiReady = ready;
    }

    void WinMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A mode change rebuilds the resolution list; the guard mutes the selection change this
        // causes.
        if (!_modeUiReady || SetWinMode.SelectedItem is not ModeItem it || it.Code == _s.WindowMode) return;
        _s.WindowMode = it.Code;
        _s.Save();
        Log.Write("режим вікна гри: обрано " + it.Code);
        RefreshResolutionList();
    }

    void WinRes_Changed(object sender, SelectionChangedEventArgs e)
    {
        // An empty key saves the automatic resolution.
        if (!_modeUiReady || SetWinRes.SelectedItem is not ResItem it || it.Key == _s.WindowResolution) return;
        _s.WindowResolution = it.Key;
        _s.Save();
        Log.Write("режим вікна гри: роздільність " + (it.Key.Length == 0 ? "авто" : it.Key));
    }



    /// <summary>
    /// At startup, keeps the saved folder if the game is there and otherwise searches for another
    /// install. The search has its own 6-second budget and the UI waits at most 8 seconds. On
    /// timeout the saved folder is kept and the background task is left to finish on its own.
    /// </summary>
    async Task ResolveGameDirAsync()
    {
        try
        {
            string cur = _s.InstallDir;
            var work = Task.Run(() =>
            {
                // Only local paths are normalized. A non-local path skips the direct check and
                // goes straight to the search.
                string cand = GameLocation.IsLocalPath(cur) ? GameLocation.Normalize(cur) : cur;
                if (GameLocation.IsLocalPath(cand) && GameLocation.HasGame(cand))
                    return (path: cand, source: "launcher.json", marker: true, cur: true);
                var f = GameLocation.Find(cur, TimeSpan.FromSeconds(6));
                return f.HasValue
                    ? (path: f.Value.Dir, source: f.Value.From, marker: f.Value.Certain, cur: false)
                    : (path: "", source: "", marker: false, cur: false);
            });
            if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(8))) != work)
            {
                Log.Write("папка гри: пошук перевищив 8 с — лишаю " + cur);
                StartupTrace.Step("game_dir", "timeout, keep " + cur);
                return;
            }
            var found = await work;
            // The game is in the current folder. The settings are saved only if normalization
            // changed the path; the comparison ignores case.
            if (found.cur)
            {
                if (!string.Equals(found.path, cur, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("папка гри: " + cur + " → " + found.path);
                    _s.InstallDir = found.path;
                    _s.Save();
                }
                StartupTrace.Step("game_dir", found.path + " (" + found.source + ")");
                return;
            }
            if (found.path.Length == 0)
            {
                Log.Write("папка гри: у " + cur + " гри немає, інших установок не знайдено");
                StartupTrace.Step("game_dir", "not found, keep " + cur);
                return;
            }

            // A result found with certainty is used without asking. An uncertain one needs the
            // player's Yes, which is the default button.
            if (!found.marker && MessageBox.Show(this, Loc.F("found_game_ask", found.path),
                    "NG WORLD", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                Log.Write($"папка гри: знайдено {found.path} ({found.source}), гравець відмовився");
                StartupTrace.Step("game_dir", $"found {found.path} ({found.source}), declined");
                return;
            }
            Log.Write($"папка гри: у {cur} гри немає → знайдено {found.path} ({found.source})");
            StartupTrace.Step("game_dir", found.path + " (" + found.source + ")");
            _s.InstallDir = found.path;
            _s.Save();
            // The new location is remembered in the background; the task is not awaited.
            _ = Task.Run(() => GameLocation.Remember(found.path));
        }
        catch (Exception e)
        {
            Log.Write("папка гри: пошук " + e.GetType().Name);
        }
    }

    bool ConfirmFullDownload()
    {
        // A missing plan shows a size of 0. The dialog's default button is No, and refusing opens
        // settings, where the folder can be changed.
        string dl = Updater.FormatSize(_plan?.DownloadBytes ?? 0);
        bool yes = MessageBox.Show(this, Loc.F("full_dl_ask", dl, _s.InstallDir),
            "NG WORLD", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        Log.Write($"повне завантаження ({dl}) у {_s.InstallDir}: {(yes ? "підтверджено" : "скасовано")} гравцем");
        if (!yes)
            Settings_Click(this, new RoutedEventArgs());
        return yes;
    }


    void ShowShotBanner(string text)
    {
        ShotBannerText.Text = text;
        ShotBanner.Visibility = Visibility.Visible;
        // Restores and brings the window to the front so the banner is seen. Switching Topmost on
        // and then off raises the window above others without keeping it pinned there.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
        Topmost = true;
        Topmost = false;

        // The previous timer is stopped and replaced, so each banner gets a full 6 seconds and an
        // older timer cannot hide it early.
        _shotBannerTimer?.Stop();
        _shotBannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _shotBannerTimer.Tick += (_, _) => { ShotBanner.Visibility = Visibility.Collapsed; _shotBannerTimer.Stop(); };
        _shotBannerTimer.Start();
    }

    async void ChangeDir_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while another operation is busy.
        if (_state == GameState.Busy) return;
        if (ChooseInstallDir(firstInstall: false))
        {
            SetDir.Text = _s.InstallDir;
            await CheckGameAsync(fromStart: false);
        }
    }

    bool ChooseInstallDir(bool firstInstall)
    {
        // Returns false when the dialog is cancelled.
        var dlg = new OpenFolderDialog
        {
            Title = Loc.T("choose_dir"),
            InitialDirectory = Directory.Exists(_s.InstallDir) ? _s.InstallDir : "",
        };
        if (dlg.ShowDialog(this) != true)
            return false;

        string dir = GameLocation.Normalize(dlg.FolderName);

        // For a first install into a non-empty folder that lacks the expected executable under
        // bin32, the game goes into a TELRERIX subfolder instead. Example: choosing a folder that
        // already holds other files → that folder\TELRERIX.
        if (firstInstall && Directory.EnumerateFileSystemEntries(dir).Any()
            && !File.Exists(Path.Combine(dir, "bin32", "archeage.exe")))
            dir = Path.Combine(dir, "TELRERIX");

        Log.Write("папка гри змінена гравцем: " + _s.InstallDir + " → " + dir);
        _s.InstallDir = dir;
        _s.Save();
        _ = Task.Run(() => GameLocation.Remember(dir));
        return true;
    }

    async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // Blocked while an operation is busy, while the game is running, or during a crash check.
        if (_state == GameState.Busy || _state == GameState.Running || _crashCheckBusy)
            return;
        ShowGamePage();
        await ManualVerifyAsync();
    }

    void OpenDir_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing if the folder does not exist.
        if (!Directory.Exists(_s.InstallDir))
            return;
        Process.Start(new ProcessStartInfo("explorer.exe", _s.InstallDir));
    }
}
