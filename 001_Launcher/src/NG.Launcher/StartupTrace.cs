namespace NG.Launcher;

/// <summary>Слід старту: кроки запуску й ремонту одразу лягають у журнал лаунчера на диску,
/// тож їх несе кожен звіт (Log.Tail), навіть якщо лаунчер упаде наступної миті.</summary>
public static class StartupTrace
{
    public static string Version { get; } = typeof(StartupTrace).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static void Step(string step, string detail) => Log.Write($"слід: {step} — {detail}");
}
