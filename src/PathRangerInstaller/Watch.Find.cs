/*
 * Locates a connected device and returns a Watch bound to the folder where it was found, or null.
 * Ready removable and fixed drives are tried first, keyed on a marker file under the drive root.
 * Failing that, the shell's item list for namespace 17 is walked, with names matching Strings.jN()
 * tried first. Each success reads the device XML and clears LastProblem. A complete miss stores
 * UsbDiagnose()'s result instead.
 */
using Localization;
using System;
using System.Collections.Generic;
using System.IO;

namespace PathRangerInstaller
{
    public sealed partial class Watch
    {
        /// <summary>
        /// Any exception while probing a drive or shell item skips only that candidate, so one
        /// failing device never stops the search.
        /// </summary>
        public static Watch Find()
        {
            dynamic shell = Activator.CreateInstance(Environment.OSVersion.Platform != PlatformID.Win32NT ? typeof(Shell32.Shell) :
                Type.GetTypeFromProgID(Strings.jL()));

            foreach (DriveInfo d in
                     DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Removable &&
                        d.DriveType != DriveType.Fixed)
                        continue;

                    if (!d.IsReady) continue;

                    // The drive only counts if the file Strings.jl() exists inside folder
                    // Strings.Bl() at the drive root.
                    if (!File.Exists(
                            Path.Combine(
                                d.RootDirectory.FullName,
                                Strings.Bl(),
                                Strings.jl())))
                        continue;

                    string fsRoot = d.RootDirectory.FullName;
                    dynamic folder = shell.Namespace(fsRoot);
                    if (folder == null) continue;

                    // An empty volume label falls back to the drive name, such as "E:\".
                    var w = new Watch(shell,
                        string.IsNullOrEmpty(d.VolumeLabel)
                            ? d.Name
                            : d.VolumeLabel,
                        folder);
                    // Only drive matches get _fsRoot set; shell matches leave it unassigned.
                    w._fsRoot = fsRoot;
                    w.ReadDeviceXml();
                    LastProblem = null;
                    return w; 
                }
                catch { continue; }
            }

            dynamic wpdMgr =
                shell.Namespace(17); // Computer
            var unregistered = new List<string>();
            var wpdItems = new List<object>();
            int wpdCount = 0;
            foreach (dynamic di in
                wpdMgr.Items())
            {
                bool match = false;
                try
                {
                    string name = di.Name;
                    match = name != null
                        && name.IndexOf(
                               Strings.jN(),
                               StringComparison.OrdinalIgnoreCase)
                           >= 0;
                }
                catch { }
                // Matches are inserted at the running match count, keeping them first and in
                // order: items A, B (match), C (match) become B, C, A.
                if (match) wpdItems.Insert(wpdCount++, di); else wpdItems.Add(di);
            }
            foreach (dynamic di in wpdItems)
            {
                try
                {
                    // Items the shell reports as file-system folders are skipped here.
                    if ((bool)di.IsFileSystem) continue;
                    string name = di.Name;
                    dynamic inner = di.GetFolder;
                    if (inner == null) continue;
                    // The marker folder is checked on the device folder itself, then one level
                    // down in each child folder.
                    if (jb(inner, Strings.Bl()) != null)
                    {
                        var w = new Watch(shell, name, inner);
                        w.ReadDeviceXml();
                        LastProblem = null;
                        return w;
                    }
                    foreach (dynamic it in
                             inner.Items())
                    {
                        try
                        {
                            dynamic sub = it.GetFolder;
                            if (sub != null
                             && jb(sub, Strings.Bl()) != null)
                            {
                                var w = new Watch(shell, name, sub);
                                w.ReadDeviceXml();
                                LastProblem = null;
                                return w;
                            }
                        }
                        catch { }
                    }
                    // Reached when neither level holds the marker folder.
                    unregistered.Add(name);
                }
                catch { }
            }

            // Set only when no drive or shell item matched.
            LastProblem = UsbDiagnose();
            return null;
        }
    }
}
