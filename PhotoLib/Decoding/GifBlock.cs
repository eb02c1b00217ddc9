/*
 * Reads the one-byte introducer that starts each top-level GIF block and hands the rest of the
 * stream to the extension, frame or trailer reader that matches it.
 */
using System.Collections.Generic;
using System.IO;

namespace PhotoLib.Decoding
{
    internal abstract class GifBlock
    {
        internal abstract GifBlockKind Kind { get; }
        internal static GifBlock ReadBlock(Stream stream,
            IEnumerable<GifExtension> controlExtensions, bool metadataOnly)
        {
            // ReadByte returns -1 at end of stream, so a negative value means the data stopped
            // before a block began, and that is treated as an error.
            int introducer = stream.ReadByte();
            if (introducer < 0)
                throw GifHelpers.UnexpectedEndOfStreamException();

            switch (introducer)
            {
                case GifExtension.ExtensionIntroducer:
                    return GifExtension.ReadExtension(stream, controlExtensions, metadataOnly);
                case 0x2C:
                    return GifFrame.ReadFrame(stream, controlExtensions, metadataOnly);
                case 0x3B:
                    return GifTrailer.ReadTrailer();
                default:
                    // Any other byte throws, so an unrecognised block is never skipped.
                    throw GifHelpers.UnknownBlockTypeException(introducer);
            }
        }
    }
}
