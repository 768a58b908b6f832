namespace NG.Launcher;

/// <summary>Адреси серверів NG. NG_PORTAL (напр. http://127.0.0.1:5077) направляє їх усі
/// на цю машину; без нього — власний хост (HostResolver.GameHost).</summary>
public static class Config
{
    public static string Portal =>
        (Environment.GetEnvironmentVariable("NG_PORTAL") is { Length: > 0 } p ? p : "https://" + HostResolver.GameHost).TrimEnd('/');
}
