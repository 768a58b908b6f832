/*
 * Keeps a low-level keyboard hook alive only while a game process runs and the clipboard or file
 * output is enabled, and turns a key press into a screenshot of the game window. A timer checks
 * every two seconds and starts or stops the hook thread. OnPress filters and throttles each press,
 * then moves the work to the thread pool. Shoot captures the window, encodes the frame once as a
 * DIB and a PNG, and writes the clipboard on its own STA thread and/or writes a uniquely named
 * file. Notify then plays the Shutter sound and posts a toast to the UI dispatcher. Hook and
 * process state is changed under Sync, while the press path relies on an interlocked busy flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using WinRT;

namespace SoltaNor.Launcher;

/// <summary>
/// Клавіша PrtSc, коли на передньому плані вікно гри: низькорівневий хук клавіатури
/// ставиться лише поки гра запущена. Знімок гри (GameCapture) іде в буфер обміну
/// (CF_DIB + PNG) та/або тихо у файл у Pictures, зі звуком затвора і тостом у куті гри.
/// </summary>
public static partial class PrtScShot
{
    // ---- налаштування і стан ----------------------------------------------

    private static readonly object Sync = new();
    /// <summary>
    /// Defaults until Start supplies delegates: clipboard on, file off. Both delegates are called
    /// again on each tick and each shot, so a settings change applies without a restart.
    /// </summary>
    private static Func<Options> _options = () => new Options(true, false);
    private static Func<bool> _quietToast = () => false;

    /// <summary>
    /// Null after Stop; Start reuses an existing timer through ??=, so repeated Start calls only
    /// replace the delegates and never add a second timer.
    /// </summary>
    private static System.Threading.Timer? _watch;
    /// <summary>
    /// Cached process of the running game, so later ticks only check HasExited instead of
    /// enumerating processes again.
    /// </summary>
    private static System.Diagnostics.Process? _game;
    /// <summary>
    /// Checked under the lock in Watch, so a tick already running when Stop executes cannot install
    /// the hook again.
    /// </summary>
    private static bool _stopped;

    public static string SaveDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "NG Selrovel Screenshots");

    /// <summary>Запуск: таймер кожні дві секунди перевіряє, чи ввімкнено буфер обміну або файл
    /// і чи запущена гра, та ставить або знімає хук.</summary>
    public static void Start(Func<Options> options, Func<bool> quietToast)
    {
        lock (Sync)
        {
            _options = options;
            _quietToast = quietToast;
            _stopped = false;
            _watch ??= new System.Threading.Timer(_ => Watch(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>Повна зупинка: таймер зупинено, хук знято, дескриптор процесу гри звільнено.</summary>
    public static void Stop()
    {
        lock (Sync)
        {
            _stopped = true;
            try { _watch?.Dispose(); } catch { }
            _watch = null;
            // StopHook takes the same Sync lock; Monitor locks are reentrant, so nesting it here
            // cannot deadlock.
            StopHook();
            try { _game?.Dispose(); } catch { }
            _game = null;
        }
    }

    private static void Watch()
    {
        try
        {
            // The options delegate runs outside the lock, so a slow settings read never holds up
            // Stop or StartHook.
            var opt = _options();
            lock (Sync)
            {
                if (_stopped) return;
                // Short-circuit: with both outputs off, GameRunning is not called and the hook is
                // removed.
                bool want = (opt.Clipboard || opt.SaveFile) && GameRunning();
                if (want) StartHook(); else StopHook();
            }
        }
        catch (Exception ex) { Log.Write("PrtSc: стеження — " + ex.GetType().Name); }
    }

    private static bool GameRunning()
    {
        try
        {
            if (_game != null)
            {
                if (!_game.HasExited) return true;
                _game.Dispose();
                _game = null;
            }
            // The first matching process is kept and every other Process object is disposed to
            // release its handle. With two game instances running, only the first one found is
            // tracked.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(GameCapture.ProcessName).Concat(NG.Launcher.GameExeAlias.FindRunning()))
                if (_game == null) _game = p; else p.Dispose();
            // Any exception while probing counts as "not running": the cache is cleared and the
            // hook is removed on this tick.
            return _game != null;
        }
        catch { try { _game?.Dispose(); } catch { } _game = null; return false; }
    }

    // ---- хук клавіатури ---------------------------------------------------

    private const int VkSnapshot = 0x2C;
    internal static int TriggerVk = VkSnapshot;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const int WhKeyboardLl = 13;
    private const int WmKeydown = 0x0100, WmKeyup = 0x0101, WmSyskeydown = 0x0104, WmSyskeyup = 0x0105;
    /// <summary>
    /// WM_QUIT, which StopHook posts to the hook thread's message queue.
    /// </summary>
    private const int WmQuit = 0x12;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, nint fn, nint hMod, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessageW(out MSG msg, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool PostThreadMessageW(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string name);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
        public int priv;
    }

    private static System.Threading.Thread? _hookThread;
    private static uint _hookThreadId;
    private static bool _keyHeld;
    /// <summary>
    /// 0 means idle and 1 means a capture is in flight. OnPress claims it with CompareExchange, and
    /// the worker's finally clears it.
    /// </summary>
    private static int _busy;
    /// <summary>
    /// Starts at MinValue/2 so that now - _lastPress cannot overflow on the first press. With
    /// long.MinValue itself the subtraction would wrap to a negative value, fall below 500, and the
    /// first press would be dropped.
    /// </summary>
    private static long _lastPress = long.MinValue / 2;
    /// <summary>
    /// Volatile, so any thread reading it sees the latest event. Shoot waits on the same instance
    /// it was handed.
    /// </summary>
    private static volatile System.Threading.ManualResetEventSlim? _keyUp;

    internal static void StartHook()
    {
        lock (Sync)
        {
            if (_hookThread != null) return;
            var ready = new System.Threading.ManualResetEventSlim();
            var t = new System.Threading.Thread(() => HookLoop(ready))
            { IsBackground = true, Name = "brp-prtsc-hook", Priority = System.Threading.ThreadPriority.AboveNormal };
            t.Start();
            // Waits up to 3 s for the thread to signal readiness. _hookThread is assigned even if
            // the wait times out, so later StartHook calls return early and StopHook can still
            // join the thread.
            ready.Wait(3000);
            _hookThread = t;
        }
    }

    internal static void StopHook()
    {
        lock (Sync)
        {
            var t = _hookThread;
            if (t == null) return;
            _hookThread = null;
            // If the thread never recorded its id (still 0), nothing is posted and Join simply
            // waits up to 1.5 s. The id is then reset for the next StartHook.
            if (_hookThreadId != 0) PostThreadMessageW(_hookThreadId, WmQuit, 0, 0);
            try { t.Join(1500); } catch { }
            _hookThreadId = 0;
        }
    }

    private static void OnPress()
    {
        long now = Environment.TickCount64;
        // The timestamp is set only after the busy flag is claimed, so a press rejected as busy
        // does not extend the window. Example: an accepted press at 1000 ms makes 1300 ignored,
        // and 1600 is accepted if no capture is running.
        if (now - _lastPress < 500) return; // рідко дубльоване KeyDown залежно від драйвера
        if (((GetAsyncKeyState(VK_LWIN) | GetAsyncKeyState(VK_RWIN)) & 0x8000) != 0) return; // клавіша-комбінація ⊞ — не знімок гри
        var fg = GetForegroundWindow();
        if (fg == 0) return;
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return; // попередній знімок ще йде
        _lastPress = now;
        var keyUp = new System.Threading.ManualResetEventSlim();
        _keyUp = keyUp;
        // The capture runs on the pool, so the hook callback returns at once. The Unsafe variant
        // does not flow the ExecutionContext.
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            try { Shoot(fg, keyUp); }
            catch (Exception ex) { Log.Write("PrtSc: " + ex.GetType().Name); }
            finally { Volatile.Write(ref _busy, 0); }
        }, null);
    }

    /// <summary>Знімок вікна гри (GameCapture.CaptureAsync) у буфер обміну та/або у файл у Pictures,
    /// потім звук і тост з результатом.</summary>
    internal static void Shoot(nint fg, System.Threading.ManualResetEventSlim? keyUp)
    {
        // Options are read again because they may change between the press and the capture.
        var opt = _options();
        if (!opt.Clipboard && !opt.SaveFile) return;
        // Вікно фокусу може бути елементом керування (панель/вікно D3D) — до вікна гри через GA_ROOT.
        var top = GetAncestor(fg, 3 /* GA_ROOT */);
        var game = top == 0 ? fg : top;
        // The shot is taken only when the foreground top-level window belongs to the game process
        // and is not minimized.
        if (!IsGameWindow(game) || IsIconic(game)) return;

        var sw = Stopwatch.StartNew();
        GameShot shot;
        try
        {
            // Blocks this pool thread until the capture completes; arguments are passed through as
            // they stand.
            shot = GameCapture.CaptureAsync(0, false).GetAwaiter().GetResult();
        }
        catch (GameCaptureException ex)
        {
            Log.Write("PrtSc: знімок не вдався — " + ex.Code);
            // Missing-window and minimized errors are only logged; every other capture error shows
            // a failure toast.
            if (ex.Code != "no_game_window" && ex.Code != "game_minimized")
                Notify(false, Loc.T("prtsc_failed"), gameHwnd: game);
            return;
        }
        catch (Exception ex)
        {
            Log.Write("PrtSc: знімок не вдався — " + ex.GetType().Name);
            Notify(false, Loc.T("prtsc_failed"), gameHwnd: game);
            return;
        }

        // Encoding happens before the key-up wait, so it overlaps the time the key is held.
        var (dib, png) = Encode(shot.Image);
        SupportShots.Add(shot.Image);

        // Waits up to 1.5 s for the release event, then another 150 ms, before touching the
        // clipboard. The worst case adds about 1.65 s.
        keyUp?.Wait(1500);
        Thread.Sleep(150);

        bool clip = opt.Clipboard && CopyToClipboard(dib, png);
        string? file = opt.SaveFile ? SaveFile(png) : null;
        Log.Write($"PrtSc: {shot.Image.PixelWidth}x{shot.Image.PixelHeight} via {shot.Method} " +
                  $"за {sw.ElapsedMilliseconds} мс; буфер: {(opt.Clipboard ? (clip ? "так" : "ПОМИЛКА") : "вимк.")}; " +
                  $"файл: {file ?? (opt.SaveFile ? "ПОМИЛКА" : "вимк.")}");
        // Outcome table. Clipboard failed and no file: failure toast. Clipboard failed but file
        // saved: success with a clipboard-failed subline. Clipboard ok: copied, plus a "saved
        // also" line if a file exists. File only: saved. Nothing produced (for example a file
        // write failed with the clipboard off): failure.
        if (opt.Clipboard && !clip && file == null)
            Notify(false, Loc.T("prtsc_clip_failed_no_file"), gameHwnd: game);
        else if (opt.Clipboard && !clip)
            Notify(true, Loc.T("prtsc_saved"), Loc.T("prtsc_clip_failed"), gameHwnd: game);
        else if (clip)
            Notify(true, Loc.T("prtsc_copied"), file != null ? Loc.T("prtsc_saved_also") : null, gameHwnd: game);
        else if (file != null)
            Notify(true, Loc.T("prtsc_saved"), gameHwnd: game);
        else
            Notify(false, Loc.T("prtsc_failed"), gameHwnd: game);
    }

    private static bool IsGameWindow(nint hwnd)
    {
        try
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0) return false;
            using var p = System.Diagnostics.Process.GetProcessById((int)pid);
            // Process names are compared case-insensitively, or checked through GameExeAlias. A
            // process that exits between the two calls throws, which yields false.
            return string.Equals(p.ProcessName, GameCapture.ProcessName, StringComparison.OrdinalIgnoreCase) || NG.Launcher.GameExeAlias.IsGameProcessName(p.ProcessName);
        }
        catch { return false; }
    }

    public readonly record struct Options(bool Clipboard, bool SaveFile);

    // ---- кодування ---------------------------------------------------------

    /// <summary>CF_DIB (24-біт BI_RGB, рядки знизу вгору) і PNG з того самого знімка.</summary>
    internal static (byte[] Dib, byte[] Png) Encode(BitmapSource img)
    {
        // Normalizes to Bgr32 so each source pixel is exactly 4 bytes (B, G, R, unused), which the
        // packing loop below relies on.
        var src = img.Format == System.Windows.Media.PixelFormats.Bgr32
            ? img
            : new FormatConvertedBitmap(img, System.Windows.Media.PixelFormats.Bgr32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight;

        var bgra = new byte[w * h * 4];
        src.CopyPixels(bgra, w * 4, 0);
        // 24-bit rows padded up to a multiple of 4 bytes. Example: w=3 gives 9 bytes, so stride is
        // 12.
        int stride = (w * 3 + 3) & ~3;
        var bgr = new byte[stride * h];
        for (int y = 0; y < h; y++)
        {
            // s advances 4 bytes per source pixel and d advances 3. Padding bytes at each row's
            // end stay zero.
            int s = y * w * 4, d = y * stride;
            for (int x = 0; x < w; x++, s += 4, d += 3)
            {
                bgr[d] = bgra[s]; bgr[d + 1] = bgra[s + 1]; bgr[d + 2] = bgra[s + 2];
            }
        }

        // A 40-byte BITMAPINFOHEADER followed by pixels. Its fields are header size, width,
        // height, planes, bit count, compression, image size and pixels per metre. A positive
        // height means bottom-up rows, hence the reversal below.
        var dib = new byte[40 + stride * h];
        BitConverter.TryWriteBytes(dib.AsSpan(0), 40);
        BitConverter.TryWriteBytes(dib.AsSpan(4), w);
        BitConverter.TryWriteBytes(dib.AsSpan(8), h);
        BitConverter.TryWriteBytes(dib.AsSpan(12), (short)1);
        BitConverter.TryWriteBytes(dib.AsSpan(14), (short)24);
        BitConverter.TryWriteBytes(dib.AsSpan(16), 0); // BI_RGB
        BitConverter.TryWriteBytes(dib.AsSpan(20), stride * h);
        BitConverter.TryWriteBytes(dib.AsSpan(24), 3780); // 96 DPI
        BitConverter.TryWriteBytes(dib.AsSpan(28), 3780);
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(bgr, (h - 1 - y) * stride, dib, 40 + y * stride, stride);

        // The PNG is built from the same top-down 24-bit buffer. Freeze makes the frame immutable
        // and usable from this non-UI thread.
        var frame = BitmapSource.Create(w, h, 96, 96,
            System.Windows.Media.PixelFormats.Bgr24, null, bgr, stride);
        frame.Freeze();
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(frame));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return (dib, ms.ToArray());
    }

    /// <summary>Запис у буфер обміну на окремому STA-потоці; буфер буває зайнятий іншими
    /// процесами → до 6 спроб із зростаючою паузою, загалом не довше 20 с.</summary>
    internal static bool CopyToClipboard(byte[] dib, byte[] png)
    {
        // Both values are captured by the lambda, written on the clipboard thread and read here
        // after Join.
        bool ok = false;
        string? lastErr = null;
        var t = new Thread(() =>
        {
            // Retry delays are 120, 240, ... up to 720 ms, including a sleep after the last
            // failure, for 2520 ms of sleeping in total. The 20 s Join bounds the whole loop.
            for (int attempt = 0; attempt < 6 && !ok; attempt++)
            {
                try
                {
                    var data = new System.Windows.DataObject();
                    data.SetData(System.Windows.DataFormats.Dib, new MemoryStream(dib, writable: false), autoConvert: false);
                    data.SetData("PNG", new MemoryStream(png, writable: false), autoConvert: false);
                    // copy: true asks for the data to stay on the clipboard after this application
                    // exits.
                    System.Windows.Clipboard.SetDataObject(data, copy: true);
                    ok = true;
                }
                catch (Exception ex)
                {
                    lastErr = $"{ex.GetType().Name} 0x{ex.HResult:X8}";
                    Thread.Sleep(120 * (attempt + 1));
                }
            }
        }) { IsBackground = true, Name = "brp-prtsc-clipboard" };
        // The WPF clipboard requires an STA thread.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // "timeout" is recorded only when no exception message was captured first.
        if (!t.Join(TimeSpan.FromSeconds(20)) && lastErr == null) lastErr = "timeout";
        if (!ok) Log.Write("PrtSc: буфер обміну недоступний — " + lastErr);
        return ok;
    }

    private static string? SaveFile(byte[] png)
    {
        try
        {
            var dir = SaveDir;
            Directory.CreateDirectory(dir);
            // Local time to the second. Shots within the same second get _2, _3 and so on.
            // CreateNew throws rather than overwrite a file that appears between the check and the
            // open; the catch then returns null.
            string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string path = Path.Combine(dir, $"ObroLin_{stamp}.png");
            for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"ObroLin_{stamp}_{i}.png");
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                fs.Write(png, 0, png.Length);
            // Only the file name is returned; the caller uses non-null as success and puts the
            // name in the log.
            return Path.GetFileName(path);
        }
        catch (Exception ex) { Log.Write("PrtSc: файл не збережено — " + ex.GetType().Name); return null; }
    }

    private static void Notify(bool ok, string title, string? sub = null, nint gameHwnd = 0)
    {
        // The shutter plays before the mute check, so quiet mode still gives the sound, only
        // without the toast.
        if (ok) Shutter.Play();
        bool muted = false;
        // HRESULT 0 means the query succeeded; a failure or exception leaves the toast unmuted
        // unless _quietToast says otherwise.
        try { muted = _quietToast() || (SHQueryUserNotificationState(out var state) == 0 && state == 4 /* QUNS_PRESENTATION_MODE */); }
        catch { }
        if (muted) return; // тихо — без тосту; звук камери вже програно
        // Тост прив'язується до кута клієнтської області гри.
        var anchor = ClientRectOnScreen(gameHwnd);
        try
        {
            // With no Application.Current there is no toast. BeginInvoke does not wait, so the
            // worker finishes immediately.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                try { ShotToast.Show(title, sub, ok, anchor); }
                catch (Exception ex) { Log.Write("PrtSc: тост — " + ex.GetType().Name); }
            });
        }
        catch { }
    }

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int userNotificationState);

    /// <summary>Клієнтська область вікна у фізичних координатах екрана — для якорування тосту
    /// у куті саме гри, навіть коли вона не на основному моніторі.</summary>
    private static GameCapture.RECT? ClientRectOnScreen(nint hwnd)
    {
        // Switches to physical-pixel coordinates for this lookup; the finally restores the
        // previous state even on an early return.
        var prev = GameCapture.EnterPhysicalDpi();
        try
        {
            // A client rect starts at 0,0, so Right and Bottom are the width and height. A
            // zero-size area gives null.
            if (!GameCapture.GetClientRect(hwnd, out var cr) || cr.Right <= 0 || cr.Bottom <= 0) return null;
            var o = new GameCapture.POINT();
            if (!GameCapture.ClientToScreen(hwnd, ref o)) return null;
            // Example: client origin (1920,0) and a 1280x720 area give the rect
            // (1920,0)-(3200,720).
            return new GameCapture.RECT { Left = o.X, Top = o.Y, Right = o.X + cr.Right, Bottom = o.Y + cr.Bottom };
        }
        catch { return null; }
        finally { GameCapture.LeavePhysicalDpi(prev); }
    }
}

