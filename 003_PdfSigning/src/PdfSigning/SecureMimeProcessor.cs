/*
 * Unwraps a layered secure-MIME message as a push pipeline. Input bytes pass through an optional
 * enveloped-data decryptor and then WriteBytes, which may start a decompressor. WriteChunk may
 * then start a signature verifier, Append may start a decompressor nested inside the signature,
 * and ReadChunk hashes, transfer-decodes and writes to the output stream. Each layer is detected
 * from _currentHeaders, which ExtractHeaders refills from the bytes of the layer below, and one
 * "headers found" flag per layer records progress. Data enters through ProcessHeadersAndContent (a
 * whole stream) or repeated ProcessBuffer calls; both finish the layers in nesting order and copy
 * results into fields read by the getters. Most settings are read only when a sub-processor is
 * created, so set them before data arrives.
 */
using System;
using App.Core;

namespace PdfSigning
{
	/// <summary>
	/// Passes itself to every decryptor, decompressor and verifier it creates, so one instance
	/// holds the state of the whole message; nothing here resets the layer flags or sub-processors,
	/// so an instance handles one message.
	/// </summary>
	internal class SecureMimeProcessor : ExpectSession, IAsyncStreamOps
	{
		/// <summary>
		/// Defaults to no auto-detection and no requirement for either encryption or a signature.
		/// </summary>
		internal SecureMimeProcessor(ITextEvents asecur, object hostObj, ByteStream fos) : this(asecur, hostObj, fos, false, false, false)
		{
		}

		internal SecureMimeProcessor(ITextEvents asecur, object hostObj, ByteStream fos, bool bestEffort) : this(asecur, hostObj, fos, bestEffort, false, false)
		{
		}

		/// <summary>
		/// bestEffort turns on header sniffing for enveloped and signed layers; pathArg makes
		/// unencrypted input fail with code 773 and reqSignature makes unsigned content fail with
		/// the same code. fos is the final output stream unless ReadChunk later wraps it in an
		/// AttachmentWriter.
		/// </summary>
		internal SecureMimeProcessor(ITextEvents asecur, object hostObj, ByteStream fos, bool bestEffort, bool pathArg, bool reqSignature) : base(hostObj)
		{
			this._events = asecur;
			this._outputStream = fos;
			this._autoDetect = bestEffort;
			this._requireEncryption = pathArg;
			this._requireSignature = reqSignature;
		}

		public string GetRequiredSignatureAlgorithms()
		{
			return this._requiredSignatureAlgorithms;
		}

		/// <summary>
		/// Comma-separated list checked by CheckRequiredSignatureAlgorithms after the verifier
		/// finishes; an empty value skips the check.
		/// </summary>
		public void SetRequiredSignatureAlgorithms(string value)
		{
			this._requiredSignatureAlgorithms = value;
		}

		public bool GetPreserveContent()
		{
			return this._preserveContent;
		}

		public void SetPreserveContent(bool value)
		{
			this._preserveContent = value;
		}

		/// <summary>
		/// Exactly one of this pair carries the digest: this one when a hash algorithm code was
		/// set, GetDigestWhenUnhashed when none was, and the other returns an empty array.
		/// </summary>
		public byte[] GetDigestWhenHashed()
		{
			if (this._hashAlgorithmCode == 0)
			{
				return new byte[0];
			}
			// The stored digest bytes are passed through StringUtil.ToHexBytes before being
			// returned.
			return StringUtil.ToHexBytes(this._digest, false);
		}

		public byte[] GetDigestWhenUnhashed()
		{
			if (this._hashAlgorithmCode != 0)
			{
				return new byte[0];
			}
			return StringUtil.ToHexBytes(this._digest, false);
		}

		/// <summary>
		/// Codes read by InitializeDigest: 1 sha1, 2 md5 (skipped in FIPS mode), 3 sha-224, 4
		/// sha-256, 5 sha-384, 6 sha-512. A code of 0 turns off the local digest in ReadChunk.
		/// </summary>
		public void SetHashAlgorithmCode(int value)
		{
			this._hashAlgorithmCode = value;
		}

		/// <summary>
		/// The certificate is always stored for a decryptor created later. If a decryptor already
		/// exists it is also added there, but only when it has a private key; otherwise
		/// PdfException 10222 is thrown after the field has already changed. Null is stored without
		/// touching the decryptor.
		/// </summary>
		public void SetRecipientCertificate(Certificate2 certificate)
		{
			this._recipientCertificate = certificate;
			if (this._decryptor != null && certificate != null)
			{
				if (!certificate.HasPrivateKey())
				{
					throw new PdfException(10222, "No digital id was specified.");
				}
				this._decryptor.AddRecipientCertificate(certificate);
			}
		}

		/// <summary>
		/// Added as an extra recipient when a decryptor is created; a later call does not reach a
		/// decryptor that already exists.
		/// </summary>
		public void SetRolloverCertificate(Certificate2 certificate)
		{
			this._rolloverCertificate = certificate;
		}

		public string GetCompressedHeaders()
		{
			return this._compressedHeaders;
		}

		/// <summary>
		/// The output getters answer only when the output stream is an AttachmentWriter, either
		/// passed to the constructor or created by ReadChunk when SetNeedsOutputStream was on;
		/// otherwise they return null or an empty string.
		/// </summary>
		public byte[] GetOutputBytes()
		{
			if (this._outputStream is AttachmentWriter)
			{
				return ((AttachmentWriter)this._outputStream).GetDecodedBytes();
			}
			return null;
		}

		public string GetOutputFileName()
		{
			if (this._outputStream is AttachmentWriter)
			{
				return ((AttachmentWriter)this._outputStream).GetFileName();
			}
			return "";
		}

		public string GetOutputText()
		{
			// Returns the attachment's content type.
			if (this._outputStream is AttachmentWriter)
			{
				return ((AttachmentWriter)this._outputStream).GetContentType();
			}
			return "";
		}

		public string GetOutputSource()
		{
			if (this._outputStream is AttachmentWriter)
			{
				return ((AttachmentWriter)this._outputStream).GetSavedPath();
			}
			return "";
		}

		public void SetKeepOutput(bool value)
		{
			this._keepOutput = value;
		}

		public void SetOutputFileName(string value)
		{
			this._outputFileName = value;
		}

		public void SetLogger(IFileWriter logger)
		{
			this._logger = logger;
		}

		public void SetIsEncrypted(bool value)
		{
			this._isEncrypted = value;
		}

		public void SetCompressedWithoutHeaders(bool value)
		{
			this._compressedWithoutHeaders = value;
		}

		public void SetStrictVerification(bool value)
		{
			this._strictVerification = value;
		}

		public void SetRequireSignerMatch(bool value)
		{
			this._requireSignerMatch = value;
		}

		public string GetEncryptionHeaders()
		{
			return this._encryptionHeaders;
		}

		public string GetDecryptedAlgorithmOid()
		{
			return this._decryptedAlgorithmOid;
		}

		/// <summary>
		/// Combines the OID and key size captured when the decryptor finished. Before any
		/// decryption both are empty or 0, so the result is an empty string.
		/// </summary>
		public string GetDecryptedAlgorithmName()
		{
			return SecureMimeProcessor.ResolveCipherName(this._decryptedAlgorithmOid, this._cipherKeySize);
		}

		/// <summary>
		/// RC2 uses one OID for every key size, so the size picks the name: OID 1.2.840.113549.3.2
		/// with 64 gives RC2CBC64, while a size other than 40, 64 or 128 falls through. The AES
		/// OIDs carry their size, so keySize is ignored for them. An unknown OID is returned
		/// upper-cased, which leaves dotted digits unchanged.
		/// </summary>
		public static string ResolveCipherName(string oid, int keySize)
		{
			// Calling ToUpper on a null oid throws, so callers pass a string; the field default is
			// empty.
			oid = oid.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
			if (oid.Equals("1.2.840.113549.3.2") && keySize == 40)
			{
				return "RC2CBC40";
			}
			if (oid.Equals("1.2.840.113549.3.2") && keySize == 64)
			{
				return "RC2CBC64";
			}
			if (oid.Equals("1.2.840.113549.3.2") && keySize == 128)
			{
				return "RC2CBC128";
			}
			if (oid.Equals("2.16.840.1.101.3.4.1.2"))
			{
				return "AESCBC128";
			}
			if (oid.Equals("2.16.840.1.101.3.4.1.22"))
			{
				return "AESCBC192";
			}
			if (oid.Equals("2.16.840.1.101.3.4.1.42"))
			{
				return "AESCBC256";
			}
			if (oid.Equals("1.2.840.113549.3.7"))
			{
				return "3DES";
			}
			if (oid.Equals("1.3.14.3.2.7"))
			{
				return "DES";
			}
			return oid;
		}

		public string GetCipherStatus()
		{
			return this._cipherStatus;
		}

		public string GetCurrentHeaders()
		{
			return this._currentHeaders;
		}

