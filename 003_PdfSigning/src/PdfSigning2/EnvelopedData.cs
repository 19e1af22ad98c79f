using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Version, an optional [0] certificate set, a SET of blocks, a certificate path and an
	/// optional trailing [1] extension set.
	/// </summary>
	class EnvelopedData {
		public int Version = 0;
		public CertificateSet2 CertificateBlock = null;
		public System.Collections.Generic.List<BlockChoice> Blocks = new System.Collections.Generic.List<BlockChoice>();
		public CertificatePath CertificatePathValue = new CertificatePath();
		public ExtensionSet TrailingBlock = null;
		// ref: RFC3852


		public void ReadEnvelopedData(AsnParser parser) {
			parser.BeginSequence();

			Version = parser.ReadInt32();

			// Only a 0xA0 tag is taken as the certificate set. Otherwise the next element must be
			// the SET of blocks.
			int tag = parser.PeekTag();
			if (tag == 0xA0) {
				CertificateBlock = new CertificateSet2();
				CertificateBlock.ReadCertificateSet(parser, tag);
			}

			parser.BeginSet();
			while (parser.HasMoreChildren()) {
				BlockChoice si = new BlockChoice();
				si.ReadBlockChoice(parser);
				if (si.PrivateKeyBlockItem == null && si.RecipientSetItem == null && si.EncryptedContentItem == null
					&& si.VersionedItem == null && si.TaggedQuickItem == null) {
					throw new EngineException(446, "Unexpected tag in signer set.");
				}
				Blocks.Add(si);
			}
			parser.EndSet();

			CertificatePathValue.ReadCertificatePath(parser);

			// The trailing element is read only when its tag is 0xA1. Any other tag is left in
			// place, so it would reach EndSequence unread.
			if (parser.HasMoreChildren()) {
				tag = parser.PeekTag();
				if (tag == 0xA1) {
					TrailingBlock = new ExtensionSet();
					TrailingBlock.Tag = tag;
					TrailingBlock.ReadFrom(parser);
				}
			}

			parser.EndSequence();
		}

		public void WriteEnvelopedData(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteInt32(Version);

			if (CertificateBlock != null) {
				CertificateBlock.WriteCertificateSet(builder, 0xA0);
			}

			builder.BeginSet();
			for (int i = 0; i < Blocks.Count; i++) {
				Blocks[i].WriteBlockChoice(builder);
			}
			builder.EndSet();
			CertificatePathValue.WriteCertificatePath(builder);

			if (TrailingBlock != null) {
				// The tag is forced to 0xA1 before writing, whatever it was set to before.
				TrailingBlock.Tag = 0xA1;
				TrailingBlock.WriteTo(builder);
			}

			builder.EndSequence();
		}
	} // EnvelopedData
} // PdfSigning2
