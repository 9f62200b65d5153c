/*
 * Looks at the watch from the USB side, for when its files cannot be reached: whether Windows sees
 * a portable device, its Plug and Play problem code and name, whether it is disabled, and which
 * security products are installed, all through WMI. GetOtherProcesses lists the other programs
 * that use the portable-device API and so may hold the watch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace App
{
    internal static class SecurityProbe
    {
        internal sealed class ScanResult
        {
            public bool Scanned, Found, IsEnabled;
            public uint StatusCode;
            public string DisplayName;
            public IEnumerable<string> OtherProducts = new string[0];
        }

        /// <summary>
        /// Scanned stays false when WMI cannot be asked. Problem code 22 is a device disabled in
        /// Device Manager: it is reported through IsEnabled, with StatusCode 0.
        /// </summary>
        public static ScanResult ScanSecurityProducts()
        {
            var result = new ScanResult();
            try
            {
                foreach (ManagementBaseObject device in new ManagementObjectSearcher(@"root\CIMV2",
                    "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'WPD'").Get())
                {
                    uint code = Convert.ToUInt32(device["ConfigManagerErrorCode"]);
                    result.Found = true;
                    result.DisplayName = device["Name"] as string;
                    result.IsEnabled = code != 22;
                    result.StatusCode = result.IsEnabled ? code : 0;
                    break;
                }
                result.Scanned = true;
                result.OtherProducts = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct").Get()
                    .Cast<ManagementBaseObject>().Select(p => p["displayName"] as string).ToList();
            }
            catch { }
            return result;
        }

        public static string DescribeStatus(uint code)
        {
            switch (code)
            {
                case 10: return "Windows cannot start the watch's USB device (code 10). Unplug the watch and plug it in again.";
                case 28: return "The driver for the watch is not installed (code 28). Let Windows Update install it, then plug the watch in again.";
                case 43: return "Windows stopped the watch's USB device because it reported a problem (code 43). Restart the watch and plug it in again.";
                default: return "Windows reports a problem with the watch's USB device (code " + code + ").";
            }
        }

        /// <summary>
        /// Only programs with a window are looked at: those are the ones a user can close, and it
        /// keeps the scan quick. A program that ends or denies access meanwhile is left out.
        /// </summary>
        public static string[] GetOtherProcesses()
        {
            int self = Process.GetCurrentProcess().Id;
            var names = new List<string>();
            foreach (Process p in Process.GetProcesses())
                try
                {
                    if (p.Id != self && p.MainWindowHandle != IntPtr.Zero && p.Modules.Cast<ProcessModule>()
                        .Any(m => string.Equals(m.ModuleName, "PortableDeviceApi.dll", StringComparison.OrdinalIgnoreCase)))
                        names.Add(p.ProcessName);
                }
                catch { }
            return names.ToArray();
        }
    }
}
