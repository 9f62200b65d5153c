/*
 * Watch's jobs on a fresh copy of the stand-in watch (stubs/watch, connected through WATCH_DIR),
 * and the USB probe's diagnosis that Find leaves when it gets no watch.
 */
using System;
using System.IO;
using Localization;
using PathRangerInstaller;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// Tests Watch against a private copy of the stubs/watch template, made fresh for each test,
    /// since xUnit builds a new instance per test. The constructor copies the template under a
    /// unique temp folder and points WATCH_DIR at it, and Watch.Find then connects to that copy.
    /// Dispose clears WATCH_DIR and WATCH_PROBLEM and deletes the folder. The tests cover reading
    /// the device fields, the app check, storage figures, and copying the log on another thread.
    /// They also cover installing a prg, writing a missing log, copying an activity, and what Find
    /// leaves in LastProblem when it finds no watch.
    /// </summary>
    public class WatchTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "watch-tests", Guid.NewGuid().ToString("N"));
        readonly string watchDir, apps, local;

        public WatchTests()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory, template;
            while (!Directory.Exists(template = Path.Combine(root, "stubs", "watch"))) root = Path.GetDirectoryName(root);
            watchDir = Path.Combine(dir, "watch");
            foreach (string f in Directory.GetFiles(template, "*", SearchOption.AllDirectories))
            {
                // The template path is cut off the front, so template/Bl/Activity/a.fit becomes
                // watchDir/Bl/Activity/a.fit.
                string to = watchDir + f.Substring(template.Length);
                // File.Copy does not create folders, so each target folder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            apps = Path.Combine(watchDir, "Bl", "Apps");
            local = Directory.CreateDirectory(Path.Combine(dir, "local")).FullName;
            // WATCH_DIR is set only after the copy is complete, so Find never sees a half-filled
            // folder.
            Environment.SetEnvironmentVariable("WATCH_DIR", watchDir);
        }

        public void Dispose()
        {
            // Environment variables are process-wide, so both are cleared before the folder they
            // point into goes away.
            Environment.SetEnvironmentVariable("WATCH_DIR", null);
            Environment.SetEnvironmentVariable("WATCH_PROBLEM", null);
            Directory.Delete(dir, true);
        }

        static Watch Connected()
        {
            var watch = Watch.Find();
            Assert.NotNull(watch);
            return watch;
        }

        [Fact]
        public void Find_reads_the_device_files()
        {
            var w = Connected();
            Assert.Equal(("watch", "84df4896496346efb8391f36e0ba86b4", "3925181441", "AYN P0L", "14", 524288L),
                (w.DeviceName, w.PartNumber, w.UnitId, w.Model, w.SizeMm, w.AppSpace));
            Assert.Null(Watch.LastProblem);
        }

        [Fact]
        public void CheckApp_finds_the_app_by_name()
        {
            var w = Connected();
            w.CheckApp();
            Assert.True(w.HasApp);
            File.Delete(Path.Combine(apps, "jC"));
            w.CheckApp();
            Assert.False(w.HasApp);
        }

        [Fact]
        public void ReadStorage_splits_this_app_from_the_others()
        {
            var w = Connected();
            // Every test's copy has the same unit id, so storage for that id is invalidated before
            // it is read.
            Watch.InvalidateStorage(w.UnitId);
            w.ReadStorage();
            // These are exact byte counts, so any change to the template's app files changes them.
            Assert.Equal((14L, 25L), (w.AppBytes, w.OtherAppsBytes));
            Assert.InRange(w.StorageFree, 1, w.StorageTotal);
        }

        [Fact]
        public void CopyLog_copies_the_apps_log_from_another_thread()
        {
            var w = Connected();
            // The log is copied on a worker thread and awaited; GetResult rethrows the original
            // exception rather than an AggregateException.
            string log = TaskHelpers.Run(() => w.CopyLog(local)).GetAwaiter().GetResult();   // as the diagnostics mode does
            Assert.Equal(File.ReadAllText(Path.Combine(apps, "Logs", "main.log")), File.ReadAllText(log));
            Assert.Equal("1.4.2.0", w.ReadAppVersion());
        }

        [Fact]
        public void InstallPrg_replaces_an_earlier_copy()
        {
            var w = Connected();
            // A three-byte earlier copy is placed first, so a length of 5000 can only come from
            // the new prg.
            File.WriteAllText(Path.Combine(apps, "firmware.bin"), "old");
            string prg = Path.Combine(local, "app.prg");
            File.WriteAllBytes(prg, new byte[5000]);
            w.InstallPrg(prg, null);
            Assert.Equal(5000, new FileInfo(Path.Combine(apps, "firmware.bin")).Length);
        }

        [Fact]
        public void EnsureLogFile_writes_only_a_missing_log()
        {
            var w = Connected();
            w.EnsureLogFile();
            // The first call creates the log with the default text; the second must leave edited
            // contents alone.
            string log = Path.Combine(apps, "KB", "Kb");
            Assert.Equal(Strings.J(), File.ReadAllText(log));
            File.WriteAllText(log, "kept");
            w.EnsureLogFile();
            Assert.Equal("kept", File.ReadAllText(log));
        }

        [Fact]
        public void CopyActivity_copies_one_file()
        {
            var w = Connected();
            const string name = "2024-05-01-07-30-00.fit";
            Assert.True(w.CopyActivity("Activity", name, local));
            Assert.Equal(File.ReadAllBytes(Path.Combine(watchDir, "Bl", "Activity", name)), File.ReadAllBytes(Path.Combine(local, name)));
            // A name that is not in the activity folder returns false rather than throwing.
            Assert.False(w.CopyActivity("Activity", "missing.fit", local));
        }

        [Fact]
        public void Without_the_files_Find_leaves_the_probes_diagnosis()
        {
            Environment.SetEnvironmentVariable("WATCH_DIR", null);
            Assert.Null(Watch.Find());
            // With no WATCH_DIR, Find returns null and records no problem.
            Assert.Null(Watch.LastProblem);
            Environment.SetEnvironmentVariable("WATCH_DIR", local);   // on USB, but its files are not seen
            // The folder exists but has none of the device files, which leaves a problem message.
            Assert.Null(Watch.Find());
            Assert.Equal(Strings.jQ(), Watch.LastProblem);
            // WATCH_PROBLEM sets the probe's status code; code 43 is described by
            // SecurityProbe.DescribeStatus, while code 22 gets a fixed string.
            Environment.SetEnvironmentVariable("WATCH_PROBLEM", "43");
            Watch.Find();
            Assert.Equal(SecurityProbe.DescribeStatus(43), Watch.LastProblem);
            Environment.SetEnvironmentVariable("WATCH_PROBLEM", "22");
            Watch.Find();
            Assert.Equal(Strings.jp(), Watch.LastProblem);
        }
    }
}
