using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An OID followed by one raw element, under a caller-chosen tag. The element is copied through
	/// without being decoded.
	/// </summary>
	class TaggedStringOctets {
		public string Label = "";
		public byte[] Payload = PdfConstants.EmptyBytes;


		public void ReadTaggedStringOctets(AsnParser parser, int tag) {
			parser.BeginElement(tag);

			Label = parser.ReadOid();
			Payload = parser.ReadRawElement();

			parser.EndElement();
		}

		public void WriteTaggedStringOctets(AsnBuilder builder, int tag) {
			builder.BeginElement(tag);

			builder.WriteOid(Label);
			builder.WriteRaw(Payload);

			builder.EndElement();
		}
	} // TaggedStringOctets
} // PdfSigning2
