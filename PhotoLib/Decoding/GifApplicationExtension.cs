using System.IO;
using System.Text;

namespace PhotoLib.Decoding
{
    internal class GifApplicationExtension : GifExtension
    {
        /// <summary>
        /// Application identifier and authentication code, such as NETSCAPE2.0.
        /// </summary>
        internal string ApplicationIdentifier { get; private set; }

        internal override GifBlockKind Kind => GifBlockKind.SpecialPurpose;

        internal static GifApplicationExtension ReadApplication(Stream stream)
        {
            // The first byte gives the length of the identifier block; the application's data
            // sub-blocks after it are skipped, not kept.
            int blockSize = GifHelpers.ReadBytes(stream, 1)[0];
            byte[] id = GifHelpers.ReadBytes(stream, blockSize);
            GifHelpers.ReadDataBlocks(stream, true);
            return new GifApplicationExtension { ApplicationIdentifier = Encoding.ASCII.GetString(id) };
        }
    }
}
