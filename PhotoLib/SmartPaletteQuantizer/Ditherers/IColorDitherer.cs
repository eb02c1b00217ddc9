/*
 * Contract for a ditherer that is prepared with a quantizer, colour count and source and target
 * buffers, processes pixel pairs, then finishes.
 */
using SmartPaletteQuantizer.Helpers;
using SmartPaletteQuantizer.PathProviders;
using SmartPaletteQuantizer.Quantizers;

namespace SmartPaletteQuantizer.Ditherers
{
    public interface IColorDitherer : IPathProvider
    {
        bool IsInplace { get; }
        void Prepare(IColorQuantizer quantizer, int colorCount, ImageBuffer sourceBuffer, ImageBuffer targetBuffer);
        bool ProcessPixel(Pixel sourcePixel, Pixel targetPixel);
        void Finish();
    }
}
