/*
 * Flashes a window through the Win32 FlashWindowEx call. FlashWindow stores the window's handle,
 * and StopFlashing sends FLASHW_STOP to that same handle and then clears it, so a second stop does
 * nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace com.daldator.eqall.windows.Utilities
{
    /// <summary>
    /// Flashes a window's taskbar button until it comes to the foreground or StopFlashing is
    /// called. It remembers the window it flashed last, so StopFlashing needs no argument.
    /// </summary>
    public class FlashWindowHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        private const uint FLASHW_STOP = 0;
        private const uint FLASHW_ALL = 3;
        /// <summary>
        /// Together with FLASHW_ALL, this flag flashes caption and taskbar button until the window
        /// comes to the foreground.
        /// </summary>
        private const uint FLASHW_TIMERNOFG = 12;

        private IntPtr _flashedWindow = IntPtr.Zero;

        public void FlashWindow(Window window)
        {
            // This handle is IntPtr.Zero if the window has no native handle yet. In that case
            // StopFlashing treats it as nothing flashed.
            _flashedWindow = new WindowInteropHelper(window).Handle;
            Flash(_flashedWindow, FLASHW_ALL | FLASHW_TIMERNOFG);
        }

        public void StopFlashing()
        {
            if (_flashedWindow == IntPtr.Zero)
            {
                return;
            }
            Flash(_flashedWindow, FLASHW_STOP);
            _flashedWindow = IntPtr.Zero;
        }

        private static void Flash(IntPtr hwnd, uint flags)
        {
            var info = new FLASHWINFO
            {
                hwnd = hwnd,
                dwFlags = flags,
                uCount = uint.MaxValue,
                dwTimeout = 0
            };
            // FlashWindowEx reads the struct size from cbSize, so it is filled in from the
            // marshalled layout.
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }
}
