using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An octet string, then an optional GeneralizedTime and an optional algorithm. The algorithm
	/// is read only if the time was present, so order matters.
	/// </summary>
	class DigestedContent {
		public byte[] Value = PdfConstants.EmptyBytes;
		public string Locator = null;
		public AlgorithmIdentifier4 Algorithm = null;
		// ref: RFC3852


		public void ReadDigestedContent(AsnParser parser) {
			parser.BeginSequence();

			Value = parser.ReadContentBytes();
			if (parser.HasMoreChildren()) {
				Locator = parser.ReadGeneralizedTimeString();
				if (parser.HasMoreChildren()) {
					Algorithm = new AlgorithmIdentifier4();
					Algorithm.ReadAlgorithmIdentifier(parser);
				}
			}

			parser.EndSequence();
		}

		public void WriteDigestedContent(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteOctetString(Value);
			// Null fields are skipped on write. That matches the read side, where a missing time
			// also means a missing algorithm.
			if (Locator != null) builder.WriteGeneralizedTime(Locator);
			if (Algorithm != null) Algorithm.WriteAlgorithmIdentifier(builder);

			builder.EndSequence();
		}
	} // DigestedContent
} // PdfSigning2
