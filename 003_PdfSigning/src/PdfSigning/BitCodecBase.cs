/*
 * Holds the shared state of a bit-level codec: an input byte range set by SetInput and read one
 * byte at a time, a BitBuffer of produced output, and a state value moved by RequestFinish and
 * RequestFlush. Derived classes supply Read. Callers pull output through ReadOutput, which also
 * counts the bytes it hands out.
 */
namespace PdfSigning
{
    using System.Threading.Tasks;

	internal abstract class BitCodecBase
	{
		internal new const int StateStart = 0;
		internal new const int StateFinishing = 1;
		internal new const int StateFinished = 2;
		internal new const int StateFlushing = 3;
		/// <summary>
		/// 65535, the largest value a 16-bit stored-block length field can hold.
		/// </summary>
		internal new const int MaxStoredLength = (1 << 16) - 1;
		internal new const int EndOfBlockCode = 256 + 1;
		public const int DefaultChunkSize = 1000;
		internal byte[] codeLengths;
		internal int headerState;
		internal int blockState;
		internal byte[] inputData;
		internal int inputPosition;
		internal int inputEnd;
		internal long totalBytesRead;
		internal BitBuffer bitBuffer;
		internal int state;
		internal static short SentinelValue = -1;

		public abstract int Read(byte[] buffer, int offset, int count);
        public abstract Task<int> ReadAsync(byte[] buffer, int offset, int count);

        public virtual void Reset()
		{
			state = 0;
			totalBytesRead = 0;
			bitBuffer.Reset();
			headerState = 1;
			blockState = 1;
		}

		public long GetTotalBytesRead()
		{
			return totalBytesRead;
		}

		/// <summary>
		/// True only when the whole input range is consumed and no output bytes are waiting in the
		/// buffer.
		/// </summary>
		public bool IsDrained()
		{
			return ((inputPosition == inputEnd) && bitBuffer.IsEmpty());
		}

		public bool IsFinalized()
		{
			return (state == StateFinished) && bitBuffer.IsEmpty();
		}

		public bool IsStart()
		{
			return (state == StateStart) && bitBuffer.IsEmpty();
		}

		public int ReadOutput(byte[] output, int offset, int count)
		{
			int n = bitBuffer.Drain(output, offset, count);
			totalBytesRead += n;
			return n;
		}

		public int SyncFlush(byte[] output, int offset, int count)
		{
			// With bits pending, this writes a 3-bit zero header, pads to a byte, then writes a
			// zero 16-bit length and its complement 0xFFFF. Together these form an empty stored
			// block as in DEFLATE, which brings all earlier bits to a byte boundary. Unlike with
			// ReadOutput, the drained bytes are not added to the total.
			if (bitBuffer.bitCount > 0)
			{
				bitBuffer.WriteBits(0, 3); //uncompressed
				bitBuffer.AlignToByte();
				bitBuffer.WriteBits(0, 16); 
				bitBuffer.WriteBits(0xffff, 16); //!0
			}
			return bitBuffer.Drain(output, offset, count);
		}

		public void SetInput(byte[] data)
		{
			SetInput(data, 0, data.Length);
		}

		public void SetInput(byte[] data, int offset, int count)
		{
			inputData = data;
			inputPosition = offset;
			// inputEnd is exclusive, so the range is offset up to offset + count - 1.
			inputEnd = offset + count;
		}

		public void RequestFinish()
		{
			state = StateFinishing;
		}

		public void RequestFlush()
		{
			state = StateFlushing;
		}

		/// <summary>
		/// Returns -1 once the input range is used up; otherwise the
		/// next input byte as 0 to 255.
		/// </summary>
		internal int ReadInputByte()
		{
			if (inputPosition < inputEnd)
			{
				return inputData[inputPosition++] & 255;
			}
			else
			{
				return -1;
			}
		}
	}

}
