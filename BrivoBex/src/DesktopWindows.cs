using System;
using System.Runtime.InteropServices;

namespace BrivoBex
{
    internal static class DesktopWindows
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }

        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
        [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr window, int index, int value);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        // The whole area of the monitor holding the window, taskbar included; 2 is MONITOR_DEFAULTTONEAREST.
        public static bool Screen(IntPtr window, out Rect area)
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            var found = GetMonitorInfo(MonitorFromWindow(window, 2), ref info);
            area = info.Monitor;
            return found;
        }
        public static void MakeOverlay(IntPtr window)
        {
            // GWL_EXSTYLE (-20): adds WS_EX_TRANSPARENT (click-through), WS_EX_TOOLWINDOW (out of
            // Alt+Tab) and WS_EX_NOACTIVATE, and drops WS_EX_APPWINDOW (taskbar button).
            SetWindowLong(window, -20, (GetWindowLong(window, -20) | 0x20 | 0x80 | 0x08000000) & ~0x40000);
        }
    }
}
