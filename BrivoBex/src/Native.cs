using System.Runtime.InteropServices;

namespace BrivoBex
{
    internal static class Native
    {
        /// <summary>
        /// On false, SetLastError lets the caller read the Win32 error through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool MoveFileEx(string existing, string replacement, int flags);
    }
}
