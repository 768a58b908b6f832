using System;

namespace SoltaNor.Launcher;

/// <summary>The RP backend's address. NG_PORTAL (e.g. http://127.0.0.1:5077) points it at this
/// machine; without it the launcher uses its own host (HostResolver.BohemiaHost).</summary>
public static class Config
{
    public static string Backend =>
        (Environment.GetEnvironmentVariable("NG_PORTAL") is { Length: > 0 } p ? p : "https://" + NG.Launcher.HostResolver.BohemiaHost).TrimEnd('/');

    /// <summary>A mod file on the RP backend ("files/Mods/NGMP/….gz"), each segment escaped.</summary>
    public static string DownloadUrl(string rel) =>
        Backend + "/rp/" + string.Join('/', rel.Split('/').Select(Uri.EscapeDataString));
}
