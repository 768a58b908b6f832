/*
 * Locates the game installation folder and records it once found. Find walks an ordered, lazily
 * produced list of candidate folders from Candidates. Each candidate is made local-only,
 * normalized by Normalize, de-duplicated and checked with HasGame. A certain source wins at once;
 * uncertain ones are collected and ranked at the end. Remember writes a confirmed folder back to
 * the shared JSON file and the registry, so later Find calls hit those early, certain sources.
 * GameExeRelative and RequirePak are mutable statics that every check reads, so set them before
 * calling Find or Remember.
 */
using System.Diagnostics;
using System.IO;

namespace NG.Launcher;

public static class GameLocation
{
    // ng_install.json лежить у папці встановлення, поряд з MiteTo.exe.
    public const string SharedFileName = "ng_install.json";
    /// <summary>
    /// Registry location read by ReadRegistry and written by Remember under HKLM; both use the same
    /// key and value name.
    /// </summary>
    const string RegKey = @"SOFTWARE\NG";
    const string RegValue = "GameDir";
    /// <summary>
    /// 1L &lt;&lt; 30 is 1,073,741,824 bytes, the smallest game_pak size that counts as a real
    /// archive in HasGame.
    /// </summary>
    const long MinPakBytes = 1L << 30;

    /// <summary>
    /// Optional logger; L swallows any exception it throws, so a broken sink cannot stop a search
    /// or a write.
    /// </summary>
    public static Action<string>? LogSink { get; set; }
    /// <summary>
    /// Turns the forward-slash relative exe path into a full path under dir, so the default
    /// resolves to dir\bin32\archeage.exe on Windows.
    /// </summary>
    static string GameExeIn(string dir) => Path.Combine(dir, GameExeRelative.Replace('/', Path.DirectorySeparatorChar));

    // назва підкаталогу з exe гри (для bin32/archeage.exe — bin32)
    static string ExeDirName => Path.GetFileName(Path.GetDirectoryName(GameExeRelative.Replace('/', Path.DirectorySeparatorChar)) ?? "bin32");

    /// <summary>
    /// Every log call in this class goes through here, so logging never throws.
    /// </summary>
    static void L(string s) { try { LogSink?.Invoke(s); } catch { } }

    /// <summary>
    /// The shared file sits next to the running executable, not in the user profile, so every user
    /// of this install sees it.
    /// </summary>
    static string SharedFile => Path.Combine(AppContext.BaseDirectory, SharedFileName);

    /// <summary>
    /// Returns false on empty input or any IO error, so callers can feed it arbitrary strings.
    /// </summary>
    public static bool HasGame(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        try
        {
            if (!File.Exists(GameExeIn(dir))) return false;
            // Without the pak requirement, a "game" subfolder next to the exe is enough.
            if (!RequirePak) return Directory.Exists(Path.Combine(dir, "game"));
            // гра встановлена лише тоді, коли є справжній архів game_pak від 1 ГБ;
            // заглушка — сотні байт або нуль
            var pak = new FileInfo(Path.Combine(dir, "game_pak"));
            // A placeholder game_pak of a few hundred bytes or zero fails this test, so such a
            // folder is not treated as an install.
            return pak.Exists && pak.Length >= MinPakBytes;
        }
        catch { return false; }
    }

