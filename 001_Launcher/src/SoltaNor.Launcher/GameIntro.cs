using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SoltaNor.Launcher;

/// <summary>Пропуск інтро гри через User.cfg — той самий файл, що й для мови (<see cref="GameLanguage"/>):
/// лаунчер пише у конфіг гри, не втручаючись у процес. Ставить <c>g_skipIntro = 1</c> і
/// <c>wh_sys_SkipStartupVideoWhenPossible = 1</c>, замінюючи наявні незакоментовані рядки цих CVar.</summary>
public static class GameIntro
{
    private static readonly (string cvar, string value)[] CVars = {
        ("g_skipIntro", "1"),
        ("wh_sys_SkipStartupVideoWhenPossible", "1"),
    };

    /// <returns>true, якщо файл РЕАЛЬНО змінився (повтори ≈ нуль IO).</returns>
    public static bool Apply(string root)
    {
        string path = GameLanguage.UserCfg(root);
        var lines = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8).ToList() : new List<string>();
        var next = new List<string>(lines);
        foreach (var (cvar, value) in CVars)
        {
            string entry = cvar + " = " + value;
            var re = new Regex(@"^\s*" + Regex.Escape(cvar) + @"\s*=", RegexOptions.IgnoreCase);
            var placed = new List<string>(next.Count + 1);
            bool done = false;
            foreach (string ln in next)
            {
                // The first uncommented line of each CVar is rewritten in place and later ones are
                // dropped; with none, the entry goes at the end.
                if (!ln.TrimStart().StartsWith("--") && re.IsMatch(ln))
                {
                    if (!done) { placed.Add(entry); done = true; }  // дублікати знесені
                }
                else placed.Add(ln);
            }
            if (!done) placed.Add(entry);
            next = placed;
        }
        // A line like "g_skipIntro=1" still differs from the entry text, so the first run rewrites
        // it once as "g_skipIntro = 1".
        if (next.SequenceEqual(lines)) return false;    // нуль IO на повтори
        string tmp = path + ".tmp";
        // The whole file is written with CRLF endings and UTF-8 without a BOM to a temporary file,
        // which then replaces the cfg.
        File.WriteAllText(tmp, string.Join("\r\n", next) + "\r\n", new UTF8Encoding(false));
        File.Move(tmp, path, true);
        Log.Write("intro skip: " + string.Join(", ", CVars.Select(c => c.cvar)) + " → " + path);
        return true;
    }
}
