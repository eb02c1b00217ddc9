namespace PhotoLib.Decoding
{
    internal class GifTrailer : GifBlock
    {
        internal override GifBlockKind Kind => GifBlockKind.Other;

        /// <summary>
        /// The trailer has no body, so nothing is read from the stream.
        /// </summary>
        internal static GifTrailer ReadTrailer()
        {
            return new GifTrailer();
        }
    }
}
