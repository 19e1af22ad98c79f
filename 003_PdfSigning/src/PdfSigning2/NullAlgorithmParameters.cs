/*
 * An Asn1OctetStringElement under another name; it adds no behaviour.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class NullAlgorithmParameters : Asn1OctetStringElement
	{
		public NullAlgorithmParameters()
		{
		}
	}
}
