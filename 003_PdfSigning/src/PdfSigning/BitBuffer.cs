/*
 * Packs bit fields of varying width into a growable byte array, least significant bit first, and
 * lets a reader drain the finished bytes. WriteBits gathers bits in an accumulator and moves them
 * out two bytes at a time. AlignToByte and Drain push out the leftover bits. Drain copies the
 * bytes between the read and write offsets and rewinds both once they meet.
 */
namespace PdfSigning
{
	using System;

	//============================================
	// Utility
	//============================================
	internal class BitBuffer
	{
		public const int BufferSize = 33068;
		protected internal byte[] buffer;
		internal int readOffset;
		internal int writeOffset;
		internal int bitAccumulator;
		internal int bitCount;
		/// <summary>
		/// Set twenty bytes below capacity, so that a two-byte write after the growth check still
		/// fits in the array.
		/// </summary>
		internal int flushThreshold;

        public BitBuffer()
		{
			buffer = new byte[BufferSize];
			flushThreshold = BufferSize - 20;
		}

		public void Reset()
		{
			this.readOffset = 0;
			this.writeOffset = 0;
			this.bitCount = 0;
		}

		public void Grow()
		{
            var abyte0 = new byte[this.buffer.Length * 2];
			Array.Copy(this.buffer, 0, abyte0, 0, this.buffer.Length);
			this.buffer = abyte0;
			flushThreshold = this.buffer.Length - 20;
		}

		public void AlignToByte()
		{
			if (this.writeOffset == this.buffer.Length)
			{
				this.Grow();
			}

			if (bitCount > 0) 
			{
				buffer[writeOffset++] = (byte)bitAccumulator;
			}

			if (bitCount > 8)
			{
				buffer[writeOffset++] = (byte)(bitAccumulator >> 8);
			}

			bitAccumulator = 0;
			bitCount = 0;
		}

		public void WriteBits(int value, int bits)
		{
			// Example: WriteBits(5, 3) and then WriteBits(0x1FFF, 13) gives an accumulator of
			// 0xFFFD holding 16 bits, so the bytes 0xFD and then 0xFF are written.
			bitAccumulator |= value << bitCount;
			bitCount += bits;
			if (bitCount >= 16)
			{
				if (writeOffset > flushThreshold)
				{
					Grow();
				}

				buffer[writeOffset++] = (byte)(bitAccumulator);
				buffer[writeOffset++] = (byte)(bitAccumulator >> 8);

				bitAccumulator >>= 16;
				bitCount -= 16;
			}
		}

		public bool IsEmpty()
		{
			return (writeOffset == 0);
		}

		public int Drain(byte[] output, int offset, int count)
		{
			if (bitCount >= 8)
			{
				buffer[writeOffset++] = (byte)bitAccumulator;
				bitAccumulator >>= 8;
				bitCount -= 8;
			}

			count = Math.Min(count, writeOffset - readOffset);
			Array.Copy(buffer, readOffset, output, offset, count);
			readOffset += count;
			if (readOffset == writeOffset) 
			{
               // Rewinding lets later writes reuse the array from the start.
               writeOffset = readOffset = 0;
			}
			return count;
		}
	}
}
