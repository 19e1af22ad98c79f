/*
 * Unwraps a length-prefixed chunked byte stream. Each chunk starts with a text length line ended
 * by CR, followed by that many body bytes and a two-byte separator, and a length of zero ends the
 * data. ReadByte drives a two-state machine over the inner stream, buffering up to 4096 body bytes
 * at a time, and Read repeats ReadByte.
 */
using System;
using System.IO;
using App.Core;

namespace PdfSigning
{
	internal class LengthPrefixedStream : ByteStream
	{
		public LengthPrefixedStream(ByteStream inner)
		{
			this.inner = inner;
		}

		/// <summary>
		/// Serves buffered body bytes by position, then falls back to the inner stream once the
		/// buffer is used up or absent.
		/// </summary>
		private int NextByte()
		{
			if (this.chunk != null && this.position < this.chunk.Length)
			{
				return this.chunk[(int)this.position] & 255;
			}
			this.chunk = null;
			return this.inner.ReadByte();
		}

		public override int ReadByte()
		{
			if (this.finished)
			{
				return -1;
			}
			for (;;)
			{
				switch (this.state)
				{
				case HeaderState:
				{
					string text = "";
					int num;
					int num2;
					for (;;)
					{
						num = this.NextByte();
						if (num == -1)
						{
							this.finished = true;
							return -1;
						}
						if (num == 13)
						{
							break;
						}
						if (num != 10)
						{
							text += ((char)num).ToString();
						}
					}
					// Consumes the byte after CR without inspecting it.
					num = this.NextByte();
					this.chunkLength = StringUtil.ParseLong(text);
					if (this.chunkLength == 0L)
					{
						this.finished = true;
						this.chunk = null;
						return -1;
					}
					if (this.chunkLength < 0L)
					{
						this.finished = true;
						this.chunk = null;
						throw new IOException("Invalid chunk length.");
					}
					this.position = 0L;
					// Bodies longer than 4096 bytes are served from this buffer first and then
					// straight from the inner stream. For a 6000-byte chunk, 4096 bytes come from
					// the buffer and 1904 from inner ReadByte calls.
					this.chunk = new byte[(int)Math.Min(this.chunkLength, 4096L)];
					num2 = this.inner.Read(this.chunk);
					if (num2 <= 0)
					{
						this.chunk = null;
					}
					else if (num2 != this.chunk.Length)
					{
						this.chunk = StringUtil.SubArray(this.chunk, 0, num2);
					}
					this.state = BodyState;
					break;
				}
				case BodyState:
					break;
				default:
					return -1;
				}
				if (this.position < this.chunkLength)
				{
					break;
				}
				// Once the body is finished, the two separator bytes after it are skipped and the
				// state returns to reading a length line.
				this.chunk = null;
				this.NextByte();
				this.NextByte();
				this.state = HeaderState;
			}
			int num3 = this.NextByte();
			if (num3 < 0)
			{
				this.finished = true;
			}
			else
			{
				this.position += 1L;
			}
			return num3;
		}

		public override void Close()
		{
			this.chunk = null;
			this.inner.Close();
		}

		public override int Available()
		{
			if (this.finished)
			{
				return 0;
			}
			return this.inner.Available();
		}

		/// <summary>
		/// Returns fewer than buffer.Length bytes only at the end of the data.
		/// </summary>
		public override int Read(byte[] buffer)
		{
			for (int i = 0; i < buffer.Length; i++)
			{
				int num = this.ReadByte();
				if (num < 0)
				{
					return i;
				}
				buffer[i] = (byte)(255 & num);
			}
			return buffer.Length;
		}

		public const int HeaderState = 0;

		public const int BodyState = 1;

		private int state;

		private ByteStream inner;

		private long chunkLength;

		private long position;

		private bool finished;

		private byte[] chunk;
	}
}
