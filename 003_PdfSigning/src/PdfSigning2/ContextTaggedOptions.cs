using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Optional explicit [0] to [3] fields, read in any order. An unknown tag is entered and
	/// skipped.
	/// </summary>
	class ContextTaggedOptions {
		public AlgorithmIdentifier FirstElement = null;
		public AlgorithmIdentifier SecondElement = null;
		/// <summary>
		/// 20 is the default. A Number of 20 is never written, so an explicit 20 in the input is
		/// dropped on re-encode.
		/// </summary>
		public int Number = 20;
		public byte[] RawBytes = null;

		public void ReadContextTaggedOptions(AsnParser parser) {
			parser.BeginSequence();

			while (parser.HasMoreChildren()) {
				int tag = parser.PeekTag();
				parser.BeginElement(tag);

				switch (tag) {
				case 0xA0:
					FirstElement = new AlgorithmIdentifier();
					FirstElement.ReadFrom(parser);
					break;
				case 0xA1:
					SecondElement = new AlgorithmIdentifier();
					SecondElement.ReadFrom(parser);
					break;
				case 0xA2:
					Number = parser.ReadInt32();
					break;
				case 0xA3:
					RawBytes = parser.ReadContentBytes();
					break;
				}

				parser.EndElement();
			}

			parser.EndSequence();
		}

		public void WriteContextTaggedOptions(AsnBuilder builder) {
			builder.BeginSequence();

			if (FirstElement != null) {
				builder.BeginElement(0xA0);
				FirstElement.WriteTo(builder);
				builder.EndElement();
			}

			if (SecondElement != null) {
				builder.BeginElement(0xA1);
				SecondElement.WriteTo(builder);
				builder.EndElement();
			}

			if (Number != 20) {
				builder.BeginElement(0xA2); // CONTEXT 2 EXPLICIT
				builder.WriteInt32(Number);
				builder.EndElement();
			}

			if (RawBytes != null) {
				builder.BeginElement(0xA3); // CONTEXT 3 EXPLICIT
				// Tag 2 is INTEGER, so RawBytes is written as integer content bytes.
				builder.WriteTlv(2, RawBytes);
				builder.EndElement();
			}

			builder.EndSequence();
		}
	} // ContextTaggedOptions
} // PdfSigning2 
