/*
 * Stops zoom shortcuts by installing a keyboard hook on the calling thread. The hook swallows Ctrl
 * combined with the listed plus and minus keys and passes every other key on to the next hook.
 */
using IxneVia.Client.CommonUtils;
using System;

namespace GarleTro
{
    public class WebControlInputBlocker
    {
        private IntPtr _hook;
        private NativeMethods.WindowsHooks.CBTProc _callback;

        private static readonly uint[] _blockedCtrlKeys = new uint[]
        {
            187, // '=' / '+' key - zoom in
            189, // '-' key - zoom out
            109, // numpad '-' - zoom out
            107, // numpad '+' - zoom in
        };

        public WebControlInputBlocker()
        {

        }

        public void Start()
        {
            // The delegate is kept in a field so the garbage collector does not free it while
            // Windows still calls it.
            _callback = KeyboardProc;
            var threadId = NativeMethods.GetCurrentThreadId();
            _hook = NativeMethods.WindowsHooks.SetWindowsHookEx(NativeMethods.WindowsHooks.HookType.WH_KEYBOARD, _callback, IntPtr.Zero, threadId);
        }

        private IntPtr KeyboardProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // Negative codes must go straight to the next hook without handling.
            if (code < 0)
            {
                return NativeMethods.WindowsHooks.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            }

            if (IsCtrlPressed() == false)
            {
                return NativeMethods.WindowsHooks.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            }

            for (int i = 0; i < _blockedCtrlKeys.Length; i++)
            {
                uint key = _blockedCtrlKeys[i];
                // For WH_KEYBOARD, wParam is the virtual-key code; returning nonzero discards the
                // keystroke.
                if (wParam.ToInt64() == key)
                {
                    return (IntPtr)1;
                }
            }

            return NativeMethods.WindowsHooks.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        private static bool IsCtrlPressed()
        {
            const int VK_CONTROL = 0x11;

            // The high bit of GetKeyState is set while the key is held down.
            return ((NativeMethods.GetKeyState(VK_CONTROL) & 0x8000) != 0);
        }
    }
}
