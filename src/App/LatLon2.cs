/*
 * WGS-84 latitude/longitude pair that every conversion reads and returns. ToString writes both
 * values with the invariant culture, so the decimal separator is fixed.
 */
using Localization;
using System;
using System.Globalization;

namespace App
{
    /// <summary>
    /// 经纬度坐标（WGS-84）
    /// </summary>
    public struct LatLon2
    {
        public double Latitude;
        public double Longitude;

        public LatLon2(double latitude, double longitude) { this.Latitude = latitude; this.Longitude = longitude; }

        /// <summary>
        /// Invariant culture keeps the decimal separator the same on every machine.
        /// </summary>
        public override string ToString() => this.Latitude.ToString(Strings.Kr(), CultureInfo.InvariantCulture) + Strings.KS() + this.Longitude.ToString(Strings.Kr(), CultureInfo.InvariantCulture);
    }
}
