/*
 * Describes one cell of the mosaic grid: its Row and Col, the library image chosen for it and its
 * place in fill order. Mosaic treats an empty OriginalPath or a null ImageInfo as unfilled, and
 * the JsonIgnore fields stay out of serialized output.
 */
using Newtonsoft.Json;
using System.Windows.Controls;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Drawing.Rectangle;

namespace MosaicWallShared
{
    public class MosaicTile
    {
        [JsonIgnore]
        public Image tileListDisplayImage;
        [JsonIgnore]
        public bool displayUpdated;
        [JsonIgnore]
        public bool shouldAnimate = true;

        public MosaicTile()
        {
        }

        public string OriginalPath { get; set; }

        public string ImagePath { get; set; }
        public ImageInfo ImageInfo { get; set; }

        public Rectangle ImageRect { get; set; }
        public int PlaceOrder { get; set; }

        public int Row { get; set; }
        public int Col { get; set; }

    }
}
