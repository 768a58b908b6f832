// Stand-in of the NG portal's account links (AccountLinksPanel, Api.Links*/Unlink*): Telegram and Discord per
// game ("aa"/"rp"), one phone per account. Its own small in-memory store keyed by the account's login; user + hash
// are checked through Portal.Auth. The Telegram bot, the Discord bot and the SMS gateway are not here: a test
// plays the bot with TelegramStart and reads the sent codes with CodeFor; a person reads them on the console.
using System.Text.RegularExpressions;

namespace NgPortal;

public static class Links
{
    public sealed record Req(string? User, string? Hash, string? Game, string? Name, string? Code, string? Phone, string? Kind);
    sealed record Link(string Name, long At);
    sealed record Phone(string Masked, long At, string Number);

    sealed class Account
    {
        public readonly Dictionary<string, Link> Telegram = [], Discord = [];
        public Phone? Phone;
        public string? TgToken, TgGame, DcGame, DcName, DcCode, PhNumber, PhCode;
    }

    static readonly object Sync = new();
    static readonly Dictionary<string, Account> Store = new(StringComparer.OrdinalIgnoreCase);
    static readonly string[] Games = ["aa", "rp"];
    const string Invite = "https://discord.gg/ng-world-example";

    /// <summary>The Telegram bot's side: the player pressed Start with this token.</summary>
    public static bool TelegramStart(string token, string telegramName)
    {
        lock (Sync)
        {
            var a = Store.Values.FirstOrDefault(a => a.TgToken == token);
            if (a == null) return false;
            a.Telegram[a.TgGame!] = new("@" + telegramName, Now);
            a.TgToken = null;
            return true;
        }
    }

    /// <summary>The last code sent to the user: "discord" (bot DM) or "phone" (SMS).</summary>
    public static string? CodeFor(string user, string kind)
    {
        lock (Sync) return Store.TryGetValue(user, out var a) ? kind == "phone" ? a.PhCode : a.DcCode : null;
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static IResult Fail(string error) => Results.Json(new { ok = false, error }, statusCode: 400);

    static object Mine(Account a) => new
    {
        ok = true, error = "", telegram = a.Telegram, discord = a.Discord,
        phone = a.Phone is { } p ? new { p.Masked, p.At } : null, smsEnabled = true, discordInvite = Invite,
    };

    public static void Map(WebApplication app, string root)
    {
        app.MapPost("/api/links/{op}", (string op, Req r) => Handle(op, r));
        app.MapPost("/api/links/{op}/confirm", (string op, Req r) => Handle(op + "/confirm", r));
    }

    static IResult Handle(string op, Req r)
    {
        if (Portal.Auth(r.User, r.Hash) is not { } acc) return Fail("bad_credentials");
        lock (Sync)
        {
            if (!Store.TryGetValue(acc.Login, out var a)) Store[acc.Login] = a = new();
            bool badGame = !Games.Contains(r.Game);
            switch (op)
            {
                case "mine":
                    return Results.Json(Mine(a));
                case "telegram":
                    if (badGame) return Fail("bad_game");
                    a.TgToken = Guid.NewGuid().ToString("N");
                    a.TgGame = r.Game;
                    Portal.Sent($"Telegram bot (link {r.Game})", acc.Login, "start token " + a.TgToken);
                    return Results.Json(new { ok = true, error = "", url = "https://t.me/ng_world_example_bot?start=" + a.TgToken });
                case "discord":
                    if (badGame) return Fail("bad_game");
                    if (!Regex.IsMatch(r.Name ?? "", "^[A-Za-z0-9_.]{2,32}$")) return Fail("discord_bad_name");
                    if (Store.Values.Any(o => o != a && o.Discord.TryGetValue(r.Game!, out var l) && l.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase)))
                        return Fail("discord_taken");
                    (a.DcGame, a.DcName, a.DcCode) = (r.Game, r.Name!.ToLowerInvariant(), Random.Shared.Next(100000, 1000000).ToString());
                    Portal.Sent($"Discord DM (link {r.Game})", $"{a.DcName} [{acc.Login}]", a.DcCode);
                    return Results.Json(new { ok = true, error = "", mode = "code" });
                case "discord/confirm":
                    if (a.DcCode == null || a.DcGame != r.Game) return Fail("code_expired");
                    if (r.Code != a.DcCode) return Fail("bad_code");
                    a.Discord[a.DcGame!] = new(a.DcName!, Now);
                    a.DcCode = null;
                    return Results.Json(new { ok = true, error = "" });
                case "phone":
                    string digits = new((r.Phone ?? "").Where(char.IsDigit).ToArray());
                    if (!(r.Phone ?? "").TrimStart().StartsWith('+') || digits.Length is < 10 or > 15) return Fail("phone_invalid");
                    if (Store.Values.Any(o => o != a && o.Phone?.Number == digits)) return Fail("phone_taken");
                    (a.PhNumber, a.PhCode) = (digits, Random.Shared.Next(100000, 1000000).ToString());
                    Portal.Sent("SMS (link phone)", $"+{digits} [{acc.Login}]", a.PhCode);
                    return Results.Json(new { ok = true, error = "", masked = Mask(digits) });
                case "phone/confirm":
                    if (a.PhCode == null) return Fail("code_expired");
                    if (r.Code != a.PhCode) return Fail("bad_code");
                    a.Phone = new(Mask(a.PhNumber!), Now, a.PhNumber!);
                    a.PhCode = null;
                    return Results.Json(new { ok = true, error = "" });
                case "unlink":
                    if (r.Kind == "phone") a.Phone = null;
                    else if (badGame) return Fail("bad_game");
                    else if (!(r.Kind == "telegram" ? a.Telegram : r.Kind == "discord" ? a.Discord : []).Remove(r.Game!)) return Fail("not_linked");
                    return Results.Json(new { ok = true, error = "" });
            }
            return Results.NotFound();
        }
    }

    static string Mask(string digits) => "+" + digits[..3] + new string('•', digits.Length - 5) + digits[^2..];
}
