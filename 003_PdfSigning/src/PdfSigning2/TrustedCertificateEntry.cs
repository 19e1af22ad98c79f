/*
 * Pairs a decoded certificate with a KeyStore holding that certificate's subject public key; each
 * constructor sets the public key as soon as the certificate is available.
 */
namespace PdfSigning2 {
	internal class TrustedCertificateEntry {
		public PdfSigning2.CertificateChoice Certificate;
		public PdfSigning2.KeyStore X509Certificate;
		public TrustedCertificateEntry(PdfSigning2.CertificateChoice certificate) : base() {
			Certificate = certificate;
			X509Certificate = new PdfSigning2.KeyStore();
			PdfSigning2.CertificateHelper.SetPublicKey(X509Certificate, Certificate.Certificate.Tbs.SubjectPublicKey);
		}

		public TrustedCertificateEntry(byte[] encoded) : base() {
			Certificate = new PdfSigning2.CertificateChoice();
			X509Certificate = new PdfSigning2.KeyStore();
			Certificate.DecodeExact(encoded);
			PdfSigning2.CertificateHelper.SetPublicKey(X509Certificate, Certificate.Certificate.Tbs.SubjectPublicKey);
		}

		/// <summary>
		/// Returns the certificate's encoded form, or the shared empty byte array when Certificate
		/// is null.
		/// </summary>
		public byte[] GetEncoded() {
			if (Certificate != null) {
				return Certificate.GetEncodedForm();
			}
			return PdfSigning2.PdfConstants.EmptyBytes;
		}
	}
}
