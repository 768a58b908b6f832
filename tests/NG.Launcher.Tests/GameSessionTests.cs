using System.IO.Compression;
using System.Text;
using Xunit;
using RpCrash = SoltaNor.Launcher.CrashReporter;

namespace NG.Launcher.Tests;

public class GameSessionTests
{
    static string TempDir() => Directory.CreateTempSubdirectory("ng-session-").FullName;

    [Fact]
    public void Crash_codes_are_exceptions_not_clean_exits_kills_or_missing_runtimes()
    {
        Assert.True(CrashReporter.IsCrashCode(unchecked((int)0xC0000005)));
        Assert.True(CrashReporter.IsCrashCode(unchecked((int)0xE06D7363)));
        Assert.False(CrashReporter.IsCrashCode(0));
        Assert.False(CrashReporter.IsCrashCode(-1));
        Assert.False(CrashReporter.IsCrashCode(unchecked((int)0xC0000135)));
    }

    [Fact]
    public void A_minidump_gives_code_address_and_module_on_both_sides()
    {
        var path = Path.Combine(TempDir(), "game.dmp");
        var b = new byte[600];
        void U32(int at, uint v) => BitConverter.TryWriteBytes(b.AsSpan(at), v);
        void U64(int at, ulong v) => BitConverter.TryWriteBytes(b.AsSpan(at), v);
        U32(0, 0x504D444D); U32(8, 2); U32(12, 32);                     // header: 2 streams, directory at 32
        U32(32, 6); U32(36, 168); U32(40, 56);                          // ExceptionStream at 56
        U32(44, 4); U32(48, 220); U32(52, 224);                         // ModuleListStream at 224
        U32(56 + 8, 0xC0000005); U64(56 + 24, 0x10001234);
        U32(224, 2);
        (ulong Base, uint Size, string Name)[] mods = [(0x400000, 0x100000, "archeage.exe"), (0x10000000, 0x200000, "crygame.dll")];
        int name = 444;
        for (int k = 0; k < 2; k++)
        {
            int m = 228 + k * 108;
            U64(m, mods[k].Base); U32(m + 8, mods[k].Size); U32(m + 20, (uint)name);
            var s = Encoding.Unicode.GetBytes(mods[k].Name);
            U32(name, (uint)s.Length); s.CopyTo(b, name + 4); name += 4 + s.Length;
        }
        File.WriteAllBytes(path, b);

        var ng = MiniDump.Read(path, null);
        Assert.Equal((0xC0000005u, 0x10001234ul, "crygame.dll+0x1234"), (ng.Code!.Value, ng.Address!.Value, ng.Module));
        var rp = SoltaNor.Launcher.MiniDump.Read(path, null);
        Assert.Equal((ng.Code, ng.Address, ng.Module), (rp.Code, rp.Address, rp.Module));
    }

    [Fact]
    public void Rp_diagnostics_and_support_zips_hold_only_the_logs_GameLogs_names()
    {
        var root = TempDir();
        var logs = new Dictionary<string, string>
        {
            ["kcd.log"] = Path.Combine(root, "kcd.log"),
            ["error.log"] = Path.Combine(root, "error.log"),
            ["Bin/Win64MasterMasterSteamPGO/ReturnOfModding/LogOutput.log"] = Path.Combine(SoltaNor.Launcher.ModConfig.RomRoot(root), "LogOutput.log"),
        };
        foreach (var (entry, file) in logs) { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, "log " + entry); }
        Directory.CreateDirectory(Path.Combine(root, "Saves"));
        File.WriteAllText(Path.Combine(root, "Saves", "profile.whs"), "personal");
        File.WriteAllText(Path.Combine(root, "user.cfg"), "g_language = english");
        File.WriteAllText(Path.Combine(root, "old.dmp"), "not a dump");

