/*
 * Polls the portal for notices and keeps a capped, newest-first copy in memory. That copy drives
 * the bell badge, the notice panel, a queue of toast pop-ups and a chime scaled to the chosen
 * volume. The same timer also refreshes support tickets, and a second timer fetches Discord
 * character details while a game runs. Every portal call first captures _user and _hash and
 * compares _hash again after the await, so results from an older session are dropped. Busy flags
 * stop timer ticks from overlapping a request that is still running. _ntfQueue is shared by the
 * refresh, ShowToast and the toast buttons, and its head is always the toast on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SoltaNor.Launcher;
using Microsoft.Win32;

namespace NG.Launcher;

public partial class MainWindow
{
    // ── notices ──────────────────────────────────────────────────────
    //
    // Notices are kept server-side; the launcher only keeps a recent
    // in-memory view.

    private async Task RefreshNoticesAsync()
    {
        // The busy flag is cleared in finally, so a failed request never blocks later ticks.
        // Without a session hash there is nothing to ask for.
        if (_ntfBusy || string.IsNullOrEmpty(_hash)) return;
        _ntfBusy = true;

        try
        {
            var user = _user!;
            var hash = _hash!;
            // _ntfMax is the highest notice id merged so far, raised below whenever fresh notices
            // arrive.
            var m = await Api.NoticesMineAsync(user, hash, _ntfMax);
            if (hash != _hash) return;          // session changed − drop
            // A null result leaves the cached list alone. The offline text appears only when
            // nothing was ever loaded.
            if (m == null)
            {
                if (_notices.Count == 0)        // never reached the portal
                {
                    NtfEmpty.Text = Loc.T(_ntfEmptyKey = "ntf_offline");
                    NtfEmpty.Visibility = Visibility.Visible;
                }
                return;
            }
            NtfEmpty.Text = Loc.T(_ntfEmptyKey = "ntf_none");

            var incoming = m.Notices ?? new List<Notice>();
            // New entries are matched against the cached list by Id only. A notice whose fields
            // changed on the portal but kept its id is not replaced.
            var fresh = incoming.Where(n => _notices.All(o => o.Id != n.Id)).ToList();
            if (fresh.Count > 0)
            {
                _notices.AddRange(fresh);
                // Sorting by descending Id lets the trim keep the newest entries. With a cap of 3,
                // a cached 9,7,5 plus a fresh 8 sorts to 9,8,7,5 and is cut to 9,8,7.
                _notices.Sort((a, b) => b.Id.CompareTo(a.Id));
                if (_notices.Count > NoticesKeep)
                    _notices.RemoveRange(NoticesKeep, _notices.Count - NoticesKeep);
                // fresh is non-empty here, so Max cannot throw.
                _ntfMax = Math.Max(_ntfMax, fresh.Max(n => n.Id));

                // While the panel is open the list is not swapped under the user. An empty cache
                // is still rendered so the empty text shows.
                if (NtfPanel.Visibility != Visibility.Visible) RenderNotices();
            }
            else if (_notices.Count == 0)
            {
                RenderNotices();
            }

            // Pop-ups are tracked per account on this PC: the first login
            // of an account pops nothing and marks everything read.
            var ukey = user.Trim().ToLowerInvariant();
            // A missing key means this account has never logged in on this PC.
            if (!_s.NoticePopped.ContainsKey(ukey))
            {
                // DefaultIfEmpty(0) turns an empty reply into a watermark of 0 rather than an
                // exception.
                var top = incoming.Select(n => n.Id).DefaultIfEmpty(0).Max();
                _s.NoticePopped[ukey] = top;
                _s.Save();
                Log.Write($"повідомлення: перший вхід акаунта на цьому ПК — {incoming.Count} наявних не спливають (до #{top}), непрочитаних {m.Unread} → прочитані");
                // With nothing unread only the badge is cleared, which saves a portal call.
                if (m.Unread > 0) await MarkNoticesReadAsync(user, hash);
                else SetNoticeBadge(0);
                RenderNotices();
                return;
            }

            // Panel open in the focused window — the entries are seen now.
            if (m.Unread > 0 && NtfPanel.Visibility == Visibility.Visible && IsActive)
            {
                // The panel is open and the window focused, so the entries count as seen. The list
                // is redrawn and everything is marked read, and the badge is not shown.
                RenderNotices();
                await MarkNoticesReadAsync(user, hash);
            }
            else SetNoticeBadge(m.Unread);

            // The key always exists at this point, because the first-login branch returns.
            var popped = _s.NoticePopped.GetValueOrDefault(ukey);
            // Only fresh, unread notices above the watermark pop, oldest first. With a watermark
            // of 12 and fresh unread ids 15 and 13, toPop is 13,15 and the watermark becomes 15.
            var toPop = fresh.Where(n => !n.Read && n.Id > popped)
                             .OrderBy(n => n.Id).ToList();
            if (toPop.Count > 0)
            {
                _s.NoticePopped[ukey] = toPop[toPop.Count - 1].Id;
                _s.Save();
                Log.Write($"повідомлення: нових {toPop.Count} (#{toPop[toPop.Count - 1].Id})");
                // Panel closed or launcher not focused — queue the toasts
                // so they are not missed.
                if (NtfPanel.Visibility != Visibility.Visible || !IsActive)
                {
                    // Ids already queued are skipped, so a notice cannot be shown twice by
                    // overlapping refreshes.
                    _ntfQueue.AddRange(toPop.Where(n => _ntfQueue.All(q => q.Id != n.Id)));
                    ShowToast();
                }
                // The chime sounds for every new pop, even when no toast is queued. PlayChime
                // itself checks the sound setting.
                PlayChime();
            }
        }
        catch (Exception ex) { Log.Write("повідомлення: " + ex.GetType().Name); }
        finally { _ntfBusy = false; }
    }

    /// <summary>
    /// Marks every notice read here and on the portal.
    /// </summary>
    private async Task MarkNoticesReadAsync(string user, string hash)
    {
        // Notices are records, so each one is replaced by a copy with Read set, written back by
        // index.
        for (var i = 0; i < _notices.Count; i++)
            if (!_notices[i].Read) _notices[i] = _notices[i] with { Read = true };
        // Clearing the queue stops already-read notices from being toasted later.
        _ntfQueue.Clear();
        SetNoticeBadge(0);
        // The local state and badge change first, so the UI updates before the portal answers.
        await Api.NoticesReadAsync(user, hash, 0);
    }

    private void RenderNotices()
    {
        // A new list is assigned each time, so the binding always picks up changes.
        NtfList.ItemsSource = _notices.Select(n => new NoticeRow(n)).ToList();
        NtfEmpty.Visibility = _notices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void NtfBell_Click(object sender, RoutedEventArgs e)
    {
        // The bell toggles the panel, and only opening it marks notices read.
        if (NtfPanel.Visibility == Visibility.Visible)
        {
            NtfPanel.Visibility = Visibility.Collapsed;
            return;
        }
        await OpenNoticesAsync();
    }

    private async Task OpenNoticesAsync()
    {
        // Every entry is visible in the panel, so the pending toasts and the toast itself are
        // dropped at once.
        _ntfQueue.Clear();
        HideToast(animate: false);
        RenderNotices();
        NtfPanel.Visibility = Visibility.Visible;
        // _ntfUnread holds the count last passed to SetNoticeBadge.
        if (_ntfUnread > 0 && !string.IsNullOrEmpty(_hash))
            await MarkNoticesReadAsync(_user!, _hash);
    }

    private void NtfClose_Click(object sender, RoutedEventArgs e) =>
        NtfPanel.Visibility = Visibility.Collapsed;

    private void NtfLink_Click(object sender, RoutedEventArgs e)
    {
        // The URL comes from the element's Tag. Only absolute http or https addresses are opened.
        if (sender is FrameworkElement fe && fe.Tag is string url &&
            Uri.TryCreate(url, UriKind.Absolute, out var u) &&
            (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp))
            OpenUrl(u.AbsoluteUri);
    }

    // ── alert chime (instead of system Information) ────────────────
    //
    // The chime is Assets/notify.wav, scaled in memory to the chosen
    // volume and played by a SoundPlayer.

    private void NtfSound_Changed(object sender, RoutedEventArgs e)
    {
        // Setting both checkboxes from code raises this handler again. Lowering _ntfUiReady around
        // that update stops the re-entry.
        if (!_ntfUiReady || sender is not CheckBox cb) return;
        var on = cb.IsChecked == true;
        _ntfUiReady = false;
        SetNtfSound.IsChecked = NtfSoundBox.IsChecked = on;
        _ntfUiReady = true;
        // Nothing is saved, logged or previewed when the value did not change.
        if (_s.NoticeSound == on) return;
        _s.NoticeSound = on;
        _s.Save();
        Log.Write("звук повідомлень: " + (on ? "увімкнено" : "вимкнено"));
        if (on) PlayChime(force: true);
    }

    private void NtfVolume_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The percentage comes from the selected item's Tag. Any other selection is ignored.
        if (!_ntfUiReady || SetNtfVolume.SelectedItem is not
                System.Windows.Controls.ComboBoxItem { Tag: string tag }) return;
        var v = int.Parse(tag, System.Globalization.CultureInfo.InvariantCulture);
        if (_s.NoticeVolume == v) return;
        _s.NoticeVolume = v;
        _s.Save();
        Log.Write($"гучність повідомлень: {v}%");
        PlayChime(force: true);      // preview at the new level
    }

    private void NtfTest_Click(object sender, RoutedEventArgs e) => PlayChime(force: true);

    // ── toast popup ─────────────────────────────────────────────────
    //
    // Each new notice pops a toast with its own timestamp and optional
    // link; if several are waiting the toast shows a counter and every
    // «Прочитано» moves to the next.

    private void ShowToast()
    {
        // An empty queue resets the progress count and fades the toast out.
        if (_ntfQueue.Count == 0) { _ntfDone = 0; HideToast(animate: true); return; }

        // New appearance — progress starts from zero.
        if (NtfToast.Visibility != Visibility.Visible) _ntfDone = 0;

        // The toast always shows the head of the queue. Removing that entry, in
        // NtfToastRead_Click, is what moves it on.
        var n = _ntfQueue[0];
        NtfToastTitle.Text = n.Title;
        NtfToastText.Text  = n.Text;
        // At is in Unix seconds and is shown in local time.
        NtfToastDate.Text  = DateTimeOffset.FromUnixTimeSeconds(n.At).ToLocalTime()
                                           .ToString(@"dd.MM.yyyy HH:mm");
        var extra = _ntfQueue.Count - 1;
        // The counter spans handled plus waiting entries. With _ntfDone 1 and two queued, it reads
        // 2 of 3 and the button offers the next one.
        NtfToastCounter.Text = Loc.F("ntf_counter", _ntfDone + 1, _ntfDone + _ntfQueue.Count);
        NtfToastCounterBox.Visibility = _ntfDone + _ntfQueue.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        NtfToastRead.Content = Loc.T(extra > 0 ? "ntf_next" : "ntf_read");

        // As in NtfLink_Click, only absolute http or https links count. The Tag then carries the
        // URL.
        var hasLink = Uri.TryCreate(n.Link, UriKind.Absolute, out var lu)
                      && (lu.Scheme == Uri.UriSchemeHttps || lu.Scheme == Uri.UriSchemeHttp);
        NtfToastLink.Tag = hasLink ? n.Link : null;
        NtfToastLink.ToolTip = hasLink ? n.Link : null;
        NtfToastLink.Visibility = hasLink ? Visibility.Visible : Visibility.Collapsed;

        // Opacity below 1 also catches a fade-out in progress, which this new animation reverses.
        if (NtfToast.Visibility != Visibility.Visible || NtfToast.Opacity < 1)
        {
            NtfToast.Visibility = Visibility.Visible;
            NtfToast.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        }
    }

    private void HideToast(bool animate)
    {
        // Hiding an already collapsed toast is a no-op.
        if (NtfToast.Visibility != Visibility.Visible) return;
        if (!animate)
        {
            // Passing null removes the running animation, so the plain Opacity value set next
            // takes effect.
            NtfToast.BeginAnimation(OpacityProperty, null);
            NtfToast.Opacity = 0; NtfToast.Visibility = Visibility.Collapsed;
            return;
        }
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        // The check on Opacity keeps a toast visible if a fade-in restarted it before this fade
        // ended.
        fade.Completed += (_, _) => { if (NtfToast.Opacity < 0.01) NtfToast.Visibility = Visibility.Collapsed; };
        NtfToast.BeginAnimation(OpacityProperty, fade);
    }

    private async void NtfToastRead_Click(object sender, RoutedEventArgs e)
    {
        // Without a queued notice the button only hides the toast.
        if (_ntfQueue.Count == 0) { HideToast(animate: true); return; }
        var n = _ntfQueue[0];
        _ntfQueue.RemoveAt(0);
        // _ntfDone feeds the counter, so the next toast reads one position further on.
        _ntfDone++;

        // Marked read here right away; the portal is told afterwards.
        var idx = _notices.FindIndex(o => o.Id == n.Id);
        // The badge drops by one only if the notice was unread in the local list, and it never
        // goes below zero.
        if (idx >= 0 && !_notices[idx].Read)
        {
            _notices[idx] = _notices[idx] with { Read = true };
            SetNoticeBadge(Math.Max(0, _ntfUnread - 1));
        }
        RenderNotices();
        // ShowToast shows the next queued notice or fades out when none is left.
        ShowToast();

        // The portal is told last. A failure is only logged, and the local read state stays.
        if (string.IsNullOrEmpty(_hash)) return;
        try { await Api.NoticesReadAsync(_user!, _hash, n.Id); }
        catch (Exception ex) { Log.Write("повідомлення: позначка прочитаного " + ex.GetType().Name); }
    }

    private async void NtfToastAll_Click(object sender, RoutedEventArgs e)
    {
        await OpenNoticesAsync();
    }

    private void NtfToastClose_Click(object sender, RoutedEventArgs e)
    {
        // Handled stops the click from bubbling on to the toast's containing elements.
        e.Handled = true;
        _ntfQueue.Clear();
        HideToast(animate: true);
    }

    private void PlayChime(bool force = false)
    {
        // force skips the sound setting, so previews and the test button always play.
        if (!force && !_s.NoticeSound) return;
        // The volume is clamped to 5–100 percent before it is used.
        var vol = Math.Clamp(_s.NoticeVolume, 5, 100);
        try
        {
            // The scaled player is cached and rebuilt only when the volume changes.
            if (_chime == null || _chimeVolume != vol)
            {
                var res = Application.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/notify.wav"))
                    ?? throw new FileNotFoundException("Assets/notify.wav");
                byte[] wav;
                using (var ms = new MemoryStream())
                {
                    // The resource is copied into a byte array so ScaleWav can change the samples
                    // in place.
                    using (res.Stream) res.Stream.CopyTo(ms);
                    wav = ms.ToArray();
                }
                ScaleWav(wav, vol / 100.0);
                // The player built for the old volume is disposed before being replaced.
                _chime?.Dispose();
                _chime = new System.Media.SoundPlayer(new MemoryStream(wav));
                _chime.Load();              // prebuilt PCM — cheap to keep
                _chimeVolume = vol;
            }
            _chime.Play();
            var ctx = (AnyGameRunning() ? ", гра запущена" : "")
                    + (WindowState == WindowState.Minimized ? ", лаунчер згорнуто" : "");
            Log.Write($"звук повідомлення: відтворено (гучність {vol}%{ctx})");
        }
        catch (Exception ex) { Log.Write("звук повідомлення: не вдалося — " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Scales the 16-bit samples of the WAV's data chunk in place by k.
    /// </summary>
    private static void ScaleWav(byte[] wav, double k)
    {
        // At full volume the bytes are left untouched.
        if (k >= 0.999) return;
        // Offset 12 skips the RIFF header: the "RIFF" id, the 4-byte size and "WAVE". Chunks start
        // after it.
        var pos = 12;
        // Each chunk is a 4-byte id plus a little-endian 4-byte size, followed by its body.
        while (pos + 8 <= wav.Length)
        {
            var chunk = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
            var size = BitConverter.ToInt32(wav, pos + 4);
            if (chunk == "data")
            {
                // end is clamped to the array, so a size that is too large cannot run past the
                // buffer.
                var end = Math.Min(wav.Length, pos + 8 + size);
                // i + 1 < end skips a dangling odd byte instead of reading half a sample.
                for (var i = pos + 8; i + 1 < end; i += 2)
                {
                    // A sample of 1000 at 40% becomes 400. It is then written back little-endian,
                    // low byte first.
                    var sample = (short)Math.Round(BitConverter.ToInt16(wav, i) * k);
                    wav[i] = (byte)sample;
                    wav[i + 1] = (byte)(sample >> 8);
                }
                return;
            }
            // RIFF pads odd-sized chunks with one byte, which size & 1 adds.
            pos += 8 + size + (size & 1);
        }
    }

    private bool AnyGameRunning()
    {
        // Reading HasExited can throw for some processes. That case falls through to the other
        // checks.
        try { if (_gameProcess is { HasExited: false }) return true; }
        catch { }
        if (GameCapture.IsGameRunning()) return true;
        // The process found is disposed straight away; only its presence matters.
        using var own = SoltaNor.Launcher.GameLauncher.FindRunning();
        return own != null;
    }

    // ── notice badge (ntf counter on 🔔) ────────────────────────────
    private void SetNoticeBadge(int n)
    {
        _ntfUnread = n;
        NtfBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The badge text shows at most 9+.
        NtfBadgeText.Text = n > 9 ? "9+" : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        UpdateTaskbarBadge();
    }

    // ── Discord details: the character (/api/presence/mine) ─────────

    private void StartPresencePolling()
    {
        // The handler is attached once, so repeated calls do not stack ticks.
        if (_presenceHooked) return;
        _presenceHooked = true;
        _presenceTimer.Tick += async (_, _) => await PresenceTickAsync();
        _presenceTimer.Start();
    }

    private async Task PresenceTickAsync()
    {
        if (_presenceBusy) return;
        var pid = DiscordPresence.GamePid;
        // With no game, the setting off or no session, the remembered pid is reset. A later game
        // then fetches at once.
        if (pid == 0 || !_s.DiscordDetails || string.IsNullOrEmpty(_hash))
        {
            _presencePid = 0;
            ShowPresence(null);
            return;
        }
        // For the same game, details are refetched only after PresenceEvery. A new pid fetches
        // immediately.
        if (pid == _presencePid && DateTime.UtcNow - _presenceLast < PresenceEvery) return;

        _presencePid = pid;
        _presenceLast = DateTime.UtcNow;
        _presenceBusy = true;
        try
        {
            var user = _user!;
            var hash = _hash!;
            var m = await Api.PresenceMineAsync(user, hash, Loc.I.Language);
            // The result is dropped if the session, the setting or the game changed during the
            // request.
            if (hash != _hash || !_s.DiscordDetails || DiscordPresence.GamePid != pid) return;
            // A missing result is logged only once per run, yet still formatted, so the fallback
            // text is shown.
            if (m == null && !_presenceFailLogged)
            {
                _presenceFailLogged = true;
                Log.Write("Discord: подробиці недоступні (портал без /api/presence/mine або гра не відповідає) — показую «У грі»");
            }
            ShowPresence(PresenceFormat.Format(m));
        }
        catch (Exception ex)
        {
            Log.Write("Discord: подробиці — " + ex.GetType().Name);
            ShowPresence(null);
        }
        finally { _presenceBusy = false; }
    }

    private void ShowPresence(PresenceText? t)
    {
        // Details and State are joined into a key. Only a switch between generic and detailed text
        // is logged, while SetDetail is called every time.
        var key = t == null ? null : t.Details + "|" + t.State;
        if (key != _presenceShown)
        {
            if ((_presenceShown == null) != (key == null))
                Log.Write(key == null
                    ? "Discord: загальне «У грі»"
                    : "Discord: показую подробиці персонажа");
            _presenceShown = key;
        }
        DiscordPresence.SetDetail(t);
    }

    private void DiscordDetails_Changed(object sender, RoutedEventArgs e)
    {
        var on = SetDiscordDetails.IsChecked == true;
        if (_s.DiscordDetails == on) return;
        _s.DiscordDetails = on;
        _s.Save();
        Log.Write("Discord: подробиці — " + (on ? "увімкнено" : "вимкнено"));
        // Clearing the last fetch time makes the next tick fetch at once when details are turned
        // on.
        _presenceLast = DateTime.MinValue;
        if (!on) ShowPresence(null);
    }

    private void StartTicketPolling()
    {
        if (!_ticketTimerHooked)
        {
            // The handler is attached only once, but the timer is restarted on each call.
            _ticketTimer.Tick += async (_, _) =>
            {
                // Notices on every tick, tickets on every third.
                await RefreshNoticesAsync();
                // The counter is incremented before the check, so tickets refresh on ticks 3, 6, 9
                // and so on.
                if (++_ticketTicks % 3 == 0) await RefreshTicketsAsync();
            };
            _ticketTimerHooked = true;
        }
        _ticketTimer.Start();
        // An immediate ticket refresh, not awaited, so the list fills without waiting for the
        // first tick.
        RefreshTicketsAsync();
        StartNotices();
    }

    private void StopTicketPolling()
    {
        _ticketTimer.Stop();
        // Clearing the list source makes the next failed refresh show the offline text again.
        SupMineList.ItemsSource = null;
        _replyStates.Clear();
        _newAtt.Clear();
        SetUnreadBadge(0);
        StopNotices();
    }

    private async Task RefreshTicketsAsync()
    {
        // The same busy and session guard is used as for notices.
        if (_ticketsBusy || string.IsNullOrEmpty(_hash)) return;
        _ticketsBusy = true;
        try
        {
            var user = _user!;
            var hash = _hash!;
            var m = await Api.SupportMineAsync(user, hash);
            if (hash != _hash) return;          // session changed under us — drop
            if (m == null)
            {
                // A null ItemsSource means no ticket list has loaded since polling last stopped.
                if (SupMineList.ItemsSource == null)
                {
                    SupMineEmpty.Text = Loc.T(_supMineEmptyKey = "sup_mine_offline");
                    SupMineEmpty.Visibility = Visibility.Visible;
                }
                return;
            }
            var tickets = m.Tickets ?? new List<SupportTicket>();
            SupMineEmpty.Text = Loc.T(_supMineEmptyKey = "sup_mine_none");
            SupMineEmpty.Visibility = tickets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // ReplyFor returns the same state object per ticket id, so drafts and files survive
            // each rebuild of the list.
            SupMineList.ItemsSource = tickets.Select(t => new TicketRow(t, ReplyFor(t.Id))).ToList();

            // The list is on screen → everything in it has been seen.
            if (SupportOverlay.Visibility == Visibility.Visible)
                foreach (var t in tickets.Where(t => t.Unread > 0))
                    _shownUnread.Add(t.Id);

            // Only a rise in the unread count is logged.
            if (m.Unread > _unread)
                Log.Write($"підтримка: нових відповідей {m.Unread - _unread}");
            SetUnreadBadge(m.Unread);
        }
        catch (Exception ex) { Log.Write("підтримка: звернення " + ex.GetType().Name); }
        finally { _ticketsBusy = false; }
    }

    /// <summary>
    /// Tells the portal which unread tickets were seen in the overlay;
    /// nothing is sent if the overlay was shown for less than 3 s.
    /// </summary>
    private async Task AckShownTicketsAsync()
    {
        // The ids are taken and cleared before the time check, so a view shorter than 3 seconds
        // discards them instead of keeping them.
        if (_shownUnread.Count == 0 || string.IsNullOrEmpty(_hash)) return;
        var ids = _shownUnread.ToList();
        _shownUnread.Clear();
        // With the overlay opened 2 seconds ago nothing is sent.
        if (DateTime.UtcNow - _supShownAt < TimeSpan.FromSeconds(3)) return;
        var user = _user!;
        var hash = _hash!;
        // Tickets are acknowledged one by one, and the first failure stops the rest. The list is
        // refreshed either way.
        try { foreach (var id in ids) await Api.SupportReadAsync(user, hash, id); }
        catch (Exception ex) { Log.Write("підтримка: прочитано " + ex.GetType().Name); }
        await RefreshTicketsAsync();
    }

    private async void SupRefresh_Click(object sender, RoutedEventArgs e) => await RefreshTicketsAsync();

    // ── staff replies ───────────────────────────────────────────────
    //
    // «Дописати» on a ticket appends its draft (and screenshots) to
    // that ticket.

    private async void SupTicketReply_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the ticket row. Its parent Grid holds the draft TextBox that
        // gets focus when there is nothing to send.
        if (sender is not Button { Tag: TicketRow row } btn || btn.Parent is not Grid g) return;
        var tb = g.Children.OfType<TextBox>().FirstOrDefault();
        var st = row.Reply;
        var text = st.Draft.Trim();
        // Sending needs a draft of at least 2 characters or at least one file.
        if ((text.Length < 2 && st.Files.Count == 0) || string.IsNullOrEmpty(_hash))
        {
            tb?.Focus();
            return;
        }
        // A one-character draft with files goes out as files only.
        if (st.Files.Count > 0 && text.Length == 1) text = "";

        // The button stays disabled until finally restores it, which blocks double sends even on
        // an early return.
        btn.IsEnabled = false;
        var oldContent = btn.Content;
        try
        {
            List<string>? ids = null;
            if (st.Files.Count > 0)
            {
                btn.Content = Loc.T("sup_att_uploading_short");
                var up = await Api.SupportUploadAsync(
                    _user!, _hash, st.Files.Select(f => f.Jpeg).ToList());
                // A failed upload sends no reply, and the draft and files are kept.
                if (!up.Ok || up.Files == null) { ReplyError(up.Error); return; }
                ids = up.Files.Select(f => f.Id).ToList();
                btn.Content = Loc.T("sup_sending");
            }

            // ids is null when no screenshots were attached.
            var r = await Api.SupportReplyAsync(_user!, _hash, row.Id, text, ids);
            if (r.Ok)
            {
                // The draft and files are cleared only after the portal accepts the reply.
                st.Draft = "";
                st.Files.Clear();
                Log.Write($"підтримка: дописано у #{row.Id}" + (ids != null ? $" (скрінів: {ids.Count})" : ""));
                await RefreshTicketsAsync();
            }
            else ReplyError(r.Error);
        }
        finally
        {
            btn.Content = oldContent;
            btn.IsEnabled = true;
        }
    }

    private void ReplyError(string? error)
    {
        // The error code picks a localized message. If Loc.T gives back the key unchanged, the
        // generic text with the raw code is shown instead.
        var k = "sup_err_" + (error ?? "network");
        MessageBox.Show(this,
            Loc.T(k) == k ? Loc.F("sup_err_other", error ?? "network") : Loc.T(k),
            "NG WORLD", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private ReplyState ReplyFor(long ticketId)
    {
        // The reply state is created on first use and then reused for that ticket id.
        if (!_replyStates.TryGetValue(ticketId, out var st))
            _replyStates[ticketId] = st = new ReplyState();
        return st;
    }

    // ── attachments ─────────────────────────────────────────────────
    //
    // HookAttachments subscribes to _newAtt.CollectionChanged once, so
    // SupAttachList and the «n / 10» counter follow every change of _newAtt.

    private void HookAttachments()
    {
        // The guard keeps the CollectionChanged handler from being added twice.
        if (_attHooked) return;
        _attHooked = true;
        // Binding the collection directly lets the list follow additions and removals.
        SupAttachList.ItemsSource = _newAtt;
        _newAtt.CollectionChanged += (_, _) =>
        {
            SupAttachList.Visibility = _newAtt.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SupAttachCount.Text = _newAtt.Count > 0 ? $"{_newAtt.Count} / {AttachmentPrep.MaxFiles}" : "";
        };
    }

    private void AttachError(AttachmentSet set, string msg)
    {
        // Errors for the new-ticket set go to the support status line, and any other set gets a
        // message box.
        if (ReferenceEquals(set, _newAtt))
        {
            ShowSupportStatus(msg, false);
            return;
        }
        MessageBox.Show(this, msg, "NG WORLD", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static string? PickImages()
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter      = AttachmentPrep.DialogFilter,
            Title       = Loc.T("sup_att_pick_title"),
        };
        // Checking the screenshot folder can throw, and then the dialog simply opens at its
        // default location.
        try { if (Directory.Exists(PrtScShot.SaveDir)) dlg.InitialDirectory = PrtScShot.SaveDir; }
        catch { }
        // The chosen paths are joined with newlines, and a cancelled dialog gives null.
        return dlg.ShowDialog() == true ? string.Join("\n", dlg.FileNames) : null;
    }
}
