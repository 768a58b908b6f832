using System.Diagnostics;
using System.IO;

namespace SoltaNor.Launcher;

/// <summary>Starts the game and keeps the launcher aware of a running instance.</summary>
public static class GameLauncher
{
    public static string ProcessName => Path.GetFileNameWithoutExtension(GameLocation.ExeName);

    /// <summary>
    /// Launch through the distribution's own client for Steam and Epic installs;
    /// anything else runs directly.
    /// </summary>
    public static Started Launch(GameInstall game)
    {
        if (!game.ExeExists)
            throw new FileNotFoundException(GameLocation.ExeName, game.Exe);

        if (game.Distribution == "steam")
        {
            OpenUri($"steam://rungameid/{GameLocation.AppId}");
            Log.Write($"launch: steam://rungameid/{GameLocation.AppId} ({game.Root})");
            return new Started("steam", null);
        }

        if (game.Distribution == "epic" && !string.IsNullOrEmpty(game.EpicAppName))
        {
            OpenUri($"com.epicgames.launcher://apps/{Uri.EscapeDataString(game.EpicAppName)}?action=launch&silent=true");
            Log.Write($"launch: epic {game.EpicAppName} ({game.Root})");
            return new Started("epic", null);
        }

        var psi = new ProcessStartInfo(game.Exe)
        {
            UseShellExecute = false,
            WorkingDirectory = game.BinDir,
        };
        var proc = Process.Start(psi);
        Log.Write($"launch: direct {game.Exe} pid={proc?.Id}");
        return new Started("direct", proc);
    }

    private static void OpenUri(string uri) =>
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });

    /// <summary>The running game, or null.</summary>
    public static Process? FindRunning()
    {
        try
        {
            var all = Process.GetProcessesByName(ProcessName);
            for (int i = 1; i < all.Length; i++) all[i].Dispose();
            return all.Length > 0 ? all[0] : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Poll for the game process to appear after a Steam/Epic launch that returns
    /// before the game has actually started.
    /// </summary>
    public static async Task<Process?> WaitForProcessAsync(TimeSpan timeout, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            var p = FindRunning();
            if (p != null) return p;
            await Task.Delay(500, ct);
        }
        return null;
    }

    public sealed record Started(string Method, Process? Process);
}
