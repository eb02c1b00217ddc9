/*
 * Contract for building a palette from an image: colours are added with their coordinates, then a
 * palette of a requested size and per-colour indices are read back, with a flag for parallel use.
 */
using System.Collections.Generic;
using System.Drawing;
using SmartPaletteQuantizer.Helpers;
using SmartPaletteQuantizer.PathProviders;

namespace SmartPaletteQuantizer.Quantizers
{
    public interface IColorQuantizer : IPathProvider
    {
        bool AllowParallel { get; }
        void Prepare(ImageBuffer image);
        void AddColor(Color color, int x, int y);
        List<Color> GetPalette(int colorCount);
        int GetPaletteIndex(Color color, int x, int y);
        int GetColorCount();
        void Finish();
    }
}
