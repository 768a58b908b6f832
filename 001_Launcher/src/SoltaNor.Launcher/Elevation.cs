using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace SoltaNor.Launcher;

public static class Elevation {
    public const string ElevatedArg = "--elevated";

    public static bool IsElevated {
        get {
            try {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            } catch { return false; }
        }
    }

    public static bool RestartElevated(string extraArgs = "") {
        try {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) {
                UseShellExecute  = true,
                Verb             = "runas",
                Arguments        = (ElevatedArg + " " + extraArgs).Trim(),
                WorkingDirectory = AppContext.BaseDirectory
            });
            Log.Write("elevation: restarted with administrator rights");
            return true;
        } catch (Win32Exception ex) when(ex.NativeErrorCode == 1223) {     // 1223 == uživatel okno UAC zrušil
            Log.Write("elevation: UAC declined");
            return false;
        } catch(Exception ex) {
            Log.Write("elevation: " + ex.GetType().Name + " " + ex.Message);
            return false;
        }
    }
}