		public void SetNormalizeLineEndings(bool value)
		{
			this._normalizeLineEndings = value;
		}

		public void SetNeedsOutputStream(bool value)
		{
			this._needsOutputStream = value;
		}

		public void SetRecipientCertName(string value)
		{
			this._recipientCertName = value;
		}

		public void SetRecipientCertFilePath(string value)
		{
			this._recipientCertFilePath = value;
		}

		public string GetSignedContentHeaders()
		{
			return this._signedContentHeaders;
		}

		public string GetSignerIdentity()
		{
			return this._signerIdentity;
		}

		public void SetIsSigned(bool value)
		{
			this._isSigned = value;
		}

		public Certificate2 GetSignerCertificate()
		{
			// Null until a signed layer has been detected and a verifier created.
			if (this._verifier == null)
			{
				return null;
			}
			return this._verifier.GetSignerCertificate();
		}

		public void SetCertificateList(ObjectList certificates)
		{
			// Forwarded to a verifier that already exists; otherwise it is passed to the
			// verifier's constructor when WriteChunk creates one.
			this._certificateList = certificates;
			if (this._verifier != null)
			{
				this._verifier.SetSignerCerts(certificates);
			}
		}

		/// <summary>
		/// Appends to the list, creating it on first use, and re-applies it so that a verifier that
		/// already exists also sees the new certificate.
		/// </summary>
		public void AddCertificate(Certificate2 certificate)
		{
			if (this._certificateList == null)
			{
				this._certificateList = new ObjectList();
			}
			this._certificateList.Add(certificate);
			this.SetCertificateList(this._certificateList);
		}

		/// <summary>
		/// Returns the certificates the verifier found in the message, not the list given to
		/// SetCertificateList; null before a verifier exists.
		/// </summary>
		public ObjectList GetCertificateList()
		{
			if (this._verifier == null)
			{
				return null;
			}
			return this._verifier.GetMessageCerts();
		}

		public string GetSignatureAlgorithm()
		{
			return this._signatureAlgorithm;
		}

		public string GetSignatureHashName()
		{
			return this._signatureHashName;
		}

		public string GetSignerThumbprint()
		{
			return this._signerThumbprint;
		}

		public ObjectList GetSignerCertificates()
		{
			return this._signerCertificates;
		}

		public bool GetValidateChain()
		{
			return this._validateChain;
		}

		public void SetValidateChain(bool value)
		{
			this._validateChain = value;
		}

		public void SetIgnoreExpiry(bool value)
		{
			this._ignoreExpiry = value;
		}

		public void SetIgnoreRevocation(bool value)
		{
			this._ignoreRevocation = value;
		}

		public int GetLineLimit()
		{
			return this._lineLimit;
		}

		/// <summary>
		/// Passed to AttachmentWriter when ReadChunk creates it.
		/// </summary>
		public void SetLineLimit(int value)
		{
			this._lineLimit = value;
		}

		public void SetStrictCertChecks(bool value)
		{
			this._strictCertChecks = value;
		}

		public bool GetDecryptionSucceeded()
		{
			return this._decryptionSucceeded;
		}

		/// <summary>
		/// Handed to the verifier through SetDetachedSource when the verifier is created.
		/// </summary>
		public void SetVerifyOutputStream(ByteStream stream)
		{
			this._verifyOutputStream = stream;
		}

		/// <summary>
		/// When on, input whose headers contain a chunked transfer-encoding line is read through
		/// LengthPrefixedStream.
		/// </summary>
		public void SetDechunkHeaders(bool value)
		{
			this._dechunkHeaders = value;
		}

		/// <summary>
		/// When off, ReadChunk never starts the Base64 or quoted-printable decoder.
		/// </summary>
		public void SetAutoDecodeEncodings(bool value)
		{
			this._autoDecodeEncodings = value;
		}

		public void SetAutoFlush(bool value)
		{
			this._autoFlush = value;
		}

		/// <summary>
		/// Push-style entry point: call with endOfData false for each chunk and once with endOfData
		/// true to finish. On the final call the data arguments are not read; only the finishing
		/// steps run. This path never inspects outer headers itself, so encryption must be
		/// signalled through SetIsEncrypted, and the decryptor is created on the first chunk.
		/// </summary>
		public void ProcessBuffer(byte[] data, int offset, int count, bool endOfData)
		{
			if (!endOfData)
			{
				if (this._isEncrypted)
				{
					if (this._decryptor == null)
					{
						// Created on the first encrypted chunk only; later chunks reuse the same
						// decryptor.
						this._decryptor = new EnvelopedDecryptor(this._events, this, this._recipientCertificate, this._recipientCertName, this._recipientCertFilePath);
						this._decryptor.SetRequireMatch(this._strictCertChecks);
						this._decryptor.SetLogCipherDetails(this._ignoreExpiry);
						this._decryptor.SetLogger(this._logger);
						if (this._rolloverCertificate != null)
						{
							this._decryptor.AddRecipientCertificate(this._rolloverCertificate);
						}
						// Written to the .input log stream only when the logger is active; each
						// certificate line shows Null when that certificate was not set.
						this.LogText(".input", "==Decryptor==\r\n   Cert         : " + ((this._recipientCertificate == null) ? "Null" : (string.Concat(new string[]
						{
							"Issuer(",
							this._recipientCertificate.GetIssuerIdentifier(),
							") SeriNum(",
							this._recipientCertificate.GetSignatureAlgorithmName(),
							") Subject(",
							this._recipientCertificate.GetSubjectIdentifier(),
							")"
						}))) + "\r\n   RecipientCert: " + this._recipientCertName + "\r\n   RecipCertFile: " + this._recipientCertFilePath + "\r\n   RolloverCert : " + ((this._rolloverCertificate == null) ? "Null" : (string.Concat(new string[]
						{
							"Issuer(",
							this._rolloverCertificate.GetIssuerIdentifier(),
							") SeriNum(",
							this._rolloverCertificate.GetSignatureAlgorithmName(),
							") Subject(",
							this._rolloverCertificate.GetSubjectIdentifier(),
							")"
						}))));
						// Cleared so the decrypted content's own headers, parsed later by
						// ExtractHeaders, become current; InitializeDigest restarts the hash for
						// that layer.
						this._currentHeaders = "";
						this.InitializeDigest();
					}
					this._decryptor.ProcessInput(data, offset, count);
				}
				else
				{
					// Plain input is rejected with code 773 when encryption is required; otherwise
					// it goes straight into the layer pipeline.
					if (this._requireEncryption)
					{
						string message = "Encryption was expected, and an unencrypted message was received.";
						throw new PdfException(773, message);
					}
					this.WriteBytes(data, offset, count, false);
				}
			}
			// Finish order follows nesting: decryptor, a decompressor outside the signature, the
			// verifier, then a decompressor inside the signature, so each layer is finished before
			// the layer it feeds.
			if (endOfData)
			{
				if (this._decryptor != null)
				{
					this.LogText(".debug", "\r\n===Start decryptor.finish()===\r\n");
					this._decryptor.Finish();
					this.LogText(".debug", "\r\n===End decryptor.finish()===\r\n");
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decrypting");
					// These fields back GetDecryptedAlgorithmOid, GetCipherStatus,
					// GetDecryptionSucceeded and, together with _cipherKeySize,
					// GetDecryptedAlgorithmName.
					this._decryptedAlgorithmOid = this._decryptor.GetInnerContentType();
					this._cipherStatus = this._decryptor.GetContentFileName();
					this._decryptionSucceeded = this._decryptor.GetTolerateBadPadding();
					this._cipherKeySize = this._decryptor.GetMatchedRecipientIndex();
				}
				if (!this._compressedAfterVerify && this._decompressor != null)
				{
					this._decompressor.Finish();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decompressing");
				}
				if (this._verifier != null)
				{
					this._verifier.Finish();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished verifying");
					// The verifier's results are copied here; _digest then holds the verifier's
					// content hash, which is why FinishDigest below runs only for unsigned
					// content.
					this._signatureAlgorithm = this._verifier.GetHashAlgorithm();
					this._signerCertificates = this._verifier.GetVerifiedCerts();
					this._digest = this._verifier.GetContentHash();
					this._signerIdentity = this._verifier.GetCapabilities();
					this._signatureHashName = this._verifier.GetSignatureAlgorithm();
					this._signerThumbprint = this._verifier.GetSigningTime();
					// An empty required list skips the algorithm check; otherwise a mismatch
					// throws code 10194.
					if (!StringUtil.IsNullOrEmpty(this._requiredSignatureAlgorithms))
					{
						this.CheckRequiredSignatureAlgorithms();
					}
				}
				if (this._compressedAfterVerify && this._decompressor != null)
				{
					this._decompressor.Finish();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decompressing");
				}
				// For unsigned content the digest comes from this class's own hash engine, fed in
				// ReadChunk.
				if (!this._isSigned)
				{
					this.FinishDigest();
				}
				// The sync path hands WaitTimeoutAsync to AsyncResultHelper.Post rather than
				// awaiting it.
				AsyncResultHelper.Post(this.WaitTimeoutAsync());
				if (this._outputStream != null)
				{
					try
					{
						this._outputStream.Flush();
					}
					catch (System.IO.IOException ex)
					{
						// A failed flush becomes PdfException with ErrorAuthenticationFailed, the
						// same conversion used for every output write in this class.
						throw new PdfException(ErrorAuthenticationFailed, "Error writing data (" + PdfException.DescribeException(ex, true) + ").");
					}
				}
			}
		}

