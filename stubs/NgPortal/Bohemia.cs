// Stand-in of the NG Bohemia (RP) backend: the mod's manifest and its files (gzip, with Range),
// news and server status — not the real backend. The mod is the folder <root>/rp/mod, laid out as
// in the game folder (Mods/NGMP/..., Bin/...); the manifest's hashes and the .gz files are made from
// it. Version, removals and server are the values set here (tests set them); news and status are the files
// <root>/rp/news.json and <root>/rp/status.json when they exist, else no news and online.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace NgPortal;

public static class Bohemia
{
    public static string ModVersion { get; set; } = "dev";
    public static List<string> Remove { get; set; } = [];
    public static string ServerName { get; set; } = "Realm RP";
    public static string ServerAddress { get; set; } = "127.0.0.1:27020";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static void Map(WebApplication app, string root)
    {
        var mod = Path.Combine(root, "rp", "mod");
        var files = Path.Combine(root, "rp", "files");
        app.MapGet("/rp/manifest", () => Results.Json(new
        {
            Version = 1, Generated = DateTime.UtcNow, ModVersion, Files = Pack(mod, files), Remove,
            Server = new { Name = ServerName, Address = ServerAddress },
        }, Json));
        app.MapGet("/rp/files/{**path}", (string path) => Path.Combine(files, path) is var p && File.Exists(p)
            ? Results.File(p, "application/gzip", enableRangeProcessing: true) : Results.NotFound());
        app.MapGet("/rp/news", () => Server.FileOr(Path.Combine(root, "rp", "news.json"), Results.Json(Array.Empty<object>())));
        app.MapGet("/rp/status", () => Server.FileOr(Path.Combine(root, "rp", "status.json"), Results.Json(new { online = true, players = (int?)null })));
    }

    /// <summary>Every file of the mod folder with its size and SHA-256; its .gz is (re)made when older.</summary>
    static List<object> Pack(string mod, string files)
    {
        var list = new List<object>();
        if (!Directory.Exists(mod)) return list;
        foreach (var src in Directory.EnumerateFiles(mod, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(mod, src).Replace('\\', '/');
            var gz = Path.Combine(files, rel + ".gz");
            if (!File.Exists(gz) || File.GetLastWriteTimeUtc(gz) < File.GetLastWriteTimeUtc(src))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(gz)!);
                using var i = File.OpenRead(src);
                using var o = new GZipStream(File.Create(gz), CompressionLevel.Optimal);
                i.CopyTo(o);
            }
            list.Add(new { Path = rel, Size = new FileInfo(src).Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(src))), GzSize = new FileInfo(gz).Length });
        }
        return list;
    }
}
