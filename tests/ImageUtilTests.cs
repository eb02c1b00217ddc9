/*
 * Checks ImageUtil's pixel operations and ImageHelper.AspectResize on small solid bitmaps by
 * reading pixels, sizes and properties back. Hue checks use ranges, so small rounding in the
 * conversions does not fail them.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using Xunit;
using PhotoLib;

namespace MosaicWall.Tests
{
    public class ImageUtilTests
    {
        /// <summary>
        /// A 32-bit ARGB bitmap cleared to one colour; GifTests uses it too.
        /// </summary>
        internal static Bitmap Filled(int width, int height, Color color)
        {
            var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) g.Clear(color);
            return bmp;
        }

        [Fact]
        public void Tint_GivesColouredPixelTheTintHue()
        {
            var bmp = Filled(2, 2, Color.FromArgb(200, 40, 40));
            ImageUtil.Tint(bmp, 0, 0, 200);
            // The reddish pixel, hue 0, is expected to end near 240, which is blue.
            Assert.InRange(bmp.GetPixel(0, 0).GetHue(), 235, 245);
        }

        [Fact]
        public void HueLumSatAndHueValSat_ShiftThePixel()
        {
            var lum = Filled(2, 2, Color.FromArgb(200, 40, 40));
            ImageUtil.HueLumSat(lum, 120, 0, 0);
            // The red pixel's hue is moved to about 120, which is green.
            Assert.InRange(lum.GetPixel(1, 1).GetHue(), 115, 125);

            var val = Filled(2, 2, Color.FromArgb(200, 40, 40));
            ImageUtil.HueValSat(val, 120, 0, 0);
            Assert.InRange(val.GetPixel(1, 1).GetHue(), 115, 125);

            // a hue between 300 and 360 (here 330) is darkened too, keeping its hue
            var magenta = Filled(2, 2, Color.FromArgb(200, 40, 120));
            ImageUtil.HueValSat(magenta, 0, -0.5f, 0);
            Assert.InRange(magenta.GetPixel(1, 1).R, 70, 74);
            Assert.InRange(magenta.GetPixel(1, 1).GetHue(), 325, 335);
        }

        [Fact]
        public void QuickOverlayAndCrop_CopyTheRightPixels()
        {
            var dest = Filled(10, 10, Color.White);
            // The 4×4 red square placed at (5,5) covers pixels 5 to 8, so (6,6) is inside it and
            // (2,2) is outside.
            ImageUtil.QuickOverlayBitmap(dest, Filled(4, 4, Color.Red), 100, new Point(5, 5));
            Assert.Equal(Color.Red.ToArgb(), dest.GetPixel(6, 6).ToArgb());
            Assert.Equal(Color.White.ToArgb(), dest.GetPixel(2, 2).ToArgb());

            var crop = Filled(4, 4, Color.Black);
            // The crop rectangle is exactly where the red square went, so the crop's top-left
            // turns red.
            ImageUtil.QuickCropBitmap(dest, crop, new Rectangle(5, 5, 4, 4));
            Assert.Equal(Color.Red.ToArgb(), crop.GetPixel(0, 0).ToArgb());
        }

        [Fact]
        public void EXIFRotateImage_TurnsByTagAndRemovesIt()
        {
            var source = Filled(4, 2, Color.White);
            source.SetPixel(0, 0, Color.Red);
            var stream = new System.IO.MemoryStream();
            source.Save(stream, ImageFormat.Png);
            var bmp = new Bitmap(stream);
            // PropertyItem has no public constructor, so an uninitialised instance is made and
            // filled in. Tag 274 is the EXIF Orientation tag, type 3 is a 16-bit integer, and
            // value 6 asks for a quarter turn clockwise.
            var orientation = (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));
            orientation.Id = 274;
            orientation.Type = 3;
            orientation.Len = 2;
            orientation.Value = new byte[] { 6, 0 };
            bmp.SetPropertyItem(orientation);

            ImageUtil.EXIFRotateImage(bmp);
            // The 4×2 bitmap becomes 2×4, and the red top-left pixel moves to the top-right,
            // (1,0), as a clockwise turn gives. The tag is removed, so the turn is not applied a
            // second time.
            Assert.Equal(new Size(2, 4), bmp.Size);
            Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(1, 0).ToArgb());
            Assert.DoesNotContain(274, bmp.PropertyIdList);
        }

        [Fact]
        public void AspectResize_FitsBothOrientationsInTheBox()
        {
            int x = 4000, y = 3000;
            // The height limits it: 100 high, so the width is 4000·100/3000 = 133.3, which becomes
            // 133. The portrait case is the same with the axes swapped.
            ImageHelper.AspectResize(ref x, ref y, 200, 100);
            Assert.Equal((133, 100), (x, y));
            x = 3000; y = 4000;
            ImageHelper.AspectResize(ref x, ref y, 100, 200);
            Assert.Equal((100, 133), (x, y));
        }
    }
}
