/*
 * Compresses data into one zlib stream across several calls. The first call writes the two-byte
 * header in ZlibHeader, every input byte also feeds an Adler32 checksum, and the codec's output is
 * pulled through a 4096-byte buffer. FinishStream ends the stream: it flushes pending output,
 * finalizes the codec and appends the checksum.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class ZlibCompressor
	{
		private byte[] buffer;

		private static byte[] ZlibHeader = new byte[]{120, 156};

		private CodecBase codec;

		/// <summary>
		/// Set by the first CompressRange, so the header appears only once per instance across
		/// calls.
		/// </summary>
		private bool headerWritten;

		private Adler32 checksum = new Adler32();

		public ZlibCompressor()
		{
			buffer = new byte[4096];
			codec = new DeflateCompressor();
		}

		public 
		void 
		SetCompressionLevel(
		int level)
		{
			if (codec is DeflateCompressor)
			{
				((DeflateCompressor)codec).SetLevel(level);
			}
		}

		private 
		int 
		DrainOutput(
		ByteBuffer2 output)
		{
			// Returns how many bytes the codec placed in buffer and copies only those to output; a
			// result of 0 or less copies nothing.
			int produced = codec.Process(buffer, 0, buffer.Length);
			if (produced > 0)
			{
				output.Write(buffer, 0, produced);
			}

			return produced;
		}

		public 
		byte[] 
		Compress(
		byte[] 
		data)
		{
			return CompressRange(data, 0, data.Length);
		}

		public 
		byte[] 
		CompressRange(
		byte[] data, 
		int offset, 
		int count)
		{
			ByteBuffer2 output = new ByteBuffer2();
			if (!headerWritten)
			{
				WriteZlibHeader(output);
				headerWritten = true;
			}
			// The checksum covers the uncompressed input before it is split into chunks.
			checksum.WriteByteSpan(data, offset, count);
			while (count > 0)
			{
				// Don't deflate more than 1000 bytes at a time to
				// better accommodate the output buffer size.
				int chunk = ((count < 1000) ? count : 1000);
				// For example, a count of 2500 is fed to the codec as 1000, 1000 and 500 bytes.
				codec.SetInputRange(data, offset, chunk);
				while (!codec.IsInputExhausted())
				{
					// A drain that produces nothing while input remains would repeat forever, so
					// it is treated as a failure.
					if (DrainOutput(output) <= 0 && !codec.IsInputExhausted())
					{
						throw new System.IO.IOException("Failed to deflate input.");
					}
				}
				offset += chunk;
				count -= chunk;
			}
			return output.ToArray();
		}

		public 
		virtual 
		byte[] 
		FinishStream(
		)
		{
			ByteBuffer2 output = new ByteBuffer2();
			if (!headerWritten)
			{
				WriteZlibHeader(output);
			}
			// Pending output is flushed before MarkHeader, and the checksum is written only after
			// IsFinalized reports true.
			output.Append(SyncFlush());
			codec.MarkHeader();
			while (!codec.IsFinalized())
			{
				DrainOutput(output);
			}
			WriteChecksum(output);
			return output.ToArray();
		}

		public 
		virtual 
		byte[] 
		SyncFlush(
		)
		{
			ByteBuffer2 output = new ByteBuffer2();
			codec.MarkDone();
			while (!codec.IsStart())
			{
				if (DrainOutput(output) <= 0 && !codec.IsStart())
				{
					throw new EngineException(199, "Unable to deflate all input.");
				}
			}

			// If there's anything left in this deflater, push it out.
			int remaining = codec.FlushBits(buffer, 0, buffer.Length);
			output.Write(buffer, 0, remaining);
			return output.ToArray();
		}

		private 
		void 
		WriteZlibHeader(
		ByteBuffer2 
		output)
		{
			output.Write(ZlibHeader, 0, 2);
		}

		private 
		void 
		WriteChecksum(
		ByteBuffer2 output)
		{
			byte[] sum = checksum.ReadAllBytes();
			output.Write(sum, 0, sum.Length);
		}
	}


}
