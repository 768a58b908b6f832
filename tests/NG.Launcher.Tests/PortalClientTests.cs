using System.Text.Json;
using Xunit;
using Stand = NgPortal.Portal;
using Support = SoltaNor.Launcher.Support;

namespace NG.Launcher.Tests;

public class PortalClientTests
{
    static string NewLogin(string tag) => tag + Guid.NewGuid().ToString("N")[..10];

    internal static async Task<(string User, string Hash)> Account(string tag)
    {
        _ = Portal.Url;
        var login = NewLogin(tag);
        var hash = Api.PasswordHash("pw-" + login);
        Assert.True((await Api.RegisterAsync(login, login + "@mail.test", hash)).Ok);
        Assert.True((await Api.ConfirmAsync(login, Stand.MailedCode(login)!)).Ok);
        return (login, hash);
    }

    [Fact]
    public async Task Sign_in_ok_wrong_password_hwid_limit_and_closed_access()
    {
        var (user, hash) = await Account("in");
        var ok = await Api.LoginAsync(user, hash, "mmorpg");
        Assert.True(ok.Ok);
        Assert.Matches("^[0-9a-f]{64}$", ok.Token);
        var bad = await Api.LoginAsync(user, Api.PasswordHash("wrong"), "mmorpg");
        Assert.Equal((false, Loc.T("err_bad_credentials")), (bad.Ok, bad.ErrorText()));
        Stand.Deny(user, "hwid_limit");
        var hw = await Api.LoginAsync(user, hash, "mmorpg");
        Assert.Equal((true, Loc.T("err_hwid_limit")), (hw.IsHwidLimit, hw.ErrorText()));
        Stand.Deny(user, "whitelist", "Closed beta");
        var wl = await Api.LoginAsync(user, hash, "mmorpg");
        Assert.Equal((true, "Closed beta"), (wl.IsAccessClosed, wl.ErrorText()));
    }

    [Fact]
    public async Task Register_confirm_by_mailed_code_then_sign_in_by_email()
    {
        _ = Portal.Url;
        var login = NewLogin("reg");
        var hash = Api.PasswordHash("secret1");
        Assert.Equal(login + "@mail.test", (await Api.RegisterAsync(login, login + "@mail.test", hash)).Email);
        Assert.False((await Api.LoginAsync(login, hash, "mmorpg")).Ok);
        Assert.Equal(Loc.T("err_bad_code"), (await Api.ConfirmAsync(login, "nope")).ErrorText());
        Assert.True((await Api.ResendCodeAsync(login)).Ok);
        Assert.True((await Api.ConfirmAsync(login, Stand.MailedCode(login)!)).Ok);
        var r = await Api.LoginAsync(login + "@mail.test", hash, "mmorpg");
        Assert.Equal((true, login), (r.Ok, r.Username));
    }

    [Fact]
    public async Task Reset_code_then_the_new_password_signs_in()
    {
        var (user, hash) = await Account("rst");
        var f = await Api.ForgotAsync(user + "@mail.test");
        Assert.Equal((true, false), (f.Ok, f.NoChannel));
        Assert.EndsWith("@mail.test", f.ChannelHint);
        var fresh = Api.PasswordHash("new-" + user);
        Assert.Equal("bad_code", (await Api.ResetAsync(user, "nope", fresh)).Error);
        Assert.True((await Api.ResetAsync(user, Stand.MailedCode(user)!, fresh)).Ok);
        Assert.False((await Api.LoginAsync(user, hash, "mmorpg")).Ok);
        Assert.True((await Api.LoginAsync(user, fresh, "mmorpg")).Ok);
    }

    [Fact]
    public async Task Notices_since_an_id_then_one_and_all_marked_read()
    {
        var (user, hash) = await Account("ntf");
        var a = Stand.Notify(user, "Update", "Restart at 10:00", "https://example.test/a");
        var b = Stand.Notify(user, "Event", "Tonight");
        var all = await Api.NoticesMineAsync(user, hash, 0);
        Assert.Equal(2, all!.Unread);
        Assert.Equal("https://example.test/a", all.Notices.Single(n => n.Id == a).Link);
        Assert.Equal(b, Assert.Single((await Api.NoticesMineAsync(user, hash, a))!.Notices).Id);
        await Api.NoticesReadAsync(user, hash, a);
        Assert.Equal(1, (await Api.NoticesMineAsync(user, hash, 0))!.Unread);
        await Api.NoticesReadAsync(user, hash, 0);
        var after = await Api.NoticesMineAsync(user, hash, 0);
        Assert.Equal(0, after!.Unread);
        Assert.All(after.Notices, n => Assert.True(n.Read));
    }

    [Fact]
    public async Task Ticket_with_screenshot_gets_staff_reply_is_read_and_answered()
    {
        var (user, hash) = await Account("sup");
        var up = await Api.SupportUploadAsync(user, hash, [[0xFF, 0xD8, 0xFF, 0xE0, 1, 2]]);
        Assert.True(up.Ok);
        var sent = await Api.SupportSubmitAsync(user, hash, "bug", "Map crash", "The game closes when I open the map", "",
            new SupportTech("1.0.0", "Windows 11", "1920x1080", "ukr"), up.Files!.Select(f => f.Id).ToList());
        var id = sent.Id!.Value;
        Stand.StaffReply(id, "Fixed in the next patch");
        var mine = await Api.SupportMineAsync(user, hash);
        var t = Assert.Single(mine!.Tickets!);
        Assert.Equal((1, "answered", 1), (mine.Unread, t.Status, t.Unread));
        Assert.Single(t.Messages[0].Images!);
        Assert.True(t.Messages[1].FromStaff);
        await Api.SupportReadAsync(user, hash, id);
        Assert.Equal(0, (await Api.SupportMineAsync(user, hash))!.Unread);
        Assert.True((await Api.SupportReplyAsync(user, hash, id, "Thanks, waiting", null)).Ok);
        t = (await Api.SupportMineAsync(user, hash))!.Tickets!.Single();
        Assert.Equal(("open", "Thanks, waiting"), (t.Status, t.Messages[^1].Text));
    }

