using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// One element of the enveloped set, chosen by tag: 0x30, 0xA1, 0xA2, 0xA3 or 0xA4.
	/// </summary>
	class BlockChoice {
		public PrivateKeyBlock PrivateKeyBlockItem = null;
		public RecipientSet RecipientSetItem = null;
		public EncryptedContentBlock EncryptedContentItem = null;
		public VersionedElement VersionedItem = null;
		public TaggedStringOctets TaggedQuickItem = null;

		public void ReadBlockChoice(AsnParser parser) {
			// With nothing left to read, every field stays null. With an unknown tag, nothing is
			// consumed either.
			if (!parser.HasMoreChildren()) return;

			// An unrecognized tag is neither read nor skipped. The caller's loop would then meet
			// the same tag again.
			int tag = parser.PeekTag();
			if (tag == 0x30) {
				PrivateKeyBlockItem = new PrivateKeyBlock();
				PrivateKeyBlockItem.ReadPrivateKeyBlock(parser);
			} else if (tag == 0xA1) {
				RecipientSetItem = new RecipientSet();
				RecipientSetItem.ReadRecipientSet(parser, 0xA1);
			} else if (tag == 0xA2) {
				EncryptedContentItem = new EncryptedContentBlock();
				EncryptedContentItem.ReadEncryptedContentBlock(parser, 0xA2);
			} else if (tag == 0xA3) {
				VersionedItem = new VersionedElement();
				VersionedItem.ReadVersionedElement(parser, 0xA3);
			} else if (tag == 0xA4) {
				TaggedQuickItem = new TaggedStringOctets();
				TaggedQuickItem.ReadTaggedStringOctets(parser, 0xA4);
			}
		}

		public void WriteBlockChoice(AsnBuilder builder) {
			// The first non-null field decides the output. A BlockChoice with all fields null
			// writes nothing.
			if (PrivateKeyBlockItem != null) {
				PrivateKeyBlockItem.WritePrivateKeyBlock(builder);
			} else if (RecipientSetItem != null) {
				RecipientSetItem.WriteRecipientSet(builder, 0xA1);
			} else if (EncryptedContentItem != null) {
				EncryptedContentItem.WriteEncryptedContentBlock(builder, 0xA2);
			} else if (VersionedItem != null) {
				VersionedItem.WriteVersionedElement(builder, 0xA3);
			} else if (TaggedQuickItem != null) {
				TaggedQuickItem.WriteTaggedStringOctets(builder, 0xA4);
			}
		}
	} // BlockChoice
} // PdfSigning2
