// Stands in for the NG portal's JSON API (not the portal): accounts with sign-up by an e-mail code and
// password reset, server status, news, notices, Discord presence, support tickets with screenshots and
// staff replies, crash reports — over an in-memory store. JSON is web-default (camelCase). Every call
// for an account carries { user, hash } (hash = SHA-256 hex of the password, as the launcher sends it).
// The static members marked "test hook" stand in for what a person or the mail would do; a code the
// stand-in "sends" is also printed on its console (Sent), for a person running it by hand.

using System.Security.Cryptography;
using System.Text.Json;

namespace NgPortal;

public static class Portal
{
    public sealed record Req(string? User, string? Hash, string? Login, string? Email, string? Code, long Id, long SinceId,
        string? Kind, string? Subject, string? Message, string? Text, List<string>? Files, List<byte[]>? Jpegs);

    public sealed class Account
    {
        public required string Login, Email, Hash;
        public long Id;
        public string? Reason, Message;   // a login block: hwid_limit / whitelist
        public Code? Pending;             // an e-mail code: sign-up or a new password
        public readonly List<Dictionary<string, object>> Notices = [];
    }

    public sealed class Code(Account acc)
    {
        public readonly Account Acc = acc;
        public string Value = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        public DateTime Until = DateTime.UtcNow.AddMinutes(15);
        public int Tries;

        /// <summary>null, or the error the code gives (an error but bad_code ends the code).</summary>
        public string? Check(string? code) =>
            DateTime.UtcNow > Until ? "code_expired" : code == Value ? null : ++Tries >= 5 ? "too_many" : "bad_code";
    }

    sealed class Ticket
    {
        public long Id, CreatedAt;
        public required string User, Kind, Subject;
        public string Status = "open";
        public int Unread;
        public readonly List<object> Messages = [];
        public object View => new { Id, Kind, Subject, Status, CreatedAt, Unread, Messages };
    }

    static readonly object Sync = new();
    static readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Code> Signups = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<Ticket> Tickets = [];
    static readonly Dictionary<string, (string User, byte[] Jpeg)> Uploads = [];
    static readonly List<JsonElement> Reports = [];
    static long _ids;

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>The account by login or e-mail.</summary>
    public static Account? Find(string? login) => login == null ? null :
        Accounts.GetValueOrDefault(login) ?? Accounts.Values.FirstOrDefault(a => a.Email.Equals(login, StringComparison.OrdinalIgnoreCase));

    /// <summary>The account a { user, hash } belongs to, or null (bad_credentials).</summary>
    public static Account? Auth(string? user, string? hash)
    {
        lock (Sync) return Find(user) is { } a && a.Hash == hash ? a : null;
    }

    static object Fail(string error) => new { ok = false, error };
    static readonly object Ok = new { ok = true };
    static readonly object BadCredentials = Fail("bad_credentials");

    /// <summary>Test hook: the last code mailed for this sign-up (login) or account (login or e-mail).</summary>
    public static string? MailedCode(string login)
    {
        lock (Sync) return (Signups.GetValueOrDefault(login) ?? Find(login)?.Pending)?.Value;
    }

    /// <summary>What the mail, the SMS gateway or a bot would carry to a person: one console line.</summary>
    public static void Sent(string channel, string to, string code) => Console.WriteLine($"{channel} to {to}: {code}");

    /// <summary>Test hook: block or unblock the account's sign-in (hwid_limit / whitelist, message optional).</summary>
    public static void Deny(string login, string? reason, string? message = null)
    {
        lock (Sync) { var a = Find(login)!; a.Reason = reason; a.Message = message; }
    }

    /// <summary>Test hook: a notice from NG to the account; returns its id.</summary>
    public static long Notify(string login, string title, string text, string link = "")
    {
        lock (Sync)
        {
            var id = ++_ids;
            Find(login)!.Notices.Add(new() { ["id"] = id, ["title"] = title, ["text"] = text, ["link"] = link, ["at"] = Now, ["read"] = false });
            return id;
        }
    }

