using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Version, then an identifier choice, an algorithm and a key octet string, inside a SEQUENCE.
	/// </summary>
	class PrivateKeyBlock {
		public int Version = 0;
		public OptionalChoice PrivateKeyChoice = new OptionalChoice();
		public AlgorithmIdentifier Attributes = new AlgorithmIdentifier();
		public byte[] PrivateKeyBytes = PdfConstants.EmptyBytes;
		// ref: RFC3852


		public void ReadPrivateKeyBlock(AsnParser parser) {
			parser.BeginSequence();

			Version = parser.ReadInt32();

			PrivateKeyChoice.ReadOptionalChoice(parser);
			Attributes.ReadFrom(parser);
			PrivateKeyBytes = parser.ReadContentBytes();

			parser.EndSequence();
		}

		public void WritePrivateKeyBlock(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteInt32(Version);
			PrivateKeyChoice.WriteOptionalChoice(builder);
			Attributes.WriteTo(builder);
			builder.WriteOctetString(PrivateKeyBytes);

			builder.EndSequence();
		}
	} // PrivateKeyBlock
} // PdfSigning2
