/*
 * Builds a text report of Windows event-log entries in a time window and checks that report for
 * shutdown events. Collect queries System and then Application with an XPath filter and writes one
 * line per event. HasShutdown searches those lines for the " #Id " form that Collect writes.
 */
using System.Text;
using System.Diagnostics.Eventing.Reader;

namespace NG.Launcher;

/// <summary>Збирає події журналів System/Application компактним запитом через EventLogReader і синтезує рядки з описів.</summary>
public static class WindowsEvents
{
    public static string Collect(DateTime fromUtc, DateTime toUtc, int max = 150)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Журнал подій Windows {fromUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} – {toUtc.ToLocalTime():HH:mm:ss} (System: критично/помилка + живлення; Application: критично/помилка + WER #1001)");
        int count = 0;
        // count is shared across both logs, so max caps them together: if System yields 150
        // events, Application adds none.
        foreach (var log in new[] { "System", "Application" })
        {
            string q = log == "System"
                ? $"*[System[(Level=1 or Level=2 or EventID=41 or EventID=109 or EventID=1074 or EventID=6005 or EventID=6006 or EventID=6008 or EventID=2004) and TimeCreated[@SystemTime>='{fromUtc:o}' and @SystemTime<='{toUtc:o}']]]"
                : $"*[System[(Level=1 or Level=2 or (Provider[@Name='Windows Error Reporting'] and EventID=1001)) and TimeCreated[@SystemTime>='{fromUtc:o}' and @SystemTime<='{toUtc:o}']]]";
            try
            {
                // If a log cannot be read, the name of its exception type is written and the next
                // log is still tried.
                using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, q));
                while (count < max && reader.ReadEvent() is { } rec)
                {
                    using (rec)
                    {
                        // A description that fails to format becomes empty instead of raising an
                        // error. It is then flattened to one line and cut to 700 chars plus an
                        // ellipsis.
                        string msg; try { msg = rec.FormatDescription() ?? ""; } catch { msg = ""; }
                        msg = msg.Replace("\r", "").Replace("\n", " ").Trim();
                        if (msg.Length > 700) msg = msg[..700] + "…";
                        sb.AppendLine($"{rec.TimeCreated?.ToLocalTime():HH:mm:ss} [{log}] {rec.ProviderName} #{rec.Id} L{rec.Level}: {msg}");
                        count++;
                    }
                }
            }
            catch (Exception ex) { sb.AppendLine($"[{log}] недоступний: {ex.GetType().Name}"); }
        }
        if (count == 0) sb.AppendLine("(подій немає)");
        return sb.ToString();
    }

    public static bool HasShutdown(string eventsText) =>
        eventsText.Contains(" #1074 ") || eventsText.Contains(" #109 ") || eventsText.Contains(" #41 ") || eventsText.Contains(" #6008 ");
}
