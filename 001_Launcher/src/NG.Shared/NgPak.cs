using ObmeLor.Commons.Utils.AAPak;

namespace NG.Shared;

/// <summary>
/// client.pak format switch.
///
/// "xl"      — retail format.
/// "aafree"  — community build with a custom AES key.
/// </summary>
public static class NgPak
{
    public const string FormatXl = "xl";
    public const string FormatAafree = "aafree";

    /// <summary>
    /// Current format, used when no format is passed.
    /// </summary>
    public static string Format { get; set; } = FormatXl;

    /// <summary>
    /// A null format falls back to the static Format, and the match ignores case.
    /// </summary>
    public static bool IsAafree(string? format)
        => string.Equals(format ?? Format, FormatAafree, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens a pak in the given (or current static) format. For aafree sets
    /// the header's custom key. Creating a new pak in aafree format throws NotSupportedException.
    /// </summary>
    public static AAPak Open(string path, bool readOnly, bool createNew = false, string? format = null)
    {
        if (createNew && IsAafree(format))
            throw new NotSupportedException("NgPak: створення паку у форматі AAFree (ZERO) не підтримується — лише читання/патчі існуючого");
        // The custom key must be on the header before OpenPak or NewPak runs, so the pak starts
        // with an empty path and is opened afterwards.
        AAPak pak = new AAPak("", readOnly: true, createNew: false);
        if (IsAafree(format))
            pak._header.SetCustomKey(AafreeKey());
        bool ok = createNew ? pak.NewPak(path) : pak.OpenPak(path, readOnly);
        if (!ok)
        {
            // On failure release the file stream so no lock is left behind.
            try { pak._gpFileStream?.Dispose(); } catch { }
            // The pak is returned even on failure, so callers must check isOpen.
            pak.isOpen = false;
        }
        return pak;
    }

    private static readonly byte[] AafreeObf = {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };
    private static byte[] AafreeKey()
    {
        var key = new byte[AafreeObf.Length];
        for (int i = 0; i < key.Length; i++)
            key[i] = (byte)(AafreeObf[i] ^ (90 + i * 7));
        return key;
    }
}
