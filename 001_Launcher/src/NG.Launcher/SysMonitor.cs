using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NG.Launcher;

/// <summary>Монітор ресурсів під час гри: раз на 2 с — памʼять і процесор ПК, споживання гри й
/// найбільші за памʼяттю програми; тримає лише останні 5 хвилин (у памʼяті лаунчера). Підсумок
/// іде у звіт про збій.</summary>
public static class SysMonitor
{
    public sealed record Snapshot(DateTime AtUtc, long RamUsed, long RamTotal, int Cpu, long CommitUsed, long CommitTotal,
        long? GameWs, long? GamePrivate, int GameCpu, string Top);

    public sealed class Report { public string? Summary { get; init; } }

    private const int Keep = 150; // 5 хв по 2 с
    private static readonly object Sync = new();
    private static readonly Queue<Snapshot> Samples = new();
    private static Timer? _timer;
    private static Process? _game;
    private static Cpu _cpu;

    /// <summary>Попередні лічильники для відсотків ЦП між двома вимірами.</summary>
    private record struct Cpu(long Idle, long Busy, TimeSpan Game, DateTime At);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemStatus { public uint Length, Load; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtended; }
    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MemStatus m);
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    public static void Start(Process game, string? user)
    {
        if (!Settings.Current.SysMonitor) return;
        lock (Sync)
        {
            _timer?.Dispose();
            Samples.Clear();
            _game = game;
            _cpu = Read(game);
            _timer = new Timer(_ => Tick(), null, 2000, 2000);
        }
        Log.Write($"монітор ресурсів: старт (гра pid {GameProcess.Id(game)}, {user})");
    }

    private static void Tick()
    {
        try
        {
            lock (Sync)
                if (_timer is not null && _game is { } g)
                {
                    Samples.Enqueue(Sample(g, ref _cpu));
                    while (Samples.Count > Keep) Samples.Dequeue();
                }
        }
        catch (Exception e) { Log.Write("монітор ресурсів: вимір " + e.GetType().Name); }
    }

    /// <summary>Зупиняє монітор; підсумок останніх хвилин або null, якщо він не працював.</summary>
    public static Report? Stop(string reason, int? exitCode = null)
    {
        List<Snapshot> list;
        lock (Sync)
        {
            if (_timer is null) return null;
            _timer.Dispose(); _timer = null; _game = null;
            list = [.. Samples];
            Samples.Clear();
        }
        var r = Summarize(list, reason, exitCode);
        Log.Write(r.Summary!);
        return r;
    }

    /// <summary>Один вимір для панелі налаштувань; settleOnce — почекати пів секунди, щоб порахувати ЦП.</summary>
    public static Snapshot Take(Process? game, bool settleOnce)
    {
        var prev = Read(game);
        if (settleOnce) Thread.Sleep(500);
        return Sample(game, ref prev);
    }

    public static string Describe(Snapshot s) =>
        Loc.F("sysmon_line", Size(s.RamUsed), Size(s.RamTotal), Pct(s.RamUsed, s.RamTotal), s.Cpu, Size(s.CommitUsed), Size(s.CommitTotal))
        + (s.GameWs is long ws ? " · " + Loc.F("sysmon_game", Size(ws), Size(s.GamePrivate ?? 0), s.GameCpu) : "")
        + (s.Top.Length > 0 ? " · " + Loc.T("sysmon_top") + " " + s.Top : "");

    /// <summary>Підсумок для звіту: піки за вибірку, нестача памʼяті (ОЗП від 95 % або віртуальна від 90 %)
    /// і останній вимір.</summary>
    public static Report Summarize(IReadOnlyList<Snapshot> s, string reason, int? exitCode)
    {
        var head = $"монітор ресурсів ({reason}{(exitCode is int c ? ", код 0x" + ((uint)c).ToString("X8") : "")}): ";
        if (s.Count == 0) return new() { Summary = head + "вимірів немає" };
        var ram = s.MaxBy(x => Pct(x.RamUsed, x.RamTotal))!;
        var commit = s.MaxBy(x => Pct(x.CommitUsed, x.CommitTotal))!;
        var last = s[^1];
        bool low = Pct(ram.RamUsed, ram.RamTotal) >= 95 || Pct(commit.CommitUsed, commit.CommitTotal) >= 90;
        return new()
        {
            Summary = head + $"{s.Count} вимірів за {GameWatchState.Clock(last.AtUtc - s[0].AtUtc)}"
                + $"; пік ОЗП {Pct(ram.RamUsed, ram.RamTotal)} % ({Size(ram.RamUsed)} з {Size(ram.RamTotal)})"
                + $"; пік ЦП {s.Max(x => x.Cpu)} %; пік віртуальної {Size(commit.CommitUsed)} з {Size(commit.CommitTotal)}"
                + (s.Any(x => x.GameWs is not null) ? $"; гра: пік {Size(s.Max(x => x.GameWs ?? 0))} (приватна {Size(s.Max(x => x.GamePrivate ?? 0))}), пік ЦП гри {s.Max(x => x.GameCpu)} %" : "")
                + (low ? "; НЕСТАЧА ПАМʼЯТІ" : "")
                + $"\nостанній вимір: ОЗП {Size(last.RamUsed)}, ЦП {last.Cpu} %, віртуальна {Size(last.CommitUsed)}, найбільше памʼяті: {last.Top}",
        };
    }

    private static Cpu Read(Process? game)
    {
        long idle = 0, kernel = 0, user = 0;
        try { GetSystemTimes(out idle, out kernel, out user); } catch { }
        TimeSpan g = default;
        try { if (game is not null) g = game.TotalProcessorTime; } catch { }
        return new(idle, kernel + user - idle, g, DateTime.UtcNow);
    }

    private static Snapshot Sample(Process? game, ref Cpu prev)
    {
        var now = Read(game);
        long di = now.Idle - prev.Idle, db = now.Busy - prev.Busy;
        int cpu = di + db > 0 ? (int)(100 * db / (di + db)) : 0;
        double wall = (now.At - prev.At).TotalMilliseconds * Environment.ProcessorCount;
        int gameCpu = wall > 0 ? (int)Math.Clamp((now.Game - prev.Game).TotalMilliseconds * 100 / wall, 0, 100) : 0;
        prev = now;
        var m = new MemStatus { Length = (uint)Marshal.SizeOf<MemStatus>() };
        try { GlobalMemoryStatusEx(ref m); } catch { }
        long? ws = null, priv = null;
        try { if (game is not null && !GameProcess.HasExited(game)) { game.Refresh(); ws = game.WorkingSet64; priv = game.PrivateMemorySize64; } } catch { }
        return new(now.At, (long)(m.TotalPhys - m.AvailPhys), (long)m.TotalPhys, cpu, (long)(m.TotalPageFile - m.AvailPageFile),
            (long)m.TotalPageFile, ws, priv, gameCpu, TopMemory(5));
    }

    private static string TopMemory(int n)
    {
        var all = Process.GetProcesses();
        try
        {
            return string.Join(", ", all.Select(p => { try { return (p.ProcessName, p.WorkingSet64); } catch { return ("", 0L); } })
                .Where(x => x.Item2 > 0).OrderByDescending(x => x.Item2).Take(n).Select(x => $"{x.Item1} {Size(x.Item2)}"));
        }
        finally { foreach (var p in all) p.Dispose(); }
    }

    private static int Pct(long part, long total) => total > 0 ? (int)(100 * part / total) : 0;

    private static string Size(long b) => b >= 1L << 30 ? $"{b / (double)(1L << 30):0.0} GB" : $"{b >> 20} MB";
}
