using SoltaNor.Launcher;
using Xunit;

namespace NG.Launcher.Tests;

public class ModPathsTests
{
    [Theory]
    [InlineData("Mods/NGMP/mod.pak", true)]
    [InlineData("mods\\ngmp\\data\\x.xml", true)]
    [InlineData("Bin/Win64MasterMasterSteamPGO/dinput8.dll", true)]
    [InlineData("Bin/Win64MasterMasterSteamPGO/other.dll", false)]
    [InlineData("Mods/NGMP/", false)]
    [InlineData("Mods/NGMP/../../evil.dll", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("C:/Windows/x.dll", false)]
    [InlineData("Mods/NGMP/a./b", false)]
    [InlineData("Mods/KCD2Online/old.pak", false)]
    public void Only_whitelisted_paths_are_allowed(string rel, bool allowed)
        => Assert.Equal(allowed, ModPaths.IsAllowed(rel));

    [Fact]
    public void The_former_mod_folder_is_removable_but_not_allowed()
    {
        Assert.True(ModPaths.IsRemovable("Mods/KCD2Online/old.pak"));
        Assert.True(ModPaths.IsRemovable("Mods/NGMP/x.pak"));
        Assert.False(ModPaths.IsRemovable("Mods/KCD2Online/"));
        Assert.False(ModPaths.IsRemovable("Mods/Other/x.pak"));
    }
}
