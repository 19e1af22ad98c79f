/*
 * Holds DSA domain parameters and key values as big numbers and turns them into provider key
 * objects. ImportWithProvider must run after the fields are filled. It sets PublicKey and
 * PrivateKey on the base class, and GetKeySize reports the bit length of P.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
	internal class DsaKeyData : AsymmetricKeyBase
	{
		public BigNumber PrivateValue;

		public BigNumber PrimeP;

		public BigNumber PrimeQ;

		public BigNumber Generator;

		public BigNumber PublicValue;

		public DsaKeyData()
		{
			KeyType = 2;
		}

		public void ImportWithProvider(string provider)
		{
			if (PrimeP == null || PrimeQ == null || Generator == null)
			{
				string message = "DSA key data is missing one or more parameters.";
				throw new PdfException(280, message);
			}
			if (PublicValue == null && PrivateValue == null)
			{
				string message = "DSA key data contained no public or private values.";
				throw new PdfException(280, message);
			}
			// With only the private value known, the public value is derived as g^x mod p; for
			// example g = 2, x = 5, p = 23 gives 32 mod 23 = 9.
			if (PublicValue == null)
			{
				PublicValue = Generator.ModPow(PrivateValue, PrimeP);
			}
			try
			{
				AsymmetricKeyFactory factory = AsymmetricKeyBase.GetKeyFactory("DSA", provider);
				if (PublicValue != null)
				{
					PublicKey = factory.GeneratePublic(new DsaPublicKeySpec(PublicValue, PrimeP, PrimeQ, Generator));
				}
				if (PrivateValue != null)
				{
					PrivateKey = factory.GeneratePrivate(new DsaPrivateKeySpec(PrivateValue, PrimeP, PrimeQ, Generator));
				}
			}
			catch (Exception)
			{
				string message = "Could not validate DSA key data.";
				throw new PdfException(280, message);
			}
		}

		public override int GetKeySize()
		{
			if (PrimeP == null)
			{
				return 0;
			}
			return PrimeP.BitLength();
		}
	}
}
