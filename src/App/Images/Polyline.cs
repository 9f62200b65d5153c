/*
 * Plain data for a line through LatLon2 points. Points starts null, while a width of 4 and a
 * closed shape are the defaults.
 */
using System.Collections.Generic;

namespace App.Images
{
    /// <summary>
    /// 折线（可闭合），由点列、颜色与线宽组成。
    /// </summary>
    public sealed class Polyline
    {
        public float StrokeWidth = 4f;
        public List<LatLon2> Points;
        public uint StrokeColor;
        public bool IsClosed = true;
        public float[] Widths;
        public string Name;
    }
}
