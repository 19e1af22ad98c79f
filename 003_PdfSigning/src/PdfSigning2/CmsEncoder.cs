/*
 * Builds a chain of wrapping streams that turns input MIME content into S/MIME output, and also
 * signs byte arrays directly. Callers configure the encoder through its setters and then call
 * BuildPipeline. It wraps the input in up to four optional stages in a fixed order: compression
 * when compressFirst is set, signing, compression otherwise, then encryption. Each stage reads
 * from the one before it. After each stage, mimeHeaders is replaced with the headers of the
 * outermost layer, so GetMimeHeaders is only meaningful after BuildPipeline. The dataSource field
 * is shared by BuildPipeline, the signing stage and the digest getters.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Net.Sockets;
namespace PdfSigning2
{
	internal class CmsEncoder : RecordingSession
	{
		//
		public const string InputSuffix = ".input";
		public const string EncryptSuffix = ".encrypt";
		public const string CompressSuffix = ".compress";
		public const string SignSuffix = ".sign";
		//
		public const int LevelSilent = 0x00;
		public const int LevelBasic = 0x01;
		public const int LevelDetailed = 0x02;
		//
		private bool detached = true;
		private bool includeSigningTime = false;
		private bool compress = false;
		private bool encrypt = false;
		private bool oaepEnabled = false;
		private bool includeContentType = true;
		private bool includeSmimeCaps = true;
		private string hashAlgorithm = "sha256";
		private string recipientLabel = "";
		private string extraHeaders = "";
		private bool includeSignerCerts = false;
		private string contentTypeOid = "1.2.840.113549.1.7.1";
		private bool sign = false;
		private bool compressFirst = false;
		private bool includeSignerInfo = true;
		/// <summary>
		/// Set only by SetCipherAlgorithm and passed with cipherAlgorithm to the encryption stage;
		/// 0 means no known size was matched.
		/// </summary>
		private int keySize = 0;
		private string signedAttributes = "";
		private string mimeHeaders = "";
		private int signingDays = 0;
		private string cipherAlgorithm = "";
		private int attributeFlags = 0;
		private int chunkSize = 0;
		private bool decodeTransferEncoding = false;
		/// <summary>
		/// Read by GetHashId whenever signing needs a hash id. The hashAlgorithm field only reaches
		/// the encryption stage, so this value must be one that GetHashId accepts or signing
		/// throws.
		/// </summary>
		private string digestName = "";
		private bool unbufferedMode = false;
		private App.CertificateStorage.ObjectList recipients = new App.CertificateStorage.ObjectList();
		private App.CertificateStorage.ObjectList signers = new App.CertificateStorage.ObjectList();
		/// <summary>
		/// Last DataSource created by BuildPipeline; null before the first call and after Reset,
		/// which GetDigestBytes reports as null.
		/// </summary>
		private DataSource dataSource = null;
		private IDataStream logger = null;

		internal CmsEncoder(System.Object owner) : base(owner)
		{

		}
		/// <summary>
		/// Restores flags, algorithm names, recipients, signers and logger. signingDays,
		/// attributeFlags, contentTypeOid, chunkSize, signedAttributes and decodeTransferEncoding
		/// keep their values. recipients gets a new list, but signers is cleared in place, so a
		/// list handed to SetSignerList is emptied too.
		/// </summary>
		public void Reset()
		{
			includeSigningTime = false;
			compress = false;
			detached = true;
			encrypt = false;
			oaepEnabled = false;
			includeContentType = true;
			includeSmimeCaps = true;
			includeSignerCerts = false;
			sign = false;
			compressFirst = false;
			includeSignerInfo = true;
			hashAlgorithm = "sha256";
			recipientLabel = "";
			extraHeaders = "";
			unbufferedMode = false;
			mimeHeaders = "";
			cipherAlgorithm = "";
			keySize = 0;
			digestName = "";
			recipients = new App.CertificateStorage.ObjectList();
			signers.Clear();
			dataSource = null;
			logger = null;
		}
		/// <summary>
		/// After a compress-first pipeline, this reads the DataSource that wraps the compressed
		/// stream, not the raw input.
		/// </summary>
		public byte[] GetDigestBytes()
		{
			if(dataSource == null)
			{
				return null;
			}
			return dataSource.GetBytes();
		}
		//
		public byte[] GetDigestValue()
		{
			return dataSource.GetDigest();
		}
		//Recipient info stuff
		public App.CertificateStorage.ObjectList GetRecipients()
		{
			return this.recipients;
		}
		//
		public void SetRecipients(App.CertificateStorage.ObjectList value)
		{
			this.recipients = value;
		}
		//
		public Certificate2 GetSigner()
		{
			if(this.signers.Count <= 0)
			{
				return null;
			}
			return ((Certificate2)(this.signers[0]));
		}
		//
		public Certificate2 GetSecondSigner()
		{
			if(this.signers.Count <= 1)
			{
				return null;
			}
			return ((Certificate2)(this.signers[1]));
		}
		//
		public void SetSecondSigner(Certificate2 value)
		{
			// Pads the list with null entries so that index 1 exists, e.g. an empty list becomes
			// [null, value]; a null value is ignored.
			if (value != null)
			{
				while (this.signers.Count < 2)
				{
					this.signers.Add(null);
				}
				this.signers.SetAt(value, 1);
			}
		}
		//
		public void SetSigner(Certificate2 value)
		{
			// An empty list gets the signer appended; otherwise slot 0 is overwritten and any
			// second signer stays. Null is ignored.
			if (value != null)
			{
				if (this.signers.Count == 0)
				{
					this.signers.Add(value);
					return;
				}
				this.signers.SetAt(value, 0);
			}
		}
		//
		public void SetSignerList(App.CertificateStorage.ObjectList value)
		{
			// Stores the list by reference, so SetSigner, SetSecondSigner and Reset later change
			// the caller's list.
			this.signers = value;
		}
		//
		public App.CertificateStorage.ObjectList GetSigners()
		{
			return this.signers;
		}
		//
		public int GetSigningDays()
		{
			return signingDays;
		}
		//
		public void SetSigningDays(int value)
		{
			signingDays = value;
		}
		//
		public int GetAttributeFlags()
		{
			return attributeFlags;
		}
		//
		public void SetAttributeFlags(int value)
		{
			this.attributeFlags = value;
		}
		//
		public void SetContentTypeOid(string value)
		{
			this.contentTypeOid = value;
		}
		//
		public string GetContentTypeOid()
		{
			return contentTypeOid;
		}
		//
		public int GetChunkSize()
		{
			return chunkSize;
		}
		//
		public void SetChunkSize(int value)
		{
			this.chunkSize = value;
		}
		//
		public string GetCipherName()
		{
			// Maps the stored OID back to a name and appends CBC plus keySize for AES and RC2
			// names, e.g. a name of AES with keySize 256 gives AESCBC256; an empty name is
			// returned as is.
			string name = OidMap.ToName(this.cipherAlgorithm);
			if(!(StringHelper.IsNullOrEmpty(name)))
			{
				if(StringHelper.StartsWith(name, "AES") || StringHelper.StartsWith(name, "RC2"))
				{
					name = (name + "CBC" + this.keySize.ToString());
				}
			}
			return name;
		}
		//
		public void SetCipherAlgorithm(string value)
		{
			// Accepts a cipher name or an OID, matched case-insensitively through invariant
			// upper-casing; value must not be null. Matching sets keySize, and the value is then
			// stored as an OID via OidMap.
			value = value.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
			this.cipherAlgorithm = StringHelper.Normalize(value);
			// A bare RC2 OID takes the 128-bit RC2 branch.
			if (cipherAlgorithm.Equals("RC2CBC40"))
			{
				this.keySize = 40;
			}
			else if (cipherAlgorithm.Equals("RC2CBC64"))
			{
				this.keySize = 64;
			}
			else if (cipherAlgorithm.Equals("RC2CBC128") || cipherAlgorithm.Equals("1.2.840.113549.3.2"))
			{
				this.keySize = 128;
			}
			else if (cipherAlgorithm.Equals("AESCBC128") || cipherAlgorithm.Equals("2.16.840.1.101.3.4.1.2"))
			{
				this.keySize = 128;
			}
			else if (cipherAlgorithm.Equals("AESCBC192") || cipherAlgorithm.Equals("2.16.840.1.101.3.4.1.22"))
			{
				this.keySize = 192;
			}
			else if (cipherAlgorithm.Equals("AESCBC256") || cipherAlgorithm.Equals("2.16.840.1.101.3.4.1.42"))
			{
				this.keySize = 256;
			}
			else if (cipherAlgorithm.Equals("AESGCM") || cipherAlgorithm.Equals("AESGCM128") || cipherAlgorithm.Equals("2.16.840.1.101.3.4.1.6"))
			{
				this.keySize = 128;
			}
			else if (cipherAlgorithm.Equals("AESGCM192") || cipherAlgorithm.Equals("2.16.840.1.101.3.4.1.26"))
			{
				this.keySize = 192;
			}
			else if (cipherAlgorithm.Equals("AESGCM256") || cipherAlgorithm.Equals("2.16.840.1.101.3.4.1.46"))
			{
				this.keySize = 256;
			}
			else
			{
				this.keySize = 0;
			}
			this.cipherAlgorithm = OidMap.ToOid(cipherAlgorithm);
			// Input that matched no branch above but that OidMap turns into one of these two OIDs
			// gets keySize 128 instead of 0.
			if (this.cipherAlgorithm.Equals("1.2.840.113549.3.2") || this.cipherAlgorithm.Equals("2.16.840.1.101.3.4.1.2"))
			{
				if (this.keySize == 0)
				{
					this.keySize = 128;
				}
			}
		}
		//
		public bool IsOaepEnabled()
		{
			return this.oaepEnabled;
		}
		//
		public void SetOaepEnabled(bool value)
		{
			this.oaepEnabled = value;
		}
		//
		public void SetDecodeTransferEncoding(bool value)
		{
			this.decodeTransferEncoding = value;
		}
		//
		public void SetHashAlgorithm(string value)
		{
			this.hashAlgorithm = value;
		}
		//
		public string GetHashAlgorithm()
		{
			return this.hashAlgorithm;
		}
		//
		public string GetRecipientLabel()
		{
			return this.recipientLabel;
		}
		//
		public void SetRecipientLabel(string value)
		{
			this.recipientLabel = value;
		}
		//
		public void SetExtraHeaders(string value)
		{
			this.extraHeaders = value;
		}
		//
		public string GetExtraHeaders()
		{
			return this.extraHeaders;
		}
		//
		public bool IsIncludeSigningTime()
		{
			return this.includeSigningTime;
		}
		//
		public void SetIncludeSigningTime(bool value)
		{
			this.includeSigningTime = value;
		}
		//
		public void SetDetachedMode(bool value)
		{
			this.detached = value;
		}
		//
		public void SetIncludeContentType(bool value)
		{
			this.includeContentType = value;
		}
		//
		public void SetIncludeSmimeCaps(bool value)
		{
			this.includeSmimeCaps = value;
		}
		//
		public void SetIncludeSignerCerts(bool value)
		{
			this.includeSignerCerts = value;
		}
		//
		public string GetDigestName()
		{
			return this.digestName;
		}
		//
		public void SetDigestName(string value)
		{
			this.digestName = value;
		}
		//
		public void AddHeaderEntry(string name, string value, string parameter, string extra)
		{
			this.dataSource.AddHeader(name, value, parameter, extra);
		}
		//
		public string GetMimeHeaders()
		{
			return this.mimeHeaders;
		}
		//
		public bool IsCompressFirst()
		{
			return this.compressFirst;
		}
		//
		public void SetCompressFirst(bool value)
		{
			this.compressFirst = value;
		}
		//
		public void SetLogger(IDataStream value)
		{
			this.logger = value;
		}
		//
		public bool IsLoggingEnabled()
		{
			// Enabled means a logger is set and reports IsComplete(); the verbosity level is
			// checked separately in Log.
			if (this.logger == null || !(this.logger.IsComplete()))
				return false;
			return true;
		}
		public bool IsIncludeSignerInfo()
		{
			return this.includeSignerInfo;
		}
		//
		public void SetIncludeSignerInfo(bool value)
		{
			this.includeSignerInfo = value;
		}
		//
		public void SetUnbufferedMode(bool value)
		{
			this.unbufferedMode = value;
		}
		//
		public bool IsUnbufferedMode()
		{
			return this.unbufferedMode;
		}
		//
		public void SetSignedAttributes(string value)
		{
			this.signedAttributes = value;
		}
		//
		public App.CertificateStorage.StreamAdapter BuildPipeline(App.CertificateStorage.StreamAdapter input, bool doEncrypt, bool doCompress, bool doSign, string headers, bool base64, int hashId)
		{
			// Returns the outermost stream; reading it to the end yields the message body, whose
			// headers are then left in mimeHeaders. Base64 is applied only at the outermost layer,
			// so a stage's useBase64 is false whenever a later stage will wrap it.
			if (!(StringHelper.IsNullOrEmpty(headers)))
			{
				Log(this.logger, 2, "Input headers: " + headers);
			}
			bool useBase64 = base64;
			this.encrypt = doEncrypt;
			this.compress = doCompress;
			this.sign = doSign;
			// A hashId of 0 defers to digestName; an empty or unrecognised digestName makes
			// GetHashId throw before any stream is built.
			if (doSign && (hashId == 0))
			{
				hashId = GetHashId(this.digestName);
			}
			if (this.IsLoggingEnabled())
			{
				input = new LoggingStream(input, this.logger, CmsEncoder.InputSuffix, headers);
			}
			if(this.decodeTransferEncoding)
			{
				// headers must be non-null on this path; the search needs the exact header text
				// with a single space after the colon.
				if (headers.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("content-transfer-encoding: base64"))
				{
					input = new Base64EncodeStream(input);
				}
				else if (headers.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("content-transfer-encoding: quoted-printable"))
				{
					input = new QuotedPrintableEncoder(input);
				}
			}
			// The signing stage reads this.dataSource rather than stream, and the digest getters
			// also use it.
			this.dataSource = new DataSource(input, headers, hashId);
			App.CertificateStorage.StreamAdapter stream = dataSource;
			// Cleared so that a compress-first stage is handed empty headers; every later stage
			// receives the headers of the stage before it.
			this.mimeHeaders = "";
			if (doCompress && compressFirst)
			{
				Log(this.logger, 2, "Compression enabled");
				Log(this.logger, 1, "Beginning compression");
				stream = new CmsCompressStream(stream, mimeHeaders, logger);
				// Base64 applies only when neither signing nor encryption follows, e.g. base64
				// true with doSign true gives binary compressed data here.
				useBase64 = base64 && !doSign && !doEncrypt;
				this.mimeHeaders = "Content-Type: application/pkcs7-mime; smime-type=compressed-data; name=\"smime.p7z\"\r\n";
				this.mimeHeaders += "Content-Disposition: attachment; filename=smime.p7z\r\n";
				this.mimeHeaders = this.mimeHeaders + "Content-Transfer-Encoding: " + (useBase64 ? "base64" : "binary") + "\r\n\r\n";
				if (useBase64)
				{
					stream = new Base64EncodeStream(stream);
				}
				if (this.IsLoggingEnabled())
				{
					stream = new LoggingStream(stream, this.logger, CmsEncoder.CompressSuffix, this.mimeHeaders);
				}
				// Replacing dataSource is what places the compressed stream under the signature,
				// since the signing stage reads this.dataSource.
				this.dataSource = new DataSource(stream, this.mimeHeaders, hashId);
			}
			if (doSign)
			{
				String hashName = GetHashName(hashId);
				// Example: base64 true, doCompress true and compressFirst false gives false here,
				// so the signed-data stays binary and the later compression stage applies base64
				// instead.
				useBase64 = base64 && !doEncrypt && (!doCompress || this.compressFirst);
				Log(this.logger, 1, "Beginning signing");
				if (detached)
				{
					Log(this.logger, 2, "Signature detached");
					String boundary = this.GenerateBoundary();
					Log(this.logger, 2, "Generated boundary: " + boundary);
					// Detached output is never wrapped in Base64EncodeStream. The same boundary
					// goes into SignedMimeStream and the Content-Type header so that they agree.
					stream = new SignedMimeStream(this.dataSource, boundary, includeSigningTime, includeContentType, includeSmimeCaps, includeSignerCerts, hashId, this.signers, includeSignerInfo, unbufferedMode, signingDays);
					((SignedMimeStream)(stream)).SetContentType(this.contentTypeOid);
					((SignedMimeStream)(stream)).SetSignWholeMessage(this.chunkSize != 0);
					((SignedMimeStream)(stream)).SetSmimeCapabilities(this.signedAttributes);
					// micalg uses the GetHashName form, e.g. hashId 4 gives micalg=sha-256.
					this.mimeHeaders = "MIME-Version: 1.0\r\n";
					this.mimeHeaders
						+= "Content-Type: multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=" +
						hashName + "; boundary=\"" +
						boundary + "\"\r\n\r\n";
				}
				else
				{
					Log(this.logger, 2, "Signature non-detached");
					stream = new CmsSigningStream(this.dataSource, includeContentType, includeSmimeCaps, includeSignerCerts, hashId, this.signers, includeSignerInfo, unbufferedMode, signingDays, this.contentTypeOid, this.logger);
					this.mimeHeaders = "MIME-Version: 1.0\r\n";
					this.mimeHeaders += "Content-Type: application/pkcs7-mime; smime-type=signed-data; name=\"smime.p7m\"\r\n";
					if (useBase64)
					{
						//content transfer encoding
						this.mimeHeaders += "Content-Transfer-Encoding: base64\r\n";
					}
					//Content-Disposition
					this.mimeHeaders += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n\r\n";
					//
					if (useBase64)
					{
						stream = new Base64EncodeStream(stream);
					}
				}
				if (this.IsLoggingEnabled())
				{
					stream = new LoggingStream(stream, this.logger, CmsEncoder.SignSuffix, this.mimeHeaders);
				}
			}
			// Compressing after signing wraps the whole signed output and is handed the signing
			// headers. Its base64 choice depends only on whether encryption follows.
			if (doCompress && !compressFirst)
			{
				Log(this.logger, 2, "Compression enabled");
				Log(this.logger, 1, "Beginning compression");
				stream = new CmsCompressStream(stream, mimeHeaders, logger);
				useBase64 = base64 && !doEncrypt;
				this.mimeHeaders = "Content-Type: application/pkcs7-mime; smime-type=compressed-data; name=\"smime.p7z\"\r\n";
				this.mimeHeaders += "Content-Disposition: attachment; filename=smime.p7z\r\n";
				this.mimeHeaders = this.mimeHeaders + "Content-Transfer-Encoding: " + (useBase64 ? "base64" : "binary") + "\r\n\r\n";
				if (useBase64)
				{
					stream = new Base64EncodeStream(stream);
				}
				if (this.IsLoggingEnabled())
				{
					stream = new LoggingStream(stream, this.logger, CmsEncoder.CompressSuffix, this.mimeHeaders);
				}
			}
			if (doEncrypt)
			{
				Log(this.logger, 1, "Beginning encryption");
				// Receives the previous stage's headers, or empty ones when encryption is the only
				// stage, plus the recipients and the cipher settings from SetCipherAlgorithm.
				stream = new EnvelopedEncryptStream(stream, this.mimeHeaders, recipients, recipients.Count, cipherAlgorithm, keySize, oaepEnabled, hashAlgorithm, recipientLabel, extraHeaders, attributeFlags, logger);
				this.mimeHeaders = "MIME-Version: 1.0\r\n";
				this.mimeHeaders += "Content-Type: application/pkcs7-mime; smime-type=enveloped-data; name=\"smime.p7m\"\r\n";
				if (base64)
				{
					this.mimeHeaders += "Content-Transfer-Encoding: base64\r\n";
				}
				//Content-Disposition
				this.mimeHeaders += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n\r\n";
				//
				if (StringHelper.StartsWith(this.cipherAlgorithm, "2.16.840.1.101.3.4.1.6") ||
				    StringHelper.StartsWith(this.cipherAlgorithm, "2.16.840.1.101.3.4.1.26") ||
				    StringHelper.StartsWith(this.cipherAlgorithm, "2.16.840.1.101.3.4.1.46"))
				{
					// These three OIDs are the AES-GCM ones matched in SetCipherAlgorithm; they
					// switch the header to authEnveloped-data.
					this.mimeHeaders = this.mimeHeaders.Replace("smime-type=enveloped-data", "smime-type=authEnveloped-data");
				}
				if (base64)
				{
					stream = new Base64EncodeStream(stream);
				}
				if (this.IsLoggingEnabled())
				{
					stream = new LoggingStream(stream, this.logger, CmsEncoder.EncryptSuffix, this.mimeHeaders);
				}
			}
			return stream;
		}
		//
		public byte[] SignData(byte[] data)
		{
			// Hashes the whole array with the digestName algorithm and signs that digest with no
			// extra signed attributes and no extensions.
			int hashId = GetHashId(this.digestName);
			return SignedMimeStream.BuildSignedData(CryptoProvider.ComputeHash(GetHashName(hashId), data), this.signers, hashId, this.includeContentType, this.includeSmimeCaps, this.includeSignerCerts, this.includeSignerInfo, this.unbufferedMode, this.signingDays, this.contentTypeOid, this.logger, "", null, null);
		}
		//
		public byte[] EncodeMessage(byte[] data, bool isHash, ExtensionSet signedExtensions, ExtensionSet unsignedExtensions)
		{
			int hashId = GetHashId(this.digestName);
			// In detached mode only a digest is signed, so data may already be a hash when isHash
			// is set.
			if(this.detached)
			{
				byte[] digest = data;
				if(!(isHash))
				{
					digest = CryptoProvider.ComputeHash(GetHashName(hashId), data);
				}
				return SignedMimeStream.BuildSignedData(digest, this.signers, hashId, this.includeContentType, this.includeSmimeCaps, this.includeSignerCerts, this.includeSignerInfo, this.unbufferedMode, this.signingDays, this.contentTypeOid, this.logger, this.signedAttributes, signedExtensions, unsignedExtensions);
			}
			else
			{
				// This branch hashes data itself whatever isHash says, since data is also passed
				// as the content to embed.
				byte[] digest = CryptoProvider.ComputeHash(GetHashName(hashId), data);
				return CmsSigningStream.Sign(data, digest, this.includeContentType, this.includeSmimeCaps, this.includeSignerCerts, hashId, this.signers, this.includeSignerInfo, this.unbufferedMode, this.signingDays, this.contentTypeOid, true, signedExtensions, unsignedExtensions, this.logger);
			}
		}
		//
		private static int GetHashId(string name)
		{
			// Names match case-insensitively and OIDs exactly. SHA-2 names need the hyphen, so
			// sha-256 is accepted while sha256, the hashAlgorithm default, throws 10194.
			int hashId = 0;
			if(name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals("sha1") || name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals("sha-1") || name.Equals("1.3.14.3.2.26"))
			{
				hashId = 0x01;
			}
			else if(name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals("md5") || name.Equals("1.2.840.113549.2.5"))
			{
				hashId = 0x02;
			}
			else if(name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals("sha-256") || name.Equals("2.16.840.1.101.3.4.2.1"))
			{
				hashId = 0x04;
			}
			else if(name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals("sha-384") || name.Equals("2.16.840.1.101.3.4.2.2"))
			{
				hashId = 0x05;
			}
			else if(name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals("sha-512") || name.Equals("2.16.840.1.101.3.4.2.3"))
			{
				hashId = 0x06;
			}
			else if(name.ToLower(System.Globalization.CultureInfo.InvariantCulture).Equals("sha-224") || name.Equals("2.16.840.1.101.3.4.2.4"))
			{
				hashId = 0x03;
			}
			else
			{
				throw new EngineException(10194, "Unrecognized hash algorithm.");
			}
			//
			return hashId;
		}
		//
		private static string GetHashName(int hashId)
		{
			// Reverses GetHashId for the ids it returns; any other id, including 0, gives an empty
			// string.
			string name = "";
			if(hashId == 0x01)
			{
				name = "sha1";
			}
			else if(hashId == 0x02)
			{
				name = "md5";
			}
			else if(hashId == 0x04)
			{
				name = "sha-256";
			}
			else if(hashId == 0x05)
			{
				name = "sha-384";
			}
			else if(hashId == 0x06)
			{
				name = "sha-512";
			}
			else if(hashId == 0x03)
			{
				name = "sha-224";
			}
			//
			return name;
		}
		//
		private string GenerateBoundary()
		{
			// The seed is this instance's hash code as bytes, base64-encoded through CopyContext.
			// An EngineException during encoding is swallowed, and whatever output the context
			// holds is used.
			var seed = StringHelper.IntToBytes(this.GetHashCode());
			var context = new CopyContext(null, new object());
			context.SetInput(seed);
			try
			{
				context.SetFormat(CopyContext.FormatBase64);
				context.Encode();
			}
			catch (EngineException)
			{
				//ignore
			}
			return "boundary" + StringHelper.EncodeBytes(context.GetOutput());
		}
		//
		private static void Log(IDataStream target, int level, string message)
		{
			// Example: a level 2 message is dropped when GetPosition() returns 1, and nothing is
			// written unless IsComplete() is true.
			if(target != null && target.GetPosition() >= level && target.IsComplete())
				target.SetBlockName(level, message, "INFO");
		}
	}
}
