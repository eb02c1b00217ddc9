using System.IO;

namespace PhotoLib.Decoding
{
    internal class GifGraphicControlExtension : GifExtension
    {
        /// <summary>
        /// Frame delay in hundredths of a second.
        /// </summary>
        internal int Delay { get; private set; }

        internal override GifBlockKind Kind => GifBlockKind.Control;

        internal static GifGraphicControlExtension ReadGraphicsControl(Stream stream)
        {
            int blockSize = GifHelpers.ReadBytes(stream, 1)[0];
            byte[] bytes = GifHelpers.ReadBytes(stream, blockSize);	// packed, delay, transparent index
            GifHelpers.ReadDataBlocks(stream, true);
            // The delay sits in bytes 1 and 2, after the packed byte, low byte first; a block
            // shorter than 3 bytes throws here.
            return new GifGraphicControlExtension { Delay = GifHelpers.ReadUInt16(bytes, 1) };
        }
    }
}
