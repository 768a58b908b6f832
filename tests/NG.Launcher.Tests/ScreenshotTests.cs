using NgPortal;
using SoltaNor.Launcher;
using Xunit;

namespace NG.Launcher.Tests;

public class ScreenshotTests
{
    [Fact]
    public void Support_shots_keep_the_newest_three()
    {
        var shots = Enumerable.Range(1, 4).Select(i => new byte[] { 0xFF, 0xD8, (byte)i }).ToList();
        foreach (var s in shots) SupportShots.Save(s);
        var kept = SupportShots.Recent();
        Assert.Equal(shots.Skip(1), kept.Select(File.ReadAllBytes));
    }

    [Fact]
    public async Task Remote_shot_request_is_answered_only_with_consent()
    {
        _ = Portal.Url;
        var id = Shots.Request(Support.InstallId);
        Assert.False(await RemoteShots.PollAsync(() => false));
        Assert.Null(Shots.AnswerOf(id));

        Assert.True(await RemoteShots.PollAsync(() => true));
        // Here no game window can be captured: the answer carries the capture's error instead of a JPEG.
        var a = Shots.AnswerOf(id);
        Assert.NotNull(a!.Error);
        Assert.Empty(a.Jpeg);
        Assert.False(await RemoteShots.PollAsync(() => true));
    }
}
