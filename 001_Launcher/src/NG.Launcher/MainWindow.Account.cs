using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SoltaNor.Launcher;

namespace NG.Launcher;

/// <summary>Акаунт: вхід, реєстрація з кодом з пошти, новий пароль, вихід; нове звернення в підтримку;
/// новини; радіо. _hash — SHA-256 пароля (Api.PasswordHash): його шлемо порталу й клієнту гри, пароль — нікуди.</summary>
public partial class MainWindow
{
    private string _authLogin = "", _authEmail = "";
    private string? _resetHint;

    private void InitAccount()
    {
        LoginRemember.IsChecked = _s.RememberMe;
        LoginShared.IsChecked = _s.SharedPc;
        LoginUser.Text = _s.SavedUser ?? "";
        RadioVolume.Value = Radio.Volume;
        Radio.Changed += RenderRadio;
        Loc.I.PropertyChanged += (_, _) => RefreshAccountTexts();
        RefreshAccountTexts();
        Loaded += async (_, _) =>
        {
            _ = LoadNewsAsync();
            // збережений вхід; на спільному комп'ютері — лише вручну
            if (!_s.SharedPc && _s.SavedHash is { Length: > 0 } h) await SignInAsync(_s.SavedUser ?? "", h, true, false);
        };
    }

    private void RefreshAccountTexts()
    {
        ConfirmSub.Text = Loc.F("confirm_sub", _authEmail);
        ResetSub.Text = _resetHint is null ? Loc.T("forgot_sent_generic") : Loc.F("reset_sub", _resetHint);
        RenderRadio();
    }

    // ── сторінки входу ──────────────────────────────────────────────

    private void ShowAuthPage(FrameworkElement page, string status = "", bool ok = false)
    {
        foreach (var p in new FrameworkElement[] { LoginPage, RegisterPage, ConfirmPage, ForgotPage, ResetPage })
            p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
        AuthStatus(status, ok);
        LoginOverlay.Visibility = Visibility.Visible;
    }

    private void AuthStatus(string text, bool ok)
    {
        AuthStatusText.Text = text;
        AuthStatusText.Foreground = (Brush)FindResource(ok ? "Accent" : "Danger");
    }

    /// <summary>Поки йде запит — сторінки неактивні (без другого натискання).</summary>
    private async Task<T> AuthBusy<T>(Task<T> call)
    {
        AuthPages.IsEnabled = false;
        try { return await call; }
        finally { AuthPages.IsEnabled = true; }
    }

    private static string ResetError(string? code)
    {
        var k = "rst_err_" + code;
        return Loc.T(k) != k ? Loc.T(k) : Loc.T("err_" + (code ?? "network"));
    }

    // Tag — назва сторінки: «Зареєструватися», «Забули пароль?», «Назад до входу»
    private void AuthNav_Click(object sender, RoutedEventArgs e)
    {
        ForgotTg.Visibility = Visibility.Collapsed;
        ShowAuthPage((FrameworkElement)FindName((string)((FrameworkElement)sender).Tag));
    }

    private async void Login_Click(object sender, RoutedEventArgs e) =>
        await SignInAsync(LoginUser.Text.Trim(), Api.PasswordHash(LoginPass.Password),
            LoginRemember.IsChecked == true, LoginShared.IsChecked == true);

