using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Xml.Linq;

namespace SoltaNor.Launcher;

/// <summary>
/// Game-session mod isolation. If <c>mod_order.txt</c> lists at least one mod id, the game treats
/// the listed mods as the active set. For a launch, <c>mod_order.txt</c> is set to our own modid only,
/// so the game's loader skips every other local and Workshop mod.
///
/// Why a text file beats moving folders around: Steam Workshop mods
/// (<c>&lt;library&gt;\steamapps\workshop\content\1771300\*</c>) stay where they are, which keeps
/// Steam subscriptions valid.
///
/// An empty/missing file in <c>&lt;game&gt;/Mods</c> = every local mod is on (the game's default).
///
/// Safety:
///   1. The JOURNAL is written BEFORE <c>mod_order.txt</c>, atomically. No game is running yet
///      (we are called before the process is started), so no lock fights us.
///   2. <c>mod_order.txt</c> is restored once the game process has exited — at the next launch
///      (if the previous run is still not restored) or through <see cref="RestorePending"/>.
///   3. Crash of the launcher -> the journal survives and the next start restores.
///   4. A file changed between our write and our restore is NOT overwritten — the journal
///      is discarded and the edit wins.
/// </summary>
public static class ModIsolation
{
    public const string OrderFileName = "mod_order.txt";
    public const string OwnFolder = "NGMP";
    /// <summary>Default modid of our own mod.</summary>
    public const string DefaultOwnId = "ngmp";
    /// <summary>Steam app id whose Workshop folder holds the game's mods.</summary>
    public const string SteamAppId = "1771300";

    /// <summary>Directory holding the journal.</summary>
    public static string JournalDir { get; set; } = Brand.RoamingDir;

    /// <summary>Sink for one-line summaries.</summary>
    public static Action<string> LogSink { get; set; } = Log.Write;

    /// <summary>Everything needed to put the order file back, recorded before we touch anything.</summary>
    private sealed class Journal
    {
        public int V { get; set; } = 1;
        public string GameRoot { get; set; } = "";
        public string OrderFile { get; set; } = "";
        /// <summary>false = the game had no mod_order.txt; restore = delete what we wrote.</summary>
        public bool HadOriginal { get; set; }
        public string? Original { get; set; }
        public string Written { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
        /// <summary>Other-mod names we disabled, for information only — the file is the real state.</summary>
        public string[] Disabled { get; set; } = Array.Empty<string>();
    }

    public static string JournalPath => Path.Combine(JournalDir, "mod_isolation.json");
    public static string ModsDir(string gameRoot) => Path.Combine(gameRoot, "Mods");
    public static string OrderFile(string gameRoot) => Path.Combine(ModsDir(gameRoot), OrderFileName);

