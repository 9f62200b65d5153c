/*
 * Plain data for one map marker: position, kind, label, visibility, an arbitrary tag and a colour
 * held as an unsigned integer.
 */
using PathRangerInstaller.Field;

namespace App.Images
{
    /// <summary>
    /// 独立标记点。
    /// </summary>
    public sealed class MapMarker
    {
        public LatLon2 Location;
        public MarkerKind Kind;
        public string Label;
        public bool IsVisible;
        public object Tag;
        public uint Color;
    }
}