    /// <summary>Вхід: акаунт, token для гри, повідомлення й звернення, RP, прив'язки; перший вхід — перевірка гри й звіт установки.
    /// Закритий доступ (whitelist) — теж вхід, але з карткою «Вхід у гру зараз закритий».</summary>
    private async Task SignInAsync(string user, string hash, bool remember, bool shared)
    {
        var r = await AuthBusy(Api.LoginAsync(user, hash, "mmorpg"));
        Log.Write($"вхід {user}: " + (r.Ok ? "так" : r.Error + (r.Reason is { Length: > 0 } ? "/" + r.Reason : "")));
        if (!r.Ok && !r.IsAccessClosed) { ShowAuthPage(LoginPage, r.ErrorText()); return; }
        _user = r.Username ?? user;
        _hash = hash;
        if (!string.IsNullOrWhiteSpace(r.Token)) StoreToken(r.Token);
        _s.RememberMe = remember;
        _s.SharedPc = shared;
        (_s.SavedUser, _s.SavedHash) = remember && !shared ? (_user, hash) : (null, null);
        _s.Save();
        LoginPass.Clear();
        LoginOverlay.Visibility = Visibility.Collapsed;
        ShowAccessClosed(r.IsAccessClosed ? (string.IsNullOrWhiteSpace(r.Message) ? Loc.T("access_status") : r.Message) : null);
        AccountText.Text = _user;
        RolePlayView.AccountName = _user;
        _rpView?.RefreshAccountName();
        LinksPanel.SetAccount(_user, _hash);
        StartTicketPolling();
        if (_checkGen == 0) { _ = CheckGameAsync(fromStart: true); _ = Task.Run(() => InstallReport.Send(_user)); }
    }

