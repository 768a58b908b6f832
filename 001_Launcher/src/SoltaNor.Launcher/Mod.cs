/*
 * Keeps a game folder's mod files in step with a server manifest. CheckAsync compares each
 * accepted manifest entry against disk by size and SHA-256 and returns an UpdatePlan of files to
 * fetch and paths to delete. ApplyAsync carries out that plan: it downloads up to four files at
 * once as resumable .gz temp files, backs up any original game file before its first overwrite,
 * unpacks and verifies each file into place, then deletes the planned removals. A JSON state file,
 * one per game folder, holds installed paths, backups, cached hashes and the applied version. All
 * public methods read it through LoadState and write it back through SaveState, and Uninstall uses
 * it to delete installed files and restore the backups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaNor.Launcher;

// Download → verify → install. Incremental by SHA-256 compare:
// the manifest lists every file with its hash, mod_version and the
// Remove list of old files to delete; local state (which files are
// installed, which pre-existing game files were backed up, the hash
// of every file already verified, the installed version) lives in
// <Brand.LocalDir>\state\<key>.json.
//
// Hashing a file of known size and mtime is skipped.
public class Updater(string gameRoot)
{
    // Reads the installed mod's version from the launcher's own state
    // file, which ApplyAsync() rewrites from the manifest after every
    // apply.
    public string InstalledModVersion => LoadState().ModVersion;

    /// <summary>
    /// Reads the state file fresh on each call and is true once at least one path is recorded as
    /// installed.
    /// </summary>
    public bool AnyInstalled => LoadState().Installed.Count > 0;

    /// <summary>
    /// Retries up to five times, with a 200 ms pause, while the file is locked or access is denied,
    /// for example while SaveState is swapping it in. A missing file or a JSON null gives an empty
    /// State. Any other failure, such as malformed JSON, is logged and also gives an empty State,
    /// so the hash cache is gone and the next check hashes every file again.
    /// </summary>
    private State LoadState()
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return !File.Exists(StatePath) ? new State()
                    : JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
            }
            catch (IOException) { Thread.Sleep(200); }
            catch (UnauthorizedAccessException) { Thread.Sleep(200); }
            catch (Exception ex)
            {
                Log.Write($"state: corrupted ({ex.GetType().Name}) — re-checking files");
                return new State();
            }
        }
        return new State();
    }

    /// <summary>
    /// Writes to a .tmp sibling and then moves it over the real file, so a crash mid-write leaves
    /// the previous state whole instead of truncated.
    /// </summary>
    private void SaveState(State s)
    {
        s.GameRoot = gameRoot;
        Directory.CreateDirectory(StateDir);
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s));
        File.Move(tmp, StatePath, overwrite: true);
    }

    private class State
    {
        public string GameRoot { get; set; }
        public string ModVersion { get; set; }  // mod_version of the last applied manifest
        /// <summary>
        /// Hash cache keyed by normalized relative path. IsFileCurrentAsync trusts an entry only
        /// while the file's size and last-write ticks still match it.
        /// </summary>
        public Dictionary<string, Cached> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths this launcher has written itself, matched ignoring case. Uninstall deletes exactly
        /// these, and BackupForeign never backs them up.
        /// </summary>
        public HashSet<string> Installed { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths whose pre-existing file was copied into BackupDir before its first overwrite.
        /// Uninstall copies them back.
        /// </summary>
        public HashSet<string> BackedUp { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mtime holds LastWriteTimeUtc.Ticks, compared exactly.
    /// </summary>
    private record Cached(long Size, long Mtime, string Sha256);

    // A sliding window over the completed bytes.
    private class SpeedMeter  // guarded by reportLock
    {
        private readonly Queue<(DateTime At, long Bytes)> _samples = new();
        public double BytesPerSecond { get; private set; }

        // Called under reportLock with the running total: the window spans
        // five seconds (pruning always keeps at least two samples), and the
        // rate waits for at least half a second of span before it trusts a
        // sample, so the first reads cannot produce an absurd jump.
        public void Add(long bytes)
        {
            var now = DateTime.UtcNow;
            _samples.Enqueue((now, bytes));
            // Example: with samples at 0, 2, 4 and 6 s, the 0 s sample is more than 5 s old at 6 s
            // and is dropped. The rate then becomes (bytes at 6 s − bytes at 2 s) / 4 s.
            while (_samples.Count > 2 && now - _samples.Peek().At > TimeSpan.FromSeconds(5))
                _samples.Dequeue();
            var (t, b) = _samples.Peek();
            double span = (now - t).TotalSeconds;
            // While the span is 0.5 s or less, the previous rate is kept, which starts at 0.
            if (span > 0.5) BytesPerSecond = (bytes - b) / span;
        }
    }

    private string Key
    {
        get
        {
            // Case-normalized, so a folder whose casing changes between runs
            // does not resolve to two different state files
            var full = Path.GetFullPath(gameRoot).ToLowerInvariant();
            // Uses the first 16 hex characters of the hash. The key names both the state file and
            // the backup folder, so each game folder gets its own of each.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(full))).Substring(0, 16);
        }
    }

    private string StateDir => Path.Combine(Brand.LocalDir, "state");
    private string StatePath => Path.Combine(StateDir, Key + ".json");
    private string BackupDir => Path.Combine(Brand.LocalDir, "backup", Key);
    /// <summary>
    /// One temp folder shared by all game folders; file names come from TmpNameFor.
    /// </summary>
    private static string TmpDir => Path.Combine(Brand.LocalDir, "tmp");

    // Stable per destination and hash, not per run: an interrupted download
    // resumes from whatever bytes of this file are already on disk
    // instead of starting over.
    private static string TmpNameFor(string key) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32) + ".gz";

    /// <summary>
    /// Matches processes by the executable name without its extension and disposes every handle it
    /// got. Any failure reads as not running.
    /// </summary>
    public static bool IsGameRunning()
    {
        try
        {
            var name = Path.GetFileNameWithoutExtension(GameLocation.ExeName);

            var procs = Process.GetProcessesByName(name);
            foreach (var p in procs) p.Dispose();
            return procs.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// fullVerify drops only the hash cache, so every present file of the right size is hashed
    /// again. The state is saved at the end, so the hashes computed here let the next check skip
    /// unchanged files.
    /// </summary>
    public async Task<UpdatePlan> CheckAsync(
        Manifest m, bool fullVerify,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var plan = new UpdatePlan();
        var state = LoadState();
        if (fullVerify) state.Files.Clear(); // we still keep the installed set

        var files = m.Files.Where(f => Accept(f.Path)).ToList();
        // FreshInstall is true when none of the accepted entries is in the installed set,
        // including when the manifest accepts no entries at all.
        plan.FreshInstall = !files.Any(f => state.Installed.Contains(ModPaths.Normalize(f.Path)));
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var f = files[i];
            // Math.Max keeps the fraction finite when no entries are accepted.
            progress.Report(new UpdateProgress(Loc.F("st_hashing", f.Path), i / (double)Math.Max(1, files.Count)));
            if (!await IsFileCurrentAsync(f, state, ct)) plan.Files.Add(f);
        }
        // the manifest decides which of its entries are removals,
        // everything else in the model's own layout is the manifest's business
        foreach (var rel in m.Remove)
        {
            // A removal is planned only if its path passes AcceptRemoval, exists on disk and is
            // not also a file entry. A path listed both to keep and to remove is therefore kept.
            if (AcceptRemoval(rel) && File.Exists(ModPaths.Full(gameRoot, rel)) &&
                !files.Any(f => SameRel(f.Path, rel))) plan.Remove.Add(ModPaths.Normalize(rel));
        }
        // anything still installed from a folder this mod no longer owns (the former
        // Mods/KCD2Online) is removed even when the new manifest's Remove list is missing
        // an entry for it
        foreach (var rel in state.Installed)
            if (!ModPaths.IsAllowed(rel) && ModPaths.IsRemovable(rel) &&
                File.Exists(ModPaths.Full(gameRoot, rel)) && !plan.Remove.Contains(rel, StringComparer.OrdinalIgnoreCase))
            {
                // The ignore-case Contains check keeps a path out of the plan twice when the
                // manifest's Remove list already named it.
                plan.Remove.Add(rel);
            }
        SaveState(state);
        return plan;
    }

    // Every manifest path goes through here:
    // anything outside the model's own layout is skipped,
    // never an error.
    private static bool Accept(string rel)
    {
        if (ModPaths.IsAllowed(rel)) return true;
        Log.Write($"manifest: path rejected (outside the mod layout): {rel}");
        return false;
    }

    /// <summary>
    /// Uses IsRemovable, a separate test from Accept's IsAllowed, so removals can reach paths that
    /// are no longer valid install targets. CheckAsync and RemoveFormerModFolder rely on that with
    /// the pair !IsAllowed &amp;&amp; IsRemovable.
    /// </summary>
    private static bool AcceptRemoval(string rel)
    {
        if (ModPaths.IsRemovable(rel)) return true;
        Log.Write($"manifest: removal rejected (outside the mod layout): {rel}");
        return false;
    }

    // Case-insensitive for the same reason as every other path comparison
    // through here: NTFS is, and two entries that resolve to one file while
    // being spelled differently must still count as the same entry
    private static bool SameRel(string a, string b) =>
        string.Equals(ModPaths.Normalize(a), ModPaths.Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing file or a wrong size is stale without hashing. On a cache hit, only the cached
    /// hash is compared. Otherwise the file is hashed with a 1 MiB async buffer and
    /// FileShare.ReadWrite, so a file held open elsewhere can still be read. The result is cached
    /// even on a mismatch, so an unchanged file is not hashed twice.
    /// </summary>
    private async Task<bool> IsFileCurrentAsync(FileEntry f, State state, CancellationToken ct)
    {
        var key = ModPaths.Normalize(f.Path);
        var p = ModPaths.Full(gameRoot, f.Path);
        var fi = new FileInfo(p);
        if (!fi.Exists || fi.Length != f.Size) return false;

        if (state.Files.TryGetValue(key, out var c) && c.Size == fi.Length &&
            c.Mtime == fi.LastWriteTimeUtc.Ticks)
            return string.Equals(c.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase);

        await using var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20, true);
        var sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(s, ct));
        state.Files[key] = new Cached(fi.Length, fi.LastWriteTimeUtc.Ticks, sha);
        return string.Equals(sha, f.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates and deletes an empty probe file in both the game root and its bin folder. Access
    /// denied becomes NeedElevationException naming that folder, while other IO errors pass
    /// through. The process id in the name keeps two launchers from colliding.
    /// </summary>
    public void EnsureWritable()
    {
        foreach (var dir in new[] { gameRoot, GameLocation.BinDir(gameRoot) })
        {
            try
            {
                Directory.CreateDirectory(dir);
                var test = Path.Combine(dir, $".ObroLin_write_{Environment.ProcessId}.tmp");
                File.WriteAllBytes(test, []);
                File.Delete(test);
            }
            catch (UnauthorizedAccessException) { throw new NeedElevationException(dir); }
        }
    }

    public async Task ApplyAsync(Manifest m, UpdatePlan plan,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        if (IsGameRunning()) throw new GameRunningException();
        EnsureWritable();
        Directory.CreateDirectory(TmpDir);

        var state = LoadState();
        // done counts compressed bytes against the plan's download total. Math.Max avoids dividing
        // by zero when that total is 0.
        long total = Math.Max(1, plan.DownloadBytes);
        long done = 0;
        var speed = new SpeedMeter();
        var reportLock = new object();
        long lastTotalReport = 0;

        // Unforced calls from download progress are throttled to one per 100 ms. Each finished
        // file forces one. The lock keeps SpeedMeter and the throttle timestamp single-threaded.
        void ReportTotal(bool force = true)
        {
            lock (reportLock)
            {
                long now = Environment.TickCount64;
                if (!force && now - lastTotalReport < 100) return;
                lastTotalReport = now;
                var d = Interlocked.Read(ref done);
                speed.Add(d);
                progress.Report(new UpdateProgress(
                    Loc.F("st_downloading", FormatSize(d), FormatSize(total), FormatSize(speed.BytesPerSecond)),
                    d / (double)total));
            }
        }

        // The first failing worker cancels this source, which stops the others without cancelling
        // the caller's token.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Exception firstError = null;
        try
        {
            var lastSave = DateTime.UtcNow;
            using var gate = new SemaphoreSlim(4);
            var workers = plan.Files.Select(async f =>
            {
                try
                {
                    await gate.WaitAsync(linked.Token);
                    try
                    {
                        var rel = ModPaths.Normalize(f.Path);
                        long last = 0;
                        // The temp name is derived from path plus hash, so a file whose hash
                        // changed never resumes old bytes.
                        var gzFile = await DownloadAsync($"files/{rel}.gz", TmpNameFor(rel + "|" + f.Sha256), f.GzSize, cur =>
                        {
                            // last holds the bytes this file has reported so far; Exchange stores
                            // the new value and adds only the difference to done. Example: reports
                            // of 1 MiB and then 3 MiB add 1 MiB and then 2 MiB.
                            Interlocked.Add(ref done, cur - Interlocked.Exchange(ref last, cur));
                            ReportTotal(force: false);
                        }, linked.Token);

                        var target = ModPaths.Full(gameRoot, rel);
                        // The backup happens before unpacking, under the state lock, because
                        // BackedUp is shared by all workers.
                        lock (state) BackupForeign(state, rel, target);
                        await UnpackAndVerifyAsync(gzFile, target, f.Sha256, linked.Token);
                        File.Delete(gzFile);

                        var fi = new FileInfo(target);
                        lock (state)
                        {
                            // Records the size and write time after the move together with the
                            // manifest hash, so the next check hits the cache instead of hashing.
                            state.Files[rel] = new Cached(fi.Length, fi.LastWriteTimeUtc.Ticks, f.Sha256.ToLowerInvariant());
                            state.Installed.Add(rel);
                            // Saves at most every 2 s during the run, so an interrupted apply
                            // still keeps most finished files recorded.
                            if (DateTime.UtcNow - lastSave > TimeSpan.FromSeconds(2)) { SaveState(state); lastSave = DateTime.UtcNow; }
                        }
                        // Example: if the temp file was already complete, DownloadAsync returns
                        // without reporting, last stays 0, and the whole GzSize is added here.
                        Interlocked.Add(ref done, f.GzSize - Interlocked.Exchange(ref last, f.GzSize)); // in case it was cached from a previous attempt
                        ReportTotal();
                    }
                    finally { gate.Release(); }
                }
                catch (Exception ex)
                {
                    // Cancellations caused by another worker's failure are not recorded, unless
                    // the caller's own token was cancelled. Only the first recorded error is kept.
                    if (ex is not OperationCanceledException || ct.IsCancellationRequested)
                        Interlocked.CompareExchange(ref firstError, ex, null);
                    linked.Cancel();
                    throw;
                }
            }).ToList();
            try
            {
                await Task.WhenAll(workers);
            }
            // first error, not the AggregateException/TaskCanceled noise of the waiters
            catch when (firstError is not null and not OperationCanceledException)
            {
                // Rethrows that first error with its stack trace. If none was recorded, or it is a
                // cancellation, the WhenAll exception propagates unchanged.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstError).Throw();
            }
            finally
            {
                // Runs whether or not a worker failed, so every completed file stays recorded.
                lock (state) SaveState(state);
            }

            // Reached only after all downloads succeed. A failed delete is logged and its path
            // stays in the state.
            foreach (var rel in plan.Remove)
            {
                try
                {
                    File.Delete(ModPaths.Full(gameRoot, rel));
                    state.Files.Remove(rel);
                    state.Installed.Remove(rel);
                    Log.Write($"mod: removed obsolete {rel}");
                }
                catch (Exception ex) { Log.Write($"mod: could not remove {rel}: {ex.GetType().Name}"); }
            }

            RemoveFormerModFolder(state);

            // The version is written only after every step has run, so a failed apply leaves the
            // old version in place.
            state.ModVersion = m.ModVersion;
            SaveState(state);
            Log.Write($"mod: installed {plan.Files.Count} file(s), removed {plan.Remove.Count}, " +
                      $"version {m.ModVersion ?? "?"} → {gameRoot}");
        }
        finally { linked.Dispose(); }
    }

    // A file at this path predates the launcher: backup before overwriting
    private void BackupForeign(State state, string rel, string target)
    {
        // Skips when nothing exists at the target, when the launcher wrote the file, or when it is
        // already backed up. A later overwrite therefore never replaces the first original. A
        // failed copy is rethrown, which stops that file from being overwritten.
        if (!File.Exists(target) || state.Installed.Contains(rel) || state.BackedUp.Contains(rel)) return;
        try
        {
            // Relative paths use forward slashes, so they are converted for the backup path.
            var bak = Path.Combine(BackupDir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(bak));
            File.Copy(target, bak, true);
            state.BackedUp.Add(rel);
            Log.Write($"mod: backed up existing {rel} → {bak}");
        }
        catch (Exception ex) { Log.Write($"mod: backup of {rel} failed: {ex.GetType().Name}"); throw; }
    }

    /// <summary>
    /// Returns how many files were actually deleted. Entries that fail IsRemovable or fail to
    /// delete stay in the state, so a later uninstall sees them again. Backups are restored after
    /// the deletions. An entry whose backup file is missing is dropped without a copy.
    /// </summary>
    public int Uninstall()
    {
        if (IsGameRunning()) throw new GameRunningException();
        EnsureWritable();
        var state = LoadState();
        int removed = 0;
        foreach (var rel in state.Installed.ToList())
        {
            if (!ModPaths.IsRemovable(rel)) continue;
            var p = ModPaths.Full(gameRoot, rel);
            try
            {
                if (File.Exists(p)) { File.Delete(p); removed++; }
                state.Installed.Remove(rel);
                state.Files.Remove(rel);
            }
            catch (Exception ex) { Log.Write($"uninstall: {rel}: {ex.GetType().Name}"); }
        }
        foreach (var rel in state.BackedUp.ToList())
        {
            var bak = Path.Combine(BackupDir, rel.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                if (File.Exists(bak)) File.Copy(bak, ModPaths.Full(gameRoot, rel), true);
                state.BackedUp.Remove(rel);
                Log.Write($"uninstall: restored original {rel}");
            }
            catch (Exception ex) { Log.Write($"uninstall: restore {rel}: {ex.GetType().Name}"); }
        }
        // Depth-first removal of empty folders under Mods/NGMP. Folders that still hold files are
        // left.
        TryRemoveEmpty(Path.Combine(gameRoot, "Mods", "NGMP"));
        RemoveFormerModFolder(state);
        state.ModVersion = null;
        SaveState(state);
        Log.Write($"uninstall: removed {removed} mod file(s) from {gameRoot}");
        return removed;
    }

    // This launcher's add-on folder used to be `KCD2Online` and is now `NGMP`.
    private void RemoveFormerModFolder(State state)
    {
        // First forgets installed entries that are removable but no longer allowed. Then the whole
        // former folder is deleted recursively, with everything it contains.
        var dir = Path.Combine(gameRoot, ModPaths.FormerModFolder.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
        foreach (var rel in state.Installed.ToList())
            if (!ModPaths.IsAllowed(rel) && ModPaths.IsRemovable(rel))
            {
                state.Installed.Remove(rel);
                state.Files.Remove(rel);
            }
        if (!Directory.Exists(dir)) return;
        try { Directory.Delete(dir, recursive: true); Log.Write($"mod: removed former mod folder {dir}"); }
        catch (Exception ex) { Log.Write($"mod: could not remove former mod folder {dir}: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// Subfolders are handled first, so a folder emptied by removing its empty children is removed
    /// as well. All errors are ignored.
    /// </summary>
    private static void TryRemoveEmpty(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var sub in Directory.GetDirectories(dir)) TryRemoveEmpty(sub);
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch { }
    }

    // resumable .gz download with retries → temp path
    private static async Task<string> DownloadAsync(string rel, string tmpName, long expected,
        Action<long> report, CancellationToken ct)
    {
        // expected ≤ 0 means the size is unknown, so neither size check applies. A temp file
        // already at the expected size returns without a request.
        var tmp = Path.Combine(TmpDir, tmpName);
        int attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            if (expected > 0 && have == expected) return tmp;
            if (expected > 0 && have > expected) { File.Delete(tmp); have = 0; } // stale junk
            long last = have;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, Config.DownloadUrl(rel));
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                using var resp = await Api.Download.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // A server answering a range request with 200 instead of 206 sends the whole file,
                // so writing restarts from byte zero with FileMode.Create.
                if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent) { have = 0; last = 0; }
                await using (var src = await resp.Content.ReadAsStreamAsync(ct))
                await using (var dst = new FileStream(tmp, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
                {
                    var buf = new byte[1 << 20];
                    int n;
                    // no total cap, but a connection that goes silent mid-transfer is
                    // abandoned on the read itself, like any other transient failure
                    using var readGuard = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    while (true)
                    {
                        // The timer is re-armed before every read, so the 30 s limit applies to
                        // each read, not to the transfer as a whole.
                        readGuard.CancelAfter(TimeSpan.FromSeconds(30));
                        if ((n = await src.ReadAsync(buf, readGuard.Token)) <= 0) break;
                        await dst.WriteAsync(buf.AsMemory(0, n), ct);
                        last += n;
                        report(last);
                    }
                }
                // A stream that ends early loops back to resume from the new length without
                // counting as a failed attempt.
                if (expected <= 0 || last == expected) return tmp;
                Log.Write($"{rel}: connection closed at {last}/{expected}, resuming");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // attempt resets whenever new bytes arrived, so only six failures in a row without
                // progress give up. The waits are 3, 6, 9, 12 and 15 s. A read timeout lands here
                // too, because ct itself is not cancelled.
                if (last > have) attempt = 0; // we made progress
                if (++attempt >= 6) throw;
                Log.Write($"{rel}: {ex.GetType().Name} at {last}/{expected}, retry {attempt}");
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 3 * attempt)), ct);
            }
        }
    }

    // gz → target with hash verification
    private static async Task UnpackAndVerifyAsync(string gzFile, string target, string sha256, CancellationToken ct)
    {
        // Decompresses into a sibling temp file while hashing the same bytes. The target is
        // replaced only after the hash matches, so it is never left half-written. On a mismatch
        // both files are deleted, so the next apply downloads again.
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        var tmpTarget = target + ".ObroLintmp";
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var src = new GZipStream(File.OpenRead(gzFile), CompressionMode.Decompress))
            await using (var dst = new FileStream(tmpTarget, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    hash.AppendData(buf, 0, n);
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                }
            }
        }
        catch (InvalidDataException)
        {
            // a corrupt .gz does not decompress: drop it too, so the next apply downloads it again
            File.Delete(tmpTarget);
            File.Delete(gzFile);
            throw;
        }
        if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tmpTarget);
            File.Delete(gzFile);
            throw new InvalidDataException("SHA-256 mismatch: " + Path.GetFileName(target));
        }
        File.Move(tmpTarget, target, overwrite: true);
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is GB, with at most one decimal.
    /// Example: 1536 gives "1.5 KB". Any language other than "en" gets Cyrillic unit names.
    /// </summary>
    public static string FormatSize(double bytes)
    {
        var unit = Loc.I.Language == "en" ? new[] { "B", "KB", "MB", "GB" }
                                          : new[] { "Б", "КБ", "МБ", "ГБ" };
        int i = 0;
        while (bytes >= 1024 && i < unit.Length - 1) { bytes /= 1024; i++; }
        return $"{bytes:0.#} {unit[i]}";
    }
}
