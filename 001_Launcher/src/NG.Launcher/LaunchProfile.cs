/*
 * Holds the launch settings for each server family as four shared instances that can't be changed
 * after creation; For maps a profile name, trimmed and compared in lower case, onto one of them.
 */
namespace NG.Launcher;

/// <summary>
/// Server-specific launch parameters, picked by the server's profile name.
/// </summary>
public sealed class LaunchProfile
{
    /// <summary>
    /// Trion12 uses every default: ticket version 1.2, HackShield on, no UID, no passport; null,
    /// empty or unknown names fall back to it.
    /// </summary>
    public static readonly LaunchProfile Trion12 = new();
    /// <summary>
    /// Trion35 and Trion50 carry the same settings but stay separate instances.
    /// </summary>
    public static readonly LaunchProfile Trion35 = new() { TicketVersion = "1.2", AddUid = true, HackShield = false };
    public static readonly LaunchProfile Trion50 = new() { TicketVersion = "1.2", AddUid = true, HackShield = false };
    public static readonly LaunchProfile Passport10 = new() { Passport = true, HackShield = false };

    public bool AddUid { get; init; }
    public bool Passport { get; init; }
    public string TicketVersion { get; init; } = "1.2";
    public bool HackShield { get; init; } = true;

    /// <param name="name">ServerParams.LaunchProfile value: "passport10", "5070"/"trion50",
    /// "3x"/"trion35" and their aliases; empty/unknown = Trion12.</param>
    public static LaunchProfile For(string? name) => (name ?? "").Trim().ToLowerInvariant() switch
    {
        "passport10" or "10" or "10.0" or "cn10" or "10.0.2.13" => Passport10,
        "5070" or "trion50" or "5.0.7.0" or "5.0.7" or "aafree" => Trion50,
        "3x" or "3030" or "trion35" or "3.0.3.0" => Trion35,
        _ => Trion12,
    };
}
