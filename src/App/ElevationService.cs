/*
 * Downloads elevation tiles that store height in the colour channels of 256×256 images, decodes
 * them to float grids and keeps up to 160 of them in a shared cache. Positions are mapped to Web
 * Mercator global pixel coordinates, where each tile covers 256 pixels. The async entry points
 * first await EnsureTilesAsync and then read heights through the synchronous GetSample and
 * SampleBilinear, which only look in the cache and return NaN for tiles that are not loaded.
 * RenderTileAsync builds ARGB raster tiles with hillshading and anti-aliased contour bands.
 * GetContoursAsync traces the same contour levels as point chains with marching squares.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Images;

namespace App
{
    public static class ElevationService
    {
        /// <summary>
        /// Colours are 0xAARRGGBB values: Blend reads red from bits 16–23, green from bits 8–15 and
        /// blue from bits 0–7.
        /// </summary>
        public sealed class TerrainStyle
        {
            public string Id;
            public string Name;
            public string Description;
            public uint Background;
            public uint Flags;
            public uint Highlight;
            public uint MinorContour;
            public uint MajorContour;
            /// <summary>
            /// Multiplies the hillshade blend amount. RenderTileAsync scales it by 0.9 for bright
            /// backgrounds or by 2.2 for dark ones, and caps the result at 0.95.
            /// </summary>
            public double ShadeStrength;
            /// <summary>
            /// MapControl draws with Accent1 to Accent9: major and minor vector lines, roads, paths,
            /// tracks, trails, boundaries, grid lines and grid labels.
            /// </summary>
            public uint Accent1;
            public uint Accent2;
            public uint Accent3;
            public uint Accent4;
            public uint Accent5;
            public uint Accent6;
            public uint Accent7;
            public uint Accent8;
            public uint Accent9;
            public uint Accent10;
            /// <summary>
            /// When true, RenderTileAsync turns off shading, leaves the background at alpha zero
            /// and paints contours with WithAlpha instead of blending.
            /// </summary>
            public bool IsRaster;
            public TerrainStyle()
            {
            }
        }

        /// <summary>
        /// Points are in pixel units of the requested tile, from 0 to 256 on each axis, so
        /// neighbouring tiles meet on their shared border.
        /// </summary>
        public sealed class VectorLine
        {
            public FloatPoint[] Points;
            public bool IsMajor;
            public VectorLine()
            {
            }
        }
        /// <summary>
        /// Highest zoom of the source height data. Deeper zooms resample zoom-13 tiles.
        /// </summary>
        public const int MaxZoom = 13;
        /// <summary>
        /// Both fields are guarded by a lock on tileCache. tileOrder records insertion order, which
        /// sets the order of eviction.
        /// </summary>
        private static readonly Dictionary<string, float[]> tileCache;
        private static readonly Queue<string> tileOrder;
        /// <summary>
        /// A per-thread memo of the last tile GetSample found, so repeated samples inside one tile
        /// skip the lock and the string key. Each thread keeps its own copy, so no locking is
        /// needed.
        /// </summary>
        [ThreadStatic]
        private static float[] lastTile;
        /// <summary>
        /// Packs zoom into bits 48 and up, tileX into bits 24–47 and tileY into the low 32 bits,
        /// matching the key built in GetSample.
        /// </summary>
        [ThreadStatic]
        private static long lastTileKey;
        public static readonly TerrainStyle DefaultStyle;
        public static readonly TerrainStyle BrightStyle;
        public static readonly TerrainStyle NightStyle;
        public static readonly TerrainStyle WarmStyle;
        public static readonly TerrainStyle OverlayStyle;
        public static readonly TerrainStyle[] BaseLayers;
        private static string TileKey(int zoom, int x, int y)
        {
            // Cache keys are strings built from zoom, x and y. Callers must pass an x that is
            // already wrapped, or the lookup misses.
            return zoom.ToString() + Localization.Strings.Kj() + x.ToString() + Localization.Strings.Kj() + y.ToString();
        }
        /// <summary>
        /// Only reads the cache and never starts a download. It returns null when the tile is
        /// absent.
        /// </summary>
        public static float[] GetCachedTile(int zoom, int x, int y)
        {
            lock (tileCache)
            {
                float[] tile;
                return tileCache.TryGetValue(TileKey(zoom, x, y), out tile) ? tile : null;
            }
        }
        public static async Task<float[]> LoadTileAsync(int zoom, int x, int y)
        {
            // Rows outside 0..2^zoom−1 do not exist in Mercator, so they return null. Columns wrap
            // instead, because longitude is periodic.
            int tileCount = 1 << zoom;
            if (y < 0 || y >= tileCount)
            {
                return null;
            }
            // Wraps negative columns as well, for example x = −1 at zoom 2 gives (−1 % 4 + 4) % 4
            // = 3.
            x = (x % tileCount + tileCount) % tileCount;
            float[] cached = GetCachedTile(zoom, x, y);
            if (cached != null)
            {
                return cached;
            }
            // Awaits the raw image bytes from FileCache.GetCachedAsync, using two strings
            // formatted from zoom, x and y.
            byte[] data = await FileCache.GetCachedAsync(string.Format(Localization.Strings.Oc(), zoom, x, y), string.Format(Localization.Strings.OD(), zoom, x, y), 365d).ConfigureAwait(false);
            float[] heights = null;
            int width, height;
            // The loop below reads three bytes per pixel, in the order red, green, blue.
            byte[] pixels = PngDecoder.DecodePixels(data, out width, out height);
            // Only a full 256×256 image is decoded. Anything else, including a failed decode,
            // yields a tile filled with NaN.
            if (pixels != null && width == 256 && height == 256)
            {
                heights = new float[65536];
                int k = 0, l = 0;
                while (k < 256 * 256)
                {
                    // Height in metres is red×256 + green + blue/256 − 32768. For example, red
                    // 128, green 100 and blue 128 gives 32768 + 100 + 0.5 − 32768 = 100.5.
                    heights[k] = pixels[l] * 256f + pixels[l + 1] + pixels[l + 2] / 256f - 32768f;
                    ++k;
                    l += 3;
                }
            }
            else
            {
                // A NaN tile is cached like real data, so the same tile is not fetched again until
                // it is evicted.
                heights = new float[65536];

                for (int n = 0; n < 256 * 256; n++)
                {
                    heights[n] = float.NaN;
                }
            }
            lock (tileCache)
            {
                string key = TileKey(zoom, x, y);
                // If a concurrent load stored this key first, the existing array stays in the
                // cache and is not re-queued. This call still returns its own array.
                if (!tileCache.ContainsKey(key))
                {
                    tileCache[key] = heights;
                    tileOrder.Enqueue(key);
                }
                // Evicts first-in, first-out until at most 160 tiles remain, regardless of how
                // recently a tile was read. A thread's lastTile can still point at an evicted
                // array.
                while (tileOrder.Count > 160)
                {
                    tileCache.Remove(tileOrder.Dequeue());
                }
            }
            return heights;
        }
        public static double LongitudeToPixelX(double longitude, int zoom)
        {
            // Longitude maps linearly across a map 256·2^zoom pixels wide. For example, 0° at zoom
            // 0 gives 128.
            return (longitude + 180) / 360 * 256 * (1 << zoom);
        }
        public static double LatitudeToPixelY(double latitude, int zoom)
        {
            double sinLatitude = Math.Sin(latitude * Math.PI / 180);
            // Standard Web Mercator y. The equator maps to half the map height, and latitudes
            // toward the poles grow without bound, so callers must keep latitude inside the
            // projection's range.
            return (0.5 - Math.Log((1 + sinLatitude) / (1 - sinLatitude)) / (4 * Math.PI)) * 256 * (1 << zoom);
        }
        /// <summary>
        /// Inverse of the two functions above. Latitude comes from atan(sinh(n)), written out with
        /// Math.Exp.
        /// </summary>
        public static LatLon2 PixelToLatLon(double x, double y, int zoom)
        {
            double mapSize = 256 * (1 << zoom);
            double longitude = x / mapSize * 360 - 180;
            double n = Math.PI - 2 * Math.PI * y / mapSize;
            return new LatLon2(180 / Math.PI * Math.Atan(0.5 * (Math.Exp(n) - Math.Exp(-n))), longitude);
        }
        public static double MetersPerPixel(double latitude, int zoom)
        {
            // Ground size of one pixel. It shrinks with cos(latitude) and halves with each zoom
            // step, so at 60° it is half the equator value at the same zoom.
            return 156543.03392 * Math.Cos(latitude * Math.PI / 180) / (1 << zoom);
        }
        /// <summary>
        /// x and y are global pixel coordinates at this zoom. The arithmetic shift floors negative
        /// values, so x = −1 falls in tile −1, which is wrapped below, and at pixel column 255.
        /// </summary>
        public static float GetSample(int zoom, int x, int y)
        {
            int tileCount = 1 << zoom;
            int tileX = x >> 8;
            int tileY = y >> 8;
            if (tileY < 0 || tileY >= tileCount)
            {
                return float.NaN;
            }
            tileX = (tileX % tileCount + tileCount) % tileCount;
            // A 64-bit key with the same layout as lastTileKey. It avoids building the string key
            // on the fast path.
            long key = (((long)zoom) << 48) | (((long)tileX) << 24) | ((uint)tileY);
            float[] tile;
            if ((lastTile != null) && (lastTileKey == key))
            {
                tile = lastTile;
            }
            else
            {
                // A miss is not memoised, so lastTile only ever holds a real tile.
                tile = GetCachedTile(zoom, tileX, tileY);
                if (tile != null)
                {
                    lastTile = tile;
                    lastTileKey = key;
                }
            }
            if (tile != null)
            {
                // Row-major index within the tile: the low 8 bits of y select the row and the low
                // 8 bits of x select the column.
                return tile[((y & 0xFF) << 8) | (x & 0xFF)];
            }
            return float.NaN;
        }
        /// <summary>
        /// Interpolates between the four samples around (x, y). Callers subtract 0.5 so that
        /// integer positions sit on pixel centres.
        /// </summary>
        private static float SampleBilinear(int zoom, double x, double y)
        {
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            double fx = (x - x0);
            double fy = (y - y0);
            float h00 = GetSample(zoom, x0, y0);
            float h10 = GetSample(zoom, x0 + 1, y0);
            float h01 = GetSample(zoom, x0, y0 + 1);
            float h11 = GetSample(zoom, x0 + 1, y0 + 1);
            // A missing neighbour falls back to the top-left sample, so a border or an unloaded
            // tile does not poison the result. If h00 itself is NaN, the result is NaN.
            if (float.IsNaN(h10))
            {
                h10 = h00;
            }
            if (float.IsNaN(h01))
            {
                h01 = h00;
            }
            if (float.IsNaN(h11))
            {
                h11 = h00;
            }
            // Standard bilinear weights. For example, fx = fy = 0.5 averages the four corners
            // equally.
            return (float)((h00 * (1 - fx) + h10 * fx) * (1 - fy) + (h01 * (1 - fx) + h11 * fx) * (fy));
        }
        /// <summary>
        /// The bounds are global pixel coordinates at the given zoom. Every overlapping tile that
        /// is not cached is requested, and if all are cached the returned task is already complete.
        /// </summary>
        public static Task EnsureTilesAsync(int zoom, double left, double top, double right, double bottom)
        {
            var tasks = new List<Task>();
            int firstRow = (int)Math.Floor(top / 256);
            int lastRow = (int)Math.Floor(bottom / 256);
            for (int i = firstRow; i <= lastRow; i++)
            {
                int firstColumn = (int)Math.Floor(left / 256);
                int lastColumn = (int)Math.Floor(right / 256);
                for (int j = firstColumn; j <= lastColumn; j++)
                {
                    // The column index is passed unwrapped here, while LoadTileAsync wraps it
                    // before it touches the cache.
                    if (GetCachedTile(zoom, j, i) == null)
                    {
                        tasks.Add(LoadTileAsync(zoom, j, i));
                    }
                }
            }
            return Task.WhenAll(tasks);
        }
        public static async Task<double> GetElevationAsync(LatLon2 position)
        {
            // Point elevations always come from zoom-12 tiles, whatever zoom the map is showing.
            int zoom = 12;
            double x = LongitudeToPixelX(position.Longitude, zoom);
            double y = LatitudeToPixelY(position.Latitude, zoom);
            // Loads a ±1 pixel box so that all four bilinear neighbours are present before the
            // synchronous sample.
            await EnsureTilesAsync(zoom, x - 1, y - 1, x + 1, y + 1).ConfigureAwait(false);
            return SampleBilinear(zoom, x - 0.5, y - 0.5);
        }
        /// <summary>
        /// Metres between contour levels by zoom: 200 up to zoom 11, 100 at 12, 50 at 13 and 20
        /// above 13.
        /// </summary>
        public static int ContourInterval(int zoom)
        {
            if (zoom > 11)
            {
                switch (zoom)
                {
                    case 13: return 50;
                    case 12: return 100;
                }
                return 20;
            }
            return 200;
        }
        /// <summary>
        /// Returns 65536 ARGB pixels stored as ints, or null when no height in the tile area could
        /// be read.
        /// </summary>
        public static async Task<int[]> RenderTileAsync(int zoom, int tileX, int tileY, bool shade, bool contours, TerrainStyle style = null)
        {
            if (style == null)
            {
                style = DefaultStyle;
            }
            if (style.IsRaster)
            {
                shade = false;
            }
            // scale converts output pixels to source pixels. For example, zoom 15 reads zoom-13
            // data with scale 0.25, so one source pixel covers four output pixels.
            int sourceZoom = Math.Min(zoom, MaxZoom);
            double scale = Math.Pow(2.0, sourceZoom - zoom);
            // The box reaches one output pixel beyond each tile edge, matching the 258×258 grid
            // below.
            double left = (tileX * 256 - 1) * scale;
            double top = (tileY * 256 - 1) * scale;
            double right = (tileX * 256 + 257) * scale;
            double bottom = (tileY * 256 + 257) * scale;
            await EnsureTilesAsync(sourceZoom, left - 1, top - 1, right + 1, bottom + 1).ConfigureAwait(false);
            // A 258×258 grid with a one-pixel border, so the central differences at the tile edges
            // can reach their neighbours.
            float[] heights = new float[258 * 258];
            bool hasData = false;
            for (int j = 0; j < 258; j++)
            {
                for (int i = 0; i < 258; i++)
                {
                    // Maps the centre of output pixel i−1 to source pixel space, and the −0.5
                    // turns it into bilinear coordinates. At scale 1 this samples exactly at
                    // source pixel positions.
                    float value = SampleBilinear(sourceZoom, (tileX * 256 + i - 1 + 0.5) * scale - 0.5, (tileY * 256 + j - 1 + 0.5) * scale - 0.5);
                    heights[j * 258 + i] = value;
                    if (!float.IsNaN(value))
                    {
                        hasData = true;
                    }
                }
            }
            if (!hasData)
            {
                return null;
            }
            // One metres-per-pixel value, taken at the tile's centre latitude, is used for the
            // whole tile.
            double metersPerPixel = MetersPerPixel(PixelToLatLon((tileX * 256 + 128), (tileY * 256 + 128), zoom).Latitude, zoom);
            int[] pixels = new int[256 * 256];
            int interval = ContourInterval(zoom);
            // Shade level of flat ground, since slope 0 gives light = cos(zenith). Here (0.707 −
            // 0.35) / 0.65 ≈ 0.549. Pixels below it darken toward black and pixels above it
            // brighten toward Highlight.
            double flatShade = (Math.Cos(Math.PI / 4) - 0.35) / 0.65;
            // Brightness test on the background: the sum of red, green and blue must exceed 384.
            // For DefaultStyle 5 + 10 + 6 = 21 (dark), for BrightStyle 242 + 235 + 217 = 694
            // (bright).
            bool isBright = (((style.Background & 0xFF0000) >> 16) + ((style.Background & 0xFF00) >> 8) + (style.Background & 0xFF)) > (3 * 128);
            // For example, DefaultStyle gives 0.35 × 2.2 = 0.77, BrightStyle 0.25 × 0.9 = 0.225,
            // and NightStyle 0.99, which is capped to 0.95.
            double strength = Math.Min(0.95, style.ShadeStrength * (isBright ? 0.9 : 2.2));
            double azimuth = Math.PI * 7 / 4;
            double zenith = Math.PI / 4;
            // Contour line widths in output pixels grow with zoom. Minor lines reach 0.5 at zoom
            // 14 and are capped at 0.8. Major lines reach 0.9 at zoom 14 and are capped at 1.3.
            double minorWidth = zoom <= 11 ? 0.3 : zoom <= 14 ? 0.3 + (zoom - 11) * 0.2 / 3 : Math.Min(0.8, 0.5 + (zoom - 14) * 0.1);
            double majorWidth = zoom <= 11 ? 0.6 : zoom <= 14 ? 0.6 + (zoom - 11) * 0.1 : Math.Min(1.3, 0.9 + (zoom - 14) * 0.4 / 3);
            for (int j = 0; j < 256; j++)
            {
                for (int i = 0; i < 256; i++)
                {
                    // Offset by one row and one column to skip the border of the height grid.
                    int index = (j + 1) * 258 + i + 1;
                    float elevation = heights[index];
                    uint color = style.IsRaster ? 0x00000000 : style.Background;
                    if (shade && !float.IsNaN(elevation))
                    {
                        // Central differences in metres per metre. A missing neighbour is replaced
                        // by the centre height, which treats that side as flat.
                        double dx = (ValueOr(heights, index + 1, elevation) - ValueOr(heights, index - 1, elevation)) / (2 * metersPerPixel);
                        double dy = (ValueOr(heights, index + 258, elevation) - ValueOr(heights, index - 258, elevation)) / (2 * metersPerPixel);
                        // The slope is exaggerated by a factor of 1.6 to strengthen the relief.
                        double slope = Math.Atan(Math.Sqrt(dx * dx + dy * dy) * 1.6);
                        double aspect = Math.Atan2(dy, -dx);
                        // Lambert lighting from a sun 45° above the horizon, at the azimuth set
                        // above; π/2 − azimuth turns that compass bearing into the angle of aspect.
                        double light = Math.Cos(zenith) * Math.Cos(slope) +
                            Math.Sin(zenith) * Math.Sin(slope) * Math.Cos((Math.PI / 2) - azimuth - aspect);
                        light = Math.Max(0, Math.Min(1, light));
                        // Light up to 0.35 maps to 0, and the rest is stretched to the range 0..1.
                        double shadeLevel = Math.Max(0, Math.Min(1, (light - 0.35) / 0.65));
                        if (shadeLevel < flatShade)
                        {
                            color = Blend(style.Background, 0xFF000000, (flatShade - shadeLevel) / flatShade * strength);
                        }
                        else
                        {
                            color = Blend(style.Background, style.Highlight, (shadeLevel - flatShade) / (1 - flatShade) * strength);
                        }
                    }
                    if (contours && !float.IsNaN(elevation) && interval > 0)
                    {
                        // The same gradient in metres per output pixel, so dividing a height
                        // difference by it gives a distance in pixels.
                        double gx = (ValueOr(heights, index + 1, elevation) - ValueOr(heights, index - 1, elevation)) / 2f;
                        double gy = (ValueOr(heights, index + 258, elevation) - ValueOr(heights, index - 258, elevation)) / 2f;
                        double gradient = Math.Sqrt(gx * gx + gy * gy);
                        // Flat ground has no defined distance to a contour, so it is skipped.
                        if (gradient > 0.0001)
                        {
                            double level = Math.Round(elevation / interval);
                            // Every fifth level is major. The double modulo keeps negative levels
                            // consistent: −5 gives 0 (major) and −3 gives 2 (minor).
                            bool isMajor = (((long)level % 5) + 5) % 5 == 0;
                            double halfWidth = (isMajor ? majorWidth : minorWidth) / 2f;
                            // Estimated pixel distance from the pixel centre to the nearest level.
                            // For example, 30 m off the level with a slope of 60 m per pixel gives
                            // 0.5.
                            double distance = Math.Abs(elevation - level * interval) / gradient;
                            // A box-filter coverage capped at the line width. With a minor line at
                            // zoom 11 (half-width 0.15) and distance 0, coverage = min(0.3, 0.65)
                            // = 0.3.
                            double coverage = Math.Min(Math.Min(1, 2 * halfWidth), Math.Max(0, halfWidth + 0.5 - distance));
                            double alpha = coverage * (isMajor ? 0.95 : 0.85);
                            if (coverage > 0.01)
                            {
                                color = style.IsRaster ? WithAlpha(isMajor ? style.MajorContour : style.MinorContour, alpha) :
                                    Blend(color, isMajor ? style.MajorContour : style.MinorContour, alpha);
                            }
                        }
                    }
                    // Row-major layout, since j<<8 | i equals j×256 + i. The unchecked cast keeps
                    // the ARGB bits unchanged.
                    pixels[(j << 8) | i] = unchecked((int)color);
                }
            }
            return pixels;
        }
        /// <summary>
        /// Returns an empty list when there is no data, never null. Each chain's points come from
        /// edge crossings interpolated along the grid.
        /// </summary>
        public static async Task<List<VectorLine>> GetContoursAsync(int zoom, int tileX, int tileY)
        {
            var grid = new ContourGrid();
            // The same cap as MaxZoom.
            int sourceZoom = Math.Min(zoom, MaxZoom);
            double scale = Math.Pow(2, sourceZoom - zoom);
            // Grid spacing in output pixels, clamped to 1..4. For example, zoom 13 gives step 1
            // and size 257, zoom 14 gives 2 and 129, and zoom 15 or deeper gives 4 and 65.
            grid.Step = Math.Max(1, Math.Min(4, (int)Math.Round(1 / scale)));
            grid.Size = 256 / grid.Step + 1;
            await EnsureTilesAsync(sourceZoom, tileX * 256 * scale - 2, tileY * 256 * scale - 2,
                (tileX * 256 + 257) * scale + 2, (tileY * 256 + 257) * scale + 2).ConfigureAwait(false);
            grid.Values = new float[grid.Size * grid.Size];
            bool hasData = false;
            for (int row = 0; row < grid.Size; row++)
            {
                for (int column = 0; column < grid.Size; column++)
                {
                    // Grid nodes include pixel 256, so the last row and column sit on the next
                    // tile's first row and column, and lines on both sides line up.
                    float value = SampleBilinear(sourceZoom, (tileX * 256 + column * grid.Step) * scale - 0.5, (tileY * 256 + row * grid.Step) * scale - 0.5);
                    grid.Values[row * grid.Size + column] = value;
                    if (!float.IsNaN(value))
                    {
                        hasData = true;
                    }
                }
            }
            var lines = new List<VectorLine>();
            int interval = ContourInterval(zoom);
            if (!hasData || interval <= 0)
            {
                return lines;
            }
            var segmentsByLevel = new Dictionary<long, List<(long, long)>>();
            for (int row = 0; row < grid.Size - 1; row++)
            {
                for (int column = 0; column < grid.Size - 1; column++)
                {
                    // Marching squares over each cell. A cell with any NaN corner produces no
                    // segments, so lines break at missing data.
                    float topLeft = grid.Values[row * grid.Size + column], topRight = grid.Values[row * grid.Size + (column + 1)],
                        bottomRight = grid.Values[(row + 1) * grid.Size + (column + 1)], bottomLeft = grid.Values[(row + 1) * grid.Size + column];
                    if (float.IsNaN(topLeft) || float.IsNaN(topRight) || float.IsNaN(bottomRight) || float.IsNaN(bottomLeft))
                    {
                        continue;
                    }

                    float min = Math.Min(Math.Min(topLeft, topRight), Math.Min(bottomRight, bottomLeft));
                    float max = Math.Max(Math.Max(topLeft, topRight), Math.Max(bottomRight, bottomLeft));
                    // Edge ids: twice the node index for the horizontal edge to the right of a
                    // node, plus one for the vertical edge below it. Neighbouring cells therefore
                    // give their shared edge the same id, and that is how segments join into
                    // chains.
                    long topEdge = ((long)row * grid.Size + column) * 2, leftEdge = topEdge + 1,
                        rightEdge = ((long)row * grid.Size + (column + 1)) * 2 + 1, bottomEdge = ((long)(row + 1) * grid.Size + column) * 2;
                    // Visits every multiple of the interval from ceil(min/interval) up to max. For
                    // example, corners between 130 and 260 with interval 100 give steps 2 only.
                    for (long step = (long)Math.Ceiling(min / interval); step * interval <= max; step++)
                    {
                        float level = step * interval;
                        // Bits are 8 top-left, 4 top-right, 2 bottom-right and 1 bottom-left, each
                        // set when the corner is at or above the level.
                        int mask = (topLeft >= level ? 8 : 0) | (topRight >= level ? 4 : 0) | (bottomRight >= level ? 2 : 0) | (bottomLeft >= level ? 1 : 0);

                        // All corners on one side means the level does not cross this cell. This
                        // includes a flat cell lying exactly on the level.
                        if (mask == 0 || mask == 0xF)
                        {
                            continue;
                        }

                        if (!segmentsByLevel.TryGetValue(step, out var segments))
                        {
                            segmentsByLevel[step] = segments = new List<(long, long)>();
                        }

                        // The mean of the four corners settles the two saddle cases, 5 and 10,
                        // which otherwise could be joined either way.
                        bool centerAbove = (topLeft + topRight + bottomRight + bottomLeft) / 4f >= level;
                        switch (mask)
                        {
                            case 1:
                            case 14:
                            {
                                segments.Add((leftEdge, bottomEdge));
                                break;
                            }
                            case 2:
                            case 13:
                            {
                                segments.Add((bottomEdge, rightEdge));
                                break;
                            }
                            case 3:
                            case 12:
                            {
                                segments.Add((leftEdge, rightEdge));
                                break;
                            }
                            case 4:
                            case 11:
                            {
                                segments.Add((topEdge, rightEdge));
                                break;
                            }
                            case 5:
                            {
                                if (centerAbove)
                                {
                                    segments.Add((leftEdge, topEdge));
                                    segments.Add((bottomEdge, rightEdge));
                                }
                                else
                                {
                                    segments.Add((topEdge, rightEdge));
                                    segments.Add((leftEdge, bottomEdge));
                                }
                                break;
                            }
                            case 6:
                            case 9:
                            {
                                segments.Add((topEdge, bottomEdge));
                                break;
                            }
                            case 7:
                            case 8:
                            {
                                segments.Add((leftEdge, topEdge));
                                break;
                            }
                            case 10:
                            {
                                if (centerAbove)
                                {
                                    segments.Add((topEdge, rightEdge));
                                    segments.Add((leftEdge, bottomEdge));
                                }
                                else
                                {
                                    segments.Add((leftEdge, topEdge));
                                    segments.Add((bottomEdge, rightEdge));
                                }
                                break;
                            }
                        }
                    }
                }
            }
            // Chains are built per level, so segments of different heights never join.
            foreach (var entry in segmentsByLevel)
            {
                long levelValue = entry.Key * interval;
                bool isMajor = ((entry.Key % 5) + 5) % 5 == 0;
                var segments = entry.Value;
                // Maps each edge id to the segments that touch it. Interior edges normally have
                // two, and edges on the grid border have one.
                var segmentsByEdge = new Dictionary<long, List<int>>();
                for (int i = 0; i < segments.Count; i++)
                {
                    foreach (long edge in new[] { segments[i].Item1, segments[i].Item2 })
                    {
                        if (!segmentsByEdge.TryGetValue(edge, out var indices))
                        {
                            segmentsByEdge[edge] = indices = new List<int>(2);
                        }

                        indices.Add(i);
                    }
                }
                var used = new bool[segments.Count];
                for (int start = 0; start < segments.Count; start++)
                {
                    if (used[start])
                    {
                        continue;
                    }
                    used[start] = true;
                    var chain = new LinkedList<long>();
                    chain.AddLast(segments[start].Item1);
                    chain.AddLast(segments[start].Item2);
                    // Direction 0 extends the chain from its last point and direction 1 from its
                    // first. An open line grows both ways from its starting segment.
                    for (int direction = 0; direction < 2; direction++)
                    {
                        while (true)
                        {
                            long end = direction == 0 ? chain.Last.Value : chain.First.Value;
                            int next = -1;
                            // The first unused segment on the end edge is taken. When a closed
                            // loop returns to its start, every candidate is used and the walk
                            // stops, so the loop's first point appears again at its end.
                            foreach (int candidate in segmentsByEdge[end])
                            {
                                if (used[candidate])
                                {
                                    continue;
                                }
                                next = candidate;
                                break;
                            }
                            if (next < 0)
                            {
                                break;
                            }
                            used[next] = true;
                            // The segment's far edge becomes the new end, whichever way round the
                            // segment was stored.
                            long other = segments[next].Item1 == end ? segments[next].Item2 : segments[next].Item1;

                            if (direction == 0)
                            {
                                chain.AddLast(other);
                            }
                            else
                            {
                                chain.AddFirst(other);
                            }
                        }
                    }
                    var points = new FloatPoint[chain.Count];
                    int count = 0;
                    // The level is passed by reference into EdgePoint along with the grid.
                    var level = new ContourLevel();
                    level.Level = levelValue;
                    foreach (long edge in chain)
                    {
                        points[count++] = EdgePoint(edge, ref grid, ref level);
                    }
                    lines.Add(new VectorLine { Points = points, IsMajor = isMajor });
                }
            }
            return lines;
        }
        private struct ContourGrid
        {
            public int Size;
            public float[] Values;
            public int Step;
        }
        private static float ValueOr(float[] values, int index, float fallback)
        {
            float value = values[index];
            if (!float.IsNaN(value))
            {
                return value;
            }
            return fallback;
        }

        private struct ContourLevel
        {
            public float Level;
        }
        /// <summary>
        /// Decodes an edge id back into its two grid nodes and places the crossing point by linear
        /// interpolation, scaled by Step to output pixels.
        /// </summary>
        private static FloatPoint EdgePoint(long edge, ref ContourGrid grid, ref ContourLevel level)
        {
            long cell = edge >> 1;
            int x0 = (int)(cell % grid.Size);
            int y0 = (int)(cell / grid.Size);
            // Even ids run right along x and odd ids run down along y, matching the encoding in
            // GetContoursAsync.
            int x1 = x0 + ((edge & 1) == 0 ? 1 : 0);
            int y1 = y0 + ((edge & 1) != 0 ? 1 : 0);
            float h0 = grid.Values[y0 * grid.Size + x0];
            float h1 = grid.Values[y1 * grid.Size + x1];
            // For example, h0 = 90, h1 = 110 and level 100 give t = 0.5. Nearly equal ends use the
            // midpoint, avoiding division by almost zero, and t is clamped to the edge.
            float t = Math.Abs(h1 - h0) < 0.000001 ? 0.5f : Math.Max(0, Math.Min(1, (level.Level - h0) / (h1 - h0)));
            return new FloatPoint((x0 + (x1 - x0) * t) * grid.Step, (y0 + (y1 - y0) * t) * grid.Step);
        }
        public static uint WithAlpha(uint color, double alpha)
        {
            // Replaces the alpha byte with the clamped alpha scaled to 255 and truncated. For
            // example, 0.85 gives 216 (0xD8).
            return (uint)(Math.Max(0, Math.Min(1, alpha)) * 0xFF) << 24 | (color & 0x00FFFFFF);
        }
        /// <summary>
        /// Mixes red, green and blue linearly and always returns full alpha, ignoring the input
        /// alphas. For example, black and white at 0.5 give 127 in each channel (0xFF7F7F7F),
        /// because of truncation.
        /// </summary>
        public static uint Blend(uint from, uint to, double amount)
        {
            uint r = (uint)(((from & 0x00FF0000) >> 16) * (1 - amount) + ((to & 0x00FF0000) >> 16) * amount);
            uint g = (uint)(((from & 0x0000FF00) >> 8) * (1 - amount) + ((to & 0x0000FF00) >> 8) * amount);
            uint b = (uint)(((from & 0x000000FF)) * (1 - amount) + ((to & 0x000000FF)) * amount);
            return 0xFFu << 24 | (r << 16) | (g << 8) | b;
        }
        static ElevationService()
        {
            // The cache containers are created here before any method can use them.
            tileCache = new Dictionary<string, float[]>();
            tileOrder = new Queue<string>();
            DefaultStyle = new TerrainStyle
            {
                Id = Localization.Strings.KK(),
                Name = Localization.Strings.Kk(),
                Description = Localization.Strings.KL(),
                Background = 0xFF050A06,
                Highlight = 0xFF2C3D30,
                MinorContour = 0xFF6A4422,
                MajorContour = 0xFFC8823C,
                ShadeStrength = 0.35,
                Accent1 = 0xFFFFFFFF,
                Accent2 = 0xFFE0E0E0,
                Accent3 = 0xFF9A9A9A,
                Accent4 = 0xFFBDB39A,
                Accent5 = 0xFFE0C48A,
                Accent6 = 0xFF3A9A52,
                Accent7 = 0xFF5FD27E,
                Accent8 = 0xFF00E5FF,
                Accent9 = 0xFFE8D8B0,
                Accent10 = 0xFF000000
            };
            BrightStyle = new TerrainStyle
            {
                Id = Localization.Strings.Kl(),
                Name = Localization.Strings.KM(),
                Description = Localization.Strings.Km(),
                Background = 0xFFF2EBD9,
                Highlight = 0xFFFFFFFF,
                MinorContour = 0xFFC09060,
                MajorContour = 0xFF7A4A1E,
                ShadeStrength = 0.25,
                Accent1 = 0xFF000000,
                Accent2 = 0xFF303030,
                Accent3 = 0xFF606060,
                Accent4 = 0xFF303030,
                Accent5 = 0xFF7A3B10,
                Accent6 = 0xFF2A6FB0,
                Accent7 = 0xFF2A6FB0,
                Accent8 = 0xFFC000C0,
                Accent9 = 0xFF000000,
                Accent10 = 0xFFF2EBD9
            };
            NightStyle = new TerrainStyle
            {
                Id = Localization.Strings.KN(),
                Name = Localization.Strings.Kn(),
                Description = Localization.Strings.KO(),
                Background = 0xFF020A03,
                Highlight = 0xFF1F4A2A,
                MinorContour = 0xFF1F7A3A,
                MajorContour = 0xFF5CFF8F,
                ShadeStrength = 0.45,
                Accent1 = 0xFFC8FFD6,
                Accent2 = 0xFF8CF0AA,
                Accent3 = 0xFF3FA060,
                Accent4 = 0xFF8CF0AA,
                Accent5 = 0xFFB8FFCC,
                Accent6 = 0xFF2FBF5A,
                Accent7 = 0xFF7DFFA4,
                Accent8 = 0xFF00E5FF,
                Accent9 = 0xFFB8FFCC,
                Accent10 = 0xFF000000
            };
            WarmStyle = new TerrainStyle
            {
                Id = Localization.Strings.Ko(),
                Name = Localization.Strings.KP(),
                Description = Localization.Strings.Kp(),
                Background = 0xFF3A3D22,
                Highlight = 0xFF5A5E3A,
                MinorContour = 0xFF6E5A2E,
                MajorContour = 0xFFD9A441,
                ShadeStrength = 0.4,
                Accent1 = 0xFFF0E6C8,
                Accent2 = 0xFFD8CCA8,
                Accent3 = 0xFFA89F80,
                Accent4 = 0xFFE0D4AE,
                Accent5 = 0xFFFFCF6A,
                Accent6 = 0xFFE8D9A0,
                Accent7 = 0xFFFFCF6A,
                Accent8 = 0xFF00E5FF,
                Accent9 = 0xFFF2E6C4,
                Accent10 = 0xFF22240F
            };
            OverlayStyle = new TerrainStyle
            {
                Id = Localization.Strings.KQ(),
                Name = Localization.Strings.Kq(),
                Description = Localization.Strings.KR(),
                IsRaster = true,
                Background = 0xFF0A120C,
                Highlight = 0x00000000,
                MinorContour = 0xFF8A5A2A,
                MajorContour = 0xFFE0963F,
                ShadeStrength = 0,
                Accent1 = 0xFFFFFFFF,
                Accent2 = 0xFFEDEDED,
                Accent3 = 0xFFCFCFCF,
                Accent4 = 0xFFE0D4AE,
                Accent5 = 0xFFFFCF6A,
                Accent6 = 0xFF7DFFA4,
                Accent7 = 0xFFC8FFD6,
                Accent8 = 0xFF00E5FF,
                Accent9 = 0xFFFFFFFF,
                Accent10 = 0xFF000000
            };
            // The order of this array is the order of the styles exposed to callers.
            BaseLayers = new[] { DefaultStyle, BrightStyle, NightStyle, WarmStyle, OverlayStyle };
        }
    }
}
