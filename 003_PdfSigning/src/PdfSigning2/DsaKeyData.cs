/*
 * Holds DSA domain parameters and key values and turns them into public and private key objects
 * through a key factory.
 */
using System;

namespace PdfSigning2 {
	internal class DsaKeyData : KeyDataBase
	{
		public BigNumber PrivateValue;
		public BigNumber Prime;
		public BigNumber SubPrime;
		public BigNumber Generator;
		public BigNumber PublicValue;
		public DsaKeyData() {
			KeyType = 2;
		}

		/// <summary>
		/// P, Q and G are required, plus at least one of the public and private values. A missing
		/// public value is derived as G^x mod P, so a public key is built even from a private value
		/// alone: G=2, x=3, P=11 gives 8. ModPow runs outside the try, so its errors pass through
		/// unwrapped, while factory errors become error 280.
		/// </summary>
		public void BuildDsaKeys(string provider) {
			if (Prime == null || SubPrime == null || Generator == null) {
				string message = "DSA key data is missing one or more parameters.";
				throw new PdfSigning2.EngineException(280, message);
			}
			if (PublicValue == null && PrivateValue == null) {
				string message = "DSA key data contained no public or private values.";
				throw new PdfSigning2.EngineException(280, message);
			}
			if (PublicValue == null) {
				PublicValue = Generator.ModPow(PrivateValue, Prime);
			}
			try {
				KeyFactory factory = KeyDataBase.CreateKeyFactory("DSA", provider);
				if (PublicValue != null) {
					PublicKey = factory.GeneratePublic(new DsaPublicKeySpec(PublicValue, Prime, SubPrime, Generator));
				}
				if (PrivateValue != null) {
					PrivateKey = factory.GeneratePrivate(new DsaPrivateKeySpec(PrivateValue, Prime, SubPrime, Generator));
				}
			}
			catch(System.Exception) {
				string message = "Could not validate DSA key data.";
				throw new PdfSigning2.EngineException(280, message);
			}
		}

		/// <summary>
		/// Size is the bit length of P, so a 2048-bit prime gives 2048 and no P gives 0.
		/// </summary>
		public override int GetKeySize() {
			if (Prime == null) {
				return 0;
			}
			return Prime.BitLength();
		}
	}
}
