using System.IO;
using System.Text;

namespace NG.Launcher;

/// <summary>Збої клієнта NG MMORPG: коди винятків, свіжі файли збою (дампи WER і клієнта) і звіт —
/// журнал і дамп клієнта, журнал подій Windows, стан WER, монітор ресурсів — на портал, якщо
/// гравець не вимкнув «Надсилати звіти про збої».</summary>
public static class CrashReporter
{
    /// <summary>Коди винятків (NTSTATUS з рівнем «помилка», точка зупину), крім кодів відсутнього
    /// runtime (їх лікує GameRuntimes), Ctrl+C/закриття консолі та -1 («Зняти задачу»).</summary>
    public static bool IsCrashCode(int code)
    {
        uint u = (uint)code;
        return (u is >= 0xC0000000 and < 0xFFFFFFFF or 0x80000003) && u != 0xC000013A && !GameRuntimes.IsMissingRuntimeExit(code);
    }

    public static bool HasFreshCrashFile(DateTime sinceUtc) => Fresh("*.dmp", sinceUtc).Any();

    /// <summary>Теки, куди падають дампи: LocalDumps WER і тека exe клієнта.</summary>
    private static IEnumerable<string> DumpDirs()
    {
        yield return GameRuntimes.WerDumpDir;
        var dir = Settings.Current.InstallDir;
        foreach (var sub in new[] { "", "bin32", "bin64" }) yield return Path.Combine(dir, sub);
    }

    private static IEnumerable<FileInfo> Fresh(string pattern, DateTime sinceUtc, IEnumerable<string>? dirs = null) =>
        (dirs ?? DumpDirs()).SelectMany(d =>
        {
            try { return Directory.Exists(d) ? new DirectoryInfo(d).GetFiles(pattern) : []; }
            catch { return []; }
        }).Where(f => f.LastWriteTimeUtc > sinceUtc).OrderByDescending(f => f.LastWriteTimeUtc);

    /// <returns>Чи був це збій (код винятку або свіжий дамп).</returns>
    public static async Task<bool> OnGameExitedAsync(int code, DateTime startedUtc, DateTime endedUtc, string crashUser,
        string gameLocale, (string? User, string? Hash) session, SysMonitor.Report? sys)
    {
        var dump = Fresh("*.dmp", startedUtc).FirstOrDefault();
        if (!IsCrashCode(code) && dump is null) return false;
        MiniDump.Info? info = null;
        try { if (dump is not null) info = MiniDump.Read(dump.FullName, null); } catch { }
        var hex = code == -1 ? "?" : "0x" + ((uint)code).ToString("X8");
        Log.Write($"звіт про збій: код {hex}, дамп {dump?.Name ?? "немає"}"
            + (info?.Code is uint ec ? $", виняток 0x{ec:X8} у {info.Module ?? "?"}" : ""));
        if (!Settings.Current.SendCrashReports) { Log.Write("звіт про збій: надсилання вимкнено гравцем"); return true; }
        var events = await Task.Run(() => WindowsEvents.Collect(startedUtc.AddMinutes(-1), endedUtc.AddMinutes(1)));
        var exeDir = Path.Combine(Settings.Current.InstallDir, "bin32");
        var logs = Fresh("*.log", startedUtc, [Path.GetDirectoryName(ClientConfig.CfgPath)!, exeDir, Settings.Current.InstallDir])
            .Take(4).Select(f => new { name = f.Name, text = Tail(f.FullName, 256 << 10) }).ToArray();
        await Api.ReportCrashAsync(new
        {
            kind = "crash",
            user = crashUser,
            auth = new { session.User, session.Hash },
            version = StartupTrace.Version,
            code = hex,
            gameLocale,
            sessionSec = (long)(endedUtc - startedUtc).TotalSeconds,
            exception = info?.Code is uint x ? "0x" + x.ToString("X8") : null,
            address = info?.Address is ulong a ? "0x" + a.ToString("X") : null,
            module = info?.Module,
            dumpName = dump?.Name,
            dump = dump is { Length: <= 32 << 20 } ? Convert.ToBase64String(File.ReadAllBytes(dump.FullName)) : null,
            logs,
            events,
            shutdown = WindowsEvents.HasShutdown(events),
            wer = GameRuntimes.LastWerStatus,
            sys = sys?.Summary,
            specs = await Task.Run(HardwareId.CollectSpecs),
            trace = Log.Tail(40),
        });
        return true;
    }

    private static string Tail(string path, int max)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Position = Math.Max(0, fs.Length - max);
            return new StreamReader(fs, Encoding.UTF8).ReadToEnd();
        }
        catch (Exception e) { return e.GetType().Name; }
    }
}
