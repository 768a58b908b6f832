using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;

namespace SoltaNor.Launcher;

/// Crash reports and diagnostics of the RP game: the logs GameLogs names (and, for a crash, the newest
/// minidump) zipped into %APPDATA%\<brand>\crash_reports and sent to the RP backend when SendCrashReports is on.
public static class CrashReporter
{
    static string Dir => Path.Combine(Brand.RoamingDir, "crash_reports");
    static readonly HttpClient Http = new(NG.Launcher.HostResolver.CreateHandler()) { Timeout = TimeSpan.FromSeconds(60) };

    /// Sends reports an earlier run could not send.
    public static async Task FlushPendingAsync()
    {
        try
        {
            if (!Settings.Current.SendCrashReports || !Directory.Exists(Dir)) return;
            foreach (var f in Directory.GetFiles(Dir, "crash_*.zip").Where(f => !f.EndsWith(".sent.zip")))
                await UploadAsync(f);
        }
        catch (Exception ex) { Log.Write("crash report: pending " + ex.GetType().Name); }
    }

    /// A crash is an exception exit code (NTSTATUS error, not -1 of a killed process) or a minidump
    /// written since the start; then the report is zipped and, if allowed, sent.
    public static async Task OnGameExitedAsync(int? exitCode, DateTime startedUtc, DateTime endedUtc, string gameRoot, string? modVersion)
    {
        var dump = GameLogs.DumpDirs(gameRoot).SelectMany(d => Directory.Exists(d) ? new DirectoryInfo(d).GetFiles("*.dmp") : [])
            .Where(f => f.LastWriteTimeUtc > startedUtc).MaxBy(f => f.LastWriteTimeUtc);
        if (!(exitCode is int c && (uint)c is >= 0xC0000000 and < 0xFFFFFFFF) && dump is null) return;
        var zip = await Task.Run(() =>
        {
            Directory.CreateDirectory(Dir);
            var path = Path.Combine(Dir, $"crash_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            using (var fs = File.Create(path))
                WriteZip(fs, gameRoot, modVersion, dump, $"exit code {(exitCode is int x ? "0x" + ((uint)x).ToString("X8") : "?")}, played {startedUtc:u} – {endedUtc:u}\n");
            foreach (var old in Directory.GetFiles(Dir, "crash_*.zip").OrderByDescending(File.GetCreationTimeUtc).Skip(10)) File.Delete(old);
            return path;
        });
        Log.Write($"crash report: {Path.GetFileName(zip)} (dump {dump?.Name ?? "none"})");
        if (Settings.Current.SendCrashReports) await UploadAsync(zip);
    }

    /// Copies the existing logs into a fresh folder and returns it.
    public static string SnapshotLogs(string? gameRoot)
    {
        var dir = Path.Combine(Brand.RoamingDir, "logs", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(dir);
        foreach (var l in GameLogs.Known(gameRoot ?? "").Where(l => File.Exists(l.Path)))
        {
            var to = Path.Combine(dir, EntryName(gameRoot, l.Path));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            using var w = File.Create(to);
            CopyTail(l.Path, w);
        }
        return dir;
    }

    /// The diagnostics zip (logs and a summary) beside the launcher's settings; null when it can't be written.
    public static string? CreateDiagnostics(string? gameRoot, string? modVersion)
    {
        try
        {
            Directory.CreateDirectory(Brand.RoamingDir);
            var path = Path.Combine(Brand.RoamingDir, $"diagnostics_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            using (var fs = File.Create(path)) WriteZip(fs, gameRoot, modVersion, null, "");
            Log.Write("diagnostics: " + path);
            return path;
        }
        catch (Exception ex) { Log.Write("diagnostics: " + ex.GetType().Name); return null; }
    }

    /// The same zip in memory, for a support ticket.
    public static byte[]? BuildSupportLogs(string? gameRoot, string? modVersion)
    {
        var ms = new MemoryStream();
        WriteZip(ms, gameRoot, modVersion, null, "");
        return ms.ToArray();
    }

    static void WriteZip(Stream to, string? root, string? modVersion, FileInfo? dump, string head)
    {
        using var z = new ZipArchive(to, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var l in GameLogs.Known(root ?? "").Where(l => File.Exists(l.Path)))
            using (var w = z.CreateEntry(EntryName(root, l.Path)).Open()) CopyTail(l.Path, w);
        var info = new StringBuilder(head);
        info.Append($"launcher {StartupInfo.Version}, mod {modVersion ?? "-"}, {RuntimeInformation.OSDescription}\n");
        if (!string.IsNullOrEmpty(root))
            info.Append($"game {root}, language {GameLanguage.Current(root) ?? "-"}, server {ModConfig.Read(root).Address ?? "-"}\n");
        var d = dump ?? GameLogs.DumpDirs(root ?? "").SelectMany(x => Directory.Exists(x) ? new DirectoryInfo(x).GetFiles("*.dmp") : [])
            .MaxBy(f => f.LastWriteTimeUtc);
        if (d is not null)
        {
            try { var m = MiniDump.Read(d.FullName, null); info.Append($"dump {d.Name} {d.LastWriteTime:u}: exception 0x{m.Code:X8} at {m.Module ?? "?"}\n"); }
            catch (Exception ex) { info.Append($"dump {d.Name}: {ex.GetType().Name}\n"); }
            if (dump is { Length: <= 64 << 20 })
                using (var w = z.CreateEntry("dumps/" + dump.Name).Open()) CopyTail(dump.FullName, w, long.MaxValue);
        }
        using var iw = new StreamWriter(z.CreateEntry("info.txt").Open());
        iw.Write(info);
    }

    /// Game files keep their path under the game folder; the launcher's own logs go under launcher/.
    static string EntryName(string? root, string path)
    {
        var rel = string.IsNullOrEmpty(root) ? ".." : Path.GetRelativePath(root, path);
        return (rel.StartsWith("..") ? "launcher/" + Path.GetFileName(path) : rel).Replace('\\', '/');
    }

    /// The last 4 MB of a file the game may still hold open.
    static void CopyTail(string path, Stream to, long max = 4 << 20)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        fs.Position = Math.Max(0, fs.Length - max);
        fs.CopyTo(to);
    }

    static async Task UploadAsync(string zip)
    {
        try
        {
            using var body = new ByteArrayContent(await File.ReadAllBytesAsync(zip));
            body.Headers.ContentType = new("application/zip");
            using var r = await Http.PostAsync($"{Config.Backend}/rp/crash?name={Uri.EscapeDataString(Path.GetFileName(zip))}", body);
            if (!r.IsSuccessStatusCode) { Log.Write($"crash report: upload HTTP {(int)r.StatusCode}"); return; }
            File.Move(zip, zip[..^4] + ".sent.zip", true);
            Log.Write("crash report: sent " + Path.GetFileName(zip));
        }
        catch (Exception ex) { Log.Write("crash report: upload " + ex.GetType().Name); }
    }
}
