using System;
using System.IO;
using System.Linq;

namespace SoltaNor.Launcher;

public static class Log
{
    public static string FilePath { get; } = Path.Combine(Brand.RoamingDir, "launcher.log");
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
        catch
        {
        }
    }

    public static string Tail(int lines)
    {
        try
        {
            lock (Sync)
            {
                if (!File.Exists(FilePath)) return "";
                var all = File.ReadAllLines(FilePath);
                return string.Join(Environment.NewLine, all[Math.Max(0, all.Length - lines)..]);
            }
        }
        catch
        {
            return "";
        }
    }
}
