/*
 * Parses a Windows minidump from its raw bytes. It checks the header, walks the stream directory,
 * takes the exception code and address from the exception stream, and collects base, size and file
 * name from the module list. It then resolves the crash address to a "module+0xoffset" string.
 * Null fields in Info mean the value was not found.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace NG.Launcher;

/// <summary>
/// Розбір mini-dump гри: код винятку, адреса, де він стався, і модуль зі зсувом у ньому.
/// </summary>
public static class MiniDump
{
    public sealed record Info(uint? Code, ulong? Address, string? Module);

    /// <param name="addressHint">Адреса з іншого джерела на випадок, коли в дампі немає потоку винятку.</param>
    public static Info Read(string path, ulong? addressHint)
    {
        var b = File.ReadAllBytes(path);
        // Short files or a wrong signature give an all-null Info instead of an exception.
        if (b.Length < 32 || BitConverter.ToUInt32(b, 0) != 0x504D444D)   // MINIDUMP_HEADER "MDMP"
            return new Info(null, null, null);

        var streams = BitConverter.ToUInt32(b, 8);
        var dir = BitConverter.ToUInt32(b, 12);
        // The directory holds 12-byte entries and must fit in the file; for example, a directory
        // at 32 with 3 streams needs 68 bytes.
        if (streams > 0x100 || dir + streams * 12UL > (ulong)b.Length)
            return new Info(null, null, null);

        uint? code = null;
        ulong? from = null;   // Exception.ExceptionAddress, якщо потік винятку зустрівся
        var mods = new List<(ulong, uint, string)>();
        for (var i = 0; i < streams; i++)
        {
            var s = (int)dir + i * 12;
            var type = BitConverter.ToUInt32(b, s);
            var size = BitConverter.ToUInt32(b, s + 4);
            var rva = BitConverter.ToUInt32(b, s + 8);
            // Entries whose data would run past the end of the file are skipped, and parsing
            // continues.
            if (rva + (ulong)size > (ulong)b.Length) continue;
            if (type == 6 && size >= 32)                                // ExceptionStream
            {
                // MINIDUMP_EXCEPTION_STREAM: ExceptionCode @+8, ExceptionAddress @+24.
                code = BitConverter.ToUInt32(b, (int)rva + 8);
                from = BitConverter.ToUInt64(b, (int)rva + 24);
            }
            else if (type == 4 && size >= 4)                            // ModuleListStream
            {
                var n = BitConverter.ToUInt32(b, (int)rva);
                // The table is 4 bytes of count plus 108 bytes per module and must fit in the
                // stream, so 2 modules need 220 bytes.
                if (n <= 0x1000 && 4UL + n * 108UL <= size)
                    for (var k = 0; k < n; k++)
                    {
                        var m = (int)rva + 4 + k * 108;    // MINIDUMP_MODULE: 108 байт
                        var mBase = BitConverter.ToUInt64(b, m);
                        var mSize = BitConverter.ToUInt32(b, m + 8);
                        var nameRva = BitConverter.ToUInt32(b, m + 20);   // RVA MINIDUMP_STRING
                        var name = "?";
                        if (nameRva + 4UL <= (ulong)b.Length)
                        {
                            var len = BitConverter.ToUInt32(b, (int)nameRva);
                            // The length is in UTF-16 bytes and is capped at 0x400; otherwise the
                            // name stays "?".
                            if (len <= 0x400 && nameRva + 4UL + len <= (ulong)b.Length)
                                name = Path.GetFileName(Encoding.Unicode.GetString(b, (int)nameRva + 4, (int)len));
                        }
                        mods.Add((mBase, mSize, name));
                    }
            }
        }

        // The exception address takes priority, and the hint is used only when the dump has no
        // exception stream.
        var addr = from ?? addressHint;
        string? mod = null;
        if (addr is ulong ad && ad != 0)
        {
            // With no containing module the default tuple has a null name; with base 0x10000 and
            // size 0x2000, address 0x10450 becomes "name+0x450".
            var m = mods.FirstOrDefault(x => ad >= x.Item1 && ad < x.Item1 + x.Item2);
            mod = m.Item3 is not null
                ? m.Item3 + "+0x" + (ad - m.Item1).ToString("X")
                : "0x" + ad.ToString("X8") + " (поза модулями)";
        }
        // Address reports only the dump's own exception address, never the hint.
        return new Info(code, from, mod);
    }
}
