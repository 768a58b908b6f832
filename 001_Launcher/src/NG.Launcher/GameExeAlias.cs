using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace NG.Launcher;

/// <summary>
/// Game process names, and a byte-identical copy of the game exe under the launch name from
/// the server parameters, so that Discord recognises the running game.
/// </summary>
public static class GameExeAlias
{
    /// <summary>File name of the game's main executable.</summary>
    public const string NgExeName = "NGMMORPG.exe";

    /// <summary>Live process names that identify the running game.</summary>
    public static readonly string[] ProcessNames =
    [
        Path.GetFileNameWithoutExtension(NgExeName),
        "archeage",
    ];

    /// <summary>Whether a live process name identifies the running game.</summary>
    public static bool IsGameProcessName(string? name) =>
        name is not null
        && ProcessNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>All running processes carrying one of the game's process names.</summary>
    public static List<Process> FindRunning()
    {
        var found = new List<Process>();
        foreach (var name in ProcessNames)
        {
            try { found.AddRange(Process.GetProcessesByName(name)); }
            catch { /* закритий/недоступний процес — пропускаємо */ }
        }
        return found;
    }

    /// <summary>Running game processes of THIS install: processes that don't run from the
    /// game folder are logged and disposed.</summary>
    public static List<Process> FindOurs(string? installDir)
    {
        var ours = new List<Process>();
        foreach (var p in FindRunning())
        {
            // Processes that have exited or run from another folder are disposed here. The caller
            // owns and must dispose the returned ones.
            if (!GameProcess.HasExited(p) && GameProcess.IsFromInstall(p, installDir)) ours.Add(p);
            else
            {
                if (!GameProcess.HasExited(p))
                    Log.Write($"процес {SafeName(p)} pid={GameProcess.Id(p)} не з теки гри ({GameProcess.ImagePath(p) ?? "шлях недоступний"}) — не чіпаю");
                p.Dispose();
            }
        }
        return ours;
    }

    private static string SafeName(Process p)
    {
        try { return p.ProcessName; }
        catch { return "?"; }
    }

    /// <summary>Returns the exe to launch: the launch-name copy, refreshed from the game exe
    /// when its content differs, or the game exe itself when there is no launch name or the
    /// copy can't be prepared.</summary>
    public static string Resolve(string? installDir, string gameExe)
    {
        var alias = ServerParams.LaunchExePath(installDir);
        // With no launch name, or a launch name that resolves to the game exe itself, there is
        // nothing to copy.
        if (alias is null || string.Equals(Path.GetFullPath(alias), Path.GetFullPath(gameExe),
                                           StringComparison.OrdinalIgnoreCase))
            return gameExe;
        try
        {
            if (!File.Exists(gameExe)) return gameExe;
            // The content check avoids rewriting an unchanged copy on every launch.
            if (SameContent(gameExe, alias)) return alias;
            var tmp = alias + ".ngtmp";
            // Copying to a temp file and then moving it means the launch name never holds a
            // half-written exe. The move overwrites an existing copy.
            File.Copy(gameExe, tmp, true);
            File.Move(tmp, alias, true);
            // A mismatch after the move falls into the catch, and the original exe is launched
            // instead.
            if (!SameContent(gameExe, alias))
                throw new IOException("копія не збігається з оригіналом");
            Log.Write($"exe гри: {Path.GetFileName(alias)} оновлено з {Path.GetFileName(gameExe)} (Discord не впізнає гру як ArcheAge)");
            return alias;
        }
        catch (Exception ex)
        {
            // The leftover temp file is removed. Failures are ignored because the fallback is
            // already decided.
            try { File.Delete(alias + ".ngtmp"); } catch { }
            Log.Write($"exe гри: {Path.GetFileName(alias)} не підготовлено ({ex.GetType().Name}: {ex.Message}) — запускаю {Path.GetFileName(gameExe)}");
            return gameExe;
        }
    }

    private static bool SameContent(string a, string b)
    {
        var fa = new FileInfo(a);
        var fb = new FileInfo(b);
        // Comparing lengths first means files of different sizes are never hashed.
        if (!fa.Exists || !fb.Exists || fa.Length != fb.Length) return false;
        return Sha256(a).AsSpan().SequenceEqual(Sha256(b));
    }

    private static byte[] Sha256(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return SHA256.HashData(fs);
    }
}
