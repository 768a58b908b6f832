/*
 * Holds the installer's UI strings in three languages and serves them through a string indexer on
 * one shared instance. Each key maps to an array whose position is the language index: 0 is
 * Ukrainian, 1 Russian, 2 English. SetLanguage changes that index and raises PropertyChanged for
 * "Item[]", which makes WPF bindings that use the indexer reread every string. Several entries are
 * format strings with {0}, {1} or {2} placeholders, filled by callers.
 */
using System.ComponentModel;

namespace NG.Setup;

public class SetupText : INotifyPropertyChanged
{
    /// <summary>
    /// Single shared instance, so XAML can bind to it statically and one SetLanguage call updates
    /// every bound element.
    /// </summary>
    public static SetupText Instance { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;

    // Рядки інсталятора — усі три мови разом
    static readonly Dictionary<string, string[]> Strings = new()
    {
        ["title"] = ["Встановлення NG WORLD", "Установка NG WORLD", "NG WORLD Setup"],
        ["sub"] = [
            "Один лаунчер для NG MMORPG і NG Bohemia: завантажить гру й сам триматиме її в актуальному стані.",
            "Один лаунчер для NG MMORPG и NG Bohemia: загрузит игру и сам будет поддерживать её в актуальном состоянии.",
            "One launcher for NG MMORPG and NG Bohemia: it downloads the game and keeps it up to date."],
        ["folder"] = ["Папка встановлення", "Папка установки", "Install folder"],
        ["change"] = ["Змінити", "Изменить", "Change"],
        ["disk_title"] = ["Місце на диску", "Место на диске", "Disk space"],
        ["disk_free"] = ["вільно на {0} {1} ГБ", "свободно на {0} {1} ГБ", "{1} GB free on {0}"],
        ["disk_need"] = [
            "NG MMORPG: завантаження ≈ {0} ГБ, після встановлення гра займає ≈ {1} ГБ. Під час установки потрібно {2} ГБ вільного місця (архів і гра лежать поруч), після — {1} ГБ. NG Bohemia ставиться модом у вашу Kingdom Come: Deliverance II.",
            "NG MMORPG: загрузка ≈ {0} ГБ, после установки игра занимает ≈ {1} ГБ. Во время установки нужно {2} ГБ свободного места (архив и игра лежат рядом), после — {1} ГБ. NG Bohemia ставится модом в вашу Kingdom Come: Deliverance II.",
            "NG MMORPG: download ≈ {0} GB, the installed game takes ≈ {1} GB. {2} GB of free space is needed during installation (archive and game side by side), {1} GB afterwards. NG Bohemia installs as a mod into your Kingdom Come: Deliverance II."],
        ["disk_low"] = [
            "На цьому диску замало місця: не вистачає {0} ГБ. Оберіть інший диск або звільніть місце — інакше лаунчер не зможе завантажити гру.",
            "На этом диске мало места: не хватает {0} ГБ. Выберите другой диск или освободите место — иначе лаунчер не сможет загрузить игру.",
            "Not enough space on this drive: {0} GB short. Choose another drive or free up space, otherwise the launcher cannot download the game."],
        ["badge"] = ["NG WORLD • дві гри, один акаунт", "NG WORLD • две игры, один аккаунт", "NG WORLD • two games, one account"],
        ["tagline"] = ["Дві гри — один лаунчер.", "Две игры — один лаунчер.", "Two games — one launcher."],
        ["game_aa"] = ["NG MMORPG", "NG MMORPG", "NG MMORPG"],
        ["game_aa_sub"] = [
            "— українська MMORPG: живий світ, кораблі, торгівля і PvP.",
            "— украинская MMORPG: живой мир, корабли, торговля и PvP.",
            "— a Ukrainian MMORPG: a living world, ships, trade and PvP."],
        ["game_rp"] = ["NG Bohemia", "NG Bohemia", "NG Bohemia"],
        ["game_rp_sub"] = [
            "— рольовий сервер у середньовічній Богемії (Kingdom Come: Deliverance II).",
            "— ролевой сервер в средневековой Богемии (Kingdom Come: Deliverance II).",
            "— a role-play server in medieval Bohemia (Kingdom Come: Deliverance II)."],
        ["tagline_sub"] = [
            "Гру обираєте в меню лаунчера; він сам завантажить її і далі оновлюватиме автоматично.",
            "Игру выбираете в меню лаунчера; он сам загрузит её и дальше будет обновлять автоматически.",
            "Pick the game in the launcher menu; it downloads it and keeps it updated automatically."],
        ["desktop"] = ["Ярлик на робочому столі", "Ярлык на рабочем столе", "Desktop shortcut"],
        ["startmenu"] = ["Додати в меню «Пуск»", "Добавить в меню «Пуск»", "Add to Start menu"],
        ["terms"] = ["Встановлюючи лаунчер, ви погоджуєтесь з правилами сервера.", "Устанавливая лаунчер, вы соглашаетесь с правилами сервера.", "By installing the launcher you agree to the server rules."],
        ["agree"] = ["Я погоджуюсь", "Я согласен", "I agree"],
        ["install"] = ["Встановити", "Установить", "Install"],
        ["installing"] = ["Встановлення…", "Установка…", "Installing…"],
        ["acl"] = ["Захист теки встановлення…", "Защита папки установки…", "Protecting the install folder…"],
        ["done_title"] = ["Готово!", "Готово!", "Done!"],
        ["done_sub"] = ["NG WORLD встановлено. Увійдіть або зареєструйтесь — і лаунчер завантажить гру.", "NG WORLD установлен. Войдите или зарегистрируйтесь — и лаунчер загрузит игру.", "NG WORLD is installed. Sign in or register and the launcher will download the game."],
        ["launch"] = ["Запустити NG WORLD", "Запустить NG WORLD", "Launch NG WORLD"],
        ["finish"] = ["Завершити", "Завершить", "Finish"],
        ["error"] = ["Помилка встановлення: {0}", "Ошибка установки: {0}", "Installation failed: {0}"],
        ["choose"] = ["Оберіть папку для NG", "Выберите папку для NG", "Choose a folder for NG"],
    };

    /// <summary>
    /// An unknown key returns the key itself, so a typo shows the key on screen instead of
    /// throwing. The index assumes every array has three entries, which holds for each key above.
    /// </summary>
    public string this[string key]
        => Strings.TryGetValue(key, out var a) ? a[_lang] : key;

    /// <summary>
    /// Defaults to 0, so strings are Ukrainian until SetLanguage is called.
    /// </summary>
    int _lang;
    public void SetLanguage(string code)
    {
        // Any code other than "ru" or "en", including an empty one, selects index 0.
        _lang = code switch { "ru" => 1, "en" => 2, _ => 0 };
        // "Item[]" is the property name WPF watches for indexer bindings; a specific key name
        // would not refresh them.
        PropertyChanged?.Invoke(this, new("Item[]"));
    }
}