		/// <summary>
		/// Async twin of ProcessBuffer with the same steps. The decryptor still receives input
		/// synchronously, while plain writes, the finish calls, the timeout wait and the flush are
		/// awaited.
		/// </summary>
		public async System.Threading.Tasks.Task ProcessBufferAsync(byte[] data, int offset, int count, bool endOfData)
		{
			if (!endOfData)
			{
				if (this._isEncrypted)
				{
					if (this._decryptor == null)
					{
						this._decryptor = new EnvelopedDecryptor(this._events, this, this._recipientCertificate, this._recipientCertName, this._recipientCertFilePath);
						this._decryptor.SetRequireMatch(this._strictCertChecks);
						this._decryptor.SetLogCipherDetails(this._ignoreExpiry);
						this._decryptor.SetLogger(this._logger);
						if (this._rolloverCertificate != null)
						{
							this._decryptor.AddRecipientCertificate(this._rolloverCertificate);
						}
						this.LogText(".input", "==Decryptor==\r\n   Cert         : " + ((this._recipientCertificate == null) ? "Null" : (string.Concat(new string[]
						{
							"Issuer(",
							this._recipientCertificate.GetIssuerIdentifier(),
							") SeriNum(",
							this._recipientCertificate.GetSignatureAlgorithmName(),
							") Subject(",
							this._recipientCertificate.GetSubjectIdentifier(),
							")"
						}))) + "\r\n   RecipientCert: " + this._recipientCertName + "\r\n   RecipCertFile: " + this._recipientCertFilePath + "\r\n   RolloverCert : " + ((this._rolloverCertificate == null) ? "Null" : (string.Concat(new string[]
						{
							"Issuer(",
							this._rolloverCertificate.GetIssuerIdentifier(),
							") SeriNum(",
							this._rolloverCertificate.GetSignatureAlgorithmName(),
							") Subject(",
							this._rolloverCertificate.GetSubjectIdentifier(),
							")"
						}))));
						this._currentHeaders = "";
						this.InitializeDigest();
					}
					this._decryptor.ProcessInput(data, offset, count);
				}
				else
				{
					if (this._requireEncryption)
					{
						string message = "Encryption was expected, and an unencrypted message was received.";
						throw new PdfException(773, message);
					}
					await this.WriteBytesAsync(data, offset, count, endOfData);
				}
			}
			if (endOfData)
			{
				if (this._decryptor != null)
				{
					this.LogText(".debug", "\r\n===Start decryptor.finish()===\r\n");
					await this._decryptor.FinishAsync();
					this.LogText(".debug", "\r\n===End decryptor.finish()===\r\n");
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decrypting");
					this._decryptedAlgorithmOid = this._decryptor.GetInnerContentType();
					this._cipherStatus = this._decryptor.GetContentFileName();
					this._decryptionSucceeded = this._decryptor.GetTolerateBadPadding();
					this._cipherKeySize = this._decryptor.GetMatchedRecipientIndex();
				}
				if (!this._compressedAfterVerify && this._decompressor != null)
				{
					await this._decompressor.FinishAsync();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decompressing");
				}
				if (this._verifier != null)
				{
					await this._verifier.FinishAsync();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished verifying");
					this._signatureAlgorithm = this._verifier.GetHashAlgorithm();
					this._signerCertificates = this._verifier.GetVerifiedCerts();
					this._digest = this._verifier.GetContentHash();
					this._signerIdentity = this._verifier.GetCapabilities();
					this._signatureHashName = this._verifier.GetSignatureAlgorithm();
					this._signerThumbprint = this._verifier.GetSigningTime();
					if (!StringUtil.IsNullOrEmpty(this._requiredSignatureAlgorithms))
					{
						this.CheckRequiredSignatureAlgorithms();
					}
				}
				if (this._compressedAfterVerify && this._decompressor != null)
				{
					await this._decompressor.FinishAsync();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decompressing");
				}
				if (!this._isSigned)
				{
					this.FinishDigest();
				}
				await this.WaitTimeoutAsync();
				if (this._outputStream != null)
				{
					try
					{
						await this._outputStream.FlushAsync();
					}
					catch (System.IO.IOException ex)
					{
						throw new PdfException(ErrorAuthenticationFailed, "Error writing data (" + PdfException.DescribeException(ex, true) + ").");
					}
				}
			}
		}

		/// <summary>
		/// Pull-style entry point: takes the outer headers, reads the whole body from fos in blocks
		/// of 262144 bytes (256 KiB), then finishes every layer. Encryption comes from
		/// SetIsEncrypted or, with auto-detection, from headers containing both
		/// application/pkcs7-mime and enveloped-data.
		/// </summary>
		public void ProcessHeadersAndContent(string headers, ByteStream fos)
		{
			// Kept unchanged for AttachmentWriter, while _currentHeaders is replaced as each layer
			// is unwrapped.
			this._originalHeaders = headers;
			// The lower-cased match needs CRLF both before and after the transfer-encoding line,
			// so that header cannot be the first line of the block.
			if (this._dechunkHeaders && this._originalHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("\r\ntransfer-encoding: chunked\r\n"))
			{
				fos = new LengthPrefixedStream(fos);
			}
			this._currentHeaders = headers;
			this.LogText(".input", "==Headers==\r\n" + headers);
			// _isEncrypted is set inside this branch so that later stages and MarkHeadersFound
			// treat the next header block as the decrypted one.
			if (this._isEncrypted || (this._autoDetect && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("enveloped-data", StringComparison.Ordinal) != -1))
			{
				SecureMimeProcessor.LogMessage(this._logger, 1, "Beginning decryption");
				// The outer headers are saved for GetEncryptionHeaders before _currentHeaders is
				// cleared for the inner layer.
				this._encryptionHeaders = this._currentHeaders;
				this._isEncrypted = true;
				this._decryptor = new EnvelopedDecryptor(this._events, this, this._recipientCertificate, this._recipientCertName, this._recipientCertFilePath);
				this._decryptor.SetRequireMatch(this._strictCertChecks);
				this._decryptor.SetLogCipherDetails(this._ignoreExpiry);
				this._decryptor.SetLogger(this._logger);
				if (this._rolloverCertificate != null)
				{
					this._decryptor.AddRecipientCertificate(this._rolloverCertificate);
				}
				this.LogText(".input", "==Decryptor==\r\n   Cert         : " + ((this._recipientCertificate == null) ? "Null" : (string.Concat(new string[]
				{
					"Issuer(",
					this._recipientCertificate.GetIssuerIdentifier(),
					") SeriNum(",
					this._recipientCertificate.GetSignatureAlgorithmName(),
					") Subject(",
					this._recipientCertificate.GetSubjectIdentifier(),
					")"
				}))) + "\r\n   RecipientCert: " + this._recipientCertName + "\r\n   RecipCertFile: " + this._recipientCertFilePath + "\r\n   RolloverCert : " + ((this._rolloverCertificate == null) ? "Null" : (string.Concat(new string[]
				{
					"Issuer(",
					this._rolloverCertificate.GetIssuerIdentifier(),
					") SeriNum(",
					this._rolloverCertificate.GetSignatureAlgorithmName(),
					") Subject(",
					this._rolloverCertificate.GetSubjectIdentifier(),
					")"
				}))));
				this._currentHeaders = "";
				this.InitializeDigest();
			}
			else if (this._requireEncryption)
			{
				// Reached only when the headers do not mark encryption and SetIsEncrypted was not
				// used.
				string message = "Encryption was expected, and an unencrypted message was received.";
				throw new PdfException(773, message);
			}
			this.LogText(".input", "\r\n\r\n==Input Content==\r\n");
			int read = 0;
			byte[] buffer = new byte[262144];
			try
			{
				// Read returns 0 at end of input. Each block is logged to .input and .debug before
				// it enters the decryptor or, for plain input, WriteBytes.
				while ((read = fos.Read(buffer)) > 0)
				{
					this.LogBytes(".input", buffer, 0, read);
					this.LogText(".debug", "\r\n===Read " + read.ToString() + " bytes===\r\n");
					this.LogBytes(".debug", buffer, 0, read);
					if (this._decryptor != null)
					{
						this._decryptor.ProcessInput(buffer, 0, read);
					}
					else
					{
						this.WriteBytes(buffer, 0, read, false);
					}
					// Runs after each block rather than once at the end, so it is checked while
					// the stream is still being read.
					this.ValidateTimeout(0);
				}
				// Same finishing order as ProcessBuffer: decryptor, outer decompressor, verifier,
				// inner decompressor, local digest, wait, flush.
				if (this._decryptor != null)
				{
					this.LogText(".debug", "\r\n===Start decryptor.finish()===\r\n");
					this._decryptor.Finish();
					this.LogText(".debug", "\r\n===End decryptor.finish()===\r\n");
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decrypting");
					this._decryptedAlgorithmOid = this._decryptor.GetInnerContentType();
					this._cipherStatus = this._decryptor.GetContentFileName();
					this._decryptionSucceeded = this._decryptor.GetTolerateBadPadding();
					this._cipherKeySize = this._decryptor.GetMatchedRecipientIndex();
				}
				if (!this._compressedAfterVerify && this._decompressor != null)
				{
					this._decompressor.Finish();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decompressing");
				}
				if (this._verifier != null)
				{
					this._verifier.Finish();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished verifying");
					this._signatureAlgorithm = this._verifier.GetHashAlgorithm();
					this._signerCertificates = this._verifier.GetVerifiedCerts();
					this._digest = this._verifier.GetContentHash();
					this._signerIdentity = this._verifier.GetCapabilities();
					this._signatureHashName = this._verifier.GetSignatureAlgorithm();
					this._signerThumbprint = this._verifier.GetSigningTime();
					if (!StringUtil.IsNullOrEmpty(this._requiredSignatureAlgorithms))
					{
						this.CheckRequiredSignatureAlgorithms();
					}
				}
				if (this._compressedAfterVerify && this._decompressor != null)
				{
					this._decompressor.Finish();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decompressing");
				}
				if (!this._isSigned)
				{
					this.FinishDigest();
				}
				AsyncResultHelper.Post(this.WaitTimeoutAsync());
				if (this._outputStream != null)
				{
					try
					{
						this._outputStream.Flush();
					}
					catch (System.IO.IOException ex)
					{
						throw new PdfException(ErrorAuthenticationFailed, "Error writing data (" + PdfException.DescribeException(ex, true) + ").");
					}
				}
			}
			catch (System.IO.IOException ex2)
			{
				// An IOException with an empty message is rewrapped with its full ToString text so
				// the resulting PdfException still carries a description.
				if (StringUtil.IsNullOrEmpty(ex2.Message))
				{
					throw new PdfException(ex2, ex2.ToString());
				}
				throw new PdfException(ex2);
			}
		}

