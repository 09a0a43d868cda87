using System;
using System.Runtime.InteropServices;

namespace V2T;

/// <summary>
/// Low level keyboard hook that swallows the Talk key before the game sees it.
///
/// Push to talk rides on a key the game already uses, so while the chat panel
/// is open that key must not arrive at the game at all. While active, the
/// hook answers "handled" for the Talk key; everything else passes through
/// untouched.
/// </summary>
internal static class KeySuppressor
{
    private const int WH_KEYBOARD_LL = 13;
    private const int HC_ACTION = 0;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;

    /// <summary>
    /// Kept in a static field so the delegate passed to Windows is not collected while the hook is
    /// installed.
    /// </summary>
    private static HookProc _proc;
    private static IntPtr _hook = IntPtr.Zero;
    /// <summary>
    /// Written from the game's side and read inside the hook callback.
    /// </summary>
    private static volatile bool _active;
    private static int _vk = -1;
    private static int _next = -1;   // a Talk key set while it was down: taken once it is up

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetModuleHandle(string name);

    /// <summary>While active, key downs and key ups of the Talk key are swallowed
    /// and other keys pass through. Has no effect until the hook is installed.</summary>
    public static void SetActive(bool active) { _active = active; if (!active) Held = false; }

    /// <summary>The Talk key as the hook last swallowed it: a swallowed key never reaches GetAsyncKeyState.</summary>
    public static bool Held { get; private set; }

    /// <summary>Installs the hook once; from then on vk is the Talk key (a key down now, once it is up). False when Windows refused it.</summary>
    public static bool Install(int vk)
    {
        bool down = Hotkey.IsDown(vk);
        // If the key is already down, swallowing only its later key-up would leave the game
        // holding it. So the switch waits for the key-up, via _next.
        _vk = down ? -1 : vk;
        _next = down ? vk : -1;
        // Calling this again only changes the key; the existing hook stays.
        if (_hook != IntPtr.Zero) return true;
        _proc = Callback;
        // A low-level hook with thread 0 sees every keyboard event. Windows calls it on the
        // installing thread.
        _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        return _hook != IntPtr.Zero;
    }

    private static IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // The pending key's key-up reaches the game. Only after that are its presses swallowed.
        if (nCode == HC_ACTION && _next > 0 && (wParam.ToInt32() == WM_KEYUP || wParam.ToInt32() == WM_SYSKEYUP)
            && (int)Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam).vkCode == _next)
        {
            _vk = _next;
            _next = -1;
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }
        if (nCode == HC_ACTION && _active && _vk > 0)
        {
            int msg = wParam.ToInt32();
            if (msg == WM_KEYDOWN || msg == WM_KEYUP || msg == WM_SYSKEYDOWN || msg == WM_SYSKEYUP)
            {
                var s = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                // A nonzero return stops the event from reaching the game. Held mirrors the press,
                // since the swallowed key is invisible elsewhere.
                if ((int)s.vkCode == _vk) { Held = msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN; return (IntPtr)1; }
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    public static void Uninstall()
    {
        if (_hook == IntPtr.Zero) return;
        try { UnhookWindowsHookEx(_hook); } catch { }
        _hook = IntPtr.Zero;
        // The delegate is dropped only after the hook is removed.
        _proc = null;
        _active = false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        public IntPtr dwExtraInfo;
    }

    private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
}
