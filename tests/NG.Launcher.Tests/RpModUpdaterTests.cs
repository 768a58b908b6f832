using System.Security.Cryptography;
using System.Text;
using NG.Launcher.Tests;
using Bohemia = NgPortal.Bohemia;
using Xunit;

namespace SoltaNor.Launcher.Tests;

/// <summary>The mod Updater against the stand-in RP backend. Its state lives under Brand.LocalDir,
/// keyed by the game folder, so every test uses a game folder of its own.</summary>
public class RpModUpdaterTests
{
    static readonly IProgress<UpdateProgress> Quiet = new Progress<UpdateProgress>();

    static void Put(string root, string rel, string text)
    {
        var p = ModPaths.Full(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
    }

    static string Read(string root, string rel) => File.ReadAllText(ModPaths.Full(root, rel));

    [Fact]
    public async Task Installs_verifies_and_uninstalls_the_mod_from_the_backend()
    {
        _ = Portal.Url;
        string mod = Path.Combine(Portal.Root, "rp", "mod"), game = Path.Combine(Path.GetTempPath(), "ng-rp-" + Guid.NewGuid().ToString("N"));
        string id = Guid.NewGuid().ToString("N"), pak = "Mods/NGMP/mod.pak", xml = "Mods/NGMP/data/a b.xml", dll = "Bin/Win64MasterMasterSteamPGO/dinput8.dll";
        Put(mod, pak, "pak " + id);
        Put(mod, xml, "<x>" + id + "</x>");
        Put(mod, dll, "loader " + id);
        Bohemia.ModVersion = "v-" + id;
        Bohemia.Remove = ["Mods/NGMP/old.pak"];
        Put(game, dll, "foreign");
        Put(game, "Mods/NGMP/old.pak", "old");

        var u = new Updater(game);
        var m = await Api.GetManifestAsync();
        var plan = await u.CheckAsync(m, false, Quiet, default);
        Assert.Equal(3, plan.Files.Count);
        Assert.Equal(["Mods/NGMP/old.pak"], plan.Remove);
        await u.ApplyAsync(m, plan, Quiet, default);
        Assert.Equal("pak " + id, Read(game, pak));
        Assert.Equal("<x>" + id + "</x>", Read(game, xml));
        Assert.Equal("loader " + id, Read(game, dll));
        Assert.False(File.Exists(ModPaths.Full(game, "Mods/NGMP/old.pak")));
        Assert.Equal("v-" + id, u.InstalledModVersion);

        // A changed file of the same size and time passes the quick check; the full SHA-256 finds it.
        var p = ModPaths.Full(game, pak);
        var at = File.GetLastWriteTimeUtc(p);
        File.WriteAllText(p, "PAK " + id);
        File.SetLastWriteTimeUtc(p, at);
        Assert.True((await u.CheckAsync(m, false, Quiet, default)).IsEmpty);
        Assert.Equal(pak, Assert.Single((await u.CheckAsync(m, true, Quiet, default)).Files).Path);

        Assert.Equal(3, u.Uninstall());
        Assert.Equal("foreign", Read(game, dll));
        Assert.False(File.Exists(p));
        Assert.False(u.AnyInstalled);
        Directory.Delete(game, true);
    }

    // The Updater backs up the player's own file at a mod path and puts it back on Uninstall:
    // that file makes no install an update, before or after.
    [Fact]
    public async Task A_players_own_file_at_a_mod_path_leaves_the_install_fresh_before_and_after_uninstall()
    {
        _ = Portal.Url;
        string mod = Path.Combine(Portal.Root, "rp", "mod"), game = Path.Combine(Path.GetTempPath(), "ng-rp-" + Guid.NewGuid().ToString("N"));
        string dll = "Bin/Win64MasterMasterSteamPGO/dinput8.dll";
        Put(mod, dll, "loader " + Guid.NewGuid().ToString("N"));
        Put(game, dll, "own");

        var u = new Updater(game);
        var m = await Api.GetManifestAsync();
        var plan = await u.CheckAsync(m, false, Quiet, default);
        Assert.True(plan.FreshInstall);
        await u.ApplyAsync(m, plan, Quiet, default);
        u.Uninstall();
        Assert.True((await u.CheckAsync(m, false, Quiet, default)).FreshInstall);
        Directory.Delete(game, true);
    }

    // The backup of the player's own file fails (a folder stands where the copy goes): the apply stops, the file stays.
    [Fact]
    public async Task A_failed_backup_stops_the_apply_before_the_players_file_is_overwritten()
    {
        _ = Portal.Url;
        string mod = Path.Combine(Portal.Root, "rp", "mod"), game = Path.Combine(Path.GetTempPath(), "ng-rp-" + Guid.NewGuid().ToString("N"));
        string dll = "Bin/Win64MasterMasterSteamPGO/dinput8.dll";
        Put(mod, dll, "loader " + Guid.NewGuid().ToString("N"));
        Put(game, dll, "own");
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(game).ToLowerInvariant())))[..16];
        var backup = Path.Combine(Brand.LocalDir, "backup", key);
        Directory.CreateDirectory(ModPaths.Full(backup, dll));

        var u = new Updater(game);
        var m = await Api.GetManifestAsync();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(async () => await u.ApplyAsync(m, await u.CheckAsync(m, false, Quiet, default), Quiet, default));
        Assert.Equal("own", Read(game, dll));
        Directory.Delete(game, true);
        Directory.Delete(backup, true);
    }

    // A download of the right length whose content is not gzip fails the apply once; the next apply downloads it anew.
    [Fact]
    public async Task A_corrupt_download_is_dropped_so_the_next_apply_fetches_it_again()
    {
        _ = Portal.Url;
        string mod = Path.Combine(Portal.Root, "rp", "mod"), game = Path.Combine(Path.GetTempPath(), "ng-rp-" + Guid.NewGuid().ToString("N"));
        string xml = "Mods/NGMP/data/a b.xml", text = "<x>" + Guid.NewGuid().ToString("N") + "</x>";
        Put(mod, xml, text);
        var u = new Updater(game);
        var m = await Api.GetManifestAsync();
        var f = m.Files.Single(f => ModPaths.Normalize(f.Path) == xml);
        var tmp = Path.Combine(Brand.LocalDir, "tmp", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(xml + "|" + f.Sha256)))[..32] + ".gz");
        Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
        File.WriteAllBytes(tmp, new byte[f.GzSize]);

        await Assert.ThrowsAsync<InvalidDataException>(async () => await u.ApplyAsync(m, await u.CheckAsync(m, false, Quiet, default), Quiet, default));
        Assert.False(File.Exists(ModPaths.Full(game, xml) + ".ObroLintmp"));
        await u.ApplyAsync(m, await u.CheckAsync(m, false, Quiet, default), Quiet, default);
        Assert.Equal(text, Read(game, xml));
        Directory.Delete(game, true);
    }
}
