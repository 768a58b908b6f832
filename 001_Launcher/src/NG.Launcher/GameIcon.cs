/*
 * Gives the game's main window the launcher's own icon. Attach loads the icon file once into two
 * shared handles, small and big, sized from the system metrics. It then starts a background thread
 * that polls the game process's main window until the process exits. Each poll reads both window
 * icons with a timed message and sends the shared handle back whenever the current one differs, so
 * an icon the game resets is put back on the next poll.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NG.Launcher;

/// <summary>
/// Ставить вікну процесу гри іконку з ресурсів лаунчера (Assets/GameIcon.ico) — диспетчер
/// завдань показує іконку вікна того процесу, якому вікно належить.
/// </summary>
public static class GameIcon
{
    /// <summary>
    /// Guards the one-time creation of the two handles, which the Attach caller and every polling
    /// thread may ask for; once created they are reused by every later Attach.
    /// </summary>
    private static readonly object Sync = new();
    private static nint _small, _big;

    /// <summary>SendMessageTimeout, не SendMessage: вікно гри може повиснути, і синхронне
    /// повідомлення повісило б і лаунчер.</summary>
    private const uint WM_GETICON = 0x007F, WM_SETICON = 0x0080;
    private const int ICON_SMALL = 0, ICON_BIG = 1;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    private const int SM_CXICON = 11, SM_CXSMICON = 49;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, nint lParam,
                                                  uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CreateIconFromResourceEx(byte[] presbits, uint dwResSize, bool fIcon,
                                                         uint dwVer, int cxDesired, int cyDesired, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public static void Attach(System.Diagnostics.Process game)
    {
        EnsureIcons(); // ресурс лаунчера вантажимо в UI-потоці
        // A background thread never keeps the launcher alive; each call gets its own thread
        // watching its own process.
        new Thread(() => Run(game)) { IsBackground = true, Name = "game-icon", Priority = ThreadPriority.BelowNormal }.Start();
    }

    /// <summary>Вікно гри з'являється не одразу, а іконку може бути скинуто — тому стежимо
    /// за головним вікном до виходу гри й ставимо іконку щоразу, як вона відрізняється.
    /// Перші 30 с — щосекунди, далі раз на 10 с.</summary>
    private static void Run(System.Diagnostics.Process game)
    {
        try
        {
            if (!EnsureIcons()) return;
            var started = DateTime.UtcNow;
            int set = 0;
            bool firstLogged = false;
            while (!GameProcess.HasExited(game))
            {
                try
                {
                    // Process caches MainWindowHandle, so Refresh is needed to see a window that
                    // appeared or changed since the last poll.
                    game.Refresh();
                    var hwnd = game.MainWindowHandle;
                    if (hwnd != IntPtr.Zero)
                    {
                        bool wasSet = false;
                        // A failed or timed-out WM_GETICON reads as 0, which differs from the
                        // handle, so the set is tried anyway.
                        if (Get(hwnd, ICON_BIG) != _big) { Set(hwnd, ICON_BIG, _big); wasSet = true; }
                        if (Get(hwnd, ICON_SMALL) != _small) { Set(hwnd, ICON_SMALL, _small); wasSet = true; }
                        if (wasSet)
                        {
                            set++;
                            // Logs the first set, then only every 20th (sets 20, 40, ...), so a
                            // game that keeps resetting its icon doesn't log every poll.
                            if (!firstLogged || set % 20 == 0)
                            {
                                Log.Write($"іконка вікна гри: встановлено (hwnd=0x{hwnd.ToInt64():X}, раз {set})");
                                firstLogged = true;
                            }
                        }
                    }
                }
                catch (InvalidOperationException) { break; }
                catch (Exception e) { Log.Write("іконка вікна гри: " + e.GetType().Name + " " + e.Message); Thread.Sleep(10_000); }
                Thread.Sleep(DateTime.UtcNow - started < TimeSpan.FromSeconds(30) ? 1000 : 10_000);
            }
        }
        catch (Exception e) { Log.Write("іконка вікна гри: " + e.GetType().Name + " " + e.Message); }
    }

    private static nint Get(nint hwnd, int which) =>
        SendMessageTimeout(hwnd, WM_GETICON, which, 0, SMTO_ABORTIFHUNG, 1000, out var r) != 0 ? r : 0;
    private static void Set(nint hwnd, int which, nint icon) =>
        SendMessageTimeout(hwnd, WM_SETICON, which, icon, SMTO_ABORTIFHUNG, 1000, out _);

    private static bool EnsureIcons()
    {
        lock (Sync)
        {
            // Both handles nonzero means an earlier call succeeded; if either is 0, the whole load
            // runs again.
            if (_small != 0 && _big != 0) return true;
            try
            {
                var info = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/GameIcon.ico"));
                if (info is null)
                    { Log.Write("іконка вікна гри: ресурс GameIcon.ico не знайдено"); return false; }
                byte[] ico;
                using (var ms = new MemoryStream()) { info.Stream.CopyTo(ms); ico = ms.ToArray(); }
                // Floors of 16 and 32 pixels keep a zero metric from producing an unusable size.
                int small = Math.Max(16, GetSystemMetrics(SM_CXSMICON));
                int big = Math.Max(32, GetSystemMetrics(SM_CXICON));
                _small = FromIco(ico, small); // найближчий за розміром кадр
                _big = FromIco(ico, big);
                if (_small == 0 || _big == 0)
                    { Log.Write($"іконка вікна гри: не вдалося створити іконки ({Marshal.GetLastWin32Error()})"); return false; }
                return true;
            }
            catch (Exception e) { Log.Write("іконка вікна гри: " + e.GetType().Name + " " + e.Message); return false; }
        }
    }

    private static nint FromIco(byte[] ico, int size)
    {
        // A type word of 1 at offset 2 marks an icon file, the word at offset 4 is the frame
        // count, and the 16-byte directory entries start at offset 6.
        if (ico.Length < 6 || BitConverter.ToUInt16(ico, 2) != 1) return 0; // не .ico — без іконки
        int count = BitConverter.ToUInt16(ico, 4);
        int best = -1, bestLen = 0, bestW = 0;
        for (int i = 0; i < count; i++)
        {
            int e = 6 + i * 16;
            if (e + 16 > ico.Length) break;
            int w = ico[e] == 0 ? 256 : ico[e]; // 0 у байті кадру означає 256
            int len = BitConverter.ToInt32(ico, e + 8);
            int off = BitConverter.ToInt32(ico, e + 12);
            // The long sum keeps a large offset plus length from overflowing int; entries whose
            // data would run past the file are skipped.
            if (off < 0 || len <= 0 || (long)off + len > ico.Length) continue;
            // найменший кадр, не менший за size; якщо такого немає — найбільший із менших
            bool better = best < 0 || (w >= size && (bestW < size || w < bestW)) || (w < size && bestW < size && w > bestW);
            // With frames of 16, 32 and 48 pixels and size 20: 16 is taken first, 32 replaces it
            // as the first frame at least 20 wide, and 48 loses to the smaller 32; with size 64
            // the largest, 48, wins.
            if (better) { best = off; bestLen = len; bestW = w; }
        }
        if (best < 0) return 0;
        var data = new byte[bestLen];
        Buffer.BlockCopy(ico, best, data, 0, bestLen);
        // Only the chosen frame's bytes are passed, and an icon of size by size pixels is
        // requested from them.
        return CreateIconFromResourceEx(data, (uint)bestLen, true, 0x00030000, size, size, 0);
    }
}
