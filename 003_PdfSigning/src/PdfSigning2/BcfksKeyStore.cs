/*
 * Reads a password-protected key store blob into lists of certificates and private keys, then
 * exposes the first certificate and the first private key as ready-to-use objects. LoadStore
 * checks the outer structure and verifies a MAC over the encrypted part, using a key derived from
 * the password. It then decrypts that part and passes each entry to ReadEntry. ReadEntry fills
 * CertificateEntries and PrivateKeyEntries through ReadPrivateKey, or decrypts and drops secret
 * keys through ReadSecretKey. ComputeMac and Decrypt read salt, iteration count, key size and PRF
 * from encoded parameters and call DeriveKey, so the password field must be set before either
 * runs.
 */
using System;

namespace PdfSigning2 {
	internal class BcfksKeyStore 
	{
		/// <summary>
		/// Entry type codes found in the first field of each decrypted entry; ReadEntry tests types
		/// 1 to 4 using literals with these same values.
		/// </summary>
		const int EntryCertificate = 0;
		const int EntryPrivateKey = 1;
		const int EntrySecretKey = 2;
		const int EntryProtectedPrivateKey = 3;
		const int EntryProtectedSecretKey = 4;
		/// <summary>
		/// Certificates from all entries in read order: standalone certificate entries and the
		/// chains attached to private keys, so index 0 is whichever one came first.
		/// </summary>
		public App.CertificateStorage.ObjectList CertificateEntries = new App.CertificateStorage.ObjectList();
		/// <summary>
		/// PEM text of each decrypted private key, one string per key entry, in read order.
		/// </summary>
		public App.CertificateStorage.ObjectList PrivateKeyEntries = new App.CertificateStorage.ObjectList();
		public PdfSigning2.TrustedCertificateEntry CertificateEntry;
		/// <summary>
		/// Raw input of the last LoadStore; it is set only after every entry has been read without
		/// error.
		/// </summary>
		public byte[] RawData = PdfSigning2.PdfConstants.EmptyBytes;
		public PdfSigning2.KeyStore LoadedCertificate;
		/// <summary>
		/// Store password kept for DeriveKey, which reads this field on every derivation rather
		/// than taking it as an argument.
		/// </summary>
		string password = "";
		/// <summary>
		/// Algorithm OID of the most recently read private key; each key read overwrites it.
		/// </summary>
		string privateKeyAlgorithm = "";
		public void LoadStore(byte[] data, string storePassword) {
			// Null or empty input leaves every field untouched and returns without error.
			if (data == null || data.Length == 0) {
				return;
			}
			// Must be assigned before ComputeMac and Decrypt run, since DeriveKey reads this
			// field.
			password = storePassword;
			BerCodec reader = new BerCodec(data);
			reader.ParseChildren();
			// The outer element needs an encrypted-content part and an integrity part; fewer than
			// two children is treated as truncated data.
			if (reader.GetChildCount() < 2) {
				throw new PdfSigning2.EngineException(447, "No more data.");
			}
			reader.GetChild(0).ParseChildren();
			if (reader.GetChild(0).GetChildCount() != 2) {
				throw new PdfSigning2.EngineException(447, "No more data.");
			}
			// The first inner child names the protection scheme, and only the one OID below is
			// accepted; its parameters are kept for decrypting the store body.
			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			protection.DecodeExact(reader.GetChild(0).GetChild(0).GetData());
			if (!protection.AlgorithmOid.oidString.Equals("1.2.840.113549.1.5.13")) {
				throw new PdfSigning2.EngineException("BCFKS KeyStore cannot recognize protection algorithm.");
			}
			reader.GetChild(0).GetChild(1).ParseChildren();
			byte[] encryptedContent = reader.GetChild(0).GetChild(1).ReadContent();
			reader.GetChild(1).ParseChildren();
			if (reader.GetChild(1).GetChildCount() != 3) {
				throw new PdfSigning2.EngineException(447, "No more data.");
			}
			// The integrity part has three children: the MAC algorithm, of which only the OID is
			// kept; the key-derivation algorithm with its parameters, which reuses this variable
			// for ComputeMac; and the stored MAC value.
			AlgorithmIdentifier2 macAlgorithm = new AlgorithmIdentifier2();
			macAlgorithm.DecodeExact(reader.GetChild(1).GetChild(0).GetData());
			string macOid = macAlgorithm.AlgorithmOid.oidString;
			macAlgorithm = new AlgorithmIdentifier2();
			macAlgorithm.DecodeExact(reader.GetChild(1).GetChild(1).GetData());
			reader.GetChild(1).GetChild(2).ParseChildren();
			byte[] storedMac = reader.GetChild(1).GetChild(2).ReadContent();
			// The MAC covers the encoded encrypted-content part exactly as stored, and it is
			// checked before decryption, so a wrong password or altered bytes stop here rather
			// than in the cipher.
			byte[] computedMac = ComputeMac(reader.GetChild(0).Data, macOid, macAlgorithm);
			if (!StringHelper.BytesEqual(storedMac, computedMac)) {
				throw new PdfSigning2.EngineException("BCFKS KeyStore corrupted: MAC calculation failed.");
			}
			// Decrypt returns null on any cipher failure, and that null is turned into an
			// exception here.
			byte[] decrypted = Decrypt(encryptedContent, "STORE_ENCRYPTION", protection.Parameters);
			if (decrypted == null) {
				throw new PdfSigning2.EngineException("Decrypted failed.");
			}
			// In the decrypted body, child 0 and children 2 and 3 are read and dropped, child 1 is
			// skipped, and child 4 is the sequence of entries.
			reader = new BerCodec(decrypted);
			reader.ParseChildren();
			reader.GetChild(0).ReadInteger();
			StringHelper.DecodeBytes(reader.GetChild(2).ReadContent());
			StringHelper.DecodeBytes(reader.GetChild(3).ReadContent());
			reader.GetChild(4).ParseChildren();
			for (int index = 0; index < reader.GetChild(4).GetChildCount(); index++)
			{
				reader.GetChild(4).GetChild(index).ParseChildren();
				ReadEntry(reader.GetChild(4).GetChild(index));
			}
			RawData = data;
			// A store that yields no certificate at all is rejected just below.
			CertificateEntry = CertificateEntries.Count == 0 ? null : new PdfSigning2.TrustedCertificateEntry((PdfSigning2.CertificateChoice)CertificateEntries[0]);
			if (CertificateEntry == null) {
				throw new PdfSigning2.EngineException("error");
			}
			LoadedCertificate = new PdfSigning2.KeyStore();
			// The first private key's PEM is parsed into LoadedCertificate; any later private keys
			// stay only in PrivateKeyEntries.
			PdfSigning2.CertificateHelper.ParsePemKey(LoadedCertificate, (string)PrivateKeyEntries[0]);
		}

