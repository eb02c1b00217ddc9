using System.Collections.Generic;
using System.IO;

namespace PhotoLib.Decoding
{
    internal class GifPlainTextExtension : GifExtension
    {
        internal override GifBlockKind Kind => GifBlockKind.GraphicRendering;

        internal static GifPlainTextExtension ReadPlainText(Stream stream,
            IEnumerable<GifExtension> controlExtensions, bool metadataOnly)
        {
            // The header length comes from the stream; the grid fields and the text sub-blocks are
            // then skipped, and nothing is kept.
            int blockSize = GifHelpers.ReadBytes(stream, 1)[0];
            GifHelpers.ReadBytes(stream, blockSize);		// text grid position, size, cell and colours
            GifHelpers.ReadDataBlocks(stream, true);		// the text
            return new GifPlainTextExtension();
        }
    }
}
