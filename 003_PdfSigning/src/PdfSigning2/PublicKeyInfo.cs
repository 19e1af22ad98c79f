using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An algorithm followed by a key octet string, inside a SEQUENCE.
	/// </summary>
	class PublicKeyInfo {
		public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
		public byte[] KeyBytes = PdfConstants.EmptyBytes;
		
		public void ReadPublicKeyInfo(AsnParser parser) {
			parser.BeginSequence();

			Algorithm.ReadFrom(parser);

			KeyBytes = parser.ReadContentBytes();

			parser.EndSequence();
		}

		public void WritePublicKeyInfo(AsnBuilder builder) {
			builder.BeginSequence();

			Algorithm.WriteTo(builder);
			builder.WriteOctetString(KeyBytes);

			builder.EndSequence();
		}
	} // PublicKeyInfo
} // PdfSigning2
