using NgPortal;
using Xunit;

namespace NG.Launcher.Tests;

public class AccountLinksTests
{
    [Fact]
    public async Task Telegram_links_per_game_through_the_bot_and_unlinks()
    {
        var (u, h) = await PortalClientTests.Account("lnk");
        var r = await Api.LinkTelegramAsync(u, h, "rp");
        Assert.True(r!.Ok);
        Assert.True(Links.TelegramStart(r.Url!.Split("start=")[1], "tester"));
        var mine = await Api.LinksMineAsync(u, h);
        Assert.Equal("@tester", mine!.Telegram!["rp"].Name);
        Assert.False(mine.Telegram.ContainsKey("aa"));

        Assert.True((await Api.UnlinkAsync(u, h, "telegram", "rp"))!.Ok);
        Assert.Empty((await Api.LinksMineAsync(u, h))!.Telegram!);
    }

    [Fact]
    public async Task Discord_links_by_username_and_code_phone_by_sms_code()
    {
        var (u, h) = await PortalClientTests.Account("lnk");
        Assert.Equal("code", (await Api.LinkDiscordAsync(u, h, "aa", "player.one"))!.Mode);
        Assert.True((await Api.ConfirmDiscordAsync(u, h, "aa", Links.CodeFor(u, "discord")!))!.Ok);

        var ph = await Api.LinkPhoneAsync(u, h, "+380 67 123 45 67");
        Assert.StartsWith("+380", ph!.Masked);
        Assert.True((await Api.ConfirmPhoneAsync(u, h, Links.CodeFor(u, "phone")!))!.Ok);

        var mine = await Api.LinksMineAsync(u, h);
        Assert.Equal("player.one", mine!.Discord!["aa"].Name);
        Assert.Equal(ph.Masked, mine.Phone!.Masked);
        Assert.True((await Api.UnlinkAsync(u, h, "phone", null))!.Ok);
        Assert.Null((await Api.LinksMineAsync(u, h))!.Phone);
    }

    [Fact]
    public async Task Error_codes_show_their_lnk_err_text()
    {
        var (u, h) = await PortalClientTests.Account("lnk");
        var bad = await Api.LinkDiscordAsync(u, h, "aa", "no spaces!");
        Assert.False(bad!.Ok);
        Assert.Equal("discord_bad_name", bad.Error);
        Assert.Equal(Loc.T("lnk_err_discord_bad_name"), bad.ErrorText());

        await Api.LinkPhoneAsync(u, h, "+380671234567");
        var wrong = await Api.ConfirmPhoneAsync(u, h, "000000x");
        Assert.Equal(Loc.T("lnk_err_bad_code"), wrong.ErrorText());
        Assert.Equal(Loc.F("lnk_err_other", "not_linked"), (await Api.UnlinkAsync(u, h, "discord", "rp")).ErrorText());
    }
}
