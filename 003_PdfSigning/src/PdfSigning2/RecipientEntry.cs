using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A key identifier choice followed by an encrypted key octet string, inside a SEQUENCE.
	/// </summary>
	class RecipientEntry {
		public byte[] EncryptedKey = PdfConstants.EmptyBytes;
		public KeyChoice Choice = new KeyChoice();

		public void ReadRecipientEntry(AsnParser parser) {
			parser.BeginSequence();
			Choice.ReadKeyChoice(parser);
			EncryptedKey = parser.ReadContentBytes();
			parser.EndSequence();
		}

		public void WriteRecipientEntry(AsnBuilder builder) {
			builder.BeginSequence();
			Choice.WriteKeyChoice(builder);
			builder.WriteOctetString(EncryptedKey);
			builder.EndSequence();
		}
	} // RecipientEntry
} // PdfSigning2
