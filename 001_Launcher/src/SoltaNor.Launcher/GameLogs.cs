using System.Collections.Generic;
using System.IO;

namespace SoltaNor.Launcher;

/// Log file and crash dump locations shown in the diagnostics view.
public static class GameLogs
{
    public sealed record LogFile(string Label, string Path);

    /// All known log files, regardless of whether any of them currently exist.
    /// [gameRoot] may be empty before game-root detection succeeds; the launcher's own
    /// logs are always listed.
    public static List<LogFile> Known(string gameRoot)
    {
        var list = new List<LogFile>
        {
            new("launcher", Log.FilePath),
            new("launcher (previous)", Log.FilePath + ".1"),
        };
        // Without a game root only the two launcher logs are returned, since every later path is
        // built from gameRoot.
        if (string.IsNullOrEmpty(gameRoot)) return list;
        var bin = GameLocation.BinDir(gameRoot);
        var rom = ModConfig.RomRoot(gameRoot);
        list.Add(new("NGMP", Path.Combine(rom, "LogOutput.log")));
        list.Add(new("NGMP config", ModConfig.GeneralCfg(gameRoot)));
        list.Add(new("NGMP join trace", Path.Combine(gameRoot, "Mods", "NGMP", "KCSE", "Plugins", "NGMP-join.log")));
        list.Add(new("NGMP frame profiler", Path.Combine(gameRoot, "Mods", "NGMP", "KCSE", "Plugins", "NGMP-perf.log")));
        list.Add(new("KCSE", Path.Combine(gameRoot, "KCSE", "logs", "KCSE.log")));
        list.Add(new("game", Path.Combine(gameRoot, "kcd.log")));
        // Two entries share the label "game": kcd.log in the game root and kcd.log in the Bin
        // folder.
        list.Add(new("game", Path.Combine(bin, "kcd.log")));
        list.Add(new("game error", Path.Combine(gameRoot, "error.log")));
        return list;
    }

    /// Folders where crash dumps may appear: the game root, its Bin folder, the
    /// ReturnOfModding folder and its logs, and the KCSE logs.
    public static List<string> DumpDirs(string gameRoot)
    {
        // An empty root gives no folders rather than paths relative to the working directory.
        if (string.IsNullOrEmpty(gameRoot)) return new List<string>();
        return new List<string> { gameRoot, GameLocation.BinDir(gameRoot), ModConfig.RomRoot(gameRoot), Path.Combine(ModConfig.RomRoot(gameRoot), "logs"), Path.Combine(gameRoot, "KCSE", "logs") };
    }
}
