/*
 * Gathers a diagnostic snapshot of the installation and sends it through Api.ReportCrashAsync with
 * kind "install". Each executable involved, meaning the running process, the expected installed
 * copy and the self-update fallback, is summarised by Describe. Shortcuts with their targets,
 * update-folder file names and log lines matched by Markers are added alongside. Any exception
 * thrown while building or starting the report is caught, and only its type name is logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace NG.Launcher;

public static class InstallReport
{
    static readonly string[] Markers =
        ["самооновлення", "дублі", "ярлик", "елевація", "канал:", "права:"];

    public static void Send(string user)
    {
        try
        {
            var self = Environment.ProcessPath ?? "";
            var home = Installation.InstallLocation();
            // An empty or null install location leaves installed null, so the report carries null
            // instead of a description.
            var installed = string.IsNullOrEmpty(home) ? null
                : Path.Combine(home, "MiteTo.exe");
            var data = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "NG", "update");

            Api.ReportCrashAsync(new
            {
                kind = "install",
                user = user ?? "",
                version = StartupTrace.Version,
                elevated = Elevation.IsElevated,
                running = Describe(self),
                installed = installed is null ? null : Describe(installed),
                fallback = File.Exists(SelfUpdate.FallbackExe)
                    ? Describe(SelfUpdate.FallbackExe) : null,
                shortcuts = Installation.AllShortcuts().Select(l =>
                {
                    // A version is read only when the shortcut target resolves to an existing
                    // file.
                    var t = Installation.LauncherTarget(l);
                    return new
                    {
                        link = l, target = t,
                        version = t is not null && File.Exists(t) ? Version(t) : null
                    };
                }).ToArray(),
                updateFiles = Directory.Exists(data)
                    ? Directory.GetFiles(data).Select(Path.GetFileName).ToArray()!
                    : Array.Empty<string>(),
                log = Log.Grep(Markers, 40)
            });
        }
        catch (Exception ex) { Log.Write($"звіт установки: {ex.GetType().Name}"); }
    }

    static object Describe(string path)
    {
        if (!File.Exists(path))
            return new { path, exists = false };
        string hash;
        try
        {
            // These share flags let the file be read even while another process holds it open for
            // writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Keeps only the first 12 hex characters of the digest; on failure the exception type
            // name is sent instead.
            hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant()[..12];
        }
        catch (Exception ex) { hash = ex.GetType().Name; }
        return new
        {
            path, exists = true,
            version = Version(path),
            product = FileVersionInfo.GetVersionInfo(path).ProductName,
            sha256 = hash,
            modified = File.GetLastWriteTime(path).ToString("s")
        };
    }

    static string? Version(string path)
    {
        // Drops any build suffix after '+', so "1.4.2+abc" becomes "1.4.2".
        try { return FileVersionInfo.GetVersionInfo(path).ProductVersion?.Split('+')[0]; }
        catch { return null; }
    }
}
