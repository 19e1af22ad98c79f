using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An optional algorithm, a hash octet string and optional issuer-serial parameters.
	/// </summary>
	class SignerInfo2 {
		public AlgorithmIdentifier DigestIdentifier = new AlgorithmIdentifier();
		public byte[] SignatureBytes = PdfConstants.EmptyBytes;
		public IssuerSerial SignatureParams = null;
		// ref: RFC3161 and RFC5035
		static readonly string DefaultHashAlgorithm = "2.16.840.1.101.3.4.2.1";


		public void ReadSignerInfo(AsnParser parser) {
			parser.BeginSequence();

			// If the first child is not a SEQUENCE, the algorithm was omitted. The default OID is
			// set and nothing is consumed.
			if (parser.PeekTag() == 0x30) {
				DigestIdentifier.ReadFrom(parser);
			} else {
				DigestIdentifier.Algorithm = DefaultHashAlgorithm;
			}

			SignatureBytes = parser.ReadContentBytes();

			if (parser.HasMoreChildren()) {
				SignatureParams = new IssuerSerial();
				SignatureParams.ReadFrom(parser);
			}
			parser.EndSequence();
		}

		public void WriteSignerInfo(AsnBuilder builder) {
			builder.BeginSequence();

			// The algorithm is always written, including when it was defaulted on read. A
			// re-encode therefore adds a field the input lacked.
			DigestIdentifier.WriteTo(builder);
			builder.WriteOctetString(SignatureBytes);
			if (SignatureParams != null) {
				SignatureParams.WriteTo(builder);
			}
			builder.EndSequence();
		}
	} // SignerInfo2
} // PdfSigning2
