/*
 * Seven fixed colours shared as static read-only fields: three amber shades from bright to deep,
 * and four near-black greens.
 */
using System.Drawing;

namespace App
{
    internal static class Palette
    {
        public static readonly Color Amber = Color.FromArgb(255, 176, 0);
        public static readonly Color AmberDeep = Color.FromArgb(42, 26, 0);
        public static readonly Color AmberDim = Color.FromArgb(58, 42, 5);
        public static readonly Color Ink = Color.FromArgb(9, 23, 14);
        public static readonly Color Surface = Color.FromArgb(8, 20, 12);
        public static readonly Color Night = Color.FromArgb(3, 20, 10);
        public static readonly Color Moss = Color.FromArgb(20, 53, 34);
    }
}
