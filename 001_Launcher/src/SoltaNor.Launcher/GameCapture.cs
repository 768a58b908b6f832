/*
 * Finds the game's main top-level window by process, measures its client area in physical pixels,
 * and reads that area into a BGRA byte buffer. It tries Windows Graphics Capture first, then
 * PrintWindow, and copies the screen only when the game is in the foreground. A candidate is
 * rejected when a sparse sample finds it near-black. The accepted buffer becomes a frozen WPF
 * bitmap, optionally downscaled and tagged with the path that produced it. CaptureAsync runs all
 * of this on its own MTA background thread, and SavePng or EncodeJpeg can then store or shrink the
 * result.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Security.Authorization.AppCapabilityAccess;
using Windows.Foundation.Metadata;
using WinRT;
using SoftwareBitmap = Windows.Graphics.Imaging.SoftwareBitmap;
using BitmapAlphaMode = Windows.Graphics.Imaging.BitmapAlphaMode;

namespace SoltaNor.Launcher;

/// <summary>Скрін вікна гри через GraphicsCaptureItem (WGC); fallback: PrintWindow(PW_RENDERFULLCONTENT),
/// далі — знімок екрана, якщо гра на передньому плані. Кодування у PNG або JPEG з обмеженням розміру.</summary>
public static partial class GameCapture
{
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    /// <summary>
    /// Unlike most of the declarations here, IsIconic, ShowWindow, GetClientRect, ClientToScreen
    /// and GetForegroundWindow are internal, so other code in the assembly can use them together
    /// with FindGameWindow and the DPI helpers.
    /// </summary>
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(nint hwnd, int cmd);

    // ── виявлення вікна гри (зокрема згорнутого) ────────────────
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT wp);
    [DllImport("user32.dll")] internal static extern bool GetClientRect(nint hwnd, out RECT r);
    [DllImport("user32.dll")] internal static extern bool ClientToScreen(nint hwnd, ref POINT p);
    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint ctx);   // вимір у ФІЗИЧНИХ пікселях

    // ── GDI fallback (PrintWindow) ────────────────────────────────────────────────────
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(nint hdc, int w, int h);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
    /// <summary>
    /// The pixel buffer is passed as a plain byte array, and the header is passed by ref, so
    /// GdiCapture must size the array to w*h*4 before the call.
    /// </summary>
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint hdc, nint bmp, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bi, uint usage);
    /// <summary>
    /// The out parameter is typed as RECT, which suits only attributes that return a rectangle;
    /// CaptureWgc reads the frame bounds through it.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out RECT value, int size);

    // ── хост & COM-активація WinRT із .NET ────────────────────────────────────────────────
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint coInit);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string src, int length, out nint hstring);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint hstring);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(nint classId, ref Guid iid, out nint factory);
    /// <summary>
    /// Besides the device, this returns the feature level and an immediate context; CreateDevice
    /// discards the level and releases the context.
    /// </summary>
    [DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels, uint numLevels, uint sdkVersion, out nint device, out int featureLevel, out nint context);
    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    private static readonly Guid IID_IGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IID_IGraphicsCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    /// <summary>
    /// CreateDevice queries the D3D11 device for this interface so it can wrap the device for
    /// WinRT.
    /// </summary>
    private static readonly Guid IID_IDXGIDevice = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");

    /// <summary>
    /// Sequential layout with these exact field types keeps Marshal.SizeOf equal to the native
    /// header size, which GdiCapture writes into biSize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    /// <summary>Процес гри (ім'я без .exe).</summary>
    internal static string ProcessName => "KingdomCome";

    /// <summary>Гра запущена (без WGC/бітмапів — дешево для частої перевірки).</summary>
    public static bool IsGameRunning()
    {
        // Any failure while listing processes counts as "not running" rather than surfacing to the
        // caller.
        try
        {
            var ps = Process.GetProcessesByName(ProcessName);
            // Each Process handle is disposed at once; the array length is still valid afterwards
            // for the count.
            foreach (var p in ps) p.Dispose();
            return ps.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>Захопити вікно гри. <paramref name="maxWidth"/> — даунскейл (0 = повний розмір).
    /// Захоплення виконується в окремому MTA-потоці, не на UI-потоці (WPF = STA).</summary>
    public static Task<GameShot> CaptureAsync(int maxWidth, bool restoreMinimized = false)
    {
        // Continuations run asynchronously, so an awaiting caller is never resumed inline on the
        // capture thread inside SetResult or SetException.
        var tcs = new TaskCompletionSource<GameShot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var th = new Thread(() =>
        {
            // The HRESULT is ignored; COM is initialised before any WinRT or D3D call on this
            // thread.
            CoInitializeEx(nint.Zero, 0); // COINIT_MULTITHREADED — цей потік у MTA
            try { tcs.SetResult(Capture(maxWidth, restoreMinimized)); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true, Name = "ng-capture" };
        // The apartment must be set before Start; setting it on a started thread throws.
        th.SetApartmentState(ApartmentState.MTA);
        th.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Works in a fixed order: switch the thread to physical-pixel DPI, locate the window,
    /// optionally restore it, measure, capture with fallbacks, then wrap the buffer. Each failure
    /// surfaces as a GameCaptureException carrying a short code.
    /// </summary>
    private static GameShot Capture(int maxWidth, bool restoreMinimized)
    {
        // DPI: BitBlt і WGC-розмір — ФІЗИЧНІ пікселі, тож вимір робимо в PerMonitorV2-контексті потоку,
        // інакше на 125–150% область читається обрізаною та зсунутою.
        var prevDpiCtx = EnterPhysicalDpi();
        // Declared outside the try so the finally block can re-minimize the same handle.
        nint hwnd = nint.Zero;
        bool restoredByUs = false;
        try
        {
            hwnd = FindGameWindow(out var minimized);
            if (hwnd == nint.Zero) throw new GameCaptureException("no_game_window");
            if (minimized)
            {
                // Without permission to restore, a minimized game is reported and the window is
                // left untouched.
                if (!restoreMinimized) throw new GameCaptureException("game_minimized");
                ShowWindow(hwnd, 4); // SW_SHOWNOACTIVATE
                restoredByUs = true;
                // The fixed one-second wait comes before the client rect is read, so every
                // restored capture costs at least that long.
                Thread.Sleep(1000);
            }
            // The client rect always starts at (0,0), so Right and Bottom are the width and height
            // used for every buffer below.
            if (!GetClientRect(hwnd, out var rect) || rect.Right <= 0 || rect.Bottom <= 0)
                throw new GameCaptureException("no_client_area");
            var origin = default(POINT);
            // Converts the client origin to screen coordinates; the WGC crop and the screen copy
            // both depend on this point.
            ClientToScreen(hwnd, ref origin);
            int w = rect.Right, h = rect.Bottom;

            byte[]? px = null;
            string src = "";
            // Any WGC failure is logged and swallowed, leaving px null and src empty so the GDI
            // paths take over.
            try { px = CaptureWgc(hwnd, origin, w, h); src = "wgc"; }
            catch (Exception ex) { Log.Write($"знімок: WGC недоступний ({ex.GetType().Name}: {ex.Message})"); }

            // The fallbacks also run when WGC did produce a buffer that samples as black.
            if (px == null || IsBlack(px, w, h))
            {
                var pw = CapturePrintWindow(hwnd, w, h);
                if (pw != null && !IsBlack(pw, w, h)) { px = pw; src = "printwindow"; }
                else if (IsForeground(hwnd))
                {   // останній рубіж: екран — але ТІЛЬКИ коли гра справді вгорі (інакше знімок отруєний)
                    // Reads whatever is on screen at the client rectangle, which is why this path
                    // is allowed only when IsForeground confirms the game is on top.
                    var sc = CaptureScreen(origin, w, h);
                    if (sc != null && !IsBlack(sc, w, h)) { px = sc; src = "screen"; }
                }
            }
            // Final gate: if no path produced a non-black buffer, the caller gets "black_frame".
            if (px == null || src.Length == 0 || IsBlack(px, w, h))
                throw new GameCaptureException("black_frame");

            // All three paths yield w*h four-byte pixels, so the stride is w*4; Bgr32 ignores the
            // fourth byte.
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, px, w * 4);
            if (maxWidth > 0 && w > maxWidth)
            {
                // Example: a 2560-pixel-wide client with maxWidth 1280 gives k = 0.5 on both axes,
                // so the aspect ratio is kept.
                double k = (double)maxWidth / w;
                bmp = new TransformedBitmap(bmp, new ScaleTransform(k, k));
            }
            // Freezing lets a bitmap built on the capture thread be used from the WPF UI thread.
            bmp.Freeze();
            // Width and height are the captured client size, not the downscaled one; the source
            // tag may read, for example, "printwindow+restored".
            return new GameShot(bmp, src + (restoredByUs ? "+restored" : ""), w, h);
        }
        finally
        {
            // Згорнути назад вікно, яке ми відновили, та повернути DPI-контекст — на кожному шляху виходу.
            if (restoredByUs) ShowWindow(hwnd, 7); // SW_SHOWMINNOACTIVE
            // Runs even when Capture throws, so the thread's DPI context is always put back.
            LeavePhysicalDpi(prevDpiCtx);
        }
    }

    /// <summary>PMv2 DPI-контекст лише для поточного потоку на час виміру/захоплення, з відновленням попереднього.</summary>
    internal static IntPtr EnterPhysicalDpi()
        => SetThreadDpiAwarenessContext(new IntPtr(-4));   // per-monitor-v2 (DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2)
    /// <summary>
    /// A zero handle means entering the DPI context failed, so there is nothing to restore.
    /// </summary>
    internal static void LeavePhysicalDpi(IntPtr old)
    { if (old != IntPtr.Zero) SetThreadDpiAwarenessContext(old); }

    /// <summary>
    /// Returns the largest visible, non-minimized window of the game processes, or, only when there
    /// is none, the largest minimized one, with minimized set to true.
    /// </summary>
    internal static nint FindGameWindow(out bool minimized)
    {
        minimized = false;
        var pids = new HashSet<uint>();
        // The process IDs from both lookups go into a set, so duplicates collapse, and each
        // Process is disposed right after its ID is taken.
        foreach (var p in Process.GetProcessesByName(ProcessName).Concat(NG.Launcher.GameExeAlias.FindRunning())) { pids.Add((uint)p.Id); p.Dispose(); }
        if (pids.Count == 0) return nint.Zero;
        nint best = nint.Zero, bestMin = nint.Zero;
        long bestArea = 0, bestMinArea = 0;
        EnumWindows((hw, _) =>
        {
            GetWindowThreadProcessId(hw, out var pid);
            // Windows from other processes, hidden windows, and windows for which GetWindow with
            // command 4 returns a handle are skipped; returning true keeps the enumeration going.
            if (!pids.Contains(pid) || !IsWindowVisible(hw) || GetWindow(hw, 4) != nint.Zero) return true;
            // GetClientRect на згорнутому вікні повертає 0, тому згорнуте міряємо за WINDOWPLACEMENT
            // і ніколи не обираємо «як найбільше вікно».
            if (IsIconic(hw))
            {
                var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
                if (GetWindowPlacement(hw, ref wp))
                {
                    // The area comes from the restored-state rectangle; for example, 1280×720
                    // gives 921600, and anything under 4096 (64×64) is ignored.
                    long ma = (long)(wp.normal.Right - wp.normal.Left) * (wp.normal.Bottom - wp.normal.Top);
                    if (ma > bestMinArea && ma >= 4096) { bestMinArea = ma; bestMin = hw; }
                }
                return true;
            }
            // The pattern only binds the product as area; a window must be at least 64 pixels in
            // each direction to compete.
            if (GetClientRect(hw, out var r) && (long)r.Right * r.Bottom is long area
                && area > bestArea && r.Right >= 64 && r.Bottom >= 64) { bestArea = area; best = hw; }
            return true;
        }, nint.Zero);
        // A visible window wins even if a minimized one is larger.
        if (best != nint.Zero) return best;       // гра відображається
        minimized = bestMin != nint.Zero;
        return bestMin;
    }

    /// <summary>
    /// Also counts as foreground when the foreground window is a child whose root is the game
    /// window.
    /// </summary>
    internal static bool IsForeground(nint hwnd)
    {
        var fg = GetForegroundWindow();
        return fg == hwnd || GetAncestor(fg, 3) == hwnd; // GA_ROOT: дочірні вікна рендерингу
    }

    /// <summary>
    /// Crops a WGC frame of the window down to exactly the w×h client area that Capture measured,
    /// returning a tightly packed BGRA buffer.
    /// </summary>
    private static byte[] CaptureWgc(nint hwnd, POINT clientOrigin, int w, int h)
    {
        // Below build 18362, or when the session type reports no support, this throws, and Capture
        // falls back to GDI.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362, 0)
            || !GraphicsCaptureSession.IsSupported())
            throw new PlatformNotSupportedException("wgc");
        var item = CreateItemForWindow(hwnd);
        using var device = CreateDevice();
        var size = item.Size;
        // item.Size може бути (0,0) після швидкої зміни стану вікна → Create(0,0) кидає виняток.
        // Не створюємо пул під невалідний size.
        if (size.Width <= 0 || size.Height <= 0)
            throw new GameCaptureException("wgc_empty");
        // Рамку захоплення можна прибрати лише з дозволом Borderless (API з 10.0.20348).
        bool borderlessAllowed = false;
        try
        {
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0)
                && ApiInformation.IsTypePresent("Windows.Graphics.Capture.GraphicsCaptureAccess"))
            {
                // The async request is blocked on synchronously on this worker thread; only an
                // explicit Allowed status lets the border be removed, and any exception leaves it
                // in place.
                var access = GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless)
                             .AsTask().GetAwaiter().GetResult();
                borderlessAllowed = access == AppCapabilityAccessStatus.Allowed;
            }
        }
        catch { }
        // A free-threaded pool with one buffer lets this thread poll frames directly, without a
        // dispatcher queue.
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, size);
        using var session = pool.CreateCaptureSession(item);
        try
        {
            // Both settings are guarded by property checks, and any failure is ignored, so capture
            // still starts on systems that lack them.
            if (ApiInformation.IsPropertyPresent(
                    "Windows.Graphics.Capture.GraphicsCaptureSession", "IsCursorCaptureEnabled"))
                session.IsCursorCaptureEnabled = false;
            if (borderlessAllowed && ApiInformation.IsPropertyPresent(
                    "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired"))
                session.IsBorderRequired = false;
        }
        catch { }
        session.StartCapture();
        Direct3D11CaptureFrame? frame = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 20 ms for up to 2.5 s, roughly 125 attempts, before giving up with
        // "wgc_timeout".
        while (frame == null && sw.ElapsedMilliseconds < 2500)
        {
            // Очікуємо реальний кадр не довше 2.5 с.
            frame = pool.TryGetNextFrame();
            if (frame == null) Thread.Sleep(20);
        }
        if (frame == null) throw new GameCaptureException("wgc_timeout");
        using (frame)
        {
            // Copies the GPU surface into a CPU-side bitmap so its bytes can be read.
            var sb = SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Premultiplied)
                                   .AsTask().GetAwaiter().GetResult();
            try
            {
                int fw = sb.PixelWidth, fh = sb.PixelHeight;
                // Assumes four bytes per pixel with no row padding, which matches the B8G8R8A8
                // pool format.
                var src = new byte[fw * fh * 4];
                sb.CopyToBuffer(src.AsBuffer());
                // Кадр WGC охоплює DWM-межі вікна (EXTENDED_FRAME_BOUNDS); клієнтську область
                // вирізаємо за її зсувом відносно цих меж в екранних координатах.
                int cw = Math.Min(frame.ContentSize.Width, fw);
                // The content size can be smaller than the surface, so the crop is limited to
                // both.
                int ch = Math.Min(frame.ContentSize.Height, fh);
                int offX = 0, offY = 0;
                if (DwmGetWindowAttribute(hwnd, 9 /*EXTENDED_FRAME_BOUNDS*/, out var ext, Marshal.SizeOf<RECT>()) == 0)
                {
                    // Example: client origin (108,131) with frame bounds starting at (100,100)
                    // gives an offset of (8,31) into the frame.
                    offX = clientOrigin.X - ext.Left;
                    offY = clientOrigin.Y - ext.Top;
                }
                // Clamping keeps the source index inside the frame even when the DWM query fails
                // or the window moved.
                offX = Math.Clamp(offX, 0, Math.Max(0, cw - 1));
                offY = Math.Clamp(offY, 0, Math.Max(0, ch - 1));
                var dst = new byte[w * h * 4];
                // If the frame is smaller than the client area, only the overlap is copied and the
                // remaining pixels of dst stay zero, that is, black.
                int copyW = Math.Min(w, cw - offX), copyH = Math.Min(h, ch - offY);
                if (copyW <= 0 || copyH <= 0) throw new GameCaptureException("wgc_empty");
                for (int y = 0; y < copyH; y++)
                    Buffer.BlockCopy(src, ((y + offY) * fw + offX) * 4, dst, y * w * 4, copyW * 4);
                return dst;
            }
            finally { sb?.Dispose(); }
        }
    }

    /// <summary>D3D11-пристрій (апаратний, інакше WARP) з BGRA-підтримкою як WinRT IDirect3DDevice.</summary>
    private static IDirect3DDevice CreateDevice()
    {
        // A hardware device is tried first; flag 0x20 is required for the BGRA surfaces WGC
        // produces.
        int hr = D3D11CreateDevice(nint.Zero, 1 /*HARDWARE*/, nint.Zero, 0x20 /*BGRA_SUPPORT*/, nint.Zero, 0, 7 /*SDK*/,
                                   out var d3d, out _, out var context);
        // WARP is tried only when the hardware attempt failed; if both fail, the next line throws.
        if (hr < 0) hr = D3D11CreateDevice(nint.Zero, 5 /*WARP*/, nint.Zero, 0x20, nint.Zero, 0, 7, out d3d, out _, out context);
        Marshal.ThrowExceptionForHR(hr);
        nint dxgi = nint.Zero, graphics = nint.Zero;
        try
        {
            var iid = IID_IDXGIDevice;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3d, in iid, out dxgi));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out graphics));
            // The finally block releases all four raw pointers on both the success and failure
            // paths; the returned WinRT object is the only thing handed out.
            return MarshalInterface<IDirect3DDevice>.FromAbi(graphics);
        }
        finally
        {
            if (graphics != nint.Zero) Marshal.Release(graphics);
            if (dxgi != nint.Zero) Marshal.Release(dxgi);
            if (context != nint.Zero) Marshal.Release(context);
            if (d3d != nint.Zero) Marshal.Release(d3d);
        }
    }

    private static byte[]? CapturePrintWindow(nint hwnd, int w, int h) =>
        GdiCapture(w, h, mem => PrintWindow(hwnd, mem, 0x3 /*PW_CLIENTONLY|PW_RENDERFULLCONTENT*/));

    /// <summary>
    /// Copies from the screen DC at the client's screen origin, so the result is whatever is drawn
    /// on top at that spot.
    /// </summary>
    private static byte[]? CaptureScreen(POINT origin, int w, int h)
    {
        var screen = GetDC(nint.Zero);
        try { return GdiCapture(w, h, mem => BitBlt(mem, 0, 0, w, h, screen, origin.X, origin.Y, 0x00CC0020 /*SRCCOPY*/)); }
        finally { ReleaseDC(nint.Zero, screen); }
    }

    /// <summary>
    /// Owns the whole lifetime of the screen DC, memory DC and bitmap; draw only renders into the
    /// memory DC and reports success.
    /// </summary>
    private static byte[]? GdiCapture(int w, int h, Func<nint, bool> draw)
    {
        var screen = GetDC(nint.Zero);
        var mem = CreateCompatibleDC(screen);
        var bmp = CreateCompatibleBitmap(screen, w, h);
        var old = SelectObject(mem, bmp);
        try
        {
            // A failed draw returns null, and the finally block still frees every GDI object.
            if (!draw(mem)) return null;
            // The bitmap is deselected from the memory DC before GetDIBits reads it.
            SelectObject(mem, old);
            var bi = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -h,   // top-down
                biPlanes = 1, biBitCount = 32, biCompression = 0
            };
            var px = new byte[w * h * 4];
            // A negative height requests top-down rows, matching the row order BitmapSource.Create
            // expects; anything short of h copied lines yields null.
            return GetDIBits(mem, bmp, 0, (uint)h, px, ref bi, 0) == h ? px : null;
        }
        finally { SelectObject(mem, old); DeleteObject(bmp); DeleteDC(mem); ReleaseDC(nint.Zero, screen); }
    }

    /// <summary>
    /// Samples a grid of at most about 64 steps per axis; for 1920×1080, strides of 30 and 16 give
    /// 64 columns by 68 rows.
    /// </summary>
    private static bool IsBlack(byte[] px, int w, int h)
    {
        // вибіркове опитування (сітка ~64×64 точок) — чорний кадр проявляється миттєво
        int strideX = Math.Max(1, w / 64), strideY = Math.Max(1, h / 64);
        for (int y = 0; y < h; y += strideY)
            for (int x = 0; x < w; x += strideX)
            {
                int o = (y * w + x) * 4;
                // A single sampled pixel with any colour channel above 10 makes the frame
                // non-black; the fourth byte is not checked.
                if (px[o] > 10 || px[o + 1] > 10 || px[o + 2] > 10) return false;
            }
        return true;
    }

    /// <summary>Зберегти знімок у PNG.</summary>
    public static void SavePng(BitmapSource bmp, string path)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // CreateNew throws if the file already exists, so an existing file is never overwritten.
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);   // не перезаписувати чужий файл
        enc.Save(fs);
    }

    /// <summary>
    /// Tries quality and scale pairs in order and returns the first encoding that fits; for
    /// example, a 900 KB result at quality 85 moves on to quality 75.
    /// </summary>
    public static byte[] EncodeJpeg(BitmapSource bmp, int maxBytes)
    {
        // сходинки: quality × downscale, доки ≤ maxBytes
        foreach (var (q, k) in new[] { (85, 1.0), (75, 1.0), (70, 0.75), (60, 0.5) })
        {
            var src = bmp;
            // Each step scales the original bitmap, not the previous step's output, so 0.5 means
            // half the source size.
            if (k < 1.0) { src = new TransformedBitmap(bmp, new ScaleTransform(k, k)); src.Freeze(); }
            var enc = new JpegBitmapEncoder { QualityLevel = q };
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            if (ms.Length <= maxBytes) return ms.ToArray();
        }
        // Even quality 60 at half size did not fit within maxBytes.
        throw new GameCaptureException("too_large");
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    internal struct POINT { public int X, Y; }
    internal struct RECT { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Field order mirrors the native struct; length must be set to its size before
    /// GetWindowPlacement, as FindGameWindow does.
    /// </summary>
    private struct WINDOWPLACEMENT { public int length, flags, showCmd; public POINT minPos, maxPos; public RECT normal; }
}
