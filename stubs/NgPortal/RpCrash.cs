namespace NgPortal;

/// <summary>RP backend stand-in: crash-report zips the RP launcher uploads (POST /rp/crash?name=…, body
/// application/zip) are kept in memory.</summary>
public static class RpCrash
{
    public static readonly System.Collections.Concurrent.ConcurrentQueue<(string Name, byte[] Zip)> Received = new();

    public static void Map(WebApplication app, string root) =>
        app.MapPost("/rp/crash", async (HttpRequest req, string? name) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            Received.Enqueue((name ?? "", ms.ToArray()));
            return Results.Ok(new { ok = true });
        });
}
