/*
 * Base form for installer windows that keeps the command-line options, an installer reference and
 * window settings, and can strip the maximize button from its Win32 style. When settings allow
 * dragging outside the screen, WndProc sends messages through a handler that tracks the move/size
 * loop. Opening a menu during that loop sets an inhibit flag, and while it is set, position
 * changes are forced to keep the current size. Without settings, or with the option off, messages
 * go straight to the base form.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GarleTro.Helpers;

namespace GarleTro
{
    public class InstallerWindowBase : Form
    {
        public class WindowSettings
        {
            public bool AllowDraggingOutsideScreen { get;  set;}
        }
        protected GarleTro.CommandLine.Options _options;
        protected readonly IIxneviaInstaller _ixneviaInstaller;
        private WindowSettings _windowSettings;

        private bool _inMovesizeLoop;
        /// <summary>
        /// Set only by a menu opening inside a move/size loop; cleared when a loop starts or ends.
        /// </summary>
        private bool _inhibitMoveSizeLoop;

        private InstallerWindowBase()
        {}

        public InstallerWindowBase(GarleTro.CommandLine.Options options, IIxneviaInstaller ixneviaInstaller, WindowSettings windowSettings)
        {
            this._options = options;
            this._ixneviaInstaller = ixneviaInstaller;
            this._windowSettings = windowSettings;
        }

        public void DisableMaximizeBox()
        {
            int style = Win32.GetWindowLong(Handle, Win32.GWL_STYLE);
            // Clears just the maximize-box bit and leaves every other style bit as it was.
            style = style & ~(Win32.WS_MAXIMIZEBOX);
             Win32.SetWindowLong(Handle, Win32.GWL_STYLE, style);
        }

        protected override void WndProc(ref Message m)
        {
            if (this._windowSettings == null)
            {
                base.WndProc(ref m);
                return;
            }

            if (!_windowSettings.AllowDraggingOutsideScreen)
            {
                base.WndProc(ref m);
                return;
            }

            HandleAllowDraggingWndProc(ref m);
        }

        private void HandleAllowDraggingWndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case Win32.WM_ENTERSIZEMOVE:
                    {
                        this._inMovesizeLoop = true;
                        this._inhibitMoveSizeLoop = false;
                        break;
                    }

                case Win32.WM_EXITSIZEMOVE:
                    {
                        this._inMovesizeLoop = false;
                        this._inhibitMoveSizeLoop = false;
                        break;
                    }

                case Win32.WM_ENTERMENULOOP:
                    {
                        // True only if a move/size loop is active; a menu opened outside a loop
                        // resets the flag to false.
                        this._inhibitMoveSizeLoop = this._inMovesizeLoop;
                        break;
                    }

                case Win32.WM_WINDOWPOSCHANGING:
                    {
                        if (!this._inhibitMoveSizeLoop)
                        {
                            base.WndProc(ref m);
                            return;
                        }

                        var pos = (WINDOWPOS)Marshal.PtrToStructure(m.LParam, typeof(WINDOWPOS));
                        // The no-size flag keeps the window's current size while the new position
                        // still applies; the struct is written back into the message before
                        // default processing.
                        pos.flags |= Win32.SWP_NOSIZE;
                        Marshal.StructureToPtr(pos, m.LParam, true);
                        m.Result = IntPtr.Zero;
                        break;
                    }
            }

            // Every message, including a rewritten position change, still reaches the base
            // handler.
            base.WndProc(ref m);

            return;
        }
    }
}
