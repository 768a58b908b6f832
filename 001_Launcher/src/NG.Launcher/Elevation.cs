using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;

namespace NG.Launcher;

/// <summary>
/// Елевація лаунчера. Один пуск тримає свій процес; закрили його — все закрилось, запам'ятатись не можна.
/// Обхід: задача Планувальника з найвищими правами (створюється одним запитом UAC) —
/// з неї /RL HIGHEST стартує без нового запиту. Не вийшло — один запит UAC.
/// </summary>
public static class Elevation
{
    /// <summary>
    /// The backslash puts the task in an NG folder of Task Scheduler. The same name is used for
    /// create, run, query and delete.
    /// </summary>
    private const string TaskName = "NG\\NGLauncher";
    public const string ElevatedFlag = "--ng-elevated";

    public static bool IsElevated
    {
        get
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    // Дати процесу-адміністратору право викликати SetForegroundWindow. Без цього Windows не перемикає на чуже вікно.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// true — пуск перенесено у процес із правами; поточний має завершитись.
    /// </summary>
    public static bool Relaunch(string[] args)
    {
        // With no known path nothing can be relaunched, so this process carries on without rights.
        var exe = Environment.ProcessPath;
        if (exe is null) return false;

        // Будь-який процес (зокрема новий, з правами) може вивести своє вікно на передній план.
        AllowSetForegroundWindow(-1);

        // The flag marks a process started by the runas request. If it still lacks rights, asking
        // again would loop, so it runs unelevated.
        if (args.Contains(ElevatedFlag))
        {
            Log.Write("елевація: перезапуск не дав прав адміністратора — працюємо без них");
            return false;
        }

        // Задачу щойно запускали — чекаємо, доки процес із неї займе mutex, і будимо його.
        if (args.Length == 0 && RecentTaskAttempt())
        {
            // This branch covers a start without arguments less than 20 s after a task run, taken
            // as the task not giving rights. It polls 25 × 200 ms = 5 s for a launcher holding the
            // mutex, wakes it and exits; otherwise it falls through to UAC.
            for (var i = 0; i < 25; i++) // до 5 с на появу ДРУГОГО процесу
            {
                if (SingleInstance.IsRunning())
                {
                    SingleInstance.SignalFirst();
                    return true;
                }
                Thread.Sleep(200);
            }
            Log.Write("елевація: задача Планувальника не дала прав — один запит UAC");
        }
        else if (args.Length == 0 && TaskPointsTo(exe))
        {
            // Only a start without arguments uses the task, because the task's action passes none.
            // The mark is written before the run, so a process the task starts without rights goes
            // to UAC instead of running the task again.
            MarkTaskAttempt();
            if (RunTask())
            {
                Log.Write("елевація: запуск через задачу Планувальника");
                return true;
            }
        }

        try
        {
            // Each argument is quoted, inner quotes become \", and the flag goes last: a b"c gives
            // "a" "b\"c" "--ng-elevated".
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(" ", args.Append(ElevatedFlag).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")),
                // Інакше нове системне вікно стартує в %WINDIR%\System32: адміністратор підтверджує UAC,
                // а лаунчер не знаходить ресурси й не стартує.
                WorkingDirectory = Path.GetDirectoryName(exe)!
            });
            Log.Write("елевація: запит UAC");
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) // відмовили в UAC
        {
            // 1223 is the cancelled-UAC code. Other Win32 errors reach the caller.
            MessageBox.Show(Loc.T("need_admin"), "NG WORLD", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return true; // відмова в UAC цей процес теж закриває
    }

    /// <summary>Відмітка останнього запуску через задачу Планувальника.</summary>
    private static string AttemptPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NG", "elevation_attempt.txt");

    private static bool RecentTaskAttempt()
    {
        try
        {
            // A mark older than 20 s is ignored, so a leftover file does not block the task path.
            // Any file error counts as no recent attempt.
            return File.Exists(AttemptPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(AttemptPath) < TimeSpan.FromSeconds(20);
        }
        catch { return false; }
    }

    /// <summary>Запам'ятати час запуску через задачу.</summary>
    private static void MarkTaskAttempt()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AttemptPath)!);
            // Only the file's write time is read back. The content is not used.
            File.WriteAllText(AttemptPath, DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }

    /// <summary>
    /// Задачу веде лише копія з папки встановлення; інша копія задачу не чіпає.
    /// </summary>
    private static bool MayOwnTask(string exe)
    {
        var running = Path.GetDirectoryName(exe) ?? "";
        var installed = Installation.InstallLocation();
        if (!string.IsNullOrEmpty(installed))
        {
            try
            {
                // Both paths are made full and lose a trailing separator, so C:\NG\ and C:\NG
                // match. Case is ignored. A path that cannot be resolved means no ownership.
                return string.Equals(Path.GetFullPath(installed).TrimEnd(Path.DirectorySeparatorChar),
                                     Path.GetFullPath(running).TrimEnd(Path.DirectorySeparatorChar),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        // Без запису про встановлення: не перехоплюємо задачу, що веде на іншу наявну копію.
        try
        {
            // Another copy may take over only if the marked exe is this one or no longer exists.
            var marked = File.Exists(MarkerPath) ? File.ReadAllText(MarkerPath).Trim() : "";
            if (marked.Length > 0 && !string.Equals(marked, exe, StringComparison.OrdinalIgnoreCase) && File.Exists(marked))
                return false;
        }
        catch { }
        // An empty or unreadable marker lets this copy own the task.
        return true;
    }

    /// <summary>
    /// Створити задачу найвищих прав, якщо її ще нема (перший запуск — один запит UAC),
    /// а при наступних запусках стартувати з неї без запиту.
    /// </summary>
    public static void EnsureTask()
    {
        // Clearing the mark lets the next start use the task again instead of waiting in the
        // recent-attempt branch.
        try { File.Delete(AttemptPath); } catch { }
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        if (TaskPointsTo(exe)) return;

        if (!MayOwnTask(exe))
        {
            Log.Write("елевація: копія не з папки встановлення — задачу Планувальника не змінюємо");
            return;
        }

        var path = Path.Combine(Path.GetTempPath(), "ngl_task.xml");
        try
        {
            // UTF-16 matches the encoding declared in TaskXml.
            File.WriteAllText(path, TaskXml(exe), System.Text.Encoding.Unicode);
            // /f replaces an existing task of the same name.
            var code = Schtasks($"/create /tn \"{TaskName}\" /xml \"{path}\" /f", out var resp);
            Log.Write(code == 0 ? "елевація: задачу Планувальника створено" : $"елевація: задача не створилась ({code}) {resp}");
            if (code == 0)
            {
                // The marker is written only after a zero exit code, so TaskPointsTo never refers
                // to a task that failed to register.
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
                File.WriteAllText(MarkerPath, exe);
            }
        }
        catch (Exception e) { Log.Write("елевація: " + e.Message); } // без задачі лишається shell-запит UAC
        finally { try { File.Delete(path); } catch { } }
    }

    /// <summary>
    /// Закрити папку встановлення на запис для звичайних користувачів — фоном, через хвилину після старту,
    /// і лише з копії, що працює з цієї папки.
    /// </summary>
    public static void EnsureInstallDirLocked()
    {
        try
        {
            var exe = Environment.ProcessPath;
            var dir = Installation.InstallLocation();
            // Without an install record, or from another folder, nothing is locked.
            if (exe is null || string.IsNullOrEmpty(dir) || !string.Equals(
                    Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(Path.GetDirectoryName(exe)!).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                return; // чужа копія не має що закривати
            if (Installation.IsInstallDirSecured(dir)) return; // вже закрито
            new Thread(() =>
            {
                // The minute's delay and lower priority keep the ACL change off startup.
                Thread.Sleep(TimeSpan.FromSeconds(60));
                Log.Write("права: " + dir + " — закриваю на запис для користувачів (фоном)");
                Installation.SecureInstallDir(dir, Log.Write);
            })
            { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "install-acl" }.Start();
        }
        catch (Exception e) { Log.Write("права: " + e.GetType().Name); }
    }

    public static void RemoveTask()
    {
        // The exit code is ignored, so a missing task is fine. Deleting the marker makes
        // TaskPointsTo return false afterwards.
        Schtasks($"/delete /tn \"{TaskName}\" /f", out _);
        try { File.Delete(MarkerPath); } catch { }
    }

    private static bool RunTask() => Schtasks($"/run /tn \"{TaskName}\"", out _) == 0;

    /// <summary>Пам'ятка про те, до якого екземпляра веде наша задача. Мусить жити там, де його бачить кожна копія — у спільному AppData.</summary>
    private static string MarkerPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NG", "elevation_task.txt");

    private static bool TaskPointsTo(string exe)
    {
        try
        {
            // Both the marker and a registered task are required. The marker can outlive a task
            // deleted elsewhere.
            if (!File.Exists(MarkerPath) || !string.Equals(File.ReadAllText(MarkerPath).Trim(), exe, StringComparison.OrdinalIgnoreCase)) return false;
        }
        catch { return false; }
        return Schtasks($"/query /tn \"{TaskName}\"", out _) == 0;
    }

    private static int Schtasks(string args, out string output)
    {
        output = "";
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using var p = Process.Start(psi)!;
            output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            // -1 stands for a failed start or a kill after 10 s.
            if (!p.WaitForExit(10000)) { p.Kill(); return -1; }
            return p.ExitCode;
        }
        catch (Exception e) { output = e.Message; return -1; }
    }

    private static string TaskXml(string exe)
    {
        using var id = WindowsIdentity.GetCurrent();
        // The SID is preferred over the account name. Values are escaped because they go into XML.
        var user = System.Security.SecurityElement.Escape(id.User?.Value ?? id.Name) ?? "";
        var command = System.Security.SecurityElement.Escape(exe) ?? "";
        var dir = System.Security.SecurityElement.Escape(Path.GetDirectoryName(exe)) ?? "";
        // With no triggers the task runs only on /run. HighestAvailable gives the full token of an
        // administrator account. Parallel lets a new run start while an earlier one is alive. PT0S
        // removes the time limit.
        return $"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo>
    <Description>NG WORLD: запуск з правами адміністратора без повторного запиту UAC</Description>
  </RegistrationInfo>
  <Triggers />
  <Principals>
    <Principal id="Author">
      <UserId>{user}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <AllowHardTerminate>false</AllowHardTerminate>
    <StartWhenAvailable>false</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings>
      <StopOnIdleEnd>false</StopOnIdleEnd>
      <RestartOnIdle>false</RestartOnIdle>
    </IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <WakeToRun>false</WakeToRun>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <Priority>4</Priority>
  </Settings>
  <Actions Context="Author">
    <Exec>
      <Command>{command}</Command>
      <WorkingDirectory>{dir}</WorkingDirectory>
    </Exec>
  </Actions>
</Task>
""";
    }
}
