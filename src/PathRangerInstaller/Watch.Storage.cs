/*
 * Reads free and total storage and the space used by apps for the current UnitId, and caches the
 * figures per unit for sixty seconds in the shared _storage dictionary. When the cached entry is
 * missing or stale, Rebind runs first. Free and total space then come either from a local drive
 * through DriveInfo or from the device's storage object. The non-system app list is then walked to
 * total other apps and pick out this app's own size. A read that fails leaves -1 in its slot, and
 * the cached or fresh figures are always copied into the public properties. Demo builds an
 * unconnected instance with fixed sample figures.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using Localization;

namespace PathRangerInstaller
{
    public sealed partial class Watch
    {
        public void ReadStorage()
        {
            if (UnitId == null) return;
            // _storage is shared between instances and threads, so every read and write of it
            // takes the lock.
            ActivityState state; lock (_storage) _storage.TryGetValue(UnitId, out state);
            // An entry stamped 61 seconds ago is refreshed, while one exactly 60 seconds old is
            // still reused.
            if (state == null || (DateTime.UtcNow - state.Timestamp).TotalSeconds > 60) {
                // If rebinding fails, the method returns without touching the properties, so they
                // keep their earlier values.
                try { Rebind(); } catch { return; }
                // -1 marks each figure as unread, and each later try block overwrites only what it
                // manages to read.
                state = new ActivityState { Timestamp = DateTime.UtcNow, FirstSize = -1, CurrentSize = -1, StableSize = -1, PreviousSize = -1 };
                try {
                    if (_fsRoot != null) {
                        var drive = new DriveInfo(_fsRoot);
                        state.FirstSize = drive.AvailableFreeSpace; state.CurrentSize = drive.TotalSize;
                    } else {
                        var storage = ((dynamic)_root).storage;
                        state.FirstSize = ToLong(storage.get(Strings.jE()));
                        state.CurrentSize = ToLong(storage.get(Strings.je()));
                    }
                } catch { }
                try {
                    var apps = Apps(false);
                    if (apps != null) {
                        long other = 0, me = 0;
                        foreach (var app in apps.toArray()) {
                            bool isSystem = true;
                            // An app whose flag cannot be read counts as a system app and is
                            // skipped.
                            try { isSystem = (bool)app.isSystem; } catch { }
                            if (!isSystem) {
                                string pkg = jG(app);
                                long size = -1;
                                try { size = ToLong(app.get(Strings.jg())); } catch { }
                                // Falls back to codeSize when the first size is missing, zero or
                                // unreadable.
                                if (size <= 0) { try { size = ToLong(app.codeSize); } catch { } }
                                if (string.Equals(pkg, Strings.jC(), StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(pkg, Strings.bY(), StringComparison.OrdinalIgnoreCase))
                                    me = size;
                                else if (pkg.EndsWith("π", StringComparison.OrdinalIgnoreCase)
                                    || !pkg.Contains("<"))
                                    other += Math.Max(0, size);
                            }
                        }
                        // If this app is not in the list, AppBytes becomes 0 rather than -1.
                        state.StableSize = other; state.PreviousSize = me;
                    }
                } catch { }
                // The entry is stored even when reads failed, so failed -1 figures are also reused
                // for a minute.
                lock (_storage) _storage[UnitId] = state;
            }
            StorageFree = state.FirstSize; StorageTotal = state.CurrentSize;
            OtherAppsBytes = state.StableSize; AppBytes = state.PreviousSize;
        }

        /// <summary>
        /// Callers read -1 as unknown, which covers both null and values Convert cannot turn into a
        /// long.
        /// </summary>
        static long ToLong(object v)
        {
            if (v == null) return -1;
            try { return Convert.ToInt64(v); } catch { return -1; }
        }

        public string FileKey => SizeMm == null ? Info?.Key : SizeMm + Strings.Bj();

        public Landmark Info => LandmarkCatalog.FindLandmark(PartNumber);

        public string Model { get; private set; } = "";
        public long StorageFree { get; private set; } = -1;
        public long StorageTotal { get; private set; } = -1;
        public long OtherAppsBytes { get; private set; } = -1;
        public long AppBytes { get; private set; } = -1;

        /// <summary>
        /// Records the thread that created the instance, and Rebind compares against it.
        /// </summary>
        Thread _owner = Thread.CurrentThread;

        Watch(object shell, string device, object root) { _shell = shell; DeviceName = device; _root = root; }

        /// <summary>
        /// Keeps the Windows Forms message loop running for at least ms milliseconds, pumping about
        /// every 30 ms.
        /// </summary>
        static void Pump(int ms)
        {
            var start = DateTime.UtcNow;
            do { Application.DoEvents(); Thread.Sleep(30); } while ((DateTime.UtcNow - start).TotalMilliseconds < ms);
        }

        void Rebind()
        {
            // Rebinding is skipped only on the owning thread with a root already set. Otherwise a
            // fresh instance from Find supplies the shell and root, and the current thread becomes
            // the owner.
            if (_owner == Thread.CurrentThread && _root != null) return;
            var fresh = Find();
            if (fresh == null) throw new IOException(Strings.jI());
            _shell = fresh._shell; _root = fresh._root; _owner = Thread.CurrentThread;
        }

        internal static Watch Demo()
        {
            long appSpace;
            // AppSpace comes from an environment variable parsed as a long, else 16 MiB. The
            // sample storage is 2800 MiB free of 3900 MiB.
            return new Watch(null, Strings.CD(), null) {
                Model = "AYN P0L", SizeMm = "14", PartNumber = "84df4896496346efb8391f36e0ba86b4",
                UnitId = "AYNHSN20HJ3F2U00129", AppSpace = long.TryParse(Environment.GetEnvironmentVariable(Strings.jk()), out appSpace) ? appSpace : 16 * 1024 * 1024,
                StorageFree = 2800L * 1024 * 1024, StorageTotal = 3900L * 1024 * 1024,
                OtherAppsBytes = 6 * 1024 * 1024, AppBytes = 3 * 1024 * 1024
            };
        }

        public static string LastProblem { get; internal set; }
    }
}
