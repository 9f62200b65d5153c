/*
 * Holds one parse outcome: either a coordinate with a description of the recognised format, or an
 * error message set in their place.
 */
namespace App
{
    /// <summary>
    /// 坐标输入解析结果：解析得到的坐标与说明，或错误信息
    /// </summary>
    public sealed class ParseResult
    {
        public string ErrorMessage;
        public bool HasError() => this.ErrorMessage != null;

        /// <summary>解析得到的 WGS-84 经纬度</summary>
        public LatLon2 Coordinate;
        /// <summary>所识别输入格式的说明</summary>
        public string Description;
    }
}
