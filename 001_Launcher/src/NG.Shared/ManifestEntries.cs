namespace NG.Shared;

/// <summary>
/// Client file (or the base game_pak), served as files/&lt;Path&gt;.gz.
/// </summary>
public class FileEntry
{
    /// <summary>Path in the install folder, '/' separated.</summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    /// <summary>SHA-256 of the unpacked file, lowercase hex.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>Size of the served .gz.</summary>
    public long GzSize { get; set; }
    /// <summary>Build of the base pak (Pak only).</summary>
    public string? BaseId { get; set; }
}

/// <summary>
/// Content batch: a .gz of a pak whose files go into game_pak, with a marker.
/// </summary>
public class ContentBatch
{
    public string Id { get; set; } = "";
    /// <summary>Apply order, ascending.</summary>
    public int Order { get; set; }
    /// <summary>Where the files go; "pak" = game_pak.</summary>
    public string Target { get; set; } = "";
    /// <summary>URL of the .gz, relative to the channel or absolute.</summary>
    public string Path { get; set; } = "";
    /// <summary>SHA-256 of the .gz.</summary>
    public string Sha256 { get; set; } = "";
    public long GzSize { get; set; }
    /// <summary>Unpacked size.</summary>
    public long Size { get; set; }
    public int Files { get; set; }
    public string? Title { get; set; }
}

/// <summary>
/// Whole-game archive for a fresh install.
/// </summary>
public class ArchiveEntry
{
    /// <summary>"tar.zst".</summary>
    public string Format { get; set; } = "";
    /// <summary>URL, relative to the channel or absolute.</summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long UnpackedSize { get; set; }
    /// <summary>SHA-256 of the archive.</summary>
    public string Sha256 { get; set; } = "";
    public long Files { get; set; }
}

/// <summary>
/// Launcher build of the channel.
/// </summary>
public class LauncherEntry
{
    public string Version { get; set; } = "";
    /// <summary>URL of the exe, relative to the channel or absolute.</summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
