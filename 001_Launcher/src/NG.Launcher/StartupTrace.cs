namespace NG.Launcher;

/// <summary>Слід старту: кроки запуску й ремонту одразу лягають у журнал лаунчера на диску,
/// тож їх несе кожен звіт (Log.Tail), навіть якщо лаунчер упаде наступної миті.</summary>
public static class StartupTrace
{
    public static string Version => SoltaNor.Launcher.StartupInfo.Version;

    public static void Step(string step, string detail) => Log.Write($"слід: {step} — {detail}");
}
