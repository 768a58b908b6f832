/*
 * Holds update data: progress reports, a plan of files to fetch and paths to remove, and
 * exceptions for directories needing elevation and for a running game.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace SoltaNor.Launcher;

public record UpdateProgress(string Status, double Fraction);

public class UpdatePlan
{
    public bool FreshInstall { get; set; }
    public List<FileEntry> Files { get; } = [];
    public List<string> Remove { get; } = [];

    public long DownloadBytes => Files.Sum(f => f.GzSize);
    public long DiskBytes => Files.Sum(f => f.Size);
    /// <summary>
    /// A plan counts as empty only when there is nothing to fetch and nothing to delete.
    /// </summary>
    public bool IsEmpty => Files.Count == 0 && Remove.Count == 0;
}

public class NeedElevationException(string dir) : Exception($"need elevation to write into {dir}")
{
    public string Dir { get; } = dir;
}

public class GameRunningException() : Exception("game is running");
