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

    /// <summary>Маніфест каналу (Config.Channel): dl&lt;канал&gt;/manifest.json; null — сервер роздачі недоступний.</summary>
    public static Task<Shared.Manifest?> GetManifestAsync() => GetAsync<Shared.Manifest>($"/dl{Config.Channel}/manifest.json");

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

    static readonly ApiResult Offline = new(false, "network", null);

    /// <summary>hash — SHA-256 пароля (hex, малими): його вікно тримає як _hash, шле порталу з кожним
    /// запитом і передає клієнту гри; сам пароль нікуди не йде.</summary>
    public static string PasswordHash(string password) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(password)));

    public static Task<ServerStatus?> GetStatusAsync() => GetAsync<ServerStatus>("/api/status");

    public static async Task<List<NewsItem>> GetNewsAsync() => await GetAsync<List<NewsItem>>("/api/news") ?? [];

    /// <summary>Вхід для гри game ("mmorpg"/"rp"): token, або error (bad_credentials, banned…) і reason
    /// (hwid_limit, whitelist); "network" — портал недоступний.</summary>
    public static async Task<ApiResult> LoginAsync(string? user, string? hash, string game) =>
        await PostAsync<ApiResult>("/api/login", new { user, hash, game }) ?? Offline;

    /// <summary>Реєстрація: на пошту йде 6-значний код; акаунт зʼявиться після ConfirmAsync.</summary>
    public static async Task<ApiResult> RegisterAsync(string login, string email, string hash) =>
        await PostAsync<ApiResult>("/api/register", new { login, email, hash }) ?? Offline;

    public static async Task<ApiResult> ConfirmAsync(string login, string code) =>
        await PostAsync<ApiResult>("/api/register/confirm", new { login, code }) ?? Offline;

    public static async Task<ApiResult> ResendCodeAsync(string login) =>
        await PostAsync<ApiResult>("/api/register/resend", new { login }) ?? Offline;

    /// <summary>Код для нового пароля (login — логін або пошта); ChannelHint — куди він пішов.</summary>
    public static async Task<ForgotResult> ForgotAsync(string login) =>
        await PostAsync<ForgotResult>("/api/password/forgot", new { login }) ?? new(false, "network");

    public static async Task<ApiResult> ResetAsync(string login, string code, string hash) =>
        await PostAsync<ApiResult>("/api/password/reset", new { login, code, hash }) ?? Offline;

    /// <summary>Повідомлення з Id більшим за sinceId; null — портал недоступний.</summary>
    public static Task<NoticesMine?> NoticesMineAsync(string user, string hash, long sinceId) =>
        PostAsync<NoticesMine>("/api/notices/mine", new { user, hash, sinceId });

    /// <summary>Позначити прочитаним повідомлення id; 0 — усі.</summary>
    public static Task NoticesReadAsync(string user, string hash, long id) =>
        PostAsync<ApiResult>("/api/notices/read", new { user, hash, id });

    public static Task<PresenceMine?> PresenceMineAsync(string user, string hash, string lang) =>
        PostAsync<PresenceMine>("/api/presence/mine", new { user, hash, lang });

    public static Task<SupportMine?> SupportMineAsync(string user, string hash) =>
        PostAsync<SupportMine>("/api/support/mine", new { user, hash });

    public static Task SupportReadAsync(string user, string hash, long ticketId) =>
        PostAsync<ApiResult>("/api/support/read", new { user, hash, id = ticketId });

    /// <summary>Скріни (JPEG) → їхні id для SupportSubmitAsync / SupportReplyAsync.</summary>
    public static async Task<SupportUpload> SupportUploadAsync(string user, string hash, List<byte[]> jpegs) =>
        await PostAsync<SupportUpload>("/api/support/upload", new { user, hash, jpegs }) ?? new(false, "network");

    public static async Task<ApiResult> SupportReplyAsync(string user, string hash, long ticketId, string text, List<string>? fileIds) =>
        await PostAsync<ApiResult>("/api/support/reply", new { user, hash, id = ticketId, text, files = fileIds }) ?? Offline;

    /// <summary>Нове звернення; Id у відповіді — його номер.</summary>
    public static async Task<ApiResult> SupportSubmitAsync(string user, string hash, string kind, string subject,
        string message, string contact, SupportTech tech, List<string>? fileIds) =>
        await PostAsync<ApiResult>("/api/support/new", new { user, hash, kind, subject, message, contact, tech, files = fileIds }) ?? Offline;

    /// <summary>Звіт (сесія, збій, автопочинка, установка): без очікування, ніколи не падає.</summary>
    public static Task ReportCrashAsync(object payload) => PostAsync<ApiResult>("/api/crash", payload);

    public static Task ReportCrashAsync(CrashReport report) => ReportCrashAsync((object)report);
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
