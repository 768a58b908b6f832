using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace SoltaNor.Launcher;

/// <summary>The RP backend (Config.Backend): the mod manifest, news and server status; mod files
/// go through <see cref="Download"/>. Its JSON keys are snake_case (mod_version, gz_size).</summary>
public static class Api
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    static readonly HttpClient Http = new(NG.Launcher.HostResolver.CreateHandler()) { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>For the mod's files: no automatic decompression (the Updater gunzips and hashes
    /// them itself) and no overall timeout (the Updater guards every read).</summary>
    public static HttpClient Download { get; } = new(NG.Launcher.HostResolver.CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Throws when the backend cannot be reached or answers nonsense: the view shows offline.</summary>
    public static async Task<Manifest> GetManifestAsync() =>
        await Http.GetFromJsonAsync<Manifest>(Config.Backend + "/rp/manifest", Json) ?? throw new InvalidDataException("empty manifest");

    /// <summary>Never throws: empty when the backend is down.</summary>
    public static async Task<List<NG.Launcher.NewsItem>> GetNewsAsync() => await GetAsync<List<NG.Launcher.NewsItem>>("/rp/news") ?? [];

    /// <summary>Never throws (it runs from a timer): null = unknown.</summary>
    public static Task<ServerStatusInfo?> GetStatusAsync() => GetAsync<ServerStatusInfo>("/rp/status");

    static async Task<T?> GetAsync<T>(string path) where T : class
    {
        try { return await Http.GetFromJsonAsync<T>(Config.Backend + path, Json); }
        catch (Exception ex) { Log.Write($"api {path}: {ex.GetType().Name}"); return null; }
    }
}

/// <summary>The RP server as the backend sees it; null members are unknown.</summary>
public sealed record ServerStatusInfo(bool? Online, int? Players);
