/*
 * A plain Asn1Element expected under tag 160, context-specific [0].
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class ContextTag0Element : Asn1Element
	{
		public ContextTag0Element()
		{
			expectedTag = 160;
		}
	}
}