		/// <summary>
		/// Async twin of ProcessHeadersAndContent. It awaits ReadAsync and WriteBytesAsync and
		/// calls YieldAndPumpAsync(0) where the sync version calls ValidateTimeout(0).
		/// </summary>
		public async System.Threading.Tasks.Task ProcessHeadersAndContentAsync(string headers, ByteStream stream)
		{
			this._originalHeaders = headers;
			if (this._dechunkHeaders && this._originalHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("\r\ntransfer-encoding: chunked\r\n"))
			{
				stream = new LengthPrefixedStream(stream);
			}
			this._currentHeaders = headers;
			this.LogText(".input", "==Headers==\r\n" + headers);
			if (this._isEncrypted || (this._autoDetect && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("enveloped-data", StringComparison.Ordinal) != -1))
			{
				SecureMimeProcessor.LogMessage(this._logger, 1, "Beginning decryption");
				this._encryptionHeaders = this._currentHeaders;
				this._isEncrypted = true;
				this._decryptor = new EnvelopedDecryptor(this._events, this, this._recipientCertificate, this._recipientCertName, this._recipientCertFilePath);
				this._decryptor.SetRequireMatch(this._strictCertChecks);
				this._decryptor.SetLogCipherDetails(this._ignoreExpiry);
				this._decryptor.SetLogger(this._logger);
				if (this._rolloverCertificate != null)
				{
					this._decryptor.AddRecipientCertificate(this._rolloverCertificate);
				}
				this.LogText(".input", "==Decryptor==\r\n   Cert         : " + ((this._recipientCertificate == null) ? "Null" : (string.Concat(new string[]
				{
					"Issuer(",
					this._recipientCertificate.GetIssuerIdentifier(),
					") SeriNum(",
					this._recipientCertificate.GetSignatureAlgorithmName(),
					") Subject(",
					this._recipientCertificate.GetSubjectIdentifier(),
					")"
				}))) + "\r\n   RecipientCert: " + this._recipientCertName + "\r\n   RecipCertFile: " + this._recipientCertFilePath + "\r\n   RolloverCert : " + ((this._rolloverCertificate == null) ? "Null" : (string.Concat(new string[]
				{
					"Issuer(",
					this._rolloverCertificate.GetIssuerIdentifier(),
					") SeriNum(",
					this._rolloverCertificate.GetSignatureAlgorithmName(),
					") Subject(",
					this._rolloverCertificate.GetSubjectIdentifier(),
					")"
				}))));
				this._currentHeaders = "";
				this.InitializeDigest();
			}
			else if (this._requireEncryption)
			{
				string message = "Encryption was expected, and an unencrypted message was received.";
				throw new PdfException(773, message);
			}
			this.LogText(".input", "\r\n\r\n==Input Content==\r\n");
			int read = 0;
			byte[] buffer = new byte[262144];
			try
			{
				while ((read = await stream.ReadAsync(buffer)) > 0)
				{
					this.LogBytes(".input", buffer, 0, read);
					this.LogText(".debug", "\r\n===Read " + read.ToString() + " bytes===\r\n");
					this.LogBytes(".debug", buffer, 0, read);
					if (this._decryptor != null)
					{
						this._decryptor.ProcessInput(buffer, 0, read);
					}
					else
					{
						await this.WriteBytesAsync(buffer, 0, read, false);
					}
					await this.YieldAndPumpAsync(0);
				}
				if (this._decryptor != null)
				{
					this.LogText(".debug", "\r\n===Start decryptor.finish()===\r\n");
					await this._decryptor.FinishAsync();
					this.LogText(".debug", "\r\n===End decryptor.finish()===\r\n");
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decrypting");
					this._decryptedAlgorithmOid = this._decryptor.GetInnerContentType();
					this._cipherStatus = this._decryptor.GetContentFileName();
					this._decryptionSucceeded = this._decryptor.GetTolerateBadPadding();
					this._cipherKeySize = this._decryptor.GetMatchedRecipientIndex();
				}
				if (!this._compressedAfterVerify && this._decompressor != null)
				{
					await this._decompressor.FinishAsync();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decompressing");
				}
				if (this._verifier != null)
				{
					await this._verifier.FinishAsync();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished verifying");
					this._signatureAlgorithm = this._verifier.GetHashAlgorithm();
					this._signerCertificates = this._verifier.GetVerifiedCerts();
					this._digest = this._verifier.GetContentHash();
					this._signerIdentity = this._verifier.GetCapabilities();
					this._signatureHashName = this._verifier.GetSignatureAlgorithm();
					this._signerThumbprint = this._verifier.GetSigningTime();
					if (!StringUtil.IsNullOrEmpty(this._requiredSignatureAlgorithms))
					{
						this.CheckRequiredSignatureAlgorithms();
					}
				}
				if (this._compressedAfterVerify && this._decompressor != null)
				{
					await this._decompressor.FinishAsync();
					SecureMimeProcessor.LogMessage(this._logger, 1, "Finished decompressing");
				}
				if (!this._isSigned)
				{
					this.FinishDigest();
				}
				await this.WaitTimeoutAsync();
				if (this._outputStream != null)
				{
					try
					{
						await this._outputStream.FlushAsync();
					}
					catch (System.IO.IOException ex)
					{
						throw new PdfException(ErrorAuthenticationFailed, "Error writing data (" + PdfException.DescribeException(ex, true) + ").");
					}
				}
			}
			catch (System.IO.IOException ex2)
			{
				if (StringUtil.IsNullOrEmpty(ex2.Message))
				{
					throw new PdfException(ex2, ex2.ToString());
				}
				throw new PdfException(ex2);
			}
		}

