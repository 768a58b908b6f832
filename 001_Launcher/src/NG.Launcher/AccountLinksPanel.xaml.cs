using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NG.Launcher;

/// <summary>
/// Прив'язки акаунта NG: Telegram і Discord для кожної гри, телефон — один на акаунт.
/// Telegram — через посилання на бота, Discord — username і код від бота (або браузер, якщо портал так відповів),
/// телефон — код з SMS. Вікно дає акаунт через SetAccount.
/// </summary>
public partial class AccountLinksPanel : UserControl
{
    static string _lastGame = "aa";

    /// <summary>Гра, запущена останньою ("aa"/"rp"): панель відкривається на ній.</summary>
    public static void NoteLaunch(string game) => _lastGame = game;

    enum Step { None, TgWait, DcName, DcCode, DcWait, PhNumber, PhCode }

    string? _user, _hash, _masked, _invite;
    LinksReply? _links;
    Step _step;
    CancellationTokenSource? _wait;

    public AccountLinksPanel()
    {
        InitializeComponent();
        Loc.I.PropertyChanged += (_, _) => Render();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) return;
            if (_step == Step.None) (_lastGame == "rp" ? GameRp : GameAa).IsChecked = true;
            _ = RefreshAsync();
        };
        Render();
    }

    /// <summary>Акаунт порталу після входу; null — вихід.</summary>
    public void SetAccount(string? user, string? hash)
    {
        _user = user;
        _hash = hash;
        _links = null;
        SetStep(Step.None);
        Status("", true);
        _ = RefreshAsync();
    }

    string Game => GameRp.IsChecked == true ? "rp" : "aa";
    LinkInfo? Tg => _links?.Telegram?.GetValueOrDefault(Game);
    LinkInfo? Dc => _links?.Discord?.GetValueOrDefault(Game);

    async Task RefreshAsync()
    {
        if (string.IsNullOrEmpty(_hash)) { Render(); return; }
        var r = await Api.LinksMineAsync(_user!, _hash);
        if (r is { Ok: true }) _links = r; else Status(r.ErrorText(), false);
        Render();
    }

    void Render()
    {
        TgState.Text = Tg is { } tg ? Loc.F("lnk_linked_as", tg.Name) : Loc.T("lnk_not_linked");
        DcState.Text = Dc is { } dc ? Loc.F("lnk_linked_as", dc.Name) : Loc.T("lnk_not_linked");
        PhState.Text = _links?.Phone is { } ph ? Loc.F("lnk_linked_as", ph.Masked) : Loc.T("lnk_not_linked");
        TgBtn.Content = Loc.T(Tg is null ? "lnk_link" : "lnk_unlink");
        DcBtn.Content = Loc.T(Dc is null ? "lnk_link" : "lnk_unlink");
        PhBtn.Content = Loc.T(_links?.Phone is null ? "lnk_link" : "lnk_unlink");
        TgBtn.IsEnabled = DcBtn.IsEnabled = PhBtn.IsEnabled = _links != null && _step == Step.None;

        StepPanel.Visibility = _step == Step.None ? Visibility.Collapsed : Visibility.Visible;
        StepText.Text = _step switch
        {
            Step.TgWait => Loc.T("lnk_tg_wait"),
            Step.DcWait => Loc.T("lnk_dc_wait"),
            Step.DcName => Loc.T("lnk_dc_name"),
            Step.DcCode => Loc.T("lnk_dc_code"),
            Step.PhNumber => Loc.T("lnk_ph_enter"),
            Step.PhCode => Loc.F("lnk_ph_code", _masked ?? ""),
            _ => "",
        };
        bool input = _step is Step.DcName or Step.DcCode or Step.PhNumber or Step.PhCode;
        StepInput.Visibility = StepBtn.Visibility = input ? Visibility.Visible : Visibility.Collapsed;
        StepBtn.Content = Loc.T(_step switch { Step.DcName => "lnk_dc_send", Step.PhNumber => "lnk_ph_send", _ => "lnk_confirm" });
        JoinBtn.Visibility = _step is Step.DcName or Step.DcCode && (_invite ?? _links?.DiscordInvite) != null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void SetStep(Step step)
    {
        _wait?.Cancel();
        _step = step;
        StepInput.Text = "";
        Render();
        if (StepInput.IsVisible) StepInput.Focus();
    }

    void Status(string text, bool ok)
    {
        StatusText.Text = text;
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Accent" : "Danger");
    }

    /// <summary>Відповідь успішна; інакше — текст її коду помилки.</summary>
    bool Ok(LinksReply? r)
    {
        if (r is { Ok: true }) return true;
        _invite = r?.Invite ?? _invite;
        Status(r.ErrorText(), false);
        Render();
        return false;
    }

    async Task DoneAsync(string key)
    {
        SetStep(Step.None);
        Status(Loc.T(key), true);
        await RefreshAsync();
    }

    async void Tg_Click(object sender, RoutedEventArgs e)
    {
        Status("", true);
        if (Tg != null) { await UnlinkAsync("telegram", "Telegram"); return; }
        var r = await Api.LinkTelegramAsync(_user!, _hash!, Game);
        if (!Ok(r) || string.IsNullOrEmpty(r!.Url)) return;
        Open(r.Url);
        await WaitAsync(Step.TgWait, () => Tg != null, "lnk_tg_done");
    }

    async void Dc_Click(object sender, RoutedEventArgs e)
    {
        Status("", true);
        if (Dc != null) await UnlinkAsync("discord", "Discord");
        else SetStep(Step.DcName);
    }

    async void Ph_Click(object sender, RoutedEventArgs e)
    {
        Status("", true);
        if (_links?.Phone is { } ph) await UnlinkAsync("phone", ph.Masked);
        else if (_links?.SmsEnabled != true) Status(Loc.T("lnk_err_sms_off"), false);
        else SetStep(Step.PhNumber);
    }

    async void Step_Click(object sender, RoutedEventArgs e)
    {
        string v = StepInput.Text.Trim();
        StepBtn.IsEnabled = false;
        try
        {
            switch (_step)
            {
                case Step.DcName:
                    var r = await Api.LinkDiscordAsync(_user!, _hash!, Game, v);
                    if (!Ok(r)) return;
                    if (r!.Mode == "oauth" && !string.IsNullOrEmpty(r.Url))
                    {
                        Open(r.Url);
                        await WaitAsync(Step.DcWait, () => Dc != null, "lnk_dc_done");
                    }
                    else SetStep(Step.DcCode);
                    break;
                case Step.DcCode:
                    if (Ok(await Api.ConfirmDiscordAsync(_user!, _hash!, Game, v))) await DoneAsync("lnk_dc_done");
                    break;
                case Step.PhNumber:
                    r = await Api.LinkPhoneAsync(_user!, _hash!, v);
                    if (!Ok(r)) return;
                    _masked = r!.Masked ?? v;
                    SetStep(Step.PhCode);
                    break;
                case Step.PhCode:
                    if (Ok(await Api.ConfirmPhoneAsync(_user!, _hash!, v))) await DoneAsync("lnk_ph_done");
                    break;
            }
        }
        finally { StepBtn.IsEnabled = true; }
    }

    void StepInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Step_Click(sender, e);
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => SetStep(Step.None);

    void Game_Checked(object sender, RoutedEventArgs e)
    {
        if (StepPanel != null) SetStep(Step.None);
    }

    void Join_Click(object sender, RoutedEventArgs e) => Open(_invite ?? _links?.DiscordInvite);

    /// <summary>Чекає, доки прив'язка з'явиться (бот або браузер), до 10 хвилин або до «Скасувати».</summary>
    async Task WaitAsync(Step step, Func<bool> linked, string doneKey)
    {
        SetStep(step);
        var cts = _wait = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        try
        {
            while (true)
            {
                await Task.Delay(3000, cts.Token);
                var r = await Api.LinksMineAsync(_user!, _hash!);
                cts.Token.ThrowIfCancellationRequested();
                if (r is { Ok: true }) _links = r;
                if (linked()) { await DoneAsync(doneKey); return; }
            }
        }
        catch (OperationCanceledException)
        {
            if (_step == step) SetStep(Step.None);
        }
    }

    async Task UnlinkAsync(string kind, string what)
    {
        bool perGame = kind != "phone";
        string q = perGame ? Loc.F("lnk_unlink_q_game", what, Loc.T("game_" + Game + "_name")) : Loc.F("lnk_unlink_q", what);
        if (MessageBox.Show(Window.GetWindow(this)!, q, Loc.T("lnk_title"), MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        if (!Ok(await Api.UnlinkAsync(_user!, _hash!, kind, perGame ? Game : null))) return;
        Log.Write($"прив'язки: {kind} відв'язано");
        Status(Loc.T("lnk_unlinked"), true);
        await RefreshAsync();
    }

    static void Open(string? url)
    {
        if (!string.IsNullOrEmpty(url)) MainWindow.OpenUrl(url);
    }
}

/// <summary>Текст до відповіді порталу про прив'язку (без WPF — перевіряється й тестами).</summary>
public static class LinkErrors
{
    /// <summary>lnk_err_&lt;код&gt;; код без свого тексту — lnk_err_other з кодом; null (портал недоступний) — err_network.</summary>
    public static string ErrorText(this LinksReply? r)
    {
        if (r is null) return Loc.T("err_network");
        string key = "lnk_err_" + r.Error;
        return Loc.T(key) != key ? Loc.T(key) : Loc.F("lnk_err_other", r.Error);
    }
}
