using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using Point = System.Drawing.Point;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace PhotoLib
{

    /// <summary>
    /// Static pixel helpers over GDI+ bitmaps and WPF bitmap sources. Most methods lock the whole
    /// bitmap, walk it row by row through raw pointers and edit it in place.
    /// </summary>
    public static class ImageUtil
    {
        /// <summary>
        /// EXIF property id of the image orientation tag
        /// </summary>
        internal const int ExifOrientationId = 274;

        #region HLSRGB Struct

        /// <summary>
        /// Keeps an RGB colour and its hue, luminance and saturation in step. Setting either side
        /// recomputes the other, so every setter goes through ToHLS or ToRGB.
        /// </summary>
        public class HLSRGB
        {
            private byte red;
            private byte green;
            private byte blue;
            /// <summary>
            /// Hue is in degrees. HLS can store a value outside 0-360, because it wraps only one
            /// turn.
            /// </summary>
            private float hue;
            private float luminance;
            private float saturation;

            /// <summary>
            /// Red Channel value of the Bitmap
            /// </summary>
            public byte Red
            {
                get { return red; }
                set
                {
                    red = value;
                    ToHLS();
                }
            }

            /// <summary>
            /// Green Channel value of the Bitmap
            /// </summary>
            public byte Green
            {
                get { return green; }
                set
                {
                    green = value;
                    ToHLS();
                }
            }

            /// <summary>
            /// Blue Channel value of the Bitmap
            /// </summary>
            public byte Blue
            {
                get { return blue; }
                set
                {
                    blue = value;
                    ToHLS();
                }
            }

            /// <summary>
            /// Luminance value of the bitmap 0-1
            /// </summary>
            public float Luminance
            {
                get { return luminance; }
                set
                {
                    luminance = value;
                    if (luminance < 0) luminance = 0;
                    if (luminance > 1) luminance = 1;
                    ToRGB();
                }
            }

            /// <summary>
            /// public Hue value of the Bitmap 0-360
            /// </summary>
            public float Hue
            {
                get { return hue; }
                set
                {
                    hue = value;
                    if (hue < 0) hue = 0;
                    if (hue > 360) hue = 360;
                    ToRGB();
                }
            }

            /// <summary>
            /// Saturation value of the Bitmap 0-1
            /// </summary>
            public float Saturation
            {
                get { return saturation; }
                set
                {
                    saturation = value;
                    if (saturation < 0) saturation = 0;
                    if (saturation > 1) saturation = 1;
                    ToRGB();
                }
            }

            /// <summary>
            /// Output of the HLS values as readable string
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                return "H: " + Hue.ToString("F2") + ", S: " + Saturation.ToString("F2") + ", L: " + Luminance.ToString("F2");
            }

            /// <summary>
            /// Color Value from the HLSRGB sturcture
            /// </summary>
            public System.Drawing.Color Color
            {
                get { return System.Drawing.Color.FromArgb(red, green, blue); }
                set
                {
                    red = value.R;
                    green = value.G;
                    blue = value.B;
                    ToHLS();
                }
            }

            /// <summary>
            /// Dynamically Sets the Hue, Luminance and Saturation by their given values.
            /// also computes the RGB Values for these. Luminance and saturation are clamped
            /// to 0-1, the hue is wrapped back by one turn when it exceeds +/-360.
            /// </summary>
            /// <param name="hue"></param>
            /// <param name="luminance"></param>
            /// <param name="saturation"></param>
            public void HLS(float hue, float luminance, float saturation)
            {
                if (saturation < 0) saturation = 0;
                if (saturation > 1) saturation = 1;
                if (luminance < 0) luminance = 0;
                if (luminance > 1) luminance = 1;
                if (hue > 360) hue -= 360;
                if (hue < -360) hue += 360;
                this.hue = hue;
                this.luminance = luminance;
                this.saturation = saturation;
                ToRGB();
            }

            public void RGB(byte red, byte green, byte blue)
            {
                this.red = red;
                this.green = green;
                this.blue = blue;
                ToHLS();
            }

            /// <summary>
            /// Convenience method to lighten a color by raising its luminance.
            /// Handles pure white by having no effect.
            /// </summary>
            /// <param name="lightenBy">Percentage to lighten color by in at 0-1 range</param>
            public void LightenColor(float lightenBy)
            {
                luminance *= (1 + lightenBy);
                if (luminance > 1) luminance = 1;
                ToRGB();
            }

            /// <summary>
            /// Convenience method to darken a color by lowering its luminance.
            /// Handles pure black by having no effect.
            /// </summary>
            /// <param name="darkenBy">Factor the luminance is multiplied by in 0-1 range</param>
            public void DarkenColor(float darkenBy)
            {
                luminance *= darkenBy;
                ToRGB();
            }

            /// <summary>
            /// Constructor that accepts an HTML color and converts it to HLS and RGB
            /// </summary>
            /// <param name="c">HTML Color</param>
            public HLSRGB(System.Drawing.Color c)
            {
                red = c.R;
                green = c.G;
                blue = c.B;
                ToHLS();
            }

            public HLSRGB(System.Windows.Media.Color c)
            {
                red = c.R;
                green = c.G;
                blue = c.B;
                ToHLS();
            }

            /// <summary>
            /// Parameterized constructor that accepts Hue, Luminance and Saturation values
            /// and computes the RGB values from those.
            /// </summary>
            /// <param name="hue"></param>
            /// <param name="luminance"></param>
            /// <param name="saturation"></param>
            public HLSRGB(float hue, float luminance, float saturation)
            {
                this.hue = hue;
                this.luminance = luminance;
                this.saturation = saturation;
                ToRGB();
            }

            /// <summary>
            /// Parameterized constructor that accepts RGB values and converts then to 
            /// HLS values
            /// </summary>
            /// <param name="red"></param>
            /// <param name="green"></param>
            /// <param name="blue"></param>
            public HLSRGB(byte red, byte green, byte blue)
            {
                this.red = red;
                this.green = green;
                this.blue = blue;
                ToHLS();
            }

            /// <summary>
            /// Parameterized constructor that accepts another object
            /// of the same type.
            /// </summary>
            /// <param name="hlsrgb"></param>
            public HLSRGB(HLSRGB hlsrgb)
            {
                this.red = hlsrgb.Red;
                this.blue = hlsrgb.Blue;
                this.green = hlsrgb.Green;
                this.luminance = hlsrgb.Luminance;
                this.hue = hlsrgb.Hue;
                this.saturation = hlsrgb.Saturation;
            }

            /// <summary>
            /// Parameterless constructor that doesn't set any values. Default construction
            /// means all internal values are set to 0.
            /// </summary>
            public HLSRGB()
            {
            }

            /// <summary>
            /// Goes through the Color property setters rather than the fields, so each of the three
            /// assignments calls ToRGB again. The order matters: the channels are rebuilt from
            /// whatever hue, saturation and luminance are stored at that moment. The final RGB is a
            /// round trip through HLS, and the byte truncation in ToRGB1 can leave it off by one
            /// from the input.
            /// </summary>
            private void ToHLS()
            {
                System.Drawing.Color c = Color;
                Saturation = c.GetSaturation();
                Luminance = c.GetBrightness();
                Hue = c.GetHue();
            }

            /// <summary>
            /// With zero saturation the colour is grey. For example, luminance 0.5 gives 127 in all
            /// three channels, because the cast truncates.
            /// </summary>
            private void ToRGB()
            {
                if (saturation == 0)
                {
                    red = (byte)(luminance * 255);
                    blue = red;
                    green = blue;
                }
                else
                {
                    // calculate magic numbers
                    float rm1, rm2;
                    // rm2 is the top of the channel range and rm1 the bottom. For L = 0.25 and S =
                    // 1, rm2 = 0.5 and rm1 = 0, so the brightest channel reaches 127.
                    if (luminance <= 0.5f)
                        rm2 = luminance + luminance * saturation;
                    else
                        rm2 = luminance + saturation - luminance * saturation;

                    rm1 = 2.0f * luminance - rm2;

                    // calculate RGB here. First the Red Color
                    red = ToRGB1(rm1, rm2, hue + 120.0f);
                    green = ToRGB1(rm1, rm2, hue);
                    blue = ToRGB1(rm1, rm2, hue - 120.0f);
                }
            }

            /// <summary>
            /// Maps one channel's hue position onto the rm1..rm2 ramp: up over 0-60, flat at the
            /// top over 60-180, down over 180-240, and at rm1 after 240. Only one wrap is applied,
            /// so rh must lie within -360..720.
            /// </summary>
            private byte ToRGB1(float rm1, float rm2, float rh)
            {
                // An rh of exactly 360 is left unwrapped. It falls past 240 and returns rm1, which
                // matches the value at 0.
                if (rh > 360.0f) rh -= 360.0f;
                else if (rh < 0.0f) rh += 360.0f;

                if (rh < 60.0f)
                    rm1 = rm1 + (rm2 - rm1) * rh / 60.0f;
                else if (rh < 180.0f)
                    rm1 = rm2;
                else if (rh < 240.0f)
                    rm1 = rm1 + (rm2 - rm1) * (240.0f - rh) / 60.0f;

                // Truncates toward zero. The inputs must keep rm1 within 0-1, or the byte cast
                // overflows.
                return (byte)(rm1 * 255);
            }


        }
        #endregion    

        /// <summary>
        /// Precomputed acceptance box in hue, saturation and luminance around one key colour, built
        /// once per ChromaKey call.
        /// </summary>
        public class ChromaRange
        {
            public float hLow;
            public float sLow;
            public float lLow;
            public float hHigh;
            public float sHigh;
            public float lHigh;
            public HLSRGB thePixel;
        }

        #region HSVRGB Struct

        /// <summary>
        /// Same two-way sync as HLSRGB, but for hue, saturation and value. Value is the largest
        /// channel divided by 255.
        /// </summary>
        public class HSVRGB
        {
            private byte red;
            private byte green;
            private byte blue;
            private float hue;
            private float colorValue;
            private float saturation;

            /// <summary>
            /// Red Channel value of the Bitmap
            /// </summary>
            public byte Red
            {
                get { return red; }
                set
                {
                    red = value;
                    ToHSV();
                }
            }

            /// <summary>
            /// Green Channel value of the Bitmap
            /// </summary>
            public byte Green
            {
                get { return green; }
                set
                {
                    green = value;
                    ToHSV();
                }
            }

            /// <summary>
            /// Blue Channel value of the Bitmap
            /// </summary>
            public byte Blue
            {
                get { return blue; }
                set
                {
                    blue = value;
                    ToHSV();
                }
            }

            /// <summary>
            /// Color value (brightness) of the bitmap 0-1
            /// </summary>
            public float ColorValue
            {
                get { return colorValue; }
                set
                {
                    colorValue = value;
                    if (colorValue < 0) colorValue = 0;
                    if (colorValue > 1) colorValue = 1;
                    ToRGB();
                }
            }

            /// <summary>
            /// public Hue value of the Bitmap 0-360
            /// </summary>
            public float Hue
            {
                get { return hue; }
                set
                {
                    hue = value;
                    if (hue < 0) hue = 0;
                    if (hue > 360) hue = 360;
                    ToRGB();
                }
            }

            /// <summary>
            /// Saturation value of the Bitmap 0-1
            /// </summary>
            public float Saturation
            {
                get { return saturation; }
                set
                {
                    saturation = value;
                    if (saturation < 0) saturation = 0;
                    if (saturation > 1) saturation = 1;
                    ToRGB();
                }
            }


            /// <summary>
            /// Color Value from the HSVRGB sturcture
            /// </summary>
            public System.Drawing.Color Color
            {
                get { return System.Drawing.Color.FromArgb(red, green, blue); }
                set
                {
                    red = value.R;
                    green = value.G;
                    blue = value.B;
                    ToHSV();
                }
            }

            /// <summary>
            /// Dynamically Sets the Hue, Value and Saturation by their given values.
            /// also computes the RGB Values for these. Value and saturation are clamped
            /// to 0-1, the hue is wrapped back by one turn when it exceeds +/-360.
            /// </summary>
            /// <param name="hue"></param>
            /// <param name="colorValue"></param>
            /// <param name="saturation"></param>
            public void HSV(float hue, float colorValue, float saturation)
            {
                if (saturation < 0) saturation = 0;
                if (saturation > 1) saturation = 1;
                if (colorValue < 0) colorValue = 0;
                if (colorValue > 1) colorValue = 1;
                if (hue > 360) hue -= 360;
                if (hue < -360) hue += 360;
                this.hue = hue;
                this.saturation = saturation;
                this.colorValue = colorValue;
                ToRGB();
            }

            public void RGB(byte red, byte green, byte blue)
            {
                this.red = red;
                this.green = green;
                this.blue = blue;
                ToHSV();
            }

            /// <summary>
            /// Convenience method to lighten a color by raising its colorValue.
            /// Handles pure white by having no effect.
            /// </summary>
            /// <param name="lightenBy">Percentage to lighten color by in at 0-1 range</param>
            public void LightenColor(float lightenBy)
            {
                colorValue *= (1 + lightenBy);
                if (colorValue > 1) colorValue = 1;
                ToRGB();
            }

            /// <summary>
            /// Convenience method to darken a color by lowering its colorValue.
            /// Handles pure black by having no effect.
            /// </summary>
            /// <param name="darkenBy">Factor the colorValue is multiplied by in 0-1 range</param>
            public void DarkenColor(float darkenBy)
            {
                colorValue *= darkenBy;
                ToRGB();
            }

            /// <summary>
            /// Constructor that accepts an HTML color and converts it to HSV and RGB
            /// </summary>
            /// <param name="c">HTML Color</param>
            public HSVRGB(System.Drawing.Color c)
            {
                red = c.R;
                green = c.G;
                blue = c.B;
                ToHSV();
            }

            /// <summary>
            /// Parameterized constructor that accepts Hue, Value and Saturation values
            /// and computes the RGB values from those.
            /// </summary>
            /// <param name="hue"></param>
            /// <param name="colorValue"></param>
            /// <param name="saturation"></param>
            public HSVRGB(float hue, float colorValue, float saturation)
            {
                this.hue = hue;
                this.colorValue = colorValue;
                this.saturation = saturation;
                ToRGB();
            }

            /// <summary>
            /// Parameterized constructor that accepts RGB values and converts then to 
            /// HSV values
            /// </summary>
            /// <param name="red"></param>
            /// <param name="green"></param>
            /// <param name="blue"></param>
            public HSVRGB(byte red, byte green, byte blue)
            {
                this.red = red;
                this.green = green;
                this.blue = blue;
                ToHSV();
            }

            /// <summary>
            /// Parameterless constructor that doesn't set any values. Default construction
            /// means all internal values are set to 0.
            /// </summary>
            public HSVRGB()
            {
            }

            /// <summary>
            /// Computes hue in sextants. Red max gives -1..1, green gives 1..3 and blue gives 3..5,
            /// before the result is scaled by 60.
            /// </summary>
            private void ToHSV()
            {
                byte min = Math.Min(red, Math.Min(green, blue));
                byte max = Math.Max(red, Math.Max(green, blue));
                float delta = max - min;

                colorValue = (float)max / 255.0f;

                // Greys have no hue. Returning early avoids dividing by a zero delta.
                if (max == min)
                {
                    saturation = 0;
                    hue = 0;
                    return;
                }

                saturation = delta / (float)max;

                // The three ifs are not exclusive. When two channels tie for max, the later branch
                // overwrites the hue (blue over green over red).
                if (red == max)
                    hue = ((float)green - (float)blue) / delta;

                if (green == max)
                    hue = 2.0f + (((float)blue - (float)red) / delta);

                if (blue == max)
                    hue = 4.0f + (((float)red - (float)green) / delta);

                hue *= 60.0f;

                // After this step the hue lies in 0-360. The next step then folds anything above
                // 300 back into -60..0.
                if (hue < 0.0f)
                    hue += 360.0f;

                // ToRGB turns a negative hue back into 0-360 before picking the sector.
                if (hue > 300.0f)
                    hue -= 360.0f;
            }
            private void ToRGB()
            {
                if (saturation == 0)
                {
                    red = (byte)(colorValue * 255);
                    blue = (byte)(colorValue * 255);
                    green = (byte)(colorValue * 255);
                    return;
                }

                // i is the 60-degree sector and f the position inside it. For example, hue 90
                // gives i = 1 and f = 0.5. The hue is first wrapped into 0-360, so -30 and 330
                // land in the same sector.
                float h = hue % 360.0f;
                if (h < 0.0f)
                    h += 360.0f;
                int i = (int)Math.Floor(h / 60.0f);
                float f = (h / 60.0f) - i;
                float p = colorValue * (1.0f - saturation);
                float q = colorValue * (1.0f - (f * saturation));
                float t = colorValue * (1.0f - (saturation * (1.0f - f)));

                // Cases 0-5 follow the standard HSV sector table.
                switch ((byte)i)
                {
                    case 0:
                        {
                            red = (byte)(colorValue * 255);
                            green = (byte)(t * 255);
                            blue = (byte)(p * 255);
                            break;
                        }
                    case 1:
                        {
                            red = (byte)(q * 255);
                            green = (byte)(colorValue * 255);
                            blue = (byte)(p * 255);
                            break;
                        }
                    case 2:
                        {
                            red = (byte)(p * 255);
                            green = (byte)(colorValue * 255);
                            blue = (byte)(t * 255);
                            break;
                        }
                    case 3:
                        {
                            red = (byte)(p * 255);
                            green = (byte)(q * 255);
                            blue = (byte)(colorValue * 255);
                            break;
                        }
                    case 4:
                        {
                            red = (byte)(t * 255);
                            green = (byte)(p * 255);
                            blue = (byte)(colorValue * 255);
                            break;
                        }
                    case 5:
                        {
                            red = (byte)(colorValue * 255);
                            green = (byte)(p * 255);
                            blue = (byte)(q * 255);
                            break;
                        }

                    default:
                        {
                            break;
                        }
                }
            }
        }
        #endregion

        /// <summary>
        /// Changes the HLS value of a bitmap. Pass in the bitmap, the hue shift, luminance and saturation values.
        /// Values are in the -1 to 1 range, decremental and pass 0 for no change to intensity
        /// </summary>
        /// <param name="b"></param>
        /// <param name="hue"></param>
        /// <param name="luminance"></param>
        /// <param name="saturation"></param>
        public unsafe static void HueLumSat(System.Drawing.Bitmap b, float hue, float luminance, float saturation)
        {

            // Locking as 24bpp lets GDI+ hand back a converted buffer when the source is another
            // format. The offsets below assume 3 bytes per pixel.
            BitmapData bmData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                                ImageLockMode.ReadWrite,
                                PixelFormat.Format24bppRgb);
            int stride = bmData.Stride;
            System.IntPtr Scan0 = bmData.Scan0;

            float l, s, h;

            HLSRGB hlsrgb = new HLSRGB();

            byte* p = (byte*)(void*)Scan0;

            // Rows are padded to a multiple of 4 bytes. For example, width 5 gives 15 data bytes
            // and a stride of 16, so nOffset is 1.
            int nOffset = stride - b.Width * 3;
            for (int y = 0; y < b.Height; ++y)
            {
                for (int x = 0; x < b.Width; ++x)
                {
                    // Get RGB from pixel
                    hlsrgb.RGB(p[2], p[1], p[0]);

                    // Add up the Luminance and Saturation
                    l = hlsrgb.Luminance + luminance;
                    s = hlsrgb.Saturation + saturation;
                    // The hue shift is added in degrees, not in the -1..1 range the summary gives.
                    // HLS wraps it only once.
                    h = hlsrgb.Hue + hue;

                    // Make the changes
                    hlsrgb.HLS(h, l, s);

                    // Assign changes
                    p[2] = hlsrgb.Red;
                    p[1] = hlsrgb.Green;
                    p[0] = hlsrgb.Blue;
                    p += 3;
                }
                p += nOffset;
            }


            b.UnlockBits(bmData);
        }

        /// <summary>
        /// Round-trips through an in-memory BMP to get a GDI+ bitmap, then resizes it to fit maxX
        /// by maxY.
        /// </summary>
        public static Bitmap ToWinFormsBitmap(this BitmapSource bitmapsource, int maxX, int maxY)
        {
            // get a .net bitmap from bitmap source
            using (MemoryStream outStream = new MemoryStream())
            {
                BmpBitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapsource));
                enc.Save(outStream);

                // The final Bitmap is a copy drawn from temp, so temp and the stream can be
                // disposed before the result is returned.
                using (Bitmap temp = new Bitmap(outStream))
                {
                    int x = temp.Width;
                    int y = temp.Height;
                    ImageHelper.AspectResize(ref x, ref y, maxX, maxY);

                    return new Bitmap(temp, new System.Drawing.Size(x, y));
                }
            }
        }


        /// <summary>
        /// The returned bitmap can be a different object from the argument. The argument is
        /// disposed when it is not already 32bpp ARGB, so callers must use only the return value.
        /// </summary>
        public static Bitmap ChromaPop(Bitmap bitmap, List<ChromaInfo> ci)
        {
            // Make sure its in AARRGGBB
            if (bitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
            {
                // Need to create a new object
                Bitmap bitmap2 = bitmap.Clone(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // The clone is set to 96 dpi so later drawing is not rescaled by the source's
                // resolution.
                bitmap2.SetResolution(96f, 96f);
                // Dispose of object passed in if that happens and point to new one
                bitmap.Dispose();
                bitmap = bitmap2;
            }

            HLSChromaPop(bitmap, ci);
            return bitmap;
        }

        /// <summary>
        /// Works on a resized copy. The source image is not modified.
        /// </summary>
        public static BitmapSource ChromaPop(BitmapSource image, int maxX, int maxY, List<ChromaInfo> ci)
        {
            Bitmap bitmap = ToWinFormsBitmap(image, maxX, maxY);
            HLSChromaPop(bitmap, ci);
            return ImageHelper.ToWpfBitmap(bitmap, null);
        }


        public static Bitmap ChromaKey(Bitmap image, List<ChromaInfo> chromaInfo)
        {
            return ChromaKey(image, image.Width, image.Height, chromaInfo);
        }

        /// <summary>
        /// The maxX and maxY parameters are not used here; the whole bitmap is keyed. As with
        /// ChromaPop, the argument is disposed if it needs conversion.
        /// </summary>
        public unsafe static Bitmap ChromaKey(Bitmap b, int maxX, int maxY, List<ChromaInfo> chromaInfo)
        {



            // Make sure its in AARRGGBB
            if (b.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
            {
                // Need to create a new object
                Bitmap bitmap2 = b.Clone(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                bitmap2.SetResolution(96f, 96f);
                // Dispose of object passed in if that happens and point to new one
                b.Dispose();
                b = bitmap2;
            }

            BitmapData bmpData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int stride = bmpData.Stride;
            System.IntPtr Scan0 = bmpData.Scan0;

            List<ChromaRange> chromaRanges = new List<ChromaRange>();

            foreach (var v in chromaInfo)
            {
                // Opaque black entries are skipped, so they never key anything out.
                if (v.ChromaColor != System.Windows.Media.Color.FromArgb(255, 0, 0, 0))
                {
                    ChromaRange cr = new ChromaRange();
                    cr.thePixel = new HLSRGB(v.ChromaColor);
                    cr.hLow = cr.thePixel.Hue - v.HueRange;
                    // The saturation and luminance ranges are given in half-percent steps. For
                    // example, SatRange 20 widens the box by 0.1 below.
                    cr.sLow = cr.thePixel.Saturation - ((float)v.SatRange / 200);
                    cr.lLow = cr.thePixel.Luminance - ((float)v.LumRange / 200);
                    cr.hHigh = cr.thePixel.Hue + v.HueHighRange;
                    cr.sHigh = cr.thePixel.Saturation + ((float)v.SatHighRange / 200);
                    cr.lHigh = cr.thePixel.Luminance + ((float)v.LumHighRange / 200);
                    chromaRanges.Add(cr);
                }
            }

            HLSRGB hlsRgb = new HLSRGB();

            byte* p = (byte*)(void*)Scan0;

            int nOffset = stride - b.Width * 4;

            for (int y = 0; y < b.Height; ++y)
            {
                for (int x = 0; x < b.Width; ++x)
                {
                    // Get RGB from pixel
                    hlsRgb.RGB(p[2], p[1], p[0]);

                    bool issetAsAlpha = false;
                    // Compare to all Chroma Colors
                    for (int r = 0; r < chromaRanges.Count; r++)
                    {
                        // The hue window does not wrap. A key hue near 0 or 360 with a range that
                        // crosses the boundary misses pixels on the other side.
                        if (hlsRgb.Hue >= chromaRanges[r].hLow && hlsRgb.Hue <= chromaRanges[r].hHigh)
                        {
                            bool inLumRange = hlsRgb.Luminance >= chromaRanges[r].lLow && hlsRgb.Luminance <= chromaRanges[r].lHigh;
                            if (hlsRgb.Saturation >= chromaRanges[r].sLow && hlsRgb.Saturation <= chromaRanges[r].sHigh && inLumRange)
                            {
                                issetAsAlpha = true;
                            }
                        }

                        // The check sits inside the loop, so the first matching range ends the
                        // search for this pixel.
                        if (issetAsAlpha)
                        {
                            // Only zero out alpha byte, not RGB. GDI+ will quick
                            // compose over the background
                            p[3] = 0;
                            break;
                        }
                    }

                    p += 4;
                }
                p += nOffset;
            }

            b.UnlockBits(bmpData);
            return b;
        }


        /// <summary>
        /// Colors the 4 corners of a bitmap. UL, UR, LL, LR.
        /// </summary>
        /// <param name="b">Bitmap to work upon</param>
        /// <param name="cUL">Upper left corner</param>
        /// <param name="cUR">Upper right corner</param>
        /// <param name="cBL">Bot left corner</param>
        /// <param name="cBR">Bot right corner</param>
        public unsafe static void QuadTint(Bitmap b, HLSRGB cUL, HLSRGB cUR, HLSRGB cBL, HLSRGB cBR)
        {

            // Splits the image into four quadrants around the centre. Each pixel is tinted with
            // its quadrant's colour.
            BitmapData bmData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                                            ImageLockMode.ReadWrite,
                                            PixelFormat.Format32bppArgb);
            int stride = bmData.Stride;
            byte* p = (byte*)(void*)bmData.Scan0;


            HLSRGB h = new HLSRGB();
            HLSRGB col = cUL;

            bool bot = false;
            bool right = false;

            // For bitmaps above 24bpp, need to skip over Alpha byte.
            int nOffset = stride - b.Width * 4;
            int halfHeight = b.Height / 2;
            int halfWidth = b.Width / 2;
            for (int y = 0; y < b.Height; ++y)
            {
                // The comparisons are strict, so the middle row and column belong to the top and
                // left quadrants.
                bot = y > halfHeight;
                for (int x = 0; x < b.Width; ++x)
                {
                    right = x > halfWidth;
                    if (bot == false)
                    {
                        if (right)
                        {
                            col = cUR;
                        }
                        else
                        {
                            col = cUL;
                        }
                    }
                    else if (right)
                    {
                        col = cBR;
                    }
                    else
                    {
                        col = cBL;
                    }

                    // Near-white tint colours pull luminance toward the tint instead of replacing
                    // the hue.
                    bool fullClr = col.Luminance > 0.9;

                    // Get RGB from pixel
                    h.RGB(p[2], p[1], p[0]);

                    // Modify the selected color either by filling in the Hue Channel
                    // From the incoming color OR by taking Non-White items (sets them to gray)
                    // and then fills in the Hue channel.

                    if (fullClr)
                    {
                        // Moves three quarters of the way to the tint's luminance. For example, h
                        // 0.2 toward 1.0 gives 0.8.
                        h.Luminance += (col.Luminance - h.Luminance) / 4 * 3;
                    }
                    else
                    {
                        // Only the hue is replaced. Grey pixels have zero saturation, so they stay
                        // grey.
                        h.Hue = col.Hue;
                    }

                    // Assign changes
                    p[2] = h.Red;
                    p[1] = h.Green;
                    p[0] = h.Blue;
                    p += 4;
                }
                p += nOffset;
            }
            b.UnlockBits(bmData);
        }

        /// <summary>
        /// Same rule as QuadTint, with one colour for the whole image. fullClr is computed once,
        /// outside the loop.
        /// </summary>
        public unsafe static void Tint(Bitmap b, byte red, byte green, byte blue)
        {

            BitmapData bmData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                                            ImageLockMode.ReadWrite,
                                            PixelFormat.Format32bppArgb);
            int stride = bmData.Stride;
            byte* p = (byte*)(void*)bmData.Scan0;


            HLSRGB h = new HLSRGB();
            HLSRGB col = new HLSRGB(red, green, blue);

            int nOffset = stride - b.Width * 4;
            bool fullClr = col.Luminance > 0.9;


            for (int y = 0; y < b.Height; ++y)
            {
                for (int x = 0; x < b.Width; ++x)
                {
                    // Get RGB from pixel
                    h.RGB(p[2], p[1], p[0]);

                    // Modify the selected color either by filling in the Hue Channel
                    // From the incoming color OR by taking Non-White items (sets them to gray)
                    // and then fills in the Hue channel.

                    if (fullClr)
                    {
                        h.Luminance += (col.Luminance - h.Luminance) / 4 * 3;
                    }
                    else
                    {
                        h.Hue = col.Hue;
                    }

                    // Assign changes
                    p[2] = h.Red;
                    p[1] = h.Green;
                    p[0] = h.Blue;
                    p += 4;
                }
                p += nOffset;
            }
            b.UnlockBits(bmData);
        }

        /// <summary>
        /// Returns the first pixel in row-major order whose RGB matches exactly, or (-1, -1) if
        /// none does. The search runs on a converted copy, so the coordinates refer to that copy's
        /// size.
        /// </summary>
        public unsafe static System.Drawing.Point FindColorXY(System.Windows.Media.Imaging.BitmapSource image, int red, int green, int blue)
        {
            // Width and Height here are WPF device-independent sizes. They equal pixel counts only
            // at 96 dpi.
            Bitmap b = ToWinFormsBitmap(image, (int)image.Width, (int)image.Height);

            Point notFound = new System.Drawing.Point(-1, -1);

            BitmapData bmData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                                            ImageLockMode.ReadWrite,
                                            PixelFormat.Format32bppArgb);
            int stride = bmData.Stride;
            byte* p = (byte*)(void*)bmData.Scan0;

            int nOffset = stride - b.Width * 4;
            for (int y = 0; y < b.Height; ++y)
            {
                for (int x = 0; x < b.Width; ++x)
                {
                    // The pointer is advanced only on a miss, because a match returns at once.
                    if (p[2] == red && p[1] == green && p[0] == blue)
                    {
                        // The bitmap is unlocked and released before this early return, as it is
                        // on the normal path.
                        b.UnlockBits(bmData);
                        b.Dispose();
                        return new Point(x, y);
                    }
                    else
                    {
                        p += 4;
                    }
                }
                p += nOffset;
            }
            b.UnlockBits(bmData);
            b.Dispose();
            return notFound;

        }


        /// <summary>
        /// Routine to keep a set number of Hues in an Image. Everything
        /// Else is set to gray.
        /// </summary>
        /// <param name="b"></param>
        /// <param name="colors"></param>
        public unsafe static void HLSChromaPop(Bitmap b, List<ChromaInfo> colors)
        {

            BitmapData bmData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                                            ImageLockMode.ReadWrite,
                                            PixelFormat.Format32bppArgb);

            int stride = bmData.Stride;
            System.IntPtr Scan0 = bmData.Scan0;

            HLSRGB h = new HLSRGB();
            List<HLSRGB> hls = new List<HLSRGB>();
            List<ChromaInfo> ranges = new List<ChromaInfo>();

            foreach (var v in colors)
            {
                // Opaque black entries are ignored, as in ChromaKey.
                if (v.ChromaColor != System.Windows.Media.Color.FromArgb(255, 0, 0, 0))
                {
                    // hls and ranges are filled in the same order, so index r refers to the same
                    // entry in both lists.
                    hls.Add(new HLSRGB(v.ChromaColor));
                    ranges.Add(v);
                }
            }

            byte* p = (byte*)(void*)Scan0;

            int nOffset = stride - b.Width * 4;

            for (int y = 0; y < b.Height; ++y)
            {
                for (int x = 0; x < b.Width; ++x)
                {
                    // Get RGB from pixel
                    h.RGB(p[2], p[1], p[0]);

                    bool shouldPop = false;

                    // Compare to all Chroma Colors
                    for (int r = 0; r < hls.Count; r++)
                    {
                        // Only hue is tested here, with no saturation or luminance limits. As in
                        // ChromaKey, the window does not wrap at 0 or 360.
                        if (h.Hue >= hls[r].Hue - ranges[r].HueRange && h.Hue <= ranges[r].HueHighRange + hls[r].Hue)
                        {
                            shouldPop = true;
                        }
                    }

                    if (shouldPop)
                    {
                        // Assign color to RGB
                        p[2] = h.Red;
                        p[1] = h.Green;
                        p[0] = h.Blue;
                    }
                    else
                    {
                        // Make it into a B/W using the NTSC formula
                        byte grayScale = (byte)((h.Red * 0.3) + (h.Green * 0.59) + (h.Blue * 0.11));
                        p[2] = p[1] = p[0] = grayScale;
                    }

                    p += 4;
                }
                p += nOffset;
            }

            b.UnlockBits(bmData);
        }


        /// <summary>
        /// HSV counterpart of HueLumSat. It uses the same 24bpp lock and row padding.
        /// </summary>
        public unsafe static void HueValSat(Bitmap b, float hue, float colorValue, float saturation)
        {

            BitmapData bmData = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
                                            ImageLockMode.ReadWrite,
                                            PixelFormat.Format24bppRgb);
            int stride = bmData.Stride;
            System.IntPtr Scan0 = bmData.Scan0;

            float v, s, h;
            HSVRGB hsvRgb = new HSVRGB();

            byte* p = (byte*)(void*)Scan0;
            int nOffset = stride - b.Width * 3;
            for (int y = 0; y < b.Height; ++y)
            {
                for (int x = 0; x < b.Width; ++x)
                {
                    // Get RGB from pixel
                    hsvRgb.RGB(p[2], p[1], p[0]);

                    // Do the changes on the image
                    v = hsvRgb.ColorValue + colorValue;
                    s = hsvRgb.Saturation + saturation;
                    // A summed hue outside 0-360 is wrapped back into it by ToRGB.
                    h = hsvRgb.Hue + hue;
                    hsvRgb.HSV(h, v, s);

                    // Assign changes
                    p[2] = hsvRgb.Red;
                    p[1] = hsvRgb.Green;
                    p[0] = hsvRgb.Blue;
                    p += 3;
                }
                p += nOffset;
            }
            b.UnlockBits(bmData);
        }

        /// <summary>
        /// Help routine to overlay BMPS on instances of GFX
        /// Code added below for instances when we need to rotate the draw point.
        /// </summary>
        /// <param name="destBmp"></param>
        /// <param name="bmpToOverlay"></param>
        /// <param name="overlayAlpha"></param>
        /// <param name="overlayPoint"></param>
        public static void QuickOverlayBitmap(Bitmap destBmp, Bitmap bmpToOverlay, int overlayAlpha, Point overlayPoint)
        {
            QuickOverlayBitmap(destBmp, bmpToOverlay, overlayAlpha, overlayPoint, null, 0.0f);
        }
        public static void QuickOverlayBitmap(Bitmap destBmp, Bitmap bmpToOverlay, int overlayAlpha, Point overlayPoint, GraphicsPath incPath)
        {
            QuickOverlayBitmap(destBmp, bmpToOverlay, overlayAlpha, overlayPoint, incPath, 0.0f);
        }

        /// <summary>
        /// Passes a null clip region through, which the full overload skips.
        /// </summary>
        public static void QuickOverlayBitmap(Bitmap destBmp, Bitmap bmpToOverlay, int overlayAlpha, Point overlayPoint, GraphicsPath incPath, float rotation)
        {
            QuickOverlayBitmap(destBmp, bmpToOverlay, overlayAlpha, overlayPoint, incPath, null, rotation);
        }

        public static void QuickOverlayBitmap(Bitmap destBmp, Bitmap bmpToOverlay, int overlayAlpha, Point overlayPoint, GraphicsPath incPath, Region clipRegion)
        {
            QuickOverlayBitmap(destBmp, bmpToOverlay, overlayAlpha, overlayPoint, incPath, clipRegion, 0.0f);
        }

        /// <summary>
        /// Overlays one bitmap over another, creates the graphics instance but you must pass 
        /// in all other parameters. The overlay is drawn directly onto the destination bitmap.
        /// </summary>
        /// <param name="destBmp"></param>
        /// <param name="bmpToOverlay"></param>
        /// <param name="overlayAlpha"></param>
        /// <param name="overlayPoint"></param>
        /// <param name="incPath"></param>
        /// <param name="clipRegion"></param>
        /// <param name="rotation"></param>
        public static void QuickOverlayBitmap(Bitmap destBmp, Bitmap bmpToOverlay, int overlayAlpha, Point overlayPoint, GraphicsPath incPath, Region clipRegion, float rotation)
        {
            // overlayAlpha is a percentage. For example, 50 scales the overlay's alpha by 0.5.
            float hardAlpha = (float)overlayAlpha / 100.0f;
            Graphics destGraphics = Graphics.FromImage(destBmp);

            // Create a transparent ImageMatric so we can use gamma with our overlays
            System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
            // Matrix33 scales the alpha channel only. The rest of the default matrix is the
            // identity.
            cm.Matrix33 = hardAlpha;

            // Create an attribute instance mating that CM
            // CompositingMode MUST be SourceOver for Alpha to work properly!
            ImageAttributes iattr = new ImageAttributes();
            iattr.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            // Create a rectangle starting at our overlay point
            Rectangle r = new Rectangle(overlayPoint.X, overlayPoint.Y, bmpToOverlay.Width, bmpToOverlay.Height);

            // If we're sending in a graphics path, setup the area to be drawn
            if (incPath != null)
            {
                destGraphics.SetClip(incPath);
            }

            if (clipRegion != null)
            {
                // This replaces the clip set from incPath rather than combining with it. With both
                // given, the excluded region is cut from the current clip, and the result is still
                // limited to the path.
                destGraphics.SetClip(clipRegion, CombineMode.Exclude);
            }

            // If its anything but 0, we need to rotate it
            if (rotation != 0.0)
            {
                
                // Rotation is about the destination origin, not the overlay point, so a rotated
                // overlay moves as well as turning.
                destGraphics.RotateTransform(rotation);
            }

            // Do all of the above and draw the new imagae onto it.
            destGraphics.DrawImage(bmpToOverlay, r, 0, 0, bmpToOverlay.Width, bmpToOverlay.Height, GraphicsUnit.Pixel, iattr);
            // The clip and transform live only on this Graphics, so disposing it leaves destBmp
            // with no lasting state.
            destGraphics.Dispose();
            iattr.Dispose();
        }

        /// <summary>
        /// Helper that creates a Graphics BMP instance
        /// and then copies the source image and pushes that through as the target
        /// image to create a new bitmap from the specified Rectangle.
        /// </summary>
        /// <param name="inputImage"></param>
        /// <param name="newImage"></param>
        /// <param name="cropRectangle"></param>
        public static void QuickCropBitmap(Image inputImage, Image newImage, System.Drawing.Rectangle cropRectangle)
        {
            // Check for an empty rectangle before we try it
            if (cropRectangle.Width == 0 || cropRectangle.Height == 0)
            {
                // A zero-size crop leaves newImage untouched.
                return;
            }

            // Open a graphics instance to the proper graphics object
            Graphics gfxCrop = Graphics.FromImage(newImage);

            // Draw the target image onto that object going through the cropping rectangle
            gfxCrop.DrawImage(inputImage, new Rectangle(0, 0, cropRectangle.Width, cropRectangle.Height), cropRectangle, GraphicsUnit.Pixel);

            // Clean up anc close off the GDI Object
            gfxCrop.Dispose();
        }

        /// <summary>
        /// Applies the EXIF orientation by rotating the pixels in place and then deleting the tag,
        /// so running it twice does not rotate twice.
        /// </summary>
        public static void EXIFRotateImage(Image img)
        {
            if (Array.IndexOf(img.PropertyIdList, ExifOrientationId) > -1)
            {
                // The tag is a 16-bit value. Only its first byte is read, which holds the value
                // for little-endian data in the range 1-8.
                var orientation = (int)img.GetPropertyItem(ExifOrientationId).Value[0];
                // Unknown values are not rotated, but the tag is still removed.
                switch (orientation)
                {
                    case 1: // No rotation required.
                        break;
                    case 2:
                        img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        break;
                    case 3:
                        img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        break;
                    case 4:
                        img.RotateFlip(RotateFlipType.Rotate180FlipX);
                        break;
                    case 5:
                        img.RotateFlip(RotateFlipType.Rotate90FlipX);
                        break;
                    case 6:
                        img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        break;
                    case 7:
                        img.RotateFlip(RotateFlipType.Rotate270FlipX);
                        break;
                    case 8:
                        img.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        break;
                }
                // This EXIF data is now invalid and should be removed.
                img.RemovePropertyItem(ExifOrientationId);
            }
        }
    }
}
