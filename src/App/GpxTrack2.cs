/*
 * Reads a route file as XML, turns its coordinate elements into position samples, simplifies them
 * with Douglas-Peucker at a 3 m tolerance and, if still over the cap, resamples them evenly down
 * to MaxPoints. One pass over the kept samples then stores running distance, ascent and descent in
 * each sample's Speed, Course and Pace. Named points within 300 m of the route become markers tied
 * to the nearest sample index. EncodePoints later reads those same per-sample fields back, so it
 * only produces meaningful totals after LoadFile has filled them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace App
{
    /// <summary>
    /// Parses a route file, decimates it to at most <see cref="MaxPoints"/> points,
    /// accumulates distance, ascent and descent per point, snaps named waypoints to
    /// the nearest point and packs the result into a binary blob
    /// (18 bytes/point, base64-encoded).
    ///
    /// Packed binary layout (big-endian, 18 bytes per point):
    ///   [0..3]   int32    — round(lat × 1e6)
    ///   [4..7]   int32    — round(lon × 1e6)
    ///   [8..9]   int16    — round(elevation) clamped ±32767; -32768 = no elevation
    ///   [10..13] int32    — round(cumulative distance) metres
    ///   [14..15] uint16   — min(65535, round(cumulative ascent))
    ///   [16..17] uint16   — min(65535, round(cumulative descent))
    ///
    /// Elevation changes below 3 m are ignored as noise.
    /// </summary>
    public sealed class GpxTrack2
    {
        // ── Constants ─────────────────────────────────────────────────────────
        private const double kEarthRadiusM            = 6_371_000.0;
        private const double kDegToRad                = Math.PI / 180.0;
        public  const int    MaxPoints                 = 1500;

        /// <summary>Metres of elevation change needed before ascent / descent updates.</summary>
        private const double kElevMinChangeM = 3.0;

        // ── Factory ───────────────────────────────────────────────────────────

        public static GpxTrack2 LoadFile(string filePath, out string rawText)
        {
            // The exact file text is handed back through rawText so the caller can keep it
            // alongside the parsed result.
            rawText = File.ReadAllText(filePath);

            XDocument doc = XDocument.Parse(rawText);

            // Matching on LocalName ignores XML namespaces; "LineString" elements are only used
            // when no "coordinates" element exists at all.
            List<XElement> coordsEls = doc.Descendants().Where(e => e.Name.LocalName == "coordinates").ToList();
            if (coordsEls.Count == 0)
                coordsEls = doc.Descendants().Where(e => e.Name.LocalName == "LineString").ToList();

            // Each element yields one sample from its lat and lon attributes plus an optional elev
            // child; samples whose coordinates are missing or unparsable are dropped before the
            // count check.
            List<PositionSample> raw = coordsEls
                .Select(e => new PositionSample
                {
                    Longitude = ParseDouble(e.Attribute("lon")?.Value),
                    Latitude  = ParseDouble(e.Attribute("lat")?.Value),
                    Elevation = ParseElevation(e)
                })
                .Where(p => !double.IsNaN(p.Latitude) && !double.IsNaN(p.Longitude))
                .ToList();

            // At least two samples are needed for any distance to exist.
            if (raw.Count < 2)
                throw new InvalidDataException("Solid Teal: Not enough Coordinates.");

            // The first non-blank name under a LineString, MultiPolygon or coordinates parent
            // wins; otherwise the file name without its extension is used, and either is cut to 24
            // characters.
            var routeName = doc.Descendants()
                .Where(IsNameElement)
                .Select(e => e.Value.Trim())
                .FirstOrDefault(n => n.Length > 0)
                ?? Path.GetFileNameWithoutExtension(filePath);

            var result = new GpxTrack2();
            result.Name = Truncate(routeName, 24);

            // ── Step 1: Douglas-Peucker decimation ───────────────────────────
            List<PositionSample> trimmed = DouglasPeucker(raw, tolerance: 3.0);

            // ── Step 2: hard cap via uniform resampling ───────────────────────
            if (trimmed.Count > MaxPoints)
            {
                // Example: 3000 samples give step 2.0, so indices 0, 2, …, 2996 are taken (1499
                // samples) and the final sample makes exactly 1500.
                double step = (double)trimmed.Count / MaxPoints;
                var resampled = new List<PositionSample>();
                for (int i = 0; i < MaxPoints - 1; i++)
                    resampled.Add(trimmed[(int)(i * step)]);
                resampled.Add(trimmed[trimmed.Count - 1]); // always keep last point
                trimmed = resampled;
            }

            // ── Step 3: cumulative distance, ascent and descent ──────────────
            double totalDist  = 0.0;
            double elevGainM  = 0.0;
            double elevLossM  = 0.0;
            // lastElev is the reference height and only moves when a change is counted, so slow
            // climbs still add up: 100, 101, 102, 103.5 adds nothing until 103.5, which adds 3.5
            // and becomes the new reference.
            double? lastElev  = null;
            PositionSample prev = null;

            foreach (var pt in trimmed)
            {
                // The first sample has no predecessor and so stays at distance 0.
                if (prev != null)
                    totalDist += Haversine(prev.Latitude, prev.Longitude, pt.Latitude, pt.Longitude);

                if (pt.Elevation.HasValue)
                {
                    // HasElevation becomes true if any kept sample carries an elevation, even when
                    // others lack one.
                    result.HasElevation = true;

                    if (lastElev == null)
                    {
                        // Seed reference; no delta to evaluate yet.
                        lastElev = pt.Elevation;
                    }
                    else
                    {
                        double delta = pt.Elevation.Value - lastElev.Value;
                        // Samples without elevation are skipped entirely, so a delta can span
                        // several points.
                        if (delta >= kElevMinChangeM)
                        {
                            elevGainM  += delta;
                            lastElev    = pt.Elevation;
                        }
                        else if (delta <= -kElevMinChangeM)
                        {
                            elevLossM  += (lastElev.Value - pt.Elevation.Value);
                            lastElev    = pt.Elevation;
                        }
                        // else: change smaller than kElevMinChangeM — discard as noise.
                    }
                }

                // These fields hold the totals up to and including this sample, and EncodePoints
                // serialises them as cumulative distance, ascent and descent.
                pt.Speed  = totalDist;
                pt.Course = elevGainM;
                pt.Pace   = elevLossM;
                prev = pt;
            }

            result.Points        = trimmed;
            result.TotalDistance = totalDist;
            result.TotalAscent   = elevGainM;
            result.TotalDescent  = elevLossM;

            // ── Step 4: waypoints → markers ──────────────────────────────────
            ParsedPoint[] allWaypoints = doc.Descendants()
                .Where(e => e.Name.LocalName == "Point")
                .Select(e => new ParsedPoint
                {
                    Lon  = ParseDouble(e.Attribute("lon")?.Value),
                    Lat  = ParseDouble(e.Attribute("lat")?.Value),
                    Name = e.Elements().FirstOrDefault(c => c.Name.LocalName == "name")?.Value.Trim() ?? "Node"
                })
                .Where(p => !double.IsNaN(p.Lon) && !double.IsNaN(p.Lat))
                .ToArray();

            foreach (var wp in allWaypoints)
            {
                // Only accepted markers count toward the limit of 100; waypoints rejected by the
                // distance check do not.
                if (result.Markers.Count >= 100) break;

                int    bestIdx  = -1;
                double bestDist = double.MaxValue;
                // Linear scan over every kept sample; the first sample at the minimum distance
                // wins ties.
                for (int i = 0; i < trimmed.Count; i++)
                {
                    double d = Haversine(trimmed[i].Latitude, trimmed[i].Longitude, wp.Lat, wp.Lon);
                    if (d < bestDist) { bestDist = d; bestIdx = i; }
                }

                // Waypoints farther than 300 m from every sample are discarded; Kind stores the
                // index of the nearest sample.
                if (bestDist <= 300.0)
                {
                    result.Markers.Add(new Waypoint
                    {
                        X     = wp.Lat,
                        Y     = wp.Lon,
                        Kind  = bestIdx,
                        Label = Truncate(wp.Name, 16)
                    });
                }
            }

            // Sorting by sample index puts markers in route order; OrderBy is stable, so markers
            // on the same sample keep file order.
            result.Markers = result.Markers.OrderBy(n => n.Kind).ToList();

            return result;
        }

        // ── State ─────────────────────────────────────────────────────────────
        public double               TotalDistance;
        public double               TotalAscent;
        public double               TotalDescent;
        public bool                 HasElevation;
        public string               Name    = "";
        public List<PositionSample> Points  = new List<PositionSample>();
        public List<Waypoint>       Markers = new List<Waypoint>();

        // Packed wire-format constants
        private const int    kBytesPerPoint    = 18;
        private const int    kInt16EleNone     = -32768;
        private const double kEleMaxClamp      = 32767.0;

        /// <summary>
        /// Serialise the decimated + enriched points into a base64-encoded
        /// binary blob.  18 bytes per point.
        /// </summary>
        public string EncodePoints()
        {
            // Example: 1500 points take 27000 bytes, which base64 turns into 36000 characters.
            byte[] buf = new byte[Points.Count * kBytesPerPoint];

            for (int i = 0; i < Points.Count; i++)
            {
                PositionSample tp = Points[i];
                // Each point occupies a fixed 18-byte slot, so point i starts at byte 18 × i.
                int offset = i * kBytesPerPoint;

                // latE6 + lonE6
                WriteInt32BE(buf, offset + 0,  (int)Math.Round(tp.Latitude * 1_000_000.0));
                WriteInt32BE(buf, offset + 4,  (int)Math.Round(tp.Longitude * 1_000_000.0));

                // elevation, clamped; kInt16EleNone marks a point without elevation
                int ele = tp.Elevation.HasValue
                    ? (int)Math.Max(-kEleMaxClamp, Math.Min(kEleMaxClamp, Math.Round(tp.Elevation.Value)))
                    : kInt16EleNone;
                // The clamp stops at -32767, so a real elevation can never produce the -32768
                // no-elevation marker.
                WriteInt16BE(buf, offset + 8, ele);

                // cumulative distance
                WriteInt32BE(buf, offset + 10, (int)Math.Round(tp.Speed));

                // cumulative ascent / descent
                WriteInt16BE(buf, offset + 14, (int)Math.Min(65535.0, Math.Round(tp.Course)));
                // Values are capped at 65535 before writing the low 16 bits, so they stay correct
                // when read as unsigned instead of wrapping.
                WriteInt16BE(buf, offset + 16, (int)Math.Min(65535.0, Math.Round(tp.Pace)));
            }

            // An empty Points list gives an empty byte array and an empty string.
            return Convert.ToBase64String(buf);
        }

        // ── Haversine distance (metres) ───────────────────────────────────────

        private static double Haversine(double lat1, double lon1, double lat2, double lon2)
        {
            // Degree differences are converted to radians for the haversine formula on a sphere of
            // radius kEarthRadiusM.
            double dLat = (lat2 - lat1) * kDegToRad;
            double dLon = (lon2 - lon1) * kDegToRad;
            double a    = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                          Math.Cos(lat1 * kDegToRad) * Math.Cos(lat2 * kDegToRad) *
                          Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Rounding can push sqrt(a) slightly above 1, so it is capped to keep Asin within its
            // domain.
            return kEarthRadiusM * 2 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }

        // ── Douglas-Peucker simplification ────────────────────────────────────

        private static List<PositionSample> DouglasPeucker(List<PositionSample> pts, double tolerance)
        {
            if (pts.Count < 3)
                return new List<PositionSample>(pts);

            // mPerLat equals kEarthRadiusM × kDegToRad; longitude is scaled by the cosine of the
            // first sample's latitude, a flat projection that treats the whole route as lying at
            // that latitude.
            double mPerLat = 111194.92664455874;
            double mPerLon = mPerLat * Math.Cos(pts[0].Latitude * kDegToRad);
            var keep       = new bool[pts.Count];
            // Both endpoints are always kept, so the simplified route starts and ends where the
            // original does.
            keep[0]        = keep[pts.Count - 1] = true;

            // An explicit stack of index ranges avoids recursion depth on long routes; each range
            // is processed once.
            var stack = new Stack<(int, int)>();
            stack.Push((0, pts.Count - 1));

            while (stack.Count > 0)
            {
                var (s, e) = stack.Pop();
                double ax  = pts[s].Longitude * mPerLon,
                       ay  = pts[s].Latitude * mPerLat,
                       bx  = pts[e].Longitude * mPerLon - ax,
                       by  = pts[e].Latitude * mPerLat - ay,
                       lenSq = bx * bx + by * by,
                       maxD  = -1;
                int    mi    = -1;

                for (int i = s + 1; i < e; i++)
                {
                    double cx = pts[i].Longitude * mPerLon - ax,
                           cy = pts[i].Latitude * mPerLat - ay;
                    // Clamping t to 0..1 measures distance to the segment rather than the infinite
                    // line; when both endpoints coincide, the distance is to the start point.
                    double t  = lenSq > 0 ? Math.Max(0, Math.Min(1, (cx * bx + cy * by) / lenSq)) : 0;
                    double dx = cx - t * bx, dy = cy - t * by;
                    double d  = dx * dx + dy * dy;
                    // d is a squared distance in metres², which avoids a square root per sample.
                    if (d > maxD) { maxD = d; mi = i; }
                }

                // Comparing with the squared tolerance (9 for 3 m) matches the squared d; a range
                // with no interior samples leaves maxD at -1 and is never split.
                if (maxD > tolerance * tolerance)
                {
                    keep[mi] = true;
                    stack.Push((s, mi));
                    stack.Push((mi, e));
                }
            }

            // Filtering by index keeps the surviving samples in their original order.
            return pts.Where((_, i) => keep[i]).ToList();
        }

        // ── XML helpers ───────────────────────────────────────────────────────

        private static bool IsNameElement(XElement element)
        {
            if (element.Name.LocalName != "name") return false;
            // Only names inside these parents count as route names, so names of waypoints
            // elsewhere are not picked up.
            return element.Parent?.Name.LocalName == "LineString"
                || element.Parent?.Name.LocalName == "MultiPolygon"
                || element.Parent?.Name.LocalName == "coordinates";
        }

        private static double ParseDouble(string s)
        {
            // Null, blank or malformed text becomes NaN, which callers use to drop samples and
            // waypoints.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return double.NaN;
            return v;
        }

        private static double? ParseElevation(XElement element)
        {
            XElement elevation = element.Elements().FirstOrDefault(c => c.Name.LocalName == "elev");
            // No elev child, or one without a number, means the sample has no elevation, so it is
            // skipped in the ascent and descent pass.
            if (elevation == null) return null;
            double value = ParseDouble(elevation.Value);
            return double.IsNaN(value) ? (double?)null : value;
        }

        /// <summary>
        /// Truncation counts UTF-16 characters, and strings already within max are returned
        /// unchanged.
        /// </summary>
        private static string Truncate(string s, int max) =>
            s.Length > max ? s.Substring(0, max) : s;

        // ── Binary write helpers ──────────────────────────────────────────────

        /// <summary>Write int32 big-endian to buf[offset..offset+3].</summary>
        private static void WriteInt32BE(byte[] buf, int offset, int value)
        {
            // The most significant byte comes first; negative values keep their two's-complement
            // bits.
            buf[offset]     = (byte)((value >> 24) & 0xFF);
            buf[offset + 1] = (byte)((value >> 16) & 0xFF);
            buf[offset + 2] = (byte)((value >> 8)  & 0xFF);
            buf[offset + 3] = (byte)(value & 0xFF);
        }

        /// <summary>Write the low 16 bits big-endian to buf[offset..offset+1].</summary>
        private static void WriteInt16BE(byte[] buf, int offset, int value)
        {
            // Only the low 16 bits are written, so callers must pass values that already fit.
            buf[offset]     = (byte)((value >> 8) & 0xFF);
            buf[offset + 1] = (byte)(value & 0xFF);
        }

        // ── Inner data types ──────────────────────────────────────────────────

        private sealed class ParsedPoint
        {
            /// <summary>
            /// Holds a named point before it is snapped; Name falls back to "Node" when no name
            /// child exists.
            /// </summary>
            public double Lon  { get; set; }
            public double Lat  { get; set; }
            public string Name { get; set; } = "";
        }
    }
}
