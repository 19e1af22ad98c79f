using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An OID followed by one raw element that is copied through without being decoded.
	/// </summary>
	class ExtensionEntry {
		public string Oid = "";
		public byte[] Value = PdfConstants.EmptyBytes;

		public void ReadExtensionEntry(AsnParser parser) {
			parser.BeginSequence();
			Oid = parser.ReadOid();
			Value = parser.ReadRawElement();
			parser.EndSequence();
		}

		public void WriteExtensionEntry(AsnBuilder builder) {
			builder.BeginSequence();
			builder.WriteOid(Oid);
			builder.WriteRaw(Value);
			builder.EndSequence();
		}
	} // ExtensionEntry
} // PdfSigning2