		/// <summary>
		/// Stage after decryption, or the first stage for plain input: collects the inner header
		/// block, decides whether an outer compression layer starts, and passes data either to the
		/// decompressor or on to WriteChunk.
		/// </summary>
		public void WriteBytes(byte[] data, int offset, int count, bool endOfData)
		{
			// A decryptor exists only for encrypted input, so these are the decrypted bytes logged
			// to .decrypt.
			if (this._decryptor != null)
			{
				this.LogBytes(".decrypt", data, offset, count);
			}
			// While the decrypted headers are incomplete, ExtractHeaders buffers the bytes and
			// returns an empty array, so the method returns and waits for more. Once they are
			// found, data is the remainder after the blank line, or the whole buffer if the block
			// did not parse as headers.
			if (this._isEncrypted && !this._decryptedHeadersFound)
			{
				data = this.ExtractHeaders(data, offset, count, endOfData);
				offset = 0;
				count = data.Length;
				if (!this._decryptedHeadersFound)
				{
					return;
				}
				if (!StringUtil.IsNullOrEmpty(this._currentHeaders))
				{
					SecureMimeProcessor.LogMessage(this._logger, 2, "FoundDecryptedHeaders: \r\n-----\r\n" + this._currentHeaders + "\r\n-----");
				}
			}
			// Starts a compression layer outside any signature when neither sub-processor exists:
			// either compressedWithoutHeaders is set and no headers were parsed, or the headers
			// contain both application/pkcs7-mime and compressed-data. Example: "Content-Type:
			// application/pkcs7-mime; smime-type=compressed-data" matches both after lower-casing.
			if (this._decompressor == null && this._verifier == null && ((this._currentHeaders.Length == 0 && this._compressedWithoutHeaders) || (this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("compressed-data", StringComparison.Ordinal) != -1)))
			{
				this._compressedHeaders = this._currentHeaders;
				this._isCompressed = true;
				// false marks this decompressor as the outer one, which decides where its bytes
				// are logged, which flag MarkHeadersFound sets, and that it is finished before the
				// verifier.
				this._compressedAfterVerify = false;
				this._decompressor = new MimeBodyDecoder(this, this._currentHeaders, this._compressedAfterVerify);
				// Cleared so the decompressed content's own headers are parsed next, in
				// WriteChunk.
				this._currentHeaders = "";
				this.InitializeDigest();
				SecureMimeProcessor.LogMessage(this._logger, 1, "Beginning decompression");
			}
			// While an outer decompressor exists, every byte goes to it and nothing passes from
			// here to WriteChunk directly.
			if (!this._compressedAfterVerify && this._decompressor != null)
			{
				this._decompressor.Write(data, offset, count);
				return;
			}
			this.WriteChunk(data, offset, count, endOfData);
		}

		/// <summary>
		/// Async twin of WriteBytes; only the hand-off to WriteChunkAsync is awaited, because the
		/// decompressor write is synchronous.
		/// </summary>
		public async System.Threading.Tasks.Task WriteBytesAsync(byte[] data, int offset, int count, bool endOfData)
		{
			if (this._decryptor != null)
			{
				this.LogBytes(".decrypt", data, offset, count);
			}
			if (this._isEncrypted && !this._decryptedHeadersFound)
			{
				data = this.ExtractHeaders(data, offset, count, endOfData);
				offset = 0;
				count = data.Length;
				if (!this._decryptedHeadersFound)
				{
					return;
				}
				if (!StringUtil.IsNullOrEmpty(this._currentHeaders))
				{
					SecureMimeProcessor.LogMessage(this._logger, 2, "FoundDecryptedHeaders: \r\n-----\r\n" + this._currentHeaders + "\r\n-----");
				}
			}
			if (this._decompressor == null && this._verifier == null && ((this._currentHeaders.Length == 0 && this._compressedWithoutHeaders) || (this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("compressed-data", StringComparison.Ordinal) != -1)))
			{
				this._compressedHeaders = this._currentHeaders;
				this._isCompressed = true;
				this._compressedAfterVerify = false;
				this._decompressor = new MimeBodyDecoder(this, this._currentHeaders, this._compressedAfterVerify);
				this._currentHeaders = "";
				this.InitializeDigest();
				SecureMimeProcessor.LogMessage(this._logger, 1, "Beginning decompression");
			}
			if (!this._compressedAfterVerify && this._decompressor != null)
			{
				this._decompressor.Write(data, offset, count);
				return;
			}
			await this.WriteChunkAsync(data, offset, count, endOfData);
		}

		/// <summary>
		/// Signature stage: parses the headers of content from an outer decompressor, then starts
		/// or feeds the verifier, or passes unsigned content to Append.
		/// </summary>
		public void WriteChunk(byte[] data, int offset, int count, bool endOfData)
		{
			if (!this._compressedAfterVerify && this._decompressor != null)
			{
				this.LogBytes(".decompress", data, offset, count);
			}
			// Same buffering rule as in WriteBytes, applied to the header block inside an outer
			// compression layer.
			if (this._isCompressed && !this._compressedAfterVerify && !this._compressedHeadersFound)
			{
				data = this.ExtractHeaders(data, offset, count, endOfData);
				offset = 0;
				count = data.Length;
				if (!this._compressedHeadersFound)
				{
					return;
				}
				if (!StringUtil.IsNullOrEmpty(this._currentHeaders))
				{
					SecureMimeProcessor.LogMessage(this._logger, 1, "FoundDecompressedHeaders: \r\n-----\r\n" + this._currentHeaders + "\r\n-----");
				}
			}
			if (this._verifier == null)
			{
				// A verifier is created when SetIsSigned was used or, with auto-detection, when
				// the headers mention multipart/signed or signed-data. Its options are copied now,
				// so later setter calls do not reach it, except SetCertificateList.
				if (this._isSigned || (this._autoDetect && (this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("multipart/signed", StringComparison.Ordinal) != -1 || this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("signed-data", StringComparison.Ordinal) != -1)))
				{
					SecureMimeProcessor.LogMessage(this._logger, 1, "Beginning verification");
					this._signedContentHeaders = this._currentHeaders;
					this._isSigned = true;
					this._verifier = new SignedDataVerifier(this._events, this, this._certificateList, this._currentHeaders, this._preserveContent);
					this._verifier.SetNormalizeLineEndings(this._validateChain);
					this._verifier.SetRequirePss(this._ignoreRevocation);
					this._verifier.SetDetachedSource(this._verifyOutputStream);
					this._verifier.SetLogger(this._logger);
					this._verifier.SetCertsOnly(this._strictVerification);
					this._verifier.SetValidateChain(this._requireSignerMatch);
					// Cleared so the signed content's own headers are parsed next, in Append.
					this._currentHeaders = "";
				}
				else if (this._requireSignature)
				{
					// Checked on every chunk that arrives here without a verifier, so unsigned
					// content fails with code 773 on its first chunk.
					string message = "A signature was expected and not provided.";
					throw new PdfException(773, message);
				}
			}
			// Once a verifier exists, every chunk from this method goes to it; this method calls
			// Append directly only for unsigned content.
			if (this._verifier != null)
			{
				this._verifier.ProcessInput(data, offset, count);
				return;
			}
			this.Append(data, offset, count, endOfData);
		}

		/// <summary>
		/// Async twin of WriteChunk; the verifier input and the hand-off to AppendAsync are
		/// awaited.
		/// </summary>
		public async System.Threading.Tasks.Task WriteChunkAsync(byte[] data, int offset, int count, bool endOfData)
		{
			if (!this._compressedAfterVerify && this._decompressor != null)
			{
				this.LogBytes(".decompress", data, offset, count);
			}
			if (this._isCompressed && !this._compressedAfterVerify && !this._compressedHeadersFound)
			{
				data = this.ExtractHeaders(data, offset, count, endOfData);
				offset = 0;
				count = data.Length;
				if (!this._compressedHeadersFound)
				{
					return;
				}
				if (!StringUtil.IsNullOrEmpty(this._currentHeaders))
				{
					SecureMimeProcessor.LogMessage(this._logger, 1, "FoundDecompressedHeaders: \r\n-----\r\n" + this._currentHeaders + "\r\n-----");
				}
			}
			if (this._verifier == null)
			{
				if (this._isSigned || (this._autoDetect && (this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("multipart/signed", StringComparison.Ordinal) != -1 || this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("signed-data", StringComparison.Ordinal) != -1)))
				{
					SecureMimeProcessor.LogMessage(this._logger, 1, "Beginning verification");
					this._signedContentHeaders = this._currentHeaders;
					this._isSigned = true;
					this._verifier = new SignedDataVerifier(this._events, this, this._certificateList, this._currentHeaders, this._preserveContent);
					this._verifier.SetNormalizeLineEndings(this._validateChain);
					this._verifier.SetRequirePss(this._ignoreRevocation);
					this._verifier.SetDetachedSource(this._verifyOutputStream);
					this._verifier.SetLogger(this._logger);
					this._verifier.SetCertsOnly(this._strictVerification);
					this._verifier.SetValidateChain(this._requireSignerMatch);
					this._currentHeaders = "";
				}
				else if (this._requireSignature)
				{
					string message = "A signature was expected and not provided.";
					throw new PdfException(773, message);
				}
			}
			if (this._verifier != null)
			{
				await this._verifier.ProcessInputAsync(data, offset, count);
				return;
			}
			await this.AppendAsync(data, offset, count, endOfData);
		}

