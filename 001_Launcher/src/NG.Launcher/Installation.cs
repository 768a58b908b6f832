using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace NG.Launcher;

/// <summary>
/// The launcher as an installed program: where it lives, the Add/Remove Programs entry,
/// shortcuts, and the self-delete uninstaller.
/// </summary>
public static class Installation
{
    public const string AppName = "NG WORLD";
    public const string PrevAppName = "NG AA";          // eligible for in-place upgrade
    public const string LegacyAppName = "NG Launcher";  // eligible for in-place upgrade
    public const string RolePlayAppName = "NG Role Play Launcher"; // the previous name of this same launcher — in-place rename
    public const string ExeName = "MiteTo.exe";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZENTEDEX";
    private const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiteTo"; // previous installs
    public const string ShortcutName = "NG WORLD";
    private static readonly string[] LegacyShortcutNames = { "NG AA.lnk", "NG.lnk", "NG Launcher.lnk", "MiteTo.lnk" };

    /// <summary>A shortcut file tells us nothing by name alone — someone may have stored
    /// another program under ours. It counts as ours only when its target's metadata says so.</summary>
    public static bool IsOurLauncherExe(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            var vi = FileVersionInfo.GetVersionInfo(path);
            return vi.CompanyName == "NG" && (vi.ProductName == AppName || vi.ProductName == PrevAppName);
        }
        catch { return false; }
    }
    public static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "NG WORLD.lnk");
    public static string StartMenuDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "NG");
    public static string StartMenuLink => Path.Combine(StartMenuDir, "NG WORLD.lnk");

    /// <summary>One shortcut under the current name. An old shortcut of OUR launcher gets renamed
    /// and re-aimed at this exe — anything else with a similar name is someone else's program, hands off.</summary>
    public static void RefreshShortcuts(Action<string>? log = null)
    {
        var curTarget = Environment.ProcessPath;
        var dirs = new List<string>();
        if (!string.IsNullOrEmpty(StartMenuDir) && Directory.Exists(StartMenuDir)) dirs.Add(StartMenuDir);
        var pub = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        if (!string.IsNullOrEmpty(pub) && Directory.Exists(pub)) dirs.Add(pub);                  // Public Desktop
        var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(desk) && Directory.Exists(desk)) dirs.Add(desk);               // the user's own desktop
        // the user's own Start Menu\NG folder
        var userStartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NG");
        if (Directory.Exists(userStartMenu)) dirs.Add(userStartMenu);

        foreach (var dir in dirs)
        {
            var newLnk = Path.Combine(dir, "NG WORLD.lnk");
            foreach (var name in LegacyShortcutNames)
            {
                var old = Path.Combine(dir, name);
                if (!File.Exists(old) || LauncherTarget(old) == null) continue;
                try
                {
                    if (File.Exists(newLnk)) File.Delete(old);   // one already exists — just drop the old one
                    else File.Move(old, newLnk);
                    if (curTarget != null && LauncherTarget(newLnk) != null) CreateShortcut(newLnk, curTarget, ShortcutName);
                    log?.Invoke($"ярлик: {old} → {Path.GetFileName(newLnk)}");
                }
                catch (Exception e) { log?.Invoke($"ярлик: {old} — {e.GetType().Name}"); }
            }
        }

        try
        {
            MigrateLegacyUninstallKey(log);
            using var k = Registry.LocalMachine.OpenSubKey(UninstallKey, true);
            if (k is not null && k.GetValue("DisplayName") as string != AppName)
                k.SetValue("DisplayName", AppName);
        }
        catch (Exception e) { log?.Invoke($"ярлик: DisplayName — {e.GetType().Name}"); }
    }

    public static void CreateShortcut(string lnkPath, string target, string description)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);
        dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        dynamic sc = sh.CreateShortcut(lnkPath);
        sc.TargetPath = target;
        sc.WorkingDirectory = Path.GetDirectoryName(target);
        sc.IconLocation = target + ",0";
        sc.Description = description;
        sc.Save();
    }

    public static string? InstallLocation()
    {
        try
        {
            foreach (var keyPath in new[] { UninstallKey, LegacyUninstallKey })
            {
                using var k = Registry.LocalMachine.OpenSubKey(keyPath);
                var dir = k?.GetValue("InstallLocation") as string;
                if (dir is not null && IsOurLauncherExe(Path.Combine(dir, ExeName))) return dir;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>Everything we may call ours, wherever it lives.</summary>
    public static IEnumerable<string> AllShortcuts()
    {
        string[] names = { "NG WORLD.lnk", "NG AA.lnk", "NG.lnk", "NG Launcher.lnk", "MiteTo.lnk" };
        foreach (var sf in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.DesktopDirectory,
                                   Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs })
        {
            string f;
            try { f = Environment.GetFolderPath(sf); } catch { continue; }
            if (string.IsNullOrEmpty(f)) continue;
            foreach (var dir in new[] { f, Path.Combine(f, "NG") })     // flat or under our group folder
                foreach (var name in names)
                {
                    var p = Path.Combine(dir, name);
                    if (File.Exists(p)) yield return p;
                }
        }
    }
    public static string? LauncherTarget(string lnk)
    {
        try
        {
            dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            string target = sh.CreateShortcut(lnk).TargetPath;
            bool nameMatches = Path.GetFileName(target).StartsWith("MiteTo", StringComparison.OrdinalIgnoreCase);
            return nameMatches && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && IsOurLauncherExe(target) ? target : null;
        }
        catch { return null; }
    }
    private static bool SamePath(string? a, string? b)
    {
        try { return a is not null && b is not null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // Installed builds lock the game folder: ordinary users can run and read it, but
    // CREATE nothing in it.
    private static readonly SecurityIdentifier SidSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier SidAdmins = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier SidUsers = new(WellKnownSidType.BuiltinUsersSid, null);
    private static readonly SecurityIdentifier SidAuthUsers = new(WellKnownSidType.AuthenticatedUserSid, null);
    private static readonly SecurityIdentifier SidOwnerRights = new("S-1-3-4");
    private static readonly SecurityIdentifier SidTrustedInstaller = new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
    public const string AclMarkerName = ".ng_acl";
    private const string AclVersion = "1";
    // the write-class rights (FILE_WRITE_DATA|FILE_APPEND_DATA|FILE_DELETE_CHILD|
    // WRITE_EXTENDED_ATTRIBUTES|WRITE_ATTRIBUTES|DELETE|WRITE_DAC|WRITE_OWNER|
    // GENERIC_ALL|GENERIC_WRITE)
    private const int WriteMask = 0x500D0156;

    /// <summary>Whether <paramref name="dir"/> carries our lock marker and a protected DACL whose
    /// allow rules grant write-class rights to nothing beyond SYSTEM, the Administrators group or
    /// TrustedInstaller.</summary>
    public static bool IsInstallDirSecured(string dir)
    {
        try
        {
            var marker = Path.Combine(dir, AclMarkerName);
            if (!File.Exists(marker) || File.ReadAllText(marker).Trim() != AclVersion) return false;
            var ds = new DirectoryInfo(dir).GetAccessControl(AccessControlSections.Access);
            if (!ds.AreAccessRulesProtected) return false;
            foreach (FileSystemAccessRule ace in ds.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (ace.AccessControlType != AccessControlType.Allow) continue;
                var id = (SecurityIdentifier)ace.IdentityReference;
                if (id == SidSystem || id == SidAdmins || id == SidTrustedInstaller) continue;
                if ((ace.FileSystemRights & (FileSystemRights)WriteMask) != 0) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Never lock the WRONG folder. Refuse drive roots, network paths, the OS tree,
    /// user-profile roots (Desktop, Documents, Downloads…) and any folder that contains one —
    /// locking someone's Desktop would brick it (ordinary users can no longer create there).</summary>
    private static string? UnsafeToLock(string dir)
    {
        if (!Directory.Exists(dir)) return "немає теки";
        if (!File.Exists(Path.Combine(dir, ExeName))) return "немає MiteTo.exe";
        var root = Path.GetPathRoot(dir); // "C:\" etc.
        if (string.IsNullOrEmpty(root) || SamePath(root, dir) || dir.StartsWith(@"\\")) return "корінь диска / мережа";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var danger = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
            home,                                                                       // C:\Users\<me>
            string.IsNullOrEmpty(home) ? "" : Path.GetDirectoryName(home) ?? "",        // C:\Users
            string.IsNullOrEmpty(home) ? "" : Path.Combine(home, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),        // AppData\Roaming
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),   // AppData\Local
        };
        var childPrefix = dir + Path.DirectorySeparatorChar;
        foreach (var d in danger)
            if (!string.IsNullOrEmpty(d) && (SamePath(d, dir) || d.StartsWith(childPrefix, StringComparison.OrdinalIgnoreCase)))
                return "системна/користувацька тека: " + d;
        return null;
    }

    /// <summary>Lock <paramref name="dir"/> (see <see cref="IsInstallDirSecured"/>). Call ONLY
    /// once no write is pending — updates, repairs and resets must run first, or they'd hit
    /// access-denied. Returns false (and logs why) rather than lock the wrong folder.</summary>
    public static bool SecureInstallDir(string dir, Action<string>? log = null)
    {
        try
        {
            dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
            var danger = UnsafeToLock(dir);
            if (danger is not null) { log?.Invoke($"права: {dir} — не змінюю ({danger})"); return false; }
            var sw = Stopwatch.StartNew();
            var ds = new DirectorySecurity();
            ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false); // drop all inheritance from the parent
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            ds.AddAccessRule(new FileSystemAccessRule(SidSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            ds.AddAccessRule(new FileSystemAccessRule(SidAdmins, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            var ro = FileSystemRights.ReadAndExecute | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
            ds.AddAccessRule(new FileSystemAccessRule(SidUsers, ro, inherit, PropagationFlags.None, AccessControlType.Allow));
            ds.AddAccessRule(new FileSystemAccessRule(SidAuthUsers, ro, inherit, PropagationFlags.None, AccessControlType.Allow)); // the non-admin "user" token's groups
            ds.AddAccessRule(new FileSystemAccessRule(SidOwnerRights, ro, inherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(dir).SetAccessControl(ds);
            var marker = Path.Combine(dir, AclMarkerName);
            if (File.Exists(marker)) File.SetAttributes(marker, FileAttributes.Normal);
            File.WriteAllText(marker, AclVersion);
            try { File.SetAttributes(marker, FileAttributes.Hidden); } catch { }
            log?.Invoke($"права: {dir} — лише читання для користувачів, запис — адміністратори ({sw.Elapsed.TotalSeconds:0.#} с)");
            return true;
        }
        catch (Exception e) { log?.Invoke($"права: {dir} — {e.GetType().Name}: {e.Message}"); return false; }
    }

    /// <summary>Re-aim every shortcut that is ours at <paramref name="exe"/>. Returns how many
    /// now point at <paramref name="exe"/>.</summary>
    public static int RetargetShortcuts(string exe, Action<string>? log = null)
    {
        int n = 0;
        foreach (var lnk in AllShortcuts().ToList())
        {
            var t = LauncherTarget(lnk);
            if (t is null) continue;
            if (SamePath(t, exe)) { n++; continue; }
            try { CreateShortcut(lnk, exe, ShortcutName); n++; log?.Invoke("ярлик: " + lnk + " → " + exe); }
            catch (Exception e) { log?.Invoke("ярлик: " + lnk + " — " + e.GetType().Name); }
        }
        return n;
    }

    /// <summary>Settles on one launcher copy. When an installed launcher exists elsewhere, it
    /// becomes the target (run from the fallback copy, it is first replaced via
    /// <paramref name="replace"/>); every shortcut of ours is re-aimed at the target, a user's
    /// own shortcuts are dropped where an all-users one exists, and then the fallback copy is
    /// deleted unless it is the target or this process.</summary>
    public static void HealDuplicates(string fallbackExe,
        Func<string, string, bool> replace, Action<string>? log = null)
    {
        var self = Environment.ProcessPath;
        if (self is null) return;

        var installDir = InstallLocation();
        var installedExe = string.IsNullOrEmpty(installDir) ? null : Path.Combine(installDir, ExeName);
        var repairTarget = self;

        if (installedExe is not null && File.Exists(installedExe) && !SamePath(installedExe, self))
        {
            if (!SamePath(self, fallbackExe)) repairTarget = installedExe;       // launched from elsewhere — fix it from there
            else if (replace(self, installedExe))                                // the fallback's own launch → replace
            {
                repairTarget = installedExe;
                log?.Invoke("дублі: встановлений лаунчер " + installedExe + " оновлено з резервної копії");
            }
        }
        RetargetShortcuts(repairTarget, log); // every shortcut first…
        var ours = AllShortcuts().Where(p => LauncherTarget(p) is not null).ToList();
        // where an all-users shortcut of ours exists, the user's own copies are duplicates
        foreach (var (common, user) in new[] {
            (Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.DesktopDirectory),
            (Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs) })
        try
        {
            var cRoot = Environment.GetFolderPath(common) + Path.DirectorySeparatorChar;
            var uRoot = Environment.GetFolderPath(user) + Path.DirectorySeparatorChar;
            if (!ours.Any(p => p.StartsWith(cRoot, StringComparison.OrdinalIgnoreCase))) continue;
            foreach (var p in ours.Where(p => p.StartsWith(uRoot, StringComparison.OrdinalIgnoreCase)))
            {
                File.Delete(p);
                log?.Invoke("дублі: прибрано ярлик " + p);
            }
        }
        catch (Exception ex) { log?.Invoke("дублі: ярлики " + ex.GetType().Name); }
        // THEN the stranded copy
        if (!SamePath(repairTarget, fallbackExe) && !SamePath(self, fallbackExe) && IsOurLauncherExe(fallbackExe))
        {
            try { File.Delete(fallbackExe); log?.Invoke("дублі: видалено резервну копію " + fallbackExe); }
            catch (Exception ex) { log?.Invoke("дублі: резервна копія " + ex.GetType().Name); }
        }
    }
    public static void MigrateLegacyUninstallKey(Action<string>? log = null)
    {
        // moves the previous install's uninstall entry under the current key
        try
        {
            // only ours: a same-named key of some other program is theirs
            string? oldDir;
            using (var old = Registry.LocalMachine.OpenSubKey(LegacyUninstallKey)) oldDir = old?.GetValue("InstallLocation") as string;
            if (oldDir is null || !IsOurLauncherExe(Path.Combine(oldDir, ExeName))) return;
            using var src = Registry.LocalMachine.OpenSubKey(LegacyUninstallKey);
            using var dst = Registry.LocalMachine.CreateSubKey(UninstallKey);
            foreach (var v in src.GetValueNames()) dst!.SetValue(v, src.GetValue(v)!, src.GetValueKind(v));
            Registry.LocalMachine.DeleteSubKeyTree(LegacyUninstallKey, false);
            log?.Invoke("реєстр: MiteTo → ZENTEDEX");
        }
        catch (Exception e) { log?.Invoke("реєстр: міграція " + e.GetType().Name); }
    }

    public static void Register(string installDir, string version, long sizeKb)
    {
        var exe = Path.Combine(installDir, ExeName);
        using var k = Registry.LocalMachine.CreateSubKey(UninstallKey);
        k.SetValue("DisplayName", AppName);
        k.SetValue("DisplayIcon", exe + ",0");
        k.SetValue("DisplayVersion", version);
        k.SetValue("Publisher", "NG");
        k.SetValue("InstallLocation", installDir);
        k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
        k.SetValue("EstimatedSize", (int)sizeKb, RegistryValueKind.DWord);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>Removes the program. The launcher cannot delete its own running exe, so it hands
    /// that to a short-lived cmd.exe that waits and then deletes it.</summary>
    public static void Uninstall(bool removeGame)
    {
        Elevation.RemoveTask();
        var exe = Environment.ProcessPath!;
        var installDir = Path.GetDirectoryName(exe)!;

        TryDelete(DesktopLink);
        TryDelete(StartMenuLink);
        foreach (var lnk in AllShortcuts().Where(p => LauncherTarget(p) is not null).ToList()) TryDelete(lnk); // the user's own and legacy ones
        try
        {
            // only our own group folder, and only once it's empty
            if (Directory.Exists(StartMenuDir) && !Directory.EnumerateFileSystemEntries(StartMenuDir).Any())
                Directory.Delete(StartMenuDir);
        }
        catch { }
        try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); } catch { }

        if (removeGame)
        {
            try { if (Directory.Exists(Settings.Current.InstallDir)) Directory.Delete(Settings.Current.InstallDir, true); } catch { }
            try { var ud = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NG"); if (Directory.Exists(ud)) Directory.Delete(ud, true); } catch { }
        }

        // `ping` wait (not `timeout`, which refuses when STDIN is redirected), then the exe,
        // the lock marker and the folder if it is empty.
        var cmd =
            $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{exe}\" & del /f /q /a \"{Path.Combine(installDir, AclMarkerName)}\" 2>nul & rmdir \"{installDir}\" 2>nul";
        Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false });
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
