/*
 * Reads a zlib stream. It checks the two-byte header, inflates through the base
 * InflaterInputStream, and keeps an Adler32 over the bytes it returns, so VerifyChecksum can
 * compare it with the four trailer bytes. The header is read in the constructor by default, or on
 * the first Read when it has not been marked as read.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class ZlibInflateStream : InflaterInputStream
	{
		private bool headerRead;

		private Adler32 checksum;

		private static int TrailerLength = 4;

		public ZlibInflateStream(App.CertificateStorage.StreamAdapter source) : this(source, true)
		{
		}

		public ZlibInflateStream(App.CertificateStorage.StreamAdapter source, bool readHeader) : base(source, new Inflater(), 4096)
		{
			checksum = new Adler32();
			if (readHeader)
			{
				ReadZlibHeader();
			}
		}

		public 
		void 
		ReadZlibHeader(
		)
		{
			int cmf = Input.ReadByte();
			if (cmf == -1)
			{
				throw new System.IO.IOException("The ZLIB header is invalid.");
			}
			int flags = Input.ReadByte();
			if (flags == -1)
			{
				throw new System.IO.IOException("The ZLIB header is invalid.");
			}
			// The low 4 bits of the first byte must be 8, a first byte above 127 is rejected, and
			// the flag bit 32 must be clear.
			if ((cmf & 15) != 8)
			{
				throw new System.IO.IOException("Unsupported compression algorithm, or stream is not in zlib format.");
			}
			if (cmf > 127)
			{
				throw new System.IO.IOException("Unsupported LZ77 window size.");
			}
			if ((flags & 32) == 32)
			{
				throw new System.IO.IOException("Dictionaries are not supported.");
			}
			// The two bytes, read as a big-endian number, must be divisible by 31; for example,
			// 104 and 5 give 26629, which is 31 times 859.
			if (((cmf << 8) + flags) % 31 != 0)
			{
				throw new System.IO.IOException("FCHECK value is incorrect.");
			}
			// The two header bytes are counted into TotalIn.
			TotalIn += 2L;
			headerRead = true;
		}

		public 
		void 
		SetHeaderVerified(
		bool verified)
		{
			// Lets a caller that has consumed the header itself skip it, or pass false to make the
			// next Read parse one.
			headerRead = verified;
		}

		public override 
		int 
		Read(
		byte[] buffer, 
		int offset, 
		int count)
		{
			if (!headerRead)
			{
				//  Since this stream hasn't been initialized, then
				//  the first read will read the header.
				ReadZlibHeader();
			}
			int bytesRead = base.Read(buffer, offset, count);
			if (bytesRead > 0)
			{
				//  Calculate the Adler-32 checksum
				checksum.WriteByteSpan(buffer, offset, bytesRead);
			}
			return bytesRead;
		}

		protected internal override 
		void 
		VerifyChecksum(
		)
		{
			//  The last 4 bytes are the Adler-32 checksum
			byte[] expected = ReadTrailerBytes(TrailerLength);
			byte[] actual = checksum.ReadAllBytes();
			// Bytes are compared in order, and the first difference throws EngineException 127.
			for (int k = 0; k < expected.Length; k++)
			{
				if (expected[k] != actual[k])
				{
					throw new EngineException(127, "The Adler-32 checksum is incorrect.");
				}
			}
		}
	}

}
