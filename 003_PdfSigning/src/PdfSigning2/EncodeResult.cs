/*
 * Pairs encoded bytes with the PrefixLength value that EncodeToResult reports.
 */
using PdfSigning2;
using App.CertificateStorage;
namespace PdfSigning2
{
	internal class EncodeResult
	{
		internal byte[] Content;

		internal int PrefixLength;
	}
}
