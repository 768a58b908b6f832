// Stand-in for the AAPak library (ObmeLor.Commons.Utils.AAPak, the ArcheAge game_pak reader/writer),
// which NuGet doesn't serve. It is NOT the game's pak format: a pak here is
//   [file data ...][file table, AES-128-CBC with the header key][footer: "NGPK", table offset (8), table length (4)]
// with only the members NgPak, the Updater and PakJournal call. Like the real library, new data is written
// where the table starts and the table is rewritten on ClosePak; here every add goes there (nothing is
// overwritten in place), so a writer that keeps the bytes from tableOffset to the end can undo a write.
using System.Security.Cryptography;
using System.Text;

namespace ObmeLor.Commons.Utils.AAPak;

public class AAPakFileInfo
{
    public string name = "";
    public long offset;
    public long size;
    public byte[]? md5;
    public DateTime createTime, modifyTime;
}

public class AAPakFileHeader
{
    internal byte[] key = "NG-pak-stand-in!"u8.ToArray();

    /// <summary>Key of the file table instead of the default one.</summary>
    public void SetCustomKey(byte[] key) => this.key = key.ToArray();
}

public class AAPak
{
    const int FooterSize = 16;
    static readonly byte[] Magic = "NGPK"u8.ToArray();

    public AAPakFileHeader _header = new();
    public FileStream? _gpFileStream;
    public bool isOpen;
    public bool isDirty;
    public Dictionary<string, AAPakFileInfo> pakFiles = new();
    /// <summary>Where the file table starts; the next added file is written here.</summary>
    public long tableOffset;
    bool _readOnly = true;

    public AAPak(string path, bool readOnly, bool createNew)
    {
        if (path == "") return;
        if (createNew) NewPak(path); else OpenPak(path, readOnly);
    }

    public bool NewPak(string path)
    {
        ClosePak();
        _gpFileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        _readOnly = false;
        isOpen = isDirty = true;
        return true;
    }

    public bool OpenPak(string path, bool readOnly)
    {
        ClosePak();
        try
        {
            var fs = _gpFileStream = new FileStream(path, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite,
                readOnly ? FileShare.ReadWrite : FileShare.Read);
            var footer = new byte[FooterSize];
            if (fs.Length < FooterSize) return false;
            fs.Position = fs.Length - FooterSize;
            fs.ReadExactly(footer);
            if (!footer.AsSpan(0, 4).SequenceEqual(Magic)) return false;
            tableOffset = BitConverter.ToInt64(footer, 4);
            var table = new byte[BitConverter.ToInt32(footer, 12)];
            if (tableOffset < 0 || tableOffset + table.Length > fs.Length - FooterSize) return false;
            fs.Position = tableOffset;
            fs.ReadExactly(table);
            using var aes = Cipher();
            using var r = new BinaryReader(new MemoryStream(aes.DecryptCbc(table, new byte[16])), Encoding.UTF8);
            for (var n = r.ReadInt32(); n > 0; n--)
            {
                var f = new AAPakFileInfo { name = r.ReadString(), offset = r.ReadInt64(), size = r.ReadInt64(), md5 = r.ReadBytes(16),
                    createTime = DateTime.FromBinary(r.ReadInt64()), modifyTime = DateTime.FromBinary(r.ReadInt64()) };
                pakFiles[f.name] = f;
            }
            _readOnly = readOnly;
            isOpen = true;
            isDirty = false;
            return true;
        }
        catch (Exception) // not a pak, a torn one or another key
        {
            pakFiles.Clear();
            return false;
        }
    }

    /// <summary>Writes the table if the pak was changed, then closes it.</summary>
    public void ClosePak()
    {
        if (isOpen && isDirty && !_readOnly && _gpFileStream is { } fs)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write(pakFiles.Count);
                foreach (var f in pakFiles.Values)
                {
                    w.Write(f.name); w.Write(f.offset); w.Write(f.size); w.Write(f.md5 ?? new byte[16]);
                    w.Write(f.createTime.ToBinary()); w.Write(f.modifyTime.ToBinary());
                }
            }
            using var aes = Cipher();
            var table = aes.EncryptCbc(ms.ToArray(), new byte[16]);
            fs.Position = tableOffset;
            fs.Write(table);
            fs.Write(Magic);
            fs.Write(BitConverter.GetBytes(tableOffset));
            fs.Write(BitConverter.GetBytes(table.Length));
            fs.SetLength(fs.Position);
            fs.Flush(true);
        }
        _gpFileStream?.Dispose();
        _gpFileStream = null;
        isOpen = isDirty = false;
        pakFiles = new();
        tableOffset = 0;
    }

    public bool FileExists(string name) => pakFiles.ContainsKey(name);

    public bool GetFileByName(string name, out AAPakFileInfo info) => pakFiles.TryGetValue(name, out info!);

    /// <summary>A file's data as a seekable stream.</summary>
    public Stream ExportFileAsStream(AAPakFileInfo file)
    {
        var data = new byte[file.size];
        _gpFileStream!.Position = file.offset;
        _gpFileStream.ReadExactly(data);
        return new MemoryStream(data, false);
    }

    /// <summary>Adds the file, or replaces the one with this name; its MD5 is computed from the data.</summary>
    public bool AddFileFromStream(string name, Stream data, DateTime created, DateTime modified, bool autoSpareSpace, out AAPakFileInfo pfi)
    {
        pfi = new AAPakFileInfo { name = name, offset = tableOffset, createTime = created, modifyTime = modified };
        if (!isOpen || _readOnly || _gpFileStream is not { } fs) return false;
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        fs.Position = tableOffset;
        var buf = new byte[1 << 16];
        int n;
        while ((n = data.Read(buf)) > 0)
        {
            fs.Write(buf, 0, n);
            md5.AppendData(buf, 0, n);
            pfi.size += n;
        }
        pfi.md5 = md5.GetHashAndReset();
        tableOffset += pfi.size;
        pakFiles[name] = pfi;
        isDirty = true;
        return true;
    }

    Aes Cipher()
    {
        var aes = Aes.Create();
        aes.Key = _header.key;
        return aes;
    }
}
