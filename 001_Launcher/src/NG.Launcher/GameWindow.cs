using System.Runtime.InteropServices;

namespace NG.Launcher;

/// <summary>Режими вікна гри й роздільності основного монітора для налаштувань.</summary>
public static class GameWindow
{
    /// <summary>Останній — запасний для невідомого значення в налаштуваннях.</summary>
    public static readonly string[] Modes = ["borderless", "window", "fullscreen", "game"];

    public sealed record Resolution(int Width, int Height)
    {
        public string Key => $"{Width}x{Height}";
        public override string ToString() => $"{Width} × {Height}";
    }

    /// <param name="WorkArea">Робоча область (без панелі завдань) у поточній роздільності.</param>
    public sealed record Display(Resolution Native, List<Resolution> Modes, Resolution WorkArea);

    /// <summary>Рамка й заголовок вікна Windows: вікно гри разом з ними має вміститися в робочу область.</summary>
    private const int FrameW = 16, FrameH = 39;

    /// <summary>Новому гравцеві — «без рамки»; на 2K/4K — «вікно» (wm_hint_4k).</summary>
    public static string DefaultModeForNewPlayer() => GetPrimary()?.Native.Height > 1440 ? "window" : "borderless";

    public static List<Resolution> WindowFits(Display d) =>
        d.Modes.Where(r => r.Width + FrameW <= d.WorkArea.Width && r.Height + FrameH <= d.WorkArea.Height).ToList();

    /// <summary>Найбільше вікно, що вміщується на екрані.</summary>
    public static Resolution AutoWindow(Display d) =>
        WindowFits(d).MaxBy(r => (long)r.Width * r.Height) ?? new(d.WorkArea.Width - FrameW, d.WorkArea.Height - FrameH);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string? device, int mode, [In, Out] byte[] devMode);
    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfoW(uint action, uint param, [In, Out] int[] rect, uint winIni);

    /// <summary>Основний монітор: рідна (найбільша) роздільність і всі 32-бітні режими від 800×600;
    /// null — не вдалося прочитати.</summary>
    public static Display? GetPrimary()
    {
        try
        {
            var modes = new HashSet<Resolution>();
            var dm = new byte[220];                                  // DEVMODEW
            BitConverter.TryWriteBytes(dm.AsSpan(68), (ushort)dm.Length);  // dmSize
            for (int i = 0; EnumDisplaySettingsW(null, i, dm); i++)
            {
                int bpp = BitConverter.ToInt32(dm, 168), w = BitConverter.ToInt32(dm, 172), h = BitConverter.ToInt32(dm, 176);
                if (bpp == 32 && w >= 800 && h >= 600) modes.Add(new(w, h));
            }
            var rect = new int[4];
            if (modes.Count == 0 || !SystemParametersInfoW(0x30 /* SPI_GETWORKAREA */, 0, rect, 0)) return null;
            var list = modes.OrderByDescending(r => r.Width).ThenByDescending(r => r.Height).ToList();
            return new(list.MaxBy(r => (long)r.Width * r.Height)!, list, new(rect[2] - rect[0], rect[3] - rect[1]));
        }
        catch (Exception e) { Log.Write("режим вікна гри: монітор " + e.GetType().Name); return null; }
    }
}
