using System.IO;
using System.Text;

namespace PhotoLib.Decoding
{
    internal class GifCommentExtension : GifExtension
    {
        internal string Text { get; private set; }

        internal override GifBlockKind Kind => GifBlockKind.SpecialPurpose;

        internal static GifCommentExtension ReadComment(Stream stream)
        {
            // All sub-blocks are joined into one text; bytes above 127 do not come through the
            // ASCII decoding unchanged.
            byte[] text = GifHelpers.ReadDataBlocks(stream, false);
            return new GifCommentExtension { Text = Encoding.ASCII.GetString(text) };
        }
    }
}
