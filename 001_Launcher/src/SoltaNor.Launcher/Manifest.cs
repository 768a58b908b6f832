/*
 * Holds an update manifest (files with size, SHA-256 and gzip size, paths to remove, and optional
 * launcher and server entries) and vets the relative paths it names. ModPaths.Normalize turns a
 * path into forward-slash form or rejects it. IsAllowed then limits it to a fixed whitelist,
 * IsRemovable also admits the former mod folder, and Full maps an accepted path under a root
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoltaNor.Launcher;

public class Manifest
{
    public int Version { get; set; } = 1;
    public DateTime Generated { get; set; }
    public string? ModVersion { get; set; }
    public List<FileEntry> Files { get; set; } = new();
    public List<string> Remove { get; set; } = new();
    public LauncherEntry? Launcher { get; set; }
    public ServerEntry? Server { get; set; }
}

public class LauncherEntry
{
    public string Version { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string? Product { get; set; }
    public string? Sig { get; set; }
}

public class ServerEntry
{
    public string? Name { get; set; }
    public string? Address { get; set; }
}

public class FileEntry
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public long GzSize { get; set; }
}

public static class ModPaths
{
    public const string FormerModFolder = "Mods/KCD2Online/";

    private static readonly string[] Prefixes = { "Mods/NGMP/", "KCSE/addresslib/" };
    private static readonly string[] BinFiles = { "Bin/Win64MasterMasterSteamPGO/d3d12.dll", "Bin/Win64MasterMasterSteamPGO/d3d12.pdb", "Bin/Win64MasterMasterSteamPGO/dinput8.dll", "Bin/Win64MasterMasterSteamPGO/dinput8.pdb" };

    public static string? Normalize(string? rel)
    {
        // A rejected path returns null. For example "Mods\NGMP\a.dll" becomes "Mods/NGMP/a.dll",
        // while "../a", "C:/a" and "/a" all give null.
        if (string.IsNullOrWhiteSpace(rel)) return null;
        var p = rel.Replace('\\', '/').Trim();
        if (p.StartsWith('/') || p.Contains(':') || p.Contains("//")) return null;
        foreach (var seg in p.Split('/'))
        {
            // Empty segments also catch a trailing slash. Segments ending in a dot or a space are
            // refused because Windows drops those characters, which would let two spellings name
            // one file.
            if (seg.Length == 0 || seg == "." || seg == ".." || seg.EndsWith('.') || seg.EndsWith(' '))
                return null;
            if (seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        }
        return p;
    }

    /// Whitelist: only these prefixes and files.
    public static bool IsAllowed(string? rel)
    {
        var p = Normalize(rel);
        if (p == null) return false;
        if (BinFiles.Any(b => string.Equals(b, p, StringComparison.OrdinalIgnoreCase))) return true;
        // Matching is case-insensitive and needs at least one character past the prefix.
        return Prefixes.Any(x => p.StartsWith(x, StringComparison.OrdinalIgnoreCase) && p.Length > x.Length);
    }

    public static bool IsRemovable(string? rel)
    {
        if (IsAllowed(rel)) return true;
        var p = Normalize(rel);
        return p != null && p.StartsWith(FormerModFolder, StringComparison.OrdinalIgnoreCase) && p.Length > FormerModFolder.Length;
    }

    /// <summary>
    /// rel must pass Normalize; a rejected path yields null and the Replace call throws.
    /// </summary>
    public static string Full(string root, string rel)
        => Path.Combine(root, Normalize(rel)!.Replace('/', Path.DirectorySeparatorChar));
}
