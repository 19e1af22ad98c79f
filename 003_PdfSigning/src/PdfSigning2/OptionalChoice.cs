using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A choice where a primitive [0] (0x80) gives raw bytes and anything else is parsed as an
	/// issuer-and-serial.
	/// </summary>
	class OptionalChoice {
		public IssuerAndSerialNumber ChoiceValue = null;
		public byte[] TaggedBytes = null;

		public void ReadOptionalChoice(AsnParser parser) {
			if (parser.PeekTag() == 0x80) {
				TaggedBytes = parser.ReadContentBytes();
			} else {
				ChoiceValue = new IssuerAndSerialNumber();
				ChoiceValue.ReadFrom(parser);
			}
		}

		public void WriteOptionalChoice(AsnBuilder builder) {
			// TaggedBytes takes priority on write. If neither field is set, nothing is emitted.
			if (TaggedBytes != null) {
				builder.WriteTlv(0x80, TaggedBytes);
			} else if (ChoiceValue != null) {
				ChoiceValue.WriteTo(builder);
			}
		}
	} // OptionalChoice
} // PdfSigning2
