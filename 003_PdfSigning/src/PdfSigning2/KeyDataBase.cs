/*
 * Base for the key holders: subclasses set KeyType (1 RSA, 2 DSA, 3 EC and 4 EdDSA in the
 * subclasses here), fill PrivateKey and PublicKey, and report a key size.
 */
using System;

namespace PdfSigning2 {
	internal abstract class KeyDataBase
	{
		protected internal PdfSigning2.IPdfObject PrivateKey;
		protected internal PdfSigning2.EcParameters PublicKey;
		protected internal int KeyType;
		public abstract int GetKeySize();
		public PdfSigning2.IPdfObject GetPrivateKey() {
			return PrivateKey;
		}

		public PdfSigning2.EcParameters GetPublicKey() {
			return PublicKey;
		}

		public int GetKeyType() {
			return KeyType;
		}
		/// <summary>
		/// A null or empty provider falls back to the default factory for the algorithm.
		/// </summary>
		protected internal static KeyFactory CreateKeyFactory(string algorithm, string provider) {
			if (provider != null && provider.Length > 0) {
				return KeyFactory.GetInstance(algorithm, provider);
			}
			return KeyFactory.GetInstance(algorithm);
		}
		/// <summary>
		/// Reverses the array in place and returns that same array, so the caller's data is
		/// changed.
		/// </summary>
		protected static byte[] ReverseBytes(byte[] data) {
			System.Array.Reverse(data, 0, data.Length);
			return data;
		}
	}
}
