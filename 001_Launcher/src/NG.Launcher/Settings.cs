using System.IO;
using System.Text.Json;

namespace NG.Launcher;

/// <summary>Налаштування лаунчера: %APPDATA%\NG\launcher.json (ключ InstallDir читає й GameLocation).</summary>
public sealed class Settings
{
    public static string FilePath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NG", "launcher.json");

    public static Settings Current { get; } = Load();

    public string Language { get; set; } = "uk";
    public string InstallDir { get; set; } = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) is { Length: > 0 } r ? r : "C:\\", "Games", "NG", "Game");
    public bool AllowSupportScreenshots { get; set; }
    public bool DiscordDetails { get; set; } = true;
    public Dictionary<string, long> NoticePopped { get; set; } = new();
    public bool NoticeSound { get; set; } = true;
    public int NoticeVolume { get; set; } = 60;
    public bool PrtScClipboard { get; set; } = true;
    public bool PrtScSaveFile { get; set; }
    public bool RadioStopOnGame { get; set; } = true;
    public bool SendCrashReports { get; set; } = true;
    public bool SysMonitor { get; set; } = true;
    public string? WindowMode { get; set; }
    public string? WindowResolution { get; set; }
    /// <summary>Вхід: «запам'ятати мене», «спільний комп'ютер» (нічого не зберігати й не входити самому),
    /// збережений логін і хеш пароля для входу на старті.</summary>
    public bool RememberMe { get; set; } = true;
    public bool SharedPc { get; set; }
    public string? SavedUser { get; set; }
    public string? SavedHash { get; set; }

    static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) { Log.Write($"налаштування не прочитано: {ex.GetType().Name}"); }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) { Log.Write($"налаштування не збережено: {ex.GetType().Name}"); }
    }
}
