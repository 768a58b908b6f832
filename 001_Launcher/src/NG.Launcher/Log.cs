using System.IO;

namespace NG.Launcher;

/// <summary>Журнал лаунчера: %APPDATA%\NG\launcher.log (старий переїжджає в .1 після 1 МБ).</summary>
public static class Log
{
    public static string FilePath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NG", "launcher.log");

    public static void Write(string message) => SoltaNor.Launcher.Log.Append(FilePath, message);

    public static string Tail(int lines) => string.Join(Environment.NewLine, Lines().TakeLast(lines));

    /// <summary>Останні max рядків, що містять хоч один із маркерів.</summary>
    public static string Grep(string[] markers, int max) => string.Join(Environment.NewLine,
        Lines().Where(l => markers.Any(m => l.Contains(m, StringComparison.OrdinalIgnoreCase))).TakeLast(max));

    private static string[] Lines()
    {
        try { lock (SoltaNor.Launcher.Log.Sync) return File.Exists(FilePath) ? File.ReadAllLines(FilePath) : []; }
        catch { return []; }
    }
}
