using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An algorithm header plus a BIT STRING signature, under a caller-chosen tag.
	/// </summary>
	class SignatureValue {
		public byte[] SignatureBits = PdfConstants.EmptyBytes;
		public AlgorithmIdentifier Header = new AlgorithmIdentifier();
		// ref: RFC3852


		public void ReadSignatureValue(AsnParser parser, int tag) {
			parser.BeginElement(tag);

			Header.ReadFrom(parser);
			SignatureBits = parser.ReadBitString();

			parser.EndSequence();
		}

		public void WriteSignatureValue(AsnBuilder builder, int tag) {
			builder.BeginElement(tag);

			Header.WriteTo(builder);
			builder.WriteBitString(SignatureBits);

			builder.EndElement();
		}
	} // SignatureValue
} // PdfSigning2
