using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// An OID, a public key, and an optional SEQUENCE of extensions. A null list omits the SEQUENCE
	/// and an empty list writes it empty.
	/// </summary>
	class Certificate3 {
		public string Subject = "";
		public PublicKeyInfo PublicKey = new PublicKeyInfo();
		public System.Collections.Generic.List<ExtensionEntry> Extensions = null;
		
		public void ReadCertificate(AsnParser parser) {
			parser.BeginSequence();

			Subject = parser.ReadOid();

			PublicKey.ReadPublicKeyInfo(parser);

			if (parser.HasMoreChildren()) {
				Extensions = new System.Collections.Generic.List<ExtensionEntry>();

				parser.BeginSequence();
				while (parser.HasMoreChildren()) {
					ExtensionEntry otherName = new ExtensionEntry();
					otherName.ReadExtensionEntry(parser);
					Extensions.Add(otherName);
				}
				parser.EndSequence();
			}

			parser.EndSequence();
		}

		public void WriteCertificate(AsnBuilder builder) {
			builder.BeginSequence();

			builder.WriteOid(Subject);
			PublicKey.WritePublicKeyInfo(builder);
			
			if (Extensions != null) {
				builder.BeginSequence();
				for (int i = 0; i < Extensions.Count; i++) {
					Extensions[i].WriteExtensionEntry(builder);
				}
				builder.EndSequence();
			}

			builder.EndSequence();
		}
	} // Certificate3
} // PdfSigning2
