using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An octet string followed by optional issuer-serial parameters.
	/// </summary>
	class DigestAlgorithm {
		public byte[] DigestBytes = PdfConstants.EmptyBytes;
		public IssuerSerial AlgorithmParams = null;
		// ref: RFC5035


		public void ReadDigestAlgorithm(AsnParser parser) {
			parser.BeginSequence();
			DigestBytes = parser.ReadContentBytes();
			if (parser.HasMoreChildren()) {
				AlgorithmParams = new IssuerSerial();
				AlgorithmParams.ReadFrom(parser);
			}

			parser.EndSequence();
		}

		public void WriteDigestAlgorithm(AsnBuilder builder) {
			builder.BeginSequence();
			builder.WriteOctetString(DigestBytes);
			if (AlgorithmParams != null) {
				AlgorithmParams.WriteTo(builder);
			}
			builder.EndSequence();
		}
	} // DigestAlgorithm
} // PdfSigning2
