/*
 * Copies one activity file from a folder on the watch into a local directory by shell automation.
 * It then polls the destination until its size matches the size the shell reported, or stops
 * changing, within 120 seconds. EnsureLogFile writes a file to a temp folder and shell-copies it
 * into an app folder on the watch only when that folder exists without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace PathRangerInstaller
{ 
public sealed partial class Watch {
    static readonly Dictionary<string,ActivityState> _storage=new Dictionary<string,ActivityState>();
    sealed class ActivityState{public DateTime Timestamp;public long FirstSize;public long CurrentSize, StableSize,PreviousSize;}
    public sealed class FreeResult{public string Source;public string Label;public string Target;public List<string[]> Rows=new List<string[]>();}
    // Names of the items in a folder on the watch, such as the activity files CopyActivity takes.
    public List<string> ListFiles(string folder)
    {
        Rebind();
        var names = new List<string>();
        dynamic item = jr(Garmin, folder, false);
        if (item != null) foreach (dynamic child in item.Sub()) names.Add(jG(child));
        return names;
    }
    // Shell copy of a single activity file into localDir.
    // Blocks until the destination file is fully written or 120 seconds have passed.
    public bool CopyActivity(string folder, string file, string localDir)
    {
        Rebind();
        dynamic item = jr(Garmin, folder, false);
        if (item == null) return false;
        dynamic dest = null;
        foreach (dynamic child in item.Sub())
            if (string.Equals(jG(child), file, StringComparison.OrdinalIgnoreCase)) { dest = child; break; }
        if (dest == null) return false;

        long expected = -1;
        // If no Size is reported or it fails to convert, expected stays -1, so completion falls
        // back to two equal readings in a row.
        try { object size = dest.Get("Size"); if (size != null) expected = Convert.ToInt64(size); } catch { }

        string dst = Path.Combine(localDir, file);
        // Removing an earlier copy means any file found later comes from this copy.
        try { if (File.Exists(dst)) File.Delete(dst); } catch { }

        // 4=FOF_SILENT, 16=FOF_NOCONFIRMATION, 512=FOF_NOCONFIRMMKDIR, 1024=FOF_NOERRORUI -> 1556
        _shell.NameSpace(localDir).CopyHere(dest, 1556);

        DateTime start = DateTime.UtcNow;
        long last = -1;
        while ((DateTime.UtcNow - start).TotalSeconds < 120)
        {
            Pump(400);
            if (File.Exists(dst))
            {
                long length;
                try
                {
                    length = new FileInfo(dst).Length;
                }
                catch { continue; } // file might be momentarily locked by Explorer

                if (length > 0)
                {
                    // With expected 8192, only a length of 8192 succeeds. With expected -1,
                    // readings of 4096 then 4096 one pump apart count as finished.
                    if (length == expected || (expected <= 0 && length == last))
                    { Pump(200); return true; }
                }
                last = length;
            }
        }
        return false;
    }

    // Ensure the log file exists in its folder on the watch; it is Shell-copied there when missing.
    public void EnsureLogFile() {
Rebind(); dynamic appFolder=jr(Apps(true),Localization.Strings.KB(),true);
    // Nothing is copied when the app folder is missing or already holds the file.
    if (appFolder==null||jb(appFolder,Localization.Strings.Kb())!=null) return;
    // 1040 is 16 (no confirmation) plus 1024 (no error UI).
    string tmp=Path.Combine(Path.GetTempPath(),Localization.Strings.A(),Localization.Strings.Kh());Directory.CreateDirectory(tmp);string file=Path.Combine(tmp,Localization.Strings.Kb());File.WriteAllText(file,Localization.Strings.J());appFolder.CopyHere(file,1040);Pump(1500);
}
}
}
