using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace NG.Launcher;

/// <summary>Клієнт порталу NG (Config.Portal): JSON з веб-налаштуваннями. Жоден метод не кидає
/// винятків у код, що їх не ловить: null — портал недоступний.</summary>
public static class Api
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly HttpClient Http = new(HostResolver.CreateHandler()) { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Для великих файлів: без автоматичної розпаковки й без загального таймауту.</summary>
    public static HttpClient Download { get; } = new(HostResolver.CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };

    static string Url(string path) => Config.Portal + path;

    /// <summary>GET із JSON-відповіддю; null — портал недоступний або відповів не JSON.</summary>
    static async Task<T?> GetAsync<T>(string path) where T : class
    {
        try { return await Http.GetFromJsonAsync<T>(Url(path), Json); }
        catch (Exception ex) { Log.Write($"api {path}: {ex.GetType().Name}"); return null; }
    }

    /// <summary>POST JSON; відповідь читається й з кодом помилки (у ній є error).</summary>
    static async Task<T?> PostAsync<T>(string path, object body) where T : class
    {
        try
        {
            using var r = await Http.PostAsJsonAsync(Url(path), body, Json);
            return await r.Content.ReadFromJsonAsync<T>(Json);
        }
        catch (Exception ex) { Log.Write($"api {path}: {ex.GetType().Name}"); return null; }
    }

    // ---- прив'язки акаунта (AccountLinksPanel): Telegram і Discord окремо для гри ("aa"/"rp"), телефон — один на акаунт ----

    /// <summary>Поточні прив'язки (Telegram/Discord за грою, телефон, чи доступні SMS, запрошення в Discord).</summary>
    public static Task<LinksReply?> LinksMineAsync(string user, string hash) =>
        PostAsync<LinksReply>("/api/links/mine", new { user, hash });

    /// <summary>Посилання на бота гри (Url); прив'язка з'явиться в LinksMineAsync після «Start» у боті.</summary>
    public static Task<LinksReply?> LinkTelegramAsync(string user, string hash, string game) =>
        PostAsync<LinksReply>("/api/links/telegram", new { user, hash, game });

    /// <summary>Бот надсилає код в особисті на username (Mode "code"); Mode "oauth" — Url для браузера.</summary>
    public static Task<LinksReply?> LinkDiscordAsync(string user, string hash, string game, string name) =>
        PostAsync<LinksReply>("/api/links/discord", new { user, hash, game, name });

    public static Task<LinksReply?> ConfirmDiscordAsync(string user, string hash, string game, string code) =>
        PostAsync<LinksReply>("/api/links/discord/confirm", new { user, hash, game, code });

    /// <summary>SMS з кодом; у відповіді Masked — номер для тексту lnk_ph_code.</summary>
    public static Task<LinksReply?> LinkPhoneAsync(string user, string hash, string phone) =>
        PostAsync<LinksReply>("/api/links/phone", new { user, hash, phone });

    public static Task<LinksReply?> ConfirmPhoneAsync(string user, string hash, string code) =>
        PostAsync<LinksReply>("/api/links/phone/confirm", new { user, hash, code });

    /// <summary>kind: "telegram" | "discord" (з game) | "phone".</summary>
    public static Task<LinksReply?> UnlinkAsync(string user, string hash, string kind, string? game) =>
        PostAsync<LinksReply>("/api/links/unlink", new { user, hash, kind, game });
}
