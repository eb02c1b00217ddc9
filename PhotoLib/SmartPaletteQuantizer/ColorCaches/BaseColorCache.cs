using System.Collections.Generic;
using System.Drawing;
using SmartPaletteQuantizer.ColorCaches.Common;

namespace SmartPaletteQuantizer.ColorCaches
{
    /// <summary>
    /// Base of the colour caches: keeps the colour model and hands the palette and the lookups on
    /// to the cache itself.
    /// </summary>
    public abstract class BaseColorCache : IColorCache
    {
        public ColorModel ColorModel { get; set; }

        public abstract bool IsColorModelSupported { get; }

        public virtual void Prepare() { }

        public void CachePalette(IList<Color> palette)
        {
            OnCachePalette(palette);
        }

        public void GetColorPaletteIndex(Color color, out int paletteIndex)
        {
            OnGetColorPaletteIndex(color, out paletteIndex);
        }

        protected abstract void OnCachePalette(IList<Color> palette);

        protected abstract void OnGetColorPaletteIndex(Color color, out int paletteIndex);
    }
}
