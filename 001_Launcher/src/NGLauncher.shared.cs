/*
 * Positional records hold replies about notices, presence and linked accounts, with each optional
 * member falling back to null, false or zero when left out.
 */
using System.Collections.Generic;

namespace NG.Launcher;

public record NoticesMine(bool Ok, int Unread,
    List<Notice> Notices);

public record PresenceMine(bool Ok, bool Active, string? Activity = null,
    string? Name = null, int Level = 0, string? Zone = null,
    string? Place = null, long Since = 0);

public record LinkInfo(string Name, long At);

public record PhoneInfo(string Masked, long At);

/// <summary>
/// Ok and Error must always be supplied; each linked-service map keys a LinkInfo by string.
/// </summary>
public record LinksReply(bool Ok, string Error,
    Dictionary<string, LinkInfo>? Telegram = null,
    Dictionary<string, LinkInfo>? Discord = null,
    PhoneInfo? Phone = null, bool SmsEnabled = false,
    string? DiscordInvite = null,
    string? Url = null, string? Mode = null, string? Invite = null,
    string? Masked = null);
