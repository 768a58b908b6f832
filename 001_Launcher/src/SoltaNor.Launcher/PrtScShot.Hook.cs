using System.Runtime.InteropServices;

namespace SoltaNor.Launcher;

public static partial class PrtScShot
{
    private delegate nint HookProc(int code, nint wParam, nint lParam);
    private static readonly HookProc KeyProc = OnKey; // делегат живе, поки стоїть хук

    /// <summary>Потік хука: WH_KEYBOARD_LL і цикл повідомлень до WM_QUIT від StopHook.</summary>
    private static void HookLoop(System.Threading.ManualResetEventSlim ready)
    {
        _hookThreadId = GetCurrentThreadId();
        PeekMessageW(out _, 0, 0, 0, 0); // черга потоку існує ще до ready — WM_QUIT не загубиться
        var hook = SetWindowsHookExW(WhKeyboardLl, Marshal.GetFunctionPointerForDelegate(KeyProc), GetModuleHandleW(null!), 0);
        ready.Set();
        if (hook == 0) { Log.Write("PrtSc: хук не встановлено — " + Marshal.GetLastWin32Error()); return; }
        try { while (GetMessageW(out _, 0, 0, 0) > 0) { } }
        finally { UnhookWindowsHookEx(hook); _keyHeld = false; }
    }

    /// <summary>PrtSc натиснуто — знімок (раз на натискання), відпущено — сигнал для очікування в Shoot.
    /// Клавіша йде далі: Windows теж її отримує.</summary>
    private static nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0 && Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam).vkCode == TriggerVk)
        {
            if ((int)wParam is WmKeydown or WmSyskeydown)
            {
                if (!_keyHeld) { _keyHeld = true; OnPress(); }
            }
            else if ((int)wParam is WmKeyup or WmSyskeyup)
            {
                _keyHeld = false;
                _keyUp?.Set();
            }
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }
}
