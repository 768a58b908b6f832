using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace NG.Launcher
{
    /// <summary>
    /// Ответы сайтового API: вход, восстановление, сервер и новости.
    /// </summary>
    public record ServerStatus(
        string Name, bool Online, int Players, int? ReadyIn = null, bool? LoginOpen = null);

    public record NewsItem(string Title, string Text, string Image, string Url, string Date);

    /// <summary>
    /// Without a non-blank Message, Reason "hwid_limit" picks the text key before Error, and a null
    /// Error falls back to "err_network". For example, Error "bad_password" with no Reason gives
    /// Loc.T("err_bad_password"), and a whitespace-only Message is ignored.
    /// </summary>
    public record ApiResult(
        bool Ok,
        string? Error,
        string? Username,
        string? Email = null,
        long? Id = null,
        /// <summary>Сессионный токен.</summary>
        string? Token = null,
        /// <summary>Текст сервера к КОДУ Error; если он есть, показывается
        /// вместо локализованного текста кода.</summary>
        string? Message = null,
        /// <summary>Причина блока: hwid_limit или whitelist.</summary>
        string? Reason = null)
    {
        /// <summary>Текст для показа: фраза сервера, а без неё —
        /// локализованный текст кода ошибки.</summary>
        public string ErrorText() => string.IsNullOrWhiteSpace(Message)
            ? Loc.T("err_" + (Reason == "hwid_limit" ? Reason : Error ?? "network"))
            : Message;

        /// <summary>Лимит устройств может прийти и в «error», и в «reason» —
        /// проверяем оба поля.</summary>
        public bool IsHwidLimit => Error == "hwid_limit" || Reason == "hwid_limit";
        /// <summary>
        /// Unlike IsHwidLimit, this checks Reason only, so Error "whitelist" alone leaves it false.
        /// </summary>
        public bool IsAccessClosed => Reason == "whitelist";
    }

    /// <summary>Ответ на запрос восстановления: канал, подсказка к нему,
    /// отсутствие привязки и срок действия кода.</summary>
    public record ForgotResult(bool Ok, string? Error,
        string? Channel = null, string? ChannelHint = null,
        bool NoChannel = false, int ExpiresIn = 0);

    /// <summary>Техданные к просьбе в поддержку: версия лаунчера, ОС,
    /// экран и язык игры.</summary>
    public record SupportTech(string Launcher, string Os, string Screen, string GameLang);
}
