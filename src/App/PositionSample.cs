/*
 * One sample of a loaded route: position, optional elevation and, once GpxTrack2.LoadFile has run,
 * the running distance, ascent and descent in metres held in Speed, Course and Pace.
 */
namespace App
{
    public sealed class PositionSample
    {
        public double Latitude;
        public double Longitude;
        public double? Elevation;
        public double Speed;
        public double Course;
        public double Pace;
    }
}
