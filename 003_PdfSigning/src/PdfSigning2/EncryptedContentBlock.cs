using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Version, content details, an algorithm and an encrypted octet string, under a caller-chosen
	/// tag. The default version is 4.
	/// </summary>
	class EncryptedContentBlock {
		public int Version = 4;
		public DigestedContent ContentDetails = new DigestedContent();
		public AlgorithmIdentifier Recipients = new AlgorithmIdentifier();
		public byte[] EncryptedBytes = PdfConstants.EmptyBytes;

		public void ReadEncryptedContentBlock(AsnParser parser, int tag) {
			parser.BeginElement(tag);

			Version = parser.ReadInt32();
			ContentDetails.ReadDigestedContent(parser);
			Recipients.ReadFrom(parser);
			EncryptedBytes = parser.ReadOctetString();

			parser.EndElement();
		}

		public void WriteEncryptedContentBlock(AsnBuilder builder, int tag) {
			builder.BeginElement(tag);

			builder.WriteInt32(Version);
			ContentDetails.WriteDigestedContent(builder);
			Recipients.WriteTo(builder);
			builder.WriteOctetString(EncryptedBytes);

			builder.EndElement();
		}
	} // EncryptedContentBlock
} // PdfSigning2
