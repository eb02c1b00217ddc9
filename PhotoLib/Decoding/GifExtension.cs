/*
 * Reads the label byte that follows the extension introducer and dispatches to the graphic
 * control, comment, plain text or application extension reader.
 */
using System.Collections.Generic;
using System.IO;

namespace PhotoLib.Decoding
{
    internal abstract class GifExtension : GifBlock
    {
        internal const int ExtensionIntroducer = 0x21;

        internal static GifExtension ReadExtension(Stream stream,
            IEnumerable<GifExtension> controlExtensions, bool metadataOnly)
        {
            // The caller has already consumed the introducer, so this byte is the label; -1 here
            // means the stream ended inside the block.
            int label = stream.ReadByte();
            if (label < 0)
                throw GifHelpers.UnexpectedEndOfStreamException();

            switch (label)
            {
                case 0xF9:
                    return GifGraphicControlExtension.ReadGraphicsControl(stream);
                case 0xFE:
                    return GifCommentExtension.ReadComment(stream);
                case 0x01:
                    // Only the plain-text reader receives the control extensions and the
                    // metadataOnly flag; the other readers take just the stream.
                    return GifPlainTextExtension.ReadPlainText(stream, controlExtensions,
                        metadataOnly);
                case 0xFF:
                    return GifApplicationExtension.ReadApplication(stream);
                // An unknown label throws instead of being skipped.
                default:
                    throw GifHelpers.UnknownExtensionTypeException(label);
            }
        }
    }
}
