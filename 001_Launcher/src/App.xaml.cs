using System.IO;
using System.Windows;

namespace NG.Launcher;

/// <summary>Старт лаунчера: фоновий режим Discord, журнал, мова, права адміністратора, один екземпляр,
/// видалення програми, прибирання після оновлення — і головне вікно.</summary>
public partial class App : Application
{
    private SingleInstance? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args is [DiscordPresence.HelperArg, ..])   // фоновий процес Discord: без вікна
        {
            Shutdown(DiscordPresence.RunHelper(e.Args[1..]));
            return;
        }
        // RP-перезапуск із правами (--elevated) — те саме, що власний --ng-elevated: вдруге не підвищуємо
        var args = e.Args.Select(a => a == SoltaNor.Launcher.Elevation.ElevatedArg ? Elevation.ElevatedFlag : a).ToArray();
        bool elevated = Elevation.IsElevated;
        Log.Write($"старт: NG WORLD {StartupTrace.Version}, exe {Environment.ProcessPath}, права адміністратора={elevated}, " +
                  $"ОС {Environment.OSVersion.VersionString}, аргументи [{string.Join(" ", e.Args)}]");
        StartupTrace.Step("start", "elevated=" + elevated);

        var s = Settings.Current;
        Loc.I.SetLanguage(s.Language);
        SoltaNor.Launcher.Loc.I.SetLanguage(s.Language);

        // Другий запуск лише будить перший. Mutex не беремо: його може тримати лаунчер із правами.
        if (!elevated && SingleInstance.IsRunning()) { SingleInstance.SignalFirst(); Shutdown(); return; }
        if (!elevated && Elevation.Relaunch(args)) { Shutdown(); return; }
        // з правами: попередній екземпляр (перезапуск RP, задача Планувальника) ще може закриватись
        _single = new SingleInstance(TimeSpan.FromSeconds(elevated ? 5 : 0));
        if (!_single.IsFirst) { SingleInstance.SignalFirst(); Shutdown(); return; }

        if (args.Contains("--uninstall"))
        {
            var ask = MessageBox.Show(Loc.T("uninstall_ask"), "NG WORLD", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            Log.Write("видалення: " + ask);
            if (ask != MessageBoxResult.Cancel)
            {
                Installation.Uninstall(removeGame: ask == MessageBoxResult.Yes);
                MessageBox.Show(Loc.T("uninstall_done"), "NG WORLD", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }

        if (elevated)
        {
            Updater.CleanupOldLauncher();
            Elevation.EnsureTask();
            Elevation.EnsureInstallDirLocked();
            Task.Run(() =>
            {
                Installation.RefreshShortcuts(Log.Write);
                Installation.HealDuplicates(SelfUpdate.FallbackExe, ReplaceInstalled, Log.Write);
            });
        }
        GameLocation.LogSink = Log.Write;
        DiscordPresence.AdoptRunningGame(s.InstallDir);

        ShutdownMode = ShutdownMode.OnMainWindowClose;   // заставка гри не тримає процес після закриття вікна
        _single.Listen(() => Dispatcher.BeginInvoke(() =>
        {
            if (MainWindow is not { } w) return;
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Show();
            w.Activate();
            w.Topmost = true;
            w.Topmost = false;
        }));
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>Резервна копія запущена, а встановлений лаунчер є: вона стає на його місце.</summary>
    private static bool ReplaceInstalled(string self, string installed)
    {
        try { File.Copy(self, installed, overwrite: true); return true; }
        catch (Exception ex) { Log.Write("дублі: заміна " + installed + " — " + ex.GetType().Name); return false; }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Write("вихід");
        _single?.Dispose();
        base.OnExit(e);
    }
}
