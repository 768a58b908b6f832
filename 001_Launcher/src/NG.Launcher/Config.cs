namespace NG.Launcher;

/// <summary>Адреси серверів NG. NG_PORTAL (напр. http://127.0.0.1:5077) направляє їх усі
/// на цю машину; без нього — власний хост (HostResolver.GameHost).</summary>
public static class Config
{
    public static string Portal =>
        (Environment.GetEnvironmentVariable("NG_PORTAL") is { Length: > 0 } p ? p : "https://" + HostResolver.GameHost).TrimEnd('/');

    /// <summary>Канал роздачі: файли гри лежать у &lt;портал&gt;/dl&lt;канал&gt;/ ("" — основний, "rc" тощо).</summary>
    public static string Channel { get; set; } = "";

    /// <summary>Адреса файлу каналу; кожен сегмент шляху екранується.</summary>
    public static string DownloadUrl(string rel) => $"{Portal}/dl{Channel}/"
        + string.Join('/', rel.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    /// <summary>Discord-застосунок NG для статусу «у грі». Його ідентифікатора в коді немає: він з NG_DISCORD_APP — без нього статус вимкнено.</summary>
    public static string? DiscordApplicationId => Environment.GetEnvironmentVariable("NG_DISCORD_APP");
}
