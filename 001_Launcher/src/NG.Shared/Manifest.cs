namespace NG.Shared;

/// <summary>
/// Index of the current channel state.
/// </summary>
public class Manifest
{
    /// <summary>
    /// Defaults to 1 when the manifest omits the field.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime Generated { get; set; }
    /// <summary>
    /// Launcher, Pak and Server start as null despite their non-nullable types; default! only
    /// silences the compiler, so they are set only when the manifest supplies them.
    /// </summary>
    public LauncherEntry Launcher { get; set; } = default!;
    public FileEntry Pak { get; set; } = default!;
    public ServerEntry Server { get; set; } = default!;
    /// <summary>Additional client files.</summary>
    public List<FileEntry> Files { get; set; } = new();
    /// <summary>Cumulative patches over Pak.</summary>
    public List<PakPatchEntry> PakPatches { get; set; } = new();
    /// <summary>
    /// Content batches; empty when there are none.
    /// </summary>
    public List<ContentBatch> ContentBatches { get; set; } = new();
    /// <summary>Self-update archive.</summary>
    public ArchiveEntry? Archive { get; set; }
    /// <summary>
    /// Channel the updater is redirected to (e.g. "rc"). Empty = own channel.
    /// </summary>
    public string? RedirectChannel { get; set; }
    /// <summary>
    /// Optional alternative origin for files.
    /// </summary>
    public string? FilesBase { get; set; }
    /// <summary>Radio stream config; null/absent = no player.</summary>
    public RadioEntry? Radio { get; set; }
}

/// <summary>
/// Radio config from the server manifest.
/// </summary>
public class RadioEntry
{
    /// <summary>Stream URL.</summary>
    public string? StreamUrl { get; set; }
    /// <summary>Metadata status URL.</summary>
    public string? StatusUrl { get; set; }
    /// <summary>
    /// Defaults to true, so a radio block that omits the flag counts as enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Station title.</summary>
    public string? Title { get; set; }
    /// <summary>Station/show URL.</summary>
    public string? SiteUrl { get; set; }
}

/// <summary>
/// All members are optional; strings the manifest omits stay null.
/// </summary>
public class ServerEntry
{
    public string? LoginHost { get; set; }
    /// <summary>
    /// Stays 0 when absent; no default port is applied here.
    /// </summary>
    public int LoginPort { get; set; }
    /// <summary>client_config.json profile.</summary>
    public string? ClientProfile { get; set; }
    /// <summary>Client handshake locale (e.g. "uk_UA").</summary>
    public string? GameLocale { get; set; }
    /// <summary>Pak format hint.</summary>
    public string? PakFormat { get; set; }
    /// <summary>Documents subfolder.</summary>
    public string? DocumentsFolder { get; set; }
    /// <summary>Client version required by login server (for example 3.5.0.4).</summary>
    public string? ClientVersion { get; set; }
    /// <summary>AutoLogin, Token, or auto.</summary>
    public string? AuthMode { get; set; }
    /// <summary>Game executable.</summary>
    public string? GameExe { get; set; }
    /// <summary>Process that is launched.</summary>
    public string? LaunchExe { get; set; }
}
/// <summary>
/// Cumulative client.pak patch.
/// </summary>
public class PakPatchEntry
{
    /// <summary>
    /// Name and Md5 default to empty strings rather than null when omitted.
    /// </summary>
    public string Name { get; set; } = "";
    public long Size { get; set; }
    /// <summary>MD5 checksum.</summary>
    public string Md5 { get; set; } = "";
    /// <summary>Compressed-file size (if the server publishes .gz).</summary>
    public long GzSize { get; set; }
}
