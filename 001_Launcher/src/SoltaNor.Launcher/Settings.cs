using System;
using System.IO;
using System.Text.Json;

namespace SoltaNor.Launcher;

/// <summary>The RP view's own settings, in settings.json under Brand.RoamingDir.</summary>
public sealed class Settings
{
    public static string FilePath { get; } = Path.Combine(Brand.RoamingDir, "settings.json");

    public static Settings Current { get; } = Load();

    public string Language { get; set; } = "";
    public string GameLanguage { get; set; } = "";
    public string GameDir { get; set; } = "";
    public bool GameDirManual { get; set; }
    public string PlayerName { get; set; } = "";
    public bool PrefillServer { get; set; } = true;
    public bool SendCrashReports { get; set; } = true;
    public bool DiscordPresence { get; set; } = true;
    public bool AllowSupportScreenshots { get; set; }
    public bool PrtScClipboard { get; set; } = true;
    public bool PrtScSaveFile { get; set; }
    public bool LimitFps { get; set; }
    public bool SkipIntro { get; set; } = true;
    /// <summary>Random id of this install, not tied to hardware: support tickets and screenshot requests are keyed by it.</summary>
    public string InstallId { get; set; } = Guid.NewGuid().ToString("N");

    static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) { Log.Write("settings not read: " + ex.GetType().Name); }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Brand.RoamingDir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) { Log.Write("settings not saved: " + ex.GetType().Name); }
    }
}
