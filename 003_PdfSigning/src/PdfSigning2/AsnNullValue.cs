/*
 * An AlgorithmIdentifier2 under another name; it adds no behaviour.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class AsnNullValue : AlgorithmIdentifier2
	{
		public AsnNullValue()
		{
		}
	}
}