/// <summary>Синтезований звук затвора камери: два короткі шумові клацання,
/// WAV 22 050 Гц 16-біт моно, відтворюється з пам'яті.</summary>
internal static class Shutter
{
    /// <summary>
    /// Guards lazy building of the WAV and each playback. The buffer is built once and stays pinned
    /// for the process lifetime; the handle is never freed.
    /// </summary>
    private static readonly object Sync = new();
    private static byte[]? _wav;
    private static System.Runtime.InteropServices.GCHandle _pin; // щоб GC не рухав буфер під час SND_MEMORY

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySoundW(nint sound, nint hmod, uint flags);

    /// <summary>SND_ASYNC | SND_NODEFAULT | SND_MEMORY: буфер лишається закріпленим у пам'яті.</summary>
    public static void Play()
    {
        try
        {
            lock (Sync)
            {
                if (_wav == null)
                {
                    _wav = Build();
                    _pin = System.Runtime.InteropServices.GCHandle.Alloc(_wav, System.Runtime.InteropServices.GCHandleType.Pinned);
                }
                // PlaySoundW is called with the pinned address of the in-memory WAV and returns
                // immediately because of SND_ASYNC.
                PlaySoundW(_pin.AddrOfPinnedObject(), 0, 0x0001 | 0x0002 | 0x0004);
            }
        }
        catch { }
    }

