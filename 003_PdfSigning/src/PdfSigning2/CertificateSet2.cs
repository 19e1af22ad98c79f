using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Optional explicit [0] certificates, then optional explicit [1] revocations, under a
	/// caller-chosen tag.
	/// </summary>
	class CertificateSet2 {
		public System.Collections.Generic.List<CertificateChoice4> Certificates = null;
		public System.Collections.Generic.List<CertificateChoice3> Revocations = null;
		// ref: RFC3852


		public void ReadCertificateSet(AsnParser parser, int tag) {
			parser.BeginElement(tag);

			if (parser.HasMoreChildren()) {
				// The [0] and [1] groups are each optional, but [0] must come before [1] to be
				// recognized.
				if (parser.PeekTag() == 0xA0) {
					parser.BeginElement(0xA0);

					Certificates = new System.Collections.Generic.List<CertificateChoice4>();
					while (parser.HasMoreChildren()) {
						CertificateChoice4 cert = new CertificateChoice4();
						cert.ReadFrom(parser);
						Certificates.Add(cert);
					}

					parser.EndElement();
				}

				if ((parser.HasMoreChildren()) && (parser.PeekTag() == 0xA1)) {
					parser.BeginElement(0xA1);

					Revocations = new System.Collections.Generic.List<CertificateChoice3>();
					while (parser.HasMoreChildren()) {
						CertificateChoice3 crl = new CertificateChoice3();
						crl.ReadFrom(parser);
						Revocations.Add(crl);
					}

					parser.EndElement();
				}
			}

			parser.EndElement();
		}

		public void WriteCertificateSet(AsnBuilder builder, int tag) {
			builder.BeginElement(tag);

			// A null list omits its group. An empty non-null list writes an empty tagged element.
			if (Certificates != null) {
				builder.BeginElement(0xA0);
				for (int i = 0; i < Certificates.Count; i++)
					Certificates[i].WriteTo(builder);
				builder.EndElement();
			}

			if (Revocations != null) {
				builder.BeginElement(0xA1);
				for (int i = 0; i < Revocations.Count; i++) {
					Revocations[i].WriteTo(builder);
				}
				builder.EndElement();
			}

			builder.EndElement();
		}
	} // CertificateSet2
} // PdfSigning2
