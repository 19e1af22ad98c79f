using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An OID plus one raw element. The full encoded bytes are captured in Trailer on read but are
	/// not used on write.
	/// </summary>
	class ProtectedContent {
		public string Oid = "";
		public byte[] Body = PdfConstants.EmptyBytes;
		public byte[] Trailer = PdfConstants.EmptyBytes;

		public void ReadProtectedContent(AsnParser parser) {
			parser.BeginRawData();

			parser.BeginSequence();

			Oid = parser.ReadOid();
			Body = parser.ReadRawElement();

			parser.EndSequence();

			Trailer = parser.EndRawData();
		}

		public void WriteProtectedContent(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteOid(Oid);
			builder.WriteRaw(Body);

			builder.EndSequence();
		}
	} // ProtectedContent
} // PdfSigning2