		/// <summary>
		/// Stage after the signature layer: parses the signed content's headers, may start a
		/// decompressor nested inside the signature, and otherwise passes data to ReadChunk.
		/// </summary>
		public void Append(byte[] data, int offset, int count, bool endOfData)
		{
			if (this._verifier != null)
			{
				// A verifier exists only for signed content, so these bytes are logged to .verify.
				this.LogBytes(".verify", data, offset, count);
			}
			// For signed input, the first header block seen here belongs to the signed content;
			// buffering follows the same rule as in WriteBytes.
			if (this._isSigned && !this._verifiedHeadersFound)
			{
				data = this.ExtractHeaders(data, offset, count, endOfData);
				offset = 0;
				count = data.Length;
				if (!this._verifiedHeadersFound)
				{
					return;
				}
				if (!StringUtil.IsNullOrEmpty(this._currentHeaders))
				{
					SecureMimeProcessor.LogMessage(this._logger, 2, "FoundVerifiedHeaders: \r\n-----\r\n" + this._currentHeaders + "\r\n-----");
				}
			}
			// Only content that has passed through a verifier can start the inner decompressor,
			// and only when no decompressor exists, so at most one compression layer is unwrapped
			// per message.
			if (this._decompressor == null && this._verifier != null && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("compressed-data", StringComparison.Ordinal) != -1)
			{
				this._compressedHeaders = this._currentHeaders;
				this._isCompressed = true;
				// true marks the decompressor as nested in the signature; ReadChunk then parses
				// its headers, and the finish step runs it after the verifier.
				this._compressedAfterVerify = true;
				this._decompressor = new MimeBodyDecoder(this, this._currentHeaders, this._compressedAfterVerify);
				this._currentHeaders = "";
				this.InitializeDigest();
				SecureMimeProcessor.LogMessage(this._logger, 1, "Beginning decompression");
			}
			if (this._compressedAfterVerify && this._decompressor != null)
			{
				this._decompressor.Write(data, offset, count);
				return;
			}
			this.ReadChunk(data, offset, count, endOfData);
		}

		/// <summary>
		/// Async twin of Append; only the hand-off to ReadChunkAsync is awaited.
		/// </summary>
		public async System.Threading.Tasks.Task AppendAsync(byte[] data, int offset, int count, bool endOfData)
		{
			if (this._verifier != null)
			{
				this.LogBytes(".verify", data, offset, count);
			}
			if (this._isSigned && !this._verifiedHeadersFound)
			{
				data = this.ExtractHeaders(data, offset, count, endOfData);
				offset = 0;
				count = data.Length;
				if (!this._verifiedHeadersFound)
				{
					return;
				}
				if (!StringUtil.IsNullOrEmpty(this._currentHeaders))
				{
					SecureMimeProcessor.LogMessage(this._logger, 2, "FoundVerifiedHeaders: \r\n-----\r\n" + this._currentHeaders + "\r\n-----");
				}
			}
			if (this._decompressor == null && this._verifier != null && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("compressed-data", StringComparison.Ordinal) != -1)
			{
				this._compressedHeaders = this._currentHeaders;
				this._isCompressed = true;
				this._compressedAfterVerify = true;
				this._decompressor = new MimeBodyDecoder(this, this._currentHeaders, this._compressedAfterVerify);
				this._currentHeaders = "";
				this.InitializeDigest();
				SecureMimeProcessor.LogMessage(this._logger, 1, "Beginning decompression");
			}
			if (this._compressedAfterVerify && this._decompressor != null)
			{
				this._decompressor.Write(data, offset, count);
				return;
			}
			await this.ReadChunkAsync(data, offset, count, endOfData);
		}

		/// <summary>
		/// Final stage: parses the headers of content decompressed inside a signature, feeds the
		/// local digest, optionally decodes Base64 or quoted-printable, and writes to the output
		/// stream, creating an AttachmentWriter on first use when requested.
		/// </summary>
		public void ReadChunk(byte[] data, int offset, int count, bool endOfData)
		{
			if (this._compressedAfterVerify && this._decompressor != null)
			{
				this.LogBytes(".decompress", data, offset, count);
			}
			// Only the inner decompressor sets _compressedAfterVerify, so its output's headers are
			// parsed here; the fallback branch of MarkHeadersFound sets _compressedHeadersFound
			// for this case.
			if (this._compressedAfterVerify && !this._compressedHeadersFound)
			{
				data = this.ExtractHeaders(data, offset, count, endOfData);
				offset = 0;
				count = data.Length;
				if (!this._compressedHeadersFound)
				{
					return;
				}
			}
			// The local digest covers unsigned content only: the header text plus a blank line is
			// hashed once, then each body chunk before any transfer decoding. Example: headers
			// "Content-Type: text/plain" and body "hi" hash "Content-Type: text/plain\r\n\r\nhi".
			if (!this._isSigned && this._hashAlgorithmCode != 0)
			{
				if (!this._headersHashed)
				{
					this.UpdateDigest(StringUtil.GetBytes(this._currentHeaders + "\r\n\r\n"));
					this._headersHashed = true;
				}
				// The slice is taken out so that offset is 0 for the digest update and every step
				// below.
				data = StringUtil.SubArray(data, offset, count);
				offset = 0;
				count = data.Length;
				this.UpdateDigestRange(data, offset, count);
			}
			// The transfer-encoding check runs on the first chunk only, using the headers current
			// at that moment. Decoding is skipped when an AttachmentWriter is still to be created
			// or auto-decoding is off.
			if (this._checkBase64)
			{
				if (this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("content-transfer-encoding: base64") && !this._needsOutputStream && this._autoDecodeEncodings)
				{
					this._base64Decoder = new Base64Decoder();
					SecureMimeProcessor.LogMessage(this._logger, 2, "The encapsulated message is Base64 encoded");
				}
				this._checkBase64 = false;
			}
			if (this._base64Decoder != null)
			{
				// The decoder object persists across chunks, and its output replaces the chunk for
				// the steps below.
				data = this._base64Decoder.Decode(data, offset, count);
				offset = 0;
				count = data.Length;
			}
			if (this._checkQuotedPrintable)
			{
				if (this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("content-transfer-encoding: quoted-printable") && !this._needsOutputStream && this._autoDecodeEncodings)
				{
					this._quotedPrintableDecoder = new QuotedPrintableDecoder();
					SecureMimeProcessor.LogMessage(this._logger, 2, "The encapsulated message is quoted-printable encoded");
				}
				this._checkQuotedPrintable = false;
			}
			if (this._quotedPrintableDecoder != null)
			{
				data = this._quotedPrintableDecoder.Decode(data, offset, count);
				offset = 0;
				count = data.Length;
			}
			// Created once, wrapping the previous output stream; with a logger, a TeeStream to the
			// .dat log stream is passed too. _needsOutputStream is cleared first, so later chunks
			// reuse this writer.
			if (this._needsOutputStream)
			{
				this._needsOutputStream = false;
				ByteStream fos = (this._logger != null) ? new TeeStream(null, this._logger, ".dat") : null;
				this._outputStream = new AttachmentWriter(this._outputFileName, this._currentHeaders, this._keepOutput, fos, this._outputStream, this._events, this._originalHeaders, this._lineLimit);
				((AttachmentWriter)this._outputStream).SetKeepEncoded(this._autoFlush);
			}
			try
			{
				// Relies on an output stream from the constructor or from the block above; an
				// IOException becomes PdfException with ErrorAuthenticationFailed.
				this._outputStream.Write(data, offset, count);
			}
			catch (System.IO.IOException ex)
			{
				throw new PdfException(ErrorAuthenticationFailed, "Error writing data (" + PdfException.DescribeException(ex, true) + ").");
			}
		}

		/// <summary>
		/// Async twin of ReadChunk; only the output write is awaited.
		/// </summary>
		public async System.Threading.Tasks.Task ReadChunkAsync(byte[] data, int offset, int count, bool endOfData)
		{
			if (this._compressedAfterVerify && this._decompressor != null)
			{
				this.LogBytes(".decompress", data, offset, count);
			}
			if (this._compressedAfterVerify && !this._compressedHeadersFound)
			{
				data = this.ExtractHeaders(data, offset, count, endOfData);
				offset = 0;
				count = data.Length;
				if (!this._compressedHeadersFound)
				{
					return;
				}
			}
			if (!this._isSigned && this._hashAlgorithmCode != 0)
			{
				if (!this._headersHashed)
				{
					this.UpdateDigest(StringUtil.GetBytes(this._currentHeaders + "\r\n\r\n"));
					this._headersHashed = true;
				}
				data = StringUtil.SubArray(data, offset, count);
				offset = 0;
				count = data.Length;
				this.UpdateDigestRange(data, offset, count);
			}
			if (this._checkBase64)
			{
				if (this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("content-transfer-encoding: base64") && !this._needsOutputStream && this._autoDecodeEncodings)
				{
					this._base64Decoder = new Base64Decoder();
					SecureMimeProcessor.LogMessage(this._logger, 2, "The encapsulated message is Base64 encoded");
				}
				this._checkBase64 = false;
			}
			if (this._base64Decoder != null)
			{
				data = this._base64Decoder.Decode(data, offset, count);
				offset = 0;
				count = data.Length;
			}
			if (this._checkQuotedPrintable)
			{
				if (this._currentHeaders.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("content-transfer-encoding: quoted-printable") && !this._needsOutputStream && this._autoDecodeEncodings)
				{
					this._quotedPrintableDecoder = new QuotedPrintableDecoder();
					SecureMimeProcessor.LogMessage(this._logger, 2, "The encapsulated message is quoted-printable encoded");
				}
				this._checkQuotedPrintable = false;
			}
			if (this._quotedPrintableDecoder != null)
			{
				data = this._quotedPrintableDecoder.Decode(data, offset, count);
				offset = 0;
				count = data.Length;
			}
			if (this._needsOutputStream)
			{
				this._needsOutputStream = false;
				ByteStream fos = (this._logger != null) ? new TeeStream(null, this._logger, ".dat") : null;
				this._outputStream = new AttachmentWriter(this._outputFileName, this._currentHeaders, this._keepOutput, fos, this._outputStream, this._events, this._originalHeaders, this._lineLimit);
				((AttachmentWriter)this._outputStream).SetKeepEncoded(this._autoFlush);
			}
			try
			{
				await this._outputStream.WriteAsync(data, offset, count);
			}
			catch (System.IO.IOException ex)
			{
				throw new PdfException(ErrorAuthenticationFailed, "Error writing data (" + PdfException.DescribeException(ex, true) + ").");
			}
		}

