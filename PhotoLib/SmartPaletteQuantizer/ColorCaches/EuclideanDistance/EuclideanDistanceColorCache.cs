namespace SmartPaletteQuantizer.ColorCaches.EuclideanDistance
{
    using System.Collections.Generic;
    using System.Drawing;

    using Common;
    using Helpers;

    /// <summary>
    /// Represents a color cache that finds the palette color with the smallest Euclidean distance for a given color.
    /// </summary>
    public class EuclideanDistanceColorCache : BaseColorCache
    {
        /// <summary>
        /// Kept by reference as handed to OnCachePalette, so every lookup runs against that same
        /// list.
        /// </summary>
        private IList<Color> palette;

        #region Properties

        /// <summary>
        /// Gets a value indicating whether this implementation supports the selected color model.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if this <see cref="IColorCache" /> implementation supports the selected <see cref="ColorModel" />; otherwise, <see langword="false"/>.
        /// </value>
        public override bool IsColorModelSupported => true;

        #endregion Properties

        /// <summary>
        /// With no model given, colours are compared in the red, green and blue model.
        /// </summary>
        public EuclideanDistanceColorCache()
        {
            ColorModel = ColorModel.RedGreenBlue;
        }

        public EuclideanDistanceColorCache(ColorModel colorModel)
        {
            ColorModel = colorModel;
        }

        protected override void OnCachePalette(IList<Color> palette)
        {
            this.palette = palette;
        }

        protected override void OnGetColorPaletteIndex(Color color, out int paletteIndex)
        {
            // The helper's int result is used directly as the palette index, so it must be a
            // position within the cached palette.
            paletteIndex = ColorModelHelper.GetEuclideanDistance(color, ColorModel, this.palette);
        }
    }
}
