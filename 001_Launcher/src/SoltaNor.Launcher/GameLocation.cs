/*
 * Finds installations of one game by probing Steam libraries, GOG registry keys, Epic manifest
 * files and Windows uninstall entries, using only registry reads and file checks. FindAll runs the
 * four probes in that order, each inside its own try, so a failing source only logs and the others
 * still run. It merges results by path, with the first source that reports a folder winning, and
 * sorts complete installs first. FindBest puts a saved path ahead of that list, and Normalize
 * turns whatever folder a user picked into a game root. A folder counts as a game root when HasExe
 * finds the executable under the fixed Bin subfolder.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SoltaNor.Launcher;

/// <summary>
/// Wykrywanie gry w KAŻDEJ wspieranej dystrybucji (oficjalne nazwy katalogów):
/// <list type="bullet">
///  <item>Steam: appmanifest_1771300.acf → steamapps/common/KingdomComeDeliverance2</item>
///  <item>GOG: HKLM \WOW6432Node\GOG.com\Games\* (gameName "Kingdom Come Deliverance II")</item>
///  <item>Epic: %ProgramData%\Epic\EpicGamesLauncher\Data\Manifests\*.item</item>
///  <item>plus wpisy deinstalacji Windows jako ostatnia deska ratunku</item>
/// </list>
/// Wszystko na rejestrze i plikach — bez PowerShell, które bywa blokowane.
/// </summary>
public static class GameLocation {
    /// <summary>
    /// Used only to build the Steam manifest file name, appmanifest_&lt;AppId&gt;.acf, in
    /// FindSteam.
    /// </summary>
    public const string AppId = "1771300";
    public const string DefaultInstallDirName = "KingdomComeDeliverance2";
    public const string BinRelative = @"Bin\Win64MasterMasterSteamPGO";
    public const string ExeName = "KingdomCome.exe";

    /// <summary>Sink diagnostyki wykrywania gry (bez tego nie da się zobaczyć dlaczego
    /// Steam/GOG/Epic nie został wykryty).</summary>
    public static Action<string>? LogSink { get; set; }
    /// <summary>
    /// Every diagnostic line gets the same prefix, and nothing is logged while LogSink is null.
    /// </summary>
    private static void L(string s) => LogSink?.Invoke("game detection: " + s);

    public static string BinDir(string root) => Path.Combine(root, BinRelative);
    public static string ExePath(string root) => Path.Combine(BinDir(root), ExeName);
    /// <summary>
    /// An empty or null root returns false before any file system call.
    /// </summary>
    public static bool HasExe(string root) => !string.IsNullOrEmpty(root) && File.Exists(ExePath(root));

    // -------------------------------------------------------------------------------------
    /// <summary>
    /// Najlepszy wybór: zapisana ścieżka (jeśli exe ma i instalacja jest pełna, nieznana
    /// albo wskazana ręcznie) → instalacja PEŁNA → którakolwiek.
    /// </summary>
    public static GameInstall? FindBest(string? saved = null, bool savedIsManual = false) {
        // The full scan runs even when a saved path is given, because the saved path is matched
        // against the detected installs.
        var all = FindAll();
        if (!string.IsNullOrWhiteSpace(saved)) {
            var root = Normalize(saved!);
            // A saved path whose executable is missing is ignored, and the code falls through to
            // the scan result.
            if (HasExe(root)) {
                var hit = all.FirstOrDefault(i => SamePath(i.Root, root));
                // A matched install is kept only if it is complete or was picked by hand. A saved
                // Steam folder that is still downloading and not manual falls through to the first
                // complete install instead.
                if (hit != null && (hit.IsComplete || savedIsManual))
                    return hit with { Source = savedIsManual ? "manual" : hit.Source };
                // A saved folder with an executable that no probe reported is returned as a new
                // entry with ExeExists set to true.
                if (hit == null)
                    return new GameInstall(root, savedIsManual ? "manual" : "saved", DetectDistribution(root), true);
            }
        }
        // FindAll has already sorted the list, so the fallback prefers an install with an
        // executable over one without, and returns null when nothing was found.
        return all.FirstOrDefault(i => i.IsComplete) ?? all.FirstOrDefault();
    }

    /// <summary>Wszystkie instalacje ze wszystkich dystrybucji (bez duplikatów po ścieżce).</summary>
    public static List<GameInstall> FindAll() {
        var found = new List<GameInstall>();
        void Add(GameInstall? g) { if (g == null) return;
            // Deduplication uses SamePath, so a folder reported by Steam keeps its Steam entry
            // even if an uninstall entry points to the same folder. Only newly added installs are
            // logged.
            if (found.Any(x => SamePath(x.Root, g.Root))) return; found.Add(g);
            // A null flag or fraction is logged as "-". A fraction of 0.4567 prints as "45.7%".
            L($"{g.Source}: {g.Root} (exe={g.ExeExists}, steamComplete={g.SteamFullyInstalled?.ToString() ?? "-"}, " +
              $"progress={((g.DownloadFraction is { } f) ? (f * 100).ToString("0.#") + "%" : "-")})");
        }
        // The probes are iterators, so an exception partway through one keeps the installs it
        // already yielded and skips only the rest of that source.
        try { foreach (var g in FindSteam()) Add(g); } catch (Exception e) { L("steam " + e.GetType().Name); }
        try { foreach (var g in FindGog()) Add(g); } catch (Exception e) { L("gog " + e.GetType().Name); }
        try { foreach (var g in FindEpic()) Add(g); } catch (Exception e) { L("epic " + e.GetType().Name); }
        try { foreach (var g in FindUninstallEntries()) Add(g); } catch (Exception e) { L("uninstall " + e.GetType().Name); }
        if (found.Count == 0) L("nothing found");

        // Kompletne na wierzchu; w trakcie instalacji next.
        return found.OrderBy(g => g.IsComplete ? 0 : g.ExeExists ? 1 : 2).ToList();
    }

    /// <summary>
    /// Wskazana ścieżka → root gry. Użytkownik może wskazać
    /// bin, rootkę gry, instalkę Steam/GOG/Epic lub dowolny katalog tuż powyżej.
    /// </summary>
    public static string Normalize(string path) {
        try {
            // Whitespace is trimmed first and quotes second, so a pasted value such as a quoted
            // path with surrounding spaces still resolves. Relative input is resolved against the
            // current directory.
            var p = Path.GetFullPath(path.Trim().Trim('"'));
            // Pointing at a file, such as the executable itself, starts the search from its
            // folder.
            if (File.Exists(p)) p = Path.GetDirectoryName(p)!;
            for (var d = new DirectoryInfo(p); d != null; d = d.Parent) {
                if (HasExe(d.FullName)) return d.FullName;
                // The check comes after HasExe, so a drive root like "C:\" is still tested before
                // the walk stops.
                if (d.FullName.Length <= 3) break;
            }
            // Można było wskazać rodzica katalogu gry.
            foreach (var cand in new[] { DefaultInstallDirName,
                                          Path.Combine("common", DefaultInstallDirName),
                                          Path.Combine("steamapps", "common", DefaultInstallDirName) }) {
                var cp = Path.Combine(p, cand);
                // A candidate with a Bin folder but no executable is accepted too, so a partly
                // installed game can be chosen.
                if (HasExe(cp) || Directory.Exists(Path.Combine(cp, "Bin"))) return cp;
            }
            // If nothing matched, the resolved full path is returned as it is. Any exception
            // returns the raw input unchanged.
            return p;
        } catch { return path; }
    }

    /// <summary>Która dystrybucja stoi za znalezieniem: markery plików lub nazwa katalogu.</summary>
    public static string DetectDistribution(string root) {
        try {
            // The checks run in order: Epic marker folder, GOG info file, a steamapps\common
            // parent, then the Steam API DLL in Bin.
            if (Directory.Exists(Path.Combine(root, ".egstore"))) return "epic";
            if (Directory.EnumerateFiles(root, "goggame-*.info").Any()) return "gog";
            var par = Directory.GetParent(root);
            if (par != null && par.Name.Equals("common", StringComparison.OrdinalIgnoreCase) &&
                par.Parent?.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase) == true) return "steam";
            if (File.Exists(Path.Combine(BinDir(root), "steam_api64.dll"))) return "steam";
        } catch { }
        // The result is "steam" both when no marker matched and when the checks threw.
        return "steam";
    }

    public static bool SamePath(string a, string b) {
        // Trailing backslashes are trimmed and case is ignored, so "C:\Games\" equals "c:\games".
        // A path that cannot be resolved never matches anything.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                                    StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // ----------------------------------------------------------------- Steam
    public static List<string> SteamRoots() {
        var roots = new List<string>();
        void Add(string? p) {
            if (string.IsNullOrWhiteSpace(p)) return;
            // Forward slashes become backslashes and trailing separators are dropped, so the same
            // folder from two registry values deduplicates.
            p = p.Replace('/', '\\').TrimEnd('\\');
            if (Directory.Exists(p) && !roots.Any(r => SamePath(r, p))) roots.Add(p);
        }
        // The order is 32-bit view HKLM, native HKLM, per-user value, then the default Program
        // Files (x86) folder. Only folders that exist are kept.
        Add(RegString(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"));
        Add(RegString(Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"));
        Add(RegString(Registry.CurrentUser, @"SOFTWARE\Valve\Steam", "SteamPath"));
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        return roots;
    }

    /// <summary>Wszystkie biblioteki Steam (główne + z libraryfolders.vdf + typowe miejsca na dyskach stałych).</summary>
    public static List<string> SteamLibraries() {
        var libs = new List<string>();
        void Add(string? p) {
            if (string.IsNullOrWhiteSpace(p)) return;
            p = p.Replace('/', '\\').TrimEnd('\\');
            // A library is accepted only if it contains a steamapps folder, which also filters out
            // the heuristic guesses below.
            if (Directory.Exists(Path.Combine(p, "steamapps")) && !libs.Any(r => SamePath(r, p))) libs.Add(p);
        }
        foreach (var root in SteamRoots()) {
            Add(root);
            // Both known locations of libraryfolders.vdf are read. A missing file yields no paths.
            foreach (var vdf in new[] { Path.Combine(root, "steamapps", "libraryfolders.vdf"),
                                         Path.Combine(root, "config", "libraryfolders.vdf") })
                foreach (var lib in ParseLibraryFolders(vdf)) Add(lib);
        }
        // Heurystyka na każdym stałym dysku: typowe miejsca "SteamLibrary" na drugim SSD
        foreach (var drive in FixedDrives())
            foreach (var sub in new[] { "SteamLibrary", "Steam", @"Games\Steam", @"Games\SteamLibrary",
                                         @"Program Files (x86)\Steam", @"Program Files\Steam" })
                Add(Path.Combine(drive, sub));
        return libs;
    }

    private static IEnumerable<GameInstall> FindSteam() {
        foreach (var lib in SteamLibraries()) {
            var steamapps = Path.Combine(lib, "steamapps");
            // Libraries without the manifest fall to the branch that only checks the default
            // folder.
            var acf = Path.Combine(steamapps, $"appmanifest_{AppId}.acf");
            if (File.Exists(acf)) {
                var kv = ParseKeyValues(acf);
                var dir = kv.GetValueOrDefault("installdir");
                // Katalog z manifestu musi być samą nazwą FOLDERU (blokuje path traversal).
                if (string.IsNullOrWhiteSpace(dir) || dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                    dir.Contains("..")) dir = DefaultInstallDirName;
                var root = Path.Combine(steamapps, "common", dir);
                // Pełna instalacja = flaga 4 ustawiona, flaga 2 nie, ORAZ bajty dopasowane.
                long.TryParse(kv.GetValueOrDefault("StateFlags"), out var flags);
                long.TryParse(kv.GetValueOrDefault("BytesToDownload"), out var toDl);
                long.TryParse(kv.GetValueOrDefault("BytesDownloaded"), out var dled);
                // For example, StateFlags 4 with 100 of 100 bytes is complete. StateFlags 6, or 4
                // with 30 of 100 bytes, is not.
                bool fully = (flags & 4) != 0 && (flags & 2) == 0 && toDl == dled;
                // A fraction exists only while a download is in progress: 30 of 120 bytes gives
                // 0.25. Equal counts or zero bytes to download give null.
                double? frac = (toDl > 0 && dled < toDl) ? Math.Clamp((double)dled / toDl, 0, 1) : null;
                // ExeExists is checked separately, so a folder from a manifest is reported even
                // before the executable exists.
                yield return new GameInstall(root, "steam", "steam", HasExe(root), fully, frac);
            } else {
                // Bez manifestu: sprawdza tylko czy w domyślnym katalogu jest exe.
                var root = Path.Combine(steamapps, "common", DefaultInstallDirName);
                // Without a manifest, a folder is reported only when its executable exists.
                if (HasExe(root)) yield return new GameInstall(root, "steam", "steam", true);
            }
        }
    }

    /// <summary>libraryfolders.vdf — ścieżki w formacie nowym ("path") i starym ("N").</summary>
    public static List<string> ParseLibraryFolders(string vdf) {
        var paths = new List<string>();
        try {
            if (!File.Exists(vdf)) return paths;
            var txt = File.ReadAllText(vdf);
            // Matches "path" "value" pairs anywhere. The capture allows backslash escapes such as
            // \\ and \" inside the value.
            foreach (Match m in Regex.Matches(txt, @"""path""\s+""((?:[^""\\]|\\.)*)""",
                         RegexOptions.IgnoreCase))
                paths.Add(UnescapeVdf(m.Groups[1].Value));
            // Matches whole lines of the form "digits" "value". Multiline mode anchors ^ and $ to
            // each line.
            foreach (Match m in Regex.Matches(txt, @"^\s*""\d+""\s+""((?:[^""\\]|\\.)*)""\s*$",
                         RegexOptions.Multiline))
                paths.Add(UnescapeVdf(m.Groups[1].Value));
        } catch (Exception e) { L($"{vdf}: {e.GetType().Name}"); }
        return paths;
    }

    public static Dictionary<string, string> ParseKeyValues(string path) {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try {
            // The file is read flat, without nesting. TryAdd keeps the first occurrence of each
            // key, ignoring case. On any error the entries collected so far are returned.
            foreach (Match m in Regex.Matches(File.ReadAllText(path), @"""([^""]+)""\s+""((?:[^""\\]|\\.)*)"""))
                d.TryAdd(m.Groups[1].Value, UnescapeVdf(m.Groups[2].Value));
        } catch { }
        return d;
    }

    /// <summary>
    /// Doubled backslashes are collapsed before escaped quotes are restored, so D:\\SteamLibrary
    /// becomes D:\SteamLibrary.
    /// </summary>
    private static string UnescapeVdf(string s) => s.Replace(@"\\", @"\").Replace(@"\""", "\"");

    // ------------------------------------------------------------------------
    // GOG Galaxy
    private static IEnumerable<GameInstall> FindGog() {
        // 32-bit (WOW6432Node) i 64-bit
        foreach (var path in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games", @"SOFTWARE\GOG.com\Games" }) {
            // OpenKey returns null when the key is missing or cannot be opened, and that view is
            // skipped.
            using var games = OpenKey(Registry.LocalMachine, path);
            if (games is null) continue;
            foreach (var sub in games.GetSubKeyNames()) {
                using var key = games.OpenSubKey(sub);
                if (key is null) continue;
                var name = key.GetValue("gameName") as string
                           ?? key.GetValue("GAMENAME") as string ?? "";
                var p = key.GetValue("path") as string
                        ?? key.GetValue("PATH") as string ?? "";
                if (string.IsNullOrWhiteSpace(p)) continue;
                // An entry qualifies by its name or by having the executable in its path, and the
                // root is stored without a trailing backslash.
                if (LooksLikeKcd2(name) || HasExe(p))
                    yield return new GameInstall(p.TrimEnd('\\'), "gog", "gog", HasExe(p));
            }
        }
    }

    // ------------------------------------------------------------------------
    // Epic Games Launcher
    private static IEnumerable<GameInstall> FindEpic() {
        // CommonApplicationData is the machine-wide ProgramData folder.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                               "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(dir)) yield break;
        foreach (var item in Directory.EnumerateFiles(dir, "*.item")) {
            string? display = null, install = null, app = null;
            try {
                // If parsing fails, the fields stay null, and a null install location skips the
                // item below.
                using var doc = JsonDocument.Parse(File.ReadAllText(item));
                var root = doc.RootElement;
                display = root.TryGetProperty("DisplayName", out var dn) ? dn.GetString() : null;
                install = root.TryGetProperty("InstallLocation", out var il) ? il.GetString() : null;
                app = root.TryGetProperty("AppName", out var an) ? an.GetString() : null;
            } catch (Exception e) { L($"{Path.GetFileName(item)}: {e.GetType().Name}"); }
            if (string.IsNullOrWhiteSpace(install)) continue;
            // Like GOG, an item qualifies by display name or by its executable. The Epic AppName
            // is carried along as EpicAppName.
            if (LooksLikeKcd2(display) || HasExe(install))
                yield return new GameInstall(install!.Replace('/', '\\').TrimEnd('\\'),
                                             "epic", "epic", HasExe(install), EpicAppName: app);
        }
    }

    // ------------------------------------------------------------------------
    // Wpisy deinstalacji Windows (niezależnie od dystrybucji)
    private static IEnumerable<GameInstall> FindUninstallEntries() {
        // Machine-wide 64-bit, machine-wide 32-bit and per-user uninstall lists are all scanned.
        foreach (var (hive, path) in new[] {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall") }) {
            using var root = OpenKey(hive, path);
            if (root is null) continue;
            foreach (var sub in root.GetSubKeyNames()) {
                using var key = root.OpenSubKey(sub);
                // A subkey that fails to open gives a null name and is skipped by the check below.
                var name = key?.GetValue("DisplayName") as string;
                var loc = key?.GetValue("InstallLocation") as string;
                // Unlike the GOG and Epic probes, an entry here must match by name. An executable
                // alone is not enough.
                if (!LooksLikeKcd2(name) || string.IsNullOrWhiteSpace(loc)) continue;
                loc = loc!.Trim('"').TrimEnd('\\');
                // Uninstall entries do not say which store installed the game, so
                // DetectDistribution infers it from the folder.
                if (Directory.Exists(loc)) yield return new GameInstall(loc, "uninstall", DetectDistribution(loc), HasExe(loc));
            }
        }
    }

    private static bool LooksLikeKcd2(string? name) {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Matching ignores case and needs the base title phrase plus one of three spellings of the
        // sequel number.
        var n = name.ToLowerInvariant();
        return n.Contains("kingdom come") && (n.Contains("deliverance ii") || n.Contains("deliverance 2")
                                              || n.Contains("deliverance2"));
    }

    private static IEnumerable<string> FixedDrives() {
        DriveInfo[] drives;
        // If the drive list cannot be read, no heuristic library paths are produced.
        try { drives = DriveInfo.GetDrives(); } catch { yield break; }
        foreach (var d in drives) {
            bool ok;
            // DriveType or IsReady can throw for some drives, so such a drive is treated as
            // unusable instead of ending the loop.
            try { ok = d.DriveType == DriveType.Fixed && d.IsReady; } catch { ok = false; }
            if (ok) yield return d.RootDirectory.FullName;
        }
    }

    private static RegistryKey? OpenKey(RegistryKey hive, string path) {
        // Any exception, such as denied access, becomes null so callers only test for null.
        try { return hive.OpenSubKey(path); } catch { return null; }
    }

    private static string? RegString(RegistryKey hive, string path, string name) {
        // A value that is missing or not a string gives null, and the key is disposed before
        // returning.
        try { using var k = hive.OpenSubKey(path); return k?.GetValue(name) as string; } catch { return null; }
    }
}
