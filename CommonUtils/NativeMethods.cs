/*
 * Declares the Windows API calls the client makes through P/Invoke: the current thread id, a key's
 * state and a keyboard hook.
 */
using System;
using System.Runtime.InteropServices;

namespace IxneVia.Client.CommonUtils
{
    /// <summary>
    /// Windows API imports (kernel32/user32). Under Mono they reach the native stand-ins in stubs/.
    /// </summary>
    public static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        /// <summary>
        /// The high bit of the returned short is set while the key is down, so callers test for a
        /// negative value.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetKeyState(int nVirtKey);

        public static class WindowsHooks
        {
            /// <summary>
            /// A delegate passed to SetWindowsHookEx must stay referenced while the hook is
            /// installed, or the garbage collector can collect it.
            /// </summary>
            public delegate IntPtr CBTProc(int code, IntPtr wParam, IntPtr lParam);

            public enum HookType
            {
                WH_KEYBOARD = 2,
            }

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr SetWindowsHookEx(HookType hookType, CBTProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll")]
            public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        }
    }
}
