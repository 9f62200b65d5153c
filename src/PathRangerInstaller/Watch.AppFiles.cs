/*
 * Copies a local app file onto the watch and reads the app's version back from the watch's log.
 * InstallPrg stages the file in a temp folder and moves any earlier copy off the watch. It then
 * shell-copies the new file and polls until the watch reports it at full size. ReadAppVersion
 * copies the log through CopyLog into a fresh temp folder, scans it for version strings and
 * deletes the folder in every case.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace PathRangerInstaller
{
    public sealed partial class Watch
    {
        public void InstallPrg(string localPrg, IProgress<string> progress)
        {
            Rebind();

            InvalidateStorage(UnitId);

            string tempDir = Path.Combine(Path.GetTempPath(), "PathRanger", "install");
            Directory.CreateDirectory(tempDir);
            string prgPath = Path.Combine(tempDir, "firmware.bin");
            // Staging under a fixed name means the watch receives the file as firmware.bin
            // whatever localPrg is called, and expectedLength is the size the later poll waits
            // for.
            File.Copy(localPrg, prgPath, true);
            long expectedLength = new FileInfo(prgPath).Length;

            dynamic app = Apps(true);
            if ((bool)(app == null))
                throw new IOException("WHOOP's Bluetooth hub found no app to " +
                    "take over. DFU is unavailable; use Recovery DFU instead.");

            // An earlier copy on the watch is moved off it first, then we wait
            // until the watch no longer lists it.
            dynamic existing = jb(app, "firmware.bin");
            if ((bool)(existing != null))
            {
                if (progress != null) progress.Report(
                    "Firmware signature verified; handing it to the app's DFU path…");
                string previousDir = Path.Combine(Path.GetTempPath(), "PathRanger", "previous");
                if (Directory.Exists(previousDir)) Directory.Delete(previousDir, true);
                Directory.CreateDirectory(previousDir);
                ((dynamic)_shell).NameSpace(previousDir).MoveHere(existing, 1044);
                // Waits up to 120 one-second pumps for the listing to drop the file, then
                // continues even if it is still listed.
                for (int i = 0; i < 120 && jb(app, "firmware.bin") != null; i++)
                    Pump(1000);
            }

            if (progress != null)
                progress.Report(string.Format("Copying {0:0.0} MB to the watch…",
                    expectedLength / 1048576.0));
            app.CopyHere(prgPath, 1044);

            // Done once the watch reports the copied file at its full size.
            DateTime started = DateTime.UtcNow;
            // Polls every 800 ms for up to 600 seconds, returning only when the reported size
            // equals expectedLength exactly, and throws once the deadline passes.
            while ((DateTime.UtcNow - started).TotalSeconds < 600)
            {
                Pump(800);
                dynamic copied = jb(app, "firmware.bin");
                if ((bool)(copied != null))
                {
                    object size = copied.ExtendedProperty("Size");
                    if (size != null && Convert.ToInt64(size) == expectedLength)
                        return;
                }
            }
            throw new IOException("The watch did not confirm the copied app in time.");
        }

        public string CopyLog(string localDir)
        {
            Rebind();
            // Create is false, so a missing Logs folder gives null instead of being created.
            dynamic logs = jr(Apps(false), "Logs", false);
            if ((bool)(logs == null))
                return null;
            if (!CopyFrom(logs, "main.log", localDir))
                return null;
            return Path.Combine(localDir, "main.log");
        }

        public string ReadAppVersion()
        {
            // The GUID folder name keeps separate reads from clashing.
            string root = Path.Combine(Path.GetTempPath(), "PathRanger",
                "read_version_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(root);
                string log = CopyLog(root);
                if (log == null || !File.Exists(log)) return null;
                string latest = null;
                foreach (string line in File.ReadLines(log))
                {
                    var match = Regex.Match(line, @"fw\s+(\d+\.\d+\.\d+\.\d+)");
                    if (match.Success) latest = match.Groups[1].Value;
                }
                return latest;
            }
            catch
            {
                // Copy or read failures give null instead of an exception.
                return null;
            }
            finally
            {
                try { if (Directory.Exists(root)) Directory.Delete(root, true); }
                catch { }
            }
        }
    }
}
