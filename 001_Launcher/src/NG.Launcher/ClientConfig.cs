using System.IO;

namespace NG.Launcher;

/// <summary>Власний конфіг клієнта (Documents\ArcheAge\system.cfg; теку задає маніфест): лаунчер пише в нього режим вікна
/// й роздільність перед запуском; «game» лишає його як є.</summary>
public static class ClientConfig
{
    public static string CfgPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ServerParams.DocumentsFolder, "system.cfg");

    public static bool HasGameConfig() => File.Exists(CfgPath);

    public static void Apply(Settings s)
    {
        if (s.WindowMode is null or "game") return;
        try
        {
            if (GameWindow.GetPrimary() is { } d) Write(CfgPath, s.WindowMode, s.WindowResolution, d);
        }
        catch (Exception e) { Log.Write("режим вікна гри: system.cfg не записано — " + e.GetType().Name); }
    }

    /// <summary>Режим і роздільність через SystemCfg: обрана роздільність, якщо режим її пропонує,
    /// інакше «авто» (вікно — AutoWindow, решта — рідна).</summary>
    public static void Write(string path, string mode, string? resKey, GameWindow.Display d)
    {
        var cfg = SystemCfg.Parse(File.Exists(path) ? File.ReadAllLines(path) : []);
        var offered = mode == "window" ? GameWindow.WindowFits(d) : mode == "fullscreen" ? d.Modes : [];
        var r = offered.FirstOrDefault(x => x.Key == resKey) ?? (mode == "window" ? GameWindow.AutoWindow(d) : d.Native);
        cfg.Set("r_fullscreen", mode == "fullscreen" ? "1" : "0", true);
        cfg.Set("r_fullscreenwindow", mode == "borderless" ? "1" : "0", true);
        cfg.Set("r_width", r.Width.ToString(), true);
        cfg.Set("r_height", r.Height.ToString(), true);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, cfg.Lines);
        Log.Write($"режим вікна гри: {mode} {r.Key} → {path}");
    }
}
