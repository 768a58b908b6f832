using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;

namespace SoltaNor.Launcher;

/// <summary>Screenshots the support team asks for: while the player allows it (settings), the launcher asks
/// the RP backend for a pending request and answers it with a capped JPEG of the game window only, or with the
/// capture's error code; after each shot the player sees a notice.</summary>
public static class RemoteShots
{
    private const int MaxWidth = 1920, MaxBytes = 1_500_000;
    private static readonly HttpClient Http = new(NG.Launcher.HostResolver.CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };
    private static Func<bool> _consent = () => false;
    private static Timer? _timer;
    private static int _busy;

    /// <summary>Shows the notice in the launcher; called on the UI thread.</summary>
    public static Action<string>? OnShotNotice { get; set; }

    public static void Start(Func<bool> consent)
    {
        _consent = consent;
        _timer ??= new Timer(_ => _ = PollAsync(_consent), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>One round: nothing at all unless <paramref name="consent"/>; else the oldest pending request is
    /// answered. True when a request was answered.</summary>
    public static async Task<bool> PollAsync(Func<bool> consent)
    {
        if (!consent() || Interlocked.Exchange(ref _busy, 1) == 1) return false;
        try
        {
            var id = (await Http.GetFromJsonAsync<Pending>(Config.Backend + "/rp/shots/pending?installId="
                + Uri.EscapeDataString(Support.InstallId)))?.Id;
            if (string.IsNullOrEmpty(id)) return false;
            byte[]? jpeg = null;
            string? error = null;
            try { jpeg = await ShootAsync(); }
            catch (GameCaptureException ex) { error = ex.Code; }
            catch (Exception ex) { error = ex.GetType().Name; }
            using var body = new ByteArrayContent(jpeg ?? []);
            body.Headers.ContentType = new("image/jpeg");
            using var r = await Http.PostAsync($"{Config.Backend}/rp/shots/{Uri.EscapeDataString(id)}"
                + (error is null ? "" : "?error=" + Uri.EscapeDataString(error)), body);
            Log.Write($"remote shot {id}: {error ?? jpeg!.Length + " bytes"}, upload {(int)r.StatusCode}");
            if (jpeg != null && r.IsSuccessStatusCode) Notice();
            return true;
        }
        catch (Exception ex) { Log.Write("remote shot: " + ex.GetType().Name); return false; }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private static async Task<byte[]> ShootAsync()
    {
        var shot = await GameCapture.CaptureAsync(MaxWidth, false);
        return GameCapture.EncodeJpeg(shot.Image, MaxBytes);
    }

    private static void Notice() => Application.Current?.Dispatcher.BeginInvoke(() =>
    {
        string text = Loc.T("shot_notice");
        OnShotNotice?.Invoke(text);
        ShotToast.Show(text, null, true, null); // the launcher is minimized while the game runs
    });

    private sealed record Pending(string? Id);
}
