// Stand-in for the NG download server: <root>/dl<channel>/... is served at /dl<channel>/... as plain
// files with Range requests (206) and no content encoding, so .gz and .tar.zst arrive byte for byte.
// The channel's manifest is the file dl<channel>/manifest.json.

namespace NgPortal;

public static class Downloads
{
    public static void Map(WebApplication app, string root) =>
        app.MapGet("/{dl}/{**path}", (string dl, string path) =>
            dl.StartsWith("dl") && File.Exists(Path.Combine(root, dl, path))
                ? Results.File(Path.Combine(root, dl, path),
                    path.EndsWith(".json") ? "application/json" : "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound());
}