    [Fact]
    public async Task Rp_ticket_goes_with_shot_and_logs_and_is_listed()
    {
        _ = Portal.Url;
        var shot = Path.Combine(Path.GetTempPath(), "ng-shot-" + Guid.NewGuid().ToString("N") + ".jpg");
        File.WriteAllBytes(shot, [0xFF, 0xD8, 0xFF, 1]);
        var text = "Stuck in a wall near the mill " + Guid.NewGuid();
        var r = await Support.SubmitAsync("bug", text, "@me", "Hans", new("1.0", "0.9", "Windows 11", "english", "1920x1080"),
            [shot], [1, 2, 3], CancellationToken.None);
        File.Delete(shot);
        Assert.True(r.Ok);
        Assert.Equal(2, NgPortal.BohemiaSupport.FilesOf(r.Id!.Value));
        var t = Assert.Single((await Support.MineAsync(CancellationToken.None))!, t => t.Id == r.Id);
        Assert.Equal((text, "bug", "new", ""), (t.Text, t.Category, t.Status, t.Reply));
    }

    [Fact]
    public async Task Session_and_repair_reports_arrive()
    {
        _ = Portal.Url;
        var user = NewLogin("crash");
        await Api.ReportCrashAsync(new CrashReport("session", user, "0xC0000005", true, "crash", 42, "1.0.0",
            new { cpu = "Ryzen" }, new { combined = "ab" }, null, "log tail"));
        await Api.ReportCrashAsync(new { kind = "repair", user, result = "fixed" });
        var mine = Stand.CrashReports.Where(j => j.GetProperty("user").GetString() == user).ToList();
        Assert.Equal(2, mine.Count);
        Assert.Equal(("0xC0000005", 42, "Ryzen"), (mine[0].GetProperty("code").GetString(),
            mine[0].GetProperty("sessionSec").GetInt64(), mine[0].GetProperty("specs").GetProperty("cpu").GetString()));
        Assert.Equal("repair", mine[1].GetProperty("kind").GetString());
    }

    [Fact]
    public void Presence_shows_character_and_activity_else_plain_in_game()
    {
        Assert.Null(PresenceFormat.Format(null));
        Assert.Null(PresenceFormat.Format(new(true, false)));
        Assert.Equal(new PresenceText(Loc.T("rpc_select"), Loc.T("rpc_state")), PresenceFormat.Format(new(true, true)));
        Assert.Equal(new PresenceText(Loc.F("rpc_char", "Aria", 55), Loc.F("rpc_dungeon", "Burnt Castle")),
            PresenceFormat.Format(new(true, true, "dungeon", "Aria", 55, "Solis", "Burnt Castle")));
        Assert.Equal("Solis · " + Loc.T("rpc_act_ship"), PresenceFormat.Format(new(true, true, "ship", "Aria", 55, "Solis"))!.State);
        var act = JsonDocument.Parse(JsonSerializer.Serialize(PresenceFormat.Activity(null, DateTime.UnixEpoch.AddSeconds(1000)))).RootElement;
        Assert.Equal((Loc.T("rpc_details"), 1000), (act.GetProperty("details").GetString(), act.GetProperty("timestamps").GetProperty("start").GetInt64()));
    }
}

[CollectionDefinition("portal down", DisableParallelization = true)]
public class PortalDownCollection;

/// <summary>Changes NG_PORTAL for the whole process, so it runs alone.</summary>
[Collection("portal down")]
public class PortalDownTests
{
    [Fact]
    public async Task Portal_down_gives_the_callers_offline_answers()
    {
        var url = Portal.Url;
        Environment.SetEnvironmentVariable("NG_PORTAL", "http://127.0.0.1:1");
        try
        {
            Assert.Null(await Api.GetStatusAsync());
            Assert.Empty(await Api.GetNewsAsync());
            Assert.Null(await Api.NoticesMineAsync("u", "h", 0));
            Assert.Null(await Api.SupportMineAsync("u", "h"));
            Assert.Null(await Api.PresenceMineAsync("u", "h", "uk"));
            var r = await Api.LoginAsync("u", "h", "mmorpg");
            Assert.Equal(("network", Loc.T("err_network")), (r.Error, r.ErrorText()));
            Assert.Equal("network", (await Api.SupportUploadAsync("u", "h", [[0xFF]])).Error);
            Assert.Equal("network", (await Api.SupportReplyAsync("u", "h", 1, "text", null)).Error);
            await Api.NoticesReadAsync("u", "h", 0);
            await Api.ReportCrashAsync(new { kind = "repair" });
            Assert.Null(await Support.MineAsync(CancellationToken.None));
            Assert.Equal("net", (await Support.SubmitAsync("bug", "some text here", "", "", new("1", null, "os", "en", "1x1"),
                [], null, CancellationToken.None)).Error);
        }
        finally { Environment.SetEnvironmentVariable("NG_PORTAL", url); }
    }
}
