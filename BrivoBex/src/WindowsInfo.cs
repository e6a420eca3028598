using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace BrivoBex
{
    internal static class WindowsInfo
    {
        private const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        // The build and its update revision, such as "22631.4602".
        public static string Build()
        {
            try
            {
                object build = Registry.GetValue(Key, "CurrentBuildNumber", null), revision = Registry.GetValue(Key, "UBR", null);
                if (build != null) return build + (revision == null ? "" : "." + revision);
            }
            catch { }
            return "desconhecida";
        }

        // 0 where the build cannot be read.
        public static int Number()
        {
            int number;
            return int.TryParse(Build().Split('.')[0], out number) ? number : 0;
        }

        // Windows 11 kept the major version 10; only its builds, from 22000, tell it apart.
        public static bool IsWindows11 { get { return Number() >= 22000; } }
    }

    internal static class Elevation
    {
        public static bool IsAdministrator
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
                using (var identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
