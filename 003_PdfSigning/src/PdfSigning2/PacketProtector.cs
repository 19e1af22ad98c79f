/*
 * Derives packet protection keys from a traffic secret and wraps the cipher that uses them.
 * CreateProtector expands the secret into Key, Iv and HeaderKey with HKDF-Expand-Label, using
 * labels that depend on the version. It then builds an AES-GCM or ChaCha20-Poly1305 suite keyed
 * with Key. ApplyHeaderMask turns a packet sample into a header protection mask, while Decrypt and
 * Encrypt run the AEAD with a nonce and header supplied by the caller. DeriveNextProtector builds
 * the protector for the next key generation from the current secret.
 */
using System.Security.Cryptography;
using System.Text;
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class PacketProtector
	{
		public byte[] Secret = PdfConstants.EmptyBytes;

		public byte[] Key = PdfConstants.EmptyBytes;

		public byte[] Iv = PdfConstants.EmptyBytes;

		public byte[] HeaderKey = PdfConstants.EmptyBytes;

		/// <summary>
		/// -1 means no packet number has been set for this protector yet.
		/// </summary>
		public long PacketNumber = -1L;

		/// <summary>
		/// Header protection cipher, kept separate from _cipher so its key and mode stay
		/// independent of the payload cipher.
		/// </summary>
		private CryptoProvider _headerCipher = new CryptoProvider();

		private CipherSuite _cipher;

		private long _version;

		private PacketProtector()
		{
		}

		public void SetKeyUpdateGeneration(long version)
		{
			_version = version;
		}

		public byte[] ApplyHeaderMask(byte[] sample)
		{
			// For the ChaCha suite, the sample's first 4 bytes give the block counter and the next
			// 12 give the nonce. The cipher is re-keyed on every call, and five zero bytes are
			// encrypted to form the mask.
			if (_cipher.GetSuiteId() == 4867)
			{
				long counter = StringHelper.ReadUInt32(sample, 0, 4, true);
				byte[] nonce = StringHelper.CopyRange(sample, 4, 12);
				_headerCipher.InitializeSymmetricCore("chacha20", HeaderKey, nonce, false, CipherMode.CBC, PaddingMode.None, "ChaChaInitialCounter=" + counter);
				sample = new byte[5];
			}
			else if (_headerCipher.IsUninitialized())
			{
				// The AES path keys an ECB cipher once, on first use, and encrypts the sample
				// itself.
				_headerCipher.InitializeSymmetric("aes", HeaderKey, PdfConstants.EmptyBytes, false, CipherMode.ECB, PaddingMode.None);
			}
			return _headerCipher.EncryptBlocks(sample, 0, sample.Length, true);
		}

		public byte[] Decrypt(byte[] payload, byte[] header, byte[] nonce, byte[] tag)
		{
			_cipher.InitEncryption(nonce, header, tag);
			return _cipher.Encrypt(payload);
		}

		public byte[] Encrypt(byte[] payload, byte[] header, byte[] nonce)
		{
			_cipher.InitEncryption(nonce, header, null);
			return _cipher.Decrypt(payload);
		}

		public static PacketProtector CreateProtector(byte[] secret, CipherSuite suite, long version)
		{
			PacketProtector protector = new PacketProtector();
			// A null suite falls back to a 16-byte key, mac id 3, a 12-byte IV and suite 4865, so
			// initial-level protectors take the AES-128-GCM path.
			int keyLength = ((suite != null) ? suite.GetKeyLength() : 16);
			int macId = ((suite != null) ? suite.GetMacId() : 3);
			int ivLength = ((suite != null) ? suite.GetIvLength() : 12);
			protector.Secret = secret;
			protector.Key = DeriveKeyMaterial(macId, secret, GetKeyLabel(version), keyLength);
			protector.Iv = DeriveKeyMaterial(macId, secret, GetIvLabel(version), ivLength);
			protector.HeaderKey = DeriveKeyMaterial(macId, secret, GetHpLabel(version), keyLength);
			protector.SetKeyUpdateGeneration(version);
			int suiteId = ((suite != null) ? suite.GetSuiteId() : 4865);
			if (suiteId == 4865 || suiteId == 4866)
			{
				protector._cipher = ((keyLength == 16) ? CreateAes128Suite() : CreateAes256Suite());
				protector._cipher.SetRandoms(protector.Key, PdfConstants.EmptyBytes);
				return protector;
			}
			if (suiteId == 4867)
			{
				protector._cipher = CreateChaChaSuite();
				protector._cipher.SetRandoms(protector.Key, PdfConstants.EmptyBytes);
				return protector;
			}
			throw new EngineException(202, "Unsupported cipher: " + suite.GetName());
		}

		public static PacketProtector DeriveNextProtector(PacketProtector current)
		{
			// The next secret is expanded from the current secret with the key-update label at the
			// same length. The header key is copied from the current protector rather than
			// derived, so header protection stays the same across generations.
			PacketProtector next = CreateProtector(DeriveKeyMaterial(current._cipher.GetMacId(), current.Secret, GetKuLabel(current._version), current.Secret.Length), current._cipher, current._version);
			next.HeaderKey = StringHelper.CloneBytes(current.HeaderKey);
			return next;
		}

		public static byte[] DeriveKeyMaterial(int macId, byte[] secret, string label, int length)
		{
			return CipherSuite.HkdfExpandLabel(macId, secret, StringHelper.GetBytes(label), PdfConstants.EmptyBytes, length, TlsConstants.LabelPrefix);
		}

		public static CipherSuite CreateAes128Suite()
		{
			return new CipherSuite("TLS_AES_128_GCM_SHA256", 4865, 0, 3, "AES-GCM", 128, 1, 0, 772);
		}

		public static CipherSuite CreateAes256Suite()
		{
			return new CipherSuite("TLS_AES_256_GCM_SHA384", 4866, 0, 4, "AES-GCM", 256, 1, 0, 772);
		}

		public static CipherSuite CreateChaChaSuite()
		{
			return new CipherSuite("TLS_CHACHA20_POLY1305_SHA256 ", 4867, 0, 3, "CHACHA20-POLY1305", 256, 1, 0, 772);
		}

		private static string GetKeyLabel(long version)
		{
			// Only version 1798521807 switches to the quicv2 label family; every other version,
			// including 0, uses the quic labels.
			if (version != 1798521807)
			{
				return "quic key";
			}
			return "quicv2 key";
		}

		private static string GetIvLabel(long version)
		{
			if (version != 1798521807)
			{
				return "quic iv";
			}
			return "quicv2 iv";
		}

		private static string GetHpLabel(long version)
		{
			if (version != 1798521807)
			{
				return "quic hp";
			}
			return "quicv2 hp";
		}

		private static string GetKuLabel(long version)
		{
			if (version != 1798521807)
			{
				return "quic ku";
			}
			return "quicv2 ku";
		}
	}
}
