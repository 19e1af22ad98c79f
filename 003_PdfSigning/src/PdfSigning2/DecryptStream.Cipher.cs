using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	/// <summary>
	/// Content-decryption setup of DecryptStream: picks the recipient entry that matches one of the
	/// certificates, unwraps the content-encryption key with that certificate's RSA private key
	/// (PKCS#1 v1.5 or RSAES-OAEP) and builds the decryptor of the content algorithm.
	/// </summary>
	internal partial class DecryptStream
	{
		private void CreateDecryptor()
		{
			SignedDataContent enveloped = this.contentInfo.ExplicitContent.Inner as SignedDataContent;
			if (enveloped == null)
			{
				throw new CryptoException(10192, "Could not decode message: no enveloped data.");
			}
			EncryptedContentInfo recipient = null;
			Certificate2 certificate = null;
			string[] matchedIssuer = new string[1];
			for (int i = 0; i < enveloped.Signers.ChildCount() && recipient == null; i++)
			{
				EncryptedContentInfo candidate = enveloped.Signers.GetChild(i) as EncryptedContentInfo;
				if (candidate == null)
				{
					continue;
				}
				int index = this.FindCertificateIndex(candidate.VersionZeroBody, candidate.ImplicitOctets.content, this.certificates, matchedIssuer);
				if (index >= 0)
				{
					recipient = candidate;
					certificate = (Certificate2)this.certificates[index];
					this.recipientIndex = i;
				}
			}
			if (recipient == null)
			{
				throw new EngineException(10201, "No recipient info could be matched with this certificate.  Please select another certificate or set the RecipientCert configuration.");
			}
			AlgorithmIdentifier2 contentAlgorithm = enveloped.Body.Digest;
			string contentOid = contentAlgorithm.AlgorithmOid.oidString;
			Log(this.logger, 1, "INFO", "Recipient " + this.recipientIndex + " matched; content encryption " + contentOid + " (" + CertificateHelper.GetOidName(contentOid) + ")");
			int keyLength = ContentKeyLength(contentAlgorithm);
			byte[] key;
			try
			{
				key = UnwrapContentKey(certificate, recipient);
				if (keyLength > 0 && key.Length != keyLength)
				{
					throw new CryptographicException("The content-encryption key has the wrong length.");
				}
			}
			catch (Exception ex)
			{
				// With lenient decryption a failed key unwrap is not reported at once: a random
				// key is used (RFC 3218 2.3), the output is garbage and the failure is reported
				// when the message ends.
				if (!this.strictMode)
				{
					throw new CryptoException(10192, "Could not decrypt the content-encryption key: " + EngineException.FormatMessage(ex));
				}
				this.decryptFailed = true;
				key = RandomNumberGenerator.GetBytes(keyLength > 0 ? keyLength : 16);
			}
			this.transform = CreateContentTransform(contentAlgorithm, key);
			this.pendingBlock = new byte[Math.Max(1, this.transform.InputBlockSize)];
			this.pendingCount = 0;
		}

		// Key transport: rsaEncryption (PKCS#1 v1.5) or RSAES-OAEP with its hash and MGF hash.
		private static byte[] UnwrapContentKey(Certificate2 certificate, EncryptedContentInfo recipient)
		{
			string keyAlgorithm = recipient.ContentAlgorithm.AlgorithmOid.oidString;
			byte[] encryptedKey = recipient.EncryptedContent.content;
			if (keyAlgorithm.Equals(ObjectIdentifiers.RsaesOaepOid))
			{
				string hash = "SHA1";
				string mgfHash = "SHA1";
				byte[] label = PdfConstants.EmptyBytes;
				RsaOaepParameters parameters = recipient.ContentAlgorithm.Parameters as RsaOaepParameters;
				if (parameters != null)
				{
					hash = ObjectIdentifiers.HashNameFromOid(parameters.HashAlgorithm.AlgorithmOid.oidString);
					mgfHash = parameters.MaskGen.HashAlgorithm != null && parameters.MaskGen.HashAlgorithm.AlgorithmOid.oidString.Length > 0
						? ObjectIdentifiers.HashNameFromOid(parameters.MaskGen.HashAlgorithm.AlgorithmOid.oidString)
						: hash;
					if (parameters.PSourceAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.9") && parameters.PSourceAlgorithm.Parameters.content != null)
					{
						label = parameters.PSourceAlgorithm.Parameters.content;
					}
				}
				KeyStore key = certificate.GetPfxContainer().ActiveKey();
				if (!key.IsRsa())
				{
					throw new EngineException(10192, "RSAES-OAEP needs an RSA private key.");
				}
				CryptoProvider provider = new CryptoProvider();
				provider.ImportRsaParameters(key.RsaKey);
				return provider.DecryptRsaCore(encryptedKey, true, label, hash, mgfHash);
			}
			if (keyAlgorithm.Equals("1.2.840.113549.1.1.1"))
			{
				return SignatureHelper.DecryptWithPrivateKey(certificate, encryptedKey);
			}
			throw new EngineException(10192, "Unsupported key encryption algorithm " + keyAlgorithm + ".");
		}

		// Key length in bytes the content algorithm needs; 0 when it is variable (RC2).
		private static int ContentKeyLength(AlgorithmIdentifier2 algorithm)
		{
			switch (algorithm.AlgorithmOid.oidString)
			{
				case "2.16.840.1.101.3.4.1.2":
				case "2.16.840.1.101.3.4.1.6":
					return 16;
				case "2.16.840.1.101.3.4.1.22":
				case "2.16.840.1.101.3.4.1.26":
				case "1.2.840.113549.3.7":
					return 24;
				case "2.16.840.1.101.3.4.1.42":
				case "2.16.840.1.101.3.4.1.46":
					return 32;
				case "1.3.14.3.2.7":
					return 8;
				case "1.2.840.113549.3.2":
					Rc2CbcParameters rc2 = algorithm.Parameters as Rc2CbcParameters;
					return rc2 != null ? rc2.GetKeySize() / 8 : 0;
				default:
					return 0;
			}
		}

		// AES-GCM gives the incremental transform FinishAuthenticated feeds with nonce, AAD and
		// tag; the CBC algorithms (AES, 3DES, DES, RC2) a PKCS#7-padded decryptor.
		private static ICryptoTransform CreateContentTransform(AlgorithmIdentifier2 algorithm, byte[] key)
		{
			string oid = algorithm.AlgorithmOid.oidString;
			if (oid.Equals("2.16.840.1.101.3.4.1.6") || oid.Equals("2.16.840.1.101.3.4.1.26") || oid.Equals("2.16.840.1.101.3.4.1.46"))
			{
				AuthenticatedCipher gcm = PdfConstants.UseCng ? (AuthenticatedCipher)new CngAesGcm() : new GcmAlgorithm();
				byte[] nonce = ((PbeParameters2)algorithm.Parameters).Salt.content;
				return gcm.CreateDecryptor(key, nonce, null, null);
			}
			SymmetricAlgorithm cipher;
			byte[] iv;
			switch (oid)
			{
				case "2.16.840.1.101.3.4.1.2":
				case "2.16.840.1.101.3.4.1.22":
				case "2.16.840.1.101.3.4.1.42":
					cipher = Aes.Create();
					iv = algorithm.Parameters.content;
					break;
				case "1.2.840.113549.3.7":
					cipher = TripleDES.Create();
					iv = algorithm.Parameters.content;
					break;
				case "1.3.14.3.2.7":
					cipher = DES.Create();
					iv = algorithm.Parameters.content;
					break;
				case "1.2.840.113549.3.2":
					cipher = RC2.Create();
					cipher.KeySize = key.Length * 8;
					((RC2)cipher).EffectiveKeySize = key.Length * 8;
					iv = ((Rc2CbcParameters)algorithm.Parameters).Iv.content;
					break;
				default:
					throw new EngineException(10192, "Unsupported content encryption algorithm " + oid + ".");
			}
			cipher.Mode = CipherMode.CBC;
			cipher.Padding = PaddingMode.PKCS7;
			using (cipher)
			{
				return cipher.CreateDecryptor(key, iv);
			}
		}
	}
}
