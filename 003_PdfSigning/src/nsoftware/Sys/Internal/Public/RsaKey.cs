/*
 * Managed holder for RSA key parts as byte arrays, with the public exponent as a 32-bit integer;
 * it has no native layout attribute.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal struct RsaKey
	{
		public UInt32 publicExponent;
		public byte[] modulus;
		public byte[] prime1;
		public byte[] prime2;
		public byte[] exponent1;
		public byte[] exponent2;
		public byte[] coefficient;
		public byte[] privateExponent;
	}
} // end of namespace nsoftware.Sys.Internal.Public
