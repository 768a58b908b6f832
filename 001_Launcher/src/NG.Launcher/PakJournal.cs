using System.IO;
using System.Security.Cryptography;
using NG.Shared;
using ObmeLor.Commons.Utils.AAPak;

namespace NG.Launcher;

/// <summary>Журнал відкату для запису в game_pak: перед записом на диск лягає все, що запис перезапише
/// (хвіст паку від таблиці файлів), тож перерваний патч чи партія лишає пак таким, яким він був.</summary>
public static class PakJournal
{
    private static readonly byte[] Magic = "NGJ1"u8.ToArray();

    public static string PathFor(string stateDir, string pakPath) =>
        Path.Combine(stateDir, Path.GetFileName(pakPath) + ".journal");

    /// <summary>Запис у пак під журналом; виняток у записі відкочує пак і летить далі.</summary>
    public static void WriteWithJournal(string pakPath, string journalPath, Action<AAPak> write)
    {
        var pak = NgPak.Open(pakPath, false);
        if (!pak.isOpen) throw new IOException("game_pak не відкривається: " + pakPath);
        var journaled = false;
        try
        {
            var fs = pak._gpFileStream!;
            var body = new byte[20 + fs.Length - pak.tableOffset];
            Magic.CopyTo(body, 0);
            BitConverter.TryWriteBytes(body.AsSpan(4), fs.Length);
            BitConverter.TryWriteBytes(body.AsSpan(12), pak.tableOffset);
            fs.Position = pak.tableOffset;
            fs.ReadExactly(body, 20, body.Length - 20);
            using (var j = new FileStream(journalPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                j.Write(body);
                j.Write(SHA256.HashData(body));
                j.Flush(true);
            }
            journaled = true;
            write(pak);
            pak.ClosePak();
        }
        catch
        {
            pak.isDirty = false;
            pak.ClosePak();
            if (journaled) Recover(pakPath, journalPath);
            throw;
        }
        File.Delete(journalPath);
    }

    /// <summary>Повертає пак до стану з журналу й видаляє журнал. Неповний журнал означає,
    /// що пак ще не чіпали.</summary>
    public static void Recover(string pakPath, string journalPath)
    {
        var j = File.ReadAllBytes(journalPath);
        var body = j.AsSpan(0, Math.Max(0, j.Length - 32));
        if (body.Length < 20 || !body[..4].SequenceEqual(Magic) || !SHA256.HashData(body).AsSpan().SequenceEqual(j.AsSpan(body.Length)))
            Log.Write("game_pak: журнал запису неповний — пак ще не змінювався");
        else if (!File.Exists(pakPath))
            Log.Write("game_pak: журнал є, паку немає — журнал видалено");
        else
        {
            long length = BitConverter.ToInt64(j, 4), table = BitConverter.ToInt64(j, 12);
            using var fs = new FileStream(pakPath, FileMode.Open, FileAccess.Write, FileShare.None);
            fs.Position = table;
            fs.Write(body[20..]);
            fs.SetLength(length);
            fs.Flush(true);
            Log.Write($"game_pak: незавершений запис відкочено ({length} байт)");
        }
        File.Delete(journalPath);
    }
}
