/*
 * Decides which Visual C++ 2005/2008 side-by-side runtimes or DirectX June 2010 helpers the game
 * folder needs but the machine lacks, and returns them as Missing records. InstallAsync takes that
 * list, downloads each redistributable and requires an Authenticode signature issued to Microsoft.
 * It then runs the installer, elevated through runas when the launcher is not, and returns the
 * items that failed. Separately, EnsureWerLocalDumps registers the game exe under Windows Error
 * Reporting LocalDumps so crashes leave dumps in WerDumpDir. WerState builds a diagnostic string
 * of related WER settings, and LastWerStatus keeps the latest registration result.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace NG.Launcher;

/// <summary>
/// Runtime-и самої гри. ArcheAge (CryEngine) лінкується
/// до SxS-збірок VC++ 2005/2008 (vc80.crt / vc90.crt) і
/// d3dx9_43.dll з June-2010 DirectX. Якщо цих компонентів немає,
/// .exe падає ще до WinMain з STATUS_DLL_NOT_FOUND (c0000135).
/// </summary>
public static class GameRuntimes
{
    private const string Vc2005X64 = "https://download.microsoft.com/download/8/B/4/8B42259F-5D70-43F4-AC2E-4B208FD8D66A/vcredist_x64.EXE";
    private const string Vc2005X86 = "https://download.microsoft.com/download/8/B/4/8B42259F-5D70-43F4-AC2E-4B208FD8D66A/vcredist_x86.EXE";
    private const string Vc2008X64 = "https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_x64.exe";
    private const string Vc2008X86 = "https://download.microsoft.com/download/5/D/8/5D8C65CB-C849-4025-8E95-C3966CAFD8AE/vcredist_x86.exe";
    // DirectX Runtime June 2010: d3dx9_43.dll сидить не в окремому
    // dll-файлі, а в CAB всередині цього саморозпакувального архіву
    private const string DirectXJun2010 = "https://download.microsoft.com/download/8/4/A/84A35BF1-DAFE-4AE8-82AF-AD2AE20B6B14/directx_Jun2010_redist.exe";
    private const string WerKeyBase = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting";

    /// <summary>
    /// Never throws: a missing folder returns an empty list, and any exception is logged and
    /// returns whatever was collected so far. Example: a 64-bit exe next to crygame.dll with no
    /// vc80.crt assembly yields one entry, key vc2005, file vcredist2005_amd64.exe, args /q.
    /// </summary>
    public static List<Missing> Check(string gameExe)
    {
        var miss = new List<Missing>();
        try
        {
            string folder = Path.GetDirectoryName(gameExe)!;
            bool Has(string f) => File.Exists(Path.Combine(folder, f));
            // Path.GetDirectoryName gives null for a root path, so this check also covers that
            // case; Has is only called after it passes.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return miss;

            // The PE bitness picks both the SxS architecture string and the installer flavour, so
            // a 32-bit game on 64-bit Windows still gets x86 runtimes.
            bool x64 = IsPe64(gameExe);
            string arch = x64 ? "amd64" : "x86";

            // Marker DLLs decide which runtime applies; a folder with none of them adds no VC++
            // entry.
            if (Has("tbb.dll") || Has("tbbmalloc.dll") || Has("xlcommon.dll"))
            {
                if (!HasSxs(arch, "vc90.crt", "9.0.", "msvcp90.dll"))
                    miss.Add(new Missing("vc2008", $"Microsoft Visual C++ 2008 {(x64 ? "x64" : "x86")}",
                        x64 ? Vc2008X64 : Vc2008X86, $"vcredist2008_{arch}.exe", ["/q"]));
            }
            if (Has("crygame.dll") || Has("x2ui.dll"))
            {
                if (!HasSxs(arch, "vc80.crt", "8.0.50727.", "msvcp80.dll"))
                    miss.Add(new Missing("vc2005", $"Microsoft Visual C++ 2005 {(x64 ? "x64" : "x86")}",
                        x64 ? Vc2005X64 : Vc2005X86, $"vcredist2005_{arch}.exe", ["/q"]));
            }
            // Both DirectX checks are joined by OR, so at most one DirectX entry is added even
            // when both helper DLLs are absent from the system folder matching the game's bitness.
            string sysDir = SystemDir(x64);
            if ((Has("CryRenderD3D9.dll") && !File.Exists(Path.Combine(sysDir, "d3dx9_43.dll")))
             || (Has("CryRenderD3D10.dll") && !File.Exists(Path.Combine(sysDir, "d3dcompiler_43.dll"))))
                miss.Add(new Missing("directx", "DirectX (June 2010)",
                    DirectXJun2010, "directx_Jun2010_redist.exe", []));
        }
        catch (Exception e)
        {
            Log.Write($"компоненти Windows: перевірка не вдалась — {e.GetType().Name} {e.Message}");
        }
        return miss;
    }

    /// <summary>Розгортає саморозпакувальні архіви: vc*_redist /q (UAC), DirectX — через
    /// тимчасову розпаковку і DXSETUP /silent.</summary>
    public static async Task<List<Missing>> InstallAsync(
        IReadOnlyList<Missing> items, Action<string> progress, CancellationToken ct = default)
    {
        var failed = new List<Missing>();
        // Shared per-user folder reused across calls; earlier downloads with the same name are
        // overwritten.
        string tmp = Path.Combine(Path.GetTempPath(), "NG", "redist");
        Directory.CreateDirectory(tmp);
        foreach (var m in items)
        {
            try
            {
                progress(Loc.F("rt_downloading", m.Name));
                string file = Path.Combine(tmp, m.FileName);
                // ResponseHeadersRead streams the body straight to disk instead of buffering the
                // whole installer in memory; the client's 10-minute timeout still applies.
                using (var resp = await Http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    resp.EnsureSuccessStatusCode();
                    // Writing to a .part file and moving it afterwards means an interrupted
                    // download never sits under the final name; the stream is disposed when this
                    // block ends, before the move.
                    using var fs = File.Create(file + ".part");
                    await resp.Content.CopyToAsync(fs, ct);
                }
                File.Move(file + ".part", file, true);

                // саморозпакувальні архіви лише від Microsoft: підпис перевіряємо до запуску (UAC)
                if (!SignedByMicrosoft(file))
                {
                    Log.Write($"компоненти Windows: {m.FileName} без підпису Microsoft — не запускаю");
                    failed.Add(m);
                    continue;
                }
                progress(Loc.F("rt_installing", m.Name));
                int code;
                // DirectX needs two runs: the package is first extracted into a freshly emptied
                // folder so stale files cannot be picked up. Then DXSETUP runs, and its exit code
                // replaces the extraction code. A missing DXSETUP gives -1, which counts as
                // failure.
                if (m.Key == "directx")
                {
                    string dx = Path.Combine(tmp, "dx_jun2010");
                    if (Directory.Exists(dx)) Directory.Delete(dx, true);
                    Directory.CreateDirectory(dx);
                    // /Q /T: — розпакувати DXSETUP.exe без встановлення
                    code = await RunAsync(file, ["/Q", $"/T:{dx}"], ct);
                    string setup = Path.Combine(dx, "DXSETUP.exe");
                    code = File.Exists(setup) ? await RunAsync(setup, ["/silent"], ct) : -1;
                }
                else
                {
                    code = await RunAsync(file, m.Args, ct);
                }
                Log.Write($"компоненти Windows: {m.Name} → код {code}");
                // 0/3010/1638: встановлено (або вже стоїть інша версія
                // тієї ж гілки — для нас достатньо)
                if (code is not (0 or 3010 or 1638)) failed.Add(m);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Cancellation is excluded from this catch so it ends the whole loop; any other
                // error marks just this item failed and the loop moves on.
                Log.Write($"компоненти Windows: {m.Name} — {e.GetType().Name} {e.Message}");
                failed.Add(m);
            }
        }
        // An empty list means every item installed or was already present.
        return failed;
    }
    /// <summary>Exit-коди, що означають відсутній або непридатний runtime:
    /// c000007b (образ не тієї розрядності), c0000135 (DLL не знайдено),
    /// c0000139 (точку входу не знайдено) і c0150002 (помилка SxS-збірки).
    /// </summary>
    public static bool IsMissingRuntimeExit(int exitCode) => (uint)exitCode is 0xC000007B or 0xC0000135 or 0xC0000139 or 0xC0150002;

    // Папка для WER-дампів падінь гри.
    public static string WerDumpDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NG", "dumps");

    /// <summary>Реєструє exe гри в LocalDumps (спершу HKLM, інакше HKCU)
    /// і повертає рядок стану для журналу.</summary>
    public static string EnsureWerLocalDumps(string gameExe)
    {
        string name = Path.GetFileName(gameExe);
        // Every return assigns LastWerStatus, including this early exit for a path with no file
        // name.
        if (string.IsNullOrEmpty(name)) return LastWerStatus = "no exe";
        // A failure to create the dump folder is ignored; the registry values are still written.
        try { Directory.CreateDirectory(WerDumpDir); } catch { }
        // HKLM потребує прав адміністратора; якщо не вдалось — HKCU
        string lm = WriteLocalDumps(Registry.LocalMachine, name);
        string? cu = null;
        // HKCU is tried only when HKLM did not return "ok", so the status reads either "hklm=ok,
        // …" or "hklm=<reason>, hkcu=<reason>, …", followed by WerState output.
        if (lm != "ok") cu = WriteLocalDumps(Registry.CurrentUser, name);
        string status = "hklm=" + lm
            + (cu != null ? ", hkcu=" + cu : "") + ", " + WerState(name);
        Log.Write("дампи Windows (LocalDumps): " + status);
        return LastWerStatus = status;
    }

    /// <summary>
    /// Writes each value only when it differs from what is stored, so repeat calls on an already
    /// configured key change nothing. It then reopens the key read-only and verifies it, returning
    /// "ok", "null" if the key could not be created, a readback summary, or the exception type
    /// name.
    /// </summary>
    private static string WriteLocalDumps(RegistryKey root, string exeName)
    {
        try
        {
            using (var key = root.CreateSubKey(
                @$"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\{exeName}",
                writable: true))
            {
                if (key == null) return "null";
                // REG_EXPAND_SZ (DoNotExpandEnvironmentNames), щоб WER розгорнув шляхи
                if (key.GetValue("DumpFolder", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string
                    != WerDumpDir)
                    key.SetValue("DumpFolder", WerDumpDir, RegistryValueKind.ExpandString);
                if (!(key.GetValue("DumpCount") is int c && c == 3))
                    key.SetValue("DumpCount", 3, RegistryValueKind.DWord);
                // DumpType=0: власний дамп за CustomDumpFlags
                if (!(key.GetValue("DumpType") is int t && t == 0))
                    key.SetValue("DumpType", 0, RegistryValueKind.DWord);
                if (!(key.GetValue("CustomDumpFlags") is int f && f == CustomDumpFlags))
                    key.SetValue("CustomDumpFlags", CustomDumpFlags,
                        RegistryValueKind.DWord);
            }
            // The readback happens after the writable key is disposed, so it reflects what the
            // registry actually holds.
            using var r = root.OpenSubKey(
                @$"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\{exeName}");
            string? folder = r?.GetValue("DumpFolder") as string;
            object? type = r?.GetValue("DumpType");
            return folder != null
                && string.Equals(Environment.ExpandEnvironmentVariables(folder), WerDumpDir,
                    StringComparison.OrdinalIgnoreCase)
                && type is int t2 && t2 == 0
                ? "ok" : $"readback({folder ?? "-"},{type ?? "-"})";
        }
        catch (Exception e) { return e.GetType().Name; }
    }

    /// <summary>Стан WER для діагностики: чи вимкнено звітування (локально/політикою),
    /// DontShowUI, тип запуску WerSvc і параметри LocalDumps для exe та глобальні.</summary>
    public static string WerState(string exeName = "archeage.exe")
    {
        // Returns "-" for a missing key or value and the exception type name when reading throws,
        // so one unreadable key cannot break the whole diagnostic string.
        static string V(RegistryKey root, string sub, string name)
        {
            try { using var k = root.OpenSubKey(sub);
                  return k?.GetValue(name)?.ToString() ?? "-"; }
            catch (Exception e) { return e.GetType().Name; }
        }
        var lm = Registry.LocalMachine; var cu = Registry.CurrentUser;
        string ld = WerKeyBase + @"\LocalDumps\" + exeName;
        // Reports disabled flags (machine, user and both policy keys), DontShowUI, the WerSvc
        // start type, and DumpFolder;DumpType for the per-exe LocalDumps key in HKLM and HKCU plus
        // the global one.
        return $"disabled(lm={V(lm,WerKeyBase,"Disabled")},cu={V(cu,WerKeyBase,"Disabled")}," +
               $"pol={V(lm,@"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting","Disabled")}," +
               $"polcu={V(cu,@"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting","Disabled")})" +
               $", dontShowUI(lm={V(lm,WerKeyBase,"DontShowUI")})" +
               $", wersvc.start={V(lm,@"SYSTEM\CurrentControlSet\Services\WerSvc","Start")}, ld.lm=({V(lm,ld,"DumpFolder")};{V(lm,ld,"DumpType")})" +
               $", ld.cu=({V(cu,ld,"DumpFolder")};{V(cu,ld,"DumpType")})" +
               $", ld.global.lm=({V(lm,WerKeyBase+@"\LocalDumps","DumpFolder")};{V(lm,WerKeyBase+@"\LocalDumps","DumpType")})";
    }

    private static bool HasSxs(string arch, string assembly, string versionPrefix, string probeDll)
        => GameDlls.HasSxs(arch, assembly, versionPrefix, probeDll);

    private static string SystemDir(bool x64Game) => GameDlls.SystemDir(x64Game);

    private static bool IsPe64(string exe) => GameDlls.IsPe64(exe);

    /// <summary>
    /// Both conditions must hold: WinVerifyTrust accepts the file and the signer subject contains
    /// the Microsoft organisation. Any exception, for example an unsigned file, yields false.
    /// </summary>
    private static bool SignedByMicrosoft(string file)
    {
        try { return TrustedSignature(file) && X509Certificate.CreateFromSignedFile(file).Subject.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // WinVerifyTrust (Authenticode): підпис відповідає вмісту файлу, а сертифікат веде до довіреного кореня Windows
    private static bool TrustedSignature(string file)
    {
        // WinTrustData.File is a pointer, so the file info is marshalled into unmanaged memory.
        // DestroyStructure frees the marshalled path string before FreeHGlobal releases the block
        // itself.
        var info = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), Path = file };
        IntPtr pInfo = Marshal.AllocHGlobal(info.Size);
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2 /* WTD_UI_NONE */, UnionChoice = 1 /* WTD_CHOICE_FILE */, File = pInfo };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // WinVerifyTrust returns 0 only when the signature verifies; any other value is
            // treated as untrusted.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally { Marshal.DestroyStructure<WinTrustFileInfo>(pInfo); Marshal.FreeHGlobal(pInfo); }
    }

    [DllImport("wintrust.dll")] private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential layout mirrors the native WINTRUST_FILE_INFO; field order must not change, and
    /// Size is filled from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public int Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr Handle, KnownSubject;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA field order; unset fields stay zero, which keeps
    /// StateAction at its default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// Quotes only arguments containing spaces; for /T: just the path part is quoted, so /T:C:\a
    /// b\dx becomes /T:"C:\a b\dx".
    /// </summary>
    private static async Task<int> RunAsync(string file, string[] args, CancellationToken ct)
    {
        string argStr = string.Join(" ", args.Select(a =>
            a.Contains(' ') ? (a.StartsWith("/T:") ? $"/T:\"{a[3..]}\"" : $"\"{a}\"") : a));
        // UseShellExecute is required for the runas verb; the working directory is the installer's
        // own folder.
        var psi = new ProcessStartInfo(file, argStr)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(file)!,
        };
        if (!Elevation.IsElevated) psi.Verb = "runas";
        using var p = Process.Start(psi);
        // A null process, with nothing started, is reported as -1 so the caller counts it as
        // failure.
        if (p == null) return -1;
        // Cancelling stops the wait and throws; it does not terminate the installer process.
        await p.WaitForExitAsync(ct);
        return p.ExitCode;
    }

    /// <summary>
    /// One client shared by every download; the long timeout allows for large redistributables.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private const int CustomDumpFlags = 0x1124;
    /// <summary>
    /// Null until EnsureWerLocalDumps runs for the first time.
    /// </summary>
    public static string? LastWerStatus { get; private set; }

    /// <summary>
    /// Args is passed directly to the installer for the VC++ entries; the DirectX entry carries
    /// none because InstallAsync builds its own arguments for it.
    /// </summary>
    public sealed record Missing(string Key, string Name, string Url, string FileName, string[] Args);
}
