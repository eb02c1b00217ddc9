using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.IO;
using System.IO.IsolatedStorage;
using SmartPaletteQuantizer.Quantizers;
using SmartPaletteQuantizer.Ditherers;
using SmartPaletteQuantizer.Helpers;

namespace PhotoLib
{
	/// <summary>
	/// Class to encode an animated GIF
	/// </summary>
	public class EncodeGIF
	{
		/// <summary>
		/// Defaults only; AddFrame overwrites width and height with each frame's size before
		/// anything is written.
		/// </summary>
		protected int width = 320;							// image size
		protected int height = 240;
		protected int sample = 5;							// default sample interval for quantizer

		protected FileStream outputStream;
		/// <summary>
		/// Stays -1 unless Begin gets a gifRepeat of 0 or more; only a value of 0 or more makes
		/// AddFrame write the loop extension.
		/// </summary>
		protected int repeat = -1;							// no repeat
		protected int dispose = -1;							// disposal code (-1 = use default)
		protected bool firstFrame = true;
		protected int delay = 0;							// frame delay (hundredths)
		protected bool encodingStarted = false;
		protected int transIndex;							// transparent color index
		protected byte[] indexedPixels;						// pixels as indexes into colorTab
		protected int colorDepth;							// number of bit planes
		protected byte[] colorTab;							// RGB palette

		/// <summary>
		/// Start a new animaged gif encoding
		/// </summary>
		/// <param name="file">The filename to save</param>
		/// <param name="gifRepeat">How often the animation repeats: 0 forever, a negative value never</param>
		/// <param name="frameDelay">The delay between each frame</param>
		/// <param name="sampleSize">The sample size used for anaylizing the frames</param>
		/// <returns></returns>
		public Boolean Begin( string file, int gifRepeat, int frameDelay, int sampleSize = 5)
		{
			sample = sampleSize;
			delay = frameDelay;
			// A negative gifRepeat leaves repeat at -1, so no loop block is written; 0 loops
			// forever.
			if (gifRepeat >= 0)
			{
				repeat = gifRepeat;
			}
			// If the file cannot be created the exception is swallowed, encodingStarted stays
			// false, and AddFrame and End then do nothing.
			try {
				outputStream = new	FileStream(file, FileMode.Create, 
					FileAccess.ReadWrite, FileShare.None );  // always overwrite

				if (outputStream != null)
				{
					WriteString("GIF89a");  // header

					// this was done in AnalyzePixels, but needed right away here

					encodingStarted = true;
					transIndex = 0;

					firstFrame = true;
				}
			}
			catch (Exception)
			{
			}
			return encodingStarted;
		}

		/// <summary>
		/// Add the image (or video frame) as a frame to the animated gif
		/// </summary>
		/// <param name="image"></param>
		public void AddFrame(Image image)
		{
			// Frames given before a successful Begin or after End are dropped silently.
			if ((image == null) || !encodingStarted)
				return;

			long frameStart = outputStream.Position;
			try
			{
				width = image.Width;
				height = image.Height;

				// Must run first: it builds colorTab, indexedPixels and colorDepth, which every
				// write below reads.
				AnalyzePixels(image);		// encoder per frame

				// The first frame uses the global table, written right after the screen
				// descriptor; the loop extension must follow it and come before any image.
				if (firstFrame)
				{
					WriteLSD();				// logical screen descriptor
					WritePalette();			// global color table

					if (repeat >= 0)
					{
						WriteNetscapeExt();
					}
				}
				// A comment extension is written ahead of each frame's control extension; its text
				// must fit one sub-block of at most 255 ASCII bytes.
				WriteGraphicCtrlExt("GIF created by Limelight Photo Booth");		// write graphic control extension
				WriteImageDesc();		// image descriptor

				// Later frames carry their own palette, which must sit directly after the image
				// descriptor whose flags announce it.
				if (!firstFrame)
				{
					WritePalette();     // local color table
				}
				WritePixels();			// encoded image data
				firstFrame = false;
			}
			catch (Exception)
			{
				// A frame that fails partway is cut off again, so the file stays a valid GIF
				// without it, and the caller learns of the failure.
				outputStream.SetLength(frameStart);
				throw;
			}
		}