        var diag = RpCrash.CreateDiagnostics(root, "1.2.3")!;
        try
        {
            foreach (var zip in new[] { File.ReadAllBytes(diag), RpCrash.BuildSupportLogs(root, "1.2.3")! })
            {
                using var z = new ZipArchive(new MemoryStream(zip));
                var names = z.Entries.Select(e => e.FullName).ToList();
                foreach (var (entry, _) in logs)
                    Assert.Equal("log " + entry, new StreamReader(z.GetEntry(entry)!.Open()).ReadToEnd());
                Assert.Contains("mod 1.2.3", new StreamReader(z.GetEntry("info.txt")!.Open()).ReadToEnd());
                Assert.All(names, n => Assert.True(logs.ContainsKey(n) || n == "info.txt" || n is "launcher/launcher.log" or "launcher/launcher.log.1", n));
            }
        }
        finally { File.Delete(diag); }
    }

    [Fact]
    public void Window_fits_auto_size_and_the_cfg_the_launch_writes()
    {
        GameWindow.Resolution R(int w, int h) => new(w, h);
        var d = new GameWindow.Display(R(2560, 1440), [R(2560, 1440), R(1920, 1080), R(1600, 900), R(800, 600)], R(2560, 1392));
        Assert.Equal([R(1920, 1080), R(1600, 900), R(800, 600)], GameWindow.WindowFits(d));
        Assert.Equal(R(1920, 1080), GameWindow.AutoWindow(d));
        Assert.Equal(R(1008, 689), GameWindow.AutoWindow(new(R(1024, 768), [R(1024, 768)], R(1024, 728))));

        var cfg = Path.Combine(TempDir(), "system.cfg");
        File.WriteAllLines(cfg, ["--!! encoded", SystemCfg.Swap("r_width = 640"), SystemCfg.Swap("option_sound = 1")]);
        string Read() { var c = SystemCfg.Parse(File.ReadAllLines(cfg)); return string.Join(" ", c.Get("r_fullscreen"), c.Get("r_fullscreenwindow"), c.Get("r_width"), c.Get("r_height")); }
        ClientConfig.Write(cfg, "window", "1600x900", d);
        Assert.Equal("0 0 1600 900", Read());
        ClientConfig.Write(cfg, "window", "2560x1440", d);                 // doesn't fit a window: auto
        Assert.Equal("0 0 1920 1080", Read());
        ClientConfig.Write(cfg, "borderless", "", d);
        Assert.Equal("0 1 2560 1440", Read());
        ClientConfig.Write(cfg, "fullscreen", "800x600", d);
        Assert.Equal("1 0 800 600", Read());
        var lines = File.ReadAllLines(cfg);
        Assert.Equal("--!! encoded", lines[0]);
        Assert.Single(lines, l => SystemCfg.Swap(l).StartsWith("r_width"));
    }

    static string StandIn(string body)
    {
        var exe = Path.Combine(TempDir(), "archeage");
        File.WriteAllText(exe, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return exe;
    }

    [Fact]
    public async Task Aa_launch_passes_login_server_locale_and_each_profiles_ticket_choices()
    {
        string Ticket(string secret) => $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><authTicket version=\"1.2\"><storeToken>1</storeToken><username>hero</username><password>{secret}</password></authTicket>";
        string[] common = ["-t", "+auth_ip", "127.0.0.1", "+auth_port", "1239", "+com_lang", "ukr", "-ticket"];
        var cases = new (LaunchProfile Profile, string[] Args)[]
        {
            (LaunchProfile.Trion12, [.. common, Ticket("h4sh")]),
            (LaunchProfile.Trion50, [.. common, Ticket("h4sh"), "-uid", "hero", "+hs_enable", "0"]),
            (LaunchProfile.Passport10, [.. common, Ticket("tok3n"), "+hs_enable", "0"]),
        };
        await Task.WhenAll(cases.Select(c => Task.Run(() =>
        {
            var exe = StandIn("printf '%s\\n' \"$@\" > args.txt\nexec sleep 30");
            var p = GameLauncher.Launch(exe, "127.0.0.1", 1239, "hero", "h4sh", "ukr", c.Profile, "tok3n");
            try { Assert.Equal(c.Args, File.ReadAllLines(Path.Combine(Path.GetDirectoryName(exe)!, "args.txt"))); }
            finally { Assert.True(GameProcess.Kill(p)); }
        })));

        var early = Assert.Throws<GameExitedEarlyException>(() =>
            GameLauncher.Launch(StandIn("exit 3"), "127.0.0.1", 1239, "hero", "h4sh", "ukr", LaunchProfile.Trion12, null));
        Assert.Equal(3, early.ExitCode);
    }
}

/// <summary>ServerParams is static and UpdaterTests set it too (Updater.CheckAsync applies each manifest): same collection.</summary>
[Collection(nameof(Config.Channel))]
public class ClientConfigFolderTests
{
    [Fact]
    public void The_window_mode_lands_in_the_Documents_folder_the_manifest_names()
    {
        var d = new GameWindow.Display(new(1920, 1080), [new(1920, 1080)], new(1920, 1040));
        ServerParams.ApplyFrom(new NG.Shared.Manifest { Server = new() { DocumentsFolder = "ArcheAge10" } });
        try { ClientConfig.Write(ClientConfig.CfgPath, "borderless", "", d); }
        finally { ServerParams.ApplyFrom(new NG.Shared.Manifest()); }
        var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ArcheAge10", "system.cfg");
        Assert.Equal("1", SystemCfg.Parse(File.ReadAllLines(cfg)).Get("r_fullscreenwindow"));
    }
}
