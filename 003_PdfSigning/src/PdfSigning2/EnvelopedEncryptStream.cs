using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using App.CertificateStorage;

namespace PdfSigning2
{
	/// <summary>
	/// Read-side stream that yields the DER ContentInfo encrypting the MIME header block plus the
	/// wrapped stream for the given RSA recipients: EnvelopedData with a CBC cipher (AES, 3DES, DES,
	/// RC2), or AuthEnvelopedData (RFC 5083/5084) with AES-GCM. Each recipient gets a key-transport
	/// entry (issuer and serial number; PKCS#1 v1.5, or RSAES-OAEP with the given hash and label).
	/// The whole input is read and encrypted on the first read.
	/// </summary>
	internal class EnvelopedEncryptStream : StreamAdapter
	{
		private const string DataOid = "1.2.840.113549.1.7.1";
		private const string EnvelopedDataOid = "1.2.840.113549.1.7.3";
		private const string AuthEnvelopedDataOid = "1.2.840.113549.1.9.16.1.23";

		private readonly StreamAdapter input;
		private readonly string headers;
		private readonly ObjectList recipients;
		private readonly int recipientCount;
		private readonly string cipherOid;
		private readonly int keyBits;
		private readonly bool useOaep;
		private readonly string hashAlgorithm;
		private readonly string label;
		private readonly IDataStream logger;
		private byte[] encoded;
		private int position;

		internal EnvelopedEncryptStream(StreamAdapter input, string headers, ObjectList recipients, int recipientCount, string cipherOid, int keyBits, bool useOaep, string hashAlgorithm, string label, string extraHeaders, int flags, IDataStream logger)
		{
			this.input = input;
			this.headers = headers ?? "";
			this.recipients = recipients;
			this.recipientCount = recipientCount;
			this.cipherOid = string.IsNullOrEmpty(cipherOid) ? "1.2.840.113549.3.7" : cipherOid;
			this.keyBits = keyBits;
			this.useOaep = useOaep;
			this.hashAlgorithm = string.IsNullOrEmpty(hashAlgorithm) ? "SHA1" : hashAlgorithm;
			this.label = label ?? "";
			this.logger = logger;
		}

		public override int ReadByte()
		{
			Build();
			return position < encoded.Length ? encoded[position++] : -1;
		}

		public override int Read(byte[] buffer)
		{
			return Read(buffer, 0, buffer.Length);
		}

		/// <summary>Returns -1 at the end of the data.</summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			Build();
			if (position >= encoded.Length)
			{
				return -1;
			}
			int copy = Math.Min(count, encoded.Length - position);
			Array.Copy(encoded, position, buffer, offset, copy);
			position += copy;
			return copy;
		}

		public override int Available()
		{
			return encoded == null ? 0 : encoded.Length - position;
		}

		public override void Close()
		{
			input.Close();
		}

		private void Build()
		{
			if (encoded != null)
			{
				return;
			}
			if (recipientCount <= 0)
			{
				throw new EngineException(10222, "No recipient certificate was specified.");
			}
			byte[] content = ReadContent();
			bool gcm = cipherOid.Equals("2.16.840.1.101.3.4.1.6") || cipherOid.Equals("2.16.840.1.101.3.4.1.26") || cipherOid.Equals("2.16.840.1.101.3.4.1.46");
			byte[] key = RandomNumberGenerator.GetBytes(KeyLength());
			AsnBuilder recipientInfos = new AsnBuilder();
			recipientInfos.BeginSet();
			for (int i = 0; i < recipientCount; i++)
			{
				BlockChoice choice = new BlockChoice();
				choice.PrivateKeyBlockItem = CreateRecipientInfo((Certificate2)recipients[i], key);
				choice.WriteBlockChoice(recipientInfos);
			}
			recipientInfos.EndSet();
			AsnBuilder builder = new AsnBuilder();
			if (gcm)
			{
				byte[] nonce = RandomNumberGenerator.GetBytes(12);
				byte[] ciphertext = new byte[content.Length];
				byte[] tag = new byte[16];
				using (AesGcm aes = new AesGcm(key, tag.Length))
				{
					aes.Encrypt(nonce, content, ciphertext, tag);
				}
				builder.BeginSequence();
				builder.WriteOid(AuthEnvelopedDataOid);
				builder.BeginElement(0xA0);
				builder.BeginSequence();
				builder.WriteInt32(0);
				builder.WriteRaw(recipientInfos.ToBytes());
				builder.BeginSequence();
				builder.WriteOid(DataOid);
				builder.BeginSequence();
				builder.WriteOid(cipherOid);
				builder.BeginSequence();
				builder.WriteOctetString(nonce);
				builder.WriteInt32(tag.Length);
				builder.EndSequence();
				builder.EndSequence();
				builder.WriteTlv(0x80, ciphertext);
				builder.EndSequence();
				builder.WriteOctetString(tag);
				builder.EndSequence();
				builder.EndElement();
				builder.EndSequence();
			}
			else
			{
				byte[] parameters;
				byte[] ciphertext = EncryptCbc(content, key, out parameters);
				builder.BeginSequence();
				builder.WriteOid(EnvelopedDataOid);
				builder.BeginElement(0xA0);
				builder.BeginSequence();
				builder.WriteInt32(0);
				builder.WriteRaw(recipientInfos.ToBytes());
				builder.BeginSequence();
				builder.WriteOid(DataOid);
				builder.BeginSequence();
				builder.WriteOid(cipherOid);
				builder.WriteRaw(parameters);
				builder.EndSequence();
				builder.WriteTlv(0x80, ciphertext);
				builder.EndSequence();
				builder.EndSequence();
				builder.EndElement();
				builder.EndSequence();
			}
			encoded = builder.ToBytes();
			position = 0;
			if (logger != null && logger.GetPosition() >= 2 && logger.IsComplete())
			{
				logger.SetBlockName(2, "Encrypted " + content.Length + " bytes for " + recipientCount + " recipient(s) with " + cipherOid, "INFO");
			}
		}

