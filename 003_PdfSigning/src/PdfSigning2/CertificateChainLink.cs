/*
 * Pairs a certificate string with the PDF object stored as its issuer.
 */
using PdfSigning2.Core;

namespace PdfSigning2
{
	class CertificateChainLink
	{
		public PdfString Certificate;
		public PdfObject Issuer;
	}
}
