using System;
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// A CryptoAPI RSA private key blob split into its parts: the BLOBHEADER, the RSAPUBKEY, then
	/// the key values in blob order (modulus, primes, CRT exponents, coefficient, private exponent).
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal struct KEYBLOB
	{
		public BLOBHEADER blobheader;
		public RSAPUBKEY rsapubkey;
		public byte[] modulus;
		public byte[] prime1;
		public byte[] prime2;
		public byte[] exponent1;
		public byte[] exponent2;
		public byte[] coefficient;
		public byte[] privateExponent;
	}
} // end of namespace nsoftware.Sys.Internal.Public
