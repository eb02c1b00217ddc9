using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using MosaicWallShared;
using PhotoLib;
using SmartPaletteQuantizer.ColorCaches.Common;
using SmartPaletteQuantizer.Helpers;
using MediaColor = System.Windows.Media.Color;

namespace ImageProcessing
{
    /// <summary>
    /// One cell of the colour map: its average colour, and the same colour as hue, luminance and
    /// saturation.
    /// </summary>
    public class ColorMapElement
    {
        public MediaColor color;
        public ImageUtil.HLSRGB hsl;
    }

    public static class ColorFormulas
    {
        /// <summary>
        /// Distance between two colours in Lab: 0 when equal, larger the farther apart, below 1000.
        /// </summary>
        public static double Compare(MediaColor color1, MediaColor color2)
        {
            double[] lab1 = ColorModelHelper.GetColorComponents(Color.FromArgb(color1.R, color1.G, color1.B), ColorModel.LabColorSpace);
            double[] lab2 = ColorModelHelper.GetColorComponents(Color.FromArgb(color2.R, color2.G, color2.B), ColorModel.LabColorSpace);
            return System.Math.Sqrt(ColorModelHelper.GetSquaredDistance(lab1, lab2));
        }
    }

    public static class ImageProcessing
    {
        /// <summary>
        /// Returns the colour map, two cells per tile each way indexed [x, y], and writes each
        /// tile's part of the image, scaled to outSizeX by outSizeY, as root_row_col.jpg in folder.
        /// </summary>
        public static ColorMapElement[,] CreateMapAndTiles(string root, string folder, Bitmap image, int outSizeX, int outSizeY, int numTilesX, int numTilesY)
        {
            var map = new ColorMapElement[2 * numTilesX, 2 * numTilesY];
            for (int x = 0; x < 2 * numTilesX; x++)
            {
                for (int y = 0; y < 2 * numTilesY; y++)
                {
                    Color c = AverageColor(image, Part(image, x, y, 2 * numTilesX, 2 * numTilesY));
                    map[x, y] = new ColorMapElement
                    {
                        color = ToMedia(c),
                        hsl = new ImageUtil.HLSRGB(c)
                    };
                }
            }

            for (int row = 0; row < numTilesY; row++)
            {
                for (int col = 0; col < numTilesX; col++)
                {
                    using (var tile = new Bitmap(outSizeX, outSizeY))
                    {
                        using (Graphics g = Graphics.FromImage(tile))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(image, new Rectangle(0, 0, outSizeX, outSizeY), Part(image, col, row, numTilesX, numTilesY), GraphicsUnit.Pixel);
                        }
                        tile.Save(Path.Combine(folder, root + "_" + row + "_" + col + ".jpg"), ImageFormat.Jpeg);
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// A new ImageInfo for path with the average colours of the bitmap's four quadrants.
        /// </summary>
        public static ImageInfo GetAverageColor(Bitmap bitmap, string path)
        {
            var info = new ImageInfo(path);
            info.AverageTL = ToMedia(AverageColor(bitmap, Part(bitmap, 0, 0, 2, 2)));
            info.AverageTR = ToMedia(AverageColor(bitmap, Part(bitmap, 1, 0, 2, 2)));
            info.AverageBL = ToMedia(AverageColor(bitmap, Part(bitmap, 0, 1, 2, 2)));
            info.AverageBR = ToMedia(AverageColor(bitmap, Part(bitmap, 1, 1, 2, 2)));
            return info;
        }

        private static MediaColor ToMedia(Color c)
        {
            return MediaColor.FromRgb(c.R, c.G, c.B);
        }

        /// <summary>
        /// Cell (x, y) of the image cut into countX by countY cells.
        /// </summary>
        private static Rectangle Part(Bitmap image, int x, int y, int countX, int countY)
        {
            int left = x * image.Width / countX;
            int top = y * image.Height / countY;
            return Rectangle.FromLTRB(left, top, (x + 1) * image.Width / countX, (y + 1) * image.Height / countY);
        }

        private static unsafe Color AverageColor(Bitmap image, Rectangle rect)
        {
            long r = 0, g = 0, b = 0;
            BitmapData data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < rect.Height; y++)
            {
                byte* p = (byte*)data.Scan0 + y * data.Stride;
                for (int x = 0; x < rect.Width; x++, p += 4)
                {
                    b += p[0];
                    g += p[1];
                    r += p[2];
                }
            }
            image.UnlockBits(data);
            long count = (long)rect.Width * rect.Height;
            return Color.FromArgb((int)(r / count), (int)(g / count), (int)(b / count));
        }
    }
}
