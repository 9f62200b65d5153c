/*
 * Screen sizes by product code. Watch takes a touch-screen watch's size from code 10502 and a
 * button-controlled watch's from code 10101.
 */
using System.Collections.Generic;

namespace PathRangerInstaller
{
    internal static class Products
    {
        internal sealed class Product { public string SizeMm; }

        public static readonly IDictionary<int, Product> Map = new Dictionary<int, Product>
        {
            [10101] = new Product { SizeMm = "12" },
            [10502] = new Product { SizeMm = "14" },
        };
    }
}