    private static byte[] Build()
    {
        // 3528 / 22050 = 0.16 s.
        const int N = 3528; // ~160 ms у 22 050 Гц
        var s = new short[N];
        // A fixed seed, so every build produces the identical sound.
        var rnd = new Random(7);

        // Adds exponentially decaying noise from sample start, smoothed by a one-pole low-pass
        // (factor 0.45). It stops once the envelope drops below 0.001. For amp 0.30 and 9 ms that
        // happens after 9·ln(300) ≈ 51 ms, about 1132 samples.
        void Click(int start, double amp, double decayMs)
        {
            double lp = 0;
            for (int i = start; i < N; i++)
            {
                double t = (i - start) * 1000.0 / 22050.0;
                double env = amp * Math.Exp(-t / decayMs);
                if (env < 0.001) break;
                lp += (rnd.NextDouble() * 2.0 - 1.0 - lp) * 0.45;
                // Sums onto existing samples and clamps to the 16-bit range, so overlapping clicks
                // cannot wrap around.
                s[i] = (short)Math.Clamp(s[i] + lp * env * 32767, short.MinValue, short.MaxValue);
            }
        }
        Click(0, 0.30, 9);
        // Starts about 70 ms in. With amp 0.22 and 14 ms decay it fades out after about 1665
        // samples, ending near sample 3208, inside N.
        Click(1543, 0.22, 14);

        int dataBytes = N * 2;
        var w = new byte[44 + dataBytes];
        void Str(int at, string v) { for (int i = 0; i < 4; i++) w[at + i] = (byte)v[i]; }
        Str(0, "RIFF");
        // The RIFF size counts everything after this field: 36 header bytes plus the data.
        BitConverter.TryWriteBytes(w.AsSpan(4), 36 + dataBytes);
        Str(8, "WAVE"); Str(12, "fmt ");
        BitConverter.TryWriteBytes(w.AsSpan(16), 16);
        BitConverter.TryWriteBytes(w.AsSpan(20), (short)1);
        BitConverter.TryWriteBytes(w.AsSpan(22), (short)1);
        BitConverter.TryWriteBytes(w.AsSpan(24), 22050);
        // Byte rate is 22050 × 2 bytes per mono 16-bit sample, and block align is 2.
        BitConverter.TryWriteBytes(w.AsSpan(28), 44100);
        BitConverter.TryWriteBytes(w.AsSpan(32), (short)2);
        BitConverter.TryWriteBytes(w.AsSpan(34), (short)16);
        Str(36, "data");
        BitConverter.TryWriteBytes(w.AsSpan(40), dataBytes);
        // Copies the shorts' raw bytes, which on little-endian Windows hardware match WAV's
        // little-endian PCM layout.
        Buffer.BlockCopy(s, 0, w, 44, dataBytes);
        return w;
    }
}