    /// <summary>«Вийти з акаунта» і «Увійти іншим акаунтом»: усе, що дав вхід, — назад; збережений вхід забуто.</summary>
    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        Log.Write("вихід з акаунта " + _user);
        ShowGamePage();   // ще з акаунтом: побачені відповіді підтримки — позначити
        StopTicketPolling();
        _user = _hash = _token = null;
        _s.SavedHash = null;
        _s.Save();
        ShowAccessClosed(null);
        RolePlayView.AccountName = "";
        _rpView?.RefreshAccountName();
        LinksPanel.SetAccount(null, null);
        SupSubject.Clear();
        SupMessage.Clear();
        SupContact.Clear();
        SupStatus.Text = "";
        ShowAuthPage(LoginPage);
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        string login = RegLogin.Text.Trim(), email = RegEmail.Text.Trim();
        if (Credentials.Check(login, email, RegPass.Password, RegPass2.Password) is { } bad) { AuthStatus(Loc.T("err_" + bad), false); return; }
        var r = await AuthBusy(Api.RegisterAsync(login, email, Api.PasswordHash(RegPass.Password)));
        Log.Write($"реєстрація {login}: " + (r.Ok ? "код надіслано" : r.Error));
        if (!r.Ok) { AuthStatus(r.ErrorText(), false); return; }
        (_authLogin, _authEmail) = (login, email);
        RefreshAccountTexts();
        ConfirmCode.Clear();
        ShowAuthPage(ConfirmPage);
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var r = await AuthBusy(Api.ConfirmAsync(_authLogin, ConfirmCode.Text.Trim()));
        Log.Write($"реєстрація {_authLogin}: " + (r.Ok ? "пошту підтверджено" : r.Error));
        if (!r.Ok) { AuthStatus(r.ErrorText(), false); return; }
        LoginUser.Text = _authLogin;
        RegPass.Clear();
        RegPass2.Clear();
        ShowAuthPage(LoginPage, Loc.T("registered_ok"), true);
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        var r = await AuthBusy(Api.ResendCodeAsync(_authLogin));
        AuthStatus(r.Ok ? Loc.T("code_resent") : r.ErrorText(), r.Ok);
    }

    /// <summary>Код для нового пароля — зі сторінки «Відновлення» і повторно зі сторінки «Новий пароль».</summary>
    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        bool again = ResetPage.Visibility == Visibility.Visible;
        var login = ForgotUser.Text.Trim();
        ForgotTg.Visibility = Visibility.Collapsed;
        var r = await AuthBusy(Api.ForgotAsync(login));
        Log.Write($"відновлення пароля {login}: " + (r.Ok ? r.NoChannel ? "немає каналу" : "код → " + r.Channel : r.Error));
        if (!r.Ok) { AuthStatus(ResetError(r.Error), false); return; }
        if (r.NoChannel)
        {
            ShowAuthPage(ForgotPage, Loc.T("forgot_nochannel"));
            ForgotTg.Visibility = Visibility.Visible;
            return;
        }
        (_authLogin, _resetHint) = (login, r.ChannelHint);
        RefreshAccountTexts();
        ShowAuthPage(ResetPage, !again ? "" : r.ChannelHint is { } h ? Loc.F("reset_code_resent", h) : Loc.T("forgot_sent_generic"), true);
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (Credentials.Check(null, null, ResetPass.Password, ResetPass2.Password) is { } bad) { AuthStatus(Loc.T("err_" + bad), false); return; }
        var r = await AuthBusy(Api.ResetAsync(_authLogin, ResetCode.Text.Trim(), Api.PasswordHash(ResetPass.Password)));
        Log.Write($"новий пароль {_authLogin}: " + (r.Ok ? "змінено" : r.Error));
        if (!r.Ok) { AuthStatus(string.IsNullOrWhiteSpace(r.Message) ? ResetError(r.Error) : r.Message, false); return; }
        LoginUser.Text = _authLogin;
        ResetCode.Clear();
        ResetPass.Clear();
        ResetPass2.Clear();
        ShowAuthPage(LoginPage, Loc.T("reset_ok"), true);
    }

    // ── нове звернення ──────────────────────────────────────────────

    private string SupKind =>
        new[] { SupKindBug, SupKindIdea, SupKindAdmin }.FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "bug";

    private void SupKind_Checked(object sender, RoutedEventArgs e) =>
        SupMessage?.SetBinding(ToolTipProperty, new Binding(SupKind == "bug" ? "[sup_ph_message_bug]" : "[sup_ph_message]") { Source = Loc.I });

    private async void SupSend_Click(object sender, RoutedEventArgs e)
    {
        if (_supBusy || string.IsNullOrEmpty(_hash)) return;
        string subject = SupSubject.Text.Trim(), message = SupMessage.Text.Trim(), kind = SupKind;
        if (subject.Length < 3) { ShowSupportStatus(Loc.T("sup_err_subject"), false); SupSubject.Focus(); return; }
        if (message.Length < 10) { ShowSupportStatus(Loc.T("sup_err_message"), false); SupMessage.Focus(); return; }
        _supBusy = true;
        SupSendBtn.IsEnabled = false;
        var content = SupSendBtn.Content;
        ShowSupportStatus("", true);
        string error;
        try
        {
            List<string>? ids = null;
            if (_newAtt.Count > 0)
            {
                SupSendBtn.Content = Loc.F("sup_att_uploading", _newAtt.Count);
                var up = await Api.SupportUploadAsync(_user!, _hash, _newAtt.Select(a => a.Jpeg).ToList());
                if (!up.Ok || up.Files == null) throw new UploadFailed(up.Error ?? "network");
                ids = up.Files.Select(f => f.Id).ToList();
            }
            SupSendBtn.Content = Loc.T("sup_sending");
            var tech = new SupportTech(StartupTrace.Version, RuntimeInformation.OSDescription,
                $"{(int)SystemParameters.PrimaryScreenWidth}x{(int)SystemParameters.PrimaryScreenHeight}", ServerParams.GameLocale(_s));
            var r = await Api.SupportSubmitAsync(_user!, _hash, kind, subject, message, SupContact.Text.Trim(), tech, ids);
            error = r.Ok ? "" : r.Error ?? "network";
            if (r.Ok)
            {
                Log.Write($"підтримка: звернення #{r.Id} ({kind}, скрінів {ids?.Count ?? 0})");
                SupSubject.Clear();
                SupMessage.Clear();
                _newAtt.Clear();
                ShowSupportStatus(Loc.F("sup_ok", r.Id?.ToString() ?? "?"), true);
                _ = RefreshTicketsAsync();
            }
        }
        catch (UploadFailed ex) { error = ex.Message; }
        finally
        {
            SupSendBtn.Content = content;
            SupSendBtn.IsEnabled = true;
            _supBusy = false;
        }
        if (error.Length == 0) return;
        Log.Write("підтримка: звернення не надіслано — " + error);
        var k = "sup_err_" + error;
        ShowSupportStatus(Loc.T(k) != k ? Loc.T(k) : Loc.F("sup_err_other", error), false);
    }

    // скріни: Tag кнопки — набір допису до звернення; без Tag — нове звернення
    private void SupAttach_Click(object sender, RoutedEventArgs e)
    {
        var set = (sender as FrameworkElement)?.Tag as AttachmentSet ?? _newAtt;
        if (PickImages() is { } paths && AttachmentPrep.AddFiles(set, paths.Split('\n')) is { } err) AttachError(set, err);
    }

    private void SupAttRemove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Attachment a) return;
        _newAtt.Remove(a);
        foreach (var st in _replyStates.Values) st.Files.Remove(a);
    }

    // перетягнуті файли чи Ctrl+V — у картку звернення, над якою це зроблено, інакше в нове звернення
    private AttachmentSet AttSetFor(object source) =>
        (source as FrameworkElement)?.DataContext is TicketRow row ? row.Reply.Files : _newAtt;

    private void SupDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        var set = AttSetFor(e.OriginalSource);
        if (AttachmentPrep.AddFiles(set, files) is { } err) AttachError(set, err);
    }

    private void SupPaste_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control) return;
        var set = AttSetFor(e.OriginalSource);
        string? err;
        try
        {
            if (Clipboard.ContainsText()) return;   // текст — у поле, як завжди
            if (Clipboard.ContainsFileDropList()) err = AttachmentPrep.AddFiles(set, Clipboard.GetFileDropList().Cast<string>());
            else if (Clipboard.ContainsImage()) err = AttachmentPrep.AddImage(set, Clipboard.GetImage());
            else return;
        }
        catch (Exception ex) { Log.Write("буфер обміну: " + ex.GetType().Name); err = Loc.T("sup_att_clip_bad"); }
        e.Handled = true;
        if (err is not null) AttachError(set, err);
    }

    // ── новини ──────────────────────────────────────────────────────

    /// <summary>Три новини під кнопкою; картинка — лише http(s), інакше заглушка.</summary>
    private async Task LoadNewsAsync()
    {
        var news = await Api.GetNewsAsync();
        ImageSource fallback = new BitmapImage(new Uri("pack://application:,,,/Assets/RolePlay/news.jpg"));
        NewsList.ItemsSource = news.Take(3).Select(n => new NewsView(n.Title, n.Text, n.Url,
            Uri.TryCreate(n.Image, UriKind.Absolute, out var image) && (image.Scheme == "http" || image.Scheme == "https")
                ? new BitmapImage(image) : fallback)).ToList();
        NoNews.Visibility = news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void News_Click(object sender, MouseButtonEventArgs e) => NtfLink_Click(sender, e);

    // ── радіо ───────────────────────────────────────────────────────

    private void RenderRadio()
    {
        RadioBox.Visibility = Radio.Available ? Visibility.Visible : Visibility.Collapsed;
        var station = Radio.Entry?.Title is { Length: > 0 } t ? t : Loc.T("radio_title");
        RadioText.Text = Radio.State switch
        {
            RadioState.Connecting => Loc.T("radio_connecting"),
            RadioState.Playing => Loc.F("radio_live", Radio.NowPlaying ?? station),
            RadioState.Offline => Loc.T("radio_offline"),
            _ => Loc.F("radio_hint", station),
        };
        RadioBtn.Content = Radio.IsActive ? "\uE71A" : "\uE768";
        RadioBtn.ToolTip = Loc.T(Radio.IsActive ? "radio_stop" : "radio_play");
        RadioSite.Tag = Radio.Entry?.SiteUrl;
        RadioSite.Visibility = Radio.Entry?.SiteUrl is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Radio_Click(object sender, RoutedEventArgs e)
    {
        if (Radio.IsActive) Radio.Stop("гравець");
        else Radio.Play();
    }

    private void RadioVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => Radio.Volume = e.NewValue;
}