		/// <summary>
		/// Each entry has a type, three fields that are read and discarded, the payload at child 4,
		/// and an optional sixth text field that is also discarded.
		/// </summary>
		void ReadEntry(BerCodec entry) {
			int entryType = entry.GetChild(0).ReadInteger();
			StringHelper.DecodeUtf8(entry.GetChild(1).ReadContent());
			StringHelper.DecodeBytes(entry.GetChild(2).ReadContent());
			StringHelper.DecodeBytes(entry.GetChild(3).ReadContent());
			byte[] entryData = entry.GetChild(4).ReadContent();
			if (entry.GetChildCount() == 6) {
				StringHelper.DecodeUtf8(entry.GetChild(5).ReadContent());
			}
			if (entryType == EntryCertificate) {
				PdfSigning2.CertificateChoice trustedCertificate = new PdfSigning2.CertificateChoice();
				trustedCertificate.DecodeExact(entryData);
				CertificateEntries.Add((object)trustedCertificate);
				return;
			}
			// Private-key entries, plain or protected, hold a sequence of the encrypted key and
			// its certificate chain; the key is stored first, then each chain certificate is
			// appended to CertificateEntries.
			if (entryType == 1 || entryType == 3) {
				BerCodec keyEntry = new BerCodec(entryData);
				keyEntry.ParseChildren();
				keyEntry.GetChild(0).ParseChildren();
				ReadPrivateKey(keyEntry.GetChild(0));
				keyEntry.GetChild(1).ParseChildren();
				for (int index = 0; index < keyEntry.GetChild(1).GetChildCount(); index++) {
					PdfSigning2.CertificateChoice certificate = new PdfSigning2.CertificateChoice();
					certificate.DecodeExact(keyEntry.GetChild(1).GetChild(index).GetData());
					CertificateEntries.Add((object)certificate);
				}
				return;
			}
    		// Secret-key entries are decrypted and parsed, but nothing from them is kept.
    		if (entryType == 2 || entryType == 4)
    		{
				BerCodec secretEntry = new BerCodec(entryData);
				secretEntry.ParseChildren();
				ReadSecretKey(secretEntry);
				return;
			}
			throw new PdfSigning2.EngineException("BCFKS KeyStore unable to recover secret key: type not recognized");
		}

