using System.IO;
using NG.Shared;

namespace NG.Launcher;

/// <summary>Параметри сервера з блоку server маніфесту каналу; оновлюються на кожній перевірці гри.</summary>
public static class ServerParams
{
    private static ServerEntry _s = new();

    public static void ApplyFrom(Manifest m)
    {
        _s = m.Server ?? new ServerEntry();
        NgPak.Format = string.IsNullOrWhiteSpace(_s.PakFormat) ? NgPak.FormatXl : _s.PakFormat.Trim();
        GameLocation.GameExeRelative = GameExe;
    }

    /// <summary>Exe гри відносно теки гри.</summary>
    public static string GameExe => string.IsNullOrWhiteSpace(_s.GameExe) ? "bin32/archeage.exe" : _s.GameExe;

    public static string GameExePath(string installDir) => Path.Combine(installDir, GameExe);

    /// <summary>Копія exe під назвою запуску — поряд з exe гри; null, якщо сервер її не задав.</summary>
    public static string? LaunchExePath(string? installDir) =>
        string.IsNullOrWhiteSpace(_s.LaunchExe) || string.IsNullOrEmpty(installDir) ? null
            : Path.Combine(Path.GetDirectoryName(GameExePath(installDir))!, Path.GetFileName(_s.LaunchExe));

    /// <summary>Тека гри в Documents (system.cfg); сервер її не задав — ArcheAge.</summary>
    public static string DocumentsFolder => string.IsNullOrWhiteSpace(_s.DocumentsFolder) ? "ArcheAge" : _s.DocumentsFolder;

    public static string LoginHost => _s.LoginHost ?? "";
    public static int LoginPort => _s.LoginPort;

    /// <summary>Без адреси сервера входу гру не запускаємо.</summary>
    public static bool CanLaunch => !string.IsNullOrWhiteSpace(LoginHost) && LoginPort > 0;

    /// <summary>Вхід за одноразовим «паспортом» порталу (AuthMode Token).</summary>
    public static bool IsPassport => string.Equals(_s.AuthMode, "Token", StringComparison.OrdinalIgnoreCase);

    public static LaunchProfile Profile(Settings s) => LaunchProfile.For(_s.ClientProfile);

    /// <summary>Мова гри, яку задає сервер; null — гра йде мовою лаунчера.</summary>
    public static string? GameLocaleForced => string.IsNullOrWhiteSpace(_s.GameLocale) ? null : _s.GameLocale;

    /// <summary>Слот мови клієнта (як у MainWindow.GameLocales): заданий сервером або за мовою лаунчера.</summary>
    public static string GameLocale(Settings s) =>
        GameLocaleForced ?? MainWindow.GameLocales[s.Language switch { "en" => 1, "ru" => 2, _ => 0 }].Item1;
}
