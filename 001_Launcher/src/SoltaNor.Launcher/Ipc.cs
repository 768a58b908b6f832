using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoltaNor.Launcher;

/* Vrací verzi aplikace. */
public static class StartupInfo {
    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
}

public sealed class SingleInstance : IDisposable {
    private const string MutexName = "Local\\BririMex.SingleInstance";
    private const string EventName = "Local\\BririMex.Activate";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle? _activate;

    public bool IsFirst { get; }

    public SingleInstance(System.TimeSpan wait) {
        _mutex = new Mutex(false, MutexName);
        try { IsFirst = _mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { IsFirst = true; }
        if(IsFirst) _activate = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
    }

    public static void SignalFirst() {
        try { if(EventWaitHandle.TryOpenExisting(EventName, out var ev)) using(ev) ev.Set(); }
        catch {}
    }

    public void Listen(System.Action onActivate) {
        if(_activate is null) return;
        new Thread(() => {
            while(true) {
                try { _activate.WaitOne(); } catch { break; }
                onActivate();
            }
        }) {IsBackground = true, Name = "single-instance"}.Start();
    }

    public void Dispose() {
        if(IsFirst) { try { _mutex.ReleaseMutex(); } catch {} }
        _mutex.Dispose();
        _activate?.Dispose();
    }
}
