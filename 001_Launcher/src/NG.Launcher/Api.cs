using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace NG.Launcher;

/// <summary>Клієнт порталу NG (Config.Portal): JSON з веб-налаштуваннями. Жоден метод не кидає
/// винятків у код, що їх не ловить: null — портал недоступний.</summary>
public static partial class Api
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
}
