using NG.Launcher;
using Xunit;

namespace NG.Launcher.Tests;

public class GameWatchTests
{
    static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    static GameSample At(double sec, bool window = false, bool hung = false, bool crash = false, bool exited = false)
        => new(T0.AddSeconds(sec), exited, window, hung, crash);

    [Fact]
    public void Loading_turns_slow_then_no_window_past_first_window_grace()
    {
        var w = new GameWatchState(T0);
        Assert.Equal(GameHealth.Loading, w.Update(At(10)));
        Assert.Equal(GameHealth.LoadingSlow, w.Update(At(80)));
        Assert.False(w.Stuck);
        Assert.Equal(GameHealth.NoWindow, w.Update(At(GameWatchState.FirstWindowGrace.TotalSeconds)));
        Assert.True(w.Stuck);
    }

    [Fact]
    public void Hang_counts_only_after_its_grace_and_clears_when_it_answers()
    {
        var w = new GameWatchState(T0);
        Assert.Equal(GameHealth.Running, w.Update(At(30, window: true)));
        Assert.Equal(GameHealth.Running, w.Update(At(31, window: true, hung: true)));
        Assert.Equal(GameHealth.Running, w.Update(At(50, window: true, hung: true)));
        Assert.Equal(GameHealth.Hung, w.Update(At(51, window: true, hung: true)));
        Assert.Equal(GameHealth.Running, w.Update(At(52, window: true)));
    }

    [Fact]
    public void Lost_window_becomes_no_window_after_its_grace()
    {
        var w = new GameWatchState(T0);
        w.Update(At(30, window: true));
        Assert.Equal(GameHealth.Running, w.Update(At(40)));
        Assert.Equal(GameHealth.NoWindow, w.Update(At(55)));
    }

    [Fact]
    public void Fresh_crash_file_counts_only_after_min_age_and_exit_wins()
    {
        var w = new GameWatchState(T0);
        Assert.Equal(GameHealth.Loading, w.Update(At(5, crash: true)));
        Assert.Equal(GameHealth.Crashed, w.Update(At(11, crash: true)));
        Assert.Equal(GameHealth.Exited, w.Update(At(12, crash: true, exited: true)));
    }

    [Fact]
    public void Launch_profile_is_picked_by_name_and_aliases()
    {
        Assert.Same(LaunchProfile.Passport10, LaunchProfile.For(" Passport10 "));
        Assert.Same(LaunchProfile.Trion50, LaunchProfile.For("5.0.7.0"));
        Assert.Same(LaunchProfile.Trion35, LaunchProfile.For("3x"));
        Assert.Same(LaunchProfile.Trion12, LaunchProfile.For(null));
    }
}
