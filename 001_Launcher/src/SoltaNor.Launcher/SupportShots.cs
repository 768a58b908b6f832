using System.IO;
using System.Windows.Media.Imaging;

namespace SoltaNor.Launcher;

/// <summary>The latest PrtSc shots for a support ticket: JPEG files in Brand.LocalDir\shots, the last 3 kept.</summary>
public static class SupportShots
{
    internal const int Keep = 3, MaxBytes = 1_500_000;
    private static readonly object Sync = new();
    private static string Dir => Path.Combine(Brand.LocalDir, "shots");

    /// <summary>Called from a pool thread with a frozen image; never throws (the PrtSc shot goes on).</summary>
    public static void Add(BitmapSource img)
    {
        try { Save(GameCapture.EncodeJpeg(img, MaxBytes)); }
        catch (Exception ex) { Log.Write("support shots: " + ex.GetType().Name); }
    }

    /// <summary>Writes one JPEG and deletes all but the newest three.</summary>
    public static void Save(byte[] jpeg)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(Dir);
            long n = DateTime.UtcNow.Ticks;
            while (File.Exists(PathOf(n))) n++;
            File.WriteAllBytes(PathOf(n), jpeg);
            foreach (var old in Files().SkipLast(Keep)) File.Delete(old);
        }
    }

    /// <summary>Paths of the kept shots, oldest first.</summary>
    public static List<string> Recent()
    {
        lock (Sync)
        {
            try { return Files().TakeLast(Keep).ToList(); }
            catch (Exception ex) { Log.Write("support shots: " + ex.GetType().Name); return []; }
        }
    }

    private static string PathOf(long n) => Path.Combine(Dir, $"shot_{n:D19}.jpg");

    private static IEnumerable<string> Files() =>
        Directory.Exists(Dir) ? Directory.GetFiles(Dir, "shot_*.jpg").Order(StringComparer.Ordinal) : [];
}
