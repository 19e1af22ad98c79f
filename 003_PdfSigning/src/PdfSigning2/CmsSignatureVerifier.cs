/*
 * Verifies a CMS/PKCS #7 signed message that is fed in as chunks. The message may be a multipart
 * body with a detached signature part, PEM, Base64 or raw DER. ProcessChunk either splits
 * multipart input at the boundary or decodes the signed structure through contentInfo. While it
 * does, the signed content is hashed with one or more running hash algorithms and forwarded to the
 * sink, and WriteStreamBytes receives content because contentInfo is built with this object as its
 * IStreamWriter. Finish must be called once after the last chunk: it flushes buffers, decodes any
 * detached signature, finalises the digests and runs VerifySignedData. Afterwards the getters
 * expose the matched certificate, the hash name, the signing time and the other results.
 */
using App.CertificateStorage;
using System;
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class CmsSignatureVerifier : IStreamWriter
	{
		/// <summary>
		/// Receives every block of content that is hashed, in the same order it is hashed; the
		/// final flag is passed only with the last content block.
		/// </summary>
		private IStreamSink sink;

		/// <summary>
		/// Decoder for the signed structure; ProcessChunk feeds it incrementally, while Finish
		/// calls DecodeExact on it for a detached multipart signature.
		/// </summary>
		private ContentInfo2 contentInfo;

		/// <summary>
		/// Set only by Finish, from a successful verification; null until then.
		/// </summary>
		private Certificate2 signerCertificate;

		/// <summary>
		/// Certificates supplied by the caller; FindCertificate searches them before the embedded
		/// ones and may select from a store through an entry whose loaded subject is "*".
		/// </summary>
		private ObjectList signerCerts;

		/// <summary>
		/// Certificates embedded in the signed data, rebuilt on every VerifySignedData call.
		/// </summary>
		private ObjectList certificates;

		/// <summary>
		/// Running hashes fed by UpdateDigests; a null field is skipped there, and FinishDigest
		/// turns it into a null digest.
		/// </summary>
		private HashAlgorithm md5Hash;

		private HashAlgorithm sha1Hash;

		private HashAlgorithm sha256Hash;

		private HashAlgorithm sha384Hash;

		private HashAlgorithm sha512Hash;

		private HashAlgorithm sha224Hash;

		private const int StateStart = 0;

		private const int StateHeaders = 1;

		private const int StateContent = 2;

		private const int StateSignatureHeaders = 3;

		private const int StateSignature = 4;

		private const int StateDone = 5;

		/// <summary>
		/// Position in the multipart parse, one of the State constants; only used when boundary is
		/// non-empty.
		/// </summary>
		private int state;

		private Base64Decoder base64Decoder;

		/// <summary>
		/// Number of bytes waiting in contentBuffer, which WriteStreamBytes fills and Finish
		/// flushes.
		/// </summary>
		private int bufferedLength;

		private bool normalizeLineEndings;

		private bool requireRsaPss;

		private bool enumerateOnly;

		private bool checkChain;

		/// <summary>
		/// Decoded bytes contentInfo has not consumed yet; they are put in front of the next chunk.
		/// </summary>
		private byte[] pendingBytes = new byte[0];

		/// <summary>
		/// Despite the getter name, Finish stores the computed content digest here
		/// (result.SignatureBuffer), not the content.
		/// </summary>
		private byte[] messageDigest = new byte[0];

		/// <summary>
		/// Bytes between the last two boundaries, collected in StateSignature; Finish turns them
		/// from Base64 into binary when they look like text.
		/// </summary>
		private byte[] detachedSignature = new byte[0];

		/// <summary>
		/// "--" plus the boundary parameter as bytes; an empty array selects the non-multipart path
		/// of ProcessChunk.
		/// </summary>
		private byte[] boundary = new byte[0];

		private IDocumentLogger logger;

		private ByteBuffer2 buffer = new ByteBuffer2();

		private ObjectList chainCertificates = new ObjectList();

		/// <summary>
		/// Cleared after the first non-multipart chunk, so the Base64 check runs only once per
		/// message.
		/// </summary>
		private bool detectEncoding = true;

		private PemBlockParser pemParser = new PemBlockParser();

		private StreamAdapter detachedContentStream;

		private IDataStream trace;

		private byte[] contentBuffer = new byte[65536];

		private string hashAlgorithmName = "";

		private string smimeCapabilities = "";

		private string signingTime = "";

		private string signatureAlgorithmName = "";

		internal CmsSignatureVerifier(IDocumentLogger logger, IStreamSink sink, ObjectList signerCerts, string headers)
			: this(logger, sink, signerCerts, headers, false)
		{
		}

		/// <summary>
		/// Reads micalg and boundary from the Content-Type headers, then creates only the hash that
		/// micalg names. For an empty or unknown value, including when ignoreMicalg clears it, it
		/// creates all six. In that case md5 and sha-224 may fail to be created and stay null. A
		/// CryptographicException from any of the other hashes is wrapped as EngineException 10220.
		/// </summary>
		internal CmsSignatureVerifier(IDocumentLogger logger, IStreamSink sink, ObjectList signerCerts, string headers, bool ignoreMicalg){
			this.logger = logger;
			this.sink = sink;
			this.signerCerts = signerCerts;
			this.contentInfo = new ContentInfo2(this);
			try
			{
				// Single-element arrays act as out parameters for ParseContentType.
				string[] array = new string[1]
				{
					""
				};
				string[] array2 = new string[1]
				{
					""
				};
				this.ParseContentType(headers, array, array2);
				if (array2[0] != null && array2[0].Length > 0)
				{
					// Boundary lines in the body start with "--", so the stored pattern includes
					// the prefix; for boundary=xyz it is "--xyz".
					this.boundary = StringHelper.ToBytes("--" + array2[0]);
					Log(this.trace, 1, "VERIFY", "Input message boundary: " + array2[0]);
				}
				if (ignoreMicalg)
				{
					array[0] = "";
				}
				if (StringHelper.EqualsIgnoreCase(array[0], "sha1") || StringHelper.EqualsIgnoreCase(array[0], "sha-1"))
				{
					this.sha1Hash = CryptoHelpers.CreateHashAlgorithm("sha1");
				}
				else if (StringHelper.EqualsIgnoreCase(array[0], "md5"))
				{
					this.md5Hash = CryptoHelpers.CreateHashAlgorithm("md5");
				}
				else if (StringHelper.EqualsIgnoreCase(array[0], "sha-256") || StringHelper.EqualsIgnoreCase(array[0], "sha256"))
				{
					this.sha256Hash = CryptoHelpers.CreateHashAlgorithm("sha-256");
				}
				else if (StringHelper.EqualsIgnoreCase(array[0], "sha-384") || StringHelper.EqualsIgnoreCase(array[0], "sha384"))
				{
					this.sha384Hash = CryptoHelpers.CreateHashAlgorithm("sha-384");
				}
				else if (StringHelper.EqualsIgnoreCase(array[0], "sha-512") || StringHelper.EqualsIgnoreCase(array[0], "sha512"))
				{
					this.sha512Hash = CryptoHelpers.CreateHashAlgorithm("sha-512");
				}
				else if (StringHelper.EqualsIgnoreCase(array[0], "sha-224") || StringHelper.EqualsIgnoreCase(array[0], "sha224"))
				{
					this.sha224Hash = CryptoHelpers.CreateHashAlgorithm("sha-224");
				}
				else
				{
					// Both null fields are tolerated: UpdateDigests and FinishDigest skip them.
					this.sha1Hash = CryptoHelpers.CreateHashAlgorithm("sha1");
					try
					{
						this.md5Hash = CryptoHelpers.CreateHashAlgorithm("md5");
					}
					catch (Exception)
					{
					}
					this.sha256Hash = CryptoHelpers.CreateHashAlgorithm("sha-256");
					this.sha384Hash = CryptoHelpers.CreateHashAlgorithm("sha-384");
					this.sha512Hash = CryptoHelpers.CreateHashAlgorithm("sha-512");
					try
					{
						this.sha224Hash = CryptoHelpers.CreateHashAlgorithm("sha-224");
					}
					catch (Exception)
					{
					}
				}
			}
			catch (CryptographicException ex)
			{
				throw new EngineException(10220, ex.Message);
			}
		}

		public byte[] GetEncapsulatedContent(){
			return this.messageDigest;
		}

		public Certificate2 GetSignerCertificate(){
			return this.signerCertificate;
		}

		public void SetSignerCerts(ObjectList value){
			this.signerCerts = value;
		}

		public ObjectList GetCertificates(){
			return this.certificates;
		}

		public ObjectList GetChainCertificates(){
			return this.chainCertificates;
		}

		public string GetHashAlgorithmName(){
			return this.hashAlgorithmName;
		}

		public string GetSignatureAlgorithmName(){
			return this.signatureAlgorithmName;
		}

		public string GetSmimeCapabilities(){
			return this.smimeCapabilities;
		}

		public string GetSigningTime(){
			return this.signingTime;
		}

		public bool GetNormalizeLineEndings(){
			return this.normalizeLineEndings;
		}

		public void SetNormalizeLineEndings(bool value){
			this.normalizeLineEndings = value;
		}

		public void SetRequireRsaPss(bool value){
			this.requireRsaPss = value;
		}

		public void SetDetachedContentStream(StreamAdapter value){
			this.detachedContentStream = value;
		}

		public void SetLogger(IDataStream value){
			this.trace = value;
		}

		public void SetEnumerateOnly(bool value){
			this.enumerateOnly = value;
		}

		public void SetCheckChain(bool value){
			this.checkChain = value;
		}

		/// <summary>
		/// Takes the next input chunk. Multipart input goes through the state machine below and
		/// always returns 0. Other input is decoded and the method returns how many bytes of
		/// pending-plus-new input contentInfo consumed. Known signature and abort exceptions pass
		/// through unchanged, while engine codes 447 and 304 keep their codes. Every other failure
		/// becomes EncryptionException 10196.
		/// </summary>
		public int ProcessChunk(byte[] data, int offset, int count){
			try
			{
				if (this.boundary.Length != 0)
				{
					int index;
					int end = offset + count;
					while (true)
					{
						// offset is then moved to end, so each later pass of the loop works on
						// what is already buffered and adds no input again.
						this.buffer.AppendRange(data, offset, end);
						offset = end;
						switch (this.state)
						{
						case StateStart:
							index = this.buffer.IndexOf(this.boundary);
							if (index < 0)
							{
								return 0;
							}
							// The extra 2 bytes skip the line break after the opening boundary.
							this.buffer.Remove(0, index + this.boundary.Length + 2);
							this.state = StateHeaders;
							break;
						case StateHeaders:
							index = this.buffer.IndexOf(PdfConstants.HeaderTerminator);
							if (index < 0)
							{
								// With no header terminator yet, a buffer that does not look like
								// a header block is treated as content. The method returns 0 in
								// both cases and waits for the next chunk.
								if (!MimeSecurityReader.LooksLikeHeaderBlock(this.buffer.ToArray(), false))
								{
									this.state = StateContent;
								}
								return 0;
							}
							// Part headers are hashed and forwarded as signed content only if a
							// boundary is not found before the terminator; otherwise they are left
							// in the buffer as content.
							if (MimeSecurityReader.LooksLikeHeaderBlock(this.buffer.ToArray(), true) && ByteBuffer2.FindIndex(this.buffer.ToArray(), this.boundary) >= index)
							{
								byte[] headerBytes = this.buffer.GetRange(0, index + PdfConstants.HeaderTerminator.Length);
								this.buffer.Remove(0, index + PdfConstants.HeaderTerminator.Length);
								this.UpdateDigests(headerBytes);
								this.sink.EncodeStreamBlock(headerBytes, 0, headerBytes.Length, false);
							}
							this.state = StateContent;
							break;
						case StateContent:
							index = this.buffer.IndexOf(this.boundary);
							if (index < 0)
							{
								// The last boundary.Length + 2 bytes are held back in case a
								// boundary is split across chunks. With "--xyz" (5 bytes), a
								// 100-byte buffer emits 93 bytes and keeps 7.
								if (this.buffer.GetLength() > this.boundary.Length + 2)
								{
									byte[] array = this.buffer.GetRange(0, this.buffer.GetLength() - (this.boundary.Length + 2));
									int num4 = array.Length;
									if (this.normalizeLineEndings)
									{
										array = NormalizeLineBreaks(array);
									}
									this.UpdateDigests(array);
									this.buffer.Remove(0, num4);
									this.sink.EncodeStreamBlock(array, 0, array.Length, false);
								}
								return 0;
							}
							if (index > 1)
							{
								// index - 2 drops the line break that comes before the boundary,
								// since it belongs to the delimiter rather than the content; this
								// block is sent with the final flag set.
								byte[] array2 = this.buffer.GetRange(0, index - 2);
								if (this.normalizeLineEndings)
								{
									array2 = NormalizeLineBreaks(array2);
								}
								this.UpdateDigests(array2);
								this.buffer.Remove(0, index + this.boundary.Length + 2);
								this.sink.EncodeStreamBlock(array2, 0, array2.Length, true);
							}
							this.state = StateSignatureHeaders;
							break;
						case StateSignatureHeaders:
							index = this.buffer.IndexOf(PdfConstants.HeaderTerminator);
							if (index < 0)
							{
								return 0;
							}
							// Drops the signature part's headers and the 4 bytes after them.
							this.buffer.Remove(0, index + 4);
							this.state = StateSignature;
							break;
						case StateSignature:
							index = this.buffer.IndexOf(this.boundary);
							if (index >= 0)
							{
								// Everything up to the closing boundary is kept as the raw
								// signature; Finish decodes it, and later bytes are ignored once
								// the state is StateDone.
								this.detachedSignature = this.buffer.GetRange(0, index);
								this.state = StateDone;
							}
							return 0;
						default:
							return 0;
						}
					}
				}
				// A PEM block being collected replaces the input with the parser's buffer; a zero
				// length means nothing is ready yet. The Base64 decoder is created only once the
				// PEM block is complete.
				if (this.pemParser.Feed(data, offset, count))
				{
					data = this.pemParser.GetBuffer();
					offset = this.pemParser.GetOffset();
					count = this.pemParser.GetLength();
					if (count == 0)
					{
						return 0;
					}
					if (this.pemParser.IsComplete())
					{
						Log(this.trace, 1, "INFO", "Input message PEM encoded");
					}
					if (this.base64Decoder == null && this.pemParser.IsComplete())
					{
						this.detectEncoding = false;
						this.base64Decoder = new Base64Decoder();
					}
				}
				if (this.detectEncoding)
				{
					// Runs on the first chunk only; text-like input is Base64-decoded for the rest
					// of the message, otherwise the input is read as binary.
					if (MimeSecurityReader.IsPlainTextBlock(data, offset, count))
					{
						Log(this.trace, 1, "INFO", "Input message Base64 encoded");
						this.base64Decoder = new Base64Decoder();
					}
					this.detectEncoding = false;
				}
				if (this.base64Decoder != null)
				{
					data = this.base64Decoder.Decode(data, offset, count);
					offset = 0;
					count = data.Length;
				}
				// Joins the leftover bytes with the new ones. For example, 10 pending bytes plus
				// 100 new bytes, with 80 consumed by Decode, leave 30 pending.
				byte[] array3 = new byte[this.pendingBytes.Length + count];
				ArrayUtil.Copy(this.pendingBytes, 0, array3, 0, this.pendingBytes.Length);
				ArrayUtil.Copy(data, offset, array3, this.pendingBytes.Length, count);
				int result = this.contentInfo.Decode(array3, 0);
				this.pendingBytes = new byte[array3.Length - result];
				ArrayUtil.Copy(array3, result, this.pendingBytes, 0, array3.Length - result);
				return result;
			}
			catch (Exception ex)
			{
				if (ex is SignatureException)
				{
					throw (SignatureException)ex;
				}
				if (ex is OperationAbortedException)
				{
					throw (OperationAbortedException)ex;
				}
				if (ex is EngineException && (ex as EngineException).GetCode() == 447)
				{
					throw new EncryptionException(ex, 447, "Missing data.");
				}
				if (ex is EngineException && (ex as EngineException).GetCode() == 304)
				{
					throw new EncryptionException(ex, 304, EngineException.GetErrorMessage(ex));
				}
				throw new EncryptionException(ex, 10196, "Signature is not a correct PKCS7 signature.");
			}
		}

		/// <summary>
		/// Finishes the message in a fixed order: remaining PEM data, buffered content, the
		/// detached signature, external content, then verification. Hashing of all content has to
		/// finish before FinishDigest closes the hashes. The SigningOptions result is copied into
		/// fields with renamed meanings: Reason becomes the hash name, SignatureBuffer the digest,
		/// Location the capabilities, ContactInfo the signature scheme and SignerName the signing
		/// time.
		/// </summary>
		public void Finish(){
			try
			{
				byte[] array = this.pemParser.TakeBlock();
				if (array != null)
				{
					this.ProcessChunk(array, 0, array.Length);
				}
				// Buffered content is skipped when a detached content stream is set, so only the
				// stream's bytes are hashed.
				if (this.bufferedLength > 0 && this.detachedContentStream == null)
				{
					this.UpdateDigests(this.contentBuffer, 0, this.bufferedLength);
					this.sink.EncodeStreamBlock(this.contentBuffer, 0, this.bufferedLength, true);
				}
				if (this.boundary.Length != 0)
				{
					Log(this.trace, 3, "VERIFY", "Detach message signature:  (" + this.detachedSignature.Length + ") " + StringHelper.ToHex(this.detachedSignature));
					this.detachedSignature = DecodeSignature(this.detachedSignature);
					this.contentInfo.DecodeExact(this.detachedSignature);
				}
				if (this.detachedContentStream != null)
				{
					int num = 0;
					byte[] array2 = new byte[65536];
					// Reads the external content in 64 KiB blocks until Read returns 0, hashing
					// and forwarding each block.
					while ((num = this.detachedContentStream.Read(array2)) > 0)
					{
						this.UpdateDigests(array2, 0, num);
						this.sink.EncodeStreamBlock(array2, 0, num, false);
					}
				}
				SigningOptions result = this.VerifySignedData(this.contentInfo, this.logger, this.FinishDigest(this.md5Hash), this.FinishDigest(this.sha1Hash), this.FinishDigest(this.sha256Hash), this.FinishDigest(this.sha384Hash), this.FinishDigest(this.sha512Hash), this.FinishDigest(this.sha224Hash));
				this.hashAlgorithmName = result.Reason;
				this.messageDigest = result.SignatureBuffer;
				this.signerCertificate = result.SignerCertificate;
				this.smimeCapabilities = result.Location;
				this.signatureAlgorithmName = result.ContactInfo;
				this.signingTime = result.SignerName;
			}
			catch (Exception ex)
			{
				if (ex is EngineException)
				{
					EngineException ex2 = (EngineException)ex;
					throw new EncryptionException(ex2, ex2.GetCode(), ex2.GetMessage());
				}
				throw new EncryptionException(ex, 10196, EngineException.GetErrorMessage(ex));
			}
		}

		/// <summary>
		/// Verifies a complete signature in one call, independent of the streamed state, using a
		/// ContentInfo2 without a writer. When isDigest is true, content is already a digest and is
		/// passed in every algorithm slot, so whichever hash the signer used receives it unchanged.
		/// Otherwise all six hashes of content are computed. A null content falls back to the
		/// encoded key of a PrivateKeyContainer found in issuer.Content, if there is one.
		/// </summary>
		public SigningOptions VerifyContent(byte[] content, byte[] signature, bool isDigest){
			try
			{
				ContentInfo2 info = new ContentInfo2(null);
				info.DecodeExact(signature);
				if (content == null && info.Content is TbsCertificate3)
				{
					TbsCertificate3 signedData = (TbsCertificate3)info.Content;
					if (signedData.issuer.Content is PrivateKeyContainer)
					{
						content = ((PrivateKeyContainer)signedData.issuer.Content).GetEncodedKey();
					}
				}
				if (isDigest)
				{
					return this.VerifySignedData(info, this.logger, content, content, content, content, content, content);
				}
				return this.VerifySignedData(info, this.logger, CryptoProvider.ComputeHash("md5", content), CryptoProvider.ComputeHash("sha1", content), CryptoProvider.ComputeHash("sha-256", content), CryptoProvider.ComputeHash("sha-384", content), CryptoProvider.ComputeHash("sha-512", content), CryptoProvider.ComputeHash("sha-224", content));
			}
			catch (Exception ex)
			{
				if (ex is EngineException)
				{
					EngineException ex2 = (EngineException)ex;
					throw new EncryptionException(ex2, ex2.GetCode(), ex2.GetMessage());
				}
				throw new EncryptionException(ex, 10196, EngineException.GetErrorMessage(ex));
			}
		}

		/// <summary>
		/// Checks the decoded structure before trusting it: decoding must be complete, the inner
		/// content must be TbsCertificate3, extensionsField needs at least one child and
		/// serialNumber exactly one. With enumerateOnly and a logger, it only reports the signers
		/// and returns an empty SigningOptions.
		/// </summary>
		private SigningOptions VerifySignedData(ContentInfo2 info, IDocumentLogger documentLogger, byte[] md5Digest, byte[] sha1Digest, byte[] sha256Digest, byte[] sha384Digest, byte[] sha512Digest, byte[] sha224Digest){
			if (!info.complete)
			{
				throw new EncryptionException(447, "No more data.");
			}
			if (!(info.ExplicitContent.Inner is TbsCertificate3))
			{
				throw new EncryptionException(10196, "Signature is not a correct PKCS7 signature.");
			}
			TbsCertificate3 signedData = (TbsCertificate3)info.ExplicitContent.Inner;
			this.certificates = this.ExtractCertificates(signedData);
			if (signedData.extensionsField.ChildCount() <= 0)
			{
				throw new EncryptionException(10196, "Message was signed by multiple signers, or none.");
			}
			if (signedData.serialNumber.ChildCount() != 1)
			{
				throw new EncryptionException(10196, "Signed message contained multiple message digests, or else none.");
			}
			if (this.enumerateOnly && documentLogger != null)
			{
				this.ReportSigners(signedData);
				return new SigningOptions();
			}
			try
			{
				// Trace output is optional, so any failure while logging is swallowed and does not
				// stop verification.
				LogCertificates(this.trace, "VERIFY", signedData);
				LogSignerInfos(this.trace, "VERIFY", signedData);
			}
			catch (Exception)
			{
			}
			if (signedData.extensionsField.ChildCount() == 1)
			{
				return this.VerifySignerInfo(info, 0, documentLogger, md5Digest, sha1Digest, sha256Digest, sha384Digest, sha512Digest, sha224Digest);
			}
			EncryptionException ex = null;
			// With several SignerInfo3 children, the first one that verifies wins; if none does,
			// the error from index 0 is thrown rather than the last one.
			for (int i = 0; i < signedData.extensionsField.ChildCount(); i++)
			{
				try
				{
					return this.VerifySignerInfo(info, i, documentLogger, md5Digest, sha1Digest, sha256Digest, sha384Digest, sha512Digest, sha224Digest);
				}
				catch (EncryptionException ex2)
				{
					if (i == 0)
					{
						ex = ex2;
					}
				}
			}
			throw ex;
		}

		/// <summary>
		/// For each SignerInfo3, looks up a matching certificate among the embedded certificates
		/// without store lookup and passes its identifiers and encoded certificate to the logger.
		/// An error recorded by FindCertificate is thrown.
		/// </summary>
		private void ReportSigners(TbsCertificate3 signedData){
			byte[] array = PdfConstants.EmptyBytes;
			for (int i = 0; i < signedData.extensionsField.ChildCount(); i++)
			{
				SignerInfo3 signerInfo = (SignerInfo3)signedData.extensionsField.GetChild(i);
				string text = CertificateHelper.ToBase64(signerInfo.SignerIdentifier.Name.Entries);
				string text2 = StringHelper.ToHex(signerInfo.SignerIdentifier.SerialNumber.content);
				byte[] keyId = signerInfo.SubjectKeyId.content;
				EngineException[] array2 = new EngineException[1];
				Certificate2 certificate = this.FindCertificate(text, text2, keyId, this.certificates, false, this.trace, array2);
				if (array2[0] != null)
				{
					throw array2[0];
				}
				if (certificate != null)
				{
					array = certificate.GetEncodedCertificate();
				}
				if (this.logger != null)
				{
					this.logger.LogBinaryDetails(text, text2, StringHelper.ToHex(keyId), array);
				}
			}
		}

		/// <summary>
		/// Writes each entry of optionalFieldZero at level 2, plain or extended. Nothing is written
		/// unless the stream is complete and its GetPosition value is at least 2.
		/// </summary>
		public static void LogCertificates(IDataStream stream, string category, TbsCertificate3 signedData){
			if (stream == null || stream.GetPosition() < 2 || !stream.IsComplete())
			{
				return;
			}
			Log(stream, 2, category, "Certificate count: " + signedData.optionalFieldZero.ChildCount());
			for (int i = 0; i < signedData.optionalFieldZero.ChildCount(); i++)
			{
				CertificateChoice choice = (CertificateChoice)signedData.optionalFieldZero.GetChild(i);
				Log(stream, 2, category, "-----BEGIN Certificate " + i + "-----");
				if (choice.Certificate != null)
				{
					Log(stream, 2, category, "CertInfoType Certificate");
					LogCertificate(stream, category, choice.Certificate);
				}
				else if (choice.Extended != null)
				{
					Log(stream, 2, category, "CertInfoType ExtendedCertificate");
					ExtendedCertificate2 extended = choice.Extended;
					Log(stream, 2, category, "CMSVersion      : " + extended.Info.Version.intValue);
					LogCertificate(stream, category, extended.Info.Certificate);
					Log(stream, 2, category, "UnauthAttributes: " + StringHelper.ToHex(extended.Info.Attributes.content));
					Log(stream, 2, category, "SignatureAlg    : " + extended.SignatureAlgorithm.AlgorithmOid.oidString + " (" + CertificateHelper.GetSignatureAlgorithmName(extended.SignatureAlgorithm.AlgorithmOid.oidString) + ")");
					Log(stream, 2, category, "SignatureVal    : (" + extended.Signature.content.Length + " bytes) " + StringHelper.ToHex(extended.Signature.content));
				}
				Log(stream, 2, category, "-----END Certificate " + i + "-----");
			}
		}

		private static void LogCertificate(IDataStream stream, string category, X509Certificate3 certificate){
			if (stream == null || stream.GetPosition() < 2 || !stream.IsComplete())
			{
				return;
			}
			TbsCertificate tbs = certificate.Tbs;
			Log(stream, 2, category, "Version          : " + ((VersionNumber)tbs.Version.Inner).intValue);
			Log(stream, 2, category, "Issuer           : " + CertificateHelper.NormalizeDn(CertificateHelper.ToBase64(tbs.Issuer.Entries)));
			Log(stream, 2, category, "SerialNumber     : " + StringHelper.ToHex(tbs.Serial.content));
			Log(stream, 2, category, "Subject          : " + CertificateHelper.ToBase64(tbs.Subject.Entries));
			Log(stream, 2, category, "ValidityFrom     : " + tbs.ValidityPeriod.NotBefore.ToFullTimeString());
			Log(stream, 2, category, "ValidityTo       : " + tbs.ValidityPeriod.NotAfter.ToFullTimeString());
			Log(stream, 2, category, "PublicKeyAlg     : " + tbs.SubjectPublicKey.Algorithm.AlgorithmOid.oidString + CertificateHelper.GetOidName(tbs.SubjectPublicKey.Algorithm.AlgorithmOid.oidString));
			if (tbs.IssuerUniqueId.IsConstructed())
			{
				Log(stream, 2, category, "IssuerUniqueID   : " + StringHelper.ToHex(tbs.IssuerUniqueId.content));
			}
			if (tbs.SubjectUniqueId.IsConstructed())
			{
				Log(stream, 2, category, "SubjectUniqueID  : " + StringHelper.ToHex(tbs.SubjectUniqueId.content));
			}
			if (tbs.Extensions.IsConstructed())
			{
				Log(stream, 2, category, "Extensions       : " + StringHelper.ToHex(tbs.Extensions.content));
			}
			Log(stream, 2, category, "SignatureAlg     : " + certificate.SignatureAlgorithm.AlgorithmOid.oidString + " (" + CertificateHelper.GetSignatureAlgorithmName(certificate.SignatureAlgorithm.AlgorithmOid.oidString) + ")");
			Log(stream, 2, category, "SignatureVal     : (" + certificate.Signature.content.Length + " bytes) " + StringHelper.ToHex(certificate.Signature.content));
		}

		/// <summary>
		/// Dumps every SignerInfo3 at level 2. It shows the key identifier when one is present and
		/// otherwise the issuer and serial. The message-digest attribute is decoded as an octet
		/// string, and the PSS parameters are shown when the PSS OID is used.
		/// </summary>
		public static void LogSignerInfos(IDataStream stream, string category, TbsCertificate3 signedData){
			if (stream == null || stream.GetPosition() < 2 || !stream.IsComplete())
			{
				return;
			}
			Log(stream, 2, category, "SignerInfo count : " + signedData.extensionsField.ChildCount());
			for (int i = 0; i < signedData.extensionsField.ChildCount(); i++)
			{
				SignerInfo3 signerInfo = (SignerInfo3)signedData.extensionsField.GetChild(i);
				Log(stream, 2, category, "-----BEGIN SignerInfo " + i + "-----");
				Log(stream, 2, category, "CMSVersion   : " + signerInfo.Version.intValue);
				if (signerInfo.SubjectKeyId.content.Length != 0)
				{
					Log(stream, 2, category, "SubjectKeyIdentifier : " + StringHelper.ToHex(signerInfo.SubjectKeyId.content));
				}
				else
				{
					Log(stream, 2, category, "Issuer       : " + CertificateHelper.ToBase64(signerInfo.SignerIdentifier.Name.Entries));
					Log(stream, 2, category, "SerialNumber : " + StringHelper.ToHex(signerInfo.SignerIdentifier.SerialNumber.content));
				}
				Log(stream, 2, category, "DigestAlg    : " + signerInfo.DigestAlgorithm.AlgorithmOid.oidString + " (" + ObjectIdentifiers.HashNameFromOid(signerInfo.DigestAlgorithm.AlgorithmOid.oidString) + ")");
				if (signerInfo.SignedAttrs.IsConstructed())
				{
					for (int j = 0; j < signerInfo.SignedAttrs.ChildCount(); j++)
					{
						Attribute2 attribute = (Attribute2)signerInfo.SignedAttrs.GetChild(j);
						Asn1Element element = attribute.Values.GetChild(0);
						if (attribute.Oid.oidString.Equals("1.2.840.113549.1.9.4"))
						{
							Asn1OctetStringElement octets = new Asn1OctetStringElement();
							octets.DecodeExact(element.GetEncoded());
							Log(stream, 2, category, "Signed digest: " + StringHelper.ToHex(octets.content));
						}
						else
						{
							Log(stream, 2, category, "SignedAttr " + j + " : (" + attribute.Oid.oidString + ") " + StringHelper.ToHex(element.GetEncoded()));
						}
					}
				}
				Log(stream, 2, category, "SignatureAlg : " + signerInfo.SignatureAlgorithm.AlgorithmOid.oidString + " (" + CertificateHelper.GetSignatureAlgorithmName(signerInfo.SignatureAlgorithm.AlgorithmOid.oidString) + ") ");
				if (signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.10"))
				{
					RsaPssParameters pss = (RsaPssParameters)signerInfo.SignatureAlgorithm.Parameters;
					Log(stream, 2, category, "PSS sigAlgorithm:     " + pss.HashAlgorithm.AlgorithmOid.oidString);
					Log(stream, 2, category, "PSS maskGenAlgorithm: " + pss.MaskGen.HashAlgorithm.AlgorithmOid.oidString);
					Log(stream, 2, category, "PSS saltLength:       " + pss.SaltLength.intValue);
				}
				Log(stream, 2, category, "SignatureVal : (" + signerInfo.Signature.content.Length + " bytes) " + StringHelper.ToHex(signerInfo.Signature.content));
				if (signerInfo.UnsignedAttrs.IsConstructed())
				{
					Log(stream, 2, category, "UnsignedAttrs:  (" + signerInfo.UnsignedAttrs.content.Length + " bytes) " + StringHelper.ToHex(signerInfo.UnsignedAttrs.content));
				}
				Log(stream, 2, category, "-----END SignerInfo " + i + "-----");
			}
		}

		/// <summary>
		/// Verifies the SignerInfo3 at signerIndex in several steps: it checks the algorithms,
		/// finds the signer certificate, optionally builds a chain, picks the digest for the
		/// signer's hash and checks the signed attributes against it. It then checks the signature,
		/// trying the last flag as true and then as false. Any failure is rethrown as
		/// EncryptionException, keeping the code of an EngineException.
		/// </summary>
		private SigningOptions VerifySignerInfo(ContentInfo2 info, int signerIndex, IDocumentLogger documentLogger, byte[] md5Digest, byte[] sha1Digest, byte[] sha256Digest, byte[] sha384Digest, byte[] sha512Digest, byte[] sha224Digest){
			try
			{
				SigningOptions result = new SigningOptions();
				TbsCertificate3 signedData = (TbsCertificate3)info.ExplicitContent.Inner;
				DigestAlgorithmIdentifier digestAlgorithm = (DigestAlgorithmIdentifier)signedData.serialNumber.GetChild(0);
				SignerInfo3 signerInfo = (SignerInfo3)signedData.extensionsField.GetChild(signerIndex);
				if (!signerInfo.DigestAlgorithm.AlgorithmOid.oidString.Equals(digestAlgorithm.AlgorithmOid.oidString))
				{
					throw new EncryptionException(10220, "Mismatch in message digest algorithm information.");
				}
				result.ContactInfo = ObjectIdentifiers.SignatureSchemeNameFromOid(signerInfo.SignatureAlgorithm.AlgorithmOid.oidString);
				// The PSS OID switches on RSASSA-PSS and takes its salt length from the
				// parameters; num stays -1 otherwise.
				bool flag = signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.10");
				int num = -1;
				if (flag)
				{
					num = ((RsaPssParameters)signerInfo.SignatureAlgorithm.Parameters).SaltLength.intValue;
				}
				else if (this.requireRsaPss)
				{
					throw new EngineException(10192, "S/MIME message was not signed with RSASSA-PSS.");
				}
				// Only thirteen fixed OIDs or PSS are accepted.
				if (!signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.1") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.4") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.5") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.11") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.12") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.13") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.14") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.10045.2.1") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.10045.4.1") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.10045.4.3.1") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.10045.4.3.2") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.10045.4.3.3") && !signerInfo.SignatureAlgorithm.AlgorithmOid.oidString.Equals("1.2.840.10045.4.3.4") && !flag)
				{
					throw new EncryptionException(10220, "Message digest was encrypted with unknown algorithm: " + signerInfo.SignatureAlgorithm.AlgorithmOid.oidString);
				}
				string serial = StringHelper.ToHex(signerInfo.SignerIdentifier.SerialNumber.content).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
				byte[] signature = signerInfo.Signature.content;
				string issuer = CertificateHelper.ToBase64(signerInfo.SignerIdentifier.Name.Entries);
				byte[] keyId = signerInfo.SubjectKeyId.content;
				EngineException[] array = new EngineException[1];
				Log(this.trace, 1, "VERIFY", "Attempting to find a matching certificate in SignerCerts. SignerCerts count: " + this.signerCerts.Count);
				// Lookup order: caller certificates, including a store lookup, then the embedded
				// certificates but only when no caller certificates exist, and after logging a
				// second try on the caller certificates. array[0] carries any store error out of
				// FindCertificate.
				Certificate2 certificate = this.FindCertificate(issuer, serial, keyId, this.signerCerts, true, this.trace, array);
				if (certificate == null && this.signerCerts.Count == 0)
				{
					Log(this.trace, 1, "VERIFY", "Attempting to find a matching certificate in signature (" + CertificateHelper.NormalizeDn(issuer) + ")");
					certificate = this.FindCertificate(issuer, serial, keyId, this.certificates, false, this.trace, array);
				}
				if (documentLogger != null)
				{
					byte[] array2 = StringHelper.ToBase64Bytes((certificate != null) ? certificate.GetDerBytes() : PdfConstants.EmptyBytes);
					documentLogger.LogBinaryDetails(issuer, serial, StringHelper.ToHex(keyId).ToUpper(System.Globalization.CultureInfo.InvariantCulture), array2);
				}
				if (certificate == null)
				{
					Log(this.trace, 1, "VERIFY", "Could not find certificate in signature, check SignerCerts again");
					certificate = this.FindCertificate(issuer, serial, keyId, this.signerCerts, true, this.trace, array);
				}
				if (certificate == null)
				{
					if (array[0] != null)
					{
						throw array[0];
					}
					if (this.signerCerts != null && this.signerCerts.Count > 0)
					{
						throw new EncryptionException(10201, "The certificate specified does not match the signature. The expected certificate's serial number is: " + serial + ".");
					}
					if (this.certificates == null || this.certificates.Count == 0)
					{
						throw new EncryptionException(10198, "A certificate was not provided, and was not included in the signed message. The expected certificate's serial number is: " + serial + ".");
					}
					throw new EncryptionException(10201, "Could not find a certificate matching the signature. The expected certificate's serial number is: " + serial + ".");
				}
				Log(this.trace, 1, "VERIFY", "Matched Issuer      : " + CertificateHelper.NormalizeDn(issuer));
				Log(this.trace, 1, "VERIFY", "Matched SerialNumber: " + StringHelper.ToHex(signerInfo.SignerIdentifier.SerialNumber.content));
				bool flag2 = false;
				// Every embedded certificate after the first one whose serial equals the signer's
				// is added to chainCertificates. For example, with [A, signer, B, C] the list
				// gains B and C.
				for (int i = 0; i < this.certificates.Count; i++)
				{
					Certificate2 candidate = (Certificate2)this.certificates[i];
					if (flag2)
					{
						this.chainCertificates.Add(candidate);
					}
					if (candidate.GetSerialNumber().Equals(certificate.GetSerialNumber()))
					{
						flag2 = true;
					}
				}
				if (this.checkChain)
				{
					string[] array3 = new string[1];
					string[] array4 = new string[1];
					string text = "";
					for (int j = 0; j < this.chainCertificates.Count; j++)
					{
						// The chain certificates are passed to BuildChain as Base64 text, each
						// followed by CR LF; any result other than ValidationOk throws 280 with
						// the returned message.
						text = text + StringHelper.ToBase64(((Certificate2)this.chainCertificates[j]).GetRawCertificate()) + "\r\n";
					}
					uint num2 = CertificateHelper.BuildChain(certificate, text, "", "", 0, array3, array4);
					if (documentLogger != null && !StringHelper.IsNullOrEmpty(array3[0]))
					{
						documentLogger.LogEntry(280, array3[0]);
					}
					if (num2 != TlsConstants.ValidationOk)
					{
						throw new EngineException(280, array4[0]);
					}
				}
				// The digest for the signer's algorithm is chosen from the passed digests, and
				// Reason gets the hyphenated name, for example "sha256" becomes "sha-256"; an
				// unknown algorithm is rejected.
				string hashName = ObjectIdentifiers.HashNameFromOidOrEmpty(digestAlgorithm.AlgorithmOid.oidString);
				if (hashName.Equals("md5"))
				{
					result.Reason = "md5";
					result.SignatureBuffer = md5Digest;
				}
				else if (hashName.Equals("sha1"))
				{
					result.Reason = "sha1";
					result.SignatureBuffer = sha1Digest;
				}
				else if (hashName.Equals("sha256"))
				{
					result.Reason = "sha-256";
					result.SignatureBuffer = sha256Digest;
				}
				else if (hashName.Equals("sha384"))
				{
					result.Reason = "sha-384";
					result.SignatureBuffer = sha384Digest;
				}
				else if (hashName.Equals("sha512"))
				{
					result.Reason = "sha-512";
					result.SignatureBuffer = sha512Digest;
				}
				else if (hashName.Equals("sha224"))
				{
					result.Reason = "sha-224";
					result.SignatureBuffer = sha224Digest;
				}
				else
				{
					throw new EncryptionException(10196, "Unsupported hash algorithm: " + digestAlgorithm.AlgorithmOid.oidString);
				}
				byte[] array5 = StringHelper.CopyBytes(result.SignatureBuffer);
				Log(this.trace, 2, "VERIFY", "Computed hash: " + StringHelper.ToHex(array5));
				byte[] signedBytes;
				// Without signed attributes the signature covers the content digest directly; with
				// them it covers the hash of the attributes.
				if (!signerInfo.SignedAttrs.lengthKnown)
				{
					signedBytes = array5;
				}
				else
				{
					byte[] array6 = signerInfo.SignedAttrs.GetEncoded();
					// The attributes are encoded with a context tag; 49 (0x31) is the DER SET OF
					// tag, which CMS requires when hashing signed attributes.
					array6[0] = 49;
					signedBytes = HashAttributes(array6, digestAlgorithm.AlgorithmOid.oidString);
					bool flag3 = false;
					for (int k = 0; k < signerInfo.SignedAttrs.ChildCount(); k++)
					{
						// The message-digest attribute must hold exactly one value equal to the
						// computed content digest, and it must be present at all.
						if (((Attribute2)signerInfo.SignedAttrs.GetChild(k)).Oid.oidString.Equals("1.2.840.113549.1.9.4"))
						{
							AttributeValueSet values = ((Attribute2)signerInfo.SignedAttrs.GetChild(k)).Values;
							if (values.ChildCount() != 1)
							{
								throw new EncryptionException(10196, "Could not find Message Digest in authenticatedAttributes.");
							}
							Asn1Element element = values.GetChild(0);
							Asn1OctetStringElement octets = new Asn1OctetStringElement();
							octets.DecodeExact(element.GetEncoded());
							if (!BytesEqual(octets.content, array5))
							{
								throw new EncryptionException(10196, "Message digest mismatch in signature.");
							}
							flag3 = true;
						}
						else if (((Attribute2)signerInfo.SignedAttrs.GetChild(k)).Oid.oidString.Equals("1.2.840.113549.1.9.15"))
						{
							AttributeValueSet values2 = ((Attribute2)signerInfo.SignedAttrs.GetChild(k)).Values;
							if (values2.ChildCount() >= 1)
							{
								Asn1Element element2 = values2.GetChild(0);
								result.Location = ParseSmimeCapabilities(element2.content);
							}
						}
						else if (((Attribute2)signerInfo.SignedAttrs.GetChild(k)).Oid.oidString.Equals("1.2.840.113549.1.9.5"))
						{
							AttributeValueSet values3 = ((Attribute2)signerInfo.SignedAttrs.GetChild(k)).Values;
							if (values3.ChildCount() >= 1)
							{
								Asn1Element element3 = values3.GetChild(0);
								Asn1TimeElement time = new Asn1TimeElement();
								time.DecodeExact(element3.GetEncoded());
								try
								{
									// A signing time that cannot be formatted is logged with code
									// 10192 and does not stop verification.
									result.SignerName = time.ToFullTimeString();
								}
								catch (EngineException ex)
								{
									if (documentLogger != null)
									{
										documentLogger.LogEntry(10192, ex.GetMessage());
									}
									Log(this.trace, 1, "VERIFY", ex.GetMessage());
								}
							}
						}
					}
					if (!flag3)
					{
						throw new EncryptionException(10196, "Unable to find message digest in signature.");
					}
				}
				certificate.GetSubjectDn();
				certificate.GetIssuerDn();
				if (!SignatureHelper.VerifyDigestWithOptions(certificate, signature, signedBytes, hashName, flag, num, true))
				{
					if (!SignatureHelper.VerifyDigestWithOptions(certificate, signature, signedBytes, hashName, flag, num, false))
					{
						throw new EncryptionException(10196, "Signature is not valid.");
					}
				}
				result.SignerCertificate = certificate;
				Log(this.trace, 2, "VERIFY", "Matched SignerInfo index: " + signerIndex);
				return result;
			}
			catch (Exception ex2)
			{
				if (ex2 is EngineException)
				{
					EngineException ex3 = (EngineException)ex2;
					throw new EncryptionException(ex3, ex3.GetCode(), ex3.GetMessage());
				}
				throw new EncryptionException(ex2, 10196, EngineException.GetErrorMessage(ex2));
			}
		}

		/// <summary>
		/// Copies each embedded certificate, taking the inner certificate of an extended entry; an
		/// empty entry is skipped and only logged.
		/// </summary>
		private ObjectList ExtractCertificates(TbsCertificate3 signedData){
			ObjectList list = new ObjectList();
			for (int i = 0; i < signedData.optionalFieldZero.ChildCount(); i++)
			{
				CertificateChoice choice = (CertificateChoice)signedData.optionalFieldZero.GetChild(i);
				if (choice.Certificate != null)
				{
					list.Add(new Certificate2(choice.Certificate.GetEncoded()));
				}
				else if (choice.Extended != null)
				{
					list.Add(new Certificate2(choice.Extended.Info.Certificate.GetEncoded()));
				}
				else if (this.logger != null)
				{
					this.logger.LogEntry(10196, "Signed content contained an empty certificate.");
				}
			}
			return list;
		}

		/// <summary>
		/// Returns the first candidate whose normalised issuer and serial match, or whose subject
		/// key identifier equals a non-empty keyId, and null for a null or empty list. With
		/// allowStoreLookup, an entry with loaded subject "*" is asked to select by issuer and
		/// serial. If that selection throws, the error goes into error[0] and the method returns
		/// null.
		/// </summary>
		private Certificate2 FindCertificate(string issuer, string serial, byte[] keyId, ObjectList candidates, bool allowStoreLookup, IDataStream stream, EngineException[] error){
			if (candidates == null || candidates.Count == 0)
			{
				return null;
			}
			Certificate2 result = null;
			issuer = CertificateHelper.NormalizeDn(issuer);
			for (int i = 0; i < candidates.Count; i++)
			{
				Certificate2 certificate = (Certificate2)candidates[i];
				if (stream != null && stream.GetPosition() >= 2 && stream.IsComplete())
				{
					TextBuilder builder = new TextBuilder();
					builder.AppendFormat("SignerCert issuer: %s, serialNumber: %s\r\n", new object[] { CertificateHelper.NormalizeDn(certificate.GetIssuerDn()), certificate.GetSerialNumber() });
					builder.AppendFormat("SignerInfo issuer: %s, serialNumber: %s", new object[] { CertificateHelper.NormalizeDn(issuer), serial });
					Log(stream, 2, "VERIFY", builder.GetText());
				}
				string text = certificate.GetSerialNumber();
				// An odd-length hex serial gets a leading zero so FromHex sees whole bytes, for
				// example "ABC" becomes "0ABC".
				text = ((text.Length % 2 == 1) ? ("0" + text) : text);
				if (certificate != null && ((CertificateHelper.NormalizeDn(certificate.GetIssuerDn()).Equals(issuer) && CertificateHelper.BigIntegersEqual(StringHelper.FromHex(serial), StringHelper.FromHex(text))) || (keyId != null && keyId.Length != 0 && BytesEqual(certificate.GetSubjectKeyIdentifier(), keyId))))
				{
					result = certificate;
					break;
				}
			}
			if (allowStoreLookup && result == null)
			{
				for (int j = 0; j < candidates.Count; j++)
				{
					Certificate2 storeCertificate = (Certificate2)candidates[j];
					if (storeCertificate != null && storeCertificate.GetLoadedSubject().Equals("*"))
					{
						try
						{
							storeCertificate.SelectCertificate(issuer, serial);
						}
						catch (Exception)
						{
							error[0] = new EncryptionException(10201, "The certificate was not found in the specified store. The expected certificate's serial number is: " + serial + ".");
							return null;
						}
						result = storeCertificate;
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Splits the attribute content into consecutive elements whose tag has bit 0x10 set and
		/// reads the leading OID of each. The OID names are joined with commas, a duplicate is
		/// listed once, and parsing stops at the first element that does not fit.
		/// </summary>
		private static string ParseSmimeCapabilities(byte[] data){
			ObjectList list = new ObjectList();
			while (data.Length != 0)
			{
				BerCodec codec = new BerCodec(data);
				codec.ReadHeader();
				if ((codec.GetTag() & 0x10) != 16 || codec.GetPosition() + codec.GetContentLength() > data.Length)
				{
					break;
				}
				byte[] array = new byte[codec.GetPosition() + codec.GetContentLength()];
				byte[] array2 = new byte[data.Length - array.Length];
				ArrayUtil.Copy(data, 0, array, 0, array.Length);
				ArrayUtil.Copy(data, array.Length, array2, 0, array2.Length);
				data = array2;
				codec = new BerCodec(array);
				codec.IsolateContent();
				string text = CertificateHelper.GetOidName(codec.ReadOid());
				bool flag = false;
				for (int i = 0; i < list.Count; i++)
				{
					if (list[i].Equals(text))
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					list.Add(text);
				}
			}
			string text2 = "";
			for (int j = 0; j < list.Count; j++)
			{
				if (j == 0)
				{
					text2 += list[j];
				}
				else
				{
					text2 = text2 + "," + list[j];
				}
			}
			return text2;
		}

		/// <summary>
		/// Collects content from contentInfo in the 64 KiB contentBuffer. When the new bytes would
		/// fill it, buffered plus new bytes are hashed and forwarded as one non-final block: 65000
		/// buffered plus 600 gives one 65600-byte block. Finish sends the rest with the final flag.
		/// </summary>
		public void WriteStreamBytes(byte[] data, int offset, int count){
			if (this.bufferedLength + count >= this.contentBuffer.Length)
			{
				byte[] array = new byte[this.bufferedLength + count];
				ArrayUtil.Copy(this.contentBuffer, 0, array, 0, this.bufferedLength);
				ArrayUtil.Copy(data, offset, array, this.bufferedLength, count);
				this.UpdateDigests(array, 0, array.Length);
				if (this.trace != null && this.trace.GetPosition() >= 3)
				{
					Log(this.trace, 3, "VERIFY", "Encapsulated content : " + StringHelper.ToHex(array));
				}
				this.sink.EncodeStreamBlock(array, 0, array.Length, false);
				this.bufferedLength = 0;
			}
			else
			{
				ArrayUtil.Copy(data, offset, this.contentBuffer, this.bufferedLength, count);
				this.bufferedLength += count;
			}
		}

		/// <summary>
		/// Scans Content-Type headers for the micalg and boundary parameters after the first ';'.
		/// The first non-empty value of each wins, and the scan stops once both are set.
		/// "multipart/signed; micalg=sha-256; boundary=xyz" gives "sha-256" and "xyz".
		/// </summary>
		private void ParseContentType(string headers, string[] micalg, string[] boundaryValue){
			micalg[0] = (boundaryValue[0] = "");
			ObjectList list = new ObjectList();
			HeaderList.ParseInto(list, headers);
			for (int i = 0; i < list.Count; i++)
			{
				TextPair header = (TextPair)list[i];
				if (!header.MatchesName("Content-Type") || (micalg[0].Length > 0 && boundaryValue[0].Length > 0))
				{
					continue;
				}
				string text = header.GetValue();
				int num = text.IndexOf(';');
				if (num > 0)
				{
					ObjectList parameters = NameValuePair.Parse(StringHelper.Substring(text, num + 1).Trim());
					if (micalg[0].Length <= 0)
					{
						micalg[0] = NameValuePair.GetValueByName(parameters, "micalg");
					}
					if (boundaryValue[0].Length <= 0)
					{
						boundaryValue[0] = NameValuePair.GetValueByName(parameters, "boundary");
					}
				}
				if (micalg[0].Length > 0 && boundaryValue[0].Length > 0)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Two nulls count as equal, one null as unequal; otherwise lengths and then bytes are
		/// compared.
		/// </summary>
		public static bool BytesEqual(byte[] first, byte[] second){
			if (first == null && second == null)
			{
				return true;
			}
			if (first == null || second == null)
			{
				return false;
			}
			if (first.Length != second.Length)
			{
				return false;
			}
			for (int i = 0; i < first.Length; i++)
			{
				if (first[i] != second[i])
				{
					return false;
				}
			}
			return true;
		}

		private static byte[] HashAttributes(byte[] data, string digestOid){
			string hashName = ObjectIdentifiers.HashNameFromOid(digestOid);
			return CryptoProvider.ComputeHash(hashName, data);
		}

		/// <summary>
		/// Looks at up to the first 5000 bytes. Any byte outside the ASCII range '+' (43) to 'z'
		/// (122), other than space, tab, CR or LF, marks the data as binary and a copy is returned.
		/// Otherwise the data is decoded as Base64.
		/// </summary>
		private static byte[] DecodeSignature(byte[] data){
			int num = 5000;
			if (data.Length < 5000)
			{
				num = data.Length;
			}
			for (int i = 0; i < num; i++)
			{
				if ((data[i] < 43 && data[i] != 32 && data[i] != 13 && data[i] != 10 && data[i] != 9) || data[i] > 122)
				{
					return StringHelper.CopyBytes(data);
				}
			}
			return StringHelper.DecodeBase64(data);
		}

		private void UpdateDigests(byte[] data){
			this.UpdateDigests(data, 0, data.Length);
		}

		/// <summary>
		/// Feeds the same bytes to every hash that exists, so each one sees the identical stream;
		/// any failure becomes EngineException 10220.
		/// </summary>
		private void UpdateDigests(byte[] data, int offset, int count){
			try
			{
				if (this.md5Hash != null)
				{
					this.md5Hash.TransformBlock(data, offset, count, data, 0);
				}
				if (this.sha1Hash != null)
				{
					this.sha1Hash.TransformBlock(data, offset, count, data, 0);
				}
				if (this.sha256Hash != null)
				{
					this.sha256Hash.TransformBlock(data, offset, count, data, 0);
				}
				if (this.sha384Hash != null)
				{
					this.sha384Hash.TransformBlock(data, offset, count, data, 0);
				}
				if (this.sha512Hash != null)
				{
					this.sha512Hash.TransformBlock(data, offset, count, data, 0);
				}
				if (this.sha224Hash != null)
				{
					this.sha224Hash.TransformBlock(data, offset, count, data, 0);
				}
			}
			catch (Exception)
			{
				throw new EngineException(10220, "Unable to calculate message digest.");
			}
		}

		/// <summary>
		/// Closes the hash with an empty final block and reads its value; a hash that was never
		/// created gives null.
		/// </summary>
		private byte[] FinishDigest(HashAlgorithm hash){
			if (hash == null)
			{
				return null;
			}
			try
			{
				byte[] array = new byte[0];
				hash.TransformFinalBlock(array, 0, 0);
			}
			catch (Exception)
			{
				throw new EngineException(10220, "Unable to calculate message digest.");
			}
			return CryptoHelpers.GetHashValue(hash);
		}

		/// <summary>
		/// Converts LF to CrLf first, then turns CR CR LF back into CrLf, so a line already ending
		/// in CR LF is not doubled: "a\r\nb\nc" becomes "a\r\nb\r\nc".
		/// </summary>
		private static byte[] NormalizeLineBreaks(byte[] data){
			if (data == null || data.Length == 0)
			{
				return data;
			}
			ByteBuffer2 lineBuffer = new ByteBuffer2();
			lineBuffer.Append(data);
			lineBuffer.Replace(PdfConstants.LineFeed, PdfConstants.CrLf);
			byte[] doubled = new byte[3]
			{
				13,
				13,
				10
			};
			lineBuffer.Replace(doubled, PdfConstants.CrLf);
			return lineBuffer.ToArray();
		}

		/// <summary>
		/// Writes only when the stream exists, its GetPosition value reaches the level and
		/// IsComplete is true.
		/// </summary>
		private static void Log(IDataStream stream, int level, string category, string message){
			if (stream != null && stream.GetPosition() >= level && stream.IsComplete())
			{
				stream.SetBlockName(level, message, category);
			}
		}
	}
}
