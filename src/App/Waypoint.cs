/*
 * A named point snapped to a loaded route: X and Y hold its latitude and longitude, and Kind the
 * index of the nearest route sample.
 */
namespace App
{
    public sealed class Waypoint
    {
        public double X;
        public double Y;
        public int Kind;
        public string Label;
    }
}
