/*
 * Expands a secret and a seed into key material of a requested length, in the manner of TLS and
 * SSL 3.0 key derivation. The TLS variants use ComputePHash, which chains HMAC calls through a
 * CryptoProvider. ComputeTlsPrf XORs an MD5 stream and a SHA-1 stream built from the two halves of
 * the secret. DeriveSsl3Key nests a SHA-1 digest inside an MD5 digest on each round.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;

/// <summary>
/// Summary description for HMAC.
/// </summary>

namespace PdfSigning2 {
	internal class KeyDerivation {
		public static byte[] ComputeTlsPrfSha256(byte[] k, byte[] data, int length) {
			return ComputePHash("hmacsha256", k, data, length);
		}
		public static byte[] ComputeTlsPrfSha384(byte[] k, byte[] data, int length) {
			return ComputePHash("hmacsha384", k, data, length);
		}
		public static byte[] ComputeTlsPrf(byte[] k, byte[] data, int length) {
			if (PdfConstants.FipsEnabled) throw new CryptographicException("Not supported in FIPS compliance mode.");
			int secretLength = k.Length;
			// The halves round up, so they overlap by one byte for odd lengths: a 5-byte secret
			// gives bytes 0–2 and bytes 2–4.
			int halfLength = (int)Math.Ceiling((double)secretLength / 2);
			byte[] secretOne = new byte[halfLength];
			byte[] secretTwo = new byte[halfLength];
			Array.Copy(k, 0, secretOne, 0, halfLength);
			Array.Copy(k, secretLength - halfLength, secretTwo, 0, halfLength);
			byte[] pHashMD5 = ComputePHash("hmacmd5", secretOne, data, length);
			byte[] pHashSHA1 = ComputePHash("hmacsha1", secretTwo, data, length);
			// XOR the values
			byte[] pHash = new byte[pHashMD5.Length];
			for (int i = 0; i < pHash.Length; i++) {
				pHash[i] = (byte)(pHashMD5[i] ^ pHashSHA1[i]);
			}
			return pHash;
		}
		public static byte[] DeriveSsl3Key(byte[] data, byte[] seed, int length) {
			CryptoProvider md5 = new CryptoProvider();
			md5.InitializeHash("MD5");
			CryptoProvider bySha = new CryptoProvider();
			bySha.InitializeHash("SHA1");
			// Round labels are 'A', 'BB', 'CCC' and so on, because index grows by one each round
			// and is repeated iterations times.
			byte index = 0x41;
			byte[] key = new byte[length];
			byte[] temp = new byte[100];
			int iterations = 1;
			int remLength = key.Length;
			int offset = 0;
			while (remLength > 0) {
				for (int i = 0; i < iterations; i++)
					temp[i] = index;
				// Create the SHA1 digest
				bySha.FinalizeProvider();
				bySha.AppendHashDataRange(temp, 0, iterations, false);
				bySha.AppendHashData(data, false);
				bySha.AppendHashData(seed, true);
				byte[] shaOut = bySha.FinishHash();
				// Create the MD5 digest
				md5.FinalizeProvider();
				md5.AppendHashData(data, false);
				md5.AppendHashData(shaOut, true);
				byte[] md5Out = md5.FinishHash();
				Array.Copy(md5Out, 0, key, offset, md5Out.Length);
				remLength -= md5Out.Length;
				offset += md5Out.Length;
				iterations++;
				index++;
			}
			return key;
		}
		private static byte[] ComputePHash(string algorithm, byte[] secret, byte[] seed, int length) {
			CryptoProvider ckn = new CryptoProvider();
			ckn.InitializeHmac(algorithm, secret);
			byte[] ret = new byte[length];
			byte[] remSeed = seed;
			int blockLength = ckn.GetHmacSize();
			// A holds the current chain value in its first blockLength bytes, followed by the seed
			// copied in once, so each output block is HMAC(A(i) + seed).
			byte[] A = new byte[blockLength + seed.Length];
			Array.Copy(seed, 0, A, blockLength, seed.Length);
			int remLength = length, offset = 0;
			while (remLength > 0) {
				ckn.FinalizeProvider();
				// remSeed starts as the seed and then becomes the previous chain value, giving
				// A(i) = HMAC(A(i-1)).
				ckn.AppendHmacData(remSeed, true);
				byte[] newA = (byte[])ckn.FinishHmac().Clone();
				Array.Copy(newA, 0, A, 0, newA.Length);
				ckn.FinalizeProvider();
				ckn.AppendHmacData(A, true);
				byte[] md = (byte[])ckn.FinishHmac().Clone();
				// The last block is cut down to what remains: 48 bytes requested with a 32-byte
				// HMAC take 32 bytes, then 16.
				int copyLength = Math.Min(md.Length, remLength);
				Array.Copy(md, 0, ret, offset, copyLength);
				offset += copyLength;
				remLength -= copyLength;
				remSeed = newA;
			}
			return ret;
		}
	}
}