    /// <summary>
    /// Зводить dir до папки гри: сама папка, її підкаталог Game або, якщо вказано
    /// підкаталог з exe, папка на рівень вище.
    /// </summary>
    public static string Normalize(string dir)
    {
        try
        {
            // Strips surrounding spaces and quotes, as in a pasted path, then makes the path
            // absolute without a trailing separator so the seen set in Find compares equal forms.
            dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir.Trim().Trim('"')));
            if (HasGame(dir)) return dir;
            var sub = Path.Combine(dir, "Game");
            if (HasGame(sub)) return sub;
            // Handles the user pointing at the exe folder itself, for example C:\X\bin32: that
            // folder and C:\X\bin32\Game both fail, the name matches ExeDirName, so C:\X is tried.
            if (string.Equals(Path.GetFileName(dir), ExeDirName, StringComparison.OrdinalIgnoreCase))
            {
                var up = Path.GetDirectoryName(dir);
                if (up != null && HasGame(up)) return up;
            }
        }
        catch { }
        // Returns the cleaned path even when no game was found there, so callers must still check
        // HasGame.
        return dir;
    }

    /// <summary>
    /// Записує знайдений шлях у ng_install.json і в реєстр (HKLM\SOFTWARE\NG),
    /// якщо там ще не він.
    /// </summary>
    public static void Remember(string dir, string? launcherDir = null)
    {
        // Only folders that pass HasGame are recorded, so neither store ever receives a folder
        // without the game.
        if (!HasGame(dir)) return;
        string full;
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)); }
        catch { return; }
        try
        {
            // A caller-supplied launcherDir lets the file go next to a different launcher than the
            // running one.
            var path = launcherDir == null ? SharedFile : Path.Combine(launcherDir, SharedFileName);
            // Skips the write when the stored path already matches case-insensitively, which
            // avoids rewriting the file on every start.
            if (!PathEquals(ReadSharedFile(path), full))
            {
                File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
                    new SharedInfo { GameDir = full, Updated = DateTime.UtcNow }));
                L("папка гри: записано ng_install.json → " + full);
            }
        }
        catch { }
        // Kept in a separate try so a failed file write does not prevent the registry update, and
        // the reverse.
        try
        {
            if (!PathEquals(ReadRegistry(), full))
            {
                // Writing under HKLM needs administrator rights; without them this throws and the
                // catch below ignores it.
                using var rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegKey, true)!;
                rk.SetValue(RegValue, full, Microsoft.Win32.RegistryValueKind.String);
                L("папка гри: записано HKLM\\SOFTWARE\\NG → " + full);
            }
        }
        catch { }
    }

    /// <param name="preferred">Шлях із launcher.json.</param>
    public static (string Dir, string From, bool Certain)? Find(string? preferred)
        => Find(preferred, TimeSpan.FromSeconds(6));

    /// <summary>
    /// Усі відомі способи знайти гру. ПОРЯДОК = пріоритет (перший «є гра» виграє):
    ///   1. launcher.json           — те, що сам лаунчер узнав раніше;
    ///   2. спільний ng_install.json поруч із лаунчером;
    ///   3. реєстр HKLM\SOFTWARE\NG\GameDir;
    ///   4. лежить поряд із самим лаунчером (…\Game якщо його закинули в папку встановлення);
    ///   5. Uninstall-запис MiteTo (InstallLocation);
    ///   6. elevation_task.txt у %APPDATA%\NG (задача Планувальника);
    ///   7. ярлики на робочому столі / у меню «Пуск»;
    ///   8. журнали клієнта;
    ///   9. launcher.json інших профілів і типові папки — лише як непевні кандидати.
    /// Нічого з цього не спрацювало — лаунчер питає у гравця.
    /// </summary>
    public static (string Dir, string From, bool Certain)? Find(string? preferred, TimeSpan budget)
    {
        // Elapsed time is measured across the whole enumeration, including the slow sources such
        // as COM shortcut lookups and log reads.
        var sw = Stopwatch.StartNew();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var maybe = new List<(string Dir, string From)>();
        try
        {
            foreach (var (raw, from, certain) in Candidates(preferred))
            {
                // The budget is checked only between candidates, so a single slow candidate can
                // run past it before the loop stops.
                if (sw.Elapsed > budget)
                {
                    L($"папка гри: пошук перервано за лімітом {budget.TotalSeconds:0} с (перевірено {seen.Count})");
                    break;
                }
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Network and UNC paths are dropped before Normalize or HasGame touches the disk.
                if (!IsLocalPath(raw)) continue; // не тягнемо мережевий шлях навіть пробою на диск
                string dir;
                try { dir = Normalize(raw); } catch { continue; }
                // Duplicates are detected after normalization, so "C:\G\" and "c:\g" are checked
                // once.
                if (!seen.Add(dir)) continue;
                if (!HasGame(dir)) continue;
                // The first certain hit ends the search; the iterator is lazy, so later sources
                // are never evaluated.
                if (certain) return (dir, from, true);
                maybe.Add((dir, from));
            }
        }
        catch (Exception e) { L("папка гри: пошук " + e.GetType().Name); }

        // A single uncertain hit is promoted to certain, and its source text says it was the only
        // one found.
        if (maybe.Count == 0) return null;
        if (maybe.Count == 1) return (maybe[0].Dir, maybe[0].From + ", єдина знайдена", true);
        // кілька — пропонуємо найсвіжішу, але як непевну: лаунчер спитає гравця
        var best = maybe.OrderByDescending(c => PakTime(c.Dir)).First();
        // With several uncertain hits, the most recently written pak or exe is proposed but
        // flagged uncertain, so the caller asks the user.
        L("папка гри: кілька кандидатів (" + string.Join("; ", maybe.Select(c => c.Dir + " [" + c.From + "]")) + ") — питаємо гравця");
        return (best.Dir, best.From, false);
    }

    /// <summary>
    /// DateTime.MinValue on error sorts a broken candidate last in Find's descending order.
    /// </summary>
    static DateTime PakTime(string dir)
    {
        try { return File.GetLastWriteTimeUtc(RequirePak ? Path.Combine(dir, "game_pak") : GameExeIn(dir)); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Чи лежить шлях на локальному диску (Fixed або Removable). UNC, мережеві
    /// та інші диски — ні.
    /// </summary>
    public static bool IsLocalPath(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var full = Path.GetFullPath(path.Trim().Trim('"'));
            // UNC paths such as \\server\share are rejected here because DriveInfo cannot classify
            // them as local.
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root)) return false;
            // A relative input has already been resolved against the current directory, so its
            // root is that directory's drive.
            var drive = new DriveInfo(root);
            return drive.DriveType switch
            {
                DriveType.Fixed or DriveType.Removable => true,
                _ => false,
            };
        }
        catch { return false; }
    }

    /// <summary>
    /// The yield order is the priority order; only the last two sources are marked uncertain. Null
    /// entries come from failed lookups and are skipped by Find.
    /// </summary>
    static IEnumerable<(string? Dir, string From, bool Certain)> Candidates(string? preferred)
    {
        yield return (preferred, "launcher.json", true);
        yield return (ReadSharedFile(), SharedFileName, true);
        yield return (ReadRegistry(), "HKLM\\SOFTWARE\\NG", true);
        // Covers the launcher having been dropped into the installation folder, whose Game
        // subfolder holds the game.
        yield return (Path.Combine(AppContext.BaseDirectory, "Game"), "папка лаунчера", true);
        yield return (SubGame(InstallLocationSafe()), "InstallLocation", true);
        // The task file holds an exe path; its folder is taken, then Game is appended.
        yield return (SubGame(ExeDir(ReadText(Path.Combine(AppDataNg, "elevation_task.txt")))), "задача Планувальника", true);
        foreach (var lnk in ShortcutPaths())
            yield return (SubGame(ExeDir(ShortcutTarget(lnk))), "ярлик " + Path.GetFileName(lnk), true);
        // Log-derived folders are already game folders, so no Game subfolder is appended.
        foreach (var d in GameDirsFromClientLogs())
            yield return (d, "журнал клієнта", true);

        // These sources and the common folders can hold stale or guessed paths, so a hit is only a
        // candidate.
        foreach (var d in OtherProfilesInstallDirs())
            yield return (d, "launcher.json іншого профілю", false);
        foreach (var d in CommonDirs())
            yield return (d, "типова папка", false);
    }

    /// <summary>
    /// With no argument it reads the file next to the running executable; any read or parse error
    /// yields null.
    /// </summary>
    static string? ReadSharedFile(string? path = null)
    {
        try
        {
            path ??= SharedFile;
            if (!File.Exists(path)) return null;
            return System.Text.Json.JsonSerializer.Deserialize<SharedInfo>(File.ReadAllText(path))?.GameDir;
        }
        catch { return null; }
    }

    /// <summary>
    /// Shape of the shared JSON file; Updated records the UTC time of the last write.
    /// </summary>
    sealed class SharedInfo { public string GameDir { get; set; } = ""; public DateTime Updated { get; set; } }

    /// <summary>
    /// A missing key or value, or a non-string value, ends up as null rather than an exception.
    /// </summary>
    static string? ReadRegistry()
    {
        try
        {
            using var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegKey);
            return (string?)rk?.GetValue(RegValue);
        }
        catch { return null; }
    }

    static string? InstallLocationSafe() => Installation.InstallLocation();

    /// <summary>
    /// Per-user roaming folder; the task file read in Candidates sits here.
    /// </summary>
    static string AppDataNg => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NG");
    // InstallLocation і шлях із файлу задачі ведуть до папки встановлення, гра — у її підкаталозі Game
    static string? SubGame(string? dir) => string.IsNullOrWhiteSpace(dir) ? null : Path.Combine(dir, "Game");
    /// <summary>
    /// Trims before taking the directory, so a path read from a file with trailing whitespace still
    /// works.
    /// </summary>
    static string? ExeDir(string? exe)
    {
        try { return string.IsNullOrWhiteSpace(exe) ? null : Path.GetDirectoryName(exe.Trim()); }
        catch { return null; }
    }
    /// <summary>
    /// Returns trimmed contents, or null when the file is missing or unreadable.
    /// </summary>
    static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch { return null; }
    }

    /// <summary>
    /// Відомі ярлики лаунчера на робочих столах і в меню «Пуск» (спільних і користувача).
    /// </summary>
    static IEnumerable<string> ShortcutPaths()
    {
        // Common and per-user desktop and Start menu folders; AddFolder skips any that resolve to
        // an empty path.
        var dirs = new List<string>();
        AddFolder(Environment.SpecialFolder.CommonDesktopDirectory, dirs);
        AddFolder(Environment.SpecialFolder.DesktopDirectory, dirs);
        AddFolder(Environment.SpecialFolder.CommonPrograms, dirs);
        AddFolder(Environment.SpecialFolder.Programs, dirs);
        // Eight fixed file names are tried in each folder, three of them inside an NG subfolder;
        // only existing files are yielded.
        foreach (var d in dirs)
            foreach (var name in new[]
            {
                "NG WORLD.lnk", "NG AA.lnk", "NG.lnk", "NG Launcher.lnk", "MiteTo.lnk",
                Path.Combine("NG", "NG WORLD.lnk"),
                Path.Combine("NG", "NG AA.lnk"),
                Path.Combine("NG", "NG.lnk"),
            })
            {
                var p = Path.Combine(d, name);
                if (File.Exists(p)) yield return p;
            }
    }

    /// <summary>Ціль ярлика через COM WScript.Shell; береться лише MiteTo*.exe.</summary>
    static string? ShortcutTarget(string lnk)
    {
        try
        {
            // Late-bound COM, so no interop assembly is needed; a null type means the scripting
            // host is not registered.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return null;
            dynamic shell = Activator.CreateInstance(t)!;
            string? target = shell.CreateShortcut(lnk).TargetPath;
            // Any other target is discarded, so shortcuts pointing elsewhere cannot steer the
            // search.
            return target != null && Path.GetFileName(target).StartsWith("MiteTo", StringComparison.OrdinalIgnoreCase)
                && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? target : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Папка гри з рядка «Executable: …\archeage.exe» у перших рядках п'яти
    /// найновіших журналів клієнта (Документи\ObmeLor\*.log).
    /// </summary>
    static IEnumerable<string> GameDirsFromClientLogs()
    {
        var dirs = new List<string>();
        try
        {
            var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ObmeLor");
            if (!Directory.Exists(logs)) return dirs;
            // Only the five most recently written logs are read, newest first.
            foreach (var f in new DirectoryInfo(logs).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).Take(5))
            {
                try
                {
                    // The share flags allow reading a log that a running client still has open for
                    // writing.
                    using var sr = new StreamReader(new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                    // Scans at most the first 40 lines and stops at the first line with the
                    // marker, whether or not it yields a folder.
                    for (int i = 0; i < 40; i++)
                    {
                        var ln = sr.ReadLine();
                        if (ln == null) break;
                        var m = ln.IndexOf("Executable:", StringComparison.OrdinalIgnoreCase);
                        if (m < 0) continue;
                        var exe = ln[(m + "Executable:".Length)..].Trim();
                        var bin = Path.GetDirectoryName(exe);
                        if (bin == null) break;
                        // Goes two levels up from the exe, for example D:\G\bin32\x.exe gives
                        // D:\G\bin32, then D:\G.
                        var gameDir = Path.GetDirectoryName(bin);
                        if (gameDir != null) dirs.Add(gameDir);
                        break;
                    }
                }
                catch { }
            }
        }
        catch { }
        return dirs;
    }

    // InstallDir з launcher.json інших профілів — лише з правами адміністратора
    static IEnumerable<string> OtherProfilesInstallDirs()
    {
        var dirs = new List<string>();
        try
        {
            // Without administrator rights other profiles' folders are usually unreadable, so the
            // scan is skipped entirely.
            if (!IsElevated()) return dirs;
            // The users root is taken as the parent of the current profile, so every sibling
            // profile folder is visited.
            var usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (usersRoot == null || !Directory.Exists(usersRoot)) return dirs;
            foreach (var profile in Directory.EnumerateDirectories(usersRoot))
            {
                var file = Path.Combine(profile, "AppData", "Roaming", "NG", "launcher.json");
                try
                {
                    if (!File.Exists(file)) continue;
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
                    // Only a non-empty string InstallDir is taken; other value kinds are ignored.
                    if (doc.RootElement.TryGetProperty("InstallDir", out var d)
                        && d.ValueKind == System.Text.Json.JsonValueKind.String
                        && d.GetString() is { Length: > 0 } v)
                        dirs.Add(v);
                }
                catch { }
            }
        }
        catch { }
        return dirs;
    }

    /// <summary>
    /// Типові папки гри на кожному готовому фіксованому диску.
    /// </summary>
    static IEnumerable<string> CommonDirs()
    {
        var dirs = new List<string>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
                try
                {
                    // Only ready fixed drives count, so empty card readers and network drives are
                    // skipped; a drive that throws is skipped alone.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    var root = drive.RootDirectory.FullName;
                    dirs.Add(Path.Combine(root, "Games", "NG", "Game"));
                    dirs.Add(Path.Combine(root, "NG", "Game"));
                    // Each qualifying drive adds three paths, so with C: and D: there are six
                    // candidates.
                    dirs.Add(Path.Combine(root, "Program Files", "NG", "Game"));
                }
                catch { }
        }
        catch { }
        return dirs;
    }

    /// <summary>
    /// Reports whether the current token is in the built-in Administrators role; any failure counts
    /// as not elevated.
    /// </summary>
    static bool IsElevated()
    {
        try { using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
              return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    /// <summary>
    /// b is expected to be normalized already, as in Remember; only a is normalized here. Blank a
    /// never matches.
    /// </summary>
    static bool PathEquals(string? a, string b)
    {
        if (string.IsNullOrWhiteSpace(a)) return false;
        try { return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), b, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Relative to the game folder with forward slashes; ExeDirName and GameExeIn both derive from
    /// it.
    /// </summary>
    public static string GameExeRelative { get; set; } = "bin32/archeage.exe";
    /// <summary>
    /// When false, HasGame accepts a "game" folder instead of a large pak, and PakTime ranks by the
    /// exe's write time instead.
    /// </summary>
    public static bool RequirePak { get; set; } = true;

    /// <summary>
    /// Some special folders resolve to an empty path for an account, so those are not added.
    /// </summary>
    static void AddFolder(Environment.SpecialFolder f, List<string> a)
    {
        try { var p = Environment.GetFolderPath(f); if (!string.IsNullOrEmpty(p)) a.Add(p); } catch { }
    }

}