		/// <summary>
		/// Closes the output stream rather than only flushing it; an IOException becomes
		/// PdfException with ErrorAuthenticationFailed.
		/// </summary>
		public void FlushOutputStream()
		{
			if (this._outputStream != null)
			{
				try
				{
					this._outputStream.Close();
				}
				catch (System.IO.IOException ex)
				{
					throw new PdfException(ErrorAuthenticationFailed, "Error writing data (" + PdfException.DescribeException(ex, true) + ").");
				}
			}
		}

		/// <summary>
		/// Only replaces _currentHeaders, letting a caller supply the headers that the next layer
		/// check reads.
		/// </summary>
		public void OpenFile(string headers)
		{
			this._currentHeaders = headers;
		}

		/// <summary>
		/// Creates a fresh engine on each call, so the digest restarts whenever decryption or
		/// decompression begins. Codes outside 1 to 6, and code 2 in FIPS mode, make no
		/// InitializeHash call. Any failure becomes PdfException 10220.
		/// </summary>
		private void InitializeDigest()
		{
			try
			{
				this._hashEngine = new CryptoEngine();
				if (this._hashAlgorithmCode == 2 && !SecurityProviderBase.UseFipsCompliantApi)
				{
					this._hashEngine.InitializeHash("md5");
				}
				if (this._hashAlgorithmCode == 1)
				{
					this._hashEngine.InitializeHash("sha1");
				}
				if (this._hashAlgorithmCode == 4)
				{
					this._hashEngine.InitializeHash("sha-256");
				}
				if (this._hashAlgorithmCode == 5)
				{
					this._hashEngine.InitializeHash("sha-384");
				}
				if (this._hashAlgorithmCode == 6)
				{
					this._hashEngine.InitializeHash("sha-512");
				}
				if (this._hashAlgorithmCode == 3)
				{
					this._hashEngine.InitializeHash("sha-224");
				}
			}
			catch (System.Exception ex)
			{
				throw new PdfException(10220, "Unknown crypto error: " + PdfException.GetErrorText(ex));
			}
		}

		private void UpdateDigest(byte[] data)
		{
			// Returns early while the engine reports no initialized hash, so callers need not
			// check which algorithm was chosen.
			if (this._hashEngine.IsUninitialized())
			{
				return;
			}
			try
			{
				this._hashEngine.UpdateHash(data, false);
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new PdfException(ex);
			}
		}

		/// <summary>
		/// Same guard and exception conversion as UpdateDigest, for a slice of the array.
		/// </summary>
		private void UpdateDigestRange(byte[] data, int offset, int count)
		{
			if (this._hashEngine.IsUninitialized())
			{
				return;
			}
			try
			{
				this._hashEngine.UpdateHashRange(data, offset, count, false);
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new PdfException(ex);
			}
		}

		/// <summary>
		/// Feeds an empty final block with the final flag set, then stores the result in _digest
		/// for the digest getters. It is skipped when no hash was initialized, leaving _digest as
		/// it was.
		/// </summary>
		private void FinishDigest()
		{
			if (this._hashEngine.IsUninitialized())
			{
				return;
			}
			try
			{
				this._hashEngine.UpdateHash(SecurityProviderBase.EmptyBytes, true);
				this._digest = this._hashEngine.FinishHash();
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new PdfException(ex);
			}
		}

		/// <summary>
		/// Header bytes with any high bit set are read as UTF-8 only when re-encoding yields the
		/// same bytes; otherwise they fall back to ASCII decoding. Example: C3 A9 round-trips as é,
		/// while a lone E9 byte does not and is decoded as ASCII.
		/// </summary>
		private string DecodeHeaderText(byte[] data)
		{
			bool isAscii = true;
			for (int i = 0; i < data.Length; i++)
			{
				if ((data[i] & 128) != 0)
				{
					isAscii = false;
					break;
				}
			}
			if (!isAscii)
			{
				string decoded = StringUtil.DecodeUtf8(data);
				byte[] encoded = StringUtil.EncodeUtf8(decoded);
				if (StringUtil.BytesEqual(data, encoded))
				{
					return decoded;
				}
			}
			return StringUtil.DecodeAscii(data);
		}

		/// <summary>
		/// Accumulates chunks in _headerBuffer until a blank-line separator appears and returns
		/// only the bytes after it. While still waiting it returns an empty array and leaves the
		/// layer's flag unset, so callers return early.
		/// </summary>
		private byte[] ExtractHeaders(byte[] data, int offset, int count, bool endOfData)
		{
			if (this._headerBuffer == null)
			{
				this._headerBuffer = new ByteBuffer();
			}
			this._headerBuffer.Append(data, offset, count);
			// end is the offset of the separator; end + 4 skips its four bytes.
			int end = this._headerBuffer.IndexOf(SecurityProviderBase.DoubleCrLfBytes);
			byte[] result = new byte[0];
			// end must be above 0, so a buffer that begins with the separator is not split here
			// and falls to the check below.
			if (end > 0)
			{
				// If the part before the separator does not parse as headers, the whole buffer is
				// passed on as content and _currentHeaders keeps its earlier value.
				if (SecureMimeProcessor.IsValidHeaderBlock(this._headerBuffer.GetRange(0, end), true))
				{
					this._currentHeaders = this.DecodeHeaderText(this._headerBuffer.GetRange(0, end));
					result = this._headerBuffer.GetFrom(end + 4);
				}
				else
				{
					result = this._headerBuffer.ToArray();
				}
				// Dropping the buffer and marking the layer found means later chunks for this
				// layer bypass ExtractHeaders.
				this._headerBuffer = null;
				this.MarkHeadersFound();
			}
			else if (endOfData || (this._headerBuffer.GetLength() > 4096 && !SecureMimeProcessor.IsValidHeaderBlock(this._headerBuffer.ToArray(), false)))
			{
				// Stops looking for headers at end of data, or once more than 4096 bytes are
				// buffered and the first line does not parse as a header; the buffered bytes then
				// pass through as content. Example: 5000 bytes with no blank line but a valid
				// first header line keep buffering.
				result = this._headerBuffer.ToArray();
				this._headerBuffer = null;
				this.MarkHeadersFound();
			}
			return result;
		}

		/// <summary>
		/// Sets the flag of the outermost layer still waiting for headers, in the order decrypted,
		/// outer compressed, signed; the fallback covers the compression layer inside a signature.
		/// </summary>
		private void MarkHeadersFound()
		{
			if (this._isEncrypted && !this._decryptedHeadersFound)
			{
				this._decryptedHeadersFound = true;
				return;
			}
			if (this._isCompressed && !this._compressedAfterVerify && !this._compressedHeadersFound)
			{
				this._compressedHeadersFound = true;
				return;
			}
			if (this._isSigned && !this._verifiedHeadersFound)
			{
				this._verifiedHeadersFound = true;
				return;
			}
			this._compressedHeadersFound = true;
		}

