using System.Runtime.CompilerServices;

namespace NG.Launcher.Tests;

/// <summary>The test run's own user folders, made fresh for each run before any launcher class reads them:
/// settings, logs, shots, crash reports and backups never touch the profile of whoever runs the tests.
/// On Linux GetFolderPath takes them from the XDG settings and gives "" for a folder that doesn't exist.</summary>
static class Profile
{
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Directory.CreateTempSubdirectory("ng-tests-").FullName;
        foreach (var (name, dir) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"),
                     ("XDG_DOCUMENTS_DIR", "Documents"), ("XDG_PICTURES_DIR", "Pictures") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(root, dir)).FullName);
        Environment.CurrentDirectory = root;      // what the launcher looks for under the working folder (Steam)
    }
}
