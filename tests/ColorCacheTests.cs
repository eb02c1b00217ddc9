/*
 * Checks that EuclideanDistanceColorCache returns the nearest palette index for three probe
 * colours, once in RGB mode and once in Lab mode, with the same four-colour palette. In each mode,
 * Prepare runs before CachePalette.
 */
using System.Drawing;
using Xunit;
using SmartPaletteQuantizer.ColorCaches.Common;
using SmartPaletteQuantizer.ColorCaches.EuclideanDistance;

namespace MosaicWall.Tests
{
    public class ColorCacheTests
    {
        [Fact]
        public void EuclideanDistanceColorCache_FindsNearestInRgbAndLab()
        {
            var palette = new[] { Color.Black, Color.White, Color.FromArgb(200, 0, 0), Color.FromArgb(0, 0, 200) };
            foreach (var model in new[] { ColorModel.RedGreenBlue, ColorModel.LabColorSpace })
            {
                var cache = new EuclideanDistanceColorCache(model);
                cache.Prepare();
                cache.CachePalette(palette);
                int index;
                // In RGB, (230,30,20) is 30²+30²+20² = 2200 from the dark red at index 2, but
                // 230²+30²+20² = 54200 from black.
                cache.GetColorPaletteIndex(Color.FromArgb(230, 30, 20), out index);
                Assert.Equal(2, index);
                cache.GetColorPaletteIndex(Color.FromArgb(240, 240, 250), out index);
                Assert.Equal(1, index);
                cache.GetColorPaletteIndex(Color.FromArgb(20, 10, 170), out index);
                Assert.Equal(3, index);
            }
        }
    }
}
