/*
 * P/Invoke declarations and Win32 constants for App: the foreground window and GUI thread info,
 * IME queries and settings, message sending with a timeout, global keyboard and mouse hooks, and a
 * few process and window settings. Struct layouts are sequential so their fields line up with the
 * native structures.
 */
using System;
using System.Runtime.InteropServices;

namespace WelvaTia {
    static class NativeMethods {
        public const uint EVENT_SYSTEM_FOREGROUND = 3;
        /// <summary>
        /// Sub-commands sent as wParam of WM_IME_CONTROL to the default IME window in Read.
        /// </summary>
        public const int WM_IME_CONTROL = 0x0283, IMC_GETCONVERSIONMODE = 0x0001, IMC_GETOPENSTATUS = 0x0005;
        /// <summary>
        /// Same values as Logic's constants; SelfTest sets modes with these, and Read's result is
        /// decoded by Logic.
        /// </summary>
        public const int IME_CMODE_NATIVE = 0x0001, IME_CMODE_KATAKANA = 0x0002, IME_CMODE_FULLSHAPE = 0x0008;
        public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
        public const int WM_KEYUP = 0x0101, WM_SYSKEYUP = 0x0105, WM_MOUSEMOVE = 0x0200;
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
        [DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint tid, ref GUITHREADINFO g);
        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO { public int cbSize, flags; public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; public RECT rcCaret; }
        [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr h, ref POINT p);
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("imm32.dll")] public static extern IntPtr ImmGetDefaultIMEWnd(IntPtr h);
        [DllImport("imm32.dll")] public static extern IntPtr ImmGetContext(IntPtr h);
        [DllImport("imm32.dll")] public static extern bool ImmSetOpenStatus(IntPtr c, bool open);
        [DllImport("imm32.dll")] public static extern bool ImmSetConversionStatus(IntPtr c, int conv, int sent);
        [DllImport("imm32.dll")] public static extern bool ImmReleaseContext(IntPtr h, IntPtr c);
        /// <summary>
        /// Returns zero when the call fails or times out; the reply arrives in result.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr SendMessageTimeout(IntPtr h, int msg, IntPtr w, IntPtr l, int flags, int timeout, out IntPtr result);
        /// <summary>
        /// The delegate passed here must stay referenced by the caller while the hook is installed.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr SetWindowsHookEx(int id, HookProc f, IntPtr mod, uint tid);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] public static extern IntPtr SetWinEventHook(uint a, uint b, IntPtr m, WinEventProc f, uint pid, uint tid, uint flags);
        /// <summary>
        /// With null, returns the handle of the executable, which is passed as the module for the
        /// low-level hooks.
        /// </summary>
        [DllImport("kernel32.dll")] public static extern IntPtr GetModuleHandle(string n);
        [DllImport("kernel32.dll")] public static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr a, IntPtr b);
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
        [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr h, uint a);
        /// <summary>
        /// Shared by the keyboard and mouse low-level hooks.
        /// </summary>
        public delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);
        public delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int obj, int child, uint thread, uint time);
    }
}
