using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	// ref: RFC3852
	class KeyParameterInfo {
		/// <summary>
		/// An octet string, an optional GeneralizedTime and an optional algorithm, under a
		/// caller-chosen tag. The algorithm is read only after a time.
		/// </summary>
		public byte[] KeyBytes = PdfConstants.EmptyBytes;
		public string KeyLabel = null;
		public AlgorithmIdentifier4 KeyAlgorithm = null;

		public void ReadKeyParameterInfo(AsnParser parser, int tag) {
			parser.BeginElement(tag);

			KeyBytes = parser.ReadContentBytes();

			if (parser.HasMoreChildren()) {
				KeyLabel = parser.ReadGeneralizedTimeString();
				if (parser.HasMoreChildren()) {
					KeyAlgorithm = new AlgorithmIdentifier4();
					KeyAlgorithm.ReadAlgorithmIdentifier(parser);
				}
			}

			parser.EndElement();
		}

		public void WriteKeyParameterInfo(AsnBuilder builder, int tag) {
			builder.BeginElement(tag);

			builder.WriteOctetString(KeyBytes);
			if (KeyLabel != null) builder.WriteGeneralizedTime(KeyLabel);
			if (KeyAlgorithm != null) KeyAlgorithm.WriteAlgorithmIdentifier(builder);

			builder.EndElement();
		}
	} // KeyParameterInfo
} // PdfSigning2
