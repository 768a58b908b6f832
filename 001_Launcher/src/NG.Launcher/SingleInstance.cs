using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace NG.Launcher;

/// <summary>
/// Один лаунчер на машину. Без цього два запуски ділять один local.ini і пишуть туди наввипередки.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// Local\ names are per logon session, so a launcher in another session does not see them.
    /// </summary>
    private const string MutexName = @"Local\NGLauncher.SingleInstance";
    private const string EventName = @"Local\NGLauncher.Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle? _activate;

    /// <summary>
    /// wait — скільки чекати звільнення mutex-а: процес, запущений задачею з правами, може ще кілька секунд
    /// застати попередній екземпляр без прав.
    /// </summary>
    public SingleInstance(TimeSpan wait)
    {
        _mutex = new Mutex(false, MutexName);
        // An abandoned mutex is still acquired by this thread, so this process counts as first.
        try { IsFirst = _mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { IsFirst = true; }

        // Only the first instance creates and listens on the event. Later starts just signal it.
        if (IsFirst)
            _activate = CreateActivateEvent();
    }

    /// <summary>
    /// Подію може сигналити будь-який автентифікований користувач: лаунчер без прав мусить розбудити екземпляр із правами.
    /// </summary>
    private static EventWaitHandle CreateActivateEvent()
    {
        try
        {
            var security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
            // AutoReset: each Set wakes the listener once. The fallback below uses default
            // security.
            return EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, EventName, out _, security);
        }
        catch
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        }
    }

    public bool IsFirst { get; }

    public void Listen(Action onActivate)
    {
        if (_activate is null) return;
        var thread = new Thread(() =>
        {
            while (true)
            {
                // Blocks until a second launch sets the event. onActivate runs on this background
                // thread.
                try { _activate.WaitOne(); }
                catch { break; } // подію закрито при виході — нитка завершується
                onActivate();
            }
        })
        { IsBackground = true, Name = "single-instance" };
        thread.Start();
    }

    /// <summary>Чи тримає вже якийсь процес mutex лаунчера.</summary>
    public static bool IsRunning()
    {
        try
        {
            // This only checks existence. The handle is closed at once and ownership is not taken.
            if (Mutex.TryOpenExisting(MutexName, out var mutex)) { mutex.Dispose(); return true; }
            return false;
        }
        catch (UnauthorizedAccessException) { return true; } // mutex є, але доступу до нього нема — його тримає лаунчер з правами
        catch { return false; }
    }

    /// <summary>Розбудити вже запущений лаунчер другим запуском (ярлик, повторний клік по exe).</summary>
    public static void SignalFirst()
    {
        try
        {
            // With no event there is no listener, and the signal is dropped.
            if (EventWaitHandle.TryOpenExisting(EventName, out var ev)) using (ev) ev.Set();
        }
        catch { }
    }

    public void Dispose()
    {
        // ReleaseMutex throws on a thread that does not own the mutex. That is ignored, and the
        // handle is still closed.
        if (IsFirst) { try { _mutex.ReleaseMutex(); } catch { } }
        _mutex.Dispose();
        _activate?.Dispose();
    }
}
