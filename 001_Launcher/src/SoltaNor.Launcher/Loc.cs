/*
 * Supplies the launcher's user-facing text by key, in Ukrainian or English, from a built-in table
 * that stores three translations per key in Ukrainian, Russian, English order. One shared instance
 * holds the current language. Its indexer picks the matching column, fills in the two brand tokens
 * and returns the text. Code-behind uses the static T and F shortcuts, and F also fills numbered
 * placeholders. SetLanguage normalises the requested code, stores it and raises a change notice
 * for the indexer, so text bound through it is read again with the new language. Until SetLanguage
 * is first called, every lookup returns the English column.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace SoltaNor.Launcher;

/// <summary>UA/EN interface language; strings live here, not in XAML resources.</summary>
public class Loc : INotifyPropertyChanged
{
    public static Loc I { get; } = new();

    /// <summary>Setting value: "uk" | "en"; anything else falls back to the system default.</summary>
    public static readonly (string Code, string Label)[] Languages =
    {
        ("uk", "Українська"),
        ("en", "English"),
    };

    /// <summary>
    /// Raised only by SetLanguage, and only with the property name "Item[]". Invoke is guarded with
    /// ?. because the event is null while nothing has subscribed, which is the case when the object
    /// is used only through T and F. No notice is ever raised for the Language property itself.
    /// Anything that shows or binds to Language directly is therefore not told when it changes;
    /// only indexer-based text is refreshed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Holds the current interface language code. It starts as "en", so lookups made before
    /// SetLanguage return the third (English) column. The setter is private and only SetLanguage
    /// assigns it. After that call it can only be "uk" or "en", because SetLanguage maps every
    /// other input through SystemDefault. The value is compared case-sensitively both here and in
    /// the indexer's switch.
    /// </summary>
    public string Language { get; private set; } = "en";

    /// <summary>
    /// Read-only indexer and the one place where text is resolved; T and F both go through it. For
    /// a known key it selects the column for the current Language and then substitutes the brand
    /// tokens. For an unknown key it returns the key itself. A null key is not handled here:
    /// Dictionary.TryGetValue throws ArgumentNullException for a null key, so callers must always
    /// pass a real string.
    /// </summary>
    public string this[string key]
    {
        // Each read looks up the key again and builds a new string with the replacements applied.
        // Results are not cached, so a read made just after SetLanguage already reflects the new
        // language. This is what lets the "Item[]" notice work: bindings simply read the indexer
        // again and get fresh text.
        get
        {
            // TryGetValue does one lookup and yields the three-element array without throwing on a
            // miss. Lookup is by exact, case-sensitive key, because the dictionary is built with
            // the default string comparer. For example, "nav_game" finds its entry, while
            // "Nav_Game" falls through to the return below.
            if (Strings.TryGetValue(key, out var pair))
            {
                // Maps the language code to an array column: "uk" gives 0, "ru" gives 1, and every
                // other value, including "en", gives 2. The order must match the table's
                // Ukrainian, Russian, English layout. Worked example: with Language "uk", key
                // "nav_game" picks index 0, "Гра"; after SetLanguage("en") the same key picks
                // index 2, "Play". Swapping entries in the table or in this switch would show the
                // wrong language without any error.
                var index = Language switch { "uk" => 0, "ru" => 1, _ => 2 };
                // Reads the chosen column and then substitutes the brand tokens. Every table entry
                // must hold at least three strings, or English lookups (index 2) throw
                // IndexOutOfRangeException. The tokens are replaced on each read, so the table
                // itself keeps the literal {brandId} and {brand}. Doing this before F calls
                // string.Format matters: "{brand}" is not a valid format item, and Format would
                // throw FormatException on strings such as "set_prefill" if it saw the token
                // unreplaced. With English selected, "shot_notice" comes back as "PelvoNix support
                // took a screenshot of the game window".
                return pair[index]
                    .Replace("{brandId}", "ObroLin")
                    .Replace("{brand}", "PelvoNix");
            }
            // A missing key is returned unchanged, with no brand substitution and no exception. A
            // misspelled or absent key therefore shows up in the UI as the raw key text, for
            // example "nav_gmae", rather than crashing. F then passes that key to string.Format.
            // Because the table keys contain no braces, Format returns such a key unchanged.
            return key;
        }
    }

    /// <summary>
    /// Static shortcut for code-behind that returns I[key] for the current language. It returns a
    /// plain string, so text set through T is a one-off copy. It is not updated by SetLanguage's
    /// notice; only bindings to the indexer are refreshed. Callers that assign T results to
    /// controls must look the text up again after a language change.
    /// </summary>
    public static string T(string key) => I[key];
    /// <summary>
    /// Resolves the key through the indexer and then fills numbered placeholders with
    /// string.Format, using the current culture. Worked example: with English selected,
    /// F("players_online", 12) resolves to "{0} players online" and returns "12 players online".
    /// With Ukrainian it returns "12 гравців онлайн". Passing fewer arguments than the highest
    /// placeholder needs, for example calling "install_ask" (which uses {0} to {4}) with three
    /// values, makes string.Format throw FormatException. Extra arguments are ignored.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(I[key], args);

    /// <summary>
    /// The fallback language used when SetLanguage receives a code it does not accept. It takes no
    /// input and reads nothing from the machine, so it returns the same value on every call.
    /// </summary>
    public static string SystemDefault()
    {
        // Because this is a constant "uk", every rejected code passed to SetLanguage ends up as
        // Ukrainian. For example, "ru", "EN", "" or null all produce Language "uk" rather than
        // English. Changing this return value changes that fallback for all such inputs.
        return "uk";
    }

    /// <summary>
    /// Switches the interface language and tells bindings to re-read the indexer. The whole
    /// interface moves to the new language in place, so no window has to be rebuilt. Calling it
    /// again with the language already in use still raises the notice, which costs one refresh of
    /// the bound text and has no other effect.
    /// </summary>
    public void SetLanguage(string lang)
    {
        // Accepts only the exact lowercase codes "uk" and "en"; any other input is routed through
        // SystemDefault. A null string does not match the pattern, so null is handled without an
        // exception and yields the fallback. Worked example: "en" is stored as "en"; "ru", "EN",
        // "" and null each become "uk". Stored values are therefore always one of the two codes in
        // Languages, and the "ru" branch in the indexer's switch is never taken by this path.
        Language = lang is "uk" or "en" ? lang : SystemDefault();
        // "Item[]" refreshes every indexer binding — fast in-place retranslate.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    // [UK, RU, EN]
    private static readonly Dictionary<string, string[]> Strings = new()
    {
        // --- shell / navigation ---
        ["nav_game"] = new[] { "Гра", "Игра", "Play" },
        ["players_online"] = new[] { "{0} гравців онлайн", "{0} игроков онлайн", "{0} players online" },
        ["server_online"] = new[] { "Сервер онлайн", "Сервер онлайн", "Server online" },
        ["server_offline"] = new[] { "Сервер недоступний", "Сервер недоступен", "Server offline" },
        ["nav_discord"] = new[] { "Discord", "Discord", "Discord" },
        ["nav_site"] = new[] { "Сайт", "Сайт", "Website" },
        ["nav_settings"] = new[] { "Налаштування", "Настройки", "Settings" },
        ["nav_support"] = new[] { "Підтримка", "Поддержка", "Support" },
        ["player_unnamed"] = new[] { "Ім'я не задано", "Имя не задано", "No name set" },
        ["edit_name"] = new[] { "Змінити ім'я", "Изменить имя", "Change name" },
        // --- home ---
        ["start_playing"] = new[] { "Почати грати", "Начать играть", "Start playing" },
        ["hero_desc"] = new[] { "Рольовий сервер Kingdom Come: Deliverance II на власному моді: середньовічна Богемія, живі гравці, власні історії.", "Ролевой сервер Kingdom Come: Deliverance II на собственном моде: средневековая Богемия, живые игроки, свои истории.", "A Kingdom Come: Deliverance II roleplay server on our own mod: medieval Bohemia, real players, your own stories." },
        ["hero_short"] = new[] { "Рольовий сервер у середньовічній Богемії. Потрібна ваша Kingdom Come: Deliverance II — лаунчер додасть мод NG.", "Ролевой сервер в средневековой Богемии. Нужна ваша Kingdom Come: Deliverance II — лаунчер добавит мод NG.", "A role-play server in medieval Bohemia. You need your own Kingdom Come: Deliverance II — the launcher adds the NG mod." },
        ["nav_tg"] = new[] { "Telegram", "Telegram", "Telegram" },
        ["nav_soon"] = new[] { "Скоро...", "Скоро...", "Soon..." },
        // --- install gate ---
        ["install_ask"] = new[] { "Встановлення мода PelvoNix\n\nПапка гри: {0}\nЗавантаження: {1}\nПотрібно місця: {2}\nВільно на диску {3}: {4}\n\nВстановити?", "Установка мода PelvoNix\n\nПапка игры: {0}\nЗагрузка: {1}\nНужно места: {2}\nСвободно на диске {3}: {4}\n\nУстановить?", "Installing the PelvoNix mod\n\nGame folder: {0}\nDownload: {1}\nSpace needed: {2}\nFree on drive {3}: {4}\n\nInstall?" },
        ["install_low"] = new[] { "На диску з грою не вистачає {0} — звільніть місце.", "На диске с игрой не хватает {0} — освободите место.", "The game drive is {0} short — free up space." },
        ["news_title"] = new[] { "Останні новини", "Последние новости", "Latest news" },
        ["no_news"] = new[] { "Новин поки немає", "Новостей пока нет", "No news yet" },
        ["mod_version"] = new[] { "Мод NG MP {0}", "Мод NG MP {0}", "NG MP mod {0}" },
        ["btn_install"] = new[] { "Встановити мод", "Установить мод", "Install mod" },
        ["btn_update"] = new[] { "Оновити", "Обновить", "Update" },
        ["btn_play"] = new[] { "Грати", "Играть", "Play" },
        ["btn_wait"] = new[] { "Зачекайте…", "Подождите…", "Please wait…" },
        ["btn_retry"] = new[] { "Повторити", "Повторить", "Retry" },
        ["btn_running"] = new[] { "Гра запущена", "Игра запущена", "Game is running" },
        ["btn_cancel"] = new[] { "Скасувати", "Отменить", "Cancel" },
        ["btn_choose_dir"] = new[] { "Вказати папку", "Указать папку", "Choose folder" },
        ["btn_recheck"] = new[] { "Перевірити знову", "Проверить снова", "Check again" },
        ["btn_admin"] = new[] { "Перезапустити від адміністратора", "Перезапустить от администратора", "Restart as administrator" },
        // --- status line ---
        ["st_detecting"] = new[] { "Пошук Kingdom Come: Deliverance II…", "Поиск Kingdom Come: Deliverance II…", "Looking for Kingdom Come: Deliverance II…" },
        ["st_no_game"] = new[] { "Kingdom Come: Deliverance II не знайдено. Встановіть гру (Steam, GOG або Epic) або вкажіть її папку.", "Kingdom Come: Deliverance II не найдена. Установите игру (Steam, GOG или Epic) или укажите её папку.", "Kingdom Come: Deliverance II was not found. Install the game (Steam, GOG or Epic) or choose its folder." },
        ["st_game_incomplete"] = new[] { "Гру ще не встановлено повністю ({0}) — дочекайтеся завершення завантаження в Steam", "Игра ещё не установлена полностью ({0}) — дождитесь окончания загрузки в Steam", "The game is not fully installed yet ({0}) — wait for the Steam download to finish" },
        ["st_game_incomplete_nopct"] = new[] { "Гру ще не встановлено повністю — дочекайтеся завершення завантаження", "Игра ещё не установлена полностью — дождитесь окончания загрузки", "The game is not fully installed yet — wait for the download to finish" },
        ["st_checking"] = new[] { "Перевірка файлів мода…", "Проверка файлов мода…", "Checking mod files…" },
        ["st_hashing"] = new[] { "Перевірка: {0}", "Проверка: {0}", "Checking: {0}" },
        ["st_downloading"] = new[] { "Завантаження {0} з {1} • {2}/с", "Загрузка {0} из {1} • {2}/с", "Downloading {0} of {1} • {2}/s" },
        ["st_ready"] = new[] { "Готово до гри", "Готово к игре", "Ready to play" },
        ["st_need_install"] = new[] { "Мод не встановлено • {0}", "Мод не установлен • {0}", "Mod not installed • {0}" },
        ["st_need_update"] = new[] { "Доступне оновлення мода • {0}", "Доступно обновление мода • {0}", "Mod update available • {0}" },
        ["st_cancelled"] = new[] { "Завантаження скасовано", "Загрузка отменена", "Download cancelled" },
        ["st_error"] = new[] { "Помилка: {0}", "Ошибка: {0}", "Error: {0}" },
        ["st_error_generic"] = new[] { "Щось пішло не так — спробуйте ще раз (подробиці в журналі лаунчера)", "Что-то пошло не так — попробуйте ещё раз (подробности в журнале лаунчера)", "Something went wrong — please try again (details are in the launcher log)" },
        ["st_offline"] = new[] { "Немає зв'язку з сервером оновлень — гра з уже встановленим модом", "Нет связи с сервером обновлений — игра с уже установленным модом", "Update server unreachable — playing with the installed mod" },
        ["st_offline_nomod"] = new[] { "Немає зв'язку з сервером оновлень — мод неможливо встановити", "Нет связи с сервером обновлений — мод невозможно установить", "Update server unreachable — the mod cannot be installed" },
        ["st_no_account"] = new[] { "Не вдалося отримати вхід NG — перевірте зʼєднання й натисніть «Грати» ще раз", "Не удалось получить вход NG — проверьте соединение и нажмите «Играть» ещё раз", "Could not get the NG sign-in — check the connection and press Play again" },
        ["st_account_hwid_limit"] = new[] { "З цього комп'ютера вже грає інший акаунт NG. Грати кількома акаунтами з одного комп'ютера можна лише з дозволу адміністрації — напишіть у підтримку: Telegram @support_example_bot (вкажіть свій логін).", "С этого компьютера уже играет другой аккаунт NG. Играть несколькими аккаунтами с одного компьютера можно только с разрешения администрации — напишите в поддержку: Telegram @support_example_bot (укажите свой логин).", "Another NG account already plays from this computer. Playing several accounts from one computer is allowed only with the administration's permission — contact support: Telegram @support_example_bot (include your login)." },
        ["st_account_banned"] = new[] { "Акаунт NG заблоковано", "Аккаунт NG заблокирован", "The NG account is banned" },
        ["st_launching"] = new[] { "Запуск гри…", "Запуск игры…", "Launching the game…" },
        ["st_waiting_game"] = new[] { "Очікування запуску гри…", "Ожидание запуска игры…", "Waiting for the game to start…" },
        ["st_disk"] = new[] { "Недостатньо місця на диску: потрібно {0}", "Недостаточно места на диске: нужно {0}", "Not enough disk space: {0} required" },
        ["st_check_stuck"] = new[] { "Перевірка триває задовго — натисніть «Повторити»", "Проверка идёт слишком долго — нажмите «Повторить»", "The check is taking too long — press “Retry”" },
        ["st_check_failed"] = new[] { "Не вдалося перевірити мод — натисніть «Повторити»", "Не удалось проверить мод — нажмите «Повторить»", "Could not check the mod — press “Retry”" },
        ["st_game_running"] = new[] { "Гра запущена — закрийте її, щоб оновити мод", "Игра запущена — закройте её, чтобы обновить мод", "The game is running — close it to update the mod" },
        ["st_need_admin"] = new[] { "Папка гри захищена від запису — потрібні права адміністратора", "Папка игры защищена от записи — нужны права администратора", "The game folder is write-protected — administrator rights are needed" },
        ["need_admin_ask"] = new[] { "Windows не дозволяє записувати в папку гри:\n{0}\n\nПерезапустити лаунчер з правами адміністратора, щоб встановити мод?", "Windows не разрешает запись в папку игры:\n{0}\n\nПерезапустить лаунчер с правами администратора, чтобы установить мод?", "Windows does not allow writing to the game folder:\n{0}\n\nRestart the launcher with administrator rights to install the mod?" },
        ["game_version_warn"] = new[] { "Увага: збірка гри (WHGame {0}) відрізняється від підтримуваної модом ({1}). Мод може не завантажитися — оновіть гру або дочекайтеся оновлення мода.", "Внимание: сборка игры (WHGame {0}) отличается от поддерживаемой модом ({1}). Мод может не загрузиться — обновите игру или дождитесь обновления мода.", "Warning: the game build (WHGame {0}) differs from the one the mod supports ({1}). The mod may not load — update the game or wait for a mod update." },
        // --- launcher self-update ---
        ["btn_update_launcher"] = new[] { "Оновити", "Обновить", "Update" },
        ["upd_downloading"] = new[] { "Завантаження нової версії лаунчера {0}… {1}%", "Загрузка новой версии лаунчера {0}… {1}%", "Downloading launcher {0}… {1}%" },
        ["upd_waiting"] = new[] { "Нову версію лаунчера {0} встановимо після оновлення / виходу з гри", "Новую версию лаунчера {0} установим после обновления / выхода из игры", "Launcher {0} will be installed after the update / when the game closes" },
        ["upd_installing"] = new[] { "Встановлення нової версії лаунчера {0}…", "Установка новой версии лаунчера {0}…", "Installing launcher {0}…" },
        ["upd_failed"] = new[] { "Доступна нова версія лаунчера {0} — оновлення не вдалося", "Доступна новая версия лаунчера {0} — обновление не удалось", "Launcher {0} is available — the update failed" },
        ["upd_uac_note"] = new[] { "Щоб оновити лаунчер до версії {0}, потрібен дозвіл адміністратора: папка лаунчера закрита на запис. Зараз Windows попросить підтвердження.", "Чтобы обновить лаунчер до версии {0}, нужно разрешение администратора: папка лаунчера закрыта на запись. Сейчас Windows попросит подтверждение.", "Updating the launcher to {0} needs administrator permission: the launcher folder is read-only. Windows will ask for confirmation now." },
        // --- settings ---
        ["settings_title"] = new[] { "Налаштування", "Настройки", "Settings" },
        ["set_lang"] = new[] { "Мова лаунчера і гри", "Язык лаунчера и игры", "Launcher and game language" },
        ["set_dir"] = new[] { "Папка гри", "Папка игры", "Game folder" },
        ["set_dir_none"] = new[] { "(не знайдено)", "(не найдено)", "(not found)" },
        ["set_change"] = new[] { "Змінити", "Изменить", "Change" },
        ["set_detect"] = new[] { "Знайти автоматично", "Найти автоматически", "Detect automatically" },
        ["set_source"] = new[] { "Знайдено: {0}", "Найдено: {0}", "Found via: {0}" },
        ["src_steam"] = new[] { "Steam", "Steam", "Steam" },
        ["src_gog"] = new[] { "GOG", "GOG", "GOG" },
        ["src_epic"] = new[] { "Epic Games", "Epic Games", "Epic Games" },
        ["src_uninstall"] = new[] { "список програм Windows", "список программ Windows", "Windows apps list" },
        ["src_manual"] = new[] { "обрано вручну", "выбрано вручную", "chosen manually" },
        ["src_saved"] = new[] { "збережена папка", "сохранённая папка", "saved folder" },
        // --- character name / registry prefill ---
        ["set_player_name"] = new[] { "Ім'я персонажа на сервері", "Имя персонажа на сервере", "Character name on the server" },
        ["ph_player_name"] = new[] { "Напр. Jindřich ze Skalice", "Напр. Jindřich ze Skalice", "e.g. Jindřich ze Skalice" },
        ["set_player_name_note"] = new[] { "3–32 символи. Лаунчер підставить ім'я та адресу сервера {brand} у меню «Multiplayer» гри — залишиться натиснути «Connect». Пароль сервера гра не зберігає: введіть його в грі, якщо потрібно.", "3–32 символа. Лаунчер подставит имя и адрес сервера {brand} в меню «Multiplayer» игры — останется нажать «Connect». Пароль сервера игра не сохраняет: введите его в игре, если нужно.", "3–32 characters. The launcher fills this name and the {brand} server address into the game's Multiplayer menu — just press Connect. The game does not store the server password: enter it in game if required." },
        ["name_invalid"] = new[] { "Ім'я: 3–32 символи, без лапок, \\, [ ] і =, без пробілів на початку/в кінці", "Имя: 3–32 символа, без кавычек, \\, [ ] и =, без пробелов в начале/конце", "Name: 3–32 characters, no quotes, \\, [ ] or =, no leading/trailing spaces" },
        ["set_prefill"] = new[] { "Підставляти сервер {brand} у меню Multiplayer", "Подставлять сервер {brand} в меню Multiplayer", "Pre-fill the {brand} server in the Multiplayer menu" },
        ["set_server"] = new[] { "Сервер: {0}", "Сервер: {0}", "Server: {0}" },
        ["set_crash"] = new[] { "Надсилати звіти про збої гри", "Отправлять отчёты о сбоях игры", "Send game crash reports" },
        ["set_crash_note"] = new[] { "Після аварійного закриття гри лаунчер збере журнали мода, KCSE, гри та мінідамп у zip (%APPDATA%\\{brandId}\\crash_reports) і надішле його команді {brand}. Особисті файли не збираються.", "После аварийного закрытия игры лаунчер соберёт журналы мода, KCSE, игры и минидамп в zip (%APPDATA%\\{brandId}\\crash_reports) и отправит его команде {brand}. Личные файлы не собираются.", "After a game crash the launcher collects the mod, KCSE and game logs plus the minidump into a zip (%APPDATA%\\{brandId}\\crash_reports) and sends it to the {brand} team. No personal files are collected." },
        ["set_shots"] = new[] { "Дозволити підтримці робити знімки вікна гри", "Разрешить поддержке делать снимки окна игры", "Allow support to screenshot the game window" },
        ["set_shots_note"] = new[] { "Знімається лише вікно гри (не робочий стіл) і лише поки гра запущена. Про кожен знімок ви побачите повідомлення. За замовчуванням вимкнено; можна вимкнути будь-коли.", "Снимается только окно игры (не рабочий стол) и только пока игра запущена. О каждом снимке вы увидите уведомление. По умолчанию выключено; можно выключить в любой момент.", "Only the game window is captured (never the desktop) and only while the game runs. You see a notice for every shot. Off by default; turn it off any time." },
        ["shot_notice"] = new[] { "Підтримка {brand} зробила знімок вікна гри", "Поддержка {brand} сделала снимок окна игры", "{brand} support took a screenshot of the game window" },
        ["set_discord"] = new[] { "Показувати гру в статусі Discord", "Показывать игру в статусе Discord", "Show the game in Discord status" },
        // --- screenshots (PrtSc) ---
        ["set_prtsc_title"] = new[] { "Скріншоти (PrtSc)", "Скриншоты (PrtSc)", "Screenshots (PrtSc)" },
        ["set_prtsc_clip"] = new[] { "Копіювати скріншот гри в буфер обміну", "Копировать скриншот игры в буфер обмена", "Copy the game screenshot to the clipboard" },
        ["set_prtsc_save"] = new[] { "Також зберігати файл у «Зображення\\{brand} Screenshots»", "Также сохранять файл в «Изображения\\{brand} Screenshots»", "Also save a file to Pictures\\{brand} Screenshots" },
        ["set_prtsc_note"] = new[] { "Натисніть PrtSc у грі — знімок вікна гри опиниться в буфері обміну (Ctrl+V у Discord, Telegram, Paint). Знімок лишається лише на вашому комп'ютері.", "Нажмите PrtSc в игре — снимок окна игры окажется в буфере обмена (Ctrl+V в Discord, Telegram, Paint). Снимок остаётся только на вашем компьютере.", "Press PrtSc in the game and a shot of the game window is copied to the clipboard (Ctrl+V in Discord, Telegram, Paint). It stays on your computer." },
        // --- performance ---
        ["set_perf_title"] = new[] { "Продуктивність", "Производительность", "Performance" },
        ["set_limit_fps"] = new[] { "Обмежити 60 FPS", "Ограничить 60 FPS", "Cap at 60 FPS" },
        ["set_limit_fps_note"] = new[] { "Записує sys_MaxFPS = 60 у user.cfg гри перед запуском. Стабільна межа прибирає мікрофризи на ноутбуках із 144–165 Гц екраном і увімкненою вертикальною синхронізацією. Вимкніть, якщо хочете більше кадрів.", "Записывает sys_MaxFPS = 60 в user.cfg игры перед запуском. Стабильный предел убирает микрофризы на ноутбуках с экраном 144–165 Гц и включённой вертикальной синхронизацией. Выключите, если хотите больше кадров.", "Writes sys_MaxFPS = 60 to the game's user.cfg before launch. A stable cap removes micro-stutter on laptops with a 144–165 Hz panel and v-sync on. Turn it off if you want more frames." },
        ["prtsc_copied"] = new[] { "Скріншот скопійовано — Ctrl+V, щоб вставити", "Скриншот скопирован — Ctrl+V, чтобы вставить", "Screenshot copied — press Ctrl+V to paste" },
        ["prtsc_saved"] = new[] { "Скріншот збережено в «Зображення\\{brand} Screenshots»", "Скриншот сохранён в «Изображения\\{brand} Screenshots»", "Screenshot saved to Pictures\\{brand} Screenshots" },
        ["prtsc_saved_also"] = new[] { "Копію збережено в «Зображення\\{brand} Screenshots»", "Копия сохранена в «Изображения\\{brand} Screenshots»", "A copy is saved to Pictures\\{brand} Screenshots" },
        ["prtsc_clip_failed"] = new[] { "Буфер обміну зайнятий — скріншот не скопійовано", "Буфер обмена занят — скриншот не скопирован", "Clipboard is busy — screenshot not copied" },
        ["prtsc_failed"] = new[] { "Не вдалося зробити скріншот гри", "Не удалось сделать скриншот игры", "Couldn't take a game screenshot" },
        ["prtsc_clip_failed_no_file"] = new[] { "Скріншот не скопійовано: буфер обміну тримає інша програма. Спробуйте ще раз або ввімкніть збереження у файл", "Скриншот не скопирован: буфер обмена держит другая программа. Попробуйте ещё раз или включите сохранение в файл", "Screenshot not copied: another program holds the clipboard. Try again or turn on saving to a file" },
        ["set_verify"] = new[] { "Перевірити файли мода", "Проверить файлы мода", "Verify mod files" },
        ["set_open_dir"] = new[] { "Відкрити папку гри", "Открыть папку игры", "Open game folder" },
        ["set_open_logs"] = new[] { "Відкрити журнали", "Открыть журналы", "Open logs" },
        ["set_diag"] = new[] { "Звіт для підтримки (zip)", "Отчёт для поддержки (zip)", "Support report (zip)" },
        ["diag_done"] = new[] { "Звіт збережено:\n{0}", "Отчёт сохранён:\n{0}", "Report saved:\n{0}" },
        ["set_uninstall_mod"] = new[] { "Видалити мод з гри", "Удалить мод из игры", "Remove the mod from the game" },
        ["uninstall_mod_ask"] = new[] { "Видалити файли мода NG MP, встановлені лаунчером, з папки гри?\n{0}\n\nФайли самої гри не змінюються; замінені раніше файли буде відновлено.", "Удалить файлы мода NG MP, установленные лаунчером, из папки игры?\n{0}\n\nФайлы самой игры не меняются; заменённые ранее файлы будут восстановлены.", "Remove the NG MP mod files installed by the launcher from the game folder?\n{0}\n\nThe game's own files are not touched; files replaced earlier are restored." },
        ["uninstall_mod_done"] = new[] { "Мод видалено ({0} файлів).", "Мод удалён ({0} файлов).", "Mod removed ({0} files)." },
        ["set_version"] = new[] { "Версія лаунчера {0}", "Версия лаунчера {0}", "Launcher version {0}" },
        ["choose_dir"] = new[] { "Оберіть папку Kingdom Come: Deliverance II", "Выберите папку Kingdom Come: Deliverance II", "Select the Kingdom Come: Deliverance II folder" },
        ["err_not_game_dir"] = new[] { "У цій папці немає гри (очікується Bin\\Win64MasterMasterSteamPGO\\KingdomCome.exe):\n{0}", "В этой папке нет игры (ожидается Bin\\Win64MasterMasterSteamPGO\\KingdomCome.exe):\n{0}", "This folder does not contain the game (expected Bin\\Win64MasterMasterSteamPGO\\KingdomCome.exe):\n{0}" },
        ["legal_note"] = new[] { "Лаунчер встановлює лише мод. Потрібна власна ліцензійна копія Kingdom Come: Deliverance II.", "Лаунчер устанавливает только мод. Нужна собственная лицензионная копия Kingdom Come: Deliverance II.", "The launcher installs only the mod. You need your own licensed copy of Kingdom Come: Deliverance II." },
        // --- game language ---
        ["set_game_lang"] = new[] { "Мова гри", "Язык игры", "Game language" },
        ["set_game_lang_note"] = new[] { "Гра й інтерфейс мода запускаються цією ж мовою (g_language у user.cfg гри). Зміна застосовується під час наступного запуску гри.", "Игра и интерфейс мода запускаются на этом же языке (g_language в user.cfg игры). Изменение применяется при следующем запуске игры.", "The game and the mod UI run in the same language (g_language in the game's user.cfg). The change applies on the next game launch." },
        ["lang_game_running"] = new[] { "Гра вже запущена — її мова зміниться після перезапуску гри.", "Игра уже запущена — её язык изменится после перезапуска игры.", "The game is already running — its language changes after you restart it." },
        ["steam_lang_hint"] = new[] { "У Steam для гри вибрано мову «{0}». Щоб Steam завантажив потрібний мовний пакет: Steam → Бібліотека → Kingdom Come: Deliverance II → Властивості → Мова → «{1}».", "В Steam для игры выбран язык «{0}». Чтобы Steam загрузил нужный языковой пакет: Steam → Библиотека → Kingdom Come: Deliverance II → Свойства → Язык → «{1}».", "Steam has the game language set to «{0}». To make Steam download the right language pack: Steam → Library → Kingdom Come: Deliverance II → Properties → Language → «{1}»." },
        ["lang_pak_missing"] = new[] { "У папці гри немає текстового пакета {0} — перевірте цілісність файлів гри в Steam/GOG/Epic.", "В папке игры нет текстового пакета {0} — проверьте целостность файлов игры в Steam/GOG/Epic.", "The game folder has no {0} text pack — verify the game files in Steam/GOG/Epic." },
        // --- other mods are turned off for the server session ---
        ["mods_disabled"] = new[] { "Інші моди ({0}) вимкнено на час гри на PelvoNix: {1}. Після виходу з гри вони знову ввімкнуться.", "Другие моды ({0}) отключены на время игры на PelvoNix: {1}. После выхода из игры они снова включатся.", "Other mods ({0}) are turned off while you play on PelvoNix: {1}. They are turned back on when the game closes." },
        ["mods_more"] = new[] { " і ще {0}", " и ещё {0}", " and {0} more" },
        // --- Discord Rich Presence ---
        ["discord_details"] = new[] { "У грі", "В игре", "In game" },
        // --- support ---
        ["support_title"] = new[] { "Підтримка", "Поддержка", "Support" },
        ["support_sub"] = new[] { "Знайшли баг, хочете поскаржитися на гравця чи маєте питання? Напишіть — команда {brand} відповість тут, у лаунчері.", "Нашли баг, хотите пожаловаться на игрока или есть вопрос? Напишите — команда {brand} ответит здесь, в лаунчере.", "Found a bug, want to report a player or have a question? Write to us — the {brand} team replies right here in the launcher." },
        ["sup_kind"] = new[] { "Тип звернення", "Тип обращения", "Type" },
        ["sup_kind_bug"] = new[] { "Баг", "Баг", "Bug" },
        ["sup_kind_player"] = new[] { "Скарга на гравця", "Жалоба на игрока", "Report a player" },
        ["sup_kind_question"] = new[] { "Питання", "Вопрос", "Question" },
        ["sup_kind_other"] = new[] { "Інше", "Другое", "Other" },
        ["sup_message"] = new[] { "Опис", "Описание", "Description" },
        ["sup_ph_bug"] = new[] { "Що сталося, де саме і як це повторити?", "Что произошло, где именно и как это повторить?", "What happened, where exactly, and how to reproduce it?" },
        ["sup_ph_player"] = new[] { "Ім'я гравця, коли й де це сталося, що саме він зробив", "Имя игрока, когда и где это произошло, что именно он сделал", "Player name, when and where it happened, what they did" },
        ["sup_ph_question"] = new[] { "Ваше питання", "Ваш вопрос", "Your question" },
        ["sup_ph_other"] = new[] { "Напишіть нам", "Напишите нам", "Write to us" },
        ["sup_character"] = new[] { "Ваш персонаж", "Ваш персонаж", "Your character" },
        ["sup_ph_character"] = new[] { "Ім'я персонажа на сервері", "Имя персонажа на сервере", "Character name on the server" },
        ["sup_contact"] = new[] { "Контакт для відповіді (необов'язково)", "Контакт для ответа (необязательно)", "Contact for a reply (optional)" },
        ["sup_ph_contact"] = new[] { "Discord або Telegram", "Discord или Telegram", "Discord or Telegram" },
        ["sup_attach_shots"] = new[] { "Додати останні скріншоти (PrtSc у грі): {0}", "Добавить последние скриншоты (PrtSc в игре): {0}", "Attach the latest screenshots (PrtSc in game): {0}" },
        ["sup_attach_shots_none"] = new[] { "Скріншотів поки немає — натисніть PrtSc у грі, і останні {0} знімки можна буде додати сюди.", "Скриншотов пока нет — нажмите PrtSc в игре, и последние {0} снимка можно будет добавить сюда.", "No screenshots yet — press PrtSc in the game and the latest {0} shots can be attached here." },
        ["sup_attach_logs"] = new[] { "Додати журнали лаунчера, мода й гри (zip, без особистих файлів)", "Добавить журналы лаунчера, мода и игры (zip, без личных файлов)", "Attach launcher, mod and game logs (zip, no personal files)" },
        ["sup_tech_note"] = new[] { "Разом зі зверненням надсилаються: версія лаунчера й мода, Windows, роздільність екрана, мова гри та випадковий ID цього встановлення (не пов'язаний із залізом).", "Вместе с обращением отправляются: версия лаунчера и мода, Windows, разрешение экрана, язык игры и случайный ID этой установки (не связан с железом).", "Sent with the ticket: launcher and mod version, Windows version, screen resolution, game language and a random ID of this install (not tied to hardware)." },
        ["sup_send"] = new[] { "Надіслати", "Отправить", "Send" },
        ["sup_sending"] = new[] { "Надсилаємо…", "Отправляем…", "Sending…" },
        ["sup_ok"] = new[] { "Звернення №{0} надіслано. Відповідь з'явиться нижче, у «Моїх зверненнях».", "Обращение №{0} отправлено. Ответ появится ниже, в «Моих обращениях».", "Ticket #{0} sent. The reply will appear below in “My tickets”." },
        ["sup_err_message"] = new[] { "Опишіть проблему детальніше (щонайменше 10 символів).", "Опишите проблему подробнее (минимум 10 символов).", "Please describe it in more detail (at least 10 characters)." },
        ["sup_err_support_limit"] = new[] { "Забагато звернень за годину. Спробуйте пізніше.", "Слишком много обращений за час. Попробуйте позже.", "Too many tickets this hour. Please try later." },
        ["sup_err_support_busy"] = new[] { "Підтримка зараз перевантажена. Спробуйте за кілька хвилин.", "Поддержка сейчас перегружена. Попробуйте через несколько минут.", "Support is busy right now. Try again in a few minutes." },
        ["sup_err_rate_limited"] = new[] { "Забагато спроб. Зачекайте хвилину.", "Слишком много попыток. Подождите минуту.", "Too many attempts. Wait a minute." },
        ["sup_err_file_too_large"] = new[] { "Вкладення завеликі. Зніміть галочку зі скріншотів або журналів.", "Вложения слишком большие. Снимите галочку со скриншотов или журналов.", "Attachments are too large. Untick screenshots or logs." },
        ["sup_err_net"] = new[] { "Немає зв'язку з сервером підтримки. Перевірте інтернет і спробуйте ще раз.", "Нет связи с сервером поддержки. Проверьте интернет и попробуйте ещё раз.", "Can't reach the support server. Check your connection and try again." },
        ["sup_err_other"] = new[] { "Не вдалося надіслати ({0}). Спробуйте пізніше.", "Не удалось отправить ({0}). Попробуйте позже.", "Couldn't send ({0}). Try again later." },
        ["sup_mine"] = new[] { "Мої звернення", "Мои обращения", "My tickets" },
        ["sup_mine_refresh"] = new[] { "Оновити", "Обновить", "Refresh" },
        ["sup_mine_none"] = new[] { "Звернень ще немає.", "Обращений ещё нет.", "No tickets yet." },
        ["sup_mine_offline"] = new[] { "Не вдалося завантажити звернення — сервер підтримки недоступний.", "Не удалось загрузить обращения — сервер поддержки недоступен.", "Couldn't load tickets — the support server is unreachable." },
        ["sup_st_new"] = new[] { "нове", "новое", "new" },
        ["sup_st_in_progress"] = new[] { "в роботі", "в работе", "in progress" },
        ["sup_st_closed"] = new[] { "закрито", "закрыто", "closed" },
        ["sup_reply"] = new[] { "Відповідь підтримки", "Ответ поддержки", "Support reply" },
        ["sup_no_reply"] = new[] { "Відповіді поки немає", "Ответа пока нет", "No reply yet" },
    };
}
