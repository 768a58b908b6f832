/*
 * Appends timestamped lines to the launcher log or any other log file passed in, and reads back
 * the newest lines. Append and Tail share the Sync lock, so a read never sees a half-written or
 * half-rotated file.
 */
using System;
using System.IO;
using System.Linq;

namespace SoltaNor.Launcher;

public static class Log
{
    public static string FilePath { get; } = Path.Combine(Brand.RoamingDir, "launcher.log");
    internal static readonly object Sync = new();

    public static void Write(string message) => Append(FilePath, message);

    /// Appends a line to a log file (the old one moves to .1 past 1 MB); NG's log writes through it too.
    internal static void Append(string file, string message)
    {
        // Every failure is swallowed, so logging never throws into the caller.
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var info = new FileInfo(file);
                // Only one backup survives: a later rotation overwrites the previous .1 file.
                if (info.Exists && info.Length > 1_000_000)
                    File.Move(file, file + ".1", overwrite: true);
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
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
                // With 10 lines and lines = 3 this takes all[7..]. Asking for more lines than
                // exist clamps the start to 0 and returns the whole file.
                return string.Join(Environment.NewLine, all[Math.Max(0, all.Length - lines)..]);
            }
        }
        catch
        {
            return "";
        }
    }
}
