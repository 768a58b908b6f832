using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NG.Launcher;

/// Dependency check for the game executable: walks the import tables from the exe through the
/// game's own DLLs and reports imports that the system search folders don't hold.
public static class GameDlls
{
    /// <summary>searchDirs == null — the production path: the system folders and PATH are
    /// searched, and old CRTs are also looked up in WinSxS.</summary>
    public static Result Check(string exePath, IEnumerable<string>? searchDirs = null)
    {
        // Both lists are created before the try so that the catch can return whatever was
        // collected before the failure.
        var missing = new List<MissingDll>();
        var inGame = new List<string>();
        try
        {
            if (!File.Exists(exePath)) return new Result(missing, inGame, "exe відсутній");
            var exeDir = Path.GetDirectoryName(Path.GetFullPath(exePath))!;
            var x64 = IsPe64(exePath);
            // A caller-supplied searchDirs replaces the defaults entirely. PATH and WinSxS are
            // consulted only when searchDirs is null.
            var searchList = searchDirs?.ToList() ?? new List<string>
            {
                SystemDir(x64), Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            };
            if (searchDirs is null)
                searchList.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
                    .Split(Path.PathSeparator,
                           StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<(string path, string neededBy)>();
            queue.Enqueue((exePath, Path.GetFileName(exePath)));
            // Breadth-first walk of the import graph, starting at the exe. The cap of 400 distinct
            // names bounds the walk; once it is reached, whatever is still queued is dropped
            // without being checked.
            while (queue.Count > 0 && seen.Count < 400)
            {
                var (file, neededBy) = queue.Dequeue();
                foreach (var dll in ReadImports(file))
                {
                    // Each name is handled once across all modules, so a DLL imported by several
                    // modules is reported with the first importer dequeued as NeededBy.
                    if (!seen.Add(dll)) continue;
                    if (IsApiSet(dll)) continue; // kernel forwarders, always part of the OS
                    var local = Path.Combine(exeDir, dll);
                    // Only DLLs found in the game folder are recursed into. The imports of system
                    // DLLs are never walked.
                    if (File.Exists(local)) { inGame.Add(dll); queue.Enqueue((local, dll)); continue; }
                    bool found = searchList.Any(d => SafeExists(d, dll));
                    // Old CRTs live in WinSxS rather than the system folder, so a miss in
                    // searchList is forgiven when a side-by-side component of the exe's
                    // architecture holds the DLL.
                    if (!found && searchDirs is null && SxsCrt(dll) is { } crt
                        && HasSxs(x64 ? "amd64" : "x86", crt.assembly, crt.versionPrefix, dll))
                        continue;
                    if (!found) missing.Add(new MissingDll(dll, neededBy, IsRuntimeDll(dll)));
                }
            }
            return new Result(missing, inGame, null);
        }
        catch (Exception ex)
        {
            // A malformed or unreadable PE ends the whole walk. Missing may then be incomplete,
            // and Error is set.
            return new Result(missing, inGame, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>An ApiSet contract (api-ms-win-*) is a loader-resolved facade over real
    /// DLLs — always present on Windows, never a missing file.</summary>
    public static bool IsApiSet(string dll) =>
        dll.StartsWith("api-ms-", StringComparison.OrdinalIgnoreCase)
        || dll.StartsWith("ext-ms-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the DLL belongs to a redistributable runtime (old VC++ CRT, DirectX
    /// pieces) rather than to the game itself.</summary>
    public static bool IsRuntimeDll(string dll)
    {
        var d = dll.ToLowerInvariant();
        return SxsCrt(d) is not null || d.StartsWith("d3dx") || d.StartsWith("d3dcompiler_")
            || d.StartsWith("xinput") || d.StartsWith("x3daudio") || d.StartsWith("xaudio")
            || d.StartsWith("xapofx");
    }

    /// <summary>
    /// Maps a VC++ 8/9 CRT DLL to its WinSxS assembly name and version prefix, case-insensitively,
    /// and returns null for anything else. Example: "MSVCR90.dll" gives ("vc90.crt", "9.0.").
    /// </summary>
    public static (string assembly, string versionPrefix)? SxsCrt(string dll) => dll.ToLowerInvariant() switch
    {
        "msvcp90.dll" or "msvcr90.dll" or "msvcm90.dll" => ("vc90.crt", "9.0."),
        "msvcp80.dll" or "msvcr80.dll" or "msvcm80.dll" => ("vc80.crt", "8.0.50727."),
        _ => null,
    };

    private static bool SafeExists(string dir, string file)
    {
        // A malformed PATH entry that makes Combine or Exists throw counts as "not here" rather
        // than aborting the check.
        try { return dir.Length > 0 && File.Exists(Path.Combine(dir, file)); }
        catch { return false; }
    }

    /// <summary>DLL names from a PE's import table (PE32/PE32+; PE32+ layouts differ).</summary>
    public static List<string> ReadImports(string path)
    {
        var names = new List<string>();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var b = new BinaryReader(fs);
        // 0x5A4D is the "MZ" DOS signature. The offset of the PE header (e_lfanew) is stored at
        // byte 60.
        if (fs.Length < 64 || b.ReadUInt16() != 0x5A4D) return names;
        fs.Position = 60;
        int pe = b.ReadInt32();
        if (pe <= 0 || pe > fs.Length - 24) return names;
        fs.Position = pe;
        if (b.ReadUInt32() != 0x00004550) return names; // "PE\0\0"
        b.ReadUInt16(); // machine
        ushort numSections = b.ReadUInt16();
        fs.Position += 12; // time + symtab ptr + nsyms
        ushort optSize = b.ReadUInt16();
        b.ReadUInt16(); // characteristics
        long optStart = fs.Position;
        ushort magic = b.ReadUInt16();
        // PE32+ drops BaseOfData and widens several fields to 64 bits, so its data directories
        // start at 112 instead of 96. The import entry is the second directory, 8 bytes in.
        int dirOff = magic == 0x20B ? 112 : magic == 0x10B ? 96 : -1;
        // The import directory entry must lie inside the declared optional header.
        if (dirOff < 0 || dirOff + 16 > optSize) return names;
        fs.Position = optStart + dirOff + 8; // skip export dir entry
        uint importRva = b.ReadUInt32();
        if (importRva == 0) return names;
        var secs = new List<(uint va, uint vsize, uint raw, uint rawSize)>();
        // Maps an RVA to a file offset through the section table and returns -1 when no section
        // covers it. Example: a section at va 0x1000 with raw 0x400 maps rva 0x1234 to 0x634.
        long Off(uint rva)
        {
            foreach (var s in secs)
                if (rva >= s.va && rva < s.va + Math.Max(s.vsize, s.rawSize))
                    return s.raw + (rva - s.va);
            return -1;
        }
        // The section table follows the optional header, with 40 bytes per entry.
        fs.Position = optStart + optSize;
        for (int i = 0; i < numSections; i++)
        {
            fs.Position += 8; // name
            uint vsize = b.ReadUInt32(), va = b.ReadUInt32(), rawSize = b.ReadUInt32(), raw = b.ReadUInt32();
            fs.Position += 16; // relocs ptr, lines ptr, counts, characteristics
            secs.Add((va, vsize, raw, rawSize));
        }
        long impOff = Off(importRva);
        if (impOff < 0) return names;
        // Descriptors are 20 bytes each, and the array ends with a zeroed entry. The limit of 1024
        // stops a table that has no terminator.
        for (int i = 0; i < 1024; i++)
        {
            fs.Position = impOff + i * 20;
            if (fs.Position + 20 > fs.Length) break;
            uint oft = b.ReadUInt32(), ts = b.ReadUInt32(), fwd = b.ReadUInt32();
            uint nameRva = b.ReadUInt32(), ft = b.ReadUInt32();
            if (oft == 0 && nameRva == 0 && ft == 0) break;
            long noff = Off(nameRva);
            // A descriptor whose name RVA maps to no section is skipped rather than ending the
            // scan.
            if (noff < 0) continue;
            fs.Position = noff;
            var nb = new StringBuilder();
            // Names are NUL-terminated single-byte strings, capped at 260 characters.
            for (int c; nb.Length < 260 && (c = fs.ReadByte()) > 0;) nb.Append((char)c);
            if (nb.Length > 0) names.Add(nb.ToString().ToLowerInvariant());
        }
        return names;
    }

    /// <summary>Whether any WinSxS component of this assembly and version carries the DLL.</summary>
    internal static bool HasSxs(string arch, string assembly, string versionPrefix, string probeDll)
    {
        var sxs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS");
        // Without a WinSxS folder, presence can't be judged, so the DLL counts as present.
        if (!Directory.Exists(sxs)) return true; // can't tell — don't flag
        foreach (var dir in Directory.EnumerateDirectories(sxs,
                     $"{arch}_microsoft.{assembly}_1fc8b3b9a1e18e3b_{versionPrefix}*"))
            if (File.Exists(Path.Combine(dir, probeDll))) return true;
        return false;
    }

    /// <summary>The system DLL folder as the game sees it: SysWOW64 for a 32-bit game on
    /// 64-bit Windows, Sysnative when this process itself is 32-bit.</summary>
    internal static string SystemDir(bool x64Game)
    {
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A 32-bit game on 64-bit Windows loads from SysWOW64, whatever this process's bitness.
        if (!x64Game && Environment.Is64BitOperatingSystem) return Path.Combine(win, "SysWOW64");
        // A 32-bit launcher gets its System32 paths redirected. Sysnative reaches the real 64-bit
        // System32.
        if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem) return Path.Combine(win, "Sysnative");
        return Path.Combine(win, "System32");
    }

    internal static bool IsPe64(string exe)
    {
        using var fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var b = new BinaryReader(fs);
        fs.Position = 60;
        int pe = b.ReadInt32();
        fs.Position = pe + 4;
        // The machine field is 4 bytes past the PE signature. Any value other than 0x8664 (AMD64)
        // is treated as 32-bit.
        return b.ReadUInt16() == 0x8664;
    }

    /// <summary>A DLL missing from the game. <paramref name="NeededBy"/> is the module whose
    /// imports asked for it; <paramref name="Runtime"/> marks a redistributable runtime DLL.</summary>
    public sealed record MissingDll(string Name, string NeededBy, bool Runtime)
    { public override string ToString() => $"{Name} (← {NeededBy})"; }

    /// <param name="GameDlls">DLLs from the game folder reached through the import chain.</param>
    public sealed record Result(List<MissingDll> Missing, List<string> GameDlls, string? Error)
    {
        /// <summary>Missing DLLs that belong to the game itself.</summary>
        public List<MissingDll> GameFiles => Missing.Where(m => !m.Runtime).ToList();

        /// <summary>Missing redistributable runtime DLLs (VC++ CRT, DirectX).</summary>
        public List<MissingDll> Runtimes => Missing.Where(m => m.Runtime).ToList();

        public string Describe() =>
            Error is not null ? "помилка " + Error
            : Missing.Count == 0 ? $"усі на місці (DLL гри в ланцюжку: {GameDlls.Count})"
            : "бракує " + string.Join(", ", Missing);
    }
}
