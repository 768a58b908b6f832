using System;
using System.IO;

namespace SoltaNor.Launcher;

// The RP side's folders: its brand id (the one Loc writes into texts) under %APPDATA% and %LOCALAPPDATA%.
public static class Brand
{
    public static string RoamingDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObroLin");

    public static string LocalDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObroLin");
}
