namespace SoltaNor.Launcher;

/// <summary>A game install on this machine, wherever it came from.</summary>
/// <param name="Root">The game root directory.</param>
/// <param name="Source">Detector that found it.</param>
/// <param name="Distribution">Who distributes it (e.g. "steam", "epic") — decides whether the game is launched through that store's own client.</param>
/// <param name="ExeExists">False while a store is still downloading.</param>
/// <param name="SteamFullyInstalled">Steam only: null for everyone else, otherwise whether Steam has finished installing the game.</param>
/// <param name="DownloadFraction">Download progress as a fraction, or null when not known.</param>
/// <param name="EpicAppName">Epic only: the app name used to launch the game through the Epic client, or null otherwise.</param>
public sealed record GameInstall(
    string Root,
    string Source,
    string Distribution,
    bool ExeExists,
    bool? SteamFullyInstalled = null,
    double? DownloadFraction = null,
    string? EpicAppName = null)
{
    /// <summary>True only once the executable is on disk and, for Steam, Steam has not reported the install as unfinished.</summary>
    public bool IsComplete => ExeExists && SteamFullyInstalled != false;
    /// <summary>
    /// Recomputed from Root on every read rather than stored, so it follows Root after a
    /// with-expression and takes no part in record equality.
    /// </summary>
    public string BinDir => GameLocation.BinDir(Root);
    /// <summary>
    /// Derived from Root the same way, while ExeExists is recorded separately, so having this path
    /// does not mean the file is on disk.
    /// </summary>
    public string Exe => GameLocation.ExePath(Root);
}
