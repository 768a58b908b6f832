using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace NG.Launcher;

/// <summary>
/// Резолвит хосты лаунчера в IPv4 в обход сбоев системного DNS: при неудаче
/// отдаёт последний удачный адрес (сохраняется на диске) или встроенный запасной.
/// </summary>
public static class HostResolver
{
    public const string GameHost = "game.kestrel-realm.example";
    public const string BohemiaHost = "bohemia.kestrel-realm.example";

    /// <summary>Обычный hostname → «a.b.c.d» того же хоста; IP-строку не
    /// трогаем; нерезолв → запасной адрес, если он есть, иначе исходный hostname.</summary>
    public static string ToIPv4(string host, Action<string>? log = null)
    {
        host = (host ?? "").Trim();
        if (host.Length == 0 || IPAddress.TryParse(host, out _)) return host;

        log ??= Log.Write;
        try
        {
            var addrs = System.Net.Dns.GetHostAddresses(host);
            var v4 = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (v4 != null)
            {
                Remember(host, v4.ToString());
                return v4.ToString();
            }
            log($"dns: {host} — немає IPv4");
        }
        catch (Exception ex)
        {
            log($"dns: {host} — {ex.GetType().Name}: {ex.Message}");
        }

        var cached = LastGood(host);
        if (cached != null)
        {
            log($"dns: {host} → запасна остання вдала {cached}");
            return cached;
        }
        return host;
    }

    /// <summary>host:port-вариант — резолвит только хост, порт сохраняет.</summary>
    public static string AddressToIPv4(string address, Action<string>? log = null)
    {
        address = (address ?? "").Trim();
        // [IPv6]:port оставляем как есть.
        if (address.StartsWith('[')) return address;
        var i = address.LastIndexOf(':');
        if (i <= 0) return ToIPv4(address, log);
        return ToIPv4(address[..i], log) + address[i..];
    }

    /// <summary>
    /// Обработчик для HttpClient: к хостам, для которых известен запасной адрес,
    /// подключается по IPv4; остальные хосты резолвит система.
    /// </summary>
    public static SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            ConnectCallback = async (ctx, ct) =>
            {
                var host = ctx.DnsEndPoint.Host;
                EndPoint endpoint = ctx.DnsEndPoint;

                // Для наших хостов подставляем IPv4-адрес из своего резолва.
                if (!IPAddress.TryParse(host, out _) && LastGood(host) != null)
                {
                    var ip = await Task.Run(() => ToIPv4(host), ct).ConfigureAwait(false);
                    if (IPAddress.TryParse(ip, out var a))
                        endpoint = new IPEndPoint(a, ctx.DnsEndPoint.Port);
                }

                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                try
                {
                    await socket.ConnectAsync(endpoint, ct).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        };
    }

    /// <summary>URL с игровым или bohemia-хостом переписывается на IPv4-литерал
    /// этого хоста. Прочие хосты не трогаем.</summary>
    public static string BrowserUrl(string url)
    {
        try
        {
            var ub = new UriBuilder(url);
            if (!ub.Host.Equals(GameHost, StringComparison.OrdinalIgnoreCase) &&
                !ub.Host.Equals(BohemiaHost, StringComparison.OrdinalIgnoreCase))
                return url;
            var ip = ToIPv4(ub.Host);
            if (!IPAddress.TryParse(ip, out var a)) return url;
            ub.Host = ip;
            var result = ub.Uri.ToString();
            // Завершающий слэш — как в исходном URL.
            return url.EndsWith('/') ? result : result.TrimEnd('/');
        }
        catch { return url; }
    }

    /// <summary>Запасной IPv4 на случай полного провала резолва.</summary>
    private static readonly Dictionary<string, string> BuiltInFallback =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [GameHost] = "203.0.113.31",
            [BohemiaHost] = "203.0.113.31",
        };

    // Последние удачные адреса, сохраняются между запусками.
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TELRERIX", "hosts.txt");

    private static readonly object Sync = new object();
    private static Dictionary<string, string>? _lastGood;

    private static string? LastGood(string host)
    {
        lock (Sync)
        {
            Load();
            if (_lastGood!.TryGetValue(host, out var v)) return v;
        }
        return BuiltInFallback.TryGetValue(host, out var fb) ? fb : null;
    }

    private static void Remember(string host, string ip)
    {
        lock (Sync)
        {
            Load();
            if (_lastGood!.TryGetValue(host, out var old) && old == ip) return;
            _lastGood[host] = ip;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllLines(CachePath, _lastGood.Select(kv => kv.Key + "=" + kv.Value));
            }
            catch { }
        }
    }

    private static void Load()
    {
        if (_lastGood != null) return;
        _lastGood = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(CachePath)) return;
            foreach (var line in File.ReadAllLines(CachePath))
            {
                var kv = line.Split('=', 2);
                if (kv.Length == 2 && IPAddress.TryParse(kv[1].Trim(), out var ip) &&
                    ip.AddressFamily == AddressFamily.InterNetwork)
                    _lastGood[kv[0].Trim()] = kv[1].Trim();
            }
        }
        catch { }
    }
}
