/*
 * The watch models the program knows, by part number: each gives the key its map files are named
 * by, its kind, the name shown for it and whether it is fully supported (a supported kind that is
 * not is shown as beta). BuildStatusMessage gives the two parts of the unsupported-model caption.
 */
using System.Collections.Generic;
using Localization;

namespace App
{
    public sealed class Landmark
    {
        public readonly string Key, Kind, DisplayName;
        readonly bool supported;

        public Landmark(string key, string kind, string displayName, bool supported)
        {
            Key = key; Kind = kind; DisplayName = displayName; this.supported = supported;
        }

        public bool IsSupported() => supported;
    }

    internal static class LandmarkCatalog
    {
        static readonly Dictionary<string, Landmark> Landmarks = new Dictionary<string, Landmark>
        {
            ["84df4896496346efb8391f36e0ba86b4"] = new Landmark("14" + Strings.Bj(), Strings.hK(), "AYN P0L", true),
        };

        public static Landmark FindLandmark(string partNumber)
        {
            Landmark info = null;
            if (partNumber != null) Landmarks.TryGetValue(partNumber, out info);
            return info;
        }

        public static (string, string) BuildStatusMessage(Landmark info, string deviceName, string partNumber) =>
            (deviceName + " is not supported",
             info == null ? "its part number " + partNumber + " is unknown" : info.DisplayName + " is not a supported kind of device");
    }
}
