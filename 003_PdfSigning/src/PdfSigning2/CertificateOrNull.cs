using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
	/// <summary>
	/// Either a NULL (0x05) or a certificate. NullBytes records that NULL was read.
	/// </summary>
	class CertificateOrNull {
		public Certificate3 CertificateValue = null;
		public byte[] NullBytes = null;
		
		public void ReadCertificateOrNull(AsnParser parser) {
			if (parser.PeekTag() == 0x05) {
				parser.ReadNull();
				NullBytes = PdfConstants.EmptyBytes;
			} else {
				CertificateValue = new Certificate3();
				CertificateValue.ReadCertificate(parser);
			}
		}

		public void WriteCertificateOrNull(AsnBuilder builder) {
			if (CertificateValue != null) {
				CertificateValue.WriteCertificate(builder);
			} else {
				// Any object without a certificate writes NULL, even if it was never read.
				builder.WriteNull();
			}
		}
	} // CertificateOrNull 
} // PdfSigning2
