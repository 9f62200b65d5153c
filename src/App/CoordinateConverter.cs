/*
 * Converts WGS-84 latitude/longitude to and from UTM, MGRS and two oblique Mercator grids, and
 * measures spherical distance, bearing and mils. ToMgrs and ToUtmText pick a zone from longitude,
 * project with ToUtm and then format the result. MGRS parsing runs the other way through FromUtm,
 * after rebuilding the full northing from the latitude band. Both oblique grids share one forward
 * projection driven by a seven-value parameter array, and the inverse is found by Newton iteration
 * around that forward projection. ParseCoordinate tries each text format in a fixed order, and the
 * first parser that returns anything decides the result; only read-only constants are shared.
 */
using Localization;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace App
{
    /// <summary>
    /// 经纬度 / UTM（WGS-84）/ MGRS / 斜轴墨卡托之间的互转。
    /// 所有公开方法均为纯计算，可在界面线程同步调用。
    /// </summary>
    public static class CoordinateConverter
    {
        // ---------- WGS-84 ----------
        private const double SemiMajorAxis = 6378137.0;
        private const double f = 0.0033528106647474805;
        private const double k0 = 0.9996;    // UTM 比例因子
        private const double degToRad = 0.017453292519943295;
        private const string LatitudeBands = "CDEFGHJKLMNPQRSTUVWX";
        private const string RowLetters = "ABCDEFGHJKLMNPQRSTUV";
        private const double Grs80SemiMajorAxis = 6378137.0;
        private const double Grs80Flattening = 0.003352810681182319;
        /// <summary>
        /// Squared first eccentricity used by ToUtm, FromUtm and MeridianArc. The oblique
        /// projection carries its own value inside ObliqueMercator.
        /// </summary>
        private static readonly double e2 = 0.0066943799901413165;
        /// <summary>
        /// All number parsing uses the invariant culture, so a period is the decimal separator
        /// whatever the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Three letter sets indexed by zone % 3, so MGRS column letters repeat every three zones;
        /// ToMgrs and ParseMgrs must index them the same way.
        /// </summary>
        private static readonly string[] ColumnLetters = new string[] { Strings.kG(), Strings.kg(), Strings.kH() };

        // ---------- 基础几何（弧长 / 方位角） ----------

        /// <summary>WGS-84 球面距离（米）</summary>
        public static double Distance(LatLon2 start, LatLon2 end)
        {
            // Haversine on a sphere of radius 6,371 km rather than the ellipsoid: one degree of
            // latitude comes out as 6371000 × π/180 ≈ 111,195 m.
            const double R = 6371e3;
            double dLat = (end.Latitude - start.Latitude) * degToRad, dLon = (end.Longitude - start.Longitude) * degToRad;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(start.Latitude * degToRad) * Math.Cos(end.Latitude * degToRad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Min clamps rounding that can push sqrt(a) slightly above 1 for near-antipodal
            // points, which would otherwise make Asin return NaN.
            return R * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>WGS-84 初始方位角（0–360°，正北为 0）</summary>
        public static double Bearing(LatLon2 start, LatLon2 end)
        {
            // Initial great-circle bearing: y1 and x are the east and north components of the
            // direction of travel at the start point.
            double y1 = Math.Sin((end.Longitude - start.Longitude) * degToRad) * Math.Cos(end.Latitude * degToRad);
            double x = Math.Cos(start.Latitude * degToRad) * Math.Sin(end.Latitude * degToRad) - Math.Sin(start.Latitude * degToRad) * Math.Cos(end.Latitude * degToRad) * Math.Cos((end.Longitude - start.Longitude) * degToRad);
            // Atan2 returns −180..180; adding 360 and taking the remainder maps this to 0..360.
            // Due east along the equator gives atan2(1, 0) = 90°, and −90 becomes 270.
            return ((Math.Atan2(y1, x) / degToRad) + 360) % 360;
        }

        /// <summary>方位角（度）转密位（6400 密位/圆）</summary>
        public static int DegreesToMils(double degrees) => ((int)Math.Round(degrees * 6400 / 360)) % 6400;

        // ---------- MGRS ----------

        /// <summary>经度所属 UTM/UPS 带（60 带，+180° 经度划为 61 带）</summary>
        public static int LongitudeToZone(double latitude, double longitude) => (int)Math.Floor((longitude + 180) / 6) + 1;

        /// <summary>WGS-84 → UTM（TM 投影，南向纬度有偏移），带号由参数指定</summary>
        public static void ToUtm(double latitude, double longitude, int zone, out double easting, out double northing)
        {
            // eaSq is the second eccentricity squared, e²/(1−e²), and appears in the series terms
            // below.
            double eaSq = e2 / (1 - e2);
            double phi = latitude * degToRad;
            // Central meridian of the given zone: (zone − 1) × 6 − 177, so zone 1 is −177° and
            // zone 48 is 105°. The zone is used as passed, so a point outside it is still
            // projected against this meridian.
            double lambda0 = ((zone - 1) * 6 - 177) * degToRad;
            double sinPhi = Math.Sin(phi);
            double cosPhi = Math.Cos(phi);
            double tanPhi = Math.Tan(phi);
            double nu = SemiMajorAxis / Math.Sqrt(1 - e2 * sinPhi * sinPhi);
            double psi2 = tanPhi * tanPhi;
            double l3 = eaSq * cosPhi * cosPhi;
            // A0 is the longitude offset from the central meridian scaled by cos φ; the easting
            // and northing series below are powers of it.
            double A0 = cosPhi * (longitude * degToRad - lambda0);
            // Meridian arc from the equator to φ, which is the northing on the central meridian
            // before scaling by k0.
            double m = MeridianArc(phi);

            // The 500,000 m false easting puts the central meridian at easting 500,000. A point on
            // that meridian has A0 = 0, so every series term vanishes.
            easting = k0 * nu * (A0 + (1 - psi2 + l3) * Math.Pow(A0, 3) / 6
                      + (5 - 18 * psi2 + psi2 * psi2 + 72 * l3 - 58 * eaSq) * Math.Pow(A0, 5) / 120) + 500000.0;
            northing = k0 * (m + nu * tanPhi * (A0 * A0 / 2
                      + (5 - psi2 + 9 * l3 + 4 * l3 * l3) * Math.Pow(A0, 4) / 24
                      + (61 - 58 * psi2 + psi2 * psi2 + 600 * l3 - 330 * eaSq) * Math.Pow(A0, 6) / 720));
            // Southern latitudes get the 10,000,000 m false northing, so northing stays positive;
            // FromUtm removes it only when south is passed as true.
            if (latitude < 0) northing += 10000000.0;
        }

        /// <summary>UTM → WGS-84</summary>
        public static LatLon2 FromUtm(double easting, double northing, int zone, bool south = false)
        {
            double eaSq = e2 / (1 - e2);
            // e1 drives the footpoint-latitude series that inverts the meridian arc.
            double e1 = (1 - Math.Sqrt(1 - e2)) / (1 + Math.Sqrt(1 - e2));
            double x = easting - 500000.0;
            // Removes the southern false northing. The caller must pass south to match how the
            // northing was produced, otherwise the result lands roughly 10,000 km away.
            double y = south ? northing - 10000000.0 : northing;
            // mu is the rectifying latitude: the unscaled northing divided by the same leading arc
            // coefficient that MeridianArc uses.
            double mu = y / k0 / (SemiMajorAxis * (1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256));
            // phil is the footpoint latitude, the latitude on the central meridian whose meridian
            // arc equals y / k0.
            double phil = mu + (3 * e1 / 2 - 27 * Math.Pow(e1, 3) / 32) * Math.Sin(2 * mu)
                + (21 * e1 * e1 / 16 - 55 * Math.Pow(e1, 4) / 32) * Math.Sin(4 * mu)
                + 151 * Math.Pow(e1, 3) / 96 * Math.Sin(6 * mu) + 1097 * Math.Pow(e1, 4) / 512 * Math.Sin(8 * mu);

            double sinPhil = Math.Sin(phil);
            double cosPhil = Math.Cos(phil);
            double tanPhil = Math.Tan(phil);
            double eaCos2Phil = eaSq * cosPhil * cosPhil;
            double tanPhil2 = tanPhil * tanPhil;
            double nu = SemiMajorAxis / Math.Sqrt(1 - e2 * sinPhil * sinPhil);
            double rho = SemiMajorAxis * (1 - e2) / Math.Pow(1 - e2 * sinPhil * sinPhil, 3 / 2.0);
            // D is the easting offset measured in units of the scaled prime-vertical radius; the
            // latitude and longitude corrections below are series in D.
            double D = x / (nu * k0);
            double lat = phil - nu * tanPhil / rho * (D * D / 2
                    - (5 + 3 * tanPhil2 + 10 * eaCos2Phil - 4 * eaCos2Phil * eaCos2Phil - 9 * eaSq) * Math.Pow(D, 4) / 24
                    + (61 + 90 * tanPhil2 + 298 * eaCos2Phil + 45 * tanPhil2 * tanPhil2 - 252 * eaSq - 3 * eaCos2Phil * eaCos2Phil) * Math.Pow(D, 6) / 720);
            double lon = (D - (1 + 2 * tanPhil2 + eaCos2Phil) * Math.Pow(D, 3) / 6
                    + (5 - 2 * eaCos2Phil + 28 * tanPhil2 - 3 * eaCos2Phil * eaCos2Phil + 8 * eaSq + 24 * tanPhil2 * tanPhil2) * Math.Pow(D, 5) / 120) / cosPhil;
            // Adds the zone's central meridian back; no wrapping into −180..180 is applied.
            return new LatLon2(lat / degToRad, ((zone - 1) * 6 - 177) + lon / degToRad);
        }

        /// <summary>子午弧长 M(φ)（WGS-84，TM 投影）</summary>
        private static double MeridianArc(double phi) => SemiMajorAxis * ((1 - e2 / 4 - 3 * e2 * e2 / 64 - 5 * e2 * e2 * e2 / 256) * phi
           - (3 * e2 / 8 + 3 * e2 * e2 / 32 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(2 * phi)
           + (15 * e2 * e2 / 256 + 45 * e2 * e2 * e2 / 1024) * Math.Sin(4 * phi)
           - (35 * e2 * e2 * e2 / 3072) * Math.Sin(6 * phi));

        /// <summary>
        /// Band index is floor((latitude + 80) / 8), clamped to 0..19 and looked up in
        /// Strings.Ks(). For example, 3.1° gives floor(83.1 / 8) = 10, 84° would give 20 and is
        /// clamped to 19, and anything below −80° maps to 0.
        /// </summary>
        private static char LatitudeBand(double latitude) => Strings.Ks()[Math.Max(0, Math.Min(19, (int)Math.Floor((latitude + 80) / 8)))];

        /// <summary>经纬度 → MGRS</summary>
        public static string ToMgrs(LatLon2 point, int precision = 10)
        {
            // Zone comes from longitude alone, floor((lon + 180) / 6) + 1, so 102° gives zone 48.
            int zone = LongitudeToZone(point.Latitude, point.Longitude);
            ToUtm(point.Latitude, point.Longitude, zone, out double easting, out double northing);
            // Counts whole 100 km squares of easting; for example, 345,678 gives column index 3.
            int columnIndex = (int)Math.Floor(easting / 100000.0);
            // Row index repeats every 20 squares, that is every 2,000,000 m of northing; ParseMgrs
            // resolves this repetition with the latitude band.
            int rowIndex = (int)Math.Floor(northing / 100000.0) % 20;
            // The letter set is chosen by zone % 3 and index − 1 is clamped to 0..7, so column
            // index 3 picks the third letter, and eastings outside 100,000..899,999 reuse an edge
            // letter.
            char column = ColumnLetters[zone % 3][Math.Max(0, Math.Min(7, columnIndex - 1))];
            // Even zones shift the row by 5; the double modulo keeps the index in 0..19.
            char row = Strings.KT()[((rowIndex + ((zone % 2 == 0) ? 5 : 0)) % 20 + 20) % 20];
            // precision is the total digit count. 10 gives 5 digits per axis and divisor 1 (1 m);
            // 6 gives 3 digits and divisor 100 (100 m); an odd value is rounded down by the
            // integer division.
            int digits = precision / 2;
            // Above precision 10, 10^(5 − digits) truncates to 0 and the integer divisions below
            // throw DivideByZeroException.
            int divisor = (int)Math.Pow(10.0, 5 - digits);
            // Remainder within the 100 km square, truncated to the requested resolution: 45,678
            // with divisor 100 gives 456, which the format pads to three digits.
            int eastingDigits = (int)Math.Floor(easting % 100000.0) / divisor;
            int northingDigits = (int)Math.Floor(northing % 100000.0) / divisor;
            return string.Format(Strings.Kt(), zone, LatitudeBand(point.Latitude), column, row, eastingDigits.ToString(new string('0', digits)), northingDigits.ToString(new string('0', digits)));
        }

        /// <summary>经纬度 → UTM 格式化文本（带号、纬度带、东距、北距）</summary>
        public static string ToUtmText(LatLon2 point)
        {
            int zone = LongitudeToZone(point.Latitude, point.Longitude);
            ToUtm(point.Latitude, point.Longitude, zone, out double easting, out double northing);
            // Easting and northing are floored to whole metres, so the text truncates rather than
            // rounds.
            return string.Format(Strings.KU(), zone, LatitudeBand(point.Latitude), Math.Floor(easting), Math.Floor(northing));
        }

        /// <summary>经纬度 → 斜轴墨卡托格式化文本，超出适用范围时返回 null</summary>
        public static string ToRsoString(LatLon2 point)
        {
            bool east;
            double[] projected = ProjectOblique(point, out east);
            if (projected == null) return null;
            // The label chosen by east is the same string ParseObliqueGrid compares its prefix
            // against when deciding to skip the western grid.
            return string.Format(Strings.Ku(), east ? Strings.Kv() : Strings.KV(), Math.Floor(projected[0]), Math.Floor(projected[1]));
        }

        /// <summary>经纬度 → 斜轴墨卡托（公开入口）</summary>
        public static double[] ToRso(LatLon2 point, out bool east) => ProjectOblique(point, out east);

        /// <summary>斜轴墨卡托 → 经纬度</summary>
        public static LatLon2? FromRso(double easting, double northing, bool east, LatLon2 seed) => InverseObliqueMercator(easting, northing, east ? EastParams : WestParams, seed);

        // ---------- 斜轴墨卡托 ----------

        private static readonly double[] WestParams = new double[] { 4.0, 102.25, 323.025796466666666666666666665653180252640490854888655715, 323.130102361111111111111111110489735120716596407945953, 0.99984, 804671, 0 };
        /// <summary>
        /// Both arrays follow the layout ObliqueMercator reads: origin latitude, origin longitude,
        /// azimuth and skew angle (all in degrees), scale factor, false easting and false northing.
        /// The two grids differ in origin, angles and false easting (804,671 m west, 0 east).
        /// </summary>
        private static readonly double[] EastParams = new double[] { 4.0, 115.0, 53.315809949999999999999999993903817790114017949853657515, 53.13010236111111111111111110067641617491012814697015385, 0.99984, 0, 0 };

        private static double[] ProjectOblique(LatLon2 point, out bool east)
        {
            // east is assigned before any return, so the out parameter is set on every path,
            // including the null one.
            east = false;
            // Western window with inclusive bounds: latitude 0.5..8, longitude 98..105.5. It is
            // tested first, and the windows cannot overlap because 105.5 < 108.
            if (point.Latitude >= 0.5 && point.Latitude <= 8.0 && point.Longitude >= 98 && point.Longitude <= 105.5) return ObliqueMercator(point.Latitude, point.Longitude, WestParams);
            // Eastern window with inclusive bounds: latitude −1..8.5, longitude 108..120.
            if (point.Latitude >= -1 && point.Latitude <= 8.5 && point.Longitude >= 108 && point.Longitude <= 120) { east = true; return ObliqueMercator(point.Latitude, point.Longitude, EastParams); }
            return null;
        }

        /// <summary>
        /// Isometric term t(φ) of the Hotine oblique Mercator. It equals 1 at the equator, since
        /// both factors are 1 there, and falls as φ grows.
        /// </summary>
        private static double ConformalT(double phi, double e) => Math.Tan(Math.PI / 4 - phi / 2) / Math.Pow((1 - e * Math.Sin(phi)) / (1 + e * Math.Sin(phi)), e / 2);

        private static double[] ObliqueMercator(double latitude, double longitude, double[] parameters)
        {
            double lat0 = parameters[0];
            double lon0 = parameters[1];
            double azimuth = parameters[2];
            double skew = parameters[3];
            double scale = parameters[4];
            double falseEasting = parameters[5];
            double falseNorthing = parameters[6];
            // Uses its own squared eccentricity rather than the e2 field.
            double es = 0.006694380022900787;
            double e = Math.Sqrt(es);
            double phi0 = lat0 * degToRad;
            double sinPhi0 = Math.Sin(phi0);
            double cosPhi0 = Math.Cos(phi0);
            // b, a, t0, d, F, H, G, gamma0 and lambda0 depend only on the parameter array and are
            // rebuilt on every call; the point-dependent part starts at phi.
            double b = Math.Sqrt(1.0 + es * Math.Pow(cosPhi0, 4) / (1.0 - es));
            double a = Grs80SemiMajorAxis * b * scale * Math.Sqrt(1.0 - es) / (1.0 - es * sinPhi0 * sinPhi0);
            double t0 = ConformalT(phi0, e);
            // d is held at 1 or more so that d² − 1 under the square root on the next line is
            // never negative.
            double d = Math.Max(1.0, b * Math.Sqrt(1.0 - es) / (cosPhi0 * Math.Sqrt(1.0 - es * sinPhi0 * sinPhi0)));
            // F takes the sign of the origin latitude's hemisphere; both parameter arrays use
            // origin latitude 4°, so the positive branch applies.
            double F = d + Math.Sqrt(d * d - 1.0) * ((phi0 >= 0.0) ? 1 : (-1));
            double H = F * Math.Pow(t0, b);
            double G = (F - 1.0 / F) / 2.0;
            double gamma0 = Math.Asin(Math.Sin(azimuth * degToRad) / d);
            double lambda0 = lon0 * degToRad - Math.Asin(G * Math.Tan(gamma0)) / b;
            double phi = latitude * degToRad;
            double lambda = longitude * degToRad;
            double t = ConformalT(phi, e);
            double Q = H / Math.Pow(t, b);
            double S = (Q - 1.0 / Q) / 2.0;
            double T = (Q + 1.0 / Q) / 2.0;
            double V = b * (lambda - lambda0);
            double sinV = Math.Sin(V);
            double cosGamma0 = Math.Cos(gamma0);
            double sinGamma0 = Math.Sin(gamma0);
            // U, S, T and V follow the Hotine equations; vOut is the coordinate across the central
            // line and uOut the distance along it.
            double U = ((0.0 - sinV) * cosGamma0 + S * sinGamma0) / T;
            double vOut = a * Math.Log((1.0 - U) / (1.0 + U)) / (2.0 * b);
            double uOut = a * Math.Atan2(S * cosGamma0 + sinV * sinGamma0, Math.Cos(V)) / b;
            // Rotates (v, u) by the skew angle and adds the false origin. Index 0 is easting and
            // index 1 is northing, the order that ToRsoString and the inverse read.
            double radians = skew * degToRad;
            return new double[2]
            {
                vOut * Math.Cos(radians) + uOut * Math.Sin(radians) + falseEasting,
                uOut * Math.Cos(radians) - vOut * Math.Sin(radians) + falseNorthing
            };
        }

        private static LatLon2? InverseObliqueMercator(double easting, double northing, double[] parameters, LatLon2 seed)
        {
            double latitude = seed.Latitude;
            double longitude = seed.Longitude;
            // At most 30 Newton steps. If the tolerance is never met, the last estimate is
            // returned anyway, and the window checks in ParseObliqueGrid then decide whether to
            // accept it.
            for (int i = 0; i < 30; i++)
            {
                double[] current = ObliqueMercator(latitude, longitude, parameters);
                double dE = easting - current[0];
                double dN = northing - current[1];
                // Converged once both residuals are under 1 mm.
                if (Math.Abs(dE) < 0.001 && Math.Abs(dN) < 0.001) return new LatLon2(latitude, longitude);
                // Jacobian by forward differences with a 1e-5° step in each coordinate, costing
                // two extra projections per iteration.
                double[] stepLat = ObliqueMercator(latitude + 1E-05, longitude, parameters);
                double[] stepLon = ObliqueMercator(latitude, longitude + 1E-05, parameters);
                double dEdLat = (stepLat[0] - current[0]) / 1E-05;
                double dEdLon = (stepLon[0] - current[0]) / 1E-05;
                double dNdLat = (stepLat[1] - current[1]) / 1E-05;
                double dNdLon = (stepLon[1] - current[1]) / 1E-05;
                // The 2×2 system is solved by Cramer's rule; a near-zero determinant means the
                // local Jacobian cannot be inverted, so null is returned.
                double det = dEdLat * dNdLon - dEdLon * dNdLat;
                if (Math.Abs(det) < 1E-12) return null;
                latitude += (dNdLon * dE - dEdLon * dN) / det;
                longitude += ((0.0 - dNdLat) * dE + dEdLat * dN) / det;
                // Gives up when the estimate becomes NaN or drifts past 30° of latitude, far
                // outside both grid windows.
                if (double.IsNaN(latitude) || Math.Abs(latitude) > 30.0) return null;
            }
            return new LatLon2(latitude, longitude);
        }

        // ---------- 统一解析入口 ----------

        /// <summary>解析用户输入，自动识别 MGRS / UTM / 斜轴墨卡托 / 度分秒 / 十进制经纬度</summary>
        public static ParseResult ParseCoordinate(string input)
        {
            // Blank input yields null rather than a ParseResult, so callers must handle null
            // separately from an error result.
            if (string.IsNullOrWhiteSpace(input)) return null;
            // Normalizes and upper-cases the text for the grid and decimal parsers; the DMS parser
            // receives the untouched input instead.
            string text = Regex.Replace(input.ToUpperInvariant().Replace(Strings.IH(), Strings.g()).Replace(Strings.KW(), Strings.g()), Strings.CB(), Strings.g()).Trim();
            // Order matters. A parser returns null when its pattern does not match, which lets the
            // next one try, but a ParseResult carrying ErrorMessage ends the chain; only when all
            // five return null does the generic error apply.
            return ParseMgrs(text) ?? ParseUtm(text) ?? ParseObliqueGrid(text) ?? ParseDmsPair(input) ?? ParseDecimal(text) ?? new ParseResult { ErrorMessage = Strings.Kw() };
        }

        private static ParseResult ParseMgrs(string text)
        {
            // Group 1 is the zone, 2 the band letter, 3 and 4 the column and row letters, and 5
            // the digits. An odd digit count returns null, so later parsers can still try the
            // text.
            Match match = Regex.Match(text.Replace(Strings.g(), Strings.J()), Strings.KX());
            if (!match.Success || match.Groups[5].Value.Length % 2 != 0) return null;
            int zone = int.Parse(match.Groups[1].Value);
            int digits = match.Groups[5].Value.Length / 2;
            if (zone < 1 || zone > 60) return new ParseResult
            {
                ErrorMessage = Strings.Kx()
            };
            // Cell size in metres for the digit count: 4 digits per axis gives 10 m, 5 gives 1 m.
            double precision = Math.Pow(10.0, 5 - digits);
            // Column number is the 1-based position in the zone's letter set; IndexOf's −1 becomes
            // 0, which triggers the error.
            int column = ColumnLetters[zone % 3].IndexOf(match.Groups[3].Value[0]) + 1;
            if (column < 1) return new ParseResult
            {
                ErrorMessage = string.Format(Strings.KY(), match.Groups[3].Value, zone)
            };
            // Row letter index minus the even-zone offset, mirroring ToMgrs; it may go negative
            // and is normalized by the double modulo below.
            int row = Strings.KT().IndexOf(match.Groups[4].Value[0]) - ((zone % 2 == 0) ? 5 : 0);
            string digitText = match.Groups[5].Value;
            // Adding half a cell returns the centre of the named square: with 10 m cells, column 3
            // and digits 4567 give 300,000 + 45,670 + 5 = 345,675.
            double easting = column * 100000 + double.Parse(digitText.Substring(0, digits), Invariant) * precision + precision / 2.0;
            // This northing is known only modulo 2,000,000 m until the band lifts it below.
            double northing = (row % 20 + 20) % 20 * 100000 + double.Parse(digitText.Substring(digits), Invariant) * precision + precision / 2.0;
            char band = match.Groups[2].Value[0];
            // Band latitude is the lower edge of the band, index × 8 − 80; for example, index 15
            // gives 40°.
            double bandLatitude = Strings.Ks().IndexOf(band) * 8 - 80;
            // Letters before N are treated as southern hemisphere, which makes FromUtm remove the
            // false northing.
            bool south = band < 'N';
            // Projects the band's lower edge on the zone's central meridian to get the smallest
            // northing the band can hold.
            ToUtm(bandLatitude, (zone - 1) * 6 - 177, zone, out double bandEasting, out double minNorthing);
            if (south && bandLatitude < 0.0) minNorthing = ((!(minNorthing < 0.0)) ? minNorthing : (minNorthing + 1E+07));
            while (northing < minNorthing - 100000.0) northing += 2000000.0;
            return new ParseResult
            {
                Coordinate = FromUtm(easting, northing, zone, south),
                Description = string.Format(Strings.Ky(), digits * 2, precision)
            };
        }

        private static ParseResult ParseUtm(string text)
        {
            // Groups are zone, band letter, easting and northing. Only which side of N the band
            // letter falls decides the hemisphere; the band is not checked against the northing.
            Match match = Regex.Match(text, Strings.KZ());
            if (!match.Success) return null;
            int zone = int.Parse(match.Groups[1].Value);
            if (zone < 1 || zone > 60) return new ParseResult
            {
                ErrorMessage = Strings.Kz()
            };
            bool south = match.Groups[2].Value[0] < 'N';
            return new ParseResult
            {
                Coordinate = FromUtm(double.Parse(match.Groups[3].Value, Invariant), double.Parse(match.Groups[4].Value, Invariant), zone, south),
                Description = Strings.kA() + zone + match.Groups[2].Value
            };
        }

        private static ParseResult ParseObliqueGrid(string text)
        {
            // Group 1 is a prefix that may be empty; groups 2 and 3 are easting and northing.
            Match match = Regex.Match(text, Strings.ka());
            if (!match.Success) return null;
            double easting = double.Parse(match.Groups[2].Value, Invariant);
            double northing = double.Parse(match.Groups[3].Value, Invariant);
            string prefix;
            LatLon2? coordinate;
            // Unless the prefix is the eastern grid's label, the western grid is tried first,
            // seeded at 4°N 102°E.
            if ((prefix = match.Groups[1].Value) != Strings.Kv())
            {
                coordinate = InverseObliqueMercator(easting, northing, WestParams, new LatLon2(4, 102));
                // Accepted only when the solution lies strictly inside the western window; any
                // other outcome falls through to the eastern grid.
                if (coordinate.HasValue && coordinate.Value.Latitude > 0.5 && coordinate.Value.Latitude < 8.0 && coordinate.Value.Longitude > 98 && coordinate.Value.Longitude < 105.5) return new ParseResult
                {
                    Coordinate = coordinate.Value,
                    Description = Strings.kB()
                };
            }
            // The eastern grid is always tried, seeded at 4°N 115°E.
            coordinate = InverseObliqueMercator(easting, northing, EastParams, new LatLon2(4, 115));
            if (coordinate.HasValue && coordinate.Value.Latitude > -1.0 && coordinate.Value.Latitude < 8.5 && coordinate.Value.Longitude > 108 && coordinate.Value.Longitude < 120) return new ParseResult
            {
                Coordinate = coordinate.Value,
                Description = Strings.kb()
            };
            // With no prefix, a failed match returns null so the DMS or decimal parsers can still
            // read the numbers; with a prefix, a grid error is reported.
            if (prefix.Length <= 0) return null;
            return new ParseResult
            {
                ErrorMessage = Strings.kC()
            };
        }

        private static ParseResult ParseDecimal(string text)
        {
            // Groups 1 and 3 are the magnitudes; groups 2 and 4 are hemisphere markers that negate
            // latitude or longitude when they equal the strings compared below.
            Match match = Regex.Match(text, Strings.kc());
            if (!match.Success) return null;
            double latitude = double.Parse(match.Groups[1].Value, Invariant) * ((match.Groups[2].Value == Strings.kD()) ? (-1) : 1);
            double longitude = double.Parse(match.Groups[3].Value, Invariant) * ((match.Groups[4].Value == Strings.kd()) ? (-1) : 1);
            // For example, 95 as a latitude gives an error result; since this is the last parser,
            // that result is returned directly.
            if (Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180) return new ParseResult
            {
                ErrorMessage = Strings.kE()
            };
            return new ParseResult
            {
                Coordinate = new LatLon2(latitude, longitude),
                Description = Strings.ke()
            };
        }

        private static ParseResult ParseDmsPair(string input)
        {
            // Runs on the raw input and requires exactly two matches: the first is read as
            // latitude, the second as longitude, range-checked as in ParseDecimal.
            MatchCollection matches = Regex.Matches(input, Strings.kF());
            if (matches.Count != 2) return null;
            LatLon2 coordinate = new LatLon2(ParseDms(matches[0]), ParseDms(matches[1]));
            if (Math.Abs(coordinate.Latitude) > 90 || Math.Abs(coordinate.Longitude) > 180) return new ParseResult
            {
                ErrorMessage = Strings.kE()
            };
            return new ParseResult
            {
                Coordinate = coordinate,
                Description = Strings.kf()
            };
        }

        /// <summary>
        /// Degrees + minutes/60 + seconds/3600, negated when the first character of group 4 occurs
        /// in Strings.kh(); for example, 3, 30 and 36 give 3 + 0.5 + 0.01 = 3.51.
        /// </summary>
        internal static double ParseDms(Match match) => (double.Parse(match.Groups[1].Value, Invariant) + double.Parse(match.Groups[2].Value, Invariant) / 60 + double.Parse(match.Groups[3].Value, Invariant) / 3600) * ((Strings.kh().IndexOf(match.Groups[4].Value[0]) >= 0) ? (-1) : 1);
    }
}