		/// <summary>
		/// We're done...
		/// </summary>
		public void End()
		{
			if (!encodingStarted)
			{
				return;
			}
			try
			{
				// A second End call returns early because encodingStarted is cleared here.
				outputStream.WriteByte((byte)0x3b);	// gif trailer
				outputStream.Flush();
				outputStream.Close();
				encodingStarted = false;
			}
			catch (Exception)
			{
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////
		private int GetColorIndex(int color, int[] table, int colorIndex)
		{
			// Linear search over the first colorIndex entries only; returns -1 when the colour is
			// not yet in the table.
			for (int i = 0; i < colorIndex; ++i)
			{
				if (table[i] == color)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Analyze image colors and create color map
		/// This is where the various GIF specific pixel formats get utilized,
		/// in combination with an X Y stride flag combo
		/// </summary>
		unsafe protected void AnalyzePixels(Image image)
		{
			// Builds an exact palette, one slot per distinct ARGB value in first-seen order, so
			// the image must hold at most 256 of them; AddImage quantizes to 256 beforehand.
			int w = image.Width;
			int h = image.Height;
			int index = 0;
			int rgbColorCount = 0;
			int[] rgbColorsTable = new int[256];
			colorTab = new byte[3 * 256];
			indexedPixels = new byte[w * h];

			int colorIndex = 0;

			// remap one pixel at a time
			Bitmap bitmap = (Bitmap)image;
			var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
			// Requesting Format32bppArgb hands back BGRA bytes whatever the source pixel format
			// is; the cast above requires a Bitmap.
			var bitmapData = bitmap.LockBits(
				rect,
				System.Drawing.Imaging.ImageLockMode.ReadOnly,
				System.Drawing.Imaging.PixelFormat.Format32bppArgb
			);

			// For 32-bit pixels the stride is normally width*4, so padding is 0, but the offset
			// below accounts for it either way.
			var padding = bitmapData.Stride - (bitmap.Width * 4);

			var ptr = (byte*)bitmapData.Scan0.ToPointer();

			for (var y = 0; y < bitmap.Height; y++)			// raster y
			{
				for (int xx = 0; xx < bitmap.Width; xx++)	// raster x
				{
					// Get the pixel
					// 4 bytes per pixel
					var index2 = (xx + (y*w)) * 4 + y * padding;

					// pixel are in BGRA order in a windows bitmap
					var b = ptr[index2 + 0];
					// Offset works out to y*stride + x*4; e.g. pixel (2,1) in a 3-wide image is
					// (2+3)*4 + 0 = 20 = 12 + 8.
					var g = ptr[index2 + 1];
					var r = ptr[index2 + 2];
					var a = ptr[index2 + 3];
					// Alpha is part of the key, so equal RGB with different alpha takes two slots
					// even though the palette stores only RGB.
					var color = b | g << 8 | r << 16 | a << 24;
					var index0 = GetColorIndex(color, rgbColorsTable, rgbColorCount);
					if (index0 >= 0)
						indexedPixels[index] = (byte)(index0);		// map new color to palette
					else   // new color
					{
						rgbColorsTable[rgbColorCount] = color;
						indexedPixels[index] = (byte)rgbColorCount;
						// add new color to the color table
						colorTab[colorIndex++] = (byte)r;
						colorTab[colorIndex++] = (byte)g;
						colorTab[colorIndex++] = (byte)b;
						rgbColorCount++;
					}
					++index;
				} // raster x
			}  // raster y
			bitmap.UnlockBits(bitmapData);
                // Overrides the transIndex of 0 set in Begin, so no transparency flag is written;
                // colour depth 8 is passed to the LZW encoder.
                transIndex = -1; colorDepth = 8;

		}

		/// <summary>
		/// Write graphics control extension
		/// </summary>
		protected void WriteGraphicCtrlExt(string comment)
		{
			// comment
			if (!string.IsNullOrEmpty(comment))
			{
				outputStream.WriteByte(0x21);	// extension introducer
				outputStream.WriteByte(0xfe);	// comment extension label
				var commentBytes = System.Text.Encoding.ASCII.GetBytes(comment);
				outputStream.WriteByte((byte)commentBytes.Length);
				outputStream.Write(commentBytes, 0, commentBytes.Length);
				outputStream.WriteByte(0x00);
			}

			// actual extension
			outputStream.WriteByte(0x21);	// extension introducer
			outputStream.WriteByte(0xf9);	// GCE lable
			outputStream.WriteByte(4);		// data block size

			int transp;
			int disp;
			if (transIndex < 0)
			{
				transp = 0;
				disp = 0;
			}
			else
			{
				transp = 1;
				disp = 2;
			}

			// A non-negative dispose overrides the derived value, masked to the 3-bit field.
			if (dispose >= 0)
			{
				disp = dispose & 7;
			}

			// packed fields
			outputStream.WriteByte(Convert.ToByte(0 |	// 1:3 reserved
				disp << 2 |	// 4:6 disposal
				0 |	// 7   user input - 0 =none
				transp));	// 8   transparency flag

			WriteShort(delay);			// delay x 1/100 sec
			// The field is always written; 0 is used when there is no transparent index.
			outputStream.WriteByte(Convert.ToByte(transIndex >= 0 ? transIndex : 0));		// transparent color index
			outputStream.WriteByte(0x00);		// block terminator
		}

		/// <summary>
		/// Write image descriptor
		/// </summary>
		protected void WriteImageDesc()
		{
			outputStream.WriteByte(0x2c);			// image separator
			WriteShort(0);			// image position x,y = 0,0
			WriteShort(0);
			WriteShort(width);			// image size
			WriteShort(height);

			// packed fields
			if (firstFrame)
			{
				// no LCT  - GIF Image is not interlaced
				outputStream.WriteByte(0);
			}
			else
			{
				// specify normal LCT
				outputStream.WriteByte(Convert.ToByte(
				  0x80 |	// 1 local color table  1=yes
				  0x00 |	// 2 interlace - 0=no
				  0x00 |	// 3 sorted - 0=no
				  0x00 |	// 4-5 reserved
				  7));	// 6-8 size of color table

			}

		}

		/// <summary>
		/// Write logical screen descriptor
		/// </summary>
		protected void WriteLSD()
		{
			// logical screen size
			WriteShort(width);
			WriteShort(height);

			// packed fields
			outputStream.WriteByte(Convert.ToByte(0xF0 |    // 1 global color table flag = 1, 2-4 color resolution = 7
				0x00 |
				0x00 |	// 5 gct sort flag = 0
				7));	// 6-8 gct size = 7

			outputStream.WriteByte(0);			// background color index
			outputStream.WriteByte(0);			// pixel aspect ratio - assume 1:1
		}

		/// <summary>
		/// write Netscape extension to define repeat count
		/// More often known as animation (will repeat, will not stop...)
		/// </summary>
		protected void WriteNetscapeExt()
		{
			outputStream.WriteByte(0x21);				// extension introducer
			outputStream.WriteByte(0xff);				// app extension label
			outputStream.WriteByte(11);					// block size
			WriteString("NETSCAPE2.0");					// app id + auth code
			outputStream.WriteByte(3);					// sub-block size
			outputStream.WriteByte(1);					// loop sub-block id
			// Written as two little-endian bytes, so counts above 65535 lose their high bits.
			WriteShort(repeat);							// loop count (extra iterations, 0=repeat forever)
			outputStream.WriteByte(0);					// block terminator
		}

		/// <summary>
		/// Write color table
		/// </summary>
		protected void WritePalette()
		{
			outputStream.Write(colorTab, 0, colorTab.Length);
			// colorTab is always 768 bytes from AnalyzePixels, so n is 0 and unused entries stay
			// zero.
			int n = (3 * 256) - colorTab.Length;
			for (int i = 0; i < n; ++i)
			{
				outputStream.WriteByte(0);
			}
		}

		/// <summary>
		/// Encode and write pixel data
		/// </summary>
		protected void WritePixels()
		{
			EncodeLZW encoder = new EncodeLZW(width, height, indexedPixels, colorDepth);
			encoder.Encode(outputStream);
		}

		/// <summary>
		/// Write a 16-bit value to stream
		/// </summary>
		protected void WriteShort(int value)
		{
			// Little-endian, low byte first; e.g. 320 (0x0140) is written as 0x40, 0x01.
			outputStream.WriteByte(Convert.ToByte(value & 0xff));
			outputStream.WriteByte(Convert.ToByte((value >> 8) & 0xff));
		}

		/// <summary>
		/// Write string to stream
		/// </summary>
		protected void WriteString(string s)
		{
			char[] chars = s.ToCharArray();
			for (int i = 0; i < chars.Length; ++i)
			{
				// Each char is cut to its low byte, so only ASCII text comes through unchanged.
				byte c = (byte)chars[i];
				outputStream.WriteByte(c);
			}
		}

		/**
		 * Creates an animated gif from conventual image files
		 * */
		private static System.Drawing.Image overlayImage = null;
		/// <summary>
		/// Frames stay alive until the whole GIF is written, then are disposed; the list is shared
		/// by every call.
		/// </summary>
		private static List<Image> disposeList = new List<System.Drawing.Image>();
		public static void CreateAnimatedGifFromFiles
		(
		  string outFile,
		  List<string> filePaths,
		  int rotation,
		  int repeatCount,
		  TimeSpan delayBetweenFrames,
		  int maxWidth,
		  int maxHeight,
		  string overlayFilename,
		  SmartPaletteQuantizer.Quantizers.IColorQuantizer quantizer,
		  SmartPaletteQuantizer.Ditherers.IColorDitherer ditherer
		)
		{

			//--> Loads overlay image if exists
			if ((overlayImage == null) && (overlayFilename != null) && (!String.IsNullOrWhiteSpace(overlayFilename)))
			{
				try
				{
					overlayImage = Image.FromFile(overlayFilename, true);
				}
				catch
				{
				}
			}

			EncodeGIF encoder = new EncodeGIF();
			// Converts to GIF hundredths of a second: 500 ms gives 50. The result of Begin is not
			// checked; frames are just skipped if it failed.
			encoder.Begin(outFile, repeatCount, (int)(delayBetweenFrames.TotalMilliseconds / 10), 5);

			// A file that cannot be read stops the GIF there; it is still closed and the frames
			// and overlay released before the error reaches the caller.
			try
			{
				filePaths.ForEach(f =>
				{
					AddImage(f, rotation, maxWidth, maxHeight, overlayImage, encoder, quantizer, ditherer);
				});
			}
			finally
			{
				encoder.End();

				disposeList.ForEach(i => i.Dispose());
				disposeList.Clear();

				// The overlay belongs to this call; the next call loads its own, or none.
				overlayImage?.Dispose();
				overlayImage = null;
			}

			GC.Collect(); // Because we later remove the gif file.
		}

		public static void AddImage(string file, int rotation, int maxWidth, int maxHeight, Image overlayImage, EncodeGIF encoder,
			SmartPaletteQuantizer.Quantizers.IColorQuantizer quantizer,
			SmartPaletteQuantizer.Ditherers.IColorDitherer ditherer)
		{
			using (Image img = Image.FromFile(file, true))
			{
				//--> Fix potential rotation
				switch (rotation)
				{
					// Only 90, 180 and 270 rotate; any other value leaves the image unchanged.
					case 90:
						img.RotateFlip(RotateFlipType.Rotate90FlipNone);
						break;
					case 180:
						img.RotateFlip(RotateFlipType.Rotate180FlipNone);
						break;
					case 270:
						img.RotateFlip(RotateFlipType.Rotate270FlipNone);
						break;
				}
				int width  = img.Width;
				int height = img.Height;
				// Updates width and height in place before the bitmap is scaled to them.
				ImageHelper.AspectResize(ref width, ref height, maxWidth, maxHeight);
				Bitmap outImg = new Bitmap(img, new Size(width, height));

				//--> Adds overlay image (if any)
				if (overlayImage != null)
				{
					using (Graphics gfx = Graphics.FromImage(outImg))
					{
						// The overlay is stretched to the output size and drawn over the whole
						// frame.
						using (Bitmap overlay = new Bitmap(overlayImage, outImg.Width, outImg.Height))
						{
							gfx.DrawImage(overlay, new Point(0, 0));
						}
					}
				}

				// Disposes the unquantized bitmap; outImg is replaced by the 256-colour result,
				// which AnalyzePixels needs.
				using (Bitmap bmp = outImg)
				{
					outImg = SmartPaletteQuantizer.Helpers.ImageBuffer.QuantizeImage(bmp, quantizer, ditherer, 256, 1) as Bitmap;
				}

				// If the quantizer result is not a Bitmap, outImg is null and AddFrame ignores it.
				encoder.AddFrame(outImg);
				disposeList.Add(outImg);
			}
		}
	}
}
