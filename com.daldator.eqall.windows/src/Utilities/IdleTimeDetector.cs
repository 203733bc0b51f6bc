using System;
using System.Runtime.InteropServices;

namespace com.daldator.eqall.windows.Utilities
{
    /// <summary>
    /// Reads how long the user has given no keyboard or mouse input.
    /// </summary>
    public static class IdleTimeDetector
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public static IdleTimeInfo GetIdleTimeInfo()
        {
            var lastInput = new LASTINPUTINFO();
            lastInput.cbSize = (uint)Marshal.SizeOf(lastInput);
            GetLastInputInfo(ref lastInput);
            // Both tick counts wrap after 49.7 days; the unsigned difference stays right.
            uint idleMilliseconds = unchecked((uint)Environment.TickCount - lastInput.dwTime);
            return new IdleTimeInfo(TimeSpan.FromMilliseconds(idleMilliseconds));
        }
    }

    public class IdleTimeInfo
    {
        public IdleTimeInfo(TimeSpan idleTime)
        {
            IdleTime = idleTime;
        }

        public TimeSpan IdleTime { get; }
    }
}
