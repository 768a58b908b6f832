using System.Diagnostics;
using System.IO;
using System.Security;

namespace NG.Launcher;

/// <summary>Запуск клієнта NG MMORPG: сервер входу, акаунт, мова клієнта і вибір профілю сервера
/// (версія квитка, uid, HackShield, «паспорт»).</summary>
public static class GameLauncher
{
    /// <summary>Скільки чекаємо після старту: клієнт, що закрився за цей час, не запустився.</summary>
    private static readonly TimeSpan EarlyExit = TimeSpan.FromSeconds(2);

    public static Process Launch(string exe, string loginHost, int loginPort, string? user, string? hash,
        string gameLocale, LaunchProfile profile, string? token)
    {
        ClientConfig.Apply(Settings.Current);
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exe))!,
        };
        foreach (var a in Arguments(loginHost, loginPort, user, profile.Passport ? token : hash, gameLocale, profile))
            psi.ArgumentList.Add(a);
        var p = Process.Start(psi) ?? throw new InvalidOperationException("процес гри не створено");
        Log.Write($"запуск гри: {Path.GetFileName(exe)} pid={p.Id}, вхід {loginHost}:{loginPort}, мова {gameLocale}, квиток {profile.TicketVersion}"
            + (profile.AddUid ? " +uid" : "") + (profile.Passport ? " (паспорт)" : "") + (profile.HackShield ? "" : ", без HackShield"));
        if (!p.WaitForExit(EarlyExit)) return p;
        int code = p.ExitCode;
        p.Dispose();
        throw new GameExitedEarlyException(code);
    }

    /// <summary>Командний рядок клієнта: -t (вхід за квитком), сервер входу, мова, квиток
    /// authTicket версії профілю з логіном і паролем (для «паспорта» — одноразовий token),
    /// -uid з логіном для профілів 3.x/5.x, +hs_enable 0 для серверів без HackShield.</summary>
    private static List<string> Arguments(string host, int port, string? user, string? secret, string locale, LaunchProfile profile)
    {
        var args = new List<string> { "-t", "+auth_ip", host, "+auth_port", port.ToString(), "+com_lang", locale, "-ticket",
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><authTicket version=\"{profile.TicketVersion}\"><storeToken>1</storeToken>"
            + $"<username>{SecurityElement.Escape(user ?? "")}</username><password>{SecurityElement.Escape(secret ?? "")}</password></authTicket>" };
        if (profile.AddUid) args.AddRange(["-uid", user ?? ""]);
        if (!profile.HackShield) args.AddRange(["+hs_enable", "0"]);
        return args;
    }

    /// <summary>Запущений клієнт гри (за GameExeAlias.ProcessNames) або null.</summary>
    public static Process? FindRunning()
    {
        Process? found = null;
        foreach (var p in GameExeAlias.FindRunning())
            if (found is null && !GameProcess.HasExited(p)) found = p;
            else p.Dispose();
        return found;
    }
}
