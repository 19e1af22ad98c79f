/*
 * Unwraps a MIME message through optional encryption, compression and signature layers and writes
 * the innermost content to an output stream. Input arrives whole through ProcessMessage or
 * piecewise through ProcessChunk. Bytes go to a decryptor when the message is enveloped, or
 * straight into WriteStreamBlock otherwise, and then pass down WriteStreamBlock, ReadStreamBlock,
 * EncodeStreamBlock and DecodeStreamBlock. Each stage may first split off its layer's own header
 * block with ExtractHeaders and may start a decompressor or a signature verifier in front of the
 * next stage. The field currentHeaders carries the headers of the active layer, and per-layer
 * flags record which header blocks have been parsed. At the end the layers are finished outermost
 * first, the local digest is completed and the output is flushed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using App.CertificateStorage;

namespace PdfSigning2
{
#pragma warning disable 1591

	// A class for decrypting CMS with PKCS7
	internal class MimeSecurityReader : RecordingSession, IStreamSink
	{
	  /// <summary>
	  /// Error code thrown both when encryption is required but absent and, in ReadStreamBlock,
	  /// when a required signature is absent.
	  /// </summary>
	  public const int EncryptionRequiredCode = 773;
	  // Size of the blocks the input is read in.
	  private const int BufferSize = 8192;
	  /// <summary>
	  /// Labels under which WriteLogText and WriteLogData record each stage's bytes in the audit
	  /// log: raw input, data after decryption, after decompression, after verification, and debug
	  /// traces.
	  /// </summary>
	  public const String InputLabel          = ".input";
	  public const String DecryptLabel        = ".decrypt";
	  public const String DecompressLabel     = ".decompress";
	  public const String VerifyLabel         = ".verify";
	  public const String DebugLabel          = ".debug";
	  /// <summary>
	  /// Used in MapAlgorithmOid as the RC2 key length of 128 bits.
	  /// </summary>
	  public const int HighBitMask            = 128;
	  /// <summary>
	  /// Byte count past which ExtractHeaders stops waiting for a header terminator, if the first
	  /// line of the buffered data does not parse as a header.
	  /// </summary>
	  public const int SniffLimit             = 4096;
	  /// <summary>
	  /// When true, encryption and signature layers are recognised from content-type text in the
	  /// headers; when false, only the explicit flags start them.
	  /// </summary>
	  private bool detectByHeaders;
	  /// <summary>
	  /// Code that selects the local content hash in ResetHash: 1 SHA-1, 2 MD5, 3 SHA-224, 4
	  /// SHA-256, 5 SHA-384, 6 SHA-512; 0 turns hashing off in DecodeStreamBlock.
	  /// </summary>
	  private int hashAlgorithm;
	  private bool compressionActive;
	  /// <summary>
	  /// Separates a compression layer met before the signature (false, started in
	  /// WriteStreamBlock) from one found inside the signed content (true, started in
	  /// EncodeStreamBlock). It also decides whether the decompressor is finished before or after
	  /// the verifier.
	  /// </summary>
	  private bool compressedInsideSignature;
	  private bool decryptionActive;
	  /// <summary>
	  /// Per-layer flags set by MarkHeadersParsed; while a layer's flag is false, its stage method
	  /// keeps buffering and returns without passing any data on.
	  /// </summary>
	  private bool decompressedHeadersParsed;
	  private bool decryptedHeadersParsed;
	  private bool verifiedHeadersParsed;
	  /// <summary>
	  /// Makes sure the innermost headers are fed to the hash once, before the first content block.
	  /// </summary>
	  private bool headersHashed;
	  /// <summary>
	  /// When set, the first content block replaces output with an OutputWriter around it, and no
	  /// transfer decoding is started.
	  /// </summary>
	  private bool attachmentPending;
	  private bool requireEncryption;
	  private bool requireSignature;
	  private bool verificationStarted;
	  private bool decrypted;
	  private bool allowEmptyHeaderCompression;
	  private bool checkCertificateChain;
	  private bool verifyContentOnly;
	  /// <summary>
	  /// Collects bytes across calls until a header block ends; it is null between layers, so each
	  /// layer starts with an empty buffer.
	  /// </summary>
	  private ByteBuffer2 headerBuffer;
	  private bool chunkedTransfer;
	  /// <summary>
	  /// Final sink for decoded content; DecodeStreamBlock may replace it with an OutputWriter that
	  /// wraps it.
	  /// </summary>
	  private StreamAdapter output;
	  /// <summary>
	  /// Handed to the decryptor when the decryptor is built; rolloverCertificate is then added to
	  /// it through AddCertificate.
	  /// </summary>
	  private Certificate2 recipientCertificate;
	  private ObjectList signerCertificates;
	  private Certificate2 rolloverCertificate;
	  private ObjectList signerList;
	  private DecryptStream decryptor;
	  private DecompressingWriter decompressor;
	  private CmsSignatureVerifier verifier;
	  private Base64Decoder base64Decoder;
	  private QuotedPrintableDecoder quotedPrintableDecoder;
	  private bool allowUntrustedSigner;
	  private bool lenientDecryption;
	  private bool checkRevocation;
	  /// <summary>
	  /// Optional sink for stage data and INFO messages; every logging helper checks it for null
	  /// first.
	  /// </summary>
	  private IDataStream auditLog;
      public const int      HashAlgorithmNone    = 0;
      public const int    HashAlgorithmSha1   = 1;
      public const int    HashAlgorithmMd5    = 2;
	  public const int HashAlgorithmUnknown   = -1;
	  private int lineWidth;
	  private int keyLength;
	  private IDocumentLogger documentLogger;
	  private StreamAdapter trustAnchorStream;
	  private bool headersOnlyMode;
	  private bool keepLineEndings;
      /// <summary>
      /// These overloads default detection, required encryption and required signature to false.
      /// </summary>
      internal MimeSecurityReader(IDocumentLogger logger, Object owner, StreamAdapter target) : this(logger, owner, target, false, false, false){}
      internal MimeSecurityReader(IDocumentLogger logger, Object owner, StreamAdapter target, bool detect) : this(logger, owner, target, detect, false, false){}
	  private bool writeContentFile = true;
	  private bool keepHeaders = true;
	  private bool strictPadding = true;
	  /// <summary>
	  /// Holds the result of the local hash from FinishDigest, or the verifier's encapsulated
	  /// content after verification; it starts empty.
	  /// </summary>
	  private byte[] digest = new byte[0];
	  private String originalHeaders = "";
	  private String compressedHeaders = "";
	  /// <summary>
	  /// Headers of the layer now being processed. It is emptied whenever a new layer begins, so
	  /// that ExtractHeaders can fill in the headers of that layer's inner part.
	  /// </summary>
	  private String currentHeaders = "";
	  private String encryptedHeaders = "";
	  private String innerContentType = "";
	  private String contentAlgorithm = "";
	  private String outputDirectory = "";
	  private String recipientCertName = "";
	  private String recipientCertFile = "";
	  private String signatureAlgorithm = "";
	  private String signerName = "";
	  private String signedHeaders = "";
	  private String signerKeyId = "";
	  private String signerSubject = "";
	  private bool autoDetectEncoding = true;
	  private CryptoProvider hashProvider = new CryptoProvider();
	  /// <summary>
	  /// One-shot checks: the transfer encoding is chosen from the headers present at the first
	  /// content block and is never looked at again.
	  /// </summary>
	  private bool checkBase64 = true;
	  private bool checkQuotedPrintable = true;
	  /// <summary>
	  /// Comma-separated hash names; when this is not empty, verification fails unless the signer's
	  /// algorithm matches one of them.
	  /// </summary>
	  private String requiredSignatureAlgorithms = "";
      /// <summary>
      /// Only stores settings; the decryptor, decompressor and verifier are created later, as their
      /// layers are found.
      /// </summary>
      internal MimeSecurityReader(IDocumentLogger logger, Object owner, StreamAdapter target, bool detect, bool encryptionRequired, bool signatureRequired) : base(owner)
      {
           documentLogger = logger;
		  output = target;
		  detectByHeaders = detect;
		  requireEncryption = encryptionRequired;
		  requireSignature = signatureRequired;
	  }
	  public String GetRequiredSignatureAlgorithms()
	  {
		  return requiredSignatureAlgorithms;
	  }
	  public void SetRequiredSignatureAlgorithms(String value)
	  {
		  requiredSignatureAlgorithms = value;
	  }
	  public bool GetHeadersOnlyMode()
	  {
		  return headersOnlyMode;
	  }
	  public void SetHeadersOnlyMode(bool value)
	  {
		  headersOnlyMode = value;
	  }

		/// <summary>
		/// Returns the hex form of digest only when a hash algorithm code is set; with code 0 it
		/// returns an empty array. GetHashedDigest below does the reverse.
		/// </summary>
		public byte[] GetPlainDigest()
		{
			if (hashAlgorithm == 0)
			{
				return new byte[0];
			}
			return StringHelper.EncodeHex(digest, false);
		}
		/// <summary>
		/// With code 0 no local hash is computed, so digest can hold only the verifier's
		/// encapsulated content or the initial empty array.
		/// </summary>
		public byte[] GetHashedDigest()
		{
			if (hashAlgorithm != 0)
			{
				return new byte[0];
			}
			return StringHelper.EncodeHex(digest, false);
		}
		public void SetHashAlgorithm(int value)
		{
			hashAlgorithm = value;
		}
		/// <summary>
		/// Stores the certificate for a decryptor built later. If a decryptor already exists, the
		/// certificate must have a stored key and is added at once; otherwise error 10222 is
		/// thrown, after the field has already been updated.
		/// </summary>
		public void SetRecipientCertificate(Certificate2 value)
		{
			recipientCertificate = value;
			if (decryptor != null && value != null)
			{
				if (!value.HasStoredKey())
				{
					throw new EngineException(10222, "No digital id was specified.");
				}
				decryptor.AddCertificate(value);
			}
		}
		public void SetRolloverCertificate(Certificate2 value)
		{
			rolloverCertificate = value;
		}
		public String GetCompressedHeaders()
		{
			return compressedHeaders;
		}
		/// <summary>
		/// These getters return data only when output is an OutputWriter, which it becomes once
		/// attachmentPending is acted on; otherwise they return null or an empty string.
		/// </summary>
		public byte[] GetStoredContentBytes()
		{
			if (output is OutputWriter)
			{
				return ((OutputWriter)output).GetContentBytes ();
			}
			return null;
		}
		public String GetStoredContentName()
		{
			if (output is OutputWriter)
			{
				return ((OutputWriter)output).GetContentName ();
			}
			return "";
		}
		public String GetStoredContentType()
		{
			if (output is OutputWriter)
			{
				return ((OutputWriter)output).GetContentType ();
			}
			return "";
		}
		public String GetStoredContentExtension()
		{
			if (output is OutputWriter)
			{
				return ((OutputWriter)output).GetContentExtension ();
			}
			return "";
		}
		public void SetWriteContentFile(bool value)
		{
			writeContentFile = value;
		}
		public void SetOutputDirectory(String value)
		{
			outputDirectory = value;
		}
		public void SetAuditLog(IDataStream value)
		{
			auditLog = value;
		}
		public void SetDecryptionActive(bool value)
		{
			decryptionActive = value;
		}
		public void SetAllowEmptyHeaderCompression(bool value)
		{
			allowEmptyHeaderCompression = value;
		}
		public void SetCheckCertificateChain(bool value)
		{
			checkCertificateChain = value;
		}
		public void SetVerifyContentOnly(bool value)
		{
			verifyContentOnly = value;
		}
		public String GetEncryptedHeaders()
		{
			return encryptedHeaders;
		}
		public String GetInnerContentType()
		{
			return innerContentType;
		}
		public String GetDecryptionKeyLength()
		{
			return MapAlgorithmOid(innerContentType, keyLength);
		}
		/// <summary>
		/// Maps a content-encryption OID to a short name. RC2-CBC also needs the bit count: 40, 64
		/// or 128 give RC2CBC40, RC2CBC64 or RC2CBC128, and any other count, such as 56, falls
		/// through. The AES OIDs fix the key size, so bits is ignored for them. Input that matches
		/// nothing is returned upper-cased.
		/// </summary>
		public static String MapAlgorithmOid(String value, int bits)
		{
			// Upper-casing leaves dotted OIDs unchanged but changes any other name that is
			// returned unmatched.
			value = value.ToUpper(CultureInfo.InvariantCulture);
			if (value.Equals("1.2.840.113549.3.2") && bits == 40)
			{
				return "RC2CBC40";
			}
			if (value.Equals("1.2.840.113549.3.2") && bits == 64)
			{
				return "RC2CBC64";
			}
			if (value.Equals("1.2.840.113549.3.2") && bits == HighBitMask)
			{
				return "RC2CBC128";
			}
			if (value.Equals("2.16.840.1.101.3.4.1.2"))
			{
				return "AESCBC128";
			}
			if (value.Equals("2.16.840.1.101.3.4.1.22"))
			{
				return "AESCBC192";
			}
			if (value.Equals("2.16.840.1.101.3.4.1.42"))
			{
				return "AESCBC256";
			}
			if (value.Equals("1.2.840.113549.3.7"))
			{
				return "3DES";
			}
			if (value.Equals("1.3.14.3.2.7"))
			{
				return "DES";
			}
			return value;
		}
		public String GetContentAlgorithm()
		{
			return contentAlgorithm;
		}
		public String GetCurrentHeaders()
		{
			return currentHeaders;
		}
		public void SetKeepHeaders(bool value)
		{
			keepHeaders = value;
		}
		public void SetAttachmentPending(bool value)
		{
			attachmentPending = value;
		}
		public void SetRecipientCertName(String value)
		{
			recipientCertName = value;
		}
		public void SetRecipientCertFile(String value)
		{
			recipientCertFile = value;
		}
		public String GetSignedHeaders()
		{
			return signedHeaders;
		}
		public String GetSignerKeyId()
		{
			return signerKeyId;
		}
		public void SetVerificationStarted(bool value)
		{
			verificationStarted = value;
		}
		public Certificate2 GetSignerCertificate()
		{
			if (verifier == null)
			{
				return null;
			}
			return verifier.GetSignerCertificate();
		}
		/// <summary>
		/// Passes the list to an existing verifier, so certificates supplied after verification has
		/// started still reach it.
		/// </summary>
		public void SetSignerCertificates(ObjectList value)
		{
			signerCertificates = value;
			if (verifier != null)
			{
				verifier.SetSignerCerts(value);
			}
		}
		/// <summary>
		/// Creates the list on first use, then sends the whole list again through
		/// SetSignerCertificates.
		/// </summary>
		public void AddSignerCertificate(Certificate2 value)
		{
			if (signerCertificates == null)
			{
				signerCertificates = new ObjectList();
			}
			signerCertificates.Add(value);
			SetSignerCertificates(signerCertificates);
		}
		public ObjectList GetVerifierSigners()
		{
			if (verifier == null)
			{
				return null;
			}
			return verifier.GetCertificates();
		}
		public String GetSignatureAlgorithm()
		{
			return signatureAlgorithm;
		}
		public String GetSignerName()
		{
			return signerName;
		}
		public String GetSignerSubject()
		{
			return signerSubject;
		}
		public ObjectList GetSignerList()
		{
			return signerList;
		}
		public bool GetAllowUntrustedSigner()
		{
			return allowUntrustedSigner;
		}
		public void SetAllowUntrustedSigner(bool value)
		{
			allowUntrustedSigner = value;
		}
		public void SetLenientDecryption(bool value)
		{
			lenientDecryption = value;
		}
		public void SetCheckRevocation(bool value)
		{
			checkRevocation = value;
		}
		public int GetLineWidth()
		{
			return lineWidth;
		}
		public void SetLineWidth(int value)
		{
			lineWidth = value;
		}
		public void SetStrictPadding(bool value)
		{
			strictPadding = value;
		}
		public bool WasDecrypted()
		{
			return decrypted;
		}
		public void SetTrustAnchorStream(StreamAdapter value)
		{
			trustAnchorStream = value;
		}
		public void SetChunkedTransfer(bool value)
		{
			chunkedTransfer = value;
		}
		public void SetAutoDetectEncoding(bool value)
		{
			autoDetectEncoding = value;
		}
		public void SetKeepLineEndings(bool value)
		{
			keepLineEndings = value;
		}
		/// <summary>
		/// Streaming version of ProcessMessage. Calls with finished false feed data onward; the
		/// call with finished true ignores data and only finishes the layers and flushes. No
		/// headers are examined here, so decryption happens only if SetDecryptionActive was called,
		/// and the decryptor is built on the first chunk.
		/// </summary>
		public void ProcessChunk(byte[] data, int offset, int count, bool finished)
		{
			if (!finished)
			{
				if (decryptionActive)
				{
					if (decryptor == null)
					{
					    // Built once and reused by later chunks. Clearing currentHeaders and
					    // resetting the hash makes the decrypted payload's own headers and bytes
					    // start fresh.
					    decryptor = new DecryptStream(documentLogger, this, recipientCertificate, recipientCertName, recipientCertFile);
						decryptor.SetAutoDecrypt(strictPadding);
						decryptor.SetStrictMode(lenientDecryption);
						decryptor.SetLogger(auditLog);
						if (rolloverCertificate != null)
						{
							decryptor.AddCertificate(rolloverCertificate);
						}
						WriteLogText(InputLabel, "==Decryptor==\r\n   Cert         : " + ((recipientCertificate == null) ? "Null" : ("Issuer(" + recipientCertificate.GetIssuerDn() + ") SeriNum(" + recipientCertificate.GetSerialNumber() + ") Subject(" + recipientCertificate.GetSubjectDn() + ")")) + "\r\n   RecipientCert: " + recipientCertName + "\r\n   RecipCertFile: " + recipientCertFile + "\r\n   RolloverCert : " + ((rolloverCertificate == null) ? "Null" : ("Issuer(" + rolloverCertificate.GetIssuerDn() + ") SeriNum(" + rolloverCertificate.GetSerialNumber() + ") Subject(" + rolloverCertificate.GetSubjectDn() + ")")));
						currentHeaders = "";
						ResetHash();
					}
					decryptor.ProcessInput(data, offset, count);
				}
				else
				{
					// Checked on every unencrypted chunk, so the first chunk already fails when
					// encryption is required.
					if (requireEncryption)
					{
						String message = "Encryption was expected, and an unencrypted message was received.";
						throw new EngineException(EncryptionRequiredCode, message);
					}
					WriteStreamBlock(data, offset, count, false);
				}
			}
			// Layers are finished in nesting order: the decryptor, then a compression layer
			// outside the signature, then the verifier, then a compression layer inside the
			// signature.
			if (finished && decryptor != null)
			{
				WriteLogText(DebugLabel, "\r\n===Start decryptor.finish()===\r\n");
				decryptor.FinishDecrypt();
				WriteLogText(DebugLabel, "\r\n===End decryptor.finish()===\r\n");
				LogInfo(auditLog, 1, "Finished decrypting");
				innerContentType = decryptor.GetContentType();
				contentAlgorithm = decryptor.GetContentName();
				decrypted = decryptor.IsDecryptFailed();
				keyLength = decryptor.GetRecipientIndex();
			}
			if (finished && !compressedInsideSignature && decompressor != null)
			{
				decompressor.Finish();
				LogInfo(auditLog, 1, "Finished decompressing");
			}
			if (finished && verifier != null)
			{
				verifier.Finish();
				LogInfo(auditLog, 1, "Finished verifying");
				signatureAlgorithm = verifier.GetHashAlgorithmName();
				signerList = verifier.GetChainCertificates();
				digest = verifier.GetEncapsulatedContent();
				signerKeyId = verifier.GetSmimeCapabilities();
				signerName = verifier.GetSignatureAlgorithmName();
				signerSubject = verifier.GetSigningTime();
				// Runs only after the verifier has filled in signatureAlgorithm, which the check
				// compares against.
				if (!StringHelper.IsNullOrEmpty(requiredSignatureAlgorithms))
				{
					CheckRequiredSignatureAlgorithms();
				}
			}
			if (finished && compressedInsideSignature && decompressor != null)
			{
				decompressor.Finish();
				LogInfo(auditLog, 1, "Finished decompressing");
			}
			// The local hash is finalised only when no signature was verified, in step with
			// DecodeStreamBlock, which hashes only in that case.
			if (finished && !verificationStarted)
			{
				FinishDigest();
			}
			if (finished)
			{
				WaitForTimeout();
				if (output != null)
				{
					try
					{
						output.Flush();
					}
					catch (IOException ex)
					{
						throw new EngineException(WriteErrorCode, "Error writing data (" + EngineException.FormatMessage(ex, true) + ").");
					}
				}
			}
		}
		/// <summary>
		/// Processes a whole message from its top-level headers and a body stream. Decryption
		/// starts when SetDecryptionActive forced it or, with detection on, when the headers
		/// mention both application/pkcs7-mime and enveloped-data; otherwise the body goes straight
		/// to WriteStreamBlock. The body is read in 8192-byte blocks until Read returns zero or
		/// less.
		/// </summary>
		public void ProcessMessage(String headers, StreamAdapter input)
		{
			int count;
			byte[] buffer;
			originalHeaders = headers;
			// Only a case-insensitive header line "Transfer-Encoding: chunked" enclosed by CRLFs
			// wraps the input; because the match needs a CRLF in front, the line cannot be the
			// very first header.
			if (chunkedTransfer && originalHeaders.ToLower(CultureInfo.InvariantCulture).Contains("\r\ntransfer-encoding: chunked\r\n"))
			{
				input = new ArmoredLineStream(input);
			}
			currentHeaders = headers;
			WriteLogText(InputLabel, "==Headers==\r\n" + headers);
			if (decryptionActive || (detectByHeaders && currentHeaders.ToLower(CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && currentHeaders.ToLower(CultureInfo.InvariantCulture).IndexOf("enveloped-data", StringComparison.Ordinal) != -1))
			{
				LogInfo(auditLog, 1, "Beginning decryption");
				encryptedHeaders = currentHeaders;
				decryptionActive = true;
				decryptor = new DecryptStream(documentLogger, this, recipientCertificate, recipientCertName, recipientCertFile);
				decryptor.SetAutoDecrypt(strictPadding);
				decryptor.SetStrictMode(lenientDecryption);
				decryptor.SetLogger(auditLog);
				if (rolloverCertificate != null)
				{
					decryptor.AddCertificate(rolloverCertificate);
				}
				WriteLogText(InputLabel, "==Decryptor==\r\n   Cert         : " + ((recipientCertificate == null) ? "Null" : ("Issuer(" + recipientCertificate.GetIssuerDn() + ") SeriNum(" + recipientCertificate.GetSerialNumber() + ") Subject(" + recipientCertificate.GetSubjectDn() + ")")) + "\r\n   RecipientCert: " + recipientCertName + "\r\n   RecipCertFile: " + recipientCertFile + "\r\n   RolloverCert : " + ((rolloverCertificate == null) ? "Null" : ("Issuer(" + rolloverCertificate.GetIssuerDn() + ") SeriNum(" + rolloverCertificate.GetSerialNumber() + ") Subject(" + rolloverCertificate.GetSubjectDn() + ")")));
				// The outer headers were kept in encryptedHeaders; clearing currentHeaders lets
				// ExtractHeaders store the decrypted part's headers.
				currentHeaders = "";
				ResetHash();
			}
			else
			{
				if (requireEncryption)
				{
					String message = "Encryption was expected, and an unencrypted message was received.";
					throw new EngineException(EncryptionRequiredCode, message);
				}
			}
			WriteLogText(InputLabel, "\r\n\r\n==Input Content==\r\n");
			count = 0;
			buffer = new byte[BufferSize];
			try
			{
				while ((count = input.Read(buffer)) > 0)
				{
					WriteLogData(InputLabel, buffer, 0, count);
					WriteLogText(DebugLabel, "\r\n===Read " + count.ToString() + " bytes===\r\n");
					WriteLogData(DebugLabel, buffer, 0, count);
					if (decryptor != null)
					{
						decryptor.ProcessInput(buffer, 0, count);
					}
					else
					{
						WriteStreamBlock(buffer, 0, count, false);
					}
					WaitMilliseconds(0);
				}
				if (decryptor != null)
				{
					WriteLogText(DebugLabel, "\r\n===Start decryptor.finish()===\r\n");
					decryptor.FinishDecrypt();
					WriteLogText(DebugLabel, "\r\n===End decryptor.finish()===\r\n");
					LogInfo(auditLog, 1, "Finished decrypting");
					innerContentType = decryptor.GetContentType();
					contentAlgorithm = decryptor.GetContentName();
					decrypted = decryptor.IsDecryptFailed();
					keyLength = decryptor.GetRecipientIndex();
				}
				if (!compressedInsideSignature && decompressor != null)
				{
					decompressor.Finish();
					LogInfo(auditLog, 1, "Finished decompressing");
				}
				if (verifier != null)
				{
					verifier.Finish();
					LogInfo(auditLog, 1, "Finished verifying");
					signatureAlgorithm = verifier.GetHashAlgorithmName();
					signerList = verifier.GetChainCertificates();
					digest = verifier.GetEncapsulatedContent();
					signerKeyId = verifier.GetSmimeCapabilities();
					signerName = verifier.GetSignatureAlgorithmName();
					signerSubject = verifier.GetSigningTime();
					if (!StringHelper.IsNullOrEmpty(requiredSignatureAlgorithms))
					{
						CheckRequiredSignatureAlgorithms();
					}
				}
				if (compressedInsideSignature && decompressor != null)
				{
					decompressor.Finish();
					LogInfo(auditLog, 1, "Finished decompressing");
				}
				if (!verificationStarted)
				{
					FinishDigest();
				}
				WaitForTimeout();
				if (output != null)
				{
					try
					{
						output.Flush();
					}
					catch (IOException ex)
					{
						throw new EngineException(WriteErrorCode, "Error writing data (" + EngineException.FormatMessage(ex, true) + ").");
					}
				}
			}
			catch (IOException ex)
			{
				if (StringHelper.IsNullOrEmpty(ex.Message))
				{
					throw new EngineException(ex, ex.ToString());
				}
				throw new EngineException(ex);
			}
		}
		/// <summary>
		/// First stage after decryption, or the first stage of all when there is none. Under
		/// decryption it buffers until the decrypted part's headers are split off. It then may
		/// start an outer decompressor, but only while no verifier exists: for empty headers when
		/// that is allowed, or when the headers name application/pkcs7-mime with compressed-data.
		/// </summary>
		public void WriteStreamBlock(byte[] data, int offset, int count, bool last)
		{
			if (decryptor != null)
			{
				WriteLogData(DecryptLabel, data, offset, count);
			}
			if (decryptionActive && !decryptedHeadersParsed)
			{
				// ExtractHeaders returns only the bytes after the header block, or an empty array
				// while it is still buffering, so offset and count are reset to cover the returned
				// array.
				data = ExtractHeaders(data, offset, count, last);
				offset = 0;
				count = data.Length;
				if (!decryptedHeadersParsed)
				{
					return;
				}
				if (!StringHelper.IsNullOrEmpty(currentHeaders))
				{
					LogInfo(auditLog, 2, "FoundDecryptedHeaders: \r\n-----\r\n" + currentHeaders + "\r\n-----");
				}
			}
			if (decompressor == null && verifier == null)
			{
				if ((currentHeaders.Length == 0 && allowEmptyHeaderCompression) || (currentHeaders.ToLower(CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && currentHeaders.ToLower(CultureInfo.InvariantCulture).IndexOf("compressed-data", StringComparison.Ordinal) != -1))
				{
					compressedHeaders = currentHeaders;
					compressionActive = true;
					compressedInsideSignature = false;
					decompressor = new DecompressingWriter(this, currentHeaders, compressedInsideSignature);
					currentHeaders = "";
					ResetHash();
					LogInfo(auditLog, 1, "Beginning decompression");
				}
			}
			// Data of an outer compression layer goes to the decompressor, which was built with
			// this reader; all other data continues to ReadStreamBlock.
			if (!compressedInsideSignature && decompressor != null)
			{
				decompressor.ProcessChunk(data, offset, count);
			}
			else
			{
				ReadStreamBlock(data, offset, count, last);
			}
		}
		/// <summary>
		/// Second stage. It removes the headers of an outer decompressed part, then starts the
		/// verifier if verification was forced or if, with detection on, the headers name
		/// multipart/signed or signed-data. Without a verifier, a required signature raises error
		/// 773; otherwise the data moves on to EncodeStreamBlock.
		/// </summary>
		public void ReadStreamBlock(byte[] data, int offset, int count, bool last)
		{
			if (!compressedInsideSignature && decompressor != null)
			{
				WriteLogData(DecompressLabel, data, offset, count);
			}
			if (compressionActive && !compressedInsideSignature && !decompressedHeadersParsed)
			{
				data = ExtractHeaders(data, offset, count, last);
				offset = 0;
				count = data.Length;
				if (!decompressedHeadersParsed)
				{
					return;
				}
				if (!StringHelper.IsNullOrEmpty(currentHeaders))
				{
					LogInfo(auditLog, 1, "FoundDecompressedHeaders: \r\n-----\r\n" + currentHeaders + "\r\n-----");
				}
			}
			if (verifier == null && (verificationStarted || (detectByHeaders && (currentHeaders.ToLower(CultureInfo.InvariantCulture).IndexOf("multipart/signed", StringComparison.Ordinal) != -1 || currentHeaders.ToLower(CultureInfo.InvariantCulture).IndexOf("signed-data", StringComparison.Ordinal) != -1))))
			{
				LogInfo(auditLog, 1, "Beginning verification");
				signedHeaders = currentHeaders;
				verificationStarted = true;
				verifier = new CmsSignatureVerifier(documentLogger, this, signerCertificates, currentHeaders, headersOnlyMode);
				verifier.SetNormalizeLineEndings(allowUntrustedSigner);
				verifier.SetRequireRsaPss(checkRevocation);
				verifier.SetDetachedContentStream(trustAnchorStream);
				verifier.SetLogger(auditLog);
				verifier.SetEnumerateOnly(checkCertificateChain);
				verifier.SetCheckChain(verifyContentOnly);
				// Cleared so that the signed content's own headers are captured next.
				currentHeaders = "";
			}
			if (verifier != null)
			{
				verifier.ProcessChunk(data, offset, count);
			}
			else
			{
				if (requireSignature)
				{
					String message = "A signature was expected and not provided.";
					throw new EngineException(EncryptionRequiredCode, message);
				}
				EncodeStreamBlock(data, offset, count, last);
			}
		}
		/// <summary>
		/// Third stage. It removes the headers of the signed content. When those headers name
		/// application/pkcs7-mime with compressed-data and no decompressor exists yet, it starts a
		/// decompressor inside the signature, and such data then skips the direct call to
		/// DecodeStreamBlock.
		/// </summary>
		public void EncodeStreamBlock(byte[] data, int offset, int count, bool last)
		{
			if (verifier != null)
			{
				WriteLogData(VerifyLabel, data, offset, count);
			}
			if (verificationStarted && !verifiedHeadersParsed)
			{
				data = ExtractHeaders(data, offset, count, last);
				offset = 0;
				count = data.Length;
				if (!verifiedHeadersParsed)
				{
					return;
				}
				if (!StringHelper.IsNullOrEmpty(currentHeaders))
				{
					LogInfo(auditLog, 2, "FoundVerifiedHeaders: \r\n-----\r\n" + currentHeaders + "\r\n-----");
				}
			}
			if (decompressor == null && verifier != null && currentHeaders.ToLower(CultureInfo.InvariantCulture).IndexOf("application/pkcs7-mime", StringComparison.Ordinal) != -1 && currentHeaders.ToLower(CultureInfo.InvariantCulture).IndexOf("compressed-data", StringComparison.Ordinal) != -1)
			{
				compressedHeaders = currentHeaders;
				compressionActive = true;
				compressedInsideSignature = true;
				decompressor = new DecompressingWriter(this, currentHeaders, compressedInsideSignature);
				currentHeaders = "";
				ResetHash();
				LogInfo(auditLog, 1, "Beginning decompression");
			}
			if (compressedInsideSignature && decompressor != null)
			{
				decompressor.ProcessChunk(data, offset, count);
			}
			else
			{
				DecodeStreamBlock(data, offset, count, last);
			}
		}
		/// <summary>
		/// Last stage: removes the headers of an inner compressed part, hashes the content, undoes
		/// the transfer encoding and writes the result to output.
		/// </summary>
		public void DecodeStreamBlock(byte[] data, int offset, int count, bool last)
		{
			if (compressedInsideSignature && decompressor != null)
			{
				WriteLogData(DecompressLabel, data, offset, count);
			}
			// Only a compression layer inside the signature brings a header block to this stage;
			// otherwise the data passes straight through.
			if (compressedInsideSignature && !decompressedHeadersParsed)
			{
				data = ExtractHeaders(data, offset, count, last);
				offset = 0;
				count = data.Length;
				if (!decompressedHeadersParsed)
				{
					return;
				}
			}
			// With no signature and a hash code set, the digest covers the headers plus CRLFCRLF,
			// then each raw content block before Base64 or quoted-printable decoding. For headers
			// "Content-Type: text/plain" and body "abc", the hashed bytes are "Content-Type:
			// text/plain\r\n\r\nabc".
			if (!verificationStarted && hashAlgorithm != 0)
			{
				if (!headersHashed)
				{
					HashHeaders(StringHelper.ToBytes(currentHeaders + "\r\n\r\n"));
					headersHashed = true;
				}
				data = StringHelper.SubArray(data, offset, count);
				offset = 0;
				count = data.Length;
				HashContent(data, offset, count);
			}
			if (checkBase64)
			{
				// The match runs on the lower-cased header text and needs exactly one space after
				// the colon. When an attachment was requested, attachmentPending is still true on
				// the first block, so no decoder is started.
				if (currentHeaders.ToLower(CultureInfo.InvariantCulture).Contains("content-transfer-encoding: base64") && !attachmentPending && autoDetectEncoding)
				{
					base64Decoder = new Base64Decoder();
					LogInfo(auditLog, 2, "The encapsulated message is Base64 encoded");
				}
				checkBase64 = false;
			}
			if (base64Decoder != null)
			{
				data = base64Decoder.Decode(data, offset, count);
				offset = 0;
				count = data.Length;
			}
			if (checkQuotedPrintable)
			{
				if (currentHeaders.ToLower(CultureInfo.InvariantCulture).Contains("content-transfer-encoding: quoted-printable") && !attachmentPending && autoDetectEncoding)
				{
					quotedPrintableDecoder = new QuotedPrintableDecoder();
					LogInfo(auditLog, 2, "The encapsulated message is quoted-printable encoded");
				}
				checkQuotedPrintable = false;
			}
			if (quotedPrintableDecoder != null)
			{
				data = quotedPrintableDecoder.Decode(data, offset, count);
				offset = 0;
				count = data.Length;
			}
			// Done once: output is wrapped in an OutputWriter that also gets the inner headers,
			// the original top-level headers and the line width. When an audit log exists, a
			// TeeStream copy with the .dat suffix is passed along as well.
			if (attachmentPending)
			{
				attachmentPending = false;
				StreamAdapter copy;
				if (auditLog != null)
				{
					copy = new TeeStream(null, auditLog, ".dat");
				}
				else
				{
					copy = null;
				}
				output = new OutputWriter(outputDirectory, currentHeaders, writeContentFile, copy, output, documentLogger, originalHeaders, lineWidth);
				((OutputWriter)output).SetKeepLineEndings(keepLineEndings);
			}
			try
			{
				output.Write(data, offset, count);
			}
			catch (IOException ex)
			{
				throw new EngineException(WriteErrorCode, "Error writing data (" + EngineException.FormatMessage(ex, true) + ").");
			}
		}
		/// <summary>
		/// Closes the output; ProcessMessage and ProcessChunk only flush it, so this is the call
		/// that closes it.
		/// </summary>
		public void FlushContent()
		{
			if (output != null)
			{
				try
				{
					output.Close();
				}
				catch (IOException ex)
				{
					throw new EngineException(WriteErrorCode, "Error writing data (" + EngineException.FormatMessage(ex, true) + ").");
				}
			}
		}
		/// <summary>
		/// Lets a caller replace the headers that the next stage checks and that ExtractHeaders
		/// would otherwise fill in.
		/// </summary>
		public void SetStreamKey(String headers)
		{
			currentHeaders = headers;
		}
		/// <summary>
		/// Creates a fresh hash provider each time a layer begins, so the digest covers only the
		/// innermost content. MD5 (code 2) is skipped in FIPS mode, and codes outside 1 to 6
		/// initialise nothing; the hashing helpers below act only when the provider does not report
		/// itself uninitialised.
		/// </summary>
		private void ResetHash()
		{
			try
			{
				hashProvider = new CryptoProvider();
				if (hashAlgorithm == 2 && !PdfConstants.IsFipsMode)
				{
					hashProvider.InitializeHash("md5");
				}
				if (hashAlgorithm == 1)
				{
					hashProvider.InitializeHash("sha1");
				}
				if (hashAlgorithm == 4)
				{
					hashProvider.InitializeHash("sha-256");
				}
				if (hashAlgorithm == 5)
				{
					hashProvider.InitializeHash("sha-384");
				}
				if (hashAlgorithm == 6)
				{
					hashProvider.InitializeHash("sha-512");
				}
				if (hashAlgorithm == 3)
				{
					hashProvider.InitializeHash("sha-224");
				}
			}
			catch (Exception ex)
			{
				// Any failure here, including an unsupported algorithm name, becomes error 10220.
				throw new EngineException(10220, "Unknown crypto error: " + EngineException.GetMessage(ex));
			}
		}
		private void HashHeaders(byte[] headerBytes)
		{
			if (!hashProvider.IsUninitialized())
			{
				try
				{
					hashProvider.AppendHashData(headerBytes, false);
				}
				catch (CryptographicException ex)
				{
					throw new EngineException(ex);
				}
			}
		}
		private void HashContent(byte[] data, int offset, int count)
		{
			if (!hashProvider.IsUninitialized())
			{
				try
				{
					hashProvider.AppendHashDataRange(data, offset, count, false);
				}
				catch (CryptographicException ex)
				{
					throw new EngineException(ex);
				}
			}
		}
		/// <summary>
		/// Appends an empty final block with the final flag set, then stores the finished hash in
		/// digest.
		/// </summary>
		private void FinishDigest()
		{
			if (!hashProvider.IsUninitialized())
			{
				try
				{
					hashProvider.AppendHashData(PdfConstants.EmptyBytes, true);
					digest = hashProvider.FinishHash();
				}
				catch (CryptographicException ex)
				{
					throw new EngineException(ex);
				}
			}
		}
		/// <summary>
		/// Pure ASCII bytes are decoded as Latin-1, which gives the same text. Bytes with the high
		/// bit set are tried as UTF-8 and kept that way only if re-encoding the text gives back
		/// identical bytes; otherwise Latin-1 is used, so each byte maps to exactly one character.
		/// </summary>
		private String DecodeHeaders(byte[] data)
		{
			bool asciiOnly = true;
			for (int i = 0; i < data.Length; i++)
			{
				if ((data[i] & 128) != 0)
				{
					asciiOnly = false;
					break;
				}
			}
			if (!asciiOnly)
			{
				String text = StringHelper.DecodeUtf8(data);
				byte[] roundTrip = StringHelper.EncodeUtf8(text);
				if (StringHelper.BytesEqual(data, roundTrip))
				{
					return text;
				}
			}
			return StringHelper.DecodeLatin1(data);
		}
		private byte[] ExtractHeaders(byte[] data, int offset, int count, bool last)
		{
			if (headerBuffer == null)
			{
				headerBuffer = new ByteBuffer2();
			}
			headerBuffer.Append(data, offset, count);
			// end must be greater than 0, so a terminator at position 0, with no header lines
			// before it, counts as not found.
			int end = headerBuffer.IndexOf(PdfConstants.HeaderTerminator);
			byte[] remainder = new byte[0];
			if (end > 0)
			{
				// A terminator that is found must still follow a parseable header block; if it
				// does not, everything buffered, terminator included, is returned as content and
				// currentHeaders is left unchanged.
				if (LooksLikeHeaderBlock(headerBuffer.GetRange(0, end), true))
				{
					currentHeaders = DecodeHeaders(headerBuffer.GetRange(0, end));
					// Content starts four bytes after end, past the terminator.
					remainder = headerBuffer.GetFrom(end + 4);
				}
				else
				{
					remainder = headerBuffer.ToArray();
				}
				headerBuffer = null;
				MarkHeadersParsed();
			}
			else
			{
				// Without a terminator, buffering ends on the last block, or once more than 4096
				// bytes are held and their first line is not a header. A 5000-byte buffer whose
				// first line is "Subject: x" keeps waiting.
				if (last || (headerBuffer.GetLength() > SniffLimit && !LooksLikeHeaderBlock(headerBuffer.ToArray(), false)))
				{
					remainder = headerBuffer.ToArray();
					headerBuffer = null;
					MarkHeadersParsed();
				}
			}
			// Empty while buffering; callers check their flag to tell this apart from an empty
			// remainder after the headers.
			return remainder;
		}
		/// <summary>
		/// Sets the flag of the first layer still waiting, checked in nesting order. The final
		/// fallback serves a compression layer inside the signature: by then the earlier flags are
		/// set, and DecodeStreamBlock tests decompressedHeadersParsed.
		/// </summary>
		private void MarkHeadersParsed()
		{
			if (decryptionActive && !decryptedHeadersParsed)
			{
				decryptedHeadersParsed = true;
				return;
			}
			if (compressionActive && !compressedInsideSignature && !decompressedHeadersParsed)
			{
				decompressedHeadersParsed = true;
				return;
			}
			if (verificationStarted && !verifiedHeadersParsed)
			{
				verifiedHeadersParsed = true;
				return;
			}
			decompressedHeadersParsed = true;
		}
		/// <summary>
		/// With complete false, only the first line is tested, and data with no line terminator
		/// fails. The text must be ASCII or UTF-8 that round-trips, must parse into at least one
		/// header without error, and every name must be free of whitespace, control characters and
		/// characters 127 to 255; a name such as "Content Type" fails on its space.
		/// </summary>
		public static bool LooksLikeHeaderBlock(byte[] data, bool complete)
		{
			if (!complete)
			{
				int end = ByteBuffer2.Find(data, PdfConstants.LineTerminator);
				if (end < 0)
				{
					return false;
				}
				data = StringHelper.SubArray(data, 0, end);
			}
			bool asciiOnly = true;
			String headerText = "";
			for (int i = 0; i < data.Length; i++)
			{
				if ((data[i] & 128) != 0)
				{
					asciiOnly = false;
					break;
				}
			}
			if (!asciiOnly)
			{
				String text = StringHelper.DecodeUtf8(data);
				byte[] roundTrip = StringHelper.EncodeUtf8(text);
				if (StringHelper.BytesEqual(data, roundTrip))
				{
					headerText = text;
				}
				else
				{
					return false;
				}
			}
			else
			{
				headerText = StringHelper.DecodeLatin1(data);
			}
			ObjectList headerList = new ObjectList();
			String[] error = new String[1];
			HeaderList.ParseHeaders(headerList, headerText, error);
			if (error[0] != null || headerList.Count == 0)
			{
				return false;
			}
			for (int index = 0; index < headerList.Count; index++)
			{
				String name = ((TextPair)headerList[index]).GetName();
				for (int position = 0; position < name.Length; position++)
				{
					char ch = name[position];
					if (ch == '\r' || ch == '\n' || ch == '\t' || ch == ' ')
					{
						return false;
					}
					if (ch < ' ' || (ch > '~' && ch <= 255))
					{
						if (ch != '\r' && ch != '\n' && ch != '\t')
						{
							return false;
						}
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Writes only when a log is attached and complete and its GetPosition value is at least
		/// level, so level-2 messages need a higher setting than level-1 messages.
		/// </summary>
		private static void LogInfo(IDataStream log, int level, String message)
		{
			if (log != null && log.GetPosition() >= level && log.IsComplete())
			{
				log.SetBlockName(level, message, "INFO");
			}
		}
		/// <summary>
		/// Text is written only when the audit log is set and reports complete, the same condition
		/// WriteLogData uses for raw data.
		/// </summary>
		private void WriteLogText(String label, String text)
		{
			byte[] bytes;
			if (auditLog != null && auditLog.IsComplete())
			{
				bytes = StringHelper.GetBytes(text);
				auditLog.WriteBlock(label, bytes, 0, bytes.Length);
			}
		}
		private void WriteLogData(String label, byte[] data, int offset, int count)
		{
			if (auditLog != null && auditLog.IsComplete())
			{
				auditLog.WriteBlock(label, data, offset, count);
			}
		}
		/// <summary>
		/// Each comma-separated name and the signer's algorithm are mapped to hash OIDs and
		/// compared; names that fail to map are skipped, and a null split result skips the check.
		/// If nothing matches, error 10194 is thrown; for example, a required list "sha256,sha384"
		/// fails against the signatureAlgorithm "sha1".
		/// </summary>
		private void CheckRequiredSignatureAlgorithms()
		{
			String[] required = StringHelper.Split(requiredSignatureAlgorithms, ",");
			if (required != null)
			{
				bool found = false;
				for (int index = 0; index < required.Length; index++)
				{
					String name = required[index];
					try
					{
						if (StringHelper.AreEqual(ObjectIdentifiers.HashOidFromName(name), ObjectIdentifiers.HashOidFromName(signatureAlgorithm)))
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
					throw new EngineException(10194, "The required signature algorithms are: " + requiredSignatureAlgorithms + " , but the signature algorithms is: " + signatureAlgorithm);
				}
			}
		}
		/// <summary>
		/// Scans at most the first 5000 bytes from offset. Any byte below 43 other than space, tab,
		/// CR and LF, or any byte above 122, gives false: "Hello, world" passes (the comma is 44),
		/// "Hi!" fails on "!" (33), and a count of 0 returns true.
		/// </summary>
		public static bool IsPlainTextBlock(byte[] data, int offset, int count)
		{
			int limit = 5000;
			if (count < 5000)
			{
				limit = count;
			}
			for (int index = offset; index < offset + limit; index++)
			{
				if ((data[index] < 43 && data[index] != 32 && data[index] != 13 && data[index] != 10 && data[index] != 9) || data[index] > 122)
				{
					return false;
				}
			}
			return true;
		}
        public static byte[] ColonBytes = new byte[] { 58 };
	}
#pragma warning restore 1591
}
