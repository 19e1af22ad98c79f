using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An algorithm set followed by an optional content info that keeps its original encoding.
	/// </summary>
	class ContentWrapper {
		public AlgorithmSet Header = new AlgorithmSet();
		public RawContentInfo Content = null;
		

		public void ReadContentWrapper(AsnParser parser) {
			parser.BeginSequence();

			Header.ReadAlgorithmSet(parser);
			if (parser.HasMoreChildren()) {
				Content = new RawContentInfo();
				Content.ReadContentInfo(parser);
			}

			parser.EndSequence();
		}

		public void WriteContentWrapper(AsnBuilder builder) {
			builder.BeginSequence();

			Header.WriteAlgorithmSet(builder);
			if (Content != null) {
				Content.WriteContentInfo(builder);
			}

			builder.EndSequence();
		}
	} // ContentWrapper
} // PdfSigning2
