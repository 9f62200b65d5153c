/*
 * Plain mutable pair of single-precision values, one horizontal and one vertical.
 */
namespace App
{
    /// <summary>2D 向量</summary>
    public struct FloatPoint
    {
        public float Horizontal;
        public float Vertical;

        public FloatPoint(float horizontal, float vertical) { this.Horizontal = horizontal; this.Vertical = vertical; }
    }
}
