/*
 * Part of the launcher's main window: timing constants, the selectable game locales, a version
 * parser, check-progress marking, and three row wrappers that turn notices, support tickets and
 * ticket messages into text, brushes and visibility for data binding. The rows look up brushes by
 * key with Application.Current.FindResource, so they need a running application that defines those
 * keys. Unix-second timestamps are shown in local time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace NG.Launcher;

public partial class MainWindow : Window
{
    static readonly TimeSpan EarlyCrashWindow = TimeSpan.FromSeconds(15);
    static readonly TimeSpan PreLaunchManifestWait = TimeSpan.FromSeconds(5);
    static int _chimeVolume = -1;
    static readonly TimeSpan PresenceEvery = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each pair is a locale code and its display name in that language.
    /// </summary>
    public static readonly (string, string)[] GameLocales =
    {
        ("ukr", "Українська"),
        ("en_us", "English"),
        ("ru", "Русский"),
        ("de", "Deutsch"),
    };

    internal static System.Version ParseVersion(string s)
    {
        // Only the part before the first '+' is parsed, so "1.2.3+abc" gives 1.2.3; null, empty or
        // unparsable input, including a single number like "1", gives 0.0.
        return System.Version.TryParse((s ?? "").Split('+')[0], out var v) ? v : new System.Version(0, 0);
    }

    /// <summary>
    /// Overwrites the current phase name and stamps it with the UTC time it was reached.
    /// </summary>
    void CheckProgress(string phase)
    {
        _checkPhase = phase;
        _checkProgressUtc = DateTime.UtcNow;
    }

    public sealed class NoticeRow(Notice n)
    {
        public string Title => n.Title;
        public string Text => n.Text;
        public string Link => n.Link;
        public string Date
        {
            get
            {
                var t = DateTimeOffset.FromUnixTimeSeconds(n.At).ToLocalTime();
                return t.ToString("dd.MM.yyyy HH:mm");
            }
        }

        public Visibility LinkVisibility => string.IsNullOrEmpty(n.Link) ? Visibility.Collapsed : Visibility.Visible;

        // непрочитанное выделено тонкой рамкой акцентным цветом, прочитанное - скромнее
        public Brush CardBorder => (Brush)Application.Current.FindResource(n.Read ? "Line" : "Accent");
        /// <summary>
        /// Unread cards get a 1.5 border, read cards 1, together with the colour chosen above.
        /// </summary>
        public Thickness CardThickness => new(n.Read ? 1 : 1.5);
    }

    // тикет + состояние ответа. Ответ - только не у закрытого тикета.
    public sealed class TicketRow(SupportTicket t, ReplyState? reply = null)
    {
        /// <summary>
        /// Without a supplied state each row gets its own fresh ReplyState.
        /// </summary>
        public ReplyState Reply { get; } = reply ?? new ReplyState();

        static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
        static string Time(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

        public long Id => t.Id;
        /// <summary>
        /// The kind is localized through the key "sup_kind_" plus the ticket kind, e.g. "№42 ·
        /// &lt;kind text&gt; · &lt;subject&gt;".
        /// </summary>
        public string Header => $"№{t.Id} · {Loc.T("sup_kind_" + t.Kind)} · {t.Subject}";
        public string Date => "  " + Time(t.CreatedAt);
        /// <summary>
        /// A non-zero unread count replaces the status text with the localized "new" count.
        /// </summary>
        public string StatusText => t.Unread > 0 ? Loc.F("sup_st_new", t.Unread) : Loc.T("sup_st_" + t.Status);

        // непрочитанное - красный бейдж счётчиком
        public Brush StatusBg => t.Unread > 0
            ? Res("Danger")
            : Res(t.Status == "answered" ? "AccentDim" : "Line");
        public Brush StatusFg => t.Unread > 0
            ? Brushes.White
            : Res(t.Status == "answered" ? "Accent" : "Muted");
        public Brush CardBorder => t.Unread > 0
            ? Res("Danger")
            : Res("Line");
        /// <summary>
        /// The reply area is hidden only when the status is exactly "closed".
        /// </summary>
        public Visibility ReplyVisibility => t.Status == "closed" ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Builds a new list of rows on every read.
        /// </summary>
        public List<MessageRow> Messages => t.Messages.Select(m => new MessageRow(m)).ToList();
    }
    /// <summary>Одно сообщение переписки в лаунчере: кто написал и когда.</summary>
    public sealed partial class MessageRow(SupportMessage m)
    {
        public string Title => m.FromStaff ? Loc.T("sup_staff") : Loc.T("sup_you");
        public string Time => "  " + DateTimeOffset.FromUnixTimeSeconds(m.At).ToLocalTime().ToString("dd.MM HH:mm");
        public string Text => m.Text;
        /// <summary>
        /// The user's own messages get a faint white overlay with alpha 20 of 255.
        /// </summary>
        public Brush Bg => m.FromStaff
            ? (Brush)Application.Current.FindResource("AccentDim")
            : new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
    }
}
