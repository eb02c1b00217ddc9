/*
 * Reads and writes a palette index byte at a given offset.
 */
namespace SmartPaletteQuantizer.Helpers.Pixels
{
    public interface IIndexedPixel
    {
        byte GetIndex(int offset);
        void SetIndex(int offset, byte value);
    }
}
