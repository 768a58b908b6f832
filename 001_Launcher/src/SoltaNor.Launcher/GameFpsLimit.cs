using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SoltaNor.Launcher;

/// <summary>
/// Обмежувач FPS через <c>User.cfg</c> (<c>sys_MaxFPS = 60</c>) — той самий файл, який лаунчер уже
/// веде для мови (<see cref="GameLanguage"/>). Наш рядок позначено маркером, тож лаунчер може і
/// поставити, і зняти лише власне значення.
/// </summary>
public static class GameFpsLimit
{
    public const string CVar = "sys_MaxFPS";
    public const int Value = 60;

    private const string Marker = "-- ObroLin:LimitFps";

    /// <returns>true, якщо файл РЕАЛЬНО змінився (запис однакового вмісту = нуль IO, як і в мовному файлі).</returns>
    public static bool Apply(string root, bool enabled)
    {
        string path = GameLanguage.UserCfg(root);
        var lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.UTF8)) : new List<string>();
        var re = new Regex(@"^\s*" + Regex.Escape(CVar) + @"\s*=", RegexOptions.IgnoreCase);

        // 1) знести наше (маркер + рядок після маркера, якщо це він)
        var cleaned = new List<string>(lines.Count + 2);
        for (int i = 0; i < lines.Count; i++)
        {
            // A marker removes the line after it only when that line still sets this CVar; any
            // other line after a marker stays.
            if (lines[i].Trim() == Marker) { if (i + 1 < lines.Count && re.IsMatch(lines[i + 1])) i++; continue; }
            cleaned.Add(lines[i]);
        }

        // 2) поставити рівно один раз, замінивши наявні незакоментовані рядки цього CVar
        if (enabled)
        {
            var next = new List<string>(cleaned.Count + 2);
            bool placed = false;
            foreach (string ln in cleaned)
            {
                // Every uncommented setting of this CVar, the user's own included, gives way to
                // one marked pair at the first one's place; with the limit off such lines are
                // kept.
                if (!ln.TrimStart().StartsWith("--") && re.IsMatch(ln))
                {
                    if (!placed) { next.Add(Marker); next.Add(CVar + " = " + Value); placed = true; }
                }
                else next.Add(ln);
            }
            if (!placed) { next.Add(Marker); next.Add(CVar + " = " + Value); }
            cleaned = next;
        }

        // With no file and the limit off, both lists are empty, so no file is created.
        if (cleaned.SequenceEqual(lines)) return false;
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, string.Join("\r\n", cleaned) + "\r\n", new UTF8Encoding(false));
        File.Move(tmp, path, true);
        Log.Write("fps limit: " + (enabled ? CVar + " = " + Value : "removed") + " → " + path);
        return true;
    }
}
