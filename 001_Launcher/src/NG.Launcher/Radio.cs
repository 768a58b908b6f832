using System.Net.Http;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Threading;
using NG.Shared;

namespace NG.Launcher;

/// <summary>NG Радіо: потік із блоку radio маніфесту через WPF MediaPlayer, його стан і гучність,
/// назва того, що зараз в ефірі (StatusUrl). Викликається з UI-потоку; віджет слухає Changed.</summary>
public static class Radio
{
    static readonly HttpClient Http = new(HostResolver.CreateHandler()) { Timeout = TimeSpan.FromSeconds(10) };
    static MediaPlayer? _player;
    static DispatcherTimer? _statusTimer;
    static double _volume = 0.5;

    public static event Action? Changed;
    public static RadioEntry? Entry { get; private set; }
    public static RadioState State { get; private set; }
    /// <summary>Що зараз в ефірі (зі StatusUrl); null — невідомо.</summary>
    public static string? NowPlaying { get; private set; }

    public static bool Available => Entry is { Enabled: true, StreamUrl.Length: > 0 };
    public static bool IsActive => State is RadioState.Connecting or RadioState.Playing;

    /// <summary>0…1.</summary>
    public static double Volume
    {
        get => _volume;
        set { _volume = Math.Clamp(value, 0, 1); if (_player != null) _player.Volume = _volume; }
    }

    /// <summary>Блок radio нового маніфесту; без нього (або вимкнений) — радіо зупиняється й ховається.</summary>
    public static void Configure(RadioEntry? entry)
    {
        Entry = entry;
        if (!Available) Stop("немає в маніфесті");
        Changed?.Invoke();
    }

    public static void Play()
    {
        if (!Available || IsActive) return;
        Log.Write("радіо: слухати " + Entry!.StreamUrl);
        _player ??= NewPlayer();
        _player.Volume = _volume;
        _player.Open(new Uri(Entry.StreamUrl!));
        _player.Play();
        Set(RadioState.Connecting);
        _statusTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            async (_, _) => await RefreshTitleAsync(), Dispatcher.CurrentDispatcher);
        _statusTimer.Start();
        _ = RefreshTitleAsync();
    }

    public static void Stop(string reason)
    {
        if (_player == null || State == RadioState.Stopped) return;
        Log.Write($"радіо: зупинено ({reason})");
        _player.Stop();
        _player.Close();
        _statusTimer?.Stop();
        Set(RadioState.Stopped);
    }

    static MediaPlayer NewPlayer()
    {
        var p = new MediaPlayer();
        p.MediaOpened += (_, _) => Set(RadioState.Playing);
        p.MediaFailed += (_, e) => { Log.Write("радіо: потік недоступний — " + e.ErrorException?.GetType().Name); Offline(); };
        p.MediaEnded += (_, _) => Offline();
        return p;
    }

    static void Offline()
    {
        _player?.Close();
        _statusTimer?.Stop();
        Set(RadioState.Offline);
    }

    static void Set(RadioState s)
    {
        State = s;
        Changed?.Invoke();
    }

    static async Task RefreshTitleAsync()
    {
        if (Entry?.StatusUrl is not { Length: > 0 } url) return;
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            NowPlaying = FindTitle(doc.RootElement);
        }
        catch (Exception ex) { Log.Write("радіо: статус — " + ex.GetType().Name); NowPlaying = null; }
        Changed?.Invoke();
    }

    /// <summary>Перше непорожнє поле "title" у JSON статусу (простий {title} чи status-json Icecast).</summary>
    static string? FindTitle(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().Select(p => p.NameEquals("title") && p.Value.ValueKind == JsonValueKind.String
            ? p.Value.GetString() : FindTitle(p.Value)).FirstOrDefault(t => !string.IsNullOrEmpty(t)),
        JsonValueKind.Array => e.EnumerateArray().Select(FindTitle).FirstOrDefault(t => !string.IsNullOrEmpty(t)),
        _ => null,
    };
}