		/// <summary>
		/// With complete false only the first line, up to the first CRLF, is tested, and input with
		/// no CRLF fails. The bytes must be ASCII or round-trip UTF-8, MessageHeaders.ParseHeaders
		/// must report no error and at least one header, and every header name must avoid spaces,
		/// tabs, CR, LF, other control characters and characters 127 to 255.
		/// </summary>
		public static bool IsValidHeaderBlock(byte[] data, bool complete)
		{
			if (!complete)
			{
				int end = ByteBuffer.Find(data, SecurityProviderBase.CrLfBytes);
				if (end < 0)
				{
					return false;
				}
				data = StringUtil.SubArray(data, 0, end);
			}
			bool isAscii = true;
			string text = "";
			for (int i = 0; i < data.Length; i++)
			{
				if ((data[i] & 128) != 0)
				{
					isAscii = false;
					break;
				}
			}
			if (!isAscii)
			{
				string decoded = StringUtil.DecodeUtf8(data);
				byte[] encoded = StringUtil.EncodeUtf8(decoded);
				if (StringUtil.BytesEqual(data, encoded))
				{
					text = decoded;
				}
				else
				{
					return false;
				}
			}
			else
			{
				text = StringUtil.DecodeAscii(data);
			}
			ObjectList headers = new ObjectList();
			string[] error = new string[1];
			MessageHeaders.ParseHeaders(headers, text, error);
			if (error[0] != null)
			{
				return false;
			}
			if (headers.Count == 0)
			{
				return false;
			}
			for (int j = 0; j < headers.Count; j++)
			{
				string name = ((NameWithText)headers[j]).GetLabel();
				for (int k = 0; k < name.Length; k++)
				{
					char c = name[k];
					if (c == '\r' || c == '\n' || c == '\t' || c == ' ')
					{
						return false;
					}
					// Characters above 255 are not rejected by this range test.
					if (c < ' ' || (c > '~' && c <= 'ÿ'))
					{
						if (c != '\r' && c != '\n' && c != '\t')
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Writes only when a logger is set and complete and its GetPosition value is at least
		/// level. Example: with GetPosition returning 1, level-1 messages such as "Beginning
		/// decryption" are written and level-2 header dumps are not.
		/// </summary>
		private static void LogMessage(IFileWriter logger, int level, string message)
		{
			if (logger == null || logger.GetPosition() < level || !logger.IsComplete())
			{
				return;
			}
			logger.SetNamedValue(level, message, "INFO");
		}

		/// <summary>
		/// Text and raw bytes go to named log streams (.input, .debug, .decrypt, .decompress,
		/// .verify) only while the logger reports complete.
		/// </summary>
		private void LogText(string streamName, string text)
		{
			if (this._logger == null || !this._logger.IsComplete())
			{
				return;
			}
			byte[] bytes = StringUtil.ToBytes(text);
			this._logger.WriteSlice(streamName, bytes, 0, bytes.Length);
		}

		private void LogBytes(string streamName, byte[] data, int offset, int count)
		{
			if (this._logger == null || !this._logger.IsComplete())
			{
				return;
			}
			this._logger.WriteSlice(streamName, data, offset, count);
		}

		/// <summary>
		/// Each comma-separated entry is normalized and compared, ignoring case, with the
		/// normalized _signatureAlgorithm; the first match ends the search. An entry whose
		/// normalization throws counts as no match, and a null split result passes the check.
		/// Example: "sha1,sha256" passes on the second entry when both sides normalize to the same
		/// name.
		/// </summary>
		private void CheckRequiredSignatureAlgorithms()
		{
			string[] algorithms = StringUtil.Split(this._requiredSignatureAlgorithms, ",");
			if (algorithms == null)
			{
				return;
			}
			bool found = false;
			for (int i = 0; i < algorithms.Length; i++)
			{
				string algorithm = algorithms[i];
				try
				{
					if (StringUtil.EqualsIgnoreCase(AlgorithmNameNormalizer.Normalize(algorithm), AlgorithmNameNormalizer.Normalize(this._signatureAlgorithm)))
					{
						found = true;
						break;
					}
				}
				catch (Exception)
				{
				}
			}
			if (!found)
			{
				// The message quotes both the required list and the algorithm the verifier
				// reported.
				throw new PdfException(10194, "The required signature algorithms are: " + this._requiredSignatureAlgorithms + " , but the signature algorithms is: " + this._signatureAlgorithm);
			}
		}

		/// <summary>
		/// Scans at most the first 5000 bytes. It accepts tab, CR, LF, space and bytes 43 to 122.
		/// </summary>
		public static bool IsAsciiHeaderText(byte[] data, int offset, int count)
		{
			// Example: count 7000 scans offset to offset + 4999, and count 10 scans 10 bytes; data
			// must hold offset + limit bytes.
			int limit = 5000;
			if (count < 5000)
			{
				limit = count;
			}
			for (int i = offset; i < offset + limit; i++)
			{
				if ((data[i] < 43 && data[i] != 32 && data[i] != 13 && data[i] != 10 && data[i] != 9) || data[i] > 122)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Same value as the literal 773 used when a required encryption or signature layer is
		/// absent.
		/// </summary>
		public const int ProcessingErrorCode = 773;

		public const string InputStreamName = ".input";

		public const string DecryptStreamName = ".decrypt";

		public const string DecompressStreamName = ".decompress";

		public const string VerifyStreamName = ".verify";

		public const string DebugStreamName = ".debug";

		public const int HighBitMask = 128;

		/// <summary>
		/// Same value as the 4096-byte limit written literally in ExtractHeaders.
		/// </summary>
		public const int MaxHeaderScanBytes = 4096;

		/// <summary>
		/// Passed to AttachmentWriter when ReadChunk creates it.
		/// </summary>
		private bool _keepOutput = true;

		private bool _normalizeLineEndings = true;

		private bool _autoDetect;

		private int _hashAlgorithmCode;

		private bool _isCompressed;

		/// <summary>
		/// True when the compression layer is nested inside the signature; it decides where
		/// decompressed bytes are logged, which headers flag is set and when the decompressor is
		/// finished.
		/// </summary>
		private bool _compressedAfterVerify;

		private bool _isEncrypted;

		/// <summary>
		/// One flag per layer, set by MarkHeadersFound once that layer's header block has been
		/// parsed or given up on.
		/// </summary>
		private bool _compressedHeadersFound;

		private bool _decryptedHeadersFound;

		private bool _verifiedHeadersFound;

		/// <summary>
		/// Ensures the header text is hashed once, before the first body chunk.
		/// </summary>
		private bool _headersHashed;

		private bool _needsOutputStream;

		private bool _requireEncryption;

		private bool _requireSignature;

		private bool _isSigned;

		private bool _decryptionSucceeded;

		private bool _compressedWithoutHeaders;

		private bool _strictVerification;

		private bool _requireSignerMatch;

		private bool _strictCertChecks = true;

		/// <summary>
		/// Holds either the local hash result or the verifier's content hash, depending on whether
		/// the content was signed.
		/// </summary>
		private byte[] _digest = new byte[0];

		private string _originalHeaders = "";

		private string _compressedHeaders = "";

		/// <summary>
		/// Headers of the layer currently being processed; cleared when a layer starts and refilled
		/// by ExtractHeaders.
		/// </summary>
		private string _currentHeaders = "";

		private string _encryptionHeaders = "";

		private string _decryptedAlgorithmOid = "";

		private string _cipherStatus = "";

		private string _outputFileName = "";

		private string _recipientCertName = "";

		private string _recipientCertFilePath = "";

		private string _signatureAlgorithm = "";

		private string _signatureHashName = "";

		private string _signedContentHeaders = "";

		private string _signerIdentity = "";

		private string _signerThumbprint = "";

		/// <summary>
		/// Null except while a header block is being accumulated across chunks.
		/// </summary>
		private ByteBuffer _headerBuffer;

		private bool _autoDecodeEncodings = true;

		/// <summary>
		/// Replaced by InitializeDigest when a layer starts; this first instance is used only if no
		/// layer ever calls it.
		/// </summary>
		private CryptoEngine _hashEngine = new CryptoEngine();

		/// <summary>
		/// One-shot flags: ReadChunk checks the transfer encoding on its first chunk and then
		/// clears them.
		/// </summary>
		private bool _checkBase64 = true;

		private bool _checkQuotedPrintable = true;

		private bool _dechunkHeaders;

		private ByteStream _outputStream;

		private Certificate2 _recipientCertificate;

		private ObjectList _certificateList;

		private Certificate2 _rolloverCertificate;

		private ObjectList _signerCertificates;

		private EnvelopedDecryptor _decryptor;

		private MimeBodyDecoder _decompressor;

		private SignedDataVerifier _verifier;

		private Base64Decoder _base64Decoder;

		private QuotedPrintableDecoder _quotedPrintableDecoder;

		private bool _validateChain;

		private bool _ignoreExpiry;

		private bool _ignoreRevocation;

		private IFileWriter _logger;

		/// <summary>
		/// Levels compared with the logger's GetPosition in LogMessage; this class logs at 1 and 2.
		/// </summary>
		public const int LevelSilent = 0;

		public const int LevelInfo2 = 1;

		public const int LevelDetail = 2;

		public const int LevelInvalid = -1;

		private int _lineLimit;

		private int _cipherKeySize;

		private ITextEvents _events;

		private ByteStream _verifyOutputStream;

		private bool _preserveContent;

		private string _requiredSignatureAlgorithms = "";

		private bool _autoFlush;

		/// <summary>
		/// A single ASCII colon byte.
		/// </summary>
		public static byte[] ColonBytes = new byte[]
		{
			58
		};
	}
}
