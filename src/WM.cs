/*
 * Defines a window position record and a few window message numbers.
 */
using System;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace GarleTro
{
    /// <summary>
    /// Struct fields keep their declared order, so reordering them changes the memory layout.
    /// </summary>
    public struct WINDOWPOS
    {
        public IntPtr hwnd;

        public IntPtr hwndInsertAfter;

        public int x;

        public int y;

        public int cx;

        public int cy;

        public uint flags;
    }

    public enum WM : uint
    {
        ENTERSIZEMOVE = 0x0231,

        EXITSIZEMOVE = 0X0232,

        WINDOWPOSCHANGING = 0x0046,

        CAPTURECHANGED = 0x0215
    }
}