    /// <summary>Test hook: the support team answers the ticket.</summary>
    public static void StaffReply(long ticketId, string text)
    {
        lock (Sync)
        {
            var t = Tickets.First(t => t.Id == ticketId);
            t.Messages.Add(new { fromStaff = true, at = Now, text, images = Array.Empty<object>() });
            t.Unread++;
            t.Status = "answered";
        }
    }

    /// <summary>Test hook: the reports that arrived (sessions, crashes, repairs, installs).</summary>
    public static List<JsonElement> CrashReports { get { lock (Sync) return [.. Reports]; } }

    public static void Map(WebApplication app, string root)
    {
        app.MapGet("/api/status", () => Server.FileOr(Path.Combine(root, "status.json"), Results.Json(new { name = "NG MMORPG", online = true, players = 0 })));
        app.MapGet("/api/news", () => Server.FileOr(Path.Combine(root, "news.json"), Results.Json(Array.Empty<object>())));

        void Post(string path, Func<Req, HttpRequest, object> handle) =>
            app.MapPost(path, (Req r, HttpRequest http) => { lock (Sync) return Results.Json(handle(r, http)); });

        Post("/api/login", (r, _) => Auth(r.User, r.Hash) is not { } a ? BadCredentials
            : a.Reason != null ? new { ok = false, error = a.Reason, reason = a.Reason, message = a.Message }
            : new { ok = true, username = a.Login, email = a.Email, id = a.Id, token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)) });

        // sign-up: the account exists only after its code is confirmed
        Post("/api/register", (r, _) =>
        {
            if (r.Login is not { Length: >= 3 and <= 16 } login || !login.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')) return Fail("bad_username");
            if (r.Email?.Contains('@') != true) return Fail("bad_email");
            if (r.Hash is not { Length: 64 }) return Fail("bad_password");
            if (Find(login) != null || Find(r.Email) != null) return Fail("user_exists");
            Sent("e-mail (sign-up)", r.Email, (Signups[login] = new(new Account { Login = login, Email = r.Email, Hash = r.Hash })).Value);
            return new { ok = true, email = r.Email };
        });
        Post("/api/register/confirm", (r, _) =>
        {
            if (Signups.GetValueOrDefault(r.Login ?? "") is not { } c) return Fail("no_pending");
            if (c.Check(r.Code) is { } err) { if (err != "bad_code") Signups.Remove(r.Login!); return Fail(err); }
            Signups.Remove(r.Login!);
            Accounts[c.Acc.Login] = c.Acc;
            c.Acc.Id = ++_ids;
            return new { ok = true, username = c.Acc.Login, email = c.Acc.Email, id = c.Acc.Id };
        });
        Post("/api/register/resend", (r, _) =>
        {
            if (Signups.GetValueOrDefault(r.Login ?? "") is not { } c) return Fail("no_pending");
            Sent("e-mail (sign-up)", c.Acc.Email, (Signups[r.Login!] = new(c.Acc)).Value);
            return new { ok = true, email = c.Acc.Email };
        });

        // a new password: a code to the account's e-mail, then the code with the new hash
        Post("/api/password/forgot", (r, _) =>
        {
            if (string.IsNullOrWhiteSpace(r.Login)) return Fail("bad_request");
            if (Find(r.Login) is not { } a) return Ok;     // no hint whether it exists
            Sent("e-mail (new password)", a.Email, (a.Pending = new(a)).Value);
            var at = a.Email.IndexOf('@');
            return new { ok = true, channel = "email", channelHint = a.Email[..1] + "***" + a.Email[at..], expiresIn = 900 };
        });
        Post("/api/password/reset", (r, _) =>
        {
            if (Find(r.Login)?.Pending is not { } c) return Fail("no_pending");
            if (c.Check(r.Code) is { } err) { if (err != "bad_code") c.Acc.Pending = null; return Fail(err); }
            c.Acc.Hash = r.Hash ?? "";
            c.Acc.Pending = null;
            return Ok;
        });

        Post("/api/notices/mine", (r, _) => Auth(r.User, r.Hash) is not { } a ? BadCredentials : new
        {
            ok = true,
            unread = a.Notices.Count(n => !(bool)n["read"]),
            notices = a.Notices.Where(n => (long)n["id"] > r.SinceId).ToList(),
        });
        Post("/api/notices/read", (r, _) =>
        {
            if (Auth(r.User, r.Hash) is not { } a) return BadCredentials;
            foreach (var n in a.Notices.Where(n => r.Id == 0 || (long)n["id"] == r.Id)) n["read"] = true;
            return Ok;
        });

        // presence: the stand-in has no game server; <root>/presence/<login>.json, when there, is what it would say
        app.MapPost("/api/presence/mine", (Req r) => Auth(r.User, r.Hash) is not { } a ? Results.Json(BadCredentials)
            : Server.FileOr(Path.Combine(root, "presence", a.Login + ".json"), Results.Json(new { ok = true, active = false })));

        Post("/api/support/upload", (r, _) =>
        {
            if (Auth(r.User, r.Hash) is not { } a) return BadCredentials;
            if (r.Jpegs is not { Count: > 0 } files) return Fail("no_files");
            if (files.Count > 10) return Fail("too_many_files");
            if (files.Any(f => f.Length > 8 << 20)) return Fail("file_too_large");
            if (files.Any(f => f is not [0xFF, 0xD8, 0xFF, ..])) return Fail("bad_image");
            var ids = files.Select(f => { var id = Guid.NewGuid().ToString("N"); Uploads[id] = (a.Login, f); return new { id }; }).ToList();
            return new { ok = true, files = ids };
        });
        app.MapGet("/api/support/file/{id}", (string id) =>
        {
            lock (Sync) return Uploads.TryGetValue(id, out var f) ? Results.File(f.Jpeg, "image/jpeg") : Results.NotFound();
        });
        Post("/api/support/new", (r, http) =>
        {
            if (Auth(r.User, r.Hash) is not { } a) return BadCredentials;
            var t = new Ticket { Id = ++_ids, CreatedAt = Now, User = a.Login, Kind = r.Kind ?? "bug", Subject = r.Subject ?? "" };
            if (AddMessage(t, a, r, http) is { } err) return err;
            Tickets.Add(t);
            return new { ok = true, id = t.Id };
        });
        Post("/api/support/reply", (r, http) =>
        {
            if (Auth(r.User, r.Hash) is not { } a) return BadCredentials;
            if (Tickets.FirstOrDefault(t => t.Id == r.Id && t.User == a.Login && t.Status != "closed") is not { } t) return Fail("not_found");
            return AddMessage(t, a, r, http) ?? Ok;
        });
        Post("/api/support/mine", (r, _) =>
        {
            if (Auth(r.User, r.Hash) is not { } a) return BadCredentials;
            var mine = Tickets.Where(t => t.User == a.Login).OrderByDescending(t => t.Id).ToList();
            return new { ok = true, unread = mine.Sum(t => t.Unread), tickets = mine.Select(t => t.View).ToList() };
        });
        Post("/api/support/read", (r, _) =>
        {
            if (Auth(r.User, r.Hash) is not { } a) return BadCredentials;
            foreach (var t in Tickets.Where(t => t.Id == r.Id && t.User == a.Login)) t.Unread = 0;
            return Ok;
        });

        app.MapPost("/api/crash", (JsonElement report) => { lock (Sync) Reports.Add(report.Clone()); return Ok; });
    }

    /// <summary>The player's message (text of a new ticket or a reply, with screenshots) → null, or the error.</summary>
    static object? AddMessage(Ticket t, Account a, Req r, HttpRequest http)
    {
        var files = r.Files ?? [];
        if (files.Any(id => !Uploads.TryGetValue(id, out var f) || f.User != a.Login)) return Fail("bad_attachments");
        var url = $"{http.Scheme}://{http.Host}/api/support/file/";
        t.Messages.Add(new { fromStaff = false, at = Now, text = r.Message ?? r.Text ?? "", images = files.Select(id => new { url = url + id, thumb = url + id }).ToList() });
        if (t.Status == "answered") t.Status = "open";
        return null;
    }
}
