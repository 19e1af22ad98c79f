/*
 * An Asn1BigIntegerElement under another name; it adds no behaviour.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class ModulusInteger : Asn1BigIntegerElement
	{
		public ModulusInteger()
		{
		}
	}
}
