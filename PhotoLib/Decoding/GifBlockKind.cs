/*
 * Categories that a GIF block reports through its Kind property.
 */
namespace PhotoLib.Decoding
{
    internal enum GifBlockKind
    {
        Control,
        GraphicRendering,
        SpecialPurpose,
        Other
    }
}