		// The header block (completed to end in a blank line) followed by the whole input.
		private byte[] ReadContent()
		{
			MemoryStream content = new MemoryStream();
			string prefix = headers;
			if (prefix.Length > 0 && !prefix.EndsWith("\r\n\r\n", StringComparison.Ordinal))
			{
				prefix += prefix.EndsWith("\r\n", StringComparison.Ordinal) ? "\r\n" : "\r\n\r\n";
			}
			byte[] prefixBytes = StringHelper.GetBytes(prefix);
			content.Write(prefixBytes, 0, prefixBytes.Length);
			byte[] buffer = new byte[65536];
			int count;
			while ((count = input.Read(buffer)) > 0)
			{
				content.Write(buffer, 0, count);
			}
			return content.ToArray();
		}

		private int KeyLength()
		{
			switch (cipherOid)
			{
				case "1.2.840.113549.3.7": return 24;
				case "1.3.14.3.2.7": return 8;
				case "2.16.840.1.101.3.4.1.2":
				case "2.16.840.1.101.3.4.1.6": return 16;
				case "2.16.840.1.101.3.4.1.22":
				case "2.16.840.1.101.3.4.1.26": return 24;
				case "2.16.840.1.101.3.4.1.42":
				case "2.16.840.1.101.3.4.1.46": return 32;
				case "1.2.840.113549.3.2":
					return (keyBits == 40 || keyBits == 64 || keyBits == 128 ? keyBits : 128) / 8;
				default:
					throw new EngineException(10220, "Unsupported encryption algorithm " + cipherOid + ".");
			}
		}

		// CBC with PKCS#7 padding and a random IV; parameters receives the encoded algorithm
		// parameters (the IV, or RC2-CBC-Parameter for RC2).
		private byte[] EncryptCbc(byte[] content, byte[] key, out byte[] parameters)
		{
			SymmetricAlgorithm cipher;
			switch (cipherOid)
			{
				case "1.2.840.113549.3.7": cipher = TripleDES.Create(); break;
				case "1.3.14.3.2.7": cipher = DES.Create(); break;
				case "1.2.840.113549.3.2":
					cipher = RC2.Create();
					cipher.KeySize = key.Length * 8;
					((RC2)cipher).EffectiveKeySize = key.Length * 8;
					break;
				default: cipher = Aes.Create(); break;
			}
			using (cipher)
			{
				cipher.Mode = CipherMode.CBC;
				cipher.Padding = PaddingMode.PKCS7;
				byte[] iv = RandomNumberGenerator.GetBytes(cipher.BlockSize / 8);
				AsnBuilder encodedParameters = new AsnBuilder();
				if (cipher is RC2)
				{
					Rc2CbcParameters rc2 = new Rc2CbcParameters();
					rc2.SetKeySize(key.Length * 8);
					encodedParameters.BeginSequence();
					encodedParameters.WriteInt32(rc2.KeySizeCode.intValue);
					encodedParameters.WriteOctetString(iv);
					encodedParameters.EndSequence();
				}
				else
				{
					encodedParameters.WriteOctetString(iv);
				}
				parameters = encodedParameters.ToBytes();
				using (ICryptoTransform encryptor = cipher.CreateEncryptor(key, iv))
				{
					return encryptor.TransformFinalBlock(content, 0, content.Length);
				}
			}
		}

