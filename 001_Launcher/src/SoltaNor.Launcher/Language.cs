using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SoltaNor.Launcher;

/// <summary>
/// Game UI language = the <c>g_language</c> cvar in the game's user.cfg plus
/// the localization pak. The game reads this at boot.
/// </summary>
public static class GameLanguage
{
    // (code, label) — order controls the picker.
    public static readonly (string Code, string Label)[] Choices =
    [
        ("uk", "Українська"),
        ("ru", "Русский"),
        ("en", "English"),
    ];

    private static readonly Regex LanguageLine = new(@"^\s*g_language\s*=", RegexOptions.IgnoreCase);

    public static string Normalize(string code) =>
        code is "uk" or "ru" or "en" ? code : "uk";

    /// <summary>Cvar value for the language (lowercase English name).</summary>
    public static string CVarValue(string code) => Normalize(code) switch
    {
        "ru" => "russian",
        "en" => "english",
        _ => "ukrainian",
    };

    /// <summary>The <c>*_xml.pak</c> the game loads for <paramref name="code"/>.</summary>
    public static string TextPak(string root, string code)
    {
        var name = Normalize(code) switch
        {
            "ru" => "Russian",
            "en" => "English",
            _ => "Ukrainian",
        };
        return Path.Combine(root, "Localization", name + "_xml.pak");
    }

    public static string UserCfg(string root) => Path.Combine(root, "user.cfg");

    /// <summary>
    /// Rewrite the <c>g_language</c> line in user.cfg (replace it, or append if
    /// missing) without disturbing the rest of the file. false = already set.
    /// </summary>
    public static bool Apply(string root, string code)
    {
        var path = UserCfg(root);
        var line = $"g_language = {CVarValue(code)}";
        var lines = File.Exists(path)
            ? File.ReadAllLines(path, Encoding.UTF8).ToList()
            : new List<string>();

        var result = new List<string>(lines.Count + 1);
        var replaced = false;
        foreach (var l in lines)
        {
            if (!l.TrimStart().StartsWith("--") && LanguageLine.IsMatch(l))
            {
                if (!replaced) { result.Add(line); replaced = true; }
                // later duplicates are dropped — only the first one counts
            }
            else result.Add(l);
        }
        if (!replaced) result.Add(line);

        if (result.SequenceEqual(lines)) return false;

        var tmp = path + ".tmp";
        File.WriteAllText(tmp, string.Join("\r\n", result) + "\r\n", new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
        Log.Write($"game language: {line} → {path}");
        return true;
    }

    /// <summary>Current g_language value, or null if user.cfg has no such line.</summary>
    public static string? Current(string root)
    {
        try
        {
            var path = UserCfg(root);
            if (!File.Exists(path)) return null;
            foreach (var l in File.ReadLines(path))
            {
                if (l.TrimStart().StartsWith("--")) continue;
                if (LanguageLine.IsMatch(l))
                {
                    return l[(l.IndexOf('=') + 1)..].Trim().Trim('"');    // raw value; the UI maps it back to a code
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The language Steam itself has the game installed under, or null for
    /// non-Steam installs. Read from the UserConfig of the installed game manifest.
    /// </summary>
    public static string? SteamLanguage(string root)
    {
        try
        {
            var common = Directory.GetParent(root);
            var steamApps = common?.Parent;
            if (common == null || steamApps == null || !common.Name.Equals("common", StringComparison.OrdinalIgnoreCase))
                return null;
            var manifest = Path.Combine(steamApps.FullName, "appmanifest_1771300.acf");
            if (!File.Exists(manifest)) return null;
            var m = Regex.Match(File.ReadAllText(manifest), @"""UserConfig""\s*\{[^}]*?""language""\s+""([^""]*)""", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
        catch { return null; }
    }
}
