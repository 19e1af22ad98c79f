/*
 * Decodes a PKCS#7 blob, collects every certificate under its content's optionalFieldZero, orders
 * them as a chain, and keeps the last one as LastCertificateEntry.
 */
namespace PdfSigning2 {
	internal class Pkcs7CertificateLoader
	{
		public App.CertificateStorage.ObjectList Certificates = new App.CertificateStorage.ObjectList();
		public PdfSigning2.TrustedCertificateEntry LastCertificateEntry;
		public byte[] EncodedData = PdfSigning2.PdfConstants.EmptyBytes;
		public void LoadCertificates(byte[] data) {
			ContentInfo2 contentInfo = new ContentInfo2();
    		contentInfo.DecodeExact(data);
    		// Any other inner content type is rejected with error 271.
    		if (!(contentInfo.ExplicitContent.Inner is TbsCertificate3)) {
    			throw new PdfSigning2.EngineException(271, "Blob is not a correct PKCS7 structure.");
    		}
    		TbsCertificate3 signedData = (TbsCertificate3)contentInfo.ExplicitContent.Inner;
    		for (int index = 0; index < signedData.optionalFieldZero.ChildCount(); index++) {
    			Certificates.Add((object)signedData.optionalFieldZero.GetChild(index));
    		}
    		// Ordering runs before LastCertificateEntry is taken, so the last entry is chosen by
    		// chain order; an empty list leaves LastCertificateEntry null.
    		PdfSigning2.CertificateHelper.OrderCertificateChain(Certificates);
    		EncodedData = data;
    		LastCertificateEntry = Certificates.Count == 0 ? null : new PdfSigning2.TrustedCertificateEntry((PdfSigning2.CertificateChoice)Certificates[Certificates.Count - 1]);
		}
	}
}
