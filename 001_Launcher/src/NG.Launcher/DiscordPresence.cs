using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace NG.Launcher;

/// <summary>
/// Активність у Discord через локальний IPC-протокол (\\.\pipe\discord-ipc-N): поки гра працює, Discord
/// показує «NG MMORPG» з часом від її старту. Якщо лаунчер закривається під час гри, активність тримає
/// його фоновий процес.
/// </summary>
public static class DiscordPresence
{
    public const string HelperArg = "--discord-presence";
    private const string HelperMutexName = @"Local\NGLauncher.DiscordPresence";
    private const string HelperStopName = @"Local\NGLauncher.DiscordPresence.Stop";

    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BeatEvery = TimeSpan.FromSeconds(60);
    private static readonly object StateLock = new();
    private static readonly AutoResetEvent Wake = new(false);

    // Єдиний фоновий потік: значення стану читаються на момент відправлення.
    private static NamedPipeClientStream? _pipe;
    private static Thread? _loop;
    private static volatile bool _active;
    private static volatile bool _clearOnStop = true;
    private static int _generation;
    private static DateTime _startedUtc;
    private static volatile int _gamePid;        // 0 — pid гри ще не відомий
    private static int _handedOff;               // 1 — фоновий процес уже взяв активність на себе (закриття лаунчера)
    private static PresenceText? _detail;

    /// <summary>PID процесу, під яким відображається активність: гри або, доки він невідомий, самого
    /// лаунчера.</summary>
    private static int ActivityPid => _gamePid == 0 ? Environment.ProcessId : _gamePid;

    /// <summary>Новий стан активності; поки активність не запущено, він лише запам'ятовується.</summary>
    public static void SetDetail(PresenceText detail)
    {
        lock (StateLock)
        {
            if (Equals(_detail, detail)) return;
            _detail = detail;
            if (!_active) return;
            _generation++;
        }
        Wake.Set();
    }

    /// <summary>PID гри, для якої зараз показується активність; 0, коли активність не показується.</summary>
    public static int GamePid => _active ? _gamePid : 0;

    /// <param name="gamePid">PID запущеної гри; 0 — активність від імені лаунчера, доки pid гри не відомий.</param>
    /// <param name="startedUtc">Час старту гри; без нього — поточний час.</param>
    public static void Start(int gamePid = 0, DateTime? startedUtc = null)
    {
        if (string.IsNullOrWhiteSpace(Config.DiscordApplicationId)) return;
        lock (StateLock)
        {
            _gamePid = gamePid;
            _startedUtc = startedUtc ?? DateTime.UtcNow;
            _clearOnStop = true;
            _active = true;
            _generation++;
            if (_loop is null)
            {
                _loop = new Thread(Loop) { IsBackground = true, Name = "ng-discord-rpc" };
                _loop.Start();
            }
        }
        Wake.Set();
    }

    /// <summary>Зняти активність.</summary>
    public static void Stop()
    {
        lock (StateLock)
        {
            _detail = null;
        }
        _clearOnStop = true;
        _active = false;
        Wake.Set();
    }

    /// <summary>Фоновий цикл: підключення до Discord, надсилання активності при зміні й щохвилини,
    /// очищення після зупинки або виходу з гри.</summary>
    private static void Loop()
    {
        int sent = -1;
        var beatAt = DateTime.MinValue;
        var offline = false;
        while (true)
        {
            try
            {
                int generation;
                int gamePid;
                bool active;
                lock (StateLock) { generation = _generation; gamePid = _gamePid; active = _active; }
                if (active && gamePid != 0 && !IsAlive(gamePid))
                {
                    lock (StateLock)
                        if (_generation == generation) _active = false;   // SetDetail більше не будить сюди
                    active = false;
                }
                if (!active)
                {
                    var pipe = _pipe;
                    if (pipe is { IsConnected: true } && _clearOnStop) TrySend(1, ClearPayload(gamePid));
                    Cleanup();
                    sent = -1;
                    Wake.WaitOne();
                    continue;
                }

                if (_pipe is not { IsConnected: true })
                {
                    if (!Connect())
                    {
                        if (!offline) { Log.Write("Discord: клієнт Discord недоступний — повторюю кожні 10 с, поки гра працює"); offline = true; }
                        Wake.WaitOne(RetryEvery);
                        continue;
                    }
                    Log.Write("Discord: підключено, активність «NG MMORPG» для pid " + ActivityPid);
                    offline = false;
                    sent = -1;   // підключення нове — активність треба вислати навіть без змін
                }

                if (sent != generation || DateTime.UtcNow - beatAt > BeatEvery)
                {
                    if (SetActivity()) { sent = generation; beatAt = DateTime.UtcNow; }
                    else { Cleanup(); Wake.WaitOne(RetryEvery); continue; }
                }
                Wake.WaitOne(RetryEvery);
            }
            catch
            {
                Cleanup();
                try { Wake.WaitOne(RetryEvery); } catch { }
            }
        }
    }

