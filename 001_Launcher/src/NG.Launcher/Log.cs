using System.IO;

namespace NG.Launcher;

/// <summary>Журнал лаунчера: %APPDATA%\NG\launcher.log (старий переїжджає в .1 після 1 МБ).</summary>
public static class Log
{
    public static string FilePath { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NG", "launcher.log");
    private static readonly object Sync = new();

    public static void Write(string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var info = new FileInfo(FilePath);
                if (info.Exists && info.Length > 1_000_000)
                    File.Move(FilePath, FilePath + ".1", overwrite: true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    public static string Tail(int lines) => string.Join(Environment.NewLine, Lines().TakeLast(lines));

    /// <summary>Останні max рядків, що містять хоч один із маркерів.</summary>
    public static string Grep(string[] markers, int max) => string.Join(Environment.NewLine,
        Lines().Where(l => markers.Any(m => l.Contains(m, StringComparison.OrdinalIgnoreCase))).TakeLast(max));

    private static string[] Lines()
    {
        try { lock (Sync) return File.Exists(FilePath) ? File.ReadAllLines(FilePath) : []; }
        catch { return []; }
    }
}
