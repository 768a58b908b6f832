using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SoltaNor.Launcher;

/// Writes the NGMP mod's multiplayer settings before launch:
/// - Multiplayer values live in ReturnOfModding/config/NGMP-NGMP-General.cfg.
/// - Existing keys are updated in place; the file is written as BOM-less UTF-8 to a temp file
///   that then replaces the config.
public static class ModConfig
{
    public const string RomFolder = "ReturnOfModding";
    public const uint SupportedWhGameTimestamp = 0x6A350E20;
    public const string GeneralCfgName = "NGMP-NGMP-General.cfg";
    public const string FormerGeneralCfgName = "KCD2Online-KCD2Online-General.cfg";
    public const string Section = "Multiplayer";

    public static string RomRoot(string gameRoot) => Path.Combine(GameLocation.BinDir(gameRoot), RomFolder);
    public static string GeneralCfg(string gameRoot)
    {
        var path = Path.Combine(RomRoot(gameRoot), "config", GeneralCfgName);
        var former = Path.Combine(RomRoot(gameRoot), "config", FormerGeneralCfgName);
        try
        {
            if (!File.Exists(path) && File.Exists(former))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Copy(former, path);
            }
        }
        catch { }
        return path;
    }

    /// Host names or literal IPs, with an optional port.
    public static bool IsValidAddress(string a)
        => !string.IsNullOrWhiteSpace(a)
           && a.Length <= 255
           && Regex.IsMatch(a, @"^[A-Za-z0-9.\-]+(:\d{1,5})?$|^\[[0-9A-Fa-f:.]+\](:\d{1,5})?$");

    /// Display names are written raw to the cfg, so NUL, CR/LF,
    /// "#" (starts cfg comments) and "=" (splits key/value) must never reach the file. Bidi controls and
    /// zero-width/invisible formatting characters are blocked too: they can flip or hide surrounding
    /// wording. 3-32 visible characters.
    public static bool IsValidDisplayName(string n)
    {
        if (string.IsNullOrEmpty(n) || n[0] == ' ' || n[^1] == ' ') return false;
        var visible = 0;
        foreach (var r in n.EnumerateRunes())
        {
            visible++;
            if (Rune.IsControl(r) || r.Value is '#' or '=' or '\u061C' or '\u200E' or '\u200F'
                || (r.Value is >= 0x202A and <= 0x202E) || (r.Value is >= 0x2066 and <= 0x2069)
                || Rune.GetUnicodeCategory(r) == System.Globalization.UnicodeCategory.Format)
                return false;
        }
        return visible >= 3 && visible <= 32;
    }

    /// Server names: at most 64 characters, none of them control characters.
    public static bool IsValidServerName(string n)
        => !string.IsNullOrWhiteSpace(n) && n.Length <= 64 && !n.Any(char.IsControl);

    public static bool WriteMultiplayer(string gameRoot, string address, string displayName,
        string serverName, string? ngLogin = null, string? ngToken = null)
    {
        // NG fields only go in when they are already valid; a bad pair is left out rather than written.
        var values = new System.Collections.Generic.List<(string Key, string Value, string Type, string Desc, string Def)>();
        if (ngLogin is { Length: >= 3 and <= 32 } l && l.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')
            && ngToken is { Length: 64 } t && t.All(Uri.IsHexDigit))
        {
            values.Add(("NG Account", l, "string", "NG account login (written by the NG launcher before each launch).", ""));
            values.Add(("NG Launch Token", t.ToLowerInvariant(), "string", "One-time NG launch token (10 minutes). The server verifies it with the NG portal.", ""));
        }
        // An invalid or empty address leaves Address/ServerName/SingleServer untouched.
        if (IsValidAddress(address))
        {
            values.Add(("Address", address, "string", "Last Direct-IP server address.", "127.0.0.1:27020"));
            values.Add(("Single Server", "true", "bool", "Connect straight to Address from the title screen, hide single-player entries and never contact the NGMP central account service.", "true"));
            if (IsValidServerName(serverName)) values.Add(("Server Name", serverName.Trim(), "string", "Server name shown by single-server mode; empty shows Address.", ""));
        }
        if (IsValidDisplayName(displayName)) values.Add(("Display Name", displayName, "string", "Last multiplayer display name.", "Henry"));
        if (values.Count == 0) return false;

        var path = GeneralCfg(gameRoot);
        var lines = File.Exists(path)
            ? File.ReadAllLines(path, Encoding.UTF8).ToList()
            : new System.Collections.Generic.List<string>();
        // Kept to skip the write when nothing changes.
        var original = string.Join("\n", lines);

        // Locate/create the [Multiplayer] section.
        int sec = lines.FindIndex(l => l.Trim().Equals($"[{Section}]", StringComparison.OrdinalIgnoreCase));
        if (sec < 0)
        {
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
            lines.Add($"[{Section}]");
            sec = lines.Count - 1;
        }
        int secEnd = lines.FindIndex(sec + 1, l => l.TrimStart().StartsWith('['));
        if (secEnd < 0) secEnd = lines.Count;

        foreach (var (key, value, type, desc, def) in values)
        {
            // Find the key within this section; update in place so user comments stay.
            bool done = false;
            for (int i = sec + 1; i < secEnd; i++)
            {
                var line = lines[i];
                if (line.TrimStart().StartsWith('#')) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                if (line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = $"{key} = {value}";
                    done = true;
                    break;
                }
            }
            if (!done)
            {
                var block = new[]
                {
                    "",
                    $"## {desc}",
                    $"# Setting type: {type}",
                    $"# Default value: {def}",
                    $"{key} = {value}",
                };
                lines.InsertRange(secEnd, block);
                secEnd += block.Length;
            }
        }

        if (string.Join("\n", lines) == original) return false; // already identical
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
        Log.Write($"mod config: {string.Join(", ", values.Select(v => v.Key))} written to {path}");
        return true;
    }

    /// Raw reads for diagnostics; null on parse/IO error, never raises.
    public static (string? Address, string? DisplayName) Read(string gameRoot)
    {
        string? addr = null, name = null;
        try
        {
            var path = GeneralCfg(gameRoot);
            if (!File.Exists(path)) return (null, null);
            bool inSec = false;
            foreach (var raw in File.ReadLines(path))
            {
                var l = raw.Trim();
                if (l.StartsWith('[')) { inSec = l.Equals($"[{Section}]", StringComparison.OrdinalIgnoreCase); continue; }
                if (!inSec || l.StartsWith('#')) continue;
                int eq = l.IndexOf('=');
                if (eq <= 0) continue;
                var k = l[..eq].Trim();
                var v = l[(eq + 1)..].Trim();
                if (k.Equals("Address", StringComparison.OrdinalIgnoreCase)) addr = v;
                else if (k.Equals("Display Name", StringComparison.OrdinalIgnoreCase)) name = v;
            }
        }
        catch { }
        return (addr, name);
    }

    /// WHGame.dll's COFF TimeDateStamp, or null when the file is missing or too mangled to read.
    public static uint? WhGameTimestamp(string gameRoot)
    {
        try
        {
            using var fs = new FileStream(Path.Combine(GameLocation.BinDir(gameRoot), "WHGame.dll"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var r = new BinaryReader(fs);
            if (r.ReadUInt16() != 0x5A4D) return null;           // 'MZ'
            fs.Position = 0x3C;
            int pe = r.ReadInt32();
            if (pe <= 0 || pe > fs.Length - 24) return null;
            fs.Position = pe;
            if (r.ReadUInt32() != 0x4550) return null;           // 'PE\0\0'
            fs.Position = pe + 8;
            return r.ReadUInt32();
        }
        catch { return null; }
    }
}
