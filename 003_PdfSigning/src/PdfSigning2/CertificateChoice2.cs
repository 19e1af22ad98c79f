using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// A SEQUENCE holding at most one tagged group: [0] cert IDs, [1] OCSP responses or [2]
	/// protected content.
	/// </summary>
	class CertificateChoice2 {
		public System.Collections.Generic.List<OcspCertId> CertificateList = null;
		public System.Collections.Generic.List<BasicOcspResponse> RevocationList = null;
		public ProtectedContent ProtectedItem = null;
		// ref: RFC5126

		public void ReadCertificateChoice(AsnParser parser) {
			parser.BeginSequence();
			if (parser.HasMoreChildren()) {
				int tag = parser.PeekTag();
				// The element is entered before its tag is checked, so an unknown tag is skipped
				// as a whole.
				parser.BeginElement(tag);
				if (tag == 0xA0) {
					parser.BeginSequence();
					CertificateList = new System.Collections.Generic.List<OcspCertId>();
					while (parser.HasMoreChildren()) {
						OcspCertId generalName = new OcspCertId();
						generalName.DecodeFrom(parser);
						CertificateList.Add(generalName);
					}
					parser.EndSequence();
				} else if (tag == 0xA1) {
					parser.BeginSequence();
					RevocationList = new System.Collections.Generic.List<BasicOcspResponse>();
					while (parser.HasMoreChildren()) {
						BasicOcspResponse cert = new BasicOcspResponse();
						cert.ReadFrom(parser);
						RevocationList.Add(cert);
					}
					parser.EndSequence();
				} else if (tag == 0xA2) {
					ProtectedItem = new ProtectedContent();
					ProtectedItem.ReadProtectedContent(parser);
				}
				parser.EndElement();
			}
			parser.EndSequence();
		}

		public void WriteCertificateChoice(AsnBuilder builder) {
			builder.BeginSequence();
			int count;
			// Only the first non-null group is written. An all-null object writes an empty
			// SEQUENCE.
			if (CertificateList != null) {
				builder.BeginElement(0xA0);
				builder.BeginSequence();
				count = CertificateList.Count;
				for (int i = 0 ; i < count ; ++i) {
					CertificateList[i].EncodeTo(builder);
				}
				builder.EndSequence();
				builder.EndElement();
			} else if (RevocationList != null) {
				builder.BeginElement(0xA1);
				builder.BeginSequence();
				count = RevocationList.Count;
				for (int i = 0 ; i < count ; ++i) {
					RevocationList[i].WriteTo(builder);
				}
				builder.EndSequence();
				builder.EndElement();
			} else if (ProtectedItem != null) {
				builder.BeginElement(0xA2);
				ProtectedItem.WriteProtectedContent(builder);
				builder.EndElement();
			}
			builder.EndSequence();
		}
	} // CertificateChoice2
} // PdfSigning2
