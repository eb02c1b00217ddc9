using System.Collections.Generic;
using System.IO;

namespace PhotoLib.Decoding
{
    /// <summary>
    /// Image descriptor, optional local colour table and LZW image data of one frame.
    /// </summary>
    internal class GifFrame : GifBlock
    {
        /// <summary>
        /// LZW-compressed image data; null when read with metadataOnly.
        /// </summary>
        internal byte[] ImageData { get; private set; }

        internal override GifBlockKind Kind => GifBlockKind.GraphicRendering;

        internal static GifFrame ReadFrame(Stream stream, IEnumerable<GifExtension> controlExtensions,
            bool metadataOnly)
        {
            byte[] descriptor = GifHelpers.ReadBytes(stream, 9);	// left, top, width, height, packed
            int packed = descriptor[8];
            if ((packed & 0x80) != 0)
                GifHelpers.ReadBytes(stream, 3 << ((packed & 7) + 1));	// local colour table
            GifHelpers.ReadBytes(stream, 1);						// LZW minimum code size
            return new GifFrame { ImageData = GifHelpers.ReadDataBlocks(stream, metadataOnly) };
        }
    }
}
