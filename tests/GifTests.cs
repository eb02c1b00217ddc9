/*
 * Tests EncodeGIF's writing and GifBlock's reading. WriteGif drives the encoder through Begin, one
 * AddFrame per bitmap, and End. The output is then either opened with System.Drawing to compare
 * frame counts and pixel colours, or walked block by block with GifBlock.ReadBlock up to the
 * trailer. An exact first-seen-order quantizer lets the animated-GIF tests predict every pixel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;
using PhotoLib;
using PhotoLib.Decoding;
using SmartPaletteQuantizer.Helpers;
using SmartPaletteQuantizer.Quantizers;

namespace MosaicWall.Tests
{
    public class GifTests
    {
        /// <summary>
        /// The repeat value goes to Begin unchanged. The 10 passed with it comes back as each
        /// graphic control block's Delay in the block-reading test.
        /// </summary>
        static string WriteGif(int repeat, params Bitmap[] frames)
        {
            string file = Path.Combine(TestFolder.Create(), "out.gif");
            var encoder = new EncodeGIF();
            Assert.True(encoder.Begin(file, repeat, 10));
            foreach (var frame in frames)
                encoder.AddFrame(frame);
            encoder.End();
            return file;
        }

        [Fact]
        public void EncodeGIF_WritesFramesThatReadBack()
        {
            Bitmap blue = ImageUtilTests.Filled(4, 3, Color.Blue);
            // The yellow pixel proves the second frame carries its own pixels, not a copy of the
            // first.
            blue.SetPixel(1, 1, Color.Yellow);
            string file = WriteGif(1, ImageUtilTests.Filled(4, 3, Color.Red), blue);
            using (var gif = (Bitmap)Image.FromFile(file))
            {
                Assert.Equal(2, gif.GetFrameCount(FrameDimension.Time));
                Assert.Equal(Color.Red.ToArgb(), gif.GetPixel(2, 2).ToArgb());
                gif.SelectActiveFrame(FrameDimension.Time, 1);
                Assert.Equal(Color.Yellow.ToArgb(), gif.GetPixel(1, 1).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), gif.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void EncodeGIF_LargeImageGrowsCodesAndRefillsTable()
        {
            // 256 colours in a pseudo-random order fill the 4096-entry table several times
            var bmp = new Bitmap(160, 120);
            var random = new Random(7);
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    // Red is c, so each of the 256 values of c gives a distinct colour. That fits
                    // one palette, so every pixel must read back exactly. The fixed seed 7 keeps
                    // the image the same on every run.
                    int c = random.Next(256);
                    bmp.SetPixel(x, y, Color.FromArgb(c, 255 - c, (c * 7) & 255));
                }
            string file = WriteGif(0, bmp);
            using (var gif = (Bitmap)Image.FromFile(file))
            {
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                        Assert.Equal(bmp.GetPixel(x, y).ToArgb(), gif.GetPixel(x, y).ToArgb());
            }
        }

        /// <summary>
        /// A caller's quantizer: the palette is every colour seen, in the order first seen.
        /// </summary>
        class ExactQuantizer : IColorQuantizer
        {
            /// <summary>
            /// Colours are kept in first-seen order. GetPaletteIndex maps an unseen colour, where
            /// IndexOf gives -1, to index 0.
            /// </summary>
            List<Color> colors = new List<Color>();
            public bool AllowParallel => false;
            /// <summary>
            /// Visits every pixel row by row: for width 20, i = 23 gives the point (3, 1).
            /// </summary>
            public IList<Point> GetPointPath(int width, int height) =>
                Enumerable.Range(0, width * height).Select(i => new Point(i % width, i / width)).ToList();
            public void Prepare(ImageBuffer image) => colors.Clear();
            public void AddColor(Color color, int x, int y) { if (!colors.Contains(color)) colors.Add(color); }
            public List<Color> GetPalette(int colorCount) => colors.Take(colorCount).ToList();
            public int GetPaletteIndex(Color color, int x, int y) => Math.Max(0, colors.IndexOf(color));
            public int GetColorCount() => colors.Count;
            public void Finish() { }
        }

        [Fact]
        public void CreateAnimatedGifFromFiles_ResizesEachFile()
        {
            string folder = TestFolder.Create();
            var files = new List<string>();
            foreach (var color in new[] { Color.Red, Color.Green, Color.Blue })
            {
                string file = Path.Combine(folder, color.Name + ".png");
                ImageUtilTests.Filled(40, 20, color).Save(file, ImageFormat.Png);
                files.Add(file);
            }
            string gifFile = Path.Combine(folder, "anim.gif");
            // Each 40×20 file is fitted into a 20×20 box and keeps its 2:1 shape, giving the 20×10
            // size checked below.
            EncodeGIF.CreateAnimatedGifFromFiles(gifFile, files, 0, 1, TimeSpan.FromMilliseconds(500), 20, 20, null,
                new ExactQuantizer(), null);
            using (var gif = (Bitmap)Image.FromFile(gifFile))
            {
                Assert.Equal(3, gif.GetFrameCount(FrameDimension.Time));
                Assert.Equal(new Size(20, 10), gif.Size);
                gif.SelectActiveFrame(FrameDimension.Time, 2);
                Assert.Equal(Color.Blue.ToArgb(), gif.GetPixel(5, 5).ToArgb());
            }
        }

        [Fact]
        public void CreateAnimatedGifFromFiles_DrawsOnlyThisCallsOverlay()
        {
            string folder = TestFolder.Create();
            string photo = Path.Combine(folder, "red.png");
            ImageUtilTests.Filled(20, 10, Color.Red).Save(photo, ImageFormat.Png);
            string overlay = Path.Combine(folder, "overlay.png");
            ImageUtilTests.Filled(20, 10, Color.Blue).Save(overlay, ImageFormat.Png);
            // The first call passes the opaque blue overlay, which covers the whole photo. The
            // second passes null and must show plain red, proving no overlay lingers from the
            // earlier call.
            foreach (var expected in new[] { Color.Blue, Color.Red })
            {
                string gifFile = Path.Combine(folder, expected.Name + ".gif");
                EncodeGIF.CreateAnimatedGifFromFiles(gifFile, new List<string> { photo }, 0, 0, TimeSpan.FromMilliseconds(500), 20, 20,
                    expected == Color.Blue ? overlay : null, new ExactQuantizer(), null);
                using (var gif = (Bitmap)Image.FromFile(gifFile))
                    Assert.Equal(expected.ToArgb(), gif.GetPixel(5, 5).ToArgb());
            }
        }

        /// <summary>
        /// Reads blocks from just past the global colour table until a GifTrailer, handing each
        /// call a fresh empty extension list. The seek relies on the encoder writing a full
        /// 256-entry table of 3 bytes each.
        /// </summary>
        static List<GifBlock> ReadBlocks(Stream stream, bool metadataOnly)
        {
            stream.Seek(6 + 7 + 768, SeekOrigin.Begin);	// header, screen descriptor, global colour table
            var blocks = new List<GifBlock>();
            GifBlock block;
            do
            {
                block = GifBlock.ReadBlock(stream, new List<GifExtension>(), metadataOnly);
                blocks.Add(block);
            } while (!(block is GifTrailer));
            return blocks;
        }

        [Fact]
        public void ReadBlock_ReadsEveryBlockUpToTheTrailer()
        {
            string file = WriteGif(2, ImageUtilTests.Filled(4, 3, Color.Red), ImageUtilTests.Filled(4, 3, Color.Blue));
            using (var stream = new MemoryStream(File.ReadAllBytes(file)))
            {
                // The same stream serves both passes; ReadBlocks seeks back itself, so each pass
                // starts at the first block.
                foreach (bool metadataOnly in new[] { true, false })
                {
                    var blocks = ReadBlocks(stream, metadataOnly);
                    // The looping extension appears once, then a comment, a graphic control block
                    // and a frame for each of the two frames, and finally the trailer.
                    Assert.Equal(new[] { typeof(GifApplicationExtension),
                        typeof(GifCommentExtension), typeof(GifGraphicControlExtension), typeof(GifFrame),
                        typeof(GifCommentExtension), typeof(GifGraphicControlExtension), typeof(GifFrame),
                        typeof(GifTrailer) }, blocks.Select(b => b.GetType()));
                    Assert.Equal("NETSCAPE2.0", ((GifApplicationExtension)blocks[0]).ApplicationIdentifier);
                    Assert.StartsWith("GIF created by", ((GifCommentExtension)blocks[1]).Text);
                    Assert.Equal(10, ((GifGraphicControlExtension)blocks[2]).Delay);
                    Assert.Equal(GifBlockKind.Control, blocks[2].Kind);
                    Assert.Equal(GifBlockKind.GraphicRendering, blocks[3].Kind);
                    // With metadataOnly set, the frame's image data is skipped and left null.
                    Assert.Equal(metadataOnly, ((GifFrame)blocks[6]).ImageData == null);
                }
            }
        }

        [Fact]
        public void ReadBlock_RepeatZeroLoopsForeverNegativeHasNoLoopExtension()
        {
            // A negative repeat writes no looping extension, so the first block is the comment.
            string file = WriteGif(-1, ImageUtilTests.Filled(4, 3, Color.Red));
            using (var stream = new MemoryStream(File.ReadAllBytes(file)))
            {
                Assert.IsType<GifCommentExtension>(ReadBlocks(stream, true)[0]);
            }

            byte[] gif = File.ReadAllBytes(WriteGif(0, ImageUtilTests.Filled(4, 3, Color.Red)));
            // The +3 skips the extension introducer 0x21, the application label 0xFF and the block
            // size 11 before the identifier.
            int loop = 6 + 7 + 768 + 3;	// header, screen descriptor, global colour table, extension start
            Assert.Equal("NETSCAPE2.0", System.Text.Encoding.ASCII.GetString(gif, loop, 11));
            // A 3-byte sub-block with id 1, then a little-endian loop count of 0, which means loop
            // forever.
            Assert.Equal(new byte[] { 3, 1, 0, 0 }, gif.Skip(loop + 11).Take(4));
        }

        [Fact]
        public void ReadBlock_RejectsCutStreamAndUnknownBytes()
        {
            byte[] gif = File.ReadAllBytes(WriteGif(0, ImageUtilTests.Filled(4, 3, Color.Red)));
            var none = new List<GifExtension>();
            // A stream cut 10 bytes short ends mid-block. 0x42 is neither an extension, an image
            // nor a trailer introducer. After 0x21, 0x42 is no known extension label.
            Assert.Throws<EndOfStreamException>(() => ReadBlocks(new MemoryStream(gif, 0, gif.Length - 10), false));
            Assert.Throws<InvalidDataException>(() => GifBlock.ReadBlock(new MemoryStream(new byte[] { 0x42 }), none, false));
            Assert.Throws<InvalidDataException>(() => GifBlock.ReadBlock(new MemoryStream(new byte[] { 0x21, 0x42 }), none, false));
        }
    }
}
