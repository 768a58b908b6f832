/*
 * Scans a Windows minidump's stream directory for the exception record and the module list, then
 * maps the fault address to "module+offset". Read checks the header and walks each 12-byte
 * directory entry, bounds-checking every read against the byte array. It returns an all-null Info
 * for files that are not minidumps or whose directory does not fit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SoltaNor.Launcher;

/// Minimal minidump reader: the exception code, its address, and the module that address falls inside.
public static class MiniDump
{
    public sealed record Info(uint? Code, ulong? Address, string? Module);

    /// Reads a minidump file. The address hint is only used to name a module when the dump
    /// itself names no exception address; the returned Address is always the dump's own.
    public static Info Read(string path, ulong? addressHint)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 32 || BitConverter.ToUInt32(data, 0) != 0x504D444Du)   // 'MDMP'
            return new(null, null, null);
        uint count = BitConverter.ToUInt32(data, 8), dir = BitConverter.ToUInt32(data, 12);
        // The directory needs count × 12 bytes at offset dir; for example, dir 32 and count 3 need
        // at least 68 bytes. More than 256 streams is treated as not a dump.
        if (count > 256 || dir + count * 12UL > (ulong)data.Length) return new(null, null, null);

        uint? code = null;
        ulong? address = null;
        var modules = new List<(ulong start, uint size, string name)>();
        for (int i = 0; i < count; i++)
        {
            int e = (int)dir + i * 12;
            uint type = BitConverter.ToUInt32(data, e), size = BitConverter.ToUInt32(data, e + 4), rva = BitConverter.ToUInt32(data, e + 8);
            // A stream that runs past the end of the file is skipped rather than failing the whole
            // read.
            if ((ulong)rva + size > (ulong)data.Length) continue;
            if (type == 6 && size >= 32)                               // ExceptionStream: ThreadId(4) pad(4) ExceptionRecord: code@+8, address@+24.
            {
                code = BitConverter.ToUInt32(data, (int)rva + 8);
                address = BitConverter.ToUInt64(data, (int)rva + 24);
            }
            else if (type == 4 && size >= 4)                           // ModuleListStream: count(4) then 108-byte records.
            {
                uint mc = BitConverter.ToUInt32(data, (int)rva);
                if (mc > 4096 || 4 + mc * 108 > size) continue;
                for (int m = 0; m < mc; m++)
                {
                    int b = (int)rva + 4 + m * 108;
                    ulong start = BitConverter.ToUInt64(data, b);
                    uint msize = BitConverter.ToUInt32(data, b + 8), nameRva = BitConverter.ToUInt32(data, b + 20);
                    string name = "?";
                    // The name is a 4-byte byte length followed by UTF-16 text. A name that is
                    // unreadable or longer than 1024 bytes stays "?", and any directory part is
                    // dropped.
                    if (nameRva + 4UL <= (ulong)data.Length)
                    {
                        uint len = BitConverter.ToUInt32(data, (int)nameRva);
                        if (len <= 1024 && nameRva + 4UL + len <= (ulong)data.Length)
                            name = Path.GetFileName(Encoding.Unicode.GetString(data, (int)nameRva + 4, (int)len));
                    }
                    modules.Add((start, msize, name));
                }
            }
        }

        var where = address ?? addressHint;
        string? module = null;
        // A zero address counts as none, so no module is named.
        if (where is { } a && a != 0)
        {
            var hit = modules.FirstOrDefault(x => a >= x.start && a < x.start + x.size);
            // A miss returns the default tuple, whose name is null. A hit with start
            // 0x7FF612300000 and address 0x7FF612345678 gives name+0x45678.
            module = hit.name != null ? $"{hit.name}+0x{a - hit.start:X}" : $"0x{a:X8} (outside modules)";
        }
        return new(code, address, module);
    }
}
