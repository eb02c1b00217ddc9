/*
 * Caches a palette so that colours can be mapped to a palette index, returned through an out
 * parameter.
 */
using System.Collections.Generic;
using System.Drawing;

namespace SmartPaletteQuantizer.ColorCaches
{
    public interface IColorCache
    {
        void Prepare();
        void CachePalette(IList<Color> palette);
        void GetColorPaletteIndex(Color color, out int paletteIndex);
    }
}
