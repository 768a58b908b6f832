using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NG.Launcher;

/// <summary>Безпечні обгортки над Process для процесу гри: жодна не кидає винятків — процес може
/// бути вже закритим, чужим або піднятим (без прав на читання).</summary>
public static class GameProcess
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint h, int flags, StringBuilder name, ref int size);
    [DllImport("user32.dll")]
    private static extern bool IsHungAppWindow(nint hwnd);

    public static bool HasExited(Process p)
    {
        try { return p.HasExited; }
        catch (InvalidOperationException) { return true; } // процес не запущено або вже звільнено
        catch
        {
            // немає прав на дескриптор (піднятий процес) — живий, поки його pid існує
            try { using var q = Process.GetProcessById(p.Id); return false; }
            catch { return true; }
        }
    }

    public static int Id(Process p)
    {
        try { return p.Id; } catch { return 0; }
    }

    /// <summary>Повний шлях exe; QueryFullProcessImageName читає його й у піднятого процесу.</summary>
    public static string? ImagePath(Process p)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return p.MainModule?.FileName;
            var h = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, p.Id);
            if (h == 0) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { CloseHandle(h); }
        }
        catch { return null; }
    }

    public static bool IsFromInstall(Process p, string? installDir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installDir) || ImagePath(p) is not { } exe) return false;
            var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir)) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(exe).StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static nint MainWindow(Process p)
    {
        try { p.Refresh(); return p.MainWindowHandle; } catch { return 0; }
    }

    public static bool IsHung(Process p)
    {
        try { var w = MainWindow(p); return w != 0 && IsHungAppWindow(w); } catch { return false; }
    }

    /// <summary>Правило DetectStaleGamesAsync: завис, або вікна немає, хоча від старту минуло
    /// більше за GameWatchState.FirstWindowGrace.</summary>
    public static bool LooksStale(Process p)
    {
        DateTime start;
        try { start = p.StartTime.ToUniversalTime(); } catch { start = DateTime.MinValue; }
        bool justStarted = DateTime.UtcNow - start <= GameWatchState.FirstWindowGrace;
        return !HasExited(p) && (IsHung(p) || (!justStarted && MainWindow(p) == 0));
    }

    /// <summary>Завершує процес разом із дочірніми (як «Зняти задачу»); true — процесу більше немає.</summary>
    public static bool Kill(Process p)
    {
        try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); }
        catch (Exception e) { Log.Write($"гра: завершення pid {Id(p)} — {e.GetType().Name}"); }
        return HasExited(p);
    }

    public static int? ExitCode(Process? p)
    {
        try { return p is not null && p.HasExited ? p.ExitCode : null; } catch { return null; }
    }

    /// <summary>Викликає onExit один раз, коли процес завершиться. Повернута дія викликає той самий
    /// одноразовий onExit на вимогу (сторож, після завершення процесу).</summary>
    public static Action WatchExit(Process p, Action onExit)
    {
        int fired = 0;
        void Fire() { if (Interlocked.Exchange(ref fired, 1) == 0) onExit(); }
        try
        {
            p.EnableRaisingEvents = true;
            p.Exited += (_, _) => Fire();
            if (p.HasExited) Fire();
        }
        catch
        {
            // процес не від нас і без права SYNCHRONIZE — стежимо опитуванням
            new Thread(() => { while (!HasExited(p)) Thread.Sleep(1000); Fire(); }) { IsBackground = true, Name = "game-exit" }.Start();
        }
        return Fire;
    }
}
