/*
 * Builds a stable hardware fingerprint from five machine identifiers read through WMI and the
 * registry, and separately gathers a description of the machine's specs. Collect normalizes each
 * identifier with Clean, which turns placeholder and near-constant values into null. It joins the
 * five values, hashes them with a fixed salt using SHA-256, and also hashes each value on its own.
 * The result is kept in a static field, so later calls return the same object without querying
 * again. WMI failures come back as null or an empty list rather than as exceptions.
 */
using System.Management; using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NG.Launcher;

/// <summary>
/// Hardware identity for presence/ban/multi-account control: SHA-256 over
/// the device identifiers (BaseBoard + CPU + system disk + SMBIOS UUID + Machine GUID).
/// </summary>
public static class HardwareId
{
    // Fixed salt: the same device yields the same id across reinstalls.
    private const string Salt = "TELRERIX-hw-2026";

    private static object? _cached;

    /// <summary>Combined hash plus the hash of each identifier on its own
    /// (null where the identifier is missing or a placeholder).</summary>
    public static object Collect()
    {
        // Only a completed Collect sets this field, so every call before that re-reads all
        // identifiers.
        if (_cached != null) return _cached;

        var bb   = Clean(Wmi("Win32_BaseBoard", "SerialNumber"));
        var cpu  = Clean(Wmi("Win32_Processor", "ProcessorId"));
        var disk = Clean(SystemDiskSerial());
        var uuid = CleanUuid(Wmi("Win32_ComputerSystemProduct", "UUID"));
        var mg   = Clean(Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid", null) as string);

        // Null entries become empty slots, for example "BB||DISK||GUID", so a missing identifier
        // leaves the other values in their positions.
        var joined = string.Join("|", bb, cpu, disk, uuid, mg);
        return _cached = new
        {
            combined = Hash(joined),
            baseboardSerial = HashOrNull(bb),
            cpuId = HashOrNull(cpu),
            diskSerial = HashOrNull(disk),
            uuid = HashOrNull(uuid),
            machineGuid = HashOrNull(mg),
        };
    }

    /// <summary>Device specs for the server.</summary>
    public static object CollectSpecs()
    {
        // If parsing fails, bytes stays 0 and the reported RAM is 0.
        long.TryParse(Wmi("Win32_ComputerSystem", "TotalPhysicalMemory"), out var bytes);

        int hor = 0, ver = 0;
        int.TryParse(Wmi("Win32_VideoController", "CurrentHorizontalResolution"), out hor);
        int.TryParse(Wmi("Win32_VideoController", "CurrentVerticalResolution"), out ver);

        // RAM is whole MiB: 17179869184 bytes / 1048576 = 16384. Display stays empty unless both
        // resolutions are positive.
        return new
        {
            cpu = Wmi("Win32_Processor", "Name"),
            gpu = string.Join(", ", WmiAll("Win32_VideoController", "Name")),
            ram = bytes > 0 ? (int)(bytes / 1048576) : 0,
            display = hor > 0 && ver > 0 ? $"{hor}x{ver}" : "",
            os = Wmi("Win32_OperatingSystem", "Caption"),
            cores = Environment.ProcessorCount,
        };
    }

    /// <summary>
    /// Exceptions are swallowed after the loop, so any values collected before a failure are still
    /// returned.
    /// </summary>
    private static List<string> WmiAll(string cls, string prop)
    {
        var list = new List<string>();
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            foreach (var mo in s.Get())
                using (mo)
                {
                    var v = mo[prop]?.ToString();
                    if (!string.IsNullOrEmpty(v)) list.Add(v);
                }
        }
        catch { }
        return list;
    }

    /// <summary>First non-empty value of a WMI class property (null on failure).</summary>
    private static string? Wmi(string cls, string prop)
    {
        // Returns the first instance whose property is non-empty; a query error gives null.
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            foreach (var mo in s.Get())
                using (mo)
                {
                    var v = mo[prop]?.ToString();
                    if (!string.IsNullOrEmpty(v)) return v;
                }
        }
        catch { }
        return null;
    }

    private static string? SystemDiskSerial()
    {
        try
        {
            // The system directory's root, for example "C:\", is trimmed to "C:" to match the
            // DeviceID format of Win32_LogicalDisk.
            var sys = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
            using var ld = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{sys}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
            using var parts = ld.Get();
            foreach (var part in parts)
            using (part)
            {
                // Walks from each partition of the system volume to its physical drive and takes
                // the first non-empty serial.
                using var dd = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{part["DeviceID"]}'}} " +
                    $"WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                using var disks = dd.Get();
                foreach (var disk in disks)
                using (disk)
                {
                    var s = disk["SerialNumber"]?.ToString();
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
        }
        catch { }
        // Reached on error or when no serial was found; it takes the first drive with a serial,
        // which need not be the system disk.
        return Wmi("Win32_DiskDrive", "SerialNumber");
    }

    /// Known non-identifying SMBIOS/Windows placeholders.
    private static readonly string[] Junk =
    {
        "default string", "to be filled by o.e.m.", "to be filled by oem", "none",
        "n/a", "na", "not applicable", "system serial number", "serial number",
        "base board serial number", "0123456789", "123456789", "oem", "unknown"
    };

    /// Normalize an identifier; null if too short or a placeholder.
    private static string? Clean(string? v)
    {
        if (v is null) return null;
        // Trims whitespace, then dots, then whitespace again: " 1234. " becomes "1234".
        v = v.Trim().Trim('.').Trim();
        if (v.Length < 4) return null;
        var low = v.ToLowerInvariant();
        if (Junk.Contains(low)) return null;
        // Values made of one or two repeated characters (00000000, FFFF-FFFF) carry no identity.
        if (v.Distinct().Count() <= 2) return null;
        // Upper-casing keeps case differences between reads from changing the hash.
        return v.ToUpperInvariant();
    }

    /// Нормализованный SMBIOS-UUID, если он реальный, иначе null.
    private static string? CleanUuid(string? v)
    {
        // Values are already upper-cased by Clean, so these exact strings match regardless of the
        // source's case.
        var s = Clean(v);
        return s is "03000200-0400-0500-0006-000700080009"
                 or "00020003-0004-0005-0006-000700080009"
            ? null : s;
    }

    private static string Hash(string v)
    {
        // The salt and the value are separated by "|" before hashing; the output is 64 lowercase
        // hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Salt + "|" + v));
        return Convert.ToHexStringLower(bytes);
    }

    /// <summary>
    /// An absent identifier stays null rather than being hashed, so the server can tell a missing
    /// value from a real one.
    /// </summary>
    private static string? HashOrNull(string? v) => v is null ? null : Hash(v);
}
