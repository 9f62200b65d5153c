using Localization;
using System.Collections.Generic;

namespace App.Images
{
    /// <summary>地图图层，包含折线与标记点</summary>
    public sealed class MapLayer
    {
        public string Name;
        public string Description;
        public uint Opacity;
        public List<Polyline> Polylines = new List<Polyline>();
        public List<MapMarker> Markers = new List<MapMarker>();
        public string Copyright = Strings.J();
        public bool IsEnabled;
        public bool IsEditable;
        public bool IsLocked;
    }
}
