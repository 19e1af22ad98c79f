/*
 * Holds RSA key numbers and builds public and private key objects from them through a key factory,
 * filling in missing CRT values when it can.
 */
using System;

namespace PdfSigning2 {
	internal class RsaKeyData : KeyDataBase
	{
		public BigNumber Modulus;
		public BigNumber PublicExponent;
		public BigNumber PrivateExponent;
		public BigNumber PrimeP;
		public BigNumber PrimeQ;
		public BigNumber PrimeExponentP;
		public BigNumber PrimeExponentQ;
		public BigNumber CrtCoefficient;
		public RsaKeyData() {
			KeyType = 1;
		}

		/// <summary>
		/// The modulus and at least one exponent are required. The CRT form is used only when e, p
		/// and q are all present, computing dP = d mod (p-1), dQ = d mod (q-1) and qInv = q^-1 mod
		/// p; for p=61, q=53 and d=2753 that gives dP=53, dQ=49 and qInv=38. Otherwise the private
		/// key holds only n and d. Any factory or arithmetic error becomes error 280.
		/// </summary>
		public void BuildRsaKeys(string provider) {
			if (Modulus == null) {
				string message = "RSA key data contained no modulus.";
				throw new PdfSigning2.EngineException(280, message);
			}
			if (PublicExponent == null && PrivateExponent == null) {
				string message = "RSA key data contained no public or private values.";
				throw new PdfSigning2.EngineException(280, message);
			}
			try {
				KeyFactory factory = KeyDataBase.CreateKeyFactory("RSA", provider);
				if (PublicExponent != null) {
					PublicKey = factory.GeneratePublic(new AsymmetricKeyPair(Modulus, PublicExponent));
				}
				if (PrivateExponent != null) {
					if (PublicExponent != null && PrimeP != null && PrimeQ != null) {
						if (PrimeExponentP == null) {
							PrimeExponentP = PrivateExponent.Mod(PrimeP.Subtract(BigNumber.One));
						}
						if (PrimeExponentQ == null) {
							PrimeExponentQ = PrivateExponent.Mod(PrimeQ.Subtract(BigNumber.One));
						}
						if (CrtCoefficient == null) {
							CrtCoefficient = PrimeQ.ModInverse(PrimeP);
						}
						PrivateKey = factory.GeneratePrivate(new RsaKeyParameters2(Modulus, PublicExponent, PrivateExponent, PrimeP, PrimeQ, PrimeExponentP, PrimeExponentQ, CrtCoefficient));
					}
					else {
						PrivateKey = factory.GeneratePrivate(new RsaPrivateKeySpec(Modulus, PrivateExponent));
					}
				}
			}
			catch(System.Exception) {
				string message = "Could not validate RSA key data.";
				throw new PdfSigning2.EngineException(280, message);
			}
		}

		/// <summary>
		/// Size is the bit length of the modulus, so n=3233 gives 12 and no modulus gives 0.
		/// </summary>
		public override int GetKeySize() {
			if (Modulus == null) {
				return 0;
			}
			return Modulus.BitLength();
		}
	}
}
