using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using NG.Shared;

namespace NG.Launcher;

/// <summary>Самооновлення лаунчера з маніфесту каналу: новий exe стає на місце запущеного, старий —
/// &lt;exe&gt;.old (його прибирає Updater.CleanupOldLauncher на наступному старті), лаунчер перезапускається.</summary>
public static class SelfUpdate
{
    public enum Outcome { Failed, Restarting }

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NG");

    /// <summary>Резервна копія лаунчера в теці користувача: сюди стає нова версія, коли тека лаунчера
    /// закрита на запис (Installation.HealDuplicates потім переносить її на місце).</summary>
    public static string FallbackExe => Path.Combine(Dir, Installation.ExeName);

    public static Task<bool> IsNeededAsync(Manifest m) =>
        Task.FromResult(m.Launcher is { Version.Length: > 0 } l && MainWindow.ParseVersion(l.Version) > MainWindow.ParseVersion(StartupTrace.Version));

    /// <summary>Завантажує exe нової версії в %LOCALAPPDATA%\NG\update і звіряє Size та Sha256; progress — відсотки.</summary>
    public static async Task<string> DownloadAsync(Manifest m, IProgress<int>? progress, CancellationToken ct)
    {
        var l = m.Launcher;
        Directory.CreateDirectory(Path.Combine(Dir, "update"));
        var file = Path.Combine(Dir, "update", $"MiteTo-{l.Version}.exe");
        Log.Write($"самооновлення: завантажую {l.Version}");
        var url = l.Path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? l.Path : Config.DownloadUrl(l.Path);
        using (var resp = await Api.Download.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            await using var net = await resp.Content.ReadAsStreamAsync(ct);
            await using var fs = File.Create(file);
            var buf = new byte[1 << 20];
            long got = 0;
            int n;
            while ((n = await net.ReadAsync(buf, ct)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                progress?.Report((int)((got += n) * 100 / Math.Max(1, l.Size)));
            }
        }
        long size;
        string sha;
        await using (var fs = File.OpenRead(file))
            (size, sha) = (fs.Length, Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct)));
        if (size != l.Size || !sha.Equals(l.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(file);
            Log.Write($"самооновлення: {l.Version} — розмір або SHA-256 не збігся, файл видалено");
            throw new InvalidDataException("launcher " + l.Version);
        }
        return file;
    }

    /// <summary>Ставить новий exe на місце запущеного й перезапускає лаунчер. Тека закрита на запис:
    /// з allowUac — запит UAC (перед ним beforeUac показує пояснення), без — нова версія йде в FallbackExe.</summary>
    public static Task<Outcome> InstallAsync(string file, bool allowUac, Action? beforeUac)
    {
        var exe = Environment.ProcessPath!;
        try
        {
            File.Move(exe, exe + ".old", true);
            try { File.Copy(file, exe, true); }
            catch { File.Move(exe + ".old", exe, true); throw; }
            Log.Write("самооновлення: " + exe + " замінено — перезапуск");
            return Task.FromResult(Restart(exe, false));
        }
        catch (UnauthorizedAccessException) when (allowUac)
        {
            beforeUac?.Invoke();
            Log.Write("самооновлення: тека лаунчера закрита на запис — запит UAC");
            return Task.FromResult(Restart(exe, true, $"move /y \"{exe}\" \"{exe}.old\" & copy /y \"{file}\" \"{exe}\" & "));
        }
        catch (UnauthorizedAccessException)
        {
            File.Copy(file, FallbackExe, true);
            Log.Write("самооновлення: тека лаунчера закрита на запис — нова версія в " + FallbackExe);
            return Task.FromResult(Restart(FallbackExe, false));
        }
        catch (Exception ex)
        {
            Log.Write("самооновлення: заміна exe не вдалась — " + ex.GetType().Name);
            return Task.FromResult(Outcome.Failed);
        }
    }

    // новий лаунчер стартує, коли цей уже закрився (пауза ping, як в Installation.Uninstall)
    private static Outcome Restart(string exe, bool runas, string steps = "")
    {
        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 3 > nul & {steps}start \"\" \"{exe}\"")
                { UseShellExecute = runas, Verb = runas ? "runas" : "", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            return Outcome.Restarting;
        }
        catch (Win32Exception ex)
        {
            Log.Write("самооновлення: перезапуск не вдався — " + ex.Message);
            return Outcome.Failed;
        }
    }
}
