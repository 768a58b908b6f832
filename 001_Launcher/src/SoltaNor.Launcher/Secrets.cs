namespace SoltaNor.Launcher;

/// <summary>Values kept out of the repository: the Discord application id, from NG_BOHEMIA_DISCORD_APP (empty turns presence off).</summary>
public sealed class Secrets
{
    public static Secrets Local { get; } = new();
    public string DiscordAppId { get; set; } = Environment.GetEnvironmentVariable("NG_BOHEMIA_DISCORD_APP") ?? "";
}