		/// <summary>
		/// Decrypts a secret-key entry under the SECRET_KEY_ENCRYPTION label and reads its OID and
		/// value without storing them.
		/// </summary>
		void ReadSecretKey(BerCodec entry) {
			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			protection.DecodeExact(entry.GetChild(0).GetData());
			if (!protection.AlgorithmOid.oidString.Equals("1.2.840.113549.1.5.13")) {
				throw new PdfSigning2.EngineException("BCFKS KeyStore cannot recognize protection algorithm.");
			}
			byte[] encryptedKey = entry.GetChild(1).ReadContent();
			BerCodec secretKey = new BerCodec(Decrypt(encryptedKey, "SECRET_KEY_ENCRYPTION", protection.Parameters));
			secretKey.ParseRecursively();
			secretKey.GetChild(0).ReadOid();
			secretKey.GetChild(1).ReadContent();
		}

		/// <summary>
		/// Decrypts one private key under the PRIVATE_KEY_ENCRYPTION label, decodes it, and stores
		/// it re-encoded as PEM with the PRIVATE KEY label, the form that
		/// CertificateHelper.ParsePemKey reads in LoadStore.
		/// </summary>
		void ReadPrivateKey(BerCodec entry) {
			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			protection.DecodeExact(entry.GetChild(0).GetData());
			if (!protection.AlgorithmOid.oidString.Equals("1.2.840.113549.1.5.13")) {
				throw new PdfSigning2.EngineException("BCFKS KeyStore cannot recognize protection algorithm.");
			}
			byte[] encryptedKey = entry.GetChild(1).ReadContent();
			byte[] keyData = Decrypt(encryptedKey, "PRIVATE_KEY_ENCRYPTION", protection.Parameters);
			CertificateRequestInfo keyInfo = new CertificateRequestInfo();
			keyInfo.DecodeExact(keyData);
			privateKeyAlgorithm = keyInfo.PrivateKeyAlgorithm.AlgorithmOid.oidString;
			PrivateKeyEntries.Add((object)StringHelper.BytesToString(StringHelper.ToPem(keyInfo.GetEncoded(), "PRIVATE KEY")));
		}

		/// <summary>
		/// Derives the integrity key under the INTEGRITY_CHECK label and returns an HMAC-SHA512 of
		/// content. The parameter sequence is salt, iteration count, an optional key size, then the
		/// PRF. With three children the key size stays 0; with four it is read from child 2. An
		/// unsupported HMAC OID, or any failure in derivation or hashing, ends in null rather than
		/// an exception.
		/// </summary>
		byte[] ComputeMac(byte[] content, string macOid, AlgorithmIdentifier2 macAlgorithm) {
			byte[] salt = null;
			int iterations = 0;
			int keySize = 0;
			AlgorithmIdentifier2 prf = new AlgorithmIdentifier2();
			if (!macAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.5.12")) {
				throw new PdfSigning2.EngineException("BCFKS KeyStore: unrecognized MAC PBKD.");
			}
			BerCodec parameters = new BerCodec(macAlgorithm.Parameters.GetEncoded());
			parameters.ParseRecursively();
			salt = parameters.GetChild(0).ReadContent();
			iterations = parameters.GetChild(1).ReadInteger();
			if (parameters.GetChildCount() == 3)
			{
				prf.DecodeExact(parameters.GetChild(2).GetData());
			}
			else if (parameters.GetChildCount() == 4)
			{
				keySize = parameters.GetChild(2).ReadInteger();
				prf.DecodeExact(parameters.GetChild(3).GetData());
			}
			try
			{
				if (!macOid.Equals("1.2.840.113549.2.11"))
				{
					throw new PdfSigning2.EngineException("HMAC algorithm \"" + macOid + "\" is not supported.");
				}
				return CryptoProvider.ComputeHmac("HMACSHA512", DeriveKey("INTEGRITY_CHECK", salt, iterations, keySize, prf.AlgorithmOid.oidString), content);
			}
			catch (System.Exception) { }

			return null;
		}

