using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Display text followed by a SEQUENCE of integers kept as their content bytes.
	/// </summary>
	class DisplayBlock {
		public DisplayTextChoice Notice = new DisplayTextChoice();
		public System.Collections.Generic.List<byte[]> Numbers = new System.Collections.Generic.List<byte[]>();

		public void ReadDisplayBlock(AsnParser parser) {
			parser.BeginSequence(); // SEQUENCE

			Notice.ReadDisplayTextChoice(parser);

			parser.BeginSequence(); // SEQUENCE OF
			while (parser.HasMoreChildren()) {
				Numbers.Add(parser.ReadContentBytes());
			}
			parser.EndSequence();

			parser.EndSequence();
		}

		public void WriteDisplayBlock(AsnBuilder builder) {
			builder.BeginSequence();

			Notice.WriteDisplayTextChoice(builder);

			builder.BeginSequence();
			for (int i = 0; i < Numbers.Count; i++) {
				builder.WriteInteger(Numbers[i]);
			}
			builder.EndSequence();

			builder.EndSequence();
		}
	} // DisplayBlock
} // PdfSigning2