    private static bool IsAlive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    private static bool Connect()
    {
        Cleanup();
        NamedPipeClientStream? pipe = null;
        for (var n = 0; n < 10; n++)
        {
            try
            {
                if (!File.Exists(@"\\.\pipe\discord-ipc-" + n)) continue;
                pipe = new NamedPipeClientStream(".", "discord-ipc-" + n, PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(800);
                break;
            }
            catch { pipe?.Dispose(); pipe = null; }
        }
        if (pipe is not { IsConnected: true })
        {
            Cleanup();
            return false;
        }
        _pipe = pipe;
        if (!TrySend(0, JsonSerializer.Serialize(new { v = 1, client_id = Config.DiscordApplicationId })) || ReadFrame() != 1)
        {
            Cleanup();
            return false;
        }
        return true;
    }

    private static bool SetActivity()
    {
        PresenceText? detail;
        DateTime startedUtc;
        lock (StateLock) { detail = _detail; startedUtc = _startedUtc; }
        var command = new
        {
            cmd = "SET_ACTIVITY",
            args = new { pid = ActivityPid, activity = PresenceFormat.Activity(detail, startedUtc) },
            nonce = Guid.NewGuid().ToString("N"),
        };
        return TrySend(1, JsonSerializer.Serialize(command)) && ReadFrame() >= 0;
    }

    private static string ClearPayload(int pid) => JsonSerializer.Serialize(new
    {
        cmd = "SET_ACTIVITY",
        args = new { pid = pid != 0 ? pid : Environment.ProcessId, activity = (object?)null },
        nonce = Guid.NewGuid().ToString("N"),
    });

    /// <summary>Відправка кадру без очікування відповіді.</summary>
    private static bool TrySend(int opcode, string json)
    {
        try
        {
            var pipe = _pipe;
            if (pipe is not { IsConnected: true }) return false;
            var payload = Encoding.UTF8.GetBytes(json);
            var frame = new byte[8 + payload.Length];
            BitConverter.GetBytes(opcode).CopyTo(frame, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 4);
            payload.CopyTo(frame, 8);
            pipe.Write(frame, 0, frame.Length);
            pipe.Flush();
            return true;
        }
        catch
        {
            Cleanup();
            return false;
        }
    }

    /// <summary>Повертає opcode отриманого кадру або -1.</summary>
    private static int ReadFrame()
    {
        try
        {
            var pipe = _pipe;
            if (pipe is not { IsConnected: true }) return -1;
            var head = new byte[8];
            if (!ReadExact(head, 8)) return -1;
            var opcode = BitConverter.ToInt32(head, 0);
            var len = BitConverter.ToInt32(head, 4);
            if (len < 0 || len > 1 << 20) { Cleanup(); return -1; }
            if (len > 0 && !ReadExact(new byte[len], len)) return -1;
            if (opcode == 2) { Cleanup(); return -1; }   // CLOSE: сервер закрив з'єднання
            return opcode;
        }
        catch
        {
            Cleanup();
            return -1;
        }
    }

    /// <summary>Читання рівно count байт з таймаутом на кожне читання: зависле з'єднання розривається
    /// замість зависання потоку.</summary>
    private static bool ReadExact(byte[] buf, int count)
    {
        var got = 0;
        while (got < count)
        {
            var n = ReadWithTimeout(buf, got, count - got);
            if (n <= 0)
            {
                Cleanup();
                return false;
            }
            got += n;
        }
        return true;
    }

    private static int ReadWithTimeout(byte[] buf, int offset, int count)
    {
        var pipe = _pipe;
        if (pipe is null) return 0;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { return pipe.ReadAsync(buf.AsMemory(offset, count), cts.Token).AsTask().GetAwaiter().GetResult(); }
        catch { Cleanup(); return 0; }
    }

    /// <summary>Від'єднує й звільняє pipe (безпечно і для з'єднаного, і для обірваного).</summary>
    private static void Cleanup()
    {
        var pipe = Interlocked.Exchange(ref _pipe, null);
        try { pipe?.Dispose(); } catch { }
    }

    /// <summary>Лаунчер закривається під час гри: передати активність фоновому процесові лаунчера, який
    /// тримає її до виходу з гри. Pid гри і час її старту передаються йому в аргументах.</summary>
    public static void HandOff()
    {
        try
        {
            var gamePid = GamePid;
            if (gamePid == 0 || string.IsNullOrWhiteSpace(Config.DiscordApplicationId) || !IsAlive(gamePid))
                return;
            if (Interlocked.Exchange(ref _handedOff, 1) != 0) return;
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
            _clearOnStop = false;           // активність перебирає фоновий процес
            _active = false;
            Cleanup();
            var startUnix = new DateTimeOffset(_startedUtc).ToUnixTimeSeconds();
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"{HelperArg} {gamePid} {startUnix}",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            };
            using var helper = Process.Start(psi);
            Log.Write($"Discord: лаунчер закривається під час гри — активність тримає фоновий процес (pid {helper?.Id ?? 0}) до виходу з гри {gamePid}");
        }
        catch (Exception ex)
        {
            try { Log.Write("Discord: фоновий процес не запущено — " + ex.GetType().Name); } catch { }
        }
    }

