using System;
using System.Collections.Generic;
using System.IO;

namespace PhotoLib
{
	/// <summary>
	/// LZW compression of one frame's palette indexes into GIF image data
	/// </summary>
	public class EncodeLZW
	{
		private const int MaxBits = 12;
		private const int TableSize = 1 << MaxBits;		// codes 0..4095

		private int imgW, imgH;
		private byte[] pixels;
		private int initCodeSize;						// LZW minimum code size

		private Stream output;
		private byte[] block = new byte[255];			// current data sub-block
		private int blockLength;
		private int bitBuffer;							// bits not yet written, low bits first
		private int bitCount;

		private int codeSize;							// bits per code now
		private int nextCode;							// next free table code
		private int clearCode;

		public EncodeLZW(int width, int height, byte[] pixels, int colorDepth)
		{
			imgW = width;
			imgH = height;
			this.pixels = pixels;
			initCodeSize = Math.Max(2, colorDepth);
		}

		/// <summary>
		/// Write the code size byte, the codes in sub-blocks and the block terminator
		/// </summary>
		public void Encode(Stream os)
		{
			output = os;
			output.WriteByte((byte)initCodeSize);
			clearCode = 1 << initCodeSize;
			var table = new Dictionary<int, int>();		// (prefix code << 8 | pixel) -> code

			ResetCodes();
			WriteCode(clearCode);
			int count = imgW * imgH;
			int prefix = pixels[0];
			for (int i = 1; i < count; ++i)
			{
				int c = pixels[i];
				int key = (prefix << 8) | c;
				int code;
				if (table.TryGetValue(key, out code))
				{
					prefix = code;
					continue;
				}
				WriteCode(prefix);
				prefix = c;
				if (nextCode < TableSize)
				{
					table[key] = nextCode++;
				}
				else
				{
					// table full: start again
					WriteCode(clearCode);
					table.Clear();
					ResetCodes();
				}
			}
			WriteCode(prefix);
			WriteCode(clearCode + 1);					// end of information

			if (bitCount > 0)
			{
				AddByte((byte)bitBuffer);
			}
			FlushBlock();
			output.WriteByte(0);						// block terminator
		}

		private void ResetCodes()
		{
			codeSize = initCodeSize + 1;
			nextCode = clearCode + 2;
		}

		private void WriteCode(int code)
		{
			bitBuffer |= code << bitCount;
			bitCount += codeSize;
			while (bitCount >= 8)
			{
				AddByte((byte)bitBuffer);
				bitBuffer >>= 8;
				bitCount -= 8;
			}
			// the decoder adds its entry for this code one step behind, so widen once the
			// last code of this width has been handed out
			if (nextCode > (1 << codeSize) - 1 && codeSize < MaxBits)
			{
				codeSize++;
			}
		}

		private void AddByte(byte b)
		{
			block[blockLength++] = b;
			if (blockLength == block.Length)
			{
				FlushBlock();
			}
		}

		private void FlushBlock()
		{
			if (blockLength > 0)
			{
				output.WriteByte((byte)blockLength);
				output.Write(block, 0, blockLength);
				blockLength = 0;
			}
		}
	}
}
