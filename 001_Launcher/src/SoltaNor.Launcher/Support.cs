using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaNor.Launcher;

/// <summary>Support tickets on the RP backend (Config.Backend). They carry no NG account: the backend
/// knows them by this install's random id (Settings.InstallId), as the ticket form's note says.</summary>
public static class Support
{
    public record Result(bool Ok, long? Id, string? Error);

    public record Tech(string Launcher, string? ModVersion, string Os, string GameLang, string Screen);

    /// <summary>Status: new / in_progress / closed; Reply is "" until the team answers.</summary>
    public record TicketView(long Id, string Category, long CreatedAt, string Text, string Status, string Reply = "", long RepliedAt = 0);

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly HttpClient Http = new(NG.Launcher.HostResolver.CreateHandler()) { Timeout = TimeSpan.FromSeconds(60) };

    internal static string InstallId
    {
        get
        {
            var s = Settings.Current;
            if (s.InstallId.Length == 0) { s.InstallId = Guid.NewGuid().ToString("N"); s.Save(); }
            return s.InstallId;
        }
    }

    /// <summary>Multipart: the form's fields, tech as JSON, the PrtSc shots and the logs zip.
    /// Never throws: no answer → Error "net", else the backend's own code.</summary>
    public static async Task<Result> SubmitAsync(string kind, string text, string contact, string character,
        Tech tech, List<string> shots, byte[]? logs, CancellationToken ct)
    {
        try
        {
            using var form = new MultipartFormDataContent
            {
                { new StringContent(kind), "kind" }, { new StringContent(text), "text" },
                { new StringContent(contact), "contact" }, { new StringContent(character), "character" },
                { new StringContent(InstallId), "installId" }, { JsonContent.Create(tech, options: Json), "tech" },
            };
            foreach (var f in shots) form.Add(new ByteArrayContent(await File.ReadAllBytesAsync(f, ct)), "shots", Path.GetFileName(f));
            if (logs != null) form.Add(new ByteArrayContent(logs), "logs", "logs.zip");
            using var r = await Http.PostAsync(Config.Backend + "/rp/support", form, ct);
            return await r.Content.ReadFromJsonAsync<Result>(Json, ct) ?? new(false, null, "net");
        }
        catch (Exception ex) { Log.Write("support: send " + ex.GetType().Name); return new(false, null, "net"); }
    }

    /// <summary>This install's tickets, newest first; null = the backend could not be reached.</summary>
    public static async Task<List<TicketView>?> MineAsync(CancellationToken ct)
    {
        try { return await Http.GetFromJsonAsync<List<TicketView>>(Config.Backend + "/rp/support/mine?installId=" + InstallId, Json, ct); }
        catch (Exception ex) { Log.Write("support: tickets " + ex.GetType().Name); return null; }
    }
}