    /// <summary>Точка входу фонового процесу (<see cref="HelperArg"/> + pid гри + час її старту): тримає
    /// активність, поки гра не завершиться або новий лаунчер не забере активність собі.</summary>
    public static int RunHelper(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var gamePid) || gamePid <= 0) return 2;
        DateTime? startedUtc = args.Length > 1 && long.TryParse(args[1], out var unix) && unix > 0
            ? DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime
            : null;
        Mutex? mutex = null;
        var acquired = false;
        try
        {
            mutex = new Mutex(false, HelperMutexName);
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { acquired = true; }   // минулий процес упав, не відпустивши
            using var stop = OpenOrCreateStopEvent();
            try { stop?.Reset(); } catch { }   // сигнал від минулого запуску не повинен закривати цю активність
            Process game;
            try { game = Process.GetProcessById(gamePid); }
            catch { return 0; }   // гру вже закрили: активність уже не потрібна
            using (game)
            {
                Log.Write($"Discord: фоновий режим — активність «NG MMORPG» для гри pid {gamePid}");
                Start(gamePid, startedUtc);
                var stopped = false;
                while (!GameProcess.HasExited(game))
                {
                    if (stop is not null)
                    {
                        if (!stop.WaitOne(2000)) continue;
                        stopped = true;   // новий лаунчер забрав активність
                        break;
                    }
                    Thread.Sleep(2000);   // подію зупинки не створено — лише чекаємо виходу з гри
                }
                _clearOnStop = !stopped;   // гра закрилась: прибрати активність
                _active = false;
                Wake.Set();   // кадр очищення шле і pipe звільняє сам фоновий цикл — не паралельно з ним
                SpinWait.SpinUntil(() => _pipe is null, TimeSpan.FromSeconds(5));
                Cleanup();
                Log.Write("Discord: фоновий режим завершено (" + (stopped ? "активність забрав лаунчер" : "гра закрилась") + ")");
            }
            return 0;
        }
        catch { return 1; }
        finally
        {
            if (acquired) { try { mutex?.ReleaseMutex(); } catch { } }
            mutex?.Dispose();
        }
    }

    /// <summary>Під час запуску лаунчера: якщо гра вже працює, зупинити фоновий процес, що тримає
    /// активність, і далі показувати її з цього лаунчера.</summary>
    public static void AdoptRunningGame(string installDir)
    {
        if (string.IsNullOrWhiteSpace(Config.DiscordApplicationId) || GamePid != 0) return;
        try
        {
            Process? game = null;
            foreach (var p in GameExeAlias.FindRunning())
            {
                if (game is null && !GameProcess.HasExited(p) && IsOurs(p, installDir)) game = p;
                else p.Dispose();
            }
            if (game is null) return;
            using (game)
            {
                var pid = GameProcess.Id(game);
                DateTime startedUtc;
                try { startedUtc = game.StartTime.ToUniversalTime(); }   // час старту гри — лічильник не скинеться
                catch { startedUtc = DateTime.UtcNow; }
                try
                {
                    if (EventWaitHandle.TryOpenExisting(HelperStopName, out var stop))
                    {
                        using (stop)
                        {
                            stop.Set();
                            if (Mutex.TryOpenExisting(HelperMutexName, out var helperMutex))
                            {
                                using (helperMutex)
                                {
                                    // чекаємо, поки фоновий процес відпустить мутекс (не довше 5 с)
                                    try { if (helperMutex.WaitOne(TimeSpan.FromSeconds(5))) helperMutex.ReleaseMutex(); }
                                    catch (AbandonedMutexException) { try { helperMutex.ReleaseMutex(); } catch { } }
                                }
                            }
                        }
                    }
                }
                catch { }
                if (GamePid != 0) return;   // тим часом активність уже запущено
                Log.Write($"Discord: гра вже працює (pid {pid}) — тримаю активність «NG MMORPG»");
                Start(pid, startedUtc);
            }
        }
        catch (Exception ex) { Log.Write("Discord: підхоплення гри " + ex.GetType().Name); }
    }

    /// <summary>Належність процесу цій грі: клієнт гри за іменем або виконуваний файл з теки
    /// встановлення.</summary>
    private static bool IsOurs(Process p, string installDir)
    {
        try
        {
            if (string.Equals(p.ProcessName, Path.GetFileNameWithoutExtension(GameExeAlias.NgExeName),
                    StringComparison.OrdinalIgnoreCase))
                return true;
            return GameProcess.IsFromInstall(p, installDir);
        }
        catch { return false; }   // AccessDenied при читанні даних процесу — чужий процес
    }

    /// <summary>Подія зупинки фонового процесу, що тримає активність, доступна автентифікованим
    /// користувачам: новий лаунчер сигналізує її, щоб забрати активність собі.</summary>
    private static EventWaitHandle? OpenOrCreateStopEvent()
    {
        try
        {
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                AccessControlType.Allow));
            return EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, HelperStopName, out _, security);
        }
        catch
        {
            try { return new EventWaitHandle(false, EventResetMode.ManualReset, HelperStopName); }
            catch { return null; }
        }
    }
}
