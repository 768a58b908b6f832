/*
 * Holds a config as raw lines and reads or edits key = value entries. The constructor treats the
 * leading lines that start with "--" as a header and the rest as data. A "--!!" header line marks
 * the file as encoded, and then legacy keys are removed. Get and Set scan data lines only and read
 * them through Logical. Set encodes any line it adds, so Lines stays in the file's own form.
 */
namespace NG.Launcher;

/// <summary>system.cfg: читання і запис ключів. Файл з маркером '--!!' у коментарях шапки зашифрований заміною символів;
/// з такого файлу при розборі вичищаються застарілі ключі.</summary>
public sealed class SystemCfg
{
    /// <summary>Таблиця заміни символів: index = ascii-32.</summary>
    private const string Table =
        "eav){V>.6#09@3'<*WB-XM(;m+x7/u&s,f2NcEtR]O}YP5CILUG_yQ%14K\\qZHpSb!`Dg Adjnhlk8ir^[o?F=\"z:Tw$~J| ";
    private readonly List<string> _lines;
    private int _dataStart; // перший рядок даних (після коментів)

    /// <summary>
    /// Maps each char from 32 to 127 to Table[char - 32] and keeps all other chars; Logical uses it
    /// to read lines and Set uses it to write them.
    /// </summary>
    public static string Swap(string s)
    {
        var a = s.ToCharArray();
        for (int i = 0; i < a.Length; i++)
            if (a[i] >= 32 && a[i] <= 127) a[i] = Table[a[i] - 32];
        return new string(a);
    }

    public bool Encoded { get; private set; } // у шапці знайдено маркер '--!!'
    public int RemovedLegacy { get; private set; } // скільки застарілих ключів вичищено

    private SystemCfg(List<string> lines)
    {
        _lines = lines;
        // When every line is a header line, _dataStart stays at Count and the data loops do
        // nothing.
        _dataStart = lines.Count;
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].StartsWith("--", StringComparison.Ordinal)) { if (lines[i].StartsWith("--!!", StringComparison.Ordinal)) Encoded = true; }
            else { _dataStart = i; break; }
        }
        if (!Encoded) return;
        // Лише шифрований cfg: застарілі ключі вичищаються.
        for (int i = _lines.Count - 1; i >= _dataStart; i--)
        {
            // The loop runs backwards so RemoveAt never shifts a line that has not been checked
            // yet.
            string? k = KeyOf(_lines[i]);
            if (k != null && LegacyKeys.Contains(k, StringComparer.OrdinalIgnoreCase)) { _lines.RemoveAt(i); RemovedLegacy++; }
        }
    }

    /// <summary>Розбирає рядки файлу.</summary>
    public static SystemCfg Parse(IEnumerable<string> lines) => new(lines.ToList());

    public IReadOnlyList<string> Lines => _lines;

    private string Logical(int i) => Encoded ? Swap(_lines[i]) : _lines[i];

    /// <summary>
    /// The key is the trimmed text before the first '=', so "r_width = 1024" gives r_width; no '=',
    /// a leading '=', a blank key or a key with a space gives null.
    /// </summary>
    private static string? KeyOf(string line) { int p = line.IndexOf('='); if (p <= 0) return null; string k = line[..p].Trim(); return k.Length > 0 && !k.Contains(' ') ? k : null; }

    public string? Get(string key)
    {
        string? val = null;
        for (int i = _dataStart; i < _lines.Count; i++)
        {
            string l = Logical(i);
            if (!string.Equals(KeyOf(l), key, StringComparison.OrdinalIgnoreCase)) continue;
            val = l[(l.IndexOf('=') + 1)..].Trim().Trim('"'); // останній збіг
        }
        return val;
    }

    public void Set(string key, string value, bool overwrite)
    {
        int first = -1;
        for (int i = _dataStart; i < _lines.Count; i++)
        {
            if (!string.Equals(KeyOf(Logical(i)), key, StringComparison.OrdinalIgnoreCase)) continue;
            // With overwrite, later duplicates are deleted and the first is replaced; i--
            // re-checks the line that shifted into place. Without overwrite an existing key stays
            // as it is, and only a missing key is appended.
            if (first < 0) first = i;
            else if (overwrite) { _lines.RemoveAt(i); i--; }
        }
        string line = key + " = " + value;
        if (Encoded) line = Swap(line);
        if (first < 0) _lines.Add(line);
        else if (overwrite) _lines[first] = line;
    }

    /// <summary>Ключі, що вичищаються з шифрованого cfg.</summary>
    private static readonly string[] LegacyKeys = { "locale", "option_sound", "login_first_movie", "r_driver", "r_windowx", "r_windowy", "r_width", "r_height", "r_fullscreen", "r_vsync" };
}
