using Xunit;

namespace SoltaNor.Launcher.Tests;

/// <summary>A fake KCD2 install in a temp folder of its own per test.</summary>
public abstract class FakeGame : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "ng-kcd2-" + Guid.NewGuid().ToString("N"));

    protected string Game(string root)
    {
        Directory.CreateDirectory(GameLocation.BinDir(root));
        File.WriteAllText(GameLocation.ExePath(root), "");
        return root;
    }

    protected static void Put(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public void Dispose() { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
}

public class RpGameLocationTests : FakeGame
{
    // On Linux the registry reads fail (caught) and every path loses its '/' to '\', so of the Steam
    // roots only "Program Files (x86)\Steam" runs: GetFolderPath gives "" here, i.e. "Steam" under
    // the current folder. The library it lists in libraryfolders.vdf is a folder name there as well.
    [Fact]
    public void Finds_kcd2_in_a_steam_library_and_keeps_a_saved_manual_folder()
    {
        string lib = "ng-steamlib-" + Guid.NewGuid().ToString("N"), steam = Path.GetFullPath("Steam");
        bool ownSteam = !Directory.Exists(steam);
        try
        {
            Put(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{lib}\"\n\t}}\n}}\n");
            Put(Path.Combine(lib, "steamapps", "appmanifest_1771300.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"1771300\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t\"KingdomComeDeliverance2\"\n" +
                "\t\"BytesToDownload\"\t\t\"100\"\n\t\"BytesDownloaded\"\t\t\"100\"\n}\n");
            string found = Game(Path.GetFullPath(Path.Combine(lib, "steamapps", "common", "KingdomComeDeliverance2")));

            var best = GameLocation.FindBest();
            Assert.NotNull(best);
            Assert.Equal(found, Path.GetFullPath(best.Root));
            Assert.Equal(("steam", "steam", true), (best.Source, best.Distribution, best.IsComplete));

            string manual = Game(Path.Combine(Dir, "KCD2"));
            best = GameLocation.FindBest(manual, savedIsManual: true);
            Assert.Equal((manual, "manual"), (best!.Root, best.Source));
        }
        finally
        {
            Directory.Delete(lib, true);
            if (ownSteam) Directory.Delete(steam, true);
        }
    }
}

public class RpGameConfigTests : FakeGame
{
    const string Token = "0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void WriteMultiplayer_writes_server_name_and_ng_login_in_place()
    {
        string root = Game(Dir), cfg = ModConfig.GeneralCfg(root);
        Put(cfg, "[Multiplayer]\n# mine\nAddress = 10.0.0.1:1\n");
        Assert.True(ModConfig.WriteMultiplayer(root, "127.0.0.1:27020", "Henry Smith", "Realm RP", "player_1", Token));
        var text = File.ReadAllText(cfg);
        Assert.Equal(("127.0.0.1:27020", "Henry Smith"), ModConfig.Read(root));
        Assert.Contains("# mine", text);
        Assert.Single(text.Split('\n'), l => l.StartsWith("Address ="));
        Assert.Contains("Server Name = Realm RP", text);
        Assert.Contains("NG Account = player_1", text);
        Assert.Contains("NG Launch Token = " + Token.ToLowerInvariant(), text);
    }

    [Theory]
    [InlineData("player_1", "abc")]
    [InlineData("bad login!", Token)]
    public void WriteMultiplayer_leaves_out_an_invalid_ng_pair(string? login, string token)
    {
        string root = Game(Dir);
        Assert.True(ModConfig.WriteMultiplayer(root, "127.0.0.1:27020", "Henry", "Realm RP", login, token));
        Assert.DoesNotContain("NG ", File.ReadAllText(ModConfig.GeneralCfg(root)));
    }

    [Fact]
    public void Language_intro_and_fps_limit_are_written_to_user_cfg()
    {
        string root = Game(Dir), cfg = GameLanguage.UserCfg(root);
        Put(cfg, "-- g_language = russian\r\ng_language = english\r\nr_Fullscreen = 1\r\nsys_MaxFPS = 144\r\n");
        Assert.True(GameLanguage.Apply(root, "uk"));
        Assert.False(GameLanguage.Apply(root, "uk"));
        Assert.True(GameIntro.Apply(root));
        Assert.True(GameFpsLimit.Apply(root, true));
        Assert.Equal(["-- g_language = russian", "g_language = ukrainian", "r_Fullscreen = 1", "-- ObroLin:LimitFps", "sys_MaxFPS = 60",
            "g_skipIntro = 1", "wh_sys_SkipStartupVideoWhenPossible = 1"], File.ReadAllLines(cfg));
        Assert.Equal("ukrainian", GameLanguage.Current(root));
        Assert.True(GameFpsLimit.Apply(root, false));
        Assert.DoesNotContain(File.ReadAllLines(cfg), l => l.Contains("MaxFPS"));
    }
}

public class RpModIsolationTests : FakeGame
{
    readonly string _game, _order;

    public RpModIsolationTests()
    {
        ModIsolation.JournalDir = Path.Combine(Dir, "journal");
        _game = Game(Path.Combine(Dir, "lib", "steamapps", "common", "KingdomComeDeliverance2"));
        _order = ModIsolation.OrderFile(_game);
        Put(Path.Combine(_game, "Mods", "NGMP", "mod.manifest"), "<kcd_mod><info><name>NG MP</name><modid>ngmp</modid></info></kcd_mod>");
        Put(Path.Combine(_game, "Mods", "Horses", "mod.manifest"), "<kcd_mod><info><name>Horses</name><modid>horses</modid></info></kcd_mod>");
        Put(Path.Combine(Dir, "lib", "steamapps", "workshop", "content", "1771300", "42", "mod.manifest"), "<kcd_mod><info><name>Maps</name></info></kcd_mod>");
    }

    [Fact]
    public void Apply_turns_other_mods_off_and_RestorePending_turns_them_back_on()
    {
        Put(_order, "horses\r\nngmp\r\n");
        var r = ModIsolation.Apply(_game, ModIsolation.WorkshopDir(_game));
        Assert.Equal(["Maps", "Horses"], r.Others.Select(m => m.Name));
        Assert.Equal("ngmp\r\n", File.ReadAllText(_order));
        Assert.False(ModIsolation.RestorePending(() => true));
        Assert.True(ModIsolation.RestorePending(() => false));
        Assert.Equal("horses\r\nngmp\r\n", File.ReadAllText(_order));
        Assert.False(ModIsolation.HasPending);
    }

    [Fact]
    public void After_a_crash_the_journal_gives_the_mods_back()
    {
        Assert.True(ModIsolation.Apply(_game, null).Changed);
        // The launcher dies here; what is left is the journal, read at the next start.
        Assert.True(ModIsolation.HasPending);
        Assert.True(ModIsolation.RestorePending(() => false));
        Assert.False(File.Exists(_order));
    }
}
