/*
 * Verifies game files around launch and after crashes, and shows or hides the notices bell. A Play
 * click refreshes a stale server status, respects the restart gate and server state, then runs a
 * pre-launch check before launching. After a crash, a full check runs and its outcome decides
 * between offering a relaunch, listing missing game DLLs, offering runtime installs, or showing a
 * security hint. _fileCheckMode is set before each CheckGameAsync call and reset in a finally,
 * while _repaired and _fullVerifiedFiles are read afterwards for logging, ReportRepair and the
 * final status message.
 */
using System.IO;
using System.Media;
using System.Windows;
using static NG.Launcher.Ui;
using System.Windows.Threading;
using System.Diagnostics;
using NG.Shared; using Manifest = NG.Shared.Manifest;
using SoltaNor.Launcher;
using System.Windows.Input;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Microsoft.Win32;

namespace NG.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// The mode picks the status key shown while checking and whether NoteApplied records applied
    /// files; Manual shares the default "st_checking" key with Normal.
    /// </summary>
    private enum FileCheckMode { Normal, PreLaunch, AfterCrash, Manual }

    private FileCheckMode _fileCheckMode = FileCheckMode.Normal;
    /// <summary>
    /// Reset to zero in FinishAfterCrashAsync once the post-crash verification has finished.
    /// </summary>
    private int _crashStreak;
    /// <summary>
    /// Set in VerifyAfterCrashAsync but cleared only in FinishAfterCrashAsync's finally, so the two
    /// must always be used as a pair.
    /// </summary>
    private bool _crashCheckBusy;
    private string CheckingStatusKey => _fileCheckMode switch
    {
        FileCheckMode.PreLaunch => "st_prelaunch_check",
        FileCheckMode.AfterCrash => "st_crash_check",
        _ => "st_checking"
    };

    /// <summary>
    /// Collects what an applied plan changed into _repaired; in Normal mode nothing is recorded, so
    /// routine updates are not counted as repairs.
    /// </summary>
    private void NoteApplied(UpdatePlan plan)
    {
        if (_fileCheckMode == FileCheckMode.Normal) return;
        _repaired.AddRange(plan.Files.Select(f => f.Path));
        // All pak patches go in as one summary entry, so a plan with 3 files and 2 patches adds 4
        // entries to _repaired.
        if (plan.PakPatches.Count > 0)   // переписані game_pak без плану
            _repaired.Add($"game_pak: патчів {plan.PakPatches.Count}");
    }

    /// <summary>
    /// Compared with the formatted crash code in ShowAntivirusHint; a match shows the Smart App
    /// Control hint instead of the generic antivirus one.
    /// </summary>
    private const string SacBlockedHex = "0xC0E90002";
    private const int NoticesKeep = 50;
    private bool _ntfBusy;
    private bool _ntfUiReady;
    private long _ntfMax;
    private int _ntfUnread;
    private int _ntfDone;
    private static SoundPlayer? _chime;
    private int _presencePid;
    private bool _presenceBusy;
    private bool _presenceHooked;
    private bool _presenceFailLogged;
    private string? _presenceShown;
    private bool _ticketTimerHooked;
    private bool _ticketsBusy;
    private int _unread;
    private int _ticketTicks;
    private bool _attHooked;
    private Manifest? _manifest;
    private UpdatePlan? _plan;
    private GameState _state;
    private CancellationTokenSource? _cts;
    private string? _token;
    private DateTime _tokenUtc;
    private bool _supBusy;
    private long _readyAtTick;
    private DateTime _statusUtc;
    private bool _playStatusCheck;
    private ServerGate _server;
    private bool? _loginOpen;
    private int _statusFails;
    private Process? _gameProcess;
    private bool _gameDirResolved;
    private string? _stagedLauncher;
    private bool _selfUpdateBusy;
    private int _checkGen;
    private DateTime _checkProgressUtc;
    private bool _checkReported;
    private const int CheckStallSeconds = 30;
    private bool _redirectNoticeShown;
    private int _gameSession;
    private Action? _gameExitFire;
    private DispatcherTimer? _gameWatch;
    private DateTime _gameStartedUtc;
    private GameWatchState _watch;
    private GameHealth _lastHealth;
    private bool _killedByPlayer;
    private bool _staleCheckBusy;
    private bool _prtscUiReady;
    private bool _modeUiReady;
    private DispatcherTimer? _shotBannerTimer;
    private RolePlayView? _rpView;

    /// <summary>
    /// Acts only in Ready. A status older than 10 s is refetched, but the request gets only 3 s; on
    /// timeout the old status stands and the launch continues on it.
    /// </summary>
    private async Task PlayReadyAsync()
    {
        if (_state != GameState.Ready) return;
        if (DateTime.UtcNow - _statusUtc > TimeSpan.FromSeconds(10))
        {
            if (_playStatusCheck) return;   // повторний клік поки йде опитування — ігноруємо
            _playStatusCheck = true;
            // The finally clears the flag and refreshes the button even if the status request
            // throws, though the exception still leaves this method.
            PlayBtn.IsEnabled = false;
            try
            {
                // The request starts before the race; if it loses to the 3 s delay it keeps
                // running and its result is dropped.
                var fresh = Api.GetStatusAsync();
                if (await Task.WhenAny(fresh, Task.Delay(3000)) == fresh)
                    ApplyStatus(await fresh);
            }
            finally { _playStatusCheck = false; RefreshPlayButton(); }
            if (_state != GameState.Ready) return;   // статус змінився — кнопка вже показує стан
        }
        // Після перезапуску сервера вхід у гру відкривається не одразу: гра піде
        // одночасно з усіма, а кожен авторизується ЗАРАЗ, поки сервер ще не піднявся.
        if (GateSecondsLeft() > 0) { Log.Write($"запуск гри: сервер щойно перезапущено, вхід через {GateSecondsLeft()} с"); return; }
        if (_server != ServerGate.Open) { Log.Write($"запуск гри: сервер не приймає вхід ({_server})"); return; }
        // The server checks come first, so a closed server never triggers file verification.
        if (!await PreLaunchCheckAsync()) return;
        await LaunchGameAsync();
    }

    /// <summary>
    /// Without a manifest it returns true and the game starts unchecked. A failing check is logged
    /// and swallowed, and the result then depends only on whatever _state it left.
    /// </summary>
    private async Task<bool> PreLaunchCheckAsync()
    {
        if (_manifest is null) return true;
        var sw = Stopwatch.StartNew();
        _fileCheckMode = FileCheckMode.PreLaunch;
        _repaired.Clear();
        try { await CheckGameAsync(noInternetIsFatal: false); }
        catch (Exception ex) { Log.Write("перевірка перед запуском: " + ex.GetType().Name); }
        finally { _fileCheckMode = FileCheckMode.Normal; }
        bool ready = _state == GameState.Ready;
        Log.Write($"перевірка перед запуском: {sw.ElapsedMilliseconds} мс, файлів у маніфесті {_manifest?.Files.Count ?? 0}, " +
                  $"виправлено {_repaired.Count}{(ready ? "" : $" — НЕ запускаю: стан {_state}, {_statusMsg.key}")}");
        // A clean check sends no report; only checks that changed files are reported.
        if (_repaired.Count > 0)
            ReportRepair("prelaunch", ready ? "fixed" : "failed", null, null);
        return ready;
    }

    /// <summary>
    /// The -1 sentinel marks that no full pass happened. Exceptions are not caught here: the
    /// finally restores the mode and the log, report and status steps are skipped.
    /// </summary>
    private async Task ManualVerifyAsync()
    {
        _fileCheckMode = FileCheckMode.Manual;
        _repaired.Clear();
        _fullVerifiedFiles = -1;
        try { await CheckGameAsync(noInternetIsFatal: true); }
        finally { _fileCheckMode = FileCheckMode.Normal; }
        Log.Write($"перевірка файлів (гравець): перевірено {_fullVerifiedFiles}, виправлено {_repaired.Count}, стан {_state}");
        if (_repaired.Count > 0)
            ReportRepair("manual", _state == GameState.Ready ? "fixed" : "failed", null, null);
        // Example: 3 repaired files give "st_verify_fixed" with 3; none repaired after 1200
        // verified gives "st_verify_ok" with 1200.
        if (_state != GameState.Ready || _fullVerifiedFiles < 0) return;
        if (_repaired.Count > 0)
            SetState(GameState.Ready, "st_verify_fixed", _repaired.Count);
        else
            SetState(GameState.Ready, "st_verify_ok", _fullVerifiedFiles);
    }

    /// <summary>
    /// Early means a crash code inside EarlyCrashWindow, or a missing-runtime exit within one
    /// minute; a missing-runtime exit at 40 s counts, one at 90 s does not.
    /// </summary>
    private static bool IsEarlyFailure(int code, TimeSpan session) =>
        (session < EarlyCrashWindow && CrashReporter.IsCrashCode(code))
        || (session < TimeSpan.FromMinutes(1) && GameRuntimes.IsMissingRuntimeExit(code));

    /// <summary>
    /// Leaves _crashCheckBusy set; the returned task is meant to be handed to
    /// FinishAfterCrashAsync, which clears it.
    /// </summary>
    private async Task VerifyAfterCrashAsync()
    {
        _crashCheckBusy = true;
        _fileCheckMode = FileCheckMode.AfterCrash;
        _repaired.Clear();
        _fullVerifiedFiles = -1;
        try { await CheckGameAsync(noInternetIsFatal: true); }
        catch (Exception ex) { Log.Write("перевірка після збою: " + ex.GetType().Name); }
        finally { _fileCheckMode = FileCheckMode.Normal; }
    }

    private async Task FinishAfterCrashAsync(Task verify, int? code, TimeSpan session, bool early)
    {
        try
        {
        // Verification failures are already logged; the outcome is read from _state and
        // _fullVerifiedFiles instead.
        try { await verify; } catch { }
        _crashStreak = 0;
        // Formats the code as unsigned hex: -1 becomes "0xFFFFFFFF", and no code gives "?".
        var hex = code is { } c ? "0x" + ((uint)c).ToString("X8") : "?";
        Log.Write($"перевірка після збою ({hex}, сесія {(int)session.TotalSeconds} с): перевірено {_fullVerifiedFiles}, " +
                  $"виправлено {_repaired.Count}, стан {_state} {_statusMsg.key}");
        // "not_verified" when no full pass ran, "failed" when a full pass ended in a non-Ready
        // state.
        if (_state != GameState.Ready || _fullVerifiedFiles < 0)
        {
            ReportRepair("crash", _fullVerifiedFiles < 0 ? "not_verified" : "failed", code, session);
            return;
        }
        if (_repaired.Count > 0)
        {
            ReportRepair("crash", "fixed", code, session);
            SetState(GameState.Ready, "st_verify_fixed", _repaired.Count);
            bool relaunch = MessageBox.Show(this, Loc.F("fix_relaunch_ask", hex, _repaired.Count),
                "NG WORLD", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes;
            Log.Write("перевірка після збою: «Запустити знову» — " + (relaunch ? "так" : "ні"));
            // Queued rather than awaited, so the relaunch runs after this method returns and the
            // finally has cleared _crashCheckBusy.
            if (relaunch) Dispatcher.BeginInvoke(() => PlayReadyAsync());
            return;
        }

        // Файли цілі, а гра все одно падає.
        bool missingRuntime = code is { } rc && GameRuntimes.IsMissingRuntimeExit(rc);
        // A late crash with intact files and no runtime exit code is reported as clean, with no
        // DLL or runtime diagnosis.
        if (!early && !missingRuntime)
        {
            ReportRepair("crash_streak", "clean", code, session);
            SetState(GameState.Ready, "st_verify_ok", _fullVerifiedFiles);
            return;
        }
        var exe = new Updater(_s.InstallDir).GameExe;
        var dlls = await ShowMissingGameDllsAsync(exe, "crash", code, session, prelaunch: false);
        // With prelaunch false the dialog returns only false or null, so any non-null result means
        // missing DLLs were found and shown.
        if (dlls is not null) return;

        // The runtime scan runs on a pool thread to keep the UI responsive.
        var missing = await Task.Run(() => GameRuntimes.Check(exe));
        if (missing.Count > 0)
        {
            Log.Write("перевірка після збою: файли цілі, бракує компонентів Windows: "
                      + string.Join(", ", missing.Select(m => m.Key)));
            ReportRepair("crash", "runtimes_missing", code, session);
            await InstallRuntimesAsync(missing, "rt_ask_after_fail");
            return;
        }
        ReportRepair("crash", "clean", code, session);
        SetState(GameState.Ready, "st_crash_clean");
        // Reached only when files, DLLs and runtimes all check out.
        ShowAntivirusHint(hex, _fullVerifiedFiles);
        }
        finally { _crashCheckBusy = false; }
    }

    private void ShowAntivirusHint(string hex, int checkedFiles)
    {
        var dir = _s.InstallDir;
        if (hex == SacBlockedHex) { ShowSmartAppControlHint(hex, checkedFiles); return; }

        var ask = MessageBox.Show(this,
            Loc.F("fix_av_hint", hex, checkedFiles, dir),
            "NG WORLD", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
        Log.Write("перевірка після збою: підказка про антивірус, «Відкрити Безпеку Windows» — " + (ask == MessageBoxResult.Yes ? "так" : "ні"));
        if (ask != MessageBoxResult.Yes) return;
        // The install folder is copied to the clipboard before the security page opens.
        OpenWindowsSecurity(dir);
    }

    /// <summary>
    /// Повертає: null — файли цілі; true — гравець хоче запустити попри відсутні;
    /// false — щось будемо лікувати, запускати не треба.
    /// </summary>
    private async Task<bool?> ShowMissingGameDllsAsync(string exe, string trigger, int? code, TimeSpan? session, bool prelaunch)
    {
        // The scan runs off the UI thread, and only its GameFiles list decides the outcome.
        var check = await Task.Run(() => GameDlls.Check(exe));
        Log.Write($"DLL гри ({trigger}): " + check.Describe());
        var missing = check.GameFiles;
        if (missing.Count == 0) return null;

        var dir = Path.GetDirectoryName(exe) ?? "";
        ReportRepair(trigger, "dll_missing", code, session, missing.Select(m => m.ToString()).ToArray());
        // гравець бачить не техніку, а справу
        SetState(GameState.Ready, "st_dll_missing",
            string.Join(", ", missing.Take(4).Select(m => m.Name)) + (missing.Count > 4 ? " …" : ""));

        // The dialog lists up to 12 entries: with 15 missing it shows 12 lines plus "… (+3)".
        var detail = string.Join("\n", missing.Take(12).Select(m => "• " + m))
                     + (missing.Count > 12 ? $"\n• … (+{missing.Count - 12})" : "");
        var installDir = _s.InstallDir;
        var msg = Loc.F("dll_missing_text", detail, installDir) + "\n\n"
                  + Loc.T(prelaunch ? "dll_missing_ask_launch" : "dll_missing_ask_security");
        var ask = MessageBox.Show(this, msg, "NG WORLD",
            prelaunch ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes);
        Log.Write($"DLL гри ({trigger}): вікно «бракує файлів» → {ask}");
        if (ask == MessageBoxResult.Yes) OpenWindowsSecurity(installDir);
        // Cancel, or No outside pre-launch, falls through to false.
        if (prelaunch && ask == MessageBoxResult.No)
        {
            Log.Write("DLL гри: гравець запускає попри відсутні файли");
            return true;
        }
        return false;
    }

    private void ShowSmartAppControlHint(string hex, int checkedFiles)
    {
        var ask = MessageBox.Show(this,
            Loc.F("fix_sac_hint", hex, checkedFiles),
            "NG WORLD", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
        Log.Write("перевірка після збою: підказка про Smart App Control, «Відкрити Безпеку Windows» — " + (ask == MessageBoxResult.Yes ? "так" : "ні"));
        if (ask != MessageBoxResult.Yes) return;
        // Tries the specific page first and falls back to the bare scheme; break stops after the
        // first start that does not throw.
        foreach (var uri in new[] { "windowsdefender://appbrowser/", "windowsdefender:" })
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose(); break; }
            catch (Exception ex) { Log.Write($"Безпека Windows ({uri}): {ex.GetType().Name}"); }
        }
    }

    private static void OpenWindowsSecurity(string dir)
    {
        // A clipboard failure is logged and does not stop the security page from opening.
        try { Clipboard.SetText(dir); }
        catch (Exception ex) { Log.Write("буфер обміну: " + ex.GetType().Name); }
        foreach (var uri in new[] { "windowsdefender://threatsettings/", "windowsdefender:" })
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose(); break; }
            catch (Exception ex) { Log.Write($"Безпека Windows ({uri}): {ex.GetType().Name}"); }
        }
    }

    // Вивід ждати не треба: запит ніколи не валить запуск гри.
    // Разом із репортом іде короткий «слід»: що робив лаунчер і стан сервера в цю мить.
    private void ReportRepair(string trigger, string result, int? exitCode, TimeSpan? session, string[]? missingDlls = null)
    {
        try
        {
            // крок — у «слід», щоб падіння одразу після репорту було видно
            StartupTrace.Step("repair", $"{trigger} {result} {_repaired.Count}");
            // The task is not awaited, so only exceptions thrown synchronously reach the catch.
            Api.ReportCrashAsync(new
            {
                kind = "repair",
                user = _user,
                version = StartupTrace.Version,
                trigger,
                result,
                repaired = _repaired.Count,
                repairedNames = _repaired.Take(40).ToArray(),
                checkedFiles = _fullVerifiedFiles >= 0 ? _fullVerifiedFiles : _manifest?.Files.Count ?? 0,
                full = _fullVerifiedFiles >= 0,
                exitCode = exitCode is { } c ? "0x" + ((uint)c).ToString("X8") : null,
                sessionSec = session is { } s ? (int)s.TotalSeconds : (int?)null,
                installDir = _s.InstallDir,
                missingDlls,
                elevated = Elevation.IsElevated,
                state = _state.ToString(),
                statusMsg = _statusMsg.key,
                trace = Log.Tail(30)
            });
        }
        catch (Exception ex) { Log.Write("звіт автопочинки: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Resets notice state and fills the settings controls, setting _ntfUiReady back to true only
    /// after those assignments are done.
    /// </summary>
    private void StartNotices()
    {
        _notices.Clear();
        _ntfQueue.Clear();
        _ntfMax = 0;
        _ntfUiReady = false;
        SetNtfSound.IsChecked = NtfSoundBox.IsChecked = _s.NoticeSound;
        // Picks the item whose integer Tag is closest to the saved volume: tags 25/50/75/100 and
        // volume 60 give 50; on a tie OrderBy keeps the first item. A non-integer Tag makes
        // int.Parse throw.
        SetNtfVolume.SelectedItem = SetNtfVolume.Items.OfType<ComboBoxItem>()
            .OrderBy(i => Math.Abs(int.Parse((string)i.Tag!, System.Globalization.CultureInfo.InvariantCulture) - _s.NoticeVolume)).First();
        _ntfUiReady = true;
        NtfBell.Visibility = Visibility.Visible;   // до входу дзвінка не було зовсім
        RenderNotices();                            // з кешу — без мережі
        // Not awaited; the cached list is already shown while the network refresh runs.
        RefreshNoticesAsync();
    }

    /// <summary>
    /// Clears the same collections as StartNotices and also hides the panel, toast and badge;
    /// _ntfUiReady is left as it was.
    /// </summary>
    private void StopNotices()
    {
        _notices.Clear();
        _ntfQueue.Clear();
        _ntfMax = 0;
        _ntfUnread = 0;
        NtfBell.Visibility = Visibility.Collapsed;
        NtfPanel.Visibility = Visibility.Collapsed;
        HideToast(animate: false);
        NtfList.ItemsSource = null;
        SetNoticeBadge(0);
    }
}
