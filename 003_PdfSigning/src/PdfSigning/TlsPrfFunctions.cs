/*
 * Key-expansion functions built on CryptoEngine hashes and HMACs. PHash runs the HMAC chaining
 * expansion, which the SHA-256 and SHA-384 wrappers call directly. PHashMd5Sha1 runs it twice,
 * over the two halves of the secret, and XORs the results. SslKeyDerivation builds its output from
 * nested SHA-1 and MD5 hashes with a growing repeated-byte prefix. Each function returns exactly
 * length bytes, truncating the last hash block.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning {
    class TlsPrfFunctions {
		public static byte[] PHashSha256(byte[] secret, byte[] seed, int length) {
			return PHash("hmacsha256", secret, seed, length);
		}

        public static byte[] PHashSha384(byte[] secret, byte[] seed, int length) {
            return PHash("hmacsha384", secret, seed, length);
        }

        public static byte[] PHashMd5Sha1(byte[] secret, byte[] seed, int length) {
            if (SecurityProviderBase.UseFipsCompliantApi) throw new CryptographicException("Not supported in FIPS compliance mode.");
			int secretLength = secret.Length;
			// The halves overlap by one byte when the secret has an odd length: 5 bytes give bytes
			// 0..2 and 2..4.
			int halfLength = (int) Math.Ceiling((double) secretLength / 2);
			byte[] firstHalf = new byte[halfLength];
			byte[] secondHalf = new byte[halfLength];
			Array.Copy(secret, 0, firstHalf, 0, halfLength);
			Array.Copy(secret, secretLength - halfLength, secondHalf, 0, halfLength);
			byte[] md5Output = PHash("hmacmd5", firstHalf, seed, length);
			byte[] sha1Output = PHash("hmacsha1", secondHalf, seed, length);
			byte[] result = new byte[md5Output.Length];
			// Both PHash calls return length bytes, so the XOR covers the whole output.
			for (int i = 0; i < result.Length; i++) result[i] = (byte)(md5Output[i] ^ sha1Output[i]);
			return result;
        }

		public static byte[] SslKeyDerivation(byte[] secret, byte[] random, int length) {
			CryptoEngine p_md5 = new CryptoEngine();
			p_md5.InitializeHash("MD5");
			CryptoEngine p_sha = new CryptoEngine();
			p_sha.InitializeHash("SHA1");

			// Round n prefixes n copies of byte 65 + n - 1 (65, then 66 66, then 67 67 67). ctr
			// holds 100 bytes, which bounds the number of rounds.
			byte factor = (byte)65;			
			byte[] output = new byte[length];
			byte[] ctr = new byte[100];			
			int itr = 1;
			int remaining = output.Length;
			int pos = 0;

			while (remaining > 0) {
				for (int i = 0; i < itr; i++)
				{
					ctr[i] = factor;
				}

				p_sha.ResetImpl();
				// Each round takes SHA-1 over prefix, secret and random. That digest goes into MD5
				// after the secret, and the MD5 digest becomes the output chunk.
				p_sha.UpdateHashRange(ctr, 0, itr, false);
				p_sha.UpdateHash(secret, false);
				p_sha.UpdateHash(random, true);

				byte[] sha_out = p_sha.FinishHash();
                p_md5.ResetImpl();
                p_md5.UpdateHash(secret, false);
                p_md5.UpdateHash(sha_out, true);

                byte[] md_out = p_md5.FinishHash();
				// Each round yields one 16-byte MD5 digest, so 40 bytes take three rounds, copying
				// 16, 16 and 8.
				int count = Math.Min(md_out.Length, remaining);

				Array.Copy(md_out, 0, output, pos, count);
				remaining -= count;
                pos += count;
                itr += 1;
                factor += 1;
			}

			return output;
		}

		private static byte[] PHash(string algorithm, byte[] secret, byte[] seed, int length) {
			CryptoEngine engine = new CryptoEngine();
			engine.InitializeHmac(algorithm, secret);
			byte[] output = new byte[length];
			// previous starts as the seed and then becomes the last chain value. Round 1 therefore
			// hashes the seed, and later rounds hash the prior HMAC output.
			byte[] previous = seed;
			int hashSize = engine.GetHmacSize();
			// This buffer is reused as the input to the output HMAC. Its first hashSize bytes are
			// overwritten with the current chain value each round, and the seed stays after them.
			byte[] message = new byte[hashSize + seed.Length];
			Array.Copy(seed, 0, message, hashSize, seed.Length);
			int remaining = length;
			int offset = 0;

			while (remaining > 0) {
				engine.ResetImpl();
				engine.UpdateHmac(previous, true);
				byte[] current = (byte[])engine.FinishHmac().Clone();
				Array.Copy(current, 0, message, 0, current.Length);
				engine.ResetImpl();
				engine.UpdateHmac(message, true);
				byte[] chunk = (byte[])engine.FinishHmac().Clone();
				// The last chunk is truncated: length 40 with a 32-byte HMAC takes two rounds,
				// copying 32 bytes and then 8.
				int count = Math.Min(chunk.Length, remaining);
				Array.Copy(chunk, 0, output, offset, count);
				offset += count;
				remaining -= count;
				previous = current;
			}

			return output;
		}
    }
}
