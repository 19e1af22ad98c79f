namespace PdfSigning2
{
	/// <summary>The two integers (r, s) of a DSA/ECDSA signature, as big-endian bytes.</summary>
	internal class SignatureComponents
	{
		public byte[] R;
		public byte[] S;
	}
}
