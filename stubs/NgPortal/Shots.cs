// Stand-in of the NG Bohemia (RP) backend's support screenshots (SoltaNor RemoteShots): the support team asks
// for a shot of one install's game window; the launcher polls for it and answers with a JPEG or an error code.
// In-memory. The support side is Request (or POST /rp/shots/request?installId=); AnswerOf reads the answer.

namespace NgPortal;

public static class Shots
{
    public sealed record Answer(byte[] Jpeg, string? Error);

    static readonly object Sync = new();
    static readonly List<(string Id, string InstallId)> Pending = [];
    static readonly Dictionary<string, Answer> Answers = [];

    public static string Request(string installId)
    {
        lock (Sync)
        {
            var id = Guid.NewGuid().ToString("N")[..12];
            Pending.Add((id, installId));
            return id;
        }
    }

    /// <summary>The launcher's answer; null while the request is pending.</summary>
    public static Answer? AnswerOf(string id)
    {
        lock (Sync) return Answers.GetValueOrDefault(id);
    }

    public static void Map(WebApplication app, string root)
    {
        app.MapPost("/rp/shots/request", (string installId) => Results.Json(new { id = Request(installId) }));
        app.MapGet("/rp/shots/pending", (string installId) =>
        {
            lock (Sync) return Results.Json(new { id = Pending.FirstOrDefault(p => p.InstallId == installId).Id });
        });
        app.MapPost("/rp/shots/{id}", async (string id, string? error, HttpRequest req) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            lock (Sync)
            {
                if (Pending.RemoveAll(p => p.Id == id) == 0) return Results.Json(new { ok = false, error = "not_found" }, statusCode: 404);
                Answers[id] = new(ms.ToArray(), error);
                return Results.Json(new { ok = true });
            }
        });
    }
}
