/*
 * Strips a BEGIN CMS / END CMS marker wrapper from data fed in chunks. ProcessChunk first gathers
 * enough bytes to compare against BeginMarker. While in the body, it holds back any tail that may
 * be the end marker, so only the text between the markers is exposed through GetOutputBuffer,
 * GetOutputOffset and GetOutputCount. A true return means those three describe this chunk's
 * output; false means the caller should use its own input unchanged.
 */
using System;

namespace PdfSigning
{
	internal class PemStreamFilter
	{
		public byte[] GetOutputBuffer()
		{
			return this.outputBuffer;
		}

		public int GetOutputOffset()
		{
			return this.outputOffset;
		}

		public int GetOutputCount()
		{
			return this.outputCount;
		}

		public bool IsInPemBody()
		{
			return this.inBody;
		}

		/// <summary>
		/// At the end of input, throws if a body was opened but the held bytes do not end with
		/// EndMarker. It returns bytes still held from a partial header match that never completed,
		/// and null otherwise.
		/// </summary>
		public byte[] TakeCompletedBlock()
		{
			if (this.inBody && !ByteBuffer.EndsWith(this.pending.ToArray(), PemStreamFilter.EndMarker))
			{
				throw new PdfException(10000, "Invalid PEM data.");
			}
			if (this.checkingHeader && this.pending.GetLength() > 0 && !this.inBody)
			{
				byte[] result = this.pending.ToArray();
				this.pending.Clear();
				this.checkingHeader = this.inBody = false;
				return result;
			}
			return null;
		}

		public bool ProcessChunk(byte[] inBytes, int offset, int length)
		{
			bool result = false;
			if (this.checkingHeader)
			{
				// Takes only as many bytes as the begin marker still needs, capped by the chunk
				// length.
				int num = PemStreamFilter.BeginMarker.Length - this.pending.GetLength();
				if (length < num)
				{
					num = length;
				}
				this.pending.AppendRange(inBytes, offset, offset + num);
				if (ByteBuffer.StartsWith(PemStreamFilter.BeginMarker, this.pending.ToArray()))
				{
					if (this.pending.GetLength() == PemStreamFilter.BeginMarker.Length)
					{
						this.inBody = true;
						this.checkingHeader = false;
						this.pending.Clear();
						offset += num;
						length -= num;
						this.outputBuffer = inBytes;
						this.outputOffset = offset;
						this.outputCount = length;
						result = true;
					}
					else
					{
						// The header is still only partly matched, so nothing is emitted and the
						// bytes are kept for the next chunk.
						this.outputBuffer = SecurityProviderBase.EmptyBytes;
						this.outputOffset = (this.outputCount = 0);
						return true;
					}
				}
				else
				{
					this.checkingHeader = false;
					// Equal counts mean no earlier chunk contributed bytes, so the caller's own
					// buffer is still correct and false is returned.
					if (num == this.pending.GetLength())
					{
						result = false;
					}
					else
					{
						this.pending.AppendRange(inBytes, offset + num, offset + length);
						this.outputBuffer = this.pending.ToArray();
						this.outputOffset = 0;
						this.outputCount = this.outputBuffer.Length;
						result = true;
					}
				}
				this.pending.Clear();
			}
			if (this.inBody)
			{
				if (this.pending.GetLength() > 0)
				{
					this.pending.AppendRange(inBytes, offset, offset + length);
					if (this.pending.GetLength() > PemStreamFilter.EndMarker.Length)
					{
						// Bytes after the end marker may only be space, tab, CR or LF, and are
						// then trimmed away.
						byte[] array = this.pending.SliceFrom(PemStreamFilter.EndMarker.Length);
						for (int i = 0; i < array.Length; i++)
						{
							if (array[i] != 32 && array[i] != 9 && array[i] != 13 && array[i] != 10)
							{
								throw new PdfException(10000, "Invalid PEM data.");
							}
						}
						this.pending.Truncate(PemStreamFilter.EndMarker.Length);
					}
					this.outputBuffer = SecurityProviderBase.EmptyBytes;
					this.outputOffset = (this.outputCount = 0);
					return true;
				}
				// The dash search covers only the last EndMarker.Length + 8 bytes of the chunk,
				// which is 25 here. From the first dash found, the tail moves to pending and
				// output stops just before it.
				int num2 = Math.Max(offset, offset + length - PemStreamFilter.EndMarker.Length - 8);
				while (num2 < offset + length && inBytes[num2] != 45)
				{
					num2++;
				}
				if (num2 < offset + length)
				{
					this.pending.AppendRange(inBytes, num2, offset + length);
					if (this.pending.GetLength() > PemStreamFilter.EndMarker.Length)
					{
						byte[] array2 = this.pending.SliceFrom(PemStreamFilter.EndMarker.Length);
						for (int j = 0; j < array2.Length; j++)
						{
							if (array2[j] != 32 && array2[j] != 9 && array2[j] != 13 && array2[j] != 10)
							{
								throw new PdfException(10000, "Invalid PEM data.");
							}
						}
						this.pending.Truncate(PemStreamFilter.EndMarker.Length);
					}
					this.outputBuffer = inBytes;
					this.outputOffset = offset;
					this.outputCount = num2 - offset;
					return true;
				}
			}
			return result;
		}

		public static byte[] BeginMarker = StringUtil.ToBytes("-----BEGIN CMS-----");

		public static byte[] EndMarker = StringUtil.ToBytes("-----END CMS-----");

		private bool inBody;

		private bool checkingHeader = true;

		private byte[] outputBuffer;

		private int outputOffset;

		private int outputCount;

		private ByteBuffer pending = new ByteBuffer();
	}
}