		// KeyTransRecipientInfo: version 0, issuer and serial number, the key-transport algorithm
		// and the content key encrypted with the recipient's RSA public key.
		private PrivateKeyBlock CreateRecipientInfo(Certificate2 certificate, byte[] key)
		{
			byte[] der = certificate.GetDerBytes();
			if (der == null || der.Length == 0)
			{
				throw new EngineException(10222, "The recipient certificate could not be read.");
			}
			using (X509Certificate2 x509 = X509CertificateLoader.LoadCertificate(der))
			using (RSA rsa = x509.GetRSAPublicKey())
			{
				if (rsa == null)
				{
					throw new EngineException(10220, "Public Key Encryption only supported with RSA certificates");
				}
				AsnBuilder issuerAndSerial = new AsnBuilder();
				issuerAndSerial.BeginSequence();
				issuerAndSerial.WriteRaw(x509.IssuerName.RawData);
				issuerAndSerial.WriteTlv(0x02, x509.SerialNumberBytes.ToArray());
				issuerAndSerial.EndSequence();
				PrivateKeyBlock info = new PrivateKeyBlock();
				info.Version = 0;
				info.PrivateKeyChoice.ChoiceValue = new IssuerAndSerialNumber();
				info.PrivateKeyChoice.ChoiceValue.ReadFrom(new AsnParser(issuerAndSerial.ToBytes()));
				CryptoProvider provider = new CryptoProvider();
				provider.ImportRsaParameters(rsa.ExportParameters(false));
				if (useOaep)
				{
					byte[] labelBytes = label.Length > 0 ? StringHelper.GetBytes(label) : null;
					info.Attributes.Algorithm = ObjectIdentifiers.RsaesOaepOid;
					info.Attributes.Parameters = EncodeOaepParameters(labelBytes);
					info.PrivateKeyBytes = provider.EncryptRsaCore(key, true, labelBytes ?? PdfConstants.EmptyBytes, hashAlgorithm, hashAlgorithm);
				}
				else
				{
					info.Attributes.Algorithm = "1.2.840.113549.1.1.1";
					info.Attributes.Parameters = PdfConstants.EmptyBytes;
					info.PrivateKeyBytes = provider.EncryptRsaCore(key, false, null, null, null);
				}
				return info;
			}
		}

		// RSAES-OAEP-params; SHA-1 hash and MGF1-SHA-1 are the defaults and are left out.
		private byte[] EncodeOaepParameters(byte[] labelBytes)
		{
			string hashOid = HashOid(hashAlgorithm);
			AsnBuilder parameters = new AsnBuilder();
			parameters.BeginSequence();
			if (!hashOid.Equals("1.3.14.3.2.26"))
			{
				parameters.BeginElement(0xA0);
				parameters.BeginSequence();
				parameters.WriteOid(hashOid);
				parameters.WriteNull();
				parameters.EndSequence();
				parameters.EndElement();
				parameters.BeginElement(0xA1);
				parameters.BeginSequence();
				parameters.WriteOid("1.2.840.113549.1.1.8");
				parameters.BeginSequence();
				parameters.WriteOid(hashOid);
				parameters.WriteNull();
				parameters.EndSequence();
				parameters.EndSequence();
				parameters.EndElement();
			}
			if (labelBytes != null)
			{
				parameters.BeginElement(0xA2);
				parameters.BeginSequence();
				parameters.WriteOid("1.2.840.113549.1.1.9");
				parameters.WriteOctetString(labelBytes);
				parameters.EndSequence();
				parameters.EndElement();
			}
			parameters.EndSequence();
			return parameters.ToBytes();
		}

		private static string HashOid(string name)
		{
			switch (name.ToUpperInvariant().Replace("-", ""))
			{
				case "SHA224": return "2.16.840.1.101.3.4.2.4";
				case "SHA256": return "2.16.840.1.101.3.4.2.1";
				case "SHA384": return "2.16.840.1.101.3.4.2.2";
				case "SHA512": return "2.16.840.1.101.3.4.2.3";
				default: return "1.3.14.3.2.26";
			}
		}
	}
}
