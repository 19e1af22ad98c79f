/*
 * Holds RSA key values as big numbers, and ImportWithProvider turns them into provider key objects
 * stored in PublicKey and PrivateKey. A private key is built in CRT form when the public exponent
 * and both primes are known, after any missing CRT values are filled in. Otherwise it is built
 * from the modulus and private exponent alone. GetKeySize reports the modulus bit length, or zero
 * with no modulus.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
	internal class RsaKeyData : AsymmetricKeyBase
	{
		public BigNumber Modulus;

		public BigNumber PublicExponent;

		public BigNumber PrivateExponent;

		public BigNumber PrimeP;

		public BigNumber PrimeQ;

		public BigNumber ExponentP;

		public BigNumber ExponentQ;

		public BigNumber Coefficient;

		public RsaKeyData()
		{
			KeyType = 1;
		}

		public void ImportWithProvider(string provider)
		{
			if (Modulus == null)
			{
				string message = "RSA key data contained no modulus.";
				throw new PdfException(280, message);
			}
			if (PublicExponent == null && PrivateExponent == null)
			{
				string message = "RSA key data contained no public or private values.";
				throw new PdfException(280, message);
			}
			try
			{
				AsymmetricKeyFactory factory = AsymmetricKeyBase.GetKeyFactory("RSA", provider);
				if (PublicExponent != null)
				{
					PublicKey = factory.GeneratePublic(new RsaKeyParameters(Modulus, PublicExponent));
				}
				if (PrivateExponent != null)
				{
					if (PublicExponent != null && PrimeP != null && PrimeQ != null)
					{
						// Missing CRT values are derived and kept in the fields: p = 61, q = 53, d
						// = 2753 give ExponentP = 2753 mod 60 = 53 and ExponentQ = 2753 mod 52 =
						// 49. Coefficient is 38, since 53 * 38 = 2014 = 33 * 61 + 1.
						if (ExponentP == null)
						{
							ExponentP = PrivateExponent.Mod(PrimeP.Subtract(BigNumber.One));
						}
						if (ExponentQ == null)
						{
							ExponentQ = PrivateExponent.Mod(PrimeQ.Subtract(BigNumber.One));
						}
						if (Coefficient == null)
						{
							Coefficient = PrimeQ.ModInverse(PrimeP);
						}
						PrivateKey = factory.GeneratePrivate(new RsaPrivateCrtKeySpec(Modulus, PublicExponent, PrivateExponent, PrimeP, PrimeQ, ExponentP, ExponentQ, Coefficient));
					}
					else
					{
						PrivateKey = factory.GeneratePrivate(new RsaKeyPairParams(Modulus, PrivateExponent));
					}
				}
			}
			catch (Exception)
			{
				string message = "Could not validate RSA key data.";
				throw new PdfException(280, message);
			}
		}

		public override int GetKeySize()
		{
			if (Modulus == null)
			{
				return 0;
			}
			return Modulus.BitLength();
		}
	}
}