    /// <summary>
    /// Where Steam Workshop puts mods for <i>our</i> app id. The game layout is
    /// &lt;library&gt;\steamapps\common\&lt;game&gt;\; the Workshop sits next to common\:
    /// &lt;library&gt;\steamapps\workshop\content\1771300\. Null if the path is not the expected shape.
    /// </summary>
    public static string? WorkshopDir(string gameRoot)
    {
        try
        {
            // TrimEnd stops GetParent of "…\Game\" from returning "…\Game" itself. For example,
            // D:\Steam\steamapps\common\Game gives common = …\common and steamapps =
            // D:\Steam\steamapps, which yields D:\Steam\steamapps\workshop\content\1771300.
            var common = Directory.GetParent(Path.GetFullPath(gameRoot).TrimEnd('\\', '/'));
            var steamapps = common?.Parent;
            if (common == null || steamapps == null) return null;
            if (!common.Name.Equals("common", StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(steamapps.FullName, "workshop", "content", SteamAppId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The modid we keep enabled. Our own manifest is the source of truth; a missing/unreadable
    /// manifest or an invalid id means <see cref="DefaultOwnId"/>.
    /// </summary>
    public static string OwnId(string gameRoot)
    {
        var own = ReadManifest(Path.Combine(ModsDir(gameRoot), OwnFolder), "local");
        // Uppercase, digits or hyphens fail the check. A manifest id like "NG-MP" therefore falls
        // back to DefaultOwnId.
        return own != null && ValidId.IsMatch(own.Id) ? own.Id : DefaultOwnId;
    }

    /// <summary>Every mod the game can load this session: Workshop subscriptions + local <i>Mods</i> folders.</summary>
    public static List<ModEntry> Detect(string gameRoot, string? workshopDir)
    {
        var all = new List<ModEntry>();

        // Steam Workshop mods live outside the game folder; the modid comes from the manifest they ship.
        if (workshopDir != null && Directory.Exists(workshopDir))
            foreach (var dir in SafeDirs(workshopDir))
                if (ReadManifest(dir, "workshop") is { } m) all.Add(m);

        // Local <game>\Mods\<folder>. Our own is one of them.
        var modsDir = ModsDir(gameRoot);
        if (Directory.Exists(modsDir))
            foreach (var dir in SafeDirs(modsDir).OrderBy(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
                if (ReadManifest(dir, "local") is { } m) all.Add(m);

        return all;
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        // An unreadable directory yields no entries instead of aborting detection.
        try { return Directory.GetDirectories(dir); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Dirs without a mod.manifest are not mods, skip them.</summary>
    private static ModEntry? ReadManifest(string dir, string source)
    {
        var manifest = Path.Combine(dir, "mod.manifest");
        if (!File.Exists(manifest)) return null;
        string folder = Path.GetFileName(dir);
        string name = folder, id = "";
        try
        {
            var info = XDocument.Load(manifest).Root?.Element("info");
            if (info?.Element("name")?.Value.Trim() is { Length: > 0 } n) name = n;
            id = info?.Element("modid")?.Value.Trim() ?? "";
        }
        catch
        {
            // Malformed mod.manifest — keep the folder name and derive the id from the folder.
        }
        // A missing or blank modid becomes the lowercased folder name, e.g. "MyMod" becomes
        // "mymod". It is not checked against ValidId.
        if (id.Length == 0) id = folder.ToLowerInvariant();
        return new ModEntry(id, name, source, dir);
    }

    /// <summary>
    /// Our own mod is recognised by folder path, not by modid. A Workshop or local mod that reuses
    /// our id stays in the list and is warned about below.
    /// </summary>
    private static bool IsOwn(ModEntry m, string gameRoot) =>
        m.Source == "local" &&
        string.Equals(Path.GetFullPath(m.Dir).TrimEnd('\\'),
            Path.GetFullPath(Path.Combine(ModsDir(gameRoot), OwnFolder)).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Disables every mod except our own for the game we are about to start.
    /// Idempotent: being applied over a file we already isolated changes nothing but the log.
    /// </summary>
    public static Result Apply(string gameRoot, string? workshopDir)
    {
        // The same lock guards RestorePending, so a restore can never run between writing the
        // journal and writing the order file. The pending restore here gets a probe that always
        // answers "not running", because Apply is called before the game process starts.
        lock (Sync)
        {
            // A previous run that crashed (or whose restore was postponed) is finished BEFORE we decide
            // what the player "has": the order file of this moment is the right one to journal, and doing
            // it the other way round would store our own isolated file as the player's original.
            RestorePendingCore(() => false);

            var all = Detect(gameRoot, workshopDir).Where(m => !IsOwn(m, gameRoot)).ToList();
            var ownId = OwnId(gameRoot);
            // Duplicates are only logged; nothing is excluded because of them.
            foreach (var dup in all.Where(m => m.Id == ownId))
                LogSink($"mods: warning — {dup.Source} mod «{dup.Name}» ({dup.Dir}) has the same modid «{ownId}» as NG MP");

            var orderFile = OrderFile(gameRoot);
            // ownId matches ^[a-z_]+$ or is the default, so ASCII encoding is lossless. For
            // example, "ngmp" becomes 6 bytes: "ngmp\r\n".
            var written = Encoding.ASCII.GetBytes(ownId + "\r\n");
            byte[]? original = null;
            try
            {
                if (File.Exists(orderFile)) original = File.ReadAllBytes(orderFile);
            }
            catch (Exception ex)
            {
                return Fail(all, $"cannot read {orderFile}: {ex.GetType().Name}: {ex.Message}");
            }

            var disabled = all.Select(m => $"{m.Name} [{m.Source}{(m.Source == "workshop" ? " " + Path.GetFileName(m.Dir) : "")}]").ToArray();
            // Comparison is byte-exact. A file holding the same id with only LF, a BOM or extra
            // spaces differs and gets journaled and replaced. When equal, no journal is written.
            if (original != null && original.AsSpan().SequenceEqual(written))
            {
                LogSink($"mods: {OrderFileName} already lists only «{ownId}»; other mods ({all.Count}) are off: {string.Join(", ", disabled)}");
                return new Result(all, Changed: false, null);
            }

            var entry = new Journal
            {
                GameRoot = gameRoot,
                OrderFile = orderFile,
                HadOriginal = original != null,
                Original = original == null ? null : Convert.ToBase64String(original),
                Written = Convert.ToBase64String(written),
                CreatedUtc = DateTime.UtcNow,
                Disabled = disabled
            };
            // The journal must exist before the order file changes. If it cannot be written, the
            // method returns here and the player's file is untouched.
            try
            {
                Directory.CreateDirectory(JournalDir);
                WriteAtomic(JournalPath, JsonSerializer.SerializeToUtf8Bytes(entry));
            }
            catch (Exception ex)
            {
                // No restore path => the order file is NEVER changed.
                return Fail(all, $"journal not written ({ex.GetType().Name}: {ex.Message}) — {OrderFileName} left as is");
            }

            try
            {
                Directory.CreateDirectory(ModsDir(gameRoot));
                WriteAtomic(orderFile, written);
            }
            catch (Exception ex)
            {
                // The order file was not replaced, so there is nothing to undo. Keeping the
                // journal would only make the next restore log a spurious "changed" message.
                TryDelete(JournalPath);
                return Fail(all, $"{orderFile} not written: {ex.GetType().Name}: {ex.Message}");
            }

            LogSink($"mods: {orderFile} → «{ownId}» only ({(original == null ? "there was no file" : $"player's file ({original.Length} B) saved in the journal")}); " +
                    $"other mods off for this session ({all.Count}): {(disabled.Length == 0 ? "none found" : string.Join(", ", disabled))}");
            return new Result(all, Changed: true, null);
        }
    }

    private static Result Fail(List<ModEntry> others, string error)
    {
        LogSink("mods: " + error);
        // Failures still report the detected mods, with Changed false.
        return new Result(others, false, error);
    }

    /// <summary>
    /// Restores the player's file when the previous session is over (a journal is on disk).
    /// <paramref name="gameRunning"/> is the "process is still alive" probe.
    /// </summary>
    public static bool RestorePending(Func<bool> gameRunning)
    {
        lock (Sync)
        {
            return RestorePendingCore(gameRunning);
        }
    }

    /// <summary>
    /// This is also true for an unreadable journal until a restore attempt removes it.
    /// </summary>
    public static bool HasPending => File.Exists(JournalPath);

    private static bool RestorePendingCore(Func<bool> gameRunning)
    {
        if (!File.Exists(JournalPath)) return false;
        Journal? j;
        try
        {
            j = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(JournalPath));
        }
        catch (Exception ex)
        {
            LogSink($"mods: journal unreadable ({ex.GetType().Name}) — removed");
            TryDelete(JournalPath);
            return false;
        }
        // Deserialize returns null for a JSON "null". An empty OrderFile leaves nothing to
        // restore; both cases just drop the journal.
        if (j == null || j.OrderFile.Length == 0) { TryDelete(JournalPath); return false; }

        // The probe runs only after the journal parsed. When it reports the game alive, the
        // journal stays on disk for a later call.
        if (gameRunning())
        {
            LogSink("mods: restore postponed — the game is running");
            return false;
        }
        try
        {
            var written = Convert.FromBase64String(j.Written);
            var current = File.Exists(j.OrderFile) ? File.ReadAllBytes(j.OrderFile) : null;
            // A missing file or any byte difference counts as a later edit. The journal is still
            // deleted below, so the player's original bytes are dropped and the edit stays.
            if (current == null || !current.AsSpan().SequenceEqual(written))
            {
                // The file was changed after the launch; that change is kept.
                LogSink("mods: " + j.OrderFile + " was changed since the launch — left as is");
            }
            else if (j.HadOriginal && j.Original != null)
            {
                WriteAtomic(j.OrderFile, Convert.FromBase64String(j.Original));
                LogSink($"mods: player's {OrderFileName} restored ({j.OrderFile})");
            }
            else
            {
                File.Delete(j.OrderFile);
                LogSink("mods: " + j.OrderFile + " removed — all player's mods are on again");
            }
            TryDelete(JournalPath);
            return true;
        }
        catch (Exception ex)
        {
            // The journal stays, so the next Apply or RestorePending tries again.
            LogSink($"mods: restore failed ({ex.GetType().Name}: {ex.Message}) — will retry");
            return false;
        }
    }

    /// <summary>Same-volume tmp + Move: a crash mid-write leaves the old file, not a half one.</summary>
    private static void WriteAtomic(string path, byte[] data)
    {
        // The temp file sits next to the target, so the Move stays on one volume. A temp file left
        // over from a crash is overwritten by the next write.
        var tmp = path + ".ngtmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Short list: "Name, Name" up to <paramref name="max"/>, then <paramref name="more"/> formatted
    /// with the remainder (e.g. " (+{0})").
    /// </summary>
    public static string ShortNames(IReadOnlyList<ModEntry> mods, int max, string more)
    {
        var shown = string.Join(", ", mods.Take(max).Select(m => m.Name));
        // For example, 5 mods with max 3 and more " (+{0})" give "A, B, C (+2)".
        return mods.Count <= max ? shown : shown + string.Format(more, mods.Count - max);
    }

    private static readonly object Sync = new();
    private static readonly Regex ValidId = new("^[a-z_]+$", RegexOptions.CultureInvariant);

    /// <summary>One mod as the game's loader sees it (parsed from its mod.manifest).</summary>
    public sealed record ModEntry(string Id, string Name, string Source, string Dir);

    public sealed record Result(IReadOnlyList<ModEntry> Others, bool Changed, string? Error);
}
