/*
 * Deflates written data through the base DeflaterOutputStream and frames it as zlib: the two-byte
 * header in ZlibHeader goes first, and the trailer holds the Adler32 of every uncompressed byte
 * passed to Write.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class ZlibWriter : DeflaterOutputStream
	{
		private Adler32 checksum = new Adler32();

		private static byte[] ZlibHeader = new byte[]{120, 156};

		public ZlibWriter(App.CertificateStorage.StreamAdapter target) : base(target)
		{
		}

		public ZlibWriter(App.CertificateStorage.StreamAdapter target, bool computeChecksum) : base(target)
		{
			Initialize(computeChecksum);
		}

		public override 
		void 
		Write(
		byte[] data, 
		int offset, 
		int count)
		{
			base.Write(data, offset, count);
			// The checksum is updated after the base write, over the uncompressed input.
			checksum.WriteByteSpan(data, offset, count);
		}

		protected internal override 
		void 
		WriteHeader(
		)
		{
			Output.WriteStateBytes(ZlibHeader, 0, 2);
		}

		protected internal override 
		void 
		WriteTrailer(
		)
		{
			byte[] sum = checksum.ReadAllBytes();
			Output.WriteStateBytes(sum, 0, sum.Length);
		}
	}

}
