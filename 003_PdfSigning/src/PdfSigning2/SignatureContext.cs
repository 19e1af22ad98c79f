/*
 * Groups the signature being processed with its replace options; Details stays null until
 * assigned, because the constructor sets only the other two.
 */
using PdfSigning2.Core;

namespace PdfSigning2
{
	internal class SignatureContext : CloneableBase
	{
		#region Fields

		public PdfSignature Document;
		public CertificateDetails Details;
		public SignatureReplaceOptions Signer;

		#endregion

		#region Constructors

		public SignatureContext(PdfSignature document, SignatureReplaceOptions signer)
		{
			Document = document;
			Signer = signer;
		}

		#endregion
	}
}
