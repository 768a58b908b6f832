using NG.Setup;
using Xunit;

namespace NG.Launcher.Tests;

public class SetupTests
{
    [Fact]
    public void Install_copies_the_launcher_build_beside_the_setup_but_not_the_setup()
    {
        var root = Directory.CreateTempSubdirectory("ng-setup-").FullName;
        string from = Path.Combine(root, "setup"), to = Path.Combine(root, "NG");
        string[] launcher = ["MiteTo.dll", "MiteTo.exe", Path.Combine("runtimes", "win", "x.dll")];
        foreach (var f in launcher.Append("NG.Setup.dll").Append("NG.Setup.exe"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(from, f))!);
            File.WriteAllBytes(Path.Combine(from, f), new byte[10]);
        }
        Assert.Equal(30, LauncherFiles.Copy(from, to));
        Assert.Equal(launcher.Order(), Directory.GetFiles(to, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(to, f)).Order());
        Directory.Delete(root, true);
    }
}
