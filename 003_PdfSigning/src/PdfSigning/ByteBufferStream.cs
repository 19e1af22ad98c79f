/*
 * Acts as an in-memory byte stream that can be read while more bytes are appended. Write enlarges
 * the array and appends at its end. ReadByte advances a read position and drops the consumed
 * prefix once more than 65536 bytes have been read. Read and ReadAsync both loop over ReadByte.
 */
namespace PdfSigning
{
	using System;
    using System.Threading;
    using System.Threading.Tasks;
    using App.Core;
	using System.Runtime.CompilerServices;

	internal class ByteBufferStream : ByteStream
	{
		internal byte[] buffer;
		internal int readPosition;

		public ByteBufferStream(byte[] data)
		{
			this.buffer = data;
		}

		public byte[] GetBuffer()
		{
			return buffer;
		}

		public override void Write(byte[] data)
		{
			this.Write(data, 0, data.Length);
		}

		public override void Write(byte[] data, int offset, int count)
		{
			// Grows to exactly end + count, keeping the old bytes at their offsets.
			int end = this.buffer.Length;
			if (count > 0)
			{
				byte[] newData = new byte[this.buffer.Length];
				Array.Copy(buffer, 0, newData, 0, buffer.Length);
				// Example: a 10-byte buffer and a 4-byte write give a 14-byte array, with the new
				// bytes at indexes 10 to 13.
				this.buffer = new byte[count + end];
				Array.Copy(newData, 0, buffer, 0, newData.Length);
			}

			// Writes are appended after the bytes already held, so unread bytes stay ahead of
			// them.
			Array.Copy(data, offset, buffer, end, count);
		}

		public override int ReadByte()
		{
			// Example: with readPosition at 65537 in a 70000-byte array, the remaining 4463 bytes
			// move to a new array that starts at index 0.
			if (readPosition > 65536)
			{
				// Drop the data already read once more than 65536 bytes have been read
				byte[] newData = new byte[this.buffer.Length - readPosition];
				Array.Copy(this.buffer, readPosition, newData, 0, this.buffer.Length - readPosition);
				this.buffer = newData;
				readPosition = 0;
			}

			if (readPosition >= buffer.Length)
			{
				return -1;
			}

			return buffer[readPosition++] & 255;
		}

		public override int Read(byte[] data)
		{
			return Read(data, 0, data.Length);
		}

        public override async Task<int> ReadAsync(byte[] data)
        {
            return await ReadAsync(data, 0, data.Length);
        }

        public override int Read(byte[] data, int offset, int count)
		{
			int i = 0;
			int nextValue = -1;
			for (; i < count; i++)
			{
				nextValue = ReadByte();
				if (nextValue == -1)
				{
					break;
				}

				// A null array still consumes the bytes, so a caller can use it to skip input.
				if (data != null)
				{
					data[offset + i] = (byte)nextValue;
				}
			}

			return i;
		}

		/// <summary>
		/// Runs synchronously through ReadByte and does not consult the token.
		/// </summary>
		public override async Task<int> ReadAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
		{
			int i = 0;
			int nextValue = -1;
			for (; i < count; i++)
			{
				nextValue = ReadByte();
				if (nextValue == -1)
				{
					break;
				}

				if (data != null)
				{
					data[offset + i] = (byte)nextValue;
				}
			}

			return i;
		}
	}
}
