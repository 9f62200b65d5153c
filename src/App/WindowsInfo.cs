/*
 * Reports the Windows name and build and the installed .NET Framework release, as Windows keeps
 * them in the registry. Where a key is missing (another runtime or system) the names fall back to
 * what Environment reports and the release to 0.
 */
using System;
using Microsoft.Win32;

namespace App
{
    internal static class WindowsInfo
    {
        private const string WindowsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static string GetDisplayName()
        {
            return Registry.GetValue(WindowsKey, "ProductName", null) as string ?? Environment.OSVersion.VersionString;
        }

        public static string GetBuildNumber()
        {
            return Registry.GetValue(WindowsKey, "CurrentBuildNumber", null) as string ?? Environment.OSVersion.Version.Build.ToString();
        }

        /// <summary>
        /// Windows 7 is NT 6.1.
        /// </summary>
        public static bool IsWindows7OrLater()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 1);
        }

        public static int GetDotNetRelease()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null) as int? ?? 0;
        }

        /// <summary>
        /// 528040 is the lowest release number of .NET Framework 4.8.
        /// </summary>
        public static bool IsDotNet48OrLater()
        {
            return GetDotNetRelease() >= 528040;
        }
    }
}
