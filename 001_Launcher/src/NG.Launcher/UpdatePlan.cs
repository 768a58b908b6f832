/*
 * Carries update progress to the UI and describes what an update will fetch. UiProgress merges
 * reports that arrive faster than the dispatcher runs them. UpdatePlan lists files, pak patches,
 * content batches and an optional archive, and totals their download and disk sizes.
 */
using System.Windows;
using System.Windows.Threading;

namespace NG.Launcher;

/// <summary>Передає прогрес у UI-потік без накопичення черги: поки попередній виклик не оброблено, нові значення
/// лише замінюють останнє, і обробник отримує тільки найсвіжіше.</summary>
public sealed class UiProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;
    private readonly Dispatcher _dispatcher;
    private T _latest;
    private bool _pending;
    private readonly object _sync = new();

    public UiProgress(Action<T> handler)
    {
        _handler = handler;
        // Captures the dispatcher of the constructing thread, so the object must be created on the
        // UI thread.
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    public void Report(T value)
    {
        lock (_sync)
        {
            _latest = value;
            if (_pending) return;
            _pending = true;
        }
        // BeginInvoke runs outside the lock. Report(1), Report(2) and Report(3) made before Flush
        // runs produce one Flush that passes 3.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Flush));
    }

    private void Flush()
    {
        T latest;
        lock (_sync) { latest = _latest; _pending = false; }
        // The handler runs after _pending is cleared and outside the lock, so reports made during
        // it queue a new Flush.
        _handler(latest);
    }
}

/// <summary>Стан оновлення: текст і частка виконаного.</summary>
public record UpdateProgress(string Status, double Fraction);

/// <summary>План оновлення: що завантажити і замінити.</summary>
public class UpdatePlan
{
    public List<Shared.FileEntry> Files { get; } = new();
    public List<Shared.PakPatchEntry> PakPatches { get; } = new();
    public List<Shared.ContentBatch> ContentBatches { get; } = new();
    public Shared.ArchiveEntry? Archive { get; set; }
    public bool FreshInstall { get; set; }
    public bool FullPak { get; set; }

    public long DownloadBytes => Files.Sum(f => f.GzSize) + PakPatches.Sum(p => p.GzSize) + ContentBatches.Sum(b => b.GzSize) + (Archive?.Size ?? 0);
    /// <summary>
    /// Pak patches add no disk bytes. An archive without UnpackedSize counts as twice its Size, so
    /// a Size of 100 gives 200.
    /// </summary>
    public long DiskBytes => Files.Sum(f => f.Size) + ContentBatches.Sum(b => b.Size) + (Archive == null ? 0 : Archive.UnpackedSize > 0 ? Archive.UnpackedSize : Archive.Size * 2);

    public bool IsEmpty => Files.Count == 0 && PakPatches.Count == 0 && ContentBatches.Count == 0 && Archive == null;
}
