/*
 * Reports a connected watch's identity, whether it is supported or in beta, whether the app is
 * installed, and how much storage is left for maps. Storage figures are kept in a static cache
 * keyed by unit id.
 */
using System.Reflection;
using Localization;
namespace PathRangerInstaller
{
    public sealed partial class Watch
    {
        object _root;
        string _fsRoot;
        dynamic _shell;

        public string DeviceName { get; private set; }
        public string PartNumber { get; private set; }
        public string UnitId { get; private set; }
        public string SizeMm { get; private set; }
        /// <summary>
        /// A known SizeMm alone makes the watch supported; otherwise Info's Kind must match a fixed
        /// string.
        /// </summary>
        public bool Supported => SizeMm != null || (Info != null && Info.Kind == Strings.hK());
        public bool HasApp { get; private set; }
        internal void HasAppForPreview() => HasApp = true;

        public void CheckApp()
        {
            try
            {
                dynamic apps = Apps(false);
                // True only if Apps(false) is non-null and the method found by name returns
                // non-null. Any exception, including a failed lookup, leaves HasApp false.
                HasApp = apps != null
                         && GetType().GetMethod(Strings.jb(), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                     .Invoke(this, new object[] { apps, Strings.jC() }) != null;
            }
            catch
            {
                HasApp = false;
            }
        }

        /// <summary>
        /// Beta means supported without a known size, and Info does not report itself supported.
        /// </summary>
        public bool Beta => SizeMm == null && Supported && Info?.IsSupported() != true;
        public long AppSpace { get; private set; }
        /// <summary>
        /// For example, AppSpace 500 and OtherAppsBytes 200 give 300. The result is -1 when either
        /// value is unknown.
        /// </summary>
        public long RoomForMap => AppSpace > 0 && OtherAppsBytes >= 0 ? AppSpace - OtherAppsBytes : -1;

        public static void InvalidateStorage(string unitId)
        {
            if (unitId == null) return;
            // The lock guards the static cache that all watches share.
            lock (_storage) _storage.Remove(unitId);
        }
    }
}
