using System.Drawing;

namespace SmartPaletteQuantizer.Helpers
{
    /// <summary>
    /// One pixel of an ImageBuffer: its position, and its colour to read and change.
    /// </summary>
    public class Pixel
    {
        private readonly ImageBuffer buffer;

        public Pixel(ImageBuffer buffer, int x, int y)
        {
            this.buffer = buffer;
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }

        public Color Color
        {
            get { return Color.FromArgb(buffer.Argb[Y * buffer.Width + X]); }
            set { buffer.Argb[Y * buffer.Width + X] = value.ToArgb(); }
        }
    }
}
