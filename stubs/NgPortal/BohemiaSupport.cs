// Stands in for the NG Bohemia (RP) backend's support tickets (not the backend): a multipart ticket
// (kind, text, contact, character, installId, tech JSON, shots[], logs zip) kept in memory, and the
// list of an install's tickets (no one answers them here). Tickets carry no account: the install id tells whose they are.

namespace NgPortal;

public static class BohemiaSupport
{
    sealed record Ticket(long Id, string InstallId, string Category, long CreatedAt, string Text, int Files);

    static readonly List<Ticket> Tickets = [];

    /// <summary>Test hook: how many files (shots and logs) came with the ticket.</summary>
    public static int FilesOf(long id) { lock (Tickets) return Tickets.First(t => t.Id == id).Files; }

    public static void Map(WebApplication app, string root)
    {
        app.MapPost("/rp/support", async (HttpRequest http) =>
        {
            var f = await http.ReadFormAsync();
            if (string.IsNullOrEmpty(f["installId"])) return Results.Json(new { ok = false, error = "bad_request" });
            if (f.Files.Sum(x => x.Length) > 20 << 20) return Results.Json(new { ok = false, error = "file_too_large" });
            lock (Tickets)
            {
                var t = new Ticket(Tickets.Count + 1, f["installId"]!, f["kind"]!, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), f["text"]!, f.Files.Count);
                Tickets.Add(t);
                return Results.Json(new { ok = true, id = t.Id });
            }
        });
        app.MapGet("/rp/support/mine", (string installId) =>
        {
            lock (Tickets)
                return Tickets.Where(t => t.InstallId == installId).OrderByDescending(t => t.Id)
                    .Select(t => new { t.Id, t.Category, t.CreatedAt, t.Text, status = "new", reply = "", repliedAt = 0 }).ToList();
        });
    }
}
