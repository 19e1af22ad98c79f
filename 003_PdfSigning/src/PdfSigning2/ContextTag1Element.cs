/*
 * A plain Asn1Element expected under tag 161, context-specific [1].
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class ContextTag1Element : Asn1Element
	{
		public ContextTag1Element()
		{
			expectedTag = 161;
		}
	}
}
