using System.Collections.Generic;

namespace NG.Launcher;

/// <summary>Повідомлення від NG; At — unix-секунди.</summary>
public record Notice(long Id, string Title, string Text, string Link, long At, bool Read);

/// <summary>Звернення в підтримку: Kind — bug/idea/admin, Status — open/answered/closed,
/// Unread — непрочитані відповіді підтримки.</summary>
public record SupportTicket(long Id, string Kind, string Subject, string Status, long CreatedAt, int Unread,
    List<SupportMessage> Messages);

public record SupportMessage(bool FromStaff, long At, string Text, List<SupportImage>? Images = null);

public record SupportImage(string Url, string Thumb);

/// <summary>Відповідь на «мої звернення»: Unread — нових відповідей разом.</summary>
public record SupportMine(bool Ok, int Unread, List<SupportTicket>? Tickets);

public record SupportFile(string Id);

/// <summary>Відповідь на завантаження скрінів: їхні id для звернення чи допису.</summary>
public record SupportUpload(bool Ok, string? Error, List<SupportFile>? Files = null);

/// <summary>Подробиці активності Discord (record — DiscordPresence порівнює значення).</summary>
public record PresenceText(string Details, string State);

/// <summary>Звіт про ігрову сесію: код виходу, збій, тривалість, залізо й хвіст журналу.</summary>
public record CrashReport(string Kind, string? User, string Code, bool Crashed, string Reason, long SessionSec,
    string? Version, object Specs, object Hwid, string? Sys, string Log);
