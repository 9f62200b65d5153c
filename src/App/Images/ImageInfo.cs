/*
 * One way of a trail data cell as TileSegments parses it: its id, class and points, and the
 * bounding box the segment queries filter on.
 */
namespace App.Images
{
    public sealed class ImageInfo
    {
        /// <summary>
        /// Way id; a way listed in several cells is kept once.
        /// </summary>
        public int Channels;
        /// <summary>
        /// Way class 0..4, the kind MapControl styles it by and RouteGraph weighs it by.
        /// </summary>
        public byte ColorType;
        /// <summary>
        /// Longitudes and latitudes of the points, in order.
        /// </summary>
        public double[] Values, Weights;
        /// <summary>
        /// Lowest and highest longitude, lowest and highest latitude.
        /// </summary>
        public double Minimum, Mean, Maximum, Scale;

        /// <summary>
        /// Class 4, the dotted boundary kind, follows the labels switch; the others follow beacons.
        /// </summary>
        public bool HasAlpha() => ColorType == 4;
    }
}
