using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NG.Shared;
using Xunit;

namespace NG.Launcher.Tests;

/// <summary>The install/update engine as the window drives it: manifest from the stand-in, then
/// Updater.CheckAsync and ApplyAsync. Config.Channel is static: tests that set it share this collection.</summary>
[Collection(nameof(Config.Channel))]
public sealed class UpdaterTests : IDisposable
{
    static readonly IProgress<UpdateProgress> None = new Progress<UpdateProgress>();
    readonly string _dir = Path.Combine(Path.GetTempPath(), "ng-game-" + Guid.NewGuid().ToString("N"));
    readonly string _dl;

    public UpdaterTests()
    {
        _ = Portal.Url;
        Config.Channel = "t" + Guid.NewGuid().ToString("N")[..8];
        _dl = Path.Combine(Portal.Root, "dl" + Config.Channel);
        Directory.CreateDirectory(_dl);
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));
    static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);
    string Game(string rel) => Path.Combine(_dir, rel);

    static byte[] Gz(byte[] data)
    {
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(data);
        return ms.ToArray();
    }

    void Put(string rel, byte[] data)
    {
        var path = Path.Combine(_dl, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    // a file of files[]: served as files/<path>.gz, or by hash for FilesBase "cdn"
    FileEntry Serve(string path, byte[] data, bool cdn = false)
    {
        var gz = Gz(data);
        Put(cdn ? $"cdn/{Sha(data)}.gz" : $"files/{path}.gz", gz);
        return new FileEntry { Path = path, Size = data.Length, Sha256 = Sha(data), GzSize = gz.Length };
    }

    async Task<Manifest> Publish(Manifest m)
    {
        Put("manifest.json", JsonSerializer.SerializeToUtf8Bytes(m, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return (await Api.GetManifestAsync())!;
    }

    Task<UpdatePlan> Check(Manifest m, bool full = false) => new Updater(_dir).CheckAsync(m, full, None, default);
    Task Apply(Manifest m, UpdatePlan plan) => new Updater(_dir).ApplyAsync(m, plan, None, default);

    static void MakePak(string path, params (string Name, string Text)[] files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var pak = NgPak.Open(path, false, true);
        foreach (var (name, text) in files)
            Assert.True(pak.AddFileFromStream(name, new MemoryStream(Bytes(text)), DateTime.Now, DateTime.Now, false, out _));
        pak.ClosePak();
    }

    static string? ReadPak(string path, string name)
    {
        var pak = NgPak.Open(path, true);
        try { return pak.GetFileByName(name, out var f) ? new StreamReader(pak.ExportFileAsStream(f)).ReadToEnd() : null; }
        finally { pak.ClosePak(); }
    }

    FileEntry GamePak()
    {
        MakePak(Game("game_pak"), ("game/a.txt", "old a"), ("game/b.txt", "b"));
        var bytes = File.ReadAllBytes(Game("game_pak"));
        return new FileEntry { Path = "game_pak", Size = bytes.Length, Sha256 = Sha(bytes), BaseId = "base1" };
    }

    PakPatchEntry Patch(string name, string text)
    {
        var gz = Gz(Bytes(text));
        Put($"pak/{name}.gz", gz);
        return new PakPatchEntry { Name = name, Size = text.Length, Md5 = Convert.ToHexStringLower(MD5.HashData(Bytes(text))), GzSize = gz.Length };
    }

    [Fact]
    public async Task Fresh_install_from_files_resumes_a_partial_download_with_Range()
    {
        var exe = RandomNumberGenerator.GetBytes(4000);
        var files = new List<FileEntry> { Serve("bin32/archeage.exe", exe), Serve("game/read me.txt", Bytes("hello")) };
        // an earlier run left the first half of the exe's .gz; the server's first half is damaged,
        // so only a Range request for the rest gives the right file
        var gzPath = Path.Combine(_dl, "files/bin32/archeage.exe.gz");
        var gz = File.ReadAllBytes(gzPath);
        var tmp = Game(".ng/tmp/" + Sha(Bytes("bin32/archeage.exe|" + Sha(exe)))[..32] + ".gz");
        Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
        File.WriteAllBytes(tmp, gz[..2000]);
        Array.Clear(gz, 0, 2000);
        File.WriteAllBytes(gzPath, gz);

        var m = await Publish(new Manifest { Files = files });
        var plan = await Check(m);
        Assert.True(plan.FreshInstall);
        Assert.Equal(2, plan.Files.Count);
        await Apply(m, plan);

        Assert.Equal(exe, File.ReadAllBytes(Game("bin32/archeage.exe")));
        Assert.Equal("hello", File.ReadAllText(Game("game/read me.txt")));
        Assert.True((await Check(m)).IsEmpty);
    }

    // the first run is cancelled midway through the exe; by the next run the exe has new content of the same size
    [Fact]
    public async Task A_partial_download_is_not_resumed_once_the_file_has_new_content()
    {
        var m = await Publish(new Manifest { Files = [Serve("bin32/archeage.exe", RandomNumberGenerator.GetBytes(4 << 20))] });
        var plan = await Check(m);
        using var cut = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new Updater(_dir).ApplyAsync(m, plan, new CancelOnFirstBytes(cut), cut.Token));
        Assert.NotEmpty(Directory.GetFiles(Game(".ng/tmp"), "*.gz"));

        var exe = RandomNumberGenerator.GetBytes(4 << 20);
        m = await Publish(new Manifest { Files = [Serve("bin32/archeage.exe", exe)] });
        await Apply(m, await Check(m));
        Assert.Equal(exe, File.ReadAllBytes(Game("bin32/archeage.exe")));
    }

    sealed class CancelOnFirstBytes(CancellationTokenSource cts) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress p) { if (p.Fraction > 0) cts.Cancel(); }
    }

    // a .gz of the right length that is not gzip: the run fails, the next one downloads it anew
    [Fact]
    public async Task A_corrupt_download_is_dropped_so_the_next_run_fetches_it_again()
    {
        var exe = Bytes("exe");
        var m = await Publish(new Manifest { Files = [Serve("bin32/archeage.exe", exe)] });
        var tmp = Game(".ng/tmp/" + Sha(Bytes("bin32/archeage.exe|" + Sha(exe)))[..32] + ".gz");
        Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
        File.WriteAllBytes(tmp, new byte[m.Files[0].GzSize]);

        await Assert.ThrowsAsync<InvalidDataException>(async () => await Apply(m, await Check(m)));
        Assert.False(File.Exists(Game("bin32/archeage.exe.ngtmp")));
        await Apply(m, await Check(m));
        Assert.Equal("exe", File.ReadAllText(Game("bin32/archeage.exe")));
    }

    [Fact]
    public async Task Fresh_install_from_a_tar_zst_archive()
    {
        var content = new Dictionary<string, byte[]> { ["bin32/archeage.exe"] = Bytes("exe"), ["game/x.txt"] = Bytes("x") };
        var tar = new MemoryStream();
        using (var w = new TarWriter(tar, TarEntryFormat.Pax, true))
            foreach (var (name, data) in content)
                w.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(data) });
        var zst = new ZstdSharp.Compressor().Wrap(tar.ToArray()).ToArray();
        Put("game.tar.zst", zst);
        // files[] lists the same files but the server has no .gz of them: the archive must deliver them
        var m = await Publish(new Manifest
        {
            Archive = new ArchiveEntry { Format = "tar.zst", Path = "game.tar.zst", Size = zst.Length, Sha256 = Sha(zst), Files = 2 },
            Files = content.Select(c => new FileEntry { Path = c.Key, Size = c.Value.Length, Sha256 = Sha(c.Value), GzSize = 9 }).ToList(),
        });

        var plan = await Check(m);
        Assert.NotNull(plan.Archive);
        await Apply(m, plan);

        Assert.Equal("exe", File.ReadAllText(Game("bin32/archeage.exe")));
        Assert.Equal("x", File.ReadAllText(Game("game/x.txt")));
        Assert.True((await Check(m)).IsEmpty);
    }

    [Fact]
    public async Task Update_fetches_only_the_changed_file_by_hash_from_FilesBase()
    {
        var a = Serve("bin32/archeage.exe", Bytes("exe 1"));
        var m = await Publish(new Manifest { Files = [a, Serve("game/b.txt", Bytes("b 1"))] });
        await Apply(m, await Check(m));

        // files/game/b.txt.gz still holds the old b: the new one is only on FilesBase
        m = await Publish(new Manifest { FilesBase = "cdn", Files = [a, Serve("game/b.txt", Bytes("b 2"), cdn: true)] });
        var plan = await Check(m);
        Assert.Equal("game/b.txt", Assert.Single(plan.Files).Path);
        Assert.False(plan.FreshInstall);
        await Apply(m, plan);

        Assert.Equal("b 2", File.ReadAllText(Game("game/b.txt")));
        Assert.True((await Check(m)).IsEmpty);
    }

    [Fact]
    public async Task Pak_patches_go_into_the_pak_and_the_next_check_plans_nothing()
    {
        var m = await Publish(new Manifest { Pak = GamePak(), PakPatches = [Patch("game/a.txt", "new a"), Patch("game/c.txt", "c")] });

        var plan = await Check(m);
        Assert.False(plan.FullPak);
        Assert.Equal(2, plan.PakPatches.Count);
        await Apply(m, plan);

        Assert.Equal("new a", ReadPak(Game("game_pak"), "game/a.txt"));
        Assert.Equal("c", ReadPak(Game("game_pak"), "game/c.txt"));
        Assert.Equal("b", ReadPak(Game("game_pak"), "game/b.txt"));
        Assert.True((await Check(m)).IsEmpty);
    }

    [Fact]
    public async Task Content_batch_goes_into_the_pak_with_its_marker()
    {
        var batchPak = Game("batch.pak");
        MakePak(batchPak, ("game/new.txt", "fresh"), ("game/b.txt", "b"));
        var gz = Gz(File.ReadAllBytes(batchPak));
        Put("batches/b1.gz", gz);
        var batch = new ContentBatch { Id = "b1", Order = 1, Target = "pak", Path = "batches/b1.gz", Sha256 = Sha(gz), GzSize = gz.Length, Files = 2 };
        var m = await Publish(new Manifest { Pak = GamePak(), ContentBatches = [batch] });

        var plan = await Check(m);
        Assert.Equal("b1", Assert.Single(plan.ContentBatches).Id);
        await Apply(m, plan);

        Assert.Equal("fresh", ReadPak(Game("game_pak"), "game/new.txt"));
        Assert.Equal("b1", ReadPak(Game("game_pak"), "game/ng/batches/b1"));
        // without the launcher's own record the marker in the pak still says the batch is in
        var state = Game(".ng/state.json");
        var j = JsonNode.Parse(File.ReadAllText(state))!;
        j["AppliedBatches"] = new JsonArray();
        File.WriteAllText(state, j.ToJsonString());
        Assert.True((await Check(m)).IsEmpty);
    }

    [Fact]
    public async Task A_gz_whose_hash_does_not_match_fails_and_leaves_the_target_as_it_was()
    {
        var m = await Publish(new Manifest { Files = [Serve("bin32/archeage.exe", Bytes("one"))] });
        await Apply(m, await Check(m));

        var bad = Serve("bin32/archeage.exe", Bytes("bad"));
        bad.Sha256 = Sha(Bytes("two"));
        m = await Publish(new Manifest { Files = [bad] });
        var plan = await Check(m);
        await Assert.ThrowsAsync<InvalidDataException>(() => Apply(m, plan));

        Assert.Equal("one", File.ReadAllText(Game("bin32/archeage.exe")));
        Assert.False(File.Exists(Game("bin32/archeage.exe.ngtmp")));
    }

    [Fact]
    public async Task A_manifest_path_that_leaves_the_install_folder_is_refused()
    {
        var m = await Publish(new Manifest { Files = [Serve("../evil.txt", Bytes("evil"))] });
        await Assert.ThrowsAsync<InvalidDataException>(() => Check(m));
    }

    [Fact]
    public async Task Full_verify_finds_a_file_changed_on_disk()
    {
        var m = await Publish(new Manifest { Files = [Serve("bin32/archeage.exe", Bytes("good"))] });
        await Apply(m, await Check(m));
        // same size and time: only hashing tells it apart
        var exe = Game("bin32/archeage.exe");
        var time = File.GetLastWriteTimeUtc(exe);
        File.WriteAllText(exe, "evil");
        File.SetLastWriteTimeUtc(exe, time);

        Assert.True((await Check(m)).IsEmpty);
        Assert.Equal("bin32/archeage.exe", Assert.Single((await Check(m, full: true)).Files).Path);
    }

    [Fact]
    public async Task A_pak_write_cut_off_midway_is_rolled_back_by_Recover()
    {
        var m = await Publish(new Manifest { Pak = GamePak(), PakPatches = [Patch("game/a.txt", "new a")] });
        var pak = Game("game_pak");
        var journal = PakJournal.PathFor(Game(".ng"), pak);
        Directory.CreateDirectory(Game(".ng"));

        // the pak and its journal as a power cut in the middle of the write leaves them
        byte[] cutPak = [], cutJournal = [];
        Assert.Throws<IOException>(() => PakJournal.WriteWithJournal(pak, journal, p =>
        {
            p.AddFileFromStream("game/a.txt", new MemoryStream(new byte[300]), DateTime.Now, DateTime.Now, false, out _);
            var fs = p._gpFileStream!;
            fs.Position = 0;
            cutPak = new byte[fs.Length];
            fs.ReadExactly(cutPak);
            cutJournal = File.ReadAllBytes(journal);
            throw new IOException("power cut");
        }));
        Assert.Equal("old a", ReadPak(pak, "game/a.txt"));
        File.WriteAllBytes(pak, cutPak);
        File.WriteAllBytes(journal, cutJournal);
        Assert.False(NgPak.Open(pak, true).isOpen);

        var plan = await Check(m);
        Assert.False(File.Exists(journal));
        Assert.Equal("old a", ReadPak(pak, "game/a.txt"));
        Assert.False(plan.FullPak);
        Assert.Equal("game/a.txt", Assert.Single(plan.PakPatches).Name);
    }
}
