/*
 * Decodes base64 text bytes into binary, skipping any byte that the lookup table marks negative or
 * that falls outside it. Decode groups valid values into quads of four and emits one to three
 * bytes per quad. The quad and its fill count live in instance fields, so a group split across two
 * Decode calls is finished by the next call on the same instance.
 */
using System;

namespace PdfSigning
{
	internal class Base64Decoder
	{
		public Base64Decoder()
		{
		}

		public byte[] Decode(byte[] inBytes, int offset, int length)
		{
			int end = length + offset;
			ByteBuffer output = new ByteBuffer();
			int pos = offset;
			while (pos < end)
			{
				while (this.quadCount < 4)
				{
					if (pos >= end)
					{
						return output.ToArray();
					}
					if (inBytes[pos] < TableLength && DecodeTable[inBytes[pos]] >= 0)
					{
						this.quad[this.quadCount++] = DecodeTable[inBytes[pos]];
					}
					pos++;
				}
				int count;
				// A table value of 99 in the last slot, or in the last two, cuts the quad's output
				// to two bytes or to one.
				if (this.quad[3] == 99)
				{
					count = this.quad[2] == 99 ? 1 : 2;
				}
				else
				{
					count = 3;
				}
				switch (count)
				{
				case 1:
					output.Append((byte)((this.quad[0] << 2 | this.quad[1] >> 4) & 255));
					break;
				case 2:
					output.Append((byte)((this.quad[0] << 2 | this.quad[1] >> 4) & 255));
					output.Append((byte)((this.quad[1] << 4 | this.quad[2] >> 2) & 255));
					break;
				case 3:
					output.Append((byte)((this.quad[0] << 2 | this.quad[1] >> 4) & 255));
					output.Append((byte)((this.quad[1] << 4 | this.quad[2] >> 2) & 255));
					output.Append((byte)((this.quad[2] << 6 | (byte)this.quad[3]) & 255));
					break;
				}
				this.quadCount = 0;
			}
			return output.ToArray();
		}

		static Base64Decoder()
		{
			sbyte[] values = new sbyte[]
			{
				-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
				-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1,
				-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, 62, -1, -1, -1, 63,
				52, 53, 54, 55, 56, 57, 58, 59, 60, 61, -1, -1, -1, 99, -1, -1,
				-1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14,
				15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, -1, -1, -1, -1, -1,
				-1, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40,
				41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51
			};
			Array.Copy(values, DecodeTable, values.Length);
		}

		/// <summary>
		/// The static constructor fills this table. Codes of 128 and above never index it, because
		/// Decode checks TableLength first.
		/// </summary>
		private static sbyte[] DecodeTable = new sbyte[128];

		private static int TableLength = Base64Decoder.DecodeTable.Length;

		private int quadCount;

		private sbyte[] quad = new sbyte[4];
	}
}
