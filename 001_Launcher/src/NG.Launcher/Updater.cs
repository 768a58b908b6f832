/*
 * Keeps a game install in step with a server manifest. CheckAsync compares the install with the
 * manifest and returns an UpdatePlan, and ApplyAsync then carries that plan out, so CheckAsync has
 * to run first. Progress between runs is kept in a JSON state file under the install's ".ng"
 * folder: per-file size, mtime ticks and SHA-256, the pak's base id, and the content batches
 * already applied. This lets later checks skip rehashing and lets interrupted work resume.
 * Downloads resume into hash-named temp files under ".ng/tmp" through HTTP Range requests. A fresh
 * install can instead stream a tar.zst archive that is extracted while it downloads, with
 * TailSource, TailStream and ExtractWriter coordinating the download, the reading and the
 * background file writes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using ObmeLor.Commons.Utils.AAPak;
using NG.Shared;

namespace NG.Launcher;

/// <summary>
/// An instance is bound to one install folder, and every path it uses, including the state and temp
/// folders, is derived from that folder. The state is not held between calls: CheckAsync and
/// ApplyAsync each load it from disk and save it again.
/// </summary>
public class Updater
{
    private readonly string _installDir;

    public Updater(string installDir) => _installDir = installDir;

    /// <summary>
    /// Both the state file and the temp downloads live under this folder. ExtractTarZst ignores an
    /// entry with this name when it decides whether the target folder already held files.
    /// </summary>
    private string StateDir => Path.Combine(_installDir, ".ng");
    private string StatePath => Path.Combine(StateDir, "state.json");
    private string TmpDir => Path.Combine(StateDir, "tmp");
    /// <summary>
    /// Used to decide whether this is a fresh install, and after archive extraction to confirm that
    /// the executable arrived.
    /// </summary>
    public string GameExe => ServerParams.GameExePath(_installDir);

    /// <summary>
    /// Never throws. A missing file gives an empty State, and so do a file that fails to parse and
    /// a file holding JSON null. An empty State has no cached hashes, so the next check rehashes
    /// every file.
    /// </summary>
    private State LoadState()
    {
        // Up to five attempts 200 ms apart, about a second in all, while the file is locked or
        // access is denied. After that the method falls back to an empty State instead of failing.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return File.Exists(StatePath)
                    ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State()
                    : new State();
            }
            catch (IOException) { Thread.Sleep(200); } // файл зайнятий — чекаємо й пробуємо знову
            catch (UnauthorizedAccessException) { Thread.Sleep(200); }
            catch (Exception ex)
            {
                Log.Write($"state.json пошкоджено ({ex.GetType().Name}) — перевіряю файли заново");
                return new State();
            }
        }
        Log.Write("state.json недоступний — перевіряю файли заново");
        return new State();
    }

    /// <summary>
    /// The JSON is written to a side file and then moved over state.json, so a crash during the
    /// write leaves the previous state.json whole. Callers that run alongside parallel downloads
    /// hold lock(state) around this call.
    /// </summary>
    private void SaveState(State s)
    {
        Directory.CreateDirectory(StateDir);
        var tmp = StatePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s));
        File.Move(tmp, StatePath, overwrite: true);
    }

    // шлях файлу з маніфесту в теці гри; шлях, що виходить за її межі, не приймається
    private string InstallPath(string rel)
    {
        // The combined path is what gets returned. The normalized full path is used only for the
        // containment check below.
        var combined = Path.Combine(_installDir, rel);
        // An empty install dir is taken as the current directory. The trailing separator is forced
        // so that a sibling folder whose name only starts with the install folder's name, e.g.
        // C:\Game2 against C:\Game, fails the prefix test. The comparison ignores case.
        var root = Path.GetFullPath(string.IsNullOrEmpty(_installDir) ? "." : _installDir)
            .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(combined).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("manifest path outside install dir: " + rel);
        return combined;
    }

    // стабільне коротке ім'я tmp-файлу
    private static string TmpNameFor(string key, string ext) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32) + ext;

    /// <summary>
    /// Builds the plan without downloading anything, but it does change and save state along the
    /// way. It records fresh hashes for the files it had to read, may adopt an existing pak, and
    /// marks batches whose markers it finds in the pak. Files in the returned plan are manifest
    /// entries whose local copy is missing, has the wrong size or has the wrong hash, plus the pak
    /// itself when it must be downloaded again.
    /// </summary>
    public async Task<UpdatePlan> CheckAsync(Manifest m, bool fullVerify, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var plan = new UpdatePlan();
        var state = LoadState();

        // повна перевірка: кеш ігнорується — кожен файл перехешується
        if (fullVerify) state.Files.Clear();

        ServerParams.ApplyFrom(m);

        // незавершений журнал запису game_pak відновлюємо до решти перевірок
        var pakPath = InstallPath(m.Pak?.Path ?? "game_pak");
        // The journal path depends on both the state folder and the pak path. The pak path
        // defaults to "game_pak" when the manifest has no pak, so the journal check runs either
        // way.
        var journalPath = PakJournal.PathFor(StateDir, pakPath);
        // Recovery runs before any hashing or pak inspection below, so those steps only see the
        // pak after the journal has been dealt with.
        if (File.Exists(journalPath))
            await Task.Run(() => PakJournal.Recover(pakPath, journalPath), ct);

        // свіже встановлення: немає ні паку, ні exe — можна завантажити все одним архівом
        plan.FreshInstall = m.Pak == null
            ? !File.Exists(GameExe)
            : !File.Exists(pakPath) && !File.Exists(GameExe);
        // An archive is used only on a fresh install, and only when it is declared as tar.zst with
        // a path and a positive size. Otherwise the plan keeps per-file downloads alone.
        if (plan.FreshInstall && m.Archive is { } arc)
        {
            if (!string.Equals(arc.Format, "tar.zst", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(arc.Path) || arc.Size <= 0)
            {
                // невідомий формат або пошкоджений опис — звичайне завантаження files[]
                Log.Write($"план: архів у маніфесті не підтримується (format={arc.Format}) — звичайне завантаження files[]");
            }
            else
            {
                plan.Archive = arc;
                Log.Write($"план: свіже встановлення архівом {arc.Path} ({FormatSize(arc.Size)}, файлів {arc.Files})");
            }
        }

        // Every manifest file is checked even when an archive is planned. ApplyAsync hashes this
        // list again after extraction, and only what is still wrong gets downloaded.
        var all = m.Files.ToList();
        for (var i = 0; i < all.Count; i++)
        {
            var f = all[i];
            ct.ThrowIfCancellationRequested();
            // The progress fraction is the index over the count, taken before the file is hashed.
            // For example, the third of four files reports 2/4 = 0.5.
            progress.Report(new UpdateProgress(Loc.F("st_hashing", f.Path), (double)i / all.Count));
            if (!await IsFileCurrentAsync(f, state, ct)) plan.Files.Add(f);
        }

        if (m.Pak != null)
        {
            // пак без запису в стані приймається, якщо він цілий (див. AdoptExistingPak);
            // інакше — повне завантаження паку разом з усіма патчами
            var pakOk = File.Exists(pakPath) && state.PakBaseId == m.Pak.BaseId;
            // Adoption is tried only when the pak file exists and state has no base id at all. A
            // recorded base id that differs from the manifest goes straight to a full download
            // without inspecting the pak.
            if (!pakOk && File.Exists(pakPath) && string.IsNullOrEmpty(state.PakBaseId)
                && await Task.Run(() => AdoptExistingPak(pakPath, m.Pak, progress, ct), ct))
            {
                state.PakBaseId = m.Pak.BaseId;
                pakOk = true;
            }
            if (!pakOk)
            {
                // A full pak download also queues every manifest patch, without checking which
                // ones the current pak already holds.
                plan.FullPak = true;
                plan.Files.Add(m.Pak);
                plan.PakPatches.AddRange(m.PakPatches);
            }
            else if (m.PakPatches.Count > 0)
            {
                // читання хешів файлів паку довге — в окремий потік
                progress.Report(new UpdateProgress(Loc.T("st_checking"), 1));
                // Only patches that are missing from the pak or differ from it in size or MD5 are
                // queued.
                plan.PakPatches.AddRange(await Task.Run(() => OutdatedPatches(pakPath, m.PakPatches), ct));
            }
        }

        // повний пак замінює вміст — позначки застосованих партій скидаються
        if (plan.FullPak) state.AppliedBatches.Clear();

        // партії контенту: ще не застосовані, за зростанням Order
        if (m.ContentBatches.Count > 0 && m.Pak != null)
        {
            // Batches are filtered by id against state and sorted by Order. When the pak is fully
            // replaced, the applied set has just been cleared, so every batch is pending.
            var pending = m.ContentBatches
                .Where(b => !state.AppliedBatches.Contains(b.Id)).OrderBy(b => b.Order).ToList();

            // позначки в паку показують партії, застосовані без запису в стані
            if (pending.Count > 0 && !plan.FullPak && File.Exists(pakPath))
                pending = await Task.Run(() => FilterAppliedByMarkers(pakPath, pending, state), ct);

            // Only target "pak" is carried into the plan. Batches with other targets are logged
            // and dropped; they are never marked applied, so they show up as pending again on
            // later checks.
            foreach (var b in pending)
                if (!string.Equals(b.Target, "pak", StringComparison.OrdinalIgnoreCase))
                    Log.Write($"партія {b.Id}: target={b.Target} ще не підтримується — пропускаю");
            plan.ContentBatches.AddRange(
                pending.Where(b => string.Equals(b.Target, "pak", StringComparison.OrdinalIgnoreCase)));
        }

        // State is saved even when the plan is empty, so the hashes computed during this check are
        // reused next time.
        SaveState(state);
        return plan;
    }

    // партії, позначка яких уже є в game_pak, вважаються застосованими й випадають з плану
    private static List<ContentBatch> FilterAppliedByMarkers(
        string pakPath, List<ContentBatch> pending, State state)
    {
        // A failure to open or read the pak leaves all pending batches in place, so in the worst
        // case a batch is applied again rather than skipped.
        try
        {
            var pak = NgPak.Open(pakPath, true, false, null);
            try
            {
                if (!pak.isOpen) return pending;
                var remaining = new List<ContentBatch>();
                foreach (var b in pending)
                {
                    // The marker path is the same one ApplyContentBatch writes. Finding it adds
                    // the id to state as a side effect, and CheckAsync saves that state later.
                    if (pak.FileExists("game/ng/batches/" + b.Id)) state.AppliedBatches.Add(b.Id);
                    else remaining.Add(b);
                }
                return remaining;
            }
            finally { pak.ClosePak(); }
        }
        catch (Exception ex)
        {
            Log.Write($"партії: перевірка маркерів не вдалась ({ex.GetType().Name}) — вважаю всі незастосованими");
            return pending;
        }
    }

    /// <summary>
    /// Decides in three steps. A missing file, or one whose size differs from the manifest, is
    /// stale without hashing. A cached entry whose size and mtime ticks still match answers from
    /// the cached hash. Otherwise the file is hashed and its cache entry replaced.
    /// </summary>
    private async Task<bool> IsFileCurrentAsync(FileEntry f, State state, CancellationToken ct)
    {
        var full = InstallPath(f.Path);
        var info = new FileInfo(full);
        if (!info.Exists || info.Length != f.Size) return false;

        // On a cache hit the stored hash is compared with the manifest. A manifest that now lists
        // a new hash for a file left untouched locally is therefore still caught as stale.
        if (state.Files.TryGetValue(f.Path, out var cached)
            && cached.Size == info.Length && cached.Mtime == info.LastWriteTimeUtc.Ticks)
            return cached.Sha256 == f.Sha256;

        await using var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
        var sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
        // The actual hash is stored, not the expected one, so a mismatching file is not hashed
        // again on the next check as long as its size and mtime stay the same.
        state.Files[f.Path] = new Cached(info.Length, info.LastWriteTimeUtc.Ticks, sha);
        return sha == f.Sha256;
    }

    // наявний пак без запису в стані: приймається, якщо SHA-256 збігається з маніфестом,
    // або якщо розмір близький до базового і пак відкривається з достатньою кількістю файлів
    private static bool AdoptExistingPak(string pakPath, FileEntry pak, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        try
        {
            var total = new FileInfo(pakPath).Length;
            // розмір як у маніфесті — спершу повний SHA-256
            if (total == pak.Size && !string.IsNullOrEmpty(pak.Sha256))
            {
                using var fs = new FileStream(pakPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buf = new byte[4 << 20];
                long read = 0, lastReport = 0;
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    hash.AppendData(buf, 0, n);
                    read += n;
                    // Progress is reported once per 64 MiB read; a 1 GiB pak, for example, gives
                    // 16 reports.
                    if (read - lastReport >= 64L << 20)
                    {
                        lastReport = read;
                        progress.Report(new UpdateProgress(Loc.F("st_hashing", "game_pak"), (double)read / total));
                    }
                }
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) == pak.Sha256)
                {
                    Log.Write("game_pak: кешу стану немає, SHA-256 збігається з маніфестом — пак прийнято без завантаження");
                    return true;
                }
                Log.Write("game_pak: розмір як у маніфесті, SHA-256 інший (вшиті патчі?) — структурна перевірка");
            }

            // The accepted size window runs from 90% to 200% of the manifest size. For a
            // 1,000,000,000-byte base pak, sizes from 900,000,000 to 2,000,000,000 bytes pass. The
            // lower bound uses integer division and so rounds down.
            if (total < pak.Size * 9 / 10 || total > pak.Size * 2)
            {
                Log.Write($"game_pak: розмір {total} не схожий на базовий {pak.Size} — потрібне повне завантаження");
                return false;
            }
            var apak = NgPak.Open(pakPath, true, false, null);
            try
            {
                // A pak that reports itself as not open counts as 0 files. Fewer than 1000 entries
                // rejects adoption.
                var count = apak.isOpen ? apak.pakFiles.Count : 0;
                if (count < 1000)
                {
                    Log.Write($"game_pak: не відкривається або порожній (файлів {count}) — потрібне повне завантаження");
                    return false;
                }
                Log.Write($"game_pak: кешу стану немає, пак цілий ({count} файлів, {total} байт) — прийнято без завантаження");
                return true;
            }
            finally { apak.ClosePak(); }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // Any other error rejects adoption instead of failing the check. Cancellation is
            // rethrown by the catch just above.
            Log.Write($"game_pak: перевірка наявного паку не вдалась: {e.GetType().Name} {e.Message}");
            return false;
        }
    }

    // патчі, яких у паку немає або які відрізняються розміром чи MD5
    private static List<PakPatchEntry> OutdatedPatches(string pakPath, List<PakPatchEntry> patches)
    {
        // Unlike FilterAppliedByMarkers, this method lets errors from opening the pak propagate. A
        // pak that opens but reports not open makes every patch count as outdated.
        var pak = NgPak.Open(pakPath, true, false, null);
        try
        {
            if (!pak.isOpen) return patches.ToList();
            // The MD5 is compared as hex text, ignoring case. A missing entry or a size mismatch
            // decides the result before the MD5 is looked at.
            return patches.Where(p => !pak.GetFileByName(p.Name, out var fi)
                                      || fi.size != p.Size
                                      || !string.Equals(Convert.ToHexStringLower(fi.md5), p.Md5, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        finally { pak.ClosePak(); }
    }

    /// <summary>
    /// Runs the plan in phases, in this order: the optional archive, then regular files (up to four
    /// at once), then pak patches (downloaded up to four at once and written together), then
    /// content batches (one at a time by Order). All phases share one byte counter and one progress
    /// line. The first failure in a parallel phase cancels the others and is the one rethrown.
    /// </summary>
    public async Task ApplyAsync(Manifest m, UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(TmpDir);
        try
        {
            // .pgz і .gz, які не потрібні поточному плану, — залишки попередніх оновлень: прибираємо
            var keep = plan.PakPatches.Select(p => TmpNameFor(p.Name + "|" + p.Md5, ".pgz"))
                .Concat(plan.Files.Select(f => TmpNameFor(f.Path + "|" + f.Sha256, ".gz")))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only .pgz and .gz temp files are cleaned here. Names that match an entry of the
            // current plan are kept, so a partial download of a file still in the plan resumes
            // from where it stopped.
            foreach (var path in Directory.EnumerateFiles(TmpDir, "*.pgz").Concat(Directory.EnumerateFiles(TmpDir, "*.gz")))
                if (!keep.Contains(Path.GetFileName(path)))
                    File.Delete(path);
        }
        catch (Exception ex) { Log.Write($"tmp: прибирання .pgz/.gz — {ex.GetType().Name}"); }
        // State is reloaded, so whatever CheckAsync saved is visible here. While downloads run in
        // parallel, every access to it is guarded by lock(state).
        var state = LoadState();
        // The total is at least 1 so the progress fraction never divides by zero. The done counter
        // is changed only through Interlocked.
        long total = Math.Max(1, plan.DownloadBytes), done = 0;
        var speed = new SpeedMeter();
        var reportLock = new object();

        // перша помилка скасовує все: інші потоки нові файли не починають
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Holds the first real failure from any parallel task. It is set with CompareExchange, so
        // later failures never replace it.
        Exception? firstError = null;
        var lastSave = DateTime.UtcNow;
        long lastTotalReport = 0;
        // Wraps each unit of parallel work. A real failure, or any cancellation once the caller's
        // own token is cancelled, is recorded as firstError if none is set yet, and the linked
        // token is cancelled so queued and running work stops. A cancellation caused only by the
        // linked token is rethrown without being recorded.
        async Task Guard(Func<Task> work)
        {
            try { await work(); }
            catch (Exception ex) when (ex is not OperationCanceledException || ct.IsCancellationRequested)
            {
                Interlocked.CompareExchange(ref firstError, ex, null);
                linked.Cancel();
                throw;
            }
            catch { linked.Cancel(); throw; } // OCE від нашого скасування — пробулькне WhenAll
        }
        // Awaits every task. When a real first error was recorded, it is rethrown with its
        // original stack trace instead of whatever Task.WhenAll surfaced first, which could be a
        // sibling's cancellation.
        async Task Drain(IEnumerable<Task> tasks)
        {
            try { await Task.WhenAll(tasks); }
            catch when (firstError is not null and not OperationCanceledException)
            {
                // поруч зі скасуваннями показуємо справжню першу помилку
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(firstError).Throw();
            }
        }
        // Forced calls always report. Throttled calls (force false) are dropped within 100 ms of
        // the previous report. The lock keeps the speed samples and the timestamp consistent
        // across the download threads.
        void ReportTotal(bool force = true)
        {
            lock (reportLock)
            {
                var now = Environment.TickCount64;
                if (!force && now - lastTotalReport < 100) return; // не частіше ніж раз на 100 мс
                lastTotalReport = now;
                var d = Interlocked.Read(ref done);
                speed.Add(d);
                progress.Report(new UpdateProgress(
                    Loc.F("st_downloading", FormatSize(d), FormatSize(total), FormatSize(speed.BytesPerSecond)),
                    (double)d / total));
            }
        }

        // свіже встановлення: спершу архів (розпаковується паралельно із завантаженням),
        // потім файли, яких в архіві не було, потім патчі паку
        if (plan.Archive is { } arc)
        {
            // Archive progress is added to done as a delta: each callback adds the change since
            // the last reported position. For example, reports of 100 and then 250 add 100 and
            // then 150. After a download restart, a report of 0 subtracts 250, so restarts adjust
            // the total rather than counting bytes twice.
            var last = 0L;
            await ApplyArchiveAsync(arc, state, cur =>
            {
                Interlocked.Add(ref done, cur - Interlocked.Exchange(ref last, cur));
                ReportTotal(false);
            }, progress, ct);
            // Tops done up to the full archive size, whatever the last callback reported.
            Interlocked.Add(ref done, arc.Size - Interlocked.Exchange(ref last, arc.Size));
            ReportTotal();

            // після розпакування перехешовуємо файли плану — завантажуються лише відсутні чи інші
            var still = new List<FileEntry>();
            // Files the archive already supplied now match their hashes and drop out. Hashes
            // computed here also refresh the state cache, and that cache is saved right after the
            // loop.
            for (var i = 0; i < plan.Files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = plan.Files[i];
                progress.Report(new UpdateProgress(Loc.F("st_hashing", f.Path), (double)i / Math.Max(1, plan.Files.Count)));
                if (!await IsFileCurrentAsync(f, state, ct)) still.Add(f);
            }
            lock (state) SaveState(state);
            Log.Write($"архів: після розпакування з files[] лишилось завантажити {still.Count} з {plan.Files.Count}");
            // The plan is edited in place: Files shrinks to what extraction did not supply, and
            // Archive is cleared. The new total is the archive size plus what DownloadBytes
            // reports for the remaining plan.
            plan.Files.Clear();
            plan.Files.AddRange(still);
            plan.Archive = null;
            total = Math.Max(1, arc.Size + plan.DownloadBytes);
        }

        // Downloads one file. When the manifest has FilesBase and the hash is 64 characters long,
        // the hash-addressed CDN path is tried first; otherwise, or after a CDN failure, the file
        // comes from files/<path>.gz. Both sources share one temp name, which is why the CDN's
        // partial file is deleted before the fallback starts.
        async Task DownloadFileAsync(FileEntry f)
        {
            var token = linked.Token;
            token.ThrowIfCancellationRequested();
            // Bytes of this file already added to done, so progress callbacks add only deltas and
            // a retry can subtract what a failed attempt had counted.
            var last = 0L;
            var full = InstallPath(f.Path);
            // частково завантажений файл докачується з того ж tmp, поки його вміст (SHA-256) той самий
            var tmpName = TmpNameFor(f.Path + "|" + f.Sha256, ".gz");
            var fromCdn = false;

            // спершу CDN за хешем; якщо він не віддав — із сервера роздачі
            if (!string.IsNullOrWhiteSpace(m.FilesBase) && f.Sha256.Length == 64)
            {
                try
                {
                    var cdnRel = $"{m.FilesBase.TrimEnd('/')}/{f.Sha256}.gz";
                    // The CDN gets maxFailures 2, so a CDN that does not answer hands over to the
                    // distribution server quickly. The fallback download uses the default of 6.
                    var tmp = await DownloadAsync(cdnRel, tmpName, f.GzSize, ReportProgress, token, maxFailures: 2);
                    await UnpackAndVerifyAsync(tmp, full, f.Sha256, token);
                    File.Delete(tmp);
                    fromCdn = true;
                }
                catch (Exception e) when (!token.IsCancellationRequested)
                {
                    Log.Write($"{f.Path}: CDN не віддав ({e.GetType().Name}) — качаю з сервера роздачі");
                    try { File.Delete(Path.Combine(TmpDir, tmpName)); } catch { }
                    ReportProgress(0); // прогрес цього файлу починається з нуля
                }
            }
            if (!fromCdn)
            {
                var url = $"files/{f.Path}.gz";
                var gz = await DownloadAsync(url, tmpName, f.GzSize, ReportProgress, token);
                await UnpackAndVerifyAsync(gz, full, f.Sha256, token);
                File.Delete(gz);
            }

            var info = new FileInfo(full);
            lock (state)
            {
                // The cache entry records the expected hash, which UnpackAndVerifyAsync has just
                // confirmed, together with the file's new size and mtime.
                state.Files[f.Path] = new Cached(info.Length, info.LastWriteTimeUtc.Ticks, f.Sha256);
                // Finishing the pak records its base id and saves state at once. Other files save
                // at most every 2 seconds, and a final save follows once all downloads are done.
                if (ReferenceEquals(f, m.Pak)) state.PakBaseId = f.BaseId;
                if (ReferenceEquals(f, m.Pak) || (DateTime.UtcNow - lastSave) > TimeSpan.FromSeconds(2))
                {
                    SaveState(state);
                    lastSave = DateTime.UtcNow;
                }
            }
            // Tops done up to the file's full compressed size, whatever the last callback
            // reported.
            Interlocked.Add(ref done, f.GzSize - Interlocked.Exchange(ref last, f.GzSize));
            ReportTotal();

            void ReportProgress(long cur)
            {
                Interlocked.Add(ref done, cur - Interlocked.Exchange(ref last, cur));
                ReportTotal(false);
            }
        }

        // One gate allows at most four DownloadFileAsync calls at once.
        using var gate = new SemaphoreSlim(4); // не більше 4 одночасних завантажень
        try
        {
            // Every task is created up front and the gate decides which ones run. Waiting on the
            // gate with the linked token lets queued files stop as soon as one file fails.
            await Drain(plan.Files.Select(f => Guard(async () =>
            {
                await gate.WaitAsync(linked.Token);
                try { await DownloadFileAsync(f); }
                finally { gate.Release(); }
            })));
        }
        finally
        {
            // State is saved even when a download failed, so the hashes of the files that did
            // finish are kept.
            lock (state) SaveState(state);
        }

        if (plan.PakPatches.Count > 0 && m.Pak != null)
        {
            // Filled concurrently by the patch downloads, so each Add is done under a lock on the
            // list itself.
            var downloaded = new List<(PakPatchEntry P, string Tmp)>();
            var pakPath = InstallPath(m.Pak.Path);
            using var gate2 = new SemaphoreSlim(4);
            await Drain(plan.PakPatches.Select(p => Guard(async () =>
            {
                await gate2.WaitAsync(linked.Token);
                try
                {
                    linked.Token.ThrowIfCancellationRequested();
                    var last = 0L;
                    // Patches arrive as .gz under pak/ and stay compressed in a .pgz temp file.
                    // They are decompressed and MD5-checked only in ApplyPakPatches.
                    var tmp = await DownloadAsync($"pak/{p.Name}.gz",
                        TmpNameFor(p.Name + "|" + p.Md5, ".pgz"), p.GzSize, cur =>
                        {
                            Interlocked.Add(ref done, cur - Interlocked.Exchange(ref last, cur));
                            ReportTotal(false);
                        }, linked.Token);
                    lock (downloaded) downloaded.Add((p, tmp));
                    Interlocked.Add(ref done, p.GzSize - Interlocked.Exchange(ref last, p.GzSize));
                    ReportTotal();
                }
                finally { gate2.Release(); }
            })));

            progress.Report(new UpdateProgress(Loc.T("st_patching"), 1));
            // All downloaded patches go into the pak in one journaled pass. This step is reached
            // only when every patch download succeeded, because Drain throws otherwise.
            await Task.Run(() => ApplyPakPatches(pakPath, PakJournal.PathFor(StateDir, pakPath), downloaded), ct);
            downloaded.ForEach(d => File.Delete(d.Tmp));

            var fi = new FileInfo(pakPath);
            // Records the patched pak's size and mtime, with the marker value "patched" in place
            // of a hash.
            state.Files[m.Pak.Path] = new Cached(fi.Length, fi.LastWriteTimeUtc.Ticks, "patched");
            SaveState(state);
        }

        // партії контенту в порядку Order: .gz → перевірка SHA-256 → запис у game_pak з позначкою партії
        if (plan.ContentBatches.Count > 0 && m.Pak != null)
        {
            var pakPath = InstallPath(m.Pak.Path);
            var journalPath = PakJournal.PathFor(StateDir, pakPath);
            // Batches run strictly one after another by Order, since each one writes into the same
            // pak.
            foreach (var b in plan.ContentBatches.OrderBy(b => b.Order))
            {
                linked.Token.ThrowIfCancellationRequested();
                var last = 0L;
                // The temp name includes both the batch id and its SHA-256, so a partial .cgz for
                // the same batch resumes on the next attempt.
                var gz = await DownloadAsync(b.Path,
                    TmpNameFor("batch|" + b.Id + "|" + b.Sha256, ".cgz"), b.GzSize,
                    cur =>
                    {
                        Interlocked.Add(ref done, cur - Interlocked.Exchange(ref last, cur));
                        ReportTotal(false);
                    }, linked.Token);
                Interlocked.Add(ref done, b.GzSize - Interlocked.Exchange(ref last, b.GzSize));
                ReportTotal();

                // The hash is checked on the compressed file as downloaded, before anything is
                // decompressed.
                if (!await Sha256MatchesAsync(gz, b.Sha256, linked.Token))
                {
                    // пошкоджений файл видаляємо — наступна спроба завантажить його заново
                    try { File.Delete(gz); } catch { }
                    Log.Write($"партія {b.Id}: SHA-256 .gz не збігся — tmp видалено, повтор наступного разу");
                    throw new InvalidDataException($"content batch {b.Id}");
                }

                progress.Report(new UpdateProgress(Loc.F("st_patching_batch", b.Title ?? b.Id), 1));
                // .gz розпаковується в тимчасовий пак, з якого файли переносяться в game_pak
                var batchPak = Path.Combine(TmpDir, TmpNameFor("batch|" + b.Id + "|" + b.Sha256, ".cpak"));
                try
                {
                    // Decompression goes to a temp pak that is deleted in every case. The .gz is
                    // deleted only after a successful apply, so a failed apply can be retried from
                    // the file already downloaded.
                    await Task.Run(() => DecompressTo(gz, batchPak), linked.Token);
                    await Task.Run(() => ApplyContentBatch(pakPath, journalPath, batchPak, b.Id), linked.Token);
                }
                finally { try { File.Delete(batchPak); } catch { } }
                File.Delete(gz);

                // Each batch is marked applied and saved as soon as it is written, so a failure in
                // a later batch does not make the earlier ones run again.
                lock (state)
                {
                    state.AppliedBatches.Add(b.Id);
                    var fi = new FileInfo(pakPath);
                    state.Files[m.Pak.Path] = new Cached(fi.Length, fi.LastWriteTimeUtc.Ticks, "patched");
                    SaveState(state);
                }
                Log.Write($"партія {b.Id}: застосовано ({b.Files} файлів)");
            }
        }
    }

    // переносить у game_pak файли партії, що відсутні або відрізняються, і ставить позначку партії
    private static void ApplyContentBatch(string pakPath, string journalPath, string batchPakPath, string id)
    {
        var batch = NgPak.Open(batchPakPath, true, false, "xl");
        // A batch pak that does not open is an IOException, which ApplyAsync lets propagate.
        if (!batch.isOpen) throw new IOException("content batch " + id);
        try
        {
            // Every change for this batch, including its marker, goes through one journaled write.
            PakJournal.WriteWithJournal(pakPath, journalPath, pak =>
            {
                foreach (var entry in batch.pakFiles.Values)
                {
                    // A file is copied unless the pak already holds one with the same size and
                    // MD5. A missing MD5 on either side forces the copy.
                    if (!pak.GetFileByName(entry.name, out var existing) || existing.size != entry.size
                        || existing.md5 == null || entry.md5 == null
                        || !existing.md5.AsSpan().SequenceEqual(entry.md5))
                    {
                        using var data = batch.ExportFileAsStream(entry);
                        if (!pak.AddFileFromStream(entry.name, data, DateTime.Now, DateTime.Now, false, out _))
                            throw new IOException(entry.name);
                    }
                }
                // The marker's content is the batch id in UTF-8. FilterAppliedByMarkers tests only
                // that the name exists.
                using var marker = new MemoryStream(Encoding.UTF8.GetBytes(id));
                pak.AddFileFromStream("game/ng/batches/" + id, marker, DateTime.Now, DateTime.Now, false, out _);
            });
        }
        finally
        {
            // The dirty flag is cleared before closing and close errors are ignored. The caller
            // deletes the temp pak afterwards either way.
            batch.isDirty = false;
            try { batch.ClosePak(); } catch { }
        }
    }

    /// <summary>
    /// Plain gzip decompression into a newly created file, replacing any earlier partial output. No
    /// hash is checked here; the caller checked the .gz before calling.
    /// </summary>
    private static void DecompressTo(string gzFile, string target)
    {
        using var src = new GZipStream(File.OpenRead(gzFile), CompressionMode.Decompress);
        using var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        src.CopyTo(dst);
    }

    /// <summary>
    /// Compares the lowercase hex digest with the expected string, ignoring case. An empty expected
    /// value can never match a 64-character digest.
    /// </summary>
    private static async Task<bool> Sha256MatchesAsync(string file, string expected, CancellationToken ct)
    {
        await using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
            FileOptions.Asynchronous);
        var h = Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
        return string.Equals(h, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each patch is decompressed fully into memory, checked against its manifest MD5, then added
    /// to the pak under its name. The first mismatch deletes that temp file and throws out of the
    /// journaled write, leaving the remaining patches unapplied.
    /// </summary>
    private static void ApplyPakPatches(string pakPath, string journalPath, List<(PakPatchEntry P, string Tmp)> patches)
    {
        PakJournal.WriteWithJournal(pakPath, journalPath, pak =>
        {
            foreach (var (p, tmp) in patches)
            {
                using var ms = new MemoryStream();
                using (var src = new GZipStream(File.OpenRead(tmp), CompressionMode.Decompress))
                    src.CopyTo(ms);
                var md5 = Convert.ToHexStringLower(MD5.HashData(ms.ToArray()));
                if (md5 != p.Md5)
                {
                    try { File.Delete(tmp); } catch { }
                    Log.Write($"{p.Name}: MD5 не збігся ({md5} ≠ {p.Md5}) — tmp видалено");
                    throw new InvalidDataException(p.Name);
                }
                // The MD5 pass left the stream at its end, so it is rewound before the pak reads
                // it.
                ms.Position = 0;
                if (!pak.AddFileFromStream(p.Name, ms, DateTime.Now, DateTime.Now, false, out _))
                    throw new IOException(p.Name);
            }
        });
    }

    /// <summary>
    /// Downloads the archive into the temp folder while ExtractTarZst reads the same file as it
    /// grows. The download's continuation marks TailSource completed or failed. A download that
    /// restarts from zero raises RestartedException inside extraction, and extraction is retried up
    /// to three times. Failures delete the temp file; success records the archive hash in state and
    /// requires the game executable to exist.
    /// </summary>
    private async Task ApplyArchiveAsync(ArchiveEntry a, State state, Action<long> report, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(TmpDir);
        // The temp name comes from the archive hash, so a partial download left by an earlier run
        // for the same archive is resumed.
        var tmpName = TmpNameFor("archive|" + a.Sha256, ".tzst");
        var tmp = Path.Combine(TmpDir, tmpName);
        var skip = File.Exists(tmp) ? new FileInfo(tmp).Length : 0L;
        // A temp file larger than the archive cannot be a prefix of it, so it is discarded.
        if (skip > a.Size) { File.Delete(tmp); skip = 0; }

        // Cancelling this source stops both the download and the extraction without cancelling the
        // caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var src = new TailSource(a.Size);
        Task download;
        // The file is already complete, so extraction reads it without any download running.
        if (skip == a.Size)
        {
            src.Complete();
            download = Task.CompletedTask;
            Log.Write($"архів: уже завантажено ({FormatSize(a.Size)}) — розпаковую");
        }
        else
        {
            Log.Write($"архів: завантаження з {FormatSize(skip)} і розпакування паралельно");
            // onRestart lets DownloadAsync tell the extractor that the file was truncated and is
            // being written again from zero.
            download = DownloadAsync(a.Path, tmpName, a.Size, report, linked.Token,
                onRestart: src.Restart, maxFailures: 6)
                .ContinueWith(t =>
                {
                    // ExecuteSynchronously sets the flag on the thread that completed the
                    // download, so a waiting TailStream sees it on its next poll.
                    if (t.IsCompletedSuccessfully) src.Complete();
                    else src.Fail(t.Exception?.GetBaseException() ?? (ct.IsCancellationRequested ? new OperationCanceledException(ct) : new IOException("download")));
                }, TaskContinuationOptions.ExecuteSynchronously);
        }

        string? sha = null;
        Exception? failure = null;
        // завантаження почалося з нуля — розпаковуємо заново, не більше 3 спроб
        for (var restarts = 0; restarts < 3; restarts++)
        {
            try
            {
                // A fresh attempt opens a new TailStream at position 0, so after a restart the
                // archive is read again from its start.
                sha = await Task.Run(() => ExtractTarZst(tmp, _installDir, a, src, progress, linked.Token), linked.Token);
                break;
            }
            catch (TailSource.RestartedException)
            {
                Log.Write("архів: завантаження почалось з нуля — перезапускаю розпакування");
                // Only the flag is cleared; the download keeps running in the background.
                src.ClearRestart();
            }
            catch (Exception e) { failure = e; break; }
        }
        // Three restarts without a successful extraction end with this error.
        if (sha is null && failure is null)
            failure = new IOException("archive: restarted too many times");

        // After a failure the parallel download is stopped before it is awaited.
        if (failure != null) linked.Cancel(); // зупиняємо паралельне завантаження
        // The download is awaited even after a successful extraction, so its errors are not lost.
        // A download error is kept only when extraction had not already failed.
        try { await download; } catch (Exception de) { failure ??= de; }
        if (failure != null)
        {
            // Cancellation by the caller propagates unchanged.
            if (failure is OperationCanceledException && ct.IsCancellationRequested) throw failure;
            // якщо впало завантаження — показуємо мережеву помилку, а не її наслідок у розпакуванні
            if (src.Error is { } netError && failure is not InvalidDataException) throw netError;
            Log.Write($"архів: розпакування зірвалось ({failure.GetType().Name}: {failure.Message}) — tmp видалено, завантаження повториться");
            TryDelete(tmp);
            // Any other failure becomes an InvalidDataException with a localized message, with the
            // cause kept as the inner exception.
            throw new InvalidDataException(Loc.T("st_archive_bad"), failure);
        }

        // SHA-256 рахується під час читання архіву; при розбіжності видаляємо tmp і exe,
        // щоб наступний запуск почав заново
        if (!string.IsNullOrWhiteSpace(a.Sha256)
            && !string.Equals(sha, a.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log.Write($"архів: SHA-256 не збігся ({sha} ≠ {a.Sha256}) — tmp і exe видалено, завантаження повториться");
            TryDelete(tmp);
            TryDelete(GameExe);
            throw new InvalidDataException(Loc.T("st_archive_bad"));
        }

        // The temp archive is removed once extraction and the hash check have both succeeded.
        TryDelete(tmp);
        lock (state)
        {
            state.ArchiveSha256 = a.Sha256;
            SaveState(state);
        }
        Log.Write($"архів: розпаковано в {_installDir}, exe {(File.Exists(GameExe) ? "є" : "НЕ ЗНАЙДЕНО")}");
        // A complete, hash-verified archive that still did not supply the executable is treated as
        // a failure.
        if (!File.Exists(GameExe))
            throw new FileNotFoundException($"archive: {ServerParams.GameExe}");
    }

    /// <summary>
    /// Deletion errors are logged and swallowed, so cleanup never replaces the exception that led
    /// to it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) { Log.Write($"архів: не вдалося видалити {Path.GetFileName(path)} — {e.GetType().Name}"); }
    }

    // розпаковує tar.zst, який ще докачується; повертає SHA-256 архіву
    internal static string ExtractTarZst(string archive, string targetDir, ArchiveEntry a,
        TailSource tail, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // The trailing separator keeps a sibling folder with the same name prefix from passing the
        // containment check below.
        var target = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(target);
        // hadFiles is true when anything besides .ng is already present. Only then are existing
        // files compared with archive entries, so a clean folder skips those lookups.
        var hadFiles = Directory.EnumerateFileSystemEntries(target).Any(p => !Path.GetFileName(p).Equals(".ng", StringComparison.OrdinalIgnoreCase));

        // Waits for the download to create the file, stopping on a download failure, a restart or
        // cancellation.
        while (!File.Exists(archive))
        {
            tail.ThrowIfFailed();
            ct.ThrowIfCancellationRequested();
            Thread.Sleep(200);
        }
        // Zstd decompression reads through TailStream, which blocks until more downloaded bytes
        // are on disk.
        using var src = new TailStream(archive, tail, ct);
        using var zst = new ZstdSharp.DecompressionStream(src, 1 << 20, true, true);
        // A window log of 30 allows frames with windows of up to 1 GiB. A failure to set it is
        // ignored and the decoder's default applies.
        try { zst.SetParameter(ZstdSharp.Unsafe.ZSTD_dParameter.ZSTD_d_windowLogMax, 30); } catch { }
        using var tar = new TarReader(zst, true);
        // Small-file threads are half the processor count, clamped to 2..6. For example, 16 cores
        // give 8, clamped to 6, and 4 cores give 2.
        using var writer = new ExtractWriter(Math.Clamp(Environment.ProcessorCount / 2, 2, 6));
        long files = 0, dirs = 0, skipped = 0;
        // Counts files left in place because an identical-looking copy already existed; these
        // still count toward the file progress.
        long kept = 0;
        var lastReport = DateTime.UtcNow;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var copyBuf = new byte[1 << 20];

        void Report(bool force = false)
        {
            if (!tail.Completed) return; // прогрес розпакування показуємо лише після завершення завантаження
            if (!force && DateTime.UtcNow - lastReport < TimeSpan.FromMilliseconds(400)) return;
            lastReport = DateTime.UtcNow;
            var pos = src.Position;
            var fileProgress = a.Files > 0 ? $"{files + kept:N0} / {a.Files:N0}" : $"{files + kept:N0}";
            progress.Report(new UpdateProgress(Loc.F("st_archive_extract", FormatSize(pos), FormatSize(a.Size), fileProgress),
                (double)pos / Math.Max(1, a.Size)));
        }

        TarEntry? e;
        while ((e = tar.GetNextEntry()) is not null)
        {
            ct.ThrowIfCancellationRequested();
            writer.ThrowIfFailed();

            // шляхи в архіві відносні, можливо з префіксом "./"
            var rel = e.Name.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            // For example, "./bin/game" first becomes "." plus a separator plus "bin/game" and
            // then, after the prefix is cut, "bin/game".
            if (rel.StartsWith("." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) rel = rel.Substring(2);
            if (rel.Length == 0 || rel == ".") continue;

            // Entries that resolve outside the target are skipped and counted; "../x", for
            // example, resolves above the install folder.
            var dest = Path.GetFullPath(Path.Combine(target, rel));
            if (!dest.StartsWith(target, StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                Log.Write("архів: запис поза текою гри пропущено: " + e.Name);
                continue;
            }

            switch (e.EntryType)
            {
                case TarEntryType.Directory:
                    // Creates the directory once; later entries for the same path are skipped by
                    // the writer's set of known directories.
                    writer.EnsureDir(dest);
                    dirs++;
                    break;
                case TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile:
                {
                    var mtime = e.ModificationTime.UtcDateTime;
                    if (hadFiles)
                    {
                        // у непорожній теці файл того ж розміру з mtime у межах 2 с вважаємо вже наявним
                        var existing = new FileInfo(dest);
                        if (existing.Exists && existing.Length == e.Length
                            && Math.Abs((existing.LastWriteTimeUtc - mtime).TotalSeconds) < 2)
                        {
                            kept++;
                            Report();
                            break;
                        }
                    }
                    var data = e.DataStream;
                    var n = e.Length;
                    // Entries up to SmallMax (2 MiB) are read fully into a pooled buffer and
                    // handed to the parallel small-file writers. Larger ones are streamed in 1 MiB
                    // chunks to the single large-file writer.
                    if (n <= ExtractWriter.SmallMax)
                    {
                        var len = (int)n;
                        // At least one byte is rented, so a zero-length entry still gets a buffer
                        // for the writer to return.
                        var buf = ArrayPool<byte>.Shared.Rent(Math.Max(1, len));
                        int read = 0;
                        while (read < len && data is not null)
                        {
                            int r = data.Read(buf, read, len - read);
                            if (r <= 0) break;
                            read += r;
                        }
                        // On a short read the buffer is returned here. Otherwise ownership passes
                        // to the writer, which returns it after writing.
                        if (read != len)
                        {
                            ArrayPool<byte>.Shared.Return(buf);
                            throw new InvalidDataException($"archive: short entry {e.Name} ({read}/{len})");
                        }
                        writer.WriteSmall(dest, buf, len, mtime);
                    }
                    else
                    {
                        writer.BeginLarge(dest, n, mtime);
                        var remaining = n;
                        while (remaining > 0 && data is not null)
                        {
                            int want = (int)Math.Min(copyBuf.Length, remaining);
                            int r = data.Read(copyBuf, 0, want);
                            if (r <= 0) break;
                            writer.WriteLarge(copyBuf, r);
                            remaining -= r;
                        }
                        // A large entry that ends early fails the whole extraction, since the tar
                        // stream cannot be realigned.
                        if (remaining != 0) throw new InvalidDataException("archive: short entry " + e.Name);
                        writer.EndLarge();
                    }
                    files++;
                    Report();
                    break;
                }
                default:
                    skipped++; // інші типи записів (посилання тощо) пропускаються
                    break;
            }
        }

        // Complete waits for every writer thread and rethrows any write error before the hash is
        // taken.
        writer.Complete();
        // дочитуємо решту потоку, щоб SHA-256 охопив увесь архів
        var drain = new byte[1 << 16];
        while (zst.Read(drain, 0, drain.Length) > 0) { }
        // Then reads the bytes the decompressor left unread in the file, up to the expected size,
        // so they are included in the hash too.
        while (src.Read(drain, 0, drain.Length) > 0) { }
        Report(true);

        var sha = src.Sha256Hex();
        Log.Write($"архів: файлів {files:N0} (вже було {kept:N0}), тек {dirs:N0}, пропущено {skipped}, {FormatSize(src.Position)} за {sw.Elapsed:h\\:mm\\:ss}, sha256 {sha[..16]}…");
        return sha;
    }

    // завантаження з докачуванням через Range; maxFailures помилок поспіль без прогресу — виняток
    private async Task<string> DownloadAsync(string rel, string tmpName, long expected, Action<long> report,
        CancellationToken ct, Action? onRestart = null, int maxFailures = 6)
    {
        var tmp = Path.Combine(TmpDir, tmpName);
        // Absolute http(s) URLs, such as CDN paths, are used as given. Anything else is resolved
        // through Config.
        var url = rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                  || rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? rel
            : Config.DownloadUrl(rel);
        int failures = 0;
        // Each pass resumes from the temp file's current length and returns as soon as that length
        // equals the expected size.
        while (true)
        {
            long got = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            if (got == expected) return tmp; // уже завантажено
            // A file longer than expected cannot be resumed, so it is deleted and onRestart tells
            // a concurrent reader.
            if (got > expected)
            {
                File.Delete(tmp);
                got = 0;
                onRestart?.Invoke();
            }
            // The position at the start of this attempt, used below to tell whether the attempt
            // made any progress.
            long lastLogged = got;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // A Range header of bytes=got- asks only for the part not yet on disk.
                if (got > 0) req.Headers.Range = new RangeHeaderValue(got, null);
                using var resp = await Api.Download.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // A full 200 response to a ranged request means the whole body is coming, so the
                // file is recreated instead of appended to.
                if (got > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    // сервер проігнорував Range — файл пишеться з нуля
                    got = 0;
                    lastLogged = 0;
                    onRestart?.Invoke();
                }
                await using var net = await resp.Content.ReadAsStreamAsync(ct);
                // FileShare.Read lets the extractor's TailStream read the file while it is being
                // written.
                await using var fs = new FileStream(tmp, got > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
                var buf = new byte[1 << 20];
                // 30 с без жодного байта — з'єднання вважається зависшим, далі повтор із докачуванням
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                while (true)
                {
                    // The timer is set again before each read, so only a stall of 30 seconds trips
                    // it. The write itself uses the caller's token, not this one.
                    cts.CancelAfter(TimeSpan.FromSeconds(30));
                    var n = await net.ReadAsync(buf, cts.Token);
                    if (n <= 0) break;
                    await fs.WriteAsync(buf, 0, n, ct);
                    got += n;
                    report(got);
                }
                if (got == expected) return tmp;
                Log.Write($"{rel}: з'єднання закрилося на {got}/{expected}, докачую");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) // мережеві помилки — повтор із затримкою; прогрес скидає лічильник
            {
                // Any bytes gained in this attempt reset the count, so only attempts with no
                // progress add up; with maxFailures 6, the sixth such attempt in a row rethrows. A
                // 30-second stall lands here as a cancellation not caused by ct, so it is retried.
                if (got > lastLogged) failures = 0;
                if (++failures >= maxFailures) throw;
                Log.Write($"{rel}: {e.GetType().Name} на {got}/{expected}, повтор {failures}");
                // The delay grows by 3 seconds per failure and is capped at 30: failures 1 to 5
                // wait 3, 6, 9, 12 and 15 seconds.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 3 * failures)), ct);
            }
        }
    }

    // розпаковує .gz у .ngtmp, перевіряє SHA-256 і лише тоді замінює цільовий файл
    private static async Task UnpackAndVerifyAsync(string gzFile, string target, string sha256, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The .ngtmp file sits beside the target, so the final move stays inside one folder.
        var tmpTarget = target + ".ngtmp";
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        try
        {
            await using (var src = new GZipStream(File.OpenRead(gzFile), CompressionMode.Decompress))
            await using (var dst = new FileStream(tmpTarget, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20,
                             FileOptions.Asynchronous))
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
            // пошкоджений .gz не розпаковується: видаляємо і його, щоб наступний запуск завантажив заново
            File.Delete(tmpTarget);
            File.Delete(gzFile);
            throw;
        }

        // The hash covers the decompressed bytes, so it is compared with the SHA-256 of the
        // installed file, not of the .gz.
        var got = Convert.ToHexStringLower(hash.GetHashAndReset());
        // The comparison is ordinal against lowercase hex, so the expected hash must be lowercase.
        if (got != sha256)
        {
            File.Delete(tmpTarget);
            File.Delete(gzFile);
            throw new InvalidDataException(Path.GetFileName(target));
        }
        // The target is replaced only after the hash matched, so a bad download never overwrites a
        // working file.
        File.Move(tmpTarget, target, true);
    }

    /// <summary>
    /// Returns true only when SelfUpdate reports that it is restarting. Every other outcome,
    /// including no update being needed, returns false.
    /// </summary>
    public static async Task<bool> SelfUpdateAsync(Manifest m)
    {
        if (!await SelfUpdate.IsNeededAsync(m)) return false;
        var exe = await SelfUpdate.DownloadAsync(m, null, CancellationToken.None);
        var outcome = await SelfUpdate.InstallAsync(exe, false, null);
        if (outcome == SelfUpdate.Outcome.Restarting) return true;
        return false;
    }

    // файл попередньої версії прибирається при наступному запуску
    public static void CleanupOldLauncher()
    {
        try
        {
            // The previous launcher is expected beside the running executable, named with ".old"
            // appended. Errors are ignored, so the file may still be there on the next start.
            var old = Environment.ProcessPath + ".old";
            if (File.Exists(old)) File.Delete(old);
        }
        catch { }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is GB. For example, 1,610,612,736
    /// bytes gives 1.5 GB, and 1024 bytes prints "1 KB" because at most one decimal is shown.
    /// </summary>
    public static string FormatSize(double bytes)
    {
        string[] units = Loc.I.Language == "en"
            ? ["B", "KB", "MB", "GB"]
            : ["Б", "КБ", "МБ", "ГБ"];
        int i = 0;
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        return $"{bytes:0.#} {units[i]}";
    }

    /// <summary>
    /// The shape of state.json, read by LoadState and written by SaveState.
    /// </summary>
    private class State
    {
        /// <summary>
        /// Keyed by the manifest's relative path. Each value is the size, mtime and hash seen when
        /// the file was last hashed or installed.
        /// </summary>
        public Dictionary<string, Cached> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Base id of the installed pak. When it is empty, CheckAsync may adopt an existing pak
        /// instead of downloading it.
        /// </summary>
        public string? PakBaseId { get; set; }
        /// <summary>
        /// Written after a successful archive extraction.
        /// </summary>
        public string? ArchiveSha256 { get; set; }
        /// <summary>
        /// Ids of content batches already written into the pak. The set is cleared when the pak is
        /// fully replaced.
        /// </summary>
        public HashSet<string> AppliedBatches { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Mtime holds the UTC ticks of the last write. A cached hash is trusted only while both the
    /// size and the ticks still match.
    /// </summary>
    private record Cached(long Size, long Mtime, string Sha256);

    // стан завантаження архіву, яке йде паралельно з розпакуванням
    internal sealed class TailSource
    {
        /// <summary>
        /// Set once the download has finished. TailStream then treats missing data as truncation,
        /// and ExtractTarZst starts reporting extraction progress.
        /// </summary>
        public volatile bool Completed;
        /// <summary>
        /// Set when the download starts over from zero; every reader checks it and throws
        /// RestartedException.
        /// </summary>
        public volatile bool Restarted;
        private Exception? _error;

        public TailSource(long expected) => Expected = expected;

        /// <summary>
        /// The full archive size. TailStream never reads past it and reports end of stream on
        /// reaching it.
        /// </summary>
        public long Expected { get; }
        public Exception? Error => Volatile.Read(ref _error);

        public void Complete() => Completed = true;
        /// <summary>
        /// Only the first failure is kept.
        /// </summary>
        public void Fail(Exception ex) => Interlocked.CompareExchange(ref _error, ex, null);
        public void Restart() => Restarted = true;
        public void ClearRestart() => Restarted = false;

        /// <summary>
        /// Failure is checked before restart, so a failed download is reported even when it had
        /// also restarted.
        /// </summary>
        public void ThrowIfFailed()
        {
            if (Error is { } ex) throw new IOException("archive download failed: " + ex.Message, ex);
            if (Restarted) throw new RestartedException();
        }

        // завантаження почалося з нуля — розпакування треба перезапустити
        public sealed class RestartedException : IOException
        {
            public RestartedException() : base("archive download restarted") { }
        }
    }

    // читає файл, у який ще пише завантаження, і рахує SHA-256 прочитаного
    internal sealed class TailStream : Stream
    {
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _h;
        private readonly TailSource _tail;
        private readonly CancellationToken _ct;
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _pos;
        private string? _sha;

        public TailStream(string path, TailSource tail, CancellationToken ct)
        {
            // Sharing write and delete lets the downloader keep appending to the file, truncate it
            // or delete it while it is being read.
            _h = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.SequentialScan, 0);
            _tail = tail;
            _ct = ct;
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        /// <summary>
        /// Blocks until data is available. It returns bytes as soon as the file holds any beyond
        /// the current position, returns 0 only after Expected bytes, and otherwise polls every 150
        /// ms. Every returned byte is hashed in order, so once the whole file has been read the
        /// digest equals the archive's SHA-256.
        /// </summary>
        public override int Read(Span<byte> buffer)
        {
            if (buffer.Length == 0) return 0;
            int stuck = 0;
            while (true)
            {
                // прочитано весь очікуваний обсяг — кінець потоку
                if (_pos >= _tail.Expected) return 0;
                if (_tail.Restarted) throw new TailSource.RestartedException();

                // The length is capped at Expected, so bytes past the archive size are never read
                // or hashed.
                long len = Math.Min(RandomAccess.GetLength(_h), _tail.Expected);
                if (_pos < len)
                {
                    int can = (int)Math.Min(buffer.Length, len - _pos);
                    int n = RandomAccess.Read(_h, buffer[..can], _pos);
                    if (n > 0)
                    {
                        _hash.AppendData(buffer[..n]);
                        _pos += n;
                        return n;
                    }
                }

                _tail.ThrowIfFailed();
                // завантаження завершене, а даних бракує — архів обрізаний
                if (_tail.Completed && ++stuck > 20)
                    throw new IOException($"archive truncated: {len} of {_tail.Expected}");
                _ct.ThrowIfCancellationRequested();
                Thread.Sleep(150);
            }
        }

        /// <summary>
        /// Finalizes the hash once and caches the hex, so later calls return the same value.
        /// </summary>
        public string Sha256Hex() => _sha ??= Convert.ToHexStringLower(_hash.GetHashAndReset());

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Reports the expected archive size, not the bytes on disk so far.
        /// </summary>
        public override long Length => _tail.Expected;
        public override long Position { get => _pos; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _h.Dispose(); _hash.Dispose(); }
            base.Dispose(disposing);
        }
    }

    // запис розпакованих файлів у фонових потоках: дрібні — паралельно, великі — одним потоком через .ngtmp
    internal sealed class ExtractWriter : IDisposable
    {
        /// <summary>
        /// 2 &lt;&lt; 20 is 2 MiB, the threshold for the small-file path.
        /// </summary>
        public const long SmallMax = 2 << 20;

        private sealed record SmallJob(string Path, byte[] Buf, int Len, DateTime Mtime);
        /// <summary>
        /// One record type carries three messages: Begin set opens a file, Buf set writes a chunk,
        /// and End set closes and moves it. The order holds because a single thread consumes this
        /// queue.
        /// </summary>
        private sealed record LargeJob(string? Begin, long Size, byte[]? Buf, int Len, DateTime Mtime, bool End);

        /// <summary>
        /// Bounded queues: 64 small jobs and 8 large chunks. Producers block when a queue is full,
        /// which keeps pooled memory bounded at about 128 MiB and 8 MiB.
        /// </summary>
        private readonly BlockingCollection<SmallJob> _small = new(64);
        private readonly BlockingCollection<LargeJob> _large = new(8);
        private readonly List<Thread> _threads = [];
        /// <summary>
        /// Directories already created, shared by the parser thread and the writer threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _dirs = new(StringComparer.OrdinalIgnoreCase);
        private Exception? _error;
        /// <summary>
        /// Used only by the large-file thread, for the file currently being written.
        /// </summary>
        private string? _largePath;
        private DateTime _largeMtime;

        /// <summary>
        /// Starts smallThreads threads for small files plus one for large files. They are
        /// background threads, so they do not keep the process alive.
        /// </summary>
        public ExtractWriter(int smallThreads)
        {
            for (var i = 0; i < smallThreads; i++)
            {
                var t = new Thread(SmallLoop) { IsBackground = true, Name = "NG extract " + i };
                t.Start();
                _threads.Add(t);
            }
            var l = new Thread(LargeLoop) { IsBackground = true, Name = "NG extract large" };
            l.Start();
            _threads.Add(l);
        }

        public void ThrowIfFailed()
        {
            if (Volatile.Read(ref _error) is { } ex) throw new IOException("archive write failed: " + ex.Message, ex);
        }

        public void EnsureDir(string dir)
        {
            if (_dirs.TryAdd(dir, 0)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Takes ownership of buf, which must come from ArrayPool.Shared; the writer returns it
        /// once the job is done.
        /// </summary>
        public void WriteSmall(string path, byte[] buf, int len, DateTime mtime)
        {
            ThrowIfFailed();
            _small.Add(new SmallJob(path, buf, len, mtime)); // Add блокує, коли черга повна — зворотний тиск на парсер
        }

        public void BeginLarge(string path, long size, DateTime mtime)
        {
            ThrowIfFailed();
            _large.Add(new LargeJob(path, size, null, 0, mtime, false));
        }

        /// <summary>
        /// The chunk is copied into a pooled buffer because the caller reuses its own buffer for
        /// the next read.
        /// </summary>
        public void WriteLarge(byte[] chunk, int len)
        {
            ThrowIfFailed();
            var buf = ArrayPool<byte>.Shared.Rent(len);
            Buffer.BlockCopy(chunk, 0, buf, 0, len);
            _large.Add(new LargeJob(null, 0, buf, len, default, false));
        }

        public void EndLarge()
        {
            ThrowIfFailed();
            _large.Add(new LargeJob(null, 0, null, 0, default, true));
        }

        /// <summary>
        /// Closes both queues, waits for every thread to finish its backlog, then surfaces the
        /// first write error.
        /// </summary>
        public void Complete()
        {
            _small.CompleteAdding();
            _large.CompleteAdding();
            foreach (var t in _threads) t.Join();
            ThrowIfFailed();
        }

        private void Fail(Exception ex) => Interlocked.CompareExchange(ref _error, ex, null);

        private void SmallLoop()
        {
            foreach (var j in _small.GetConsumingEnumerable())
            {
                try
                {
                    // After a failure, the remaining jobs are drained without writing, so their
                    // buffers still go back to the pool and producers do not block on a full
                    // queue.
                    if (_error != null) continue;
                    EnsureDir(Path.GetDirectoryName(j.Path)!);
                    // FileMode.Create replaces any existing file. The final length is passed as
                    // the preallocation size.
                    using var h = File.OpenHandle(j.Path, FileMode.Create, FileAccess.Write, FileShare.None,
                        FileOptions.None, j.Len);
                    if (j.Len > 0) RandomAccess.Write(h, j.Buf.AsSpan(0, j.Len), 0);
                    try { File.SetLastWriteTimeUtc(h, j.Mtime); } catch { }
                }
                catch (Exception ex) { Fail(ex); }
                finally { ArrayPool<byte>.Shared.Return(j.Buf); }
            }
        }

        private void LargeLoop()
        {
            FileStream? fs = null;
            foreach (var j in _large.GetConsumingEnumerable())
            {
                try
                {
                    if (_error != null) continue;
                    if (j.Begin != null)
                    {
                        fs?.Dispose();
                        _largePath = j.Begin;
                        _largeMtime = j.Mtime;
                        EnsureDir(Path.GetDirectoryName(j.Begin)!);
                        fs = new FileStream(j.Begin + ".ngtmp", FileMode.Create, FileAccess.Write, FileShare.None,
                            1 << 20, FileOptions.SequentialScan);
                        // Preallocates the final size; errors are ignored.
                        try { fs.SetLength(j.Size); } catch { }
                    }
                    else if (j.Buf != null)
                    {
                        fs?.Write(j.Buf, 0, j.Len);
                    }
                    else if (j.End && fs != null && _largePath != null)
                    {
                        fs.Dispose();
                        fs = null;
                        try { File.SetLastWriteTimeUtc(_largePath + ".ngtmp", _largeMtime); } catch { }
                        // The file is moved into place only after all its chunks are written, so a
                        // target never sits half-written under its real name.
                        File.Move(_largePath + ".ngtmp", _largePath, overwrite: true);
                        _largePath = null;
                    }
                }
                catch (Exception ex) { Fail(ex); }
                finally
                {
                    if (j.Buf != null) ArrayPool<byte>.Shared.Return(j.Buf);
                }
            }
            fs?.Dispose();
        }

        /// <summary>
        /// Unlike Complete, this waits at most 30 seconds per thread and reports no error. After a
        /// successful Complete the joins return at once.
        /// </summary>
        public void Dispose()
        {
            _small.CompleteAdding();
            _large.CompleteAdding();
            foreach (var t in _threads) t.Join(TimeSpan.FromSeconds(30));
            _small.Dispose();
            _large.Dispose();
        }
    }

    // швидкість за останні ~5 секунд
    private class SpeedMeter
    {
        private readonly Queue<(DateTime T, long B)> _samples = new();
        public double BytesPerSecond { get; private set; }

        /// <summary>
        /// Keeps samples of the running total from the last 5 seconds, always keeping at least two
        /// when two exist. Speed is the growth from the oldest kept sample to now: 10 MB more than
        /// a sample from 4 s ago gives 2.5 MB/s. When the span is under half a second, the previous
        /// value is kept.
        /// </summary>
        public void Add(long bytes)
        {
            var now = DateTime.UtcNow;
            _samples.Enqueue((now, bytes));
            while (_samples.Count > 2 && now - _samples.Peek().T > TimeSpan.FromSeconds(5))
                _samples.Dequeue();
            var first = _samples.Peek();
            var dt = (now - first.T).TotalSeconds;
            if (dt > 0.5) BytesPerSecond = (bytes - first.B) / dt;
        }
    }
}