		/// <summary>
		/// Parameters hold a key-derivation part (OID, then salt, iterations, optional key size and
		/// PRF) and a cipher part (OID, then nonce and optional tag length). Without those optional
		/// values the key is 32 bytes and the tag 12 bytes. The cipher always runs as aes-ccm; the
		/// cipher OID only decides whether a nonce and tag length are read.
		/// </summary>
		byte[] Decrypt(byte[] encrypted, string purpose, Asn1Element algorithmParameters) {
			byte[] salt = null;
			int iterations = 0;
			int keySize = 32;
			AlgorithmIdentifier2 prf = new AlgorithmIdentifier2();
			byte[] nonce = null;
			int macLength = 12;
			BerCodec parameters = new BerCodec(algorithmParameters.GetEncoded());
			parameters.ParseRecursively();
			if (parameters.GetChild(0).GetChild(0).ReadOid().Equals("1.2.840.113549.1.5.12"))
			{
				salt = parameters.GetChild(0).GetChild(1).GetChild(0).ReadContent();
				iterations = parameters.GetChild(0).GetChild(1).GetChild(1).ReadInteger();
				if (parameters.GetChild(0).GetChild(1).GetChildCount() == 3)
				{
					prf.DecodeExact(parameters.GetChild(0).GetChild(1).GetChild(2).GetData());
				}
				else if (parameters.GetChild(0).GetChild(1).GetChildCount() == 4)
				{
					keySize = parameters.GetChild(0).GetChild(1).GetChild(2).ReadInteger();
					prf.DecodeExact(parameters.GetChild(0).GetChild(1).GetChild(3).GetData());
				}
			}
			if (parameters.GetChild(1).GetChild(0).ReadOid().Equals("2.16.840.1.101.3.4.1.47"))
			{
				nonce = parameters.GetChild(1).GetChild(1).GetChild(0).ReadContent();
				if (parameters.GetChild(1).GetChild(1).GetChildCount() > 1)
				{
					macLength = parameters.GetChild(1).GetChild(1).GetChild(1).ReadInteger();
				}
			}
			byte[] key = DeriveKey(purpose, salt, iterations, keySize, prf.AlgorithmOid.oidString);
			try
			{
				CryptoProvider cipher = new CryptoProvider();
				cipher.InitializeSymmetric("aes-ccm", key, nonce, true, System.Security.Cryptography.CipherMode.ECB, System.Security.Cryptography.PaddingMode.None);
				// The nonce and tag length are given again here, with empty associated data.
				cipher.SetIv(nonce, macLength, new byte[0]);
				return cipher.DecryptFinal(encrypted, 0, encrypted.Length, true);
			}
			catch (System.Exception) { return null; }
		}

		/// <summary>
		/// The PBKDF2 input is the UTF-16BE password followed by the UTF-16BE purpose label, so one
		/// password and salt yield a different key for each purpose. For example, "pw" gives 6
		/// bytes and "STORE_ENCRYPTION" gives 34, making a 40-byte input. Only the two PRF OIDs
		/// below are handled; any other OID, or a failure inside derivation, returns null.
		/// </summary>
		byte[] DeriveKey(string purpose, byte[] salt, int iterations, int keySize, string prfOid) {
			byte[] passwordBytes = EncodeUtf16BigEndian(password);
			byte[] purposeBytes = EncodeUtf16BigEndian(purpose);
			byte[] input = new byte[passwordBytes.Length + purposeBytes.Length];
			App.CertificateStorage.ArrayUtil.Copy(passwordBytes, 0, input, 0, passwordBytes.Length);
			App.CertificateStorage.ArrayUtil.Copy(purposeBytes, 0, input, passwordBytes.Length, purposeBytes.Length);
			if (prfOid.Equals("1.2.840.113549.2.11"))
			{
				try
				{
					return CryptoProvider.DeriveKeyPbkdf2("HMACSHA512", input, salt, iterations, keySize);
				}
				catch (System.Exception) { }
			}
			else if (prfOid.Equals("2.16.840.1.101.3.4.2.16"))
			{
				try
				{
					return CryptoProvider.DeriveKeyPbkdf2("HMACSHA3_512", input, salt, iterations, keySize);
				}
				catch (System.Exception) { }
			}
			return null;
		}

		/// <summary>
		/// Writes each char as its high byte then its low byte into an array two bytes longer than
		/// needed, leaving a zero pair at the end: "ab" becomes 00 61 00 62 00 00. An empty string
		/// gives an empty array with no trailing pair.
		/// </summary>
		public static byte[] EncodeUtf16BigEndian(string text) {
			if (text.Length > 0) {
				byte[] result = new byte[(text.Length + 1) * 2];
				for (int index = 0; index != text.Length; index++) {
					result[index * 2] = (byte)(text[index] >> 8);
					result[index * 2 + 1] = (byte)text[index];
				}
				return result;
			}
			return new byte[0];
		}
	}
}
