namespace NG.Launcher;

/// <summary>One observation of the game process: whether it exited, has a window,
/// is hung, and whether a fresh crash file appeared.</summary>
public readonly record struct GameSample(DateTime NowUtc, bool Exited, bool HasWindow, bool Hung, bool FreshCrashFile);

/// <summary>
/// Turns a series of <see cref="GameSample"/> values into a <see cref="GameHealth"/> status,
/// using grace periods before reporting a hang, a lost window or a crash.
/// </summary>
public sealed class GameWatchState
{
    public GameWatchState(DateTime startedUtc) => StartedUtc = startedUtc;

    public DateTime StartedUtc { get; }
    public bool HadWindow { get; private set; }
    public DateTime? NoWindowSince { get; private set; }
    public DateTime? HungSince { get; private set; }
    public GameHealth Health { get; private set; } = GameHealth.Loading;

    public static readonly TimeSpan SlowLoading = TimeSpan.FromSeconds(75);
    public static readonly TimeSpan FirstWindowGrace = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan HungGrace = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan NoWindowGrace = TimeSpan.FromSeconds(15);
    // A crash file counts only once the game has been running at least this long.
    public static readonly TimeSpan CrashFileMinAge = TimeSpan.FromSeconds(10);

    /// <summary>True for the stuck statuses: no window, hung or crashed.</summary>
    public static bool IsStuck(GameHealth h) => h is GameHealth.NoWindow or GameHealth.Hung
                         or GameHealth.Crashed;

    public bool Stuck => IsStuck(Health);

    public TimeSpan Elapsed(DateTime nowUtc) => nowUtc > StartedUtc ? nowUtc - StartedUtc : TimeSpan.Zero;

    public GameHealth Update(GameSample s)
    {
        if (s.Exited)
            return Health = GameHealth.Exited;

        DateTime now = s.NowUtc;
        // NoWindow here means "the window was there, and now it isn't".
        if (s.HasWindow) { HadWindow = true; NoWindowSince = null; }
        else if (HadWindow) NoWindowSince ??= now;

        if (s.HasWindow && s.Hung) HungSince ??= now;
        else HungSince = null;

        if (HungSince is { } h && now - h >= HungGrace)
            return Health = GameHealth.Hung;

        if (NoWindowSince is { } n && now - n >= NoWindowGrace)
            return Health = GameHealth.NoWindow;

        if (s.FreshCrashFile && now - StartedUtc >= CrashFileMinAge)
            return Health = GameHealth.Crashed;

        if (!HadWindow)
        {
            var elapsed = Elapsed(now);
            if (elapsed >= FirstWindowGrace) return Health = GameHealth.NoWindow;
            return Health = elapsed >= SlowLoading ? GameHealth.LoadingSlow : GameHealth.Loading;
        }

        return Health = GameHealth.Running;
    }

    public static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";
}
