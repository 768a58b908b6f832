using NG.Setup;
using Xunit;

namespace NG.Launcher.Tests;

public class SetupTests
{
    [Fact]
    public void Install_copies_only_MiteTo_exe_from_beside_the_setup()
    {
        var root = Directory.CreateTempSubdirectory("ng-setup-").FullName;
        string from = Path.Combine(root, "setup"), to = Path.Combine(root, "NG");
        foreach (var f in new[] { "MiteTo.exe", "MiteTo.dll", "MiteTo.pdb", Path.Combine("runtimes", "win", "x.dll"), "NG.Setup.dll", "NG.Setup.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(from, f))!);
            File.WriteAllBytes(Path.Combine(from, f), new byte[10]);
        }
        Assert.Equal(10, LauncherFiles.Copy(from, to));
        Assert.Equal(["MiteTo.exe"], Directory.GetFiles(to, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(to, f)));
        Directory.Delete(root, true);
    }
}
