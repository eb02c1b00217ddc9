using System.Collections.Concurrent;
using System.Windows.Media;
using Newtonsoft.Json;

namespace MosaicWallShared
{
    /// <summary>
    /// Holds the average color of each quadrant of one library photo, which the color matcher
    /// compares against the four map cells under a tile.
    /// </summary>
    public class ImageInfo
    {

        public ImageInfo()
        {

        }

        public Color AverageTL { get; set; }
        public Color AverageTR { get; set; }
        public Color AverageBL { get; set; }
        public Color AverageBR { get; set; }

        /// <summary>
        /// Returns the average over all four sub rects of the rectangle
        /// </summary>
        /// <returns>each final ARGB color value is average of rgb values across four subrecs</returns>
        public Color GetAverageColor()
        {
            // The four quadrant averages are combined with integer division, so the result
            // truncates: R values 10, 11, 11, 11 give 43 / 4 = 10.
            Color[] avgs = new Color[4];
            avgs[0] = AverageTL;
            avgs[1] = AverageTR;
            avgs[2] = AverageBL;
            avgs[3] = AverageBR;

            int r = (avgs[0].R + avgs[1].R + avgs[2].R + avgs[3].R) / 4;
            int g = (avgs[0].G + avgs[1].G + avgs[2].G + avgs[3].G) / 4;
            int b = (avgs[0].B + avgs[1].B + avgs[2].B + avgs[3].B) / 4;

            // The returned color is opaque.
            return Color.FromRgb((byte)r, (byte)g, (byte)b);
              
        }
        
        public string Path { get; set; }
        
        public string OriginalPath { get; set; }

        /// <summary>
        /// Compared against MaxImageReuses when choosing a photo; a photo at or over that count is
        /// skipped by the best-match search.
        /// </summary>
        public int TimesUsed { get; set; }
        public ImageInfo(string filePath)
        {
            Path = filePath;
        }

    }

}
