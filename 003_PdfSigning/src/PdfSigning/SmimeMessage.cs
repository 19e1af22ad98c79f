/*
 * Runs S/MIME signing, encryption, decryption and verification through one stateful object.
 * Callers configure it with setters or text config lines, then start a run with RunOperation or
 * RunOperationAsync and an operation code. Each run clears Digest, stores the code in
 * OperationState, and opens streams with PrepareStreams from a caller stream, a file name or a
 * byte array. It then dispatches to a per-operation method and finishes with CleanupStreams, which
 * closes owned streams and captures in-memory output. Each operation method either hands the
 * streams to the native SmimeMessageProcessor, when UseNativeProcessor says so, or copies many
 * fields onto a freshly built SmimeEncoder or SecureMimeProcessor. Recipients holds the headers
 * that describe the input, and Signers receives the headers produced by the encoder or processor.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace PdfSigning
{
	/// <summary>
	/// Every run shares OperationState, activeInput, activeOutput and currentProcessor, so calls on
	/// one instance must not overlap. Settings persist from run to run until Reset or a setter
	/// changes them.
	/// </summary>
	internal class SmimeMessage : SecurityProviderBase
	{
		/// <summary>
		/// Hash selectors read by ComputeDigest. HashDefault (0) and any unlisted value make
		/// ComputeDigest return without touching Digest.
		/// </summary>
		public const int HashDefault = 0;

		public const int HashSha1 = 1;

		public const int HashMd5 = 2;

		public const int HashSha224 = 3;

		public const int HashSha256 = 4;

		public const int HashSha384 = 5;

		public const int HashSha512 = 6;

		/// <summary>
		/// Operation codes stored in OperationState and switched on by RunOperation and
		/// RunOperationAsync. Codes 0 and 1 only reset the object. Codes 2 to 9 open streams first.
		/// The public Encrypt, Sign and Verify methods pass these numbers as literals.
		/// </summary>
		internal const int OpNone = 0;

		internal const int OpClear = 1;

		internal const int OpEncrypt = 2;

		internal const int OpSign = 3;

		internal const int OpSignAndEncrypt = 4;

		internal const int OpDecrypt = 5;

		internal const int OpVerify = 6;

		internal const int OpDecryptAndVerify = 7;

		internal const int OpDecodeEnvelope = 8;

		internal const int OpReadSigned = 9;

		/// <summary>
		/// Values meant for the RecipientInfoType and SignerInfoType config keys. The chosen value
		/// goes unchanged to SmimeEncoder as its encryption flags and digest algorithm id.
		/// </summary>
		public const int RecipientInfoIssuerSerial = 0;

		public const int RecipientInfoSubjectKeyId = 1;

		public const int SignerInfoIssuerSerial = 0;

		public const int SignerInfoSubjectKeyId = 1;

		/// <summary>
		/// Holds the running operation code. A successful run sets it back to 0, but a run that
		/// throws leaves it set. UseNativeProcessor, PrepareStreams and CleanupStreams all read it,
		/// so it must be set before they are called.
		/// </summary>
		protected internal int OperationState;

		/// <summary>
		/// Symmetric key size in bits, derived by SetAlgorithm from the algorithm name. It is 0
		/// when the name carries no size.
		/// </summary>
		protected internal int KeySize;

		/// <summary>
		/// Passed to every SmimeEncoder stream. The ApplyB64Encoding config key also sets
		/// OpaqueEncoding to its inverse; the plain setters change only one of the two.
		/// </summary>
		protected internal bool ApplyBase64Encoding = true;

		protected internal bool OpaqueEncoding;

		/// <summary>
		/// Read by ComputeDigest. The signing paths set it to 0 before encoding.
		/// </summary>
		protected internal int HashAlgorithm;

		/// <summary>
		/// True when PrepareStreams created the stream itself from a file or byte array, so the
		/// cleanup code must close it. A caller's stream is closed only when the matching close
		/// flag is set.
		/// </summary>
		protected internal bool OwnsInputStream;

		protected internal bool OwnsOutputStream;

		protected internal bool UseSigning;

		protected internal bool UseEncryption;

		protected internal bool UseTripleDes;

		protected internal bool IncludeHeaders;

		protected internal bool UseOaep;

		protected internal bool UsePss;

		protected internal bool RequireOaep;

		protected internal bool RequirePss;

		/// <summary>
		/// Can be read or changed through config only when RequiresFallback is true. It is
		/// forwarded to the encoder's SetUseStrongCipher.
		/// </summary>
		protected internal bool GenerateSignatureTimestamp = true;

		/// <summary>
		/// When false, the encoder receives an empty header string instead of ContentHeaders.
		/// </summary>
		protected internal bool IncludeInternalHeaders = true;

		/// <summary>
		/// Forwarded as SetNormalizeLineEndings to the processors that decrypt, verify or
		/// decompress.
		/// </summary>
		protected internal bool ParseInternalHeaders = true;

		protected internal bool UseRandomFilling = true;

		protected internal bool WrapDigestInfo = true;

		private bool useAlgorithmOids;

		private bool verifyCertChain;

		private bool normalizeMic;

		private bool normalizeCrlf;

		private bool overwrite = true;

		private bool decodeTransferEncoding;

		/// <summary>
		/// Both default to 0, and the config keys store any integer given to them.
		/// </summary>
		private int signerInfoType;

		private int recipientInfoType;

		/// <summary>
		/// Caller-supplied streams. When a stream is null, PrepareStreams falls back to the file
		/// name, then to the byte array or an in-memory buffer.
		/// </summary>
		protected internal App.Core.ByteStream InputStream;

		protected internal App.Core.ByteStream OutputStream;

		/// <summary>
		/// Built in the constructor. SetLogging only toggles header folding on it.
		/// </summary>
		protected internal MimeMessage Logger;

		protected internal Certificate2 SigningCertificate;

		protected internal Certificate2 DecryptionCertificate;

		protected internal Certificate2 EncryptionCertificateStore;

		protected internal Certificate2 SigningCertificateStore;

		/// <summary>
		/// Created lazily by GetProcessor and kept for the object's lifetime.
		/// </summary>
		private object processor;

		/// <summary>
		/// Set only when the constructor's first argument implements ITextEvents. Otherwise it
		/// stays null and OnError does nothing.
		/// </summary>
		private ITextEvents events;

		private string inputFile;

		private byte[] inputData;

		private string outputFile;

		private byte[] outputData;

		/// <summary>
		/// The stream actually read during a run. Header sniffing and CRLF normalization may
		/// replace it with a BufferedLineStream wrapper.
		/// </summary>
		private App.Core.ByteStream activeInput;

		private App.Core.ByteStream activeOutput;

		/// <summary>
		/// When set, CleanupStreams also closes caller-owned streams after a successful run.
		/// </summary>
		private bool closeInputStream;

		private bool closeOutputStream;

		/// <summary>
		/// OAEP settings forwarded to SmimeEncoder. The RSA hash defaults to sha256; the MGF1 hash
		/// and the params stay empty until set.
		/// </summary>
		private string oaepRsaHashAlgorithm = "sha256";

		private string oaepMgf1HashAlgorithm = "";

		private string oaepParams = "";

		/// <summary>
		/// Headers describing the input content. ReadHeaderBlock fills it from a leading header
		/// block. PrepareContentHeaders clones it into ContentHeaders, and processors receive it as
		/// text.
		/// </summary>
		protected internal App.Core.ObjectList Recipients = new App.Core.ObjectList();

		/// <summary>
		/// Headers of the produced message. ParseSigners refills it from encoder or processor
		/// output, and the Signed and Enveloped checks inspect it.
		/// </summary>
		protected internal App.Core.ObjectList Signers = new App.Core.ObjectList();

		protected internal string InputContentType = "";

		protected internal string InputContentTransferEncoding = "";

		/// <summary>
		/// Forwarded as SetAutoDecodeEncodings to the processors.
		/// </summary>
		private bool processTransferEncoding = true;

		/// <summary>
		/// Recipient certificates. RequireEncryptionCertificate needs at least one entry with
		/// non-empty raw data.
		/// </summary>
		protected internal App.Core.ObjectList EncryptionCertificates = new App.Core.ObjectList();

		protected internal App.Core.ObjectList SignerCertificates = new App.Core.ObjectList();

		protected internal string CustomProperty1 = "";

		protected internal string CustomProperty2 = "";

		protected internal string CustomProperty3 = "";

		/// <summary>
		/// Holds an OID string after SetAlgorithm has run, not the readable name.
		/// </summary>
		protected internal string AlgorithmName = "";

		/// <summary>
		/// Holds an OID after SetKeyEncryptionAlgorithm. The encoder receives it as its digest
		/// name.
		/// </summary>
		protected internal string KeyEncryptionAlgorithm = "";

		/// <summary>
		/// MIME header text given to the encoder. PrepareContentHeaders rebuilds it before each
		/// encrypt or sign run, while EncryptStreamOp uses it as it stands.
		/// </summary>
		protected internal string ContentHeaders = "";

		protected internal string CspName = "";

		protected internal string RecipientCertName = "";

		protected internal string RecipientCertFile = "";

		protected internal string SmimeCapabilities = "";

		protected internal string SignatureScheme = "";

		protected internal string EncryptionPaddingScheme = "";

		/// <summary>
		/// Written by ComputeDigest, VerifySignatureOp and SignAndEncryptOp. Every RunOperation
		/// call empties it first.
		/// </summary>
		protected internal byte[] Digest = EmptyBytes;

		/// <summary>
		/// Non-null only while VerifyMessage or VerifyMessageOp is running, so
		/// SetDecryptionCertificate can push a new certificate list into the live verification. The
		/// finally block in both methods clears it.
		/// </summary>
		private SecureMimeProcessor currentProcessor;

		/// <summary>
		/// Placed first in every list built by GetCertificateList.
		/// </summary>
		protected internal App.Core.ObjectList ExtraCertificates = new App.Core.ObjectList();

		/// <summary>
		/// Maps attribute OIDs to the short labels listed in the constructor.
		/// </summary>
		protected internal Hashtable DnAttributeNames = new Hashtable();

		/// <summary>
		/// a becomes the event sink only if it implements ITextEvents. b is given both to the base
		/// and to the Logger. Reset runs before the OID table is filled, so the defaults for
		/// algorithm, key encryption algorithm and content header are in place once construction
		/// ends.
		/// </summary>
		public SmimeMessage(object a, object b)
			: base(b)
		{
			if (a is ITextEvents)
			{
				events = (ITextEvents)a;
			}
			Logger = new MimeMessage(null, b);
			Reset();
			CoreUtilities.SyncSet(DnAttributeNames, "1.2.840.113549.1.9.1", "E");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.3", "CN");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.6", "C");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.7", "L");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.8", "S");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.9", "STREET");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.10", "O");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.11", "OU");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.12", "T");
			CoreUtilities.SyncSet(DnAttributeNames, "2.5.4.17", "PostalCode");
		}

		/// <summary>
		/// Public entry for config lines; it just forwards to ProcessConfigAsync.
		/// </summary>
		public async Task<string> ConfigAsync(ConfigLine a)
		{
			return await ProcessConfigAsync(a);
		}

		/// <summary>
		/// A bare key with no value reads a setting and returns it as text, and a key with a value
		/// writes the setting and returns an empty string. Names are tested in order and the first
		/// match wins. Read-only keys given a value, and unknown names, fall through to the base
		/// class. A few keys perform actions instead: VerifyMessageSignature, SignerCertsThumbprint
		/// and Decompress.
		/// </summary>
		protected internal override async Task<string> ProcessConfigAsync(ConfigLine a)
		{
			if (a.HasName("GenerateSignatureTimestamp"))
			{
				// The check runs before the bare-key test, so reading the value also throws when
				// RequiresFallback is false.
				if (!RequiresFallback())
				{
					throw new PdfException(10204, "Generating timestamps is not configurable when using the Crypto API.");
				}
				if (!a.IsBareKey())
				{
					GenerateSignatureTimestamp = a.GetBoolValue();
					return "";
				}
				// bool.ToString yields "True" or "False", and the same holds for every flag read
				// below.
				return GenerateSignatureTimestamp.ToString() ?? "";
			}
			if (a.HasName("IncludeHeaders"))
			{
				if (!a.IsBareKey())
				{
					IncludeHeaders = a.GetBoolValue();
					return "";
				}
				return IncludeHeaders.ToString() ?? "";
			}
			if (a.HasName("UseRandomFilling"))
			{
				if (!a.IsBareKey())
				{
					UseRandomFilling = a.GetBoolValue();
					return "";
				}
				return UseRandomFilling.ToString() ?? "";
			}
			if (a.HasName("RecipientCert"))
			{
				if (!a.IsBareKey())
				{
					RecipientCertName = a.GetRawValue();
					return "";
				}
				return RecipientCertName;
			}
			if (a.HasName("RecipientCertFile"))
			{
				if (!a.IsBareKey())
				{
					RecipientCertFile = a.GetRawValue();
					return "";
				}
				return RecipientCertFile;
			}
			if (a.HasName("ApplyB64Encoding"))
			{
				if (!a.IsBareKey())
				{
					ApplyBase64Encoding = a.GetBoolValue();
					// Example: ApplyB64Encoding=false sets ApplyBase64Encoding to false and
					// OpaqueEncoding to true.
					OpaqueEncoding = !ApplyBase64Encoding;
					return "";
				}
				return ApplyBase64Encoding.ToString() ?? "";
			}
			if (a.HasName("ParseInternalHeaders"))
			{
				if (!a.IsBareKey())
				{
					ParseInternalHeaders = a.GetBoolValue();
					return "";
				}
				return ParseInternalHeaders.ToString() ?? "";
			}
			if (a.HasName("IncludeInternalHeaders"))
			{
				if (!a.IsBareKey())
				{
					IncludeInternalHeaders = a.GetBoolValue();
					return "";
				}
				return IncludeInternalHeaders.ToString() ?? "";
			}
			// Read-only. Given a value, the line matches none of the later checks and reaches the
			// base class.
			if (a.HasName("InputMessageSigned") && a.IsBareKey())
			{
				// Inspects the Recipients header text, which holds the input's headers once a
				// header block has been read.
				return IsSignedInput().ToString() ?? "";
			}
			if (a.HasName("InputMessageEncrypted") && a.IsBareKey())
			{
				return IsEncryptedInput().ToString() ?? "";
			}
			if (a.HasName("useOAEP"))
			{
				if (!a.IsBareKey())
				{
					UseOaep = a.GetBoolValue();
					return "";
				}
				return UseOaep.ToString() ?? "";
			}
			if (a.HasName("OAEPRSAHashAlgorithm"))
			{
				if (a.IsBareKey())
				{
					return GetOaepRsaHashAlgorithm() ?? "";
				}
				// Stored as given, with no check that the name is a known hash.
				SetOaepRsaHashAlgorithm(a.GetRawValue());
				return "";
			}
			if (a.HasName("OAEPMGF1HashAlgorithm"))
			{
				if (a.IsBareKey())
				{
					return GetOaepMgf1HashAlgorithm() ?? "";
				}
				SetOaepMgf1HashAlgorithm(a.GetRawValue());
				return "";
			}
			if (a.HasName("OAEPParams"))
			{
				if (a.IsBareKey())
				{
					return GetOaepParams() ?? "";
				}
				SetOaepParams(a.GetRawValue());
				return "";
			}
			if (a.HasName("NormalizeMIC"))
			{
				if (a.IsBareKey())
				{
					return normalizeMic.ToString() ?? "";
				}
				normalizeMic = a.GetBoolValue();
				return "";
			}
			if (a.HasName("NormalizeCRLF"))
			{
				if (a.IsBareKey())
				{
					return normalizeCrlf.ToString() ?? "";
				}
				normalizeCrlf = a.GetBoolValue();
				return "";
			}
			if (a.HasName("UsePSS"))
			{
				if (!a.IsBareKey())
				{
					UsePss = a.GetBoolValue();
					return "";
				}
				return UsePss.ToString() ?? "";
			}
			if (a.HasName("RequireOAEP"))
			{
				if (!a.IsBareKey())
				{
					RequireOaep = a.GetBoolValue();
					return "";
				}
				return RequireOaep.ToString() ?? "";
			}
			if (a.HasName("RequirePSS"))
			{
				if (!a.IsBareKey())
				{
					RequirePss = a.GetBoolValue();
					return "";
				}
				return RequirePss.ToString() ?? "";
			}
			if (a.HasName("WrapDigestInfo"))
			{
				if (a.IsBareKey())
				{
					return GetWrapDigestInfo().ToString() ?? "";
				}
				SetWrapDigestInfo(a.GetBoolValue());
				return "";
			}
			if (a.HasName("CloseInputStreamAfterProcess"))
			{
				if (a.IsBareKey())
				{
					return closeInputStream.ToString() ?? "";
				}
				closeInputStream = a.GetBoolValue();
				return "";
			}
			if (a.HasName("CloseOutputStreamAfterProcess"))
			{
				if (a.IsBareKey())
				{
					return closeOutputStream.ToString() ?? "";
				}
				closeOutputStream = a.GetBoolValue();
				return "";
			}
			if (a.HasName("SMIMECapabilities"))
			{
				if (a.IsBareKey())
				{
					return SmimeCapabilities;
				}
				SmimeCapabilities = a.GetValue();
				return "";
			}
			if (a.HasName("SignatureScheme") && a.IsBareKey())
			{
				return SignatureScheme;
			}
			if (a.HasName("EncryptionPaddingScheme") && a.IsBareKey())
			{
				return EncryptionPaddingScheme;
			}
			if (a.HasName("InputContentType"))
			{
				if (a.IsBareKey())
				{
					return InputContentType;
				}
				InputContentType = a.GetRawValue();
				return "";
			}
			if (a.HasName("InputContentTransferEncoding"))
			{
				if (a.IsBareKey())
				{
					return InputContentTransferEncoding;
				}
				InputContentTransferEncoding = a.GetRawValue();
				return "";
			}
			if (a.HasName("RecipientInfoType"))
			{
				if (a.IsBareKey())
				{
					return recipientInfoType.ToString() ?? "";
				}
				// Any integer is stored. The RecipientInfo constants name 0 and 1.
				recipientInfoType = a.GetIntValue();
				return "";
			}
			if (a.HasName("SignerInfoType"))
			{
				if (a.IsBareKey())
				{
					return signerInfoType.ToString() ?? "";
				}
				signerInfoType = a.GetIntValue();
				return "";
			}
			if (a.HasName("UseAlgorithmOIDS"))
			{
				if (a.IsBareKey())
				{
					return useAlgorithmOids.ToString() ?? "";
				}
				useAlgorithmOids = a.GetBoolValue();
				return "";
			}
			if (a.HasName("VerifyCertChain"))
			{
				if (a.IsBareKey())
				{
					return verifyCertChain.ToString() ?? "";
				}
				verifyCertChain = a.GetBoolValue();
				return "";
			}
			if (a.HasName("VerifyMessageSignature") && !a.IsBareKey())
			{
				// The value must be exactly two comma-separated base64 parts, such as "X,Y", which
				// give the two arrays passed in that order. "X" or "X,Y,Z" throws before anything
				// is decoded.
				string[] array = StringUtil.Split(a.GetValue(), ",", true);
				if (array.Length != 2)
				{
					throw new PdfException(0, "Invalid input parameters.");
				}
				byte[] bytes = StringUtil.DecodeBase64(array[0]);
				byte[] bytes2 = StringUtil.DecodeBase64(array[1]);
				await VerifySignatureOp(bytes, bytes2);
				return "";
			}
			if (a.HasName("SignerCertsThumbprint") && !a.IsBareKey())
			{
				// Returns the SHA-256 thumbprints of the certificates embedded in the decoded
				// structure, one per line.
				byte[] a2 = StringUtil.DecodeBase64(a.GetValue());
				return GetSignerCertsThumbprint(a2);
			}
			if (a.HasName("ProcessTransferEncodingForResult"))
			{
				if (a.IsBareKey())
				{
					return processTransferEncoding.ToString() ?? "";
				}
				processTransferEncoding = a.GetBoolValue();
				return "";
			}
			// Runs whether or not a value is given, and always returns an empty string.
			if (a.HasName("Decompress"))
			{
				await DecompressAsync();
				return "";
			}
			// The base class reads or stores the FIPS flag first. When the flag is turned on while
			// the algorithm is the 3DES OID and the engine disallows that cipher in FIPS mode, the
			// algorithm switches to AESCBC256.
			if (a.HasName("UseFIPSCompliantAPI"))
			{
				if (a.IsBareKey())
				{
					return await base.ProcessConfigAsync(a);
				}
				await base.ProcessConfigAsync(a);
				// The comparison works on OIDs because SetAlgorithm stores AlgorithmName as an
				// OID.
				if (a.GetBoolValue() && AlgorithmName.Equals(AlgorithmOid.NameToOid("3DES")) && !CryptoEngine.IsSymmetricAllowedInFips())
				{
					SetAlgorithm("AESCBC256");
				}
			}
			else if (a.HasName("UseCryptoAPI"))
			{
				if (!a.IsBareKey())
				{
					// Turning the option on is refused off Windows. SetFlagBit receives the
					// inverse value, so UseCryptoAPI=true calls SetFlagBit(false), and a read
					// returns !RequiresFallback().
					if (!IsWindows() && a.GetBoolValue())
					{
						throw new PdfException(702, "UseCryptoAPI is not supported on this operating system.");
					}
					SetFlagBit(!a.GetBoolValue());
					return "";
				}
				return (!RequiresFallback()).ToString() ?? "";
			}
			else if (a.HasName("CSP"))
			{
				// CSP is available only while RequiresFallback is false. As with the timestamp
				// key, a plain read also throws otherwise.
				if (RequiresFallback())
				{
					throw new PdfException(10204, "Getting the CSP is not available when not using the Crypto API.");
				}
				if (!a.IsBareKey())
				{
					SetCspName(a.GetValue());
					return "";
				}
				return GetCspName();
			}
			else if (a.HasName("UseInternalSecurityAPI"))
			{
				// Mirror of UseCryptoAPI: the value goes to SetFlagBit unchanged, and a read
				// returns RequiresFallback().
				if (!a.IsBareKey())
				{
					SetFlagBit(a.GetBoolValue());
					return "";
				}
				return RequiresFallback().ToString() ?? "";
			}
			return await base.ProcessConfigAsync(a);
		}

		/// <summary>
		/// Both variants check the Signers headers, which describe the produced message, not the
		/// input stream. The async variant never awaits.
		/// </summary>
		public async Task<bool> IsSignedAsync()
		{
			return CheckSignedContentType();
		}

		public bool IsSignedMessage()
		{
			return CheckSignedContentType();
		}

		/// <summary>
		/// True when the Signers header text contains "enveloped-data" in any letter case.
		/// </summary>
		public async Task<bool> IsEnvelopedAsync()
		{
			return CheckEnvelopedContentType();
		}

		public bool IsEnvelopedMessage()
		{
			return CheckEnvelopedContentType();
		}

		/// <summary>
		/// The streams are only stored here and are opened at the next run. Passing null makes
		/// PrepareStreams fall back to the file or byte input.
		/// </summary>
		public async Task SetOutputStreamAsync(App.Core.ByteStream a)
		{
			OutputStream = a;
		}

		public void SetInputStream(App.Core.ByteStream a)
		{
			InputStream = a;
		}

		public async Task SetInputStreamAsync(App.Core.ByteStream a)
		{
			InputStream = a;
		}

		public void SetOutputStream(App.Core.ByteStream a)
		{
			OutputStream = a;
		}

		/// <summary>
		/// Parses the bytes into a certificate and appends it, keeping duplicates.
		/// </summary>
		public async Task AddEncryptionCertAsync(byte[] a)
		{
			Certificate2 item = new Certificate2(a);
			EncryptionCertificates.Add(item);
		}

		public void AddEncryptionCert(byte[] a)
		{
			Certificate2 item = new Certificate2(a);
			EncryptionCertificates.Add(item);
		}

		/// <summary>
		/// Each public operation pairs an async method with a sync twin that passes the same
		/// literal code to RunOperationAsync or RunOperation.
		/// </summary>
		public async Task EncryptAsync()
		{
			await RunOperationAsync(2);
		}

		public void EncryptSync()
		{
			RunOperation(2);
		}

		public async Task SignAsync()
		{
			await RunOperationAsync(3);
		}

		public void SignSync()
		{
			RunOperation(3);
		}

		public async Task SignAndEncryptAsync()
		{
			await RunOperationAsync(4);
		}

		public void SignAndEncryptSync()
		{
			RunOperation(4);
		}

		public async Task DecryptAsync()
		{
			await RunOperationAsync(5);
		}

		public void DecryptSync()
		{
			RunOperation(5);
		}

		public async Task DecryptAndVerifyAsync()
		{
			await RunOperationAsync(7);
		}

		public void DecryptAndVerifySync()
		{
			RunOperation(7);
		}

		public async Task DecompressAsync2()
		{
			await RunOperationAsync(7);
		}

		public void DecompressSync()
		{
			RunOperation(7);
		}

		public async Task VerifyAsync()
		{
			await RunOperationAsync(6);
		}

		public void VerifySync()
		{
			RunOperation(6);
		}

		public void SetHashAlgorithm(int a)
		{
			HashAlgorithm = a;
		}

		/// <summary>
		/// A null certificate is accepted and clears the setting. A certificate whose store is an
		/// EdDSA store is rejected.
		/// </summary>
		public void SetSigningCertificate(Certificate2 a)
		{
			if (a != null && a.IsEdDsaStore())
			{
				throw new PdfException(ErrorPlatformUnavailable, "The SecurityKey store type is not supported for this operation.");
			}
			SigningCertificate = a;
		}

		public Certificate2 GetSigningCertificate()
		{
			return SigningCertificate;
		}

		public void SetSigningCertificateStore(Certificate2 a)
		{
			SigningCertificateStore = a;
		}

		public Certificate2 GetSigningCertificateStore()
		{
			return SigningCertificateStore;
		}

		public void SetEncryptionCertificateStore(Certificate2 a)
		{
			EncryptionCertificateStore = a;
		}

		/// <summary>
		/// While a verification is running, the live processor receives the rebuilt list at once:
		/// ExtraCertificates followed by this certificate.
		/// </summary>
		public void SetDecryptionCertificate(Certificate2 a)
		{
			DecryptionCertificate = a;
			if (currentProcessor != null)
			{
				currentProcessor.SetCertificateList(GetCertificateList());
			}
		}

		public Certificate2 GetDecryptionCertificate()
		{
			return DecryptionCertificate;
		}

		public App.Core.ObjectList GetExtraCertificates()
		{
			return ExtraCertificates;
		}

		public void SetOpaqueEncoding(bool a)
		{
			OpaqueEncoding = a;
		}

		public bool GetOpaqueEncoding()
		{
			return OpaqueEncoding;
		}

		public void SetUseSigning(bool a)
		{
			UseSigning = a;
		}

		public bool GetUseSigning()
		{
			return UseSigning;
		}

		public void SetWrapDigestInfo(bool a)
		{
			WrapDigestInfo = a;
		}

		public bool GetWrapDigestInfo()
		{
			return WrapDigestInfo;
		}

		/// <summary>
		/// Uppercases and normalizes the name, derives KeySize from it, and only then replaces
		/// AlgorithmName with its OID. Example: "aescbc192" becomes "AESCBC192", KeySize becomes
		/// 192 and AlgorithmName becomes that name's OID. Names with no size, such as "3DES", give
		/// KeySize 0.
		/// </summary>
		public void SetAlgorithm(string a)
		{
			a = a.ToUpper(CultureInfo.InvariantCulture);
			AlgorithmName = StringUtil.Normalize(a);
			if (AlgorithmName.Equals("RC2CBC40"))
			{
				KeySize = 40;
			}
			else if (AlgorithmName.Equals("RC2CBC64"))
			{
				KeySize = 64;
			}
			else if (AlgorithmName.Equals("RC2CBC128"))
			{
				KeySize = 128;
			}
			else if (AlgorithmName.Equals("AESCBC128") || AlgorithmName.Equals("AESGCM") || AlgorithmName.Equals("AESGCM128"))
			{
				KeySize = 128;
			}
			else if (AlgorithmName.Equals("AESCBC192") || AlgorithmName.Equals("AESGCM192"))
			{
				KeySize = 192;
			}
			else if (AlgorithmName.Equals("AESCBC256") || AlgorithmName.Equals("AESGCM256"))
			{
				KeySize = 256;
			}
			else
			{
				KeySize = 0;
			}
			// All later comparisons against AlgorithmName must use OIDs, since this line replaces
			// the name with one.
			AlgorithmName = AlgorithmOid.NameToOid(AlgorithmName);
			// For these two OIDs, a size of 0 (a name without an explicit size, or an OID passed
			// in directly) becomes 128.
			if ((AlgorithmName.Equals("1.2.840.113549.3.2") || AlgorithmName.Equals("2.16.840.1.101.3.4.1.2")) && KeySize == 0)
			{
				KeySize = 128;
			}
		}

		public string GetAlgorithmName()
		{
			return AlgorithmName;
		}

		public void SetEncryptionEnabled(bool a)
		{
			UseEncryption = a;
		}

		public bool IsEncryptionEnabled()
		{
			return UseEncryption;
		}

		public void SetContentHeaders(string a)
		{
			ContentHeaders = StringUtil.Normalize(a);
		}

		public string GetContentHeaders()
		{
			return ContentHeaders;
		}

		public void SetUseTripleDes(bool a)
		{
			UseTripleDes = a;
		}

		public bool GetUseTripleDes()
		{
			return UseTripleDes;
		}

		public void SetIncludeHeaders(bool a)
		{
			IncludeHeaders = a;
		}

		public bool GetIncludeHeaders()
		{
			return IncludeHeaders;
		}

		public void SetOverwrite(bool a)
		{
			overwrite = a;
		}

		public bool GetOverwrite()
		{
			return overwrite;
		}

		public App.Core.ObjectList GetRecipients()
		{
			return Recipients;
		}

		public string RecipientsToString()
		{
			return ContentHeadersToString(Recipients);
		}

		public void SetRecipients(App.Core.ObjectList a)
		{
			Recipients = a;
		}

		public void ParseRecipients(string a)
		{
			MessageHeaders.ParseInto(Recipients, a);
		}

		public App.Core.ObjectList GetSigners()
		{
			return Signers;
		}

		/// <summary>
		/// Each entry becomes "Label:" followed by " value" and NewLine, so Content-Type with
		/// text/plain becomes "Content-Type: text/plain". An entry with an empty label becomes "
		/// value". Every entry must be a NameWithText or the cast throws.
		/// </summary>
		public string ContentHeadersToString(App.Core.ObjectList a)
		{
			string text = "";
			for (int i = 0; i < a.Count; i++)
			{
				if (((NameWithText)a[i]).GetLabel().Length > 0)
				{
					text = text + ((NameWithText)a[i]).GetLabel() + ":";
				}
				text = text + " " + ((NameWithText)a[i]).GetValue() + NewLine;
			}
			return text;
		}

		public void SetSigners(App.Core.ObjectList a)
		{
			Signers = a;
		}

		public void ParseSigners(string a)
		{
			MessageHeaders.ParseInto(Signers, a);
		}

		public string SignersToString()
		{
			return ContentHeadersToString(Signers);
		}

		/// <summary>
		/// Example: Signers containing Content-Type: multipart/signed;
		/// protocol="application/pkcs7-signature" returns true. Matches are substring tests, so the
		/// marker may appear in any header.
		/// </summary>
		public bool CheckSignedContentType()
		{
			string text = ContentHeadersToString(Signers).ToLower(CultureInfo.InvariantCulture);
			if (text.IndexOf("application/pkcs7-signature", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			if (text.IndexOf("application/x-pkcs7-signature", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			if (text.IndexOf("signed-data", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			return false;
		}

		public bool CheckEnvelopedContentType()
		{
			if (ContentHeadersToString(Signers).ToLower(CultureInfo.InvariantCulture).ToLower(CultureInfo.InvariantCulture).IndexOf("enveloped-data", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Uses the same three markers as CheckSignedContentType, but on the input-side Recipients
		/// headers.
		/// </summary>
		public bool IsSignedInput()
		{
			string text = ContentHeadersToString(Recipients).ToLower(CultureInfo.InvariantCulture);
			if (text.IndexOf("application/pkcs7-signature", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			if (text.IndexOf("application/x-pkcs7-signature", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			if (text.IndexOf("signed-data", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Any pkcs7-mime content type counts, whatever its smime-type parameter, so the
		/// "enveloped-data" test only adds cases that lack those type names.
		/// </summary>
		public bool IsEncryptedInput()
		{
			string text = ContentHeadersToString(Recipients).ToLower(CultureInfo.InvariantCulture);
			if (text.IndexOf("application/pkcs7-mime", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			if (text.IndexOf("application/x-pkcs7-mime", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			if (text.ToLower(CultureInfo.InvariantCulture).IndexOf("enveloped-data", StringComparison.OrdinalIgnoreCase) != -1)
			{
				return true;
			}
			return false;
		}

		public void SetEncryptionCertificates(App.Core.ObjectList a)
		{
			EncryptionCertificates = a;
		}

		public App.Core.ObjectList GetEncryptionCertificates()
		{
			return EncryptionCertificates;
		}

		public App.Core.ObjectList GetSignerCertificates()
		{
			return SignerCertificates;
		}

		public string GetKeyEncryptionAlgorithm()
		{
			return KeyEncryptionAlgorithm;
		}

		public void SetKeyEncryptionAlgorithm(string a)
		{
			// Follows the same uppercase, normalize and name-to-OID path as SetAlgorithm, but
			// derives no key size. Reset sets it to SHA256.
			a = a.ToUpper(CultureInfo.InvariantCulture);
			KeyEncryptionAlgorithm = AlgorithmOid.NameToOid(StringUtil.Normalize(a));
		}

		public string GetCustomProperty1()
		{
			return CustomProperty1;
		}

		public void SetCustomProperty1(string a)
		{
			CustomProperty1 = a;
		}

		public string GetCustomProperty2()
		{
			return CustomProperty2;
		}

		public void SetCustomProperty2(string a)
		{
			CustomProperty2 = a;
		}

		public string GetCustomProperty3()
		{
			return CustomProperty3;
		}

		public void SetCustomProperty3(string a)
		{
			CustomProperty3 = a;
		}

		/// <summary>
		/// Returns the hex form of Digest as bytes, so a 32-byte SHA-256 digest gives 64
		/// characters. Any exception from encoding returns null.
		/// </summary>
		public byte[] GetDigestBytes()
		{
			try
			{
				return StringUtil.EncodeHex(Digest, false);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public bool GetUseRandomFilling()
		{
			return ApplyBase64Encoding;
		}

		public void SetUseRandomFilling(bool a)
		{
			ApplyBase64Encoding = a;
		}

		public void SetLogging(bool a)
		{
			Logger.SetDontFoldHeaders(a);
		}

		protected internal string GetCspName()
		{
			return CspName;
		}

		protected internal void SetCspName(string a)
		{
			CspName = a;
		}

		/// <summary>
		/// Writes "Label: value" per line, or only the value when the label is empty. This format
		/// feeds ContentHeaders and several processor calls, while ContentHeadersToString's spacing
		/// feeds the others.
		/// </summary>
		public string HeadersToString(App.Core.ObjectList a)
		{
			string text = "";
			for (int i = 0; i < a.Count; i++)
			{
				NameWithText header = (NameWithText)a[i];
				if (header.GetLabel().Length > 0)
				{
					text = text + header.GetLabel() + ": ";
				}
				text = text + header.GetValue() + NewLine;
			}
			return text;
		}

		public string OutputHeadersString()
		{
			return HeadersToString(Signers);
		}

		public bool GetUsePss()
		{
			return UsePss;
		}

		public void SetUsePss(bool a)
		{
			UsePss = a;
		}

		public bool GetUseEncryption()
		{
			return UseOaep;
		}

		public void SetUseEncryption(bool a)
		{
			UseOaep = a;
		}

		public void SetOaepRsaHashAlgorithm(string a)
		{
			oaepRsaHashAlgorithm = a;
		}

		public string GetOaepRsaHashAlgorithm()
		{
			return oaepRsaHashAlgorithm;
		}

		public string GetOaepMgf1HashAlgorithm()
		{
			return oaepMgf1HashAlgorithm;
		}

		public void SetOaepMgf1HashAlgorithm(string a)
		{
			oaepMgf1HashAlgorithm = a;
		}

		public void SetOaepParams(string a)
		{
			oaepParams = a;
		}

		public string GetOaepParams()
		{
			return oaepParams;
		}

		/// <summary>
		/// Created once per SmimeMessage with this instance, and reused by every native-path call
		/// and by the error and cleanup hooks.
		/// </summary>
		private SmimeMessageProcessor GetProcessor()
		{
			if (processor == null)
			{
				processor = new SmimeMessageProcessor(this);
			}
			return (SmimeMessageProcessor)processor;
		}

		/// <summary>
		/// Maps HashAlgorithm to an engine hash name. For example, 4 gives "sha-256" and a 32-byte
		/// Digest. The value 0 or any unknown value leaves Digest as it was.
		/// </summary>
		protected internal void ComputeDigest(byte[] a)
		{
			string algorithm = "";
			if (HashAlgorithm == 2)
			{
				algorithm = "md5";
			}
			else if (HashAlgorithm == 1)
			{
				algorithm = "sha1";
			}
			else if (HashAlgorithm == 4)
			{
				algorithm = "sha-256";
			}
			else if (HashAlgorithm == 5)
			{
				algorithm = "sha-384";
			}
			else if (HashAlgorithm == 6)
			{
				algorithm = "sha-512";
			}
			else if (HashAlgorithm == 3)
			{
				algorithm = "sha-224";
			}
			else
			{
				return;
			}
			Digest = CryptoEngine.ComputeHash(algorithm, a);
		}

		internal void ClearDigest()
		{
			Digest = EmptyBytes;
		}

		/// <summary>
		/// Restores per-message defaults. It clears the header lists, the recipient certificates,
		/// the input and output bytes and file names, sets 3DES and SHA256, and puts back the
		/// text/plain header. It leaves the caller streams, the signing certificate and store,
		/// ExtraCertificates, SignerCertificates and the OAEP settings untouched.
		/// </summary>
		public void Reset()
		{
			OperationState = 0;
			UseEncryption = true;
			UseSigning = true;
			inputData = EmptyBytes;
			outputData = EmptyBytes;
			Recipients.Clear();
			Signers.Clear();
			EncryptionCertificates.Clear();
			// Same call as UseInternalSecurityAPI=true.
			SetFlagBit(true);
			SetAlgorithm("3DES");
			SetKeyEncryptionAlgorithm("SHA256");
			ContentHeaders = "Content-Type: text/plain\r\n";
			inputFile = "";
			outputFile = "";
			closeInputStream = false;
			closeOutputStream = false;
			UseRandomFilling = true;
			InputContentType = "";
			InputContentTransferEncoding = "";
			DecryptionCertificate = null;
			overwrite = true;
			IncludeHeaders = false;
		}

		/// <summary>
		/// Codes 0 and 1 reset the object and return without touching streams. For a PdfException,
		/// the native path gets OnProcessed, while otherwise owned streams are closed, ignoring
		/// errors from closing, and the exception is rethrown. Exceptions of other types skip all
		/// cleanup. A successful run ends with CleanupStreams and OperationState back at 0.
		/// </summary>
		internal void RunOperation(int a)
		{
			ClearDigest();
			OperationState = a;
			// PrepareStreams runs outside the try block. If it throws, for example because the
			// output file exists and Overwrite is false, none of the cleanup below runs.
			if (a != 0 && a != 1)
			{
				PrepareStreams();
			}
			try
			{
				switch (a)
				{
				case 0:
				case 1:
					Reset();
					return;
				case 2:
					EncryptToStream();
					break;
				case 3:
					SignToStream();
					break;
				case 4:
					SignAndEncryptToStream();
					break;
				case 5:
					DecryptMessage();
					break;
				case 6:
					VerifyMessage();
					break;
				case 7:
					DecryptAndVerify();
					break;
				case 8:
					EncryptMessage();
					break;
				case 9:
					SignMessage();
					break;
				}
			}
			catch (PdfException ex)
			{
				if (UseNativeProcessor())
				{
					GetProcessor().OnProcessed();
				}
				else
				{
					try
					{
						if (OwnsInputStream)
						{
							activeInput.Close();
							activeInput = null;
						}
						if (OwnsOutputStream)
						{
							activeOutput.Close();
							activeOutput = null;
						}
					}
					catch (Exception)
					{
					}
				}
				throw ex;
			}
			CleanupStreams();
			OperationState = 0;
		}

		/// <summary>
		/// Same contract as RunOperation. Each code maps to the async counterpart of the sync
		/// method chosen there, and for codes 8 and 9 these have different names.
		/// </summary>
		internal async Task RunOperationAsync(int a)
		{
			ClearDigest();
			OperationState = a;
			if (a != 0 && a != 1)
			{
				PrepareStreams();
			}
			try
			{
				switch (a)
				{
				case 0:
				case 1:
					Reset();
					return;
				case 2:
					await EncryptContentOp();
					break;
				case 3:
					await SignOutputOp();
					break;
				case 4:
					await EncryptOutputOp();
					break;
				case 5:
					await DecryptMessageOp();
					break;
				case 6:
					await VerifyMessageOp();
					break;
				case 7:
					await DecryptVerifyOp();
					break;
				case 8:
					await ProcessSignedBodyOp();
					break;
				case 9:
					await AddCertificatesOp();
					break;
				}
			}
			catch (PdfException ex)
			{
				if (UseNativeProcessor())
				{
					GetProcessor().OnProcessed();
				}
				else
				{
					try
					{
						if (OwnsInputStream)
						{
							activeInput.Close();
							activeInput = null;
						}
						if (OwnsOutputStream)
						{
							activeOutput.Close();
							activeOutput = null;
						}
					}
					catch (Exception)
					{
					}
				}
				throw ex;
			}
			CleanupStreams();
			OperationState = 0;
		}

		/// <summary>
		/// Runs code 8 (OpDecodeEnvelope), which reaches ProcessSignedBodyOp. The next method runs
		/// code 9, which reaches AddCertificatesOp.
		/// </summary>
		public async Task ProcessEncryptOp()
		{
			await RunOperationAsync(8);
		}

		public async Task ProcessEncryptStreamOp()
		{
			await RunOperationAsync(9);
		}

		/// <summary>
		/// Code 8 body. It feeds the Recipients header text and the input to a
		/// CmsEnvelopeDecryptor, with lenient recipient matching tied to useAlgorithmOids. Nothing
		/// is written to activeOutput here, and for code 8 the stream helpers skip the native hooks
		/// and output capture.
		/// </summary>
		public void EncryptMessage()
		{
			CmsEnvelopeDecryptor obj = new CmsEnvelopeDecryptor(events);
			obj.SetLenientRecipientMatch(useAlgorithmOids);
			obj.DecodeStream(HeadersToString(Recipients), activeInput);
		}

		public async Task ProcessSignedBodyOp()
		{
			CmsEnvelopeDecryptor obj = new CmsEnvelopeDecryptor(events);
			obj.SetLenientRecipientMatch(useAlgorithmOids);
			await obj.DecodeStreamAsync(HeadersToString(Recipients), activeInput);
		}

		/// <summary>
		/// Code 9 body. When headers are expected or detected, it consumes the leading header block
		/// into Recipients. It then runs a signed, strict processor over the remaining input and
		/// writes to activeOutput.
		/// </summary>
		public void SignMessage()
		{
			// IncludeHeaders short-circuits the detection. HasSignatureHeader puts the peeked
			// bytes back into a buffered wrapper, so ReadHeaderBlock starts from the first byte.
			if (IncludeHeaders || HasSignatureHeader())
			{
				ReadHeaderBlock();
			}
			SecureMimeProcessor obj = new SecureMimeProcessor(events, SyncRoot, activeOutput);
			obj.SetIsSigned(true);
			obj.SetStrictVerification(true);
			obj.ProcessHeadersAndContent(RecipientsToString(), activeInput);
		}

		public async Task AddCertificatesOp()
		{
			if (IncludeHeaders || await IsSignedAsyncCheck())
			{
				await ReadBodyAsync();
			}
			SecureMimeProcessor obj = new SecureMimeProcessor(events, SyncRoot, activeOutput);
			obj.SetIsSigned(true);
			obj.SetStrictVerification(true);
			await obj.ProcessHeadersAndContentAsync(RecipientsToString(), activeInput);
		}

		/// <summary>
		/// On the native path, the streams and header lists are handed off. Otherwise it builds
		/// ContentHeaders, requires a recipient certificate, and configures the encoder with the
		/// algorithm OID, recipients, OAEP settings and recipient info type. It then copies the
		/// encoding stream to output. The encoder's headers are either written ahead of the body or
		/// kept in Signers.
		/// </summary>
		public void EncryptToStream()
		{
			if (UseNativeProcessor())
			{
				GetProcessor().Encrypt(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			PrepareContentHeaders(2);
			RequireEncryptionCertificate();
			SmimeEncoder obj = new SmimeEncoder(SyncRoot);
			obj.SetAlgorithm(AlgorithmName);
			obj.SetRecipients(EncryptionCertificates);
			obj.SetUseOaep(UseOaep);
			obj.SetHashAlgorithm(GetOaepRsaHashAlgorithm());
			obj.SetSignerIdentity(GetOaepMgf1HashAlgorithm());
			obj.SetRecipientIdentity(GetOaepParams());
			obj.SetEncryptionFlags(recipientInfoType);
			// The boolean flags differ per operation: (true,false,false) to encrypt,
			// (false,false,true) to sign, and (true,false,true) for both. The last argument is the
			// value EncryptStreamOp takes as d.
			App.Core.ByteStream input = obj.CreateEncodingStream(activeInput, true, false, false, IncludeInternalHeaders ? ContentHeaders : "", ApplyBase64Encoding, 0);
			try
			{
				// The headers are taken right after the stream is created, before any body byte is
				// read.
				if (IncludeHeaders)
				{
					activeOutput.Write(StringUtil.GetBytes(obj.GetMimeHeaders()));
				}
				else
				{
					ParseSigners(obj.GetMimeHeaders());
				}
				int num = 0;
				// Copies in 64 KiB chunks until Read returns 0.
				byte[] array = new byte[65536];
				while ((num = input.Read(array)) > 0)
				{
					activeOutput.Write(array, 0, num);
				}
			}
			catch (IOException ex)
			{
				throw new PdfException(10220, "Unable to encrypt stream (" + PdfException.FormatError(ex, true) + ").");
			}
		}

		/// <summary>
		/// Async twin of EncryptToStream. Only the copy loop awaits.
		/// </summary>
		public async Task EncryptContentOp()
		{
			if (UseNativeProcessor())
			{
				GetProcessor().Encrypt(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			PrepareContentHeaders(2);
			RequireEncryptionCertificate();
			SmimeEncoder obj = new SmimeEncoder(SyncRoot);
			obj.SetAlgorithm(AlgorithmName);
			obj.SetRecipients(EncryptionCertificates);
			obj.SetUseOaep(UseOaep);
			obj.SetHashAlgorithm(GetOaepRsaHashAlgorithm());
			obj.SetSignerIdentity(GetOaepMgf1HashAlgorithm());
			obj.SetRecipientIdentity(GetOaepParams());
			obj.SetEncryptionFlags(recipientInfoType);
			App.Core.ByteStream input = obj.CreateEncodingStream(activeInput, true, false, false, IncludeInternalHeaders ? ContentHeaders : "", ApplyBase64Encoding, 0);
			try
			{
				if (IncludeHeaders)
				{
					activeOutput.Write(StringUtil.GetBytes(obj.GetMimeHeaders()));
				}
				else
				{
					ParseSigners(obj.GetMimeHeaders());
				}
				int num = 0;
				byte[] array = new byte[65536];
				while ((num = await input.ReadAsync(array)) > 0)
				{
					await activeOutput.WriteAsync(array, 0, num);
				}
				array = null;
			}
			catch (IOException ex)
			{
				throw new PdfException(10220, "Unable to encrypt stream (" + PdfException.FormatError(ex, true) + ").");
			}
		}

		/// <summary>
		/// The signer certificate must hold a private key. Fields reach the encoder under other
		/// names, and the mapping must be kept when editing. OpaqueEncoding goes to
		/// SetIncludeSignerCertificate, UseSigning to SetDetachedSignature,
		/// GenerateSignatureTimestamp to SetUseStrongCipher, UseEncryption to SetEnableCipherAuth,
		/// UseTripleDes to SetIncludeSignedAttributes, WrapDigestInfo to SetUseRandomIv and UsePss
		/// to SetPreserveHeaders.
		/// </summary>
		public void SignToStream()
		{
			if (UseNativeProcessor())
			{
				GetProcessor().Sign(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			// May set decodeTransferEncoding, which is forwarded to the encoder further down, so
			// this call must come first.
			PrepareContentHeaders(3);
			RequireSigningCertificate();
			HashAlgorithm = 0;
			SmimeEncoder obj = new SmimeEncoder(SyncRoot);
			obj.SetIncludeSignerCertificate(OpaqueEncoding);
			obj.SetPrimaryCertificate(SigningCertificate);
			obj.SetDigestAlgorithmId(signerInfoType);
			obj.SetSecondaryCertificate(SigningCertificateStore);
			obj.SetDetachedSignature(UseSigning);
			obj.SetUseStrongCipher(GenerateSignatureTimestamp);
			obj.SetDigestName(KeyEncryptionAlgorithm);
			obj.SetEnableCipherAuth(UseEncryption);
			obj.SetIncludeSignedAttributes(UseTripleDes);
			obj.SetUseRandomIv(WrapDigestInfo);
			obj.SetPreserveHeaders(UsePss);
			obj.SetDecodeTransferEncoding(decodeTransferEncoding);
			obj.SetSignatureDescription(SmimeCapabilities);
			App.Core.ByteStream a = obj.CreateEncodingStream(activeInput, false, false, true, IncludeInternalHeaders ? ContentHeaders : "", ApplyBase64Encoding, 0);
			try
			{
				if (IncludeHeaders)
				{
					activeOutput.Write(StringUtil.GetBytes(obj.GetMimeHeaders()));
				}
				else
				{
					ParseSigners(obj.GetMimeHeaders());
				}
				int num = 0;
				byte[] array = new byte[65536];
				while ((num = a.Read(array)) > 0)
				{
					activeOutput.Write(array, 0, num);
				}
			}
			catch (IOException ex)
			{
				throw new PdfException(10220, "Unable to encrypt stream (" + PdfException.FormatError(ex, true) + ").");
			}
		}

		/// <summary>
		/// Async twin of SignToStream, with the same encoder mapping.
		/// </summary>
		public async Task SignOutputOp()
		{
			if (UseNativeProcessor())
			{
				GetProcessor().Sign(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			PrepareContentHeaders(3);
			RequireSigningCertificate();
			HashAlgorithm = 0;
			SmimeEncoder obj = new SmimeEncoder(SyncRoot);
			obj.SetIncludeSignerCertificate(OpaqueEncoding);
			obj.SetPrimaryCertificate(SigningCertificate);
			obj.SetDigestAlgorithmId(signerInfoType);
			obj.SetSecondaryCertificate(SigningCertificateStore);
			obj.SetDetachedSignature(UseSigning);
			obj.SetUseStrongCipher(GenerateSignatureTimestamp);
			obj.SetDigestName(KeyEncryptionAlgorithm);
			obj.SetEnableCipherAuth(UseEncryption);
			obj.SetIncludeSignedAttributes(UseTripleDes);
			obj.SetUseRandomIv(WrapDigestInfo);
			obj.SetPreserveHeaders(UsePss);
			obj.SetDecodeTransferEncoding(decodeTransferEncoding);
			obj.SetSignatureDescription(SmimeCapabilities);
			App.Core.ByteStream input = obj.CreateEncodingStream(activeInput, false, false, true, IncludeInternalHeaders ? ContentHeaders : "", ApplyBase64Encoding, 0);
			try
			{
				if (IncludeHeaders)
				{
					activeOutput.Write(StringUtil.GetBytes(obj.GetMimeHeaders()));
				}
				else
				{
					ParseSigners(obj.GetMimeHeaders());
				}
				int num = 0;
				byte[] array = new byte[65536];
				while ((num = await input.ReadAsync(array)) > 0)
				{
					await activeOutput.WriteAsync(array, 0, num);
				}
				array = null;
			}
			catch (IOException ex)
			{
				throw new PdfException(10220, "Unable to encrypt stream (" + PdfException.FormatError(ex, true) + ").");
			}
		}

		/// <summary>
		/// Only a recipient certificate is checked. The signing fields are mapped as in
		/// SignToStream and the encryption fields as in EncryptToStream.
		/// </summary>
		public void SignAndEncryptToStream()
		{
			if (UseNativeProcessor())
			{
				GetProcessor().SignThenEncrypt(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			PrepareContentHeaders(4);
			RequireEncryptionCertificate();
			HashAlgorithm = 0;
			SmimeEncoder obj = new SmimeEncoder(SyncRoot);
			obj.SetIncludeSignerCertificate(OpaqueEncoding);
			obj.SetPrimaryCertificate(SigningCertificate);
			obj.SetSecondaryCertificate(SigningCertificateStore);
			obj.SetDetachedSignature(UseSigning);
			obj.SetAlgorithm(AlgorithmName);
			obj.SetUseStrongCipher(GenerateSignatureTimestamp);
			obj.SetDigestName(KeyEncryptionAlgorithm);
			obj.SetEnableCipherAuth(UseEncryption);
			obj.SetIncludeSignedAttributes(UseTripleDes);
			obj.SetRecipients(EncryptionCertificates);
			obj.SetUseOaep(UseOaep);
			obj.SetHashAlgorithm(GetOaepRsaHashAlgorithm());
			obj.SetSignerIdentity(GetOaepMgf1HashAlgorithm());
			obj.SetRecipientIdentity(GetOaepParams());
			obj.SetUseRandomIv(WrapDigestInfo);
			obj.SetPreserveHeaders(UsePss);
			obj.SetDecodeTransferEncoding(decodeTransferEncoding);
			obj.SetEncryptionFlags(recipientInfoType);
			obj.SetDigestAlgorithmId(signerInfoType);
			obj.SetSignatureDescription(SmimeCapabilities);
			App.Core.ByteStream a = obj.CreateEncodingStream(activeInput, true, false, true, IncludeInternalHeaders ? ContentHeaders : "", ApplyBase64Encoding, 0);
			try
			{
				if (IncludeHeaders)
				{
					activeOutput.Write(StringUtil.GetBytes(obj.GetMimeHeaders()));
				}
				else
				{
					ParseSigners(obj.GetMimeHeaders());
				}
				int num = 0;
				byte[] array = new byte[65536];
				while ((num = a.Read(array)) > 0)
				{
					activeOutput.Write(array, 0, num);
				}
			}
			catch (IOException ex)
			{
				throw new PdfException(10220, "Unable to encrypt stream (" + PdfException.FormatError(ex, true) + ").");
			}
		}

		public async Task EncryptOutputOp()
		{
			if (UseNativeProcessor())
			{
				GetProcessor().SignThenEncrypt(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			PrepareContentHeaders(4);
			RequireEncryptionCertificate();
			HashAlgorithm = 0;
			SmimeEncoder obj = new SmimeEncoder(SyncRoot);
			obj.SetIncludeSignerCertificate(OpaqueEncoding);
			obj.SetPrimaryCertificate(SigningCertificate);
			obj.SetSecondaryCertificate(SigningCertificateStore);
			obj.SetDetachedSignature(UseSigning);
			obj.SetAlgorithm(AlgorithmName);
			obj.SetUseStrongCipher(GenerateSignatureTimestamp);
			obj.SetDigestName(KeyEncryptionAlgorithm);
			obj.SetEnableCipherAuth(UseEncryption);
			obj.SetIncludeSignedAttributes(UseTripleDes);
			obj.SetRecipients(EncryptionCertificates);
			obj.SetUseOaep(UseOaep);
			obj.SetHashAlgorithm(GetOaepRsaHashAlgorithm());
			obj.SetSignerIdentity(GetOaepMgf1HashAlgorithm());
			obj.SetRecipientIdentity(GetOaepParams());
			obj.SetUseRandomIv(WrapDigestInfo);
			obj.SetPreserveHeaders(UsePss);
			obj.SetDecodeTransferEncoding(decodeTransferEncoding);
			obj.SetEncryptionFlags(recipientInfoType);
			obj.SetDigestAlgorithmId(signerInfoType);
			obj.SetSignatureDescription(SmimeCapabilities);
			App.Core.ByteStream input = obj.CreateEncodingStream(activeInput, true, false, true, IncludeInternalHeaders ? ContentHeaders : "", ApplyBase64Encoding, 0);
			try
			{
				if (IncludeHeaders)
				{
					activeOutput.Write(StringUtil.GetBytes(obj.GetMimeHeaders()));
				}
				else
				{
					ParseSigners(obj.GetMimeHeaders());
				}
				int num = 0;
				byte[] array = new byte[65536];
				while ((num = await input.ReadAsync(array)) > 0)
				{
					await activeOutput.WriteAsync(array, 0, num);
				}
				array = null;
			}
			catch (IOException ex)
			{
				throw new PdfException(10220, "Unable to encrypt stream (" + PdfException.FormatError(ex, true) + ").");
			}
		}

		/// <summary>
		/// The header block is read into Recipients before the native check, so it is consumed on
		/// both paths. SigningCertificate goes in as the recipient certificate and
		/// EncryptionCertificateStore as the rollover certificate. Afterwards Signers receives the
		/// decrypted headers, SetAlgorithm records the content algorithm OID, and
		/// EncryptionPaddingScheme holds the cipher status.
		/// </summary>
		public void DecryptMessage()
		{
			if (IncludeHeaders || HasSignatureHeader())
			{
				ReadHeaderBlock();
			}
			if (UseNativeProcessor())
			{
				GetProcessor().Decrypt(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			SecureMimeProcessor obj = new SecureMimeProcessor(events, SyncRoot, activeOutput);
			obj.SetStrictCertChecks(UseRandomFilling);
			obj.SetIsEncrypted(true);
			// RequireOaep drives SetIgnoreExpiry and RequirePss drives SetIgnoreRevocation. The
			// verify and combined paths use the same pairing.
			obj.SetIgnoreExpiry(RequireOaep);
			obj.SetIgnoreRevocation(RequirePss);
			obj.SetRecipientCertificate(SigningCertificate);
			obj.SetRolloverCertificate(EncryptionCertificateStore);
			obj.SetRecipientCertName(RecipientCertName);
			obj.SetRecipientCertFilePath(RecipientCertFile);
			obj.SetAutoDecodeEncodings(processTransferEncoding);
			obj.SetNormalizeLineEndings(ParseInternalHeaders);
			obj.ProcessHeadersAndContent(RecipientsToString(), activeInput);
			ParseSigners(obj.GetCurrentHeaders());
			SetAlgorithm(obj.GetDecryptedAlgorithmOid());
			EncryptionPaddingScheme = obj.GetCipherStatus();
			if (obj.GetDecryptionSucceeded())
			{
				throw new PdfException(10192, "Unable to decrypt message.");
			}
		}

		/// <summary>
		/// Async twin of DecryptMessage. Detection is done by IsSignedAsyncCheck and reading by
		/// ReadBodyAsync.
		/// </summary>
		public async Task DecryptMessageOp()
		{
			if (IncludeHeaders || await IsSignedAsyncCheck())
			{
				await ReadBodyAsync();
			}
			if (UseNativeProcessor())
			{
				GetProcessor().Decrypt(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			SecureMimeProcessor obj = new SecureMimeProcessor(events, SyncRoot, activeOutput);
			obj.SetStrictCertChecks(UseRandomFilling);
			obj.SetIsEncrypted(true);
			obj.SetIgnoreExpiry(RequireOaep);
			obj.SetIgnoreRevocation(RequirePss);
			obj.SetRecipientCertificate(SigningCertificate);
			obj.SetRolloverCertificate(EncryptionCertificateStore);
			obj.SetRecipientCertName(RecipientCertName);
			obj.SetRecipientCertFilePath(RecipientCertFile);
			obj.SetAutoDecodeEncodings(processTransferEncoding);
			obj.SetNormalizeLineEndings(ParseInternalHeaders);
			await obj.ProcessHeadersAndContentAsync(RecipientsToString(), activeInput);
			ParseSigners(obj.GetCurrentHeaders());
			SetAlgorithm(obj.GetDecryptedAlgorithmOid());
			EncryptionPaddingScheme = obj.GetCipherStatus();
			if (obj.GetDecryptionSucceeded())
			{
				throw new PdfException(10192, "Unable to decrypt message.");
			}
		}

		/// <summary>
		/// Reached only through the Decompress config key. It opens and closes streams itself,
		/// outside RunOperationAsync, so Digest and OperationState keep their earlier values. The
		/// processor is neither encrypted nor signed. An exception skips CleanupStreams.
		/// </summary>
		private async Task DecompressAsync()
		{
			PrepareStreams();
			if (IncludeHeaders || await IsSignedAsyncCheck())
			{
				await ReadBodyAsync();
			}
			SecureMimeProcessor obj = new SecureMimeProcessor(events, SyncRoot, activeOutput);
			obj.SetAutoDecodeEncodings(processTransferEncoding);
			obj.SetNormalizeLineEndings(ParseInternalHeaders);
			await obj.ProcessHeadersAndContentAsync(RecipientsToString(), activeInput);
			ParseSigners(obj.GetCurrentHeaders());
			CleanupStreams();
		}

		/// <summary>
		/// On success it overwrites Signers, DecryptionCertificate (with the signer's certificate),
		/// SignerCertificates and SmimeCapabilities (with the signer identity). verifyCertChain
		/// drives SetRequireSignerMatch and normalizeMic drives SetValidateChain.
		/// </summary>
		public void VerifyMessage()
		{
			if (IncludeHeaders || HasSignatureHeader())
			{
				ReadHeaderBlock();
			}
			if (UseNativeProcessor())
			{
				GetProcessor().Verify(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			try
			{
				currentProcessor = new SecureMimeProcessor(events, SyncRoot, activeOutput);
				currentProcessor.SetIsSigned(true);
				currentProcessor.SetIgnoreExpiry(RequireOaep);
				currentProcessor.SetIgnoreRevocation(RequirePss);
				currentProcessor.SetCertificateList(GetCertificateList());
				currentProcessor.SetNormalizeLineEndings(ParseInternalHeaders);
				currentProcessor.SetRequireSignerMatch(verifyCertChain);
				currentProcessor.SetValidateChain(normalizeMic);
				currentProcessor.ProcessHeadersAndContent(RecipientsToString(), activeInput);
				ParseSigners(currentProcessor.GetCurrentHeaders());
				// Because of this overwrite, the next GetCertificateList call includes the signer
				// found in this run.
				DecryptionCertificate = currentProcessor.GetSignerCertificate();
				SignerCertificates = currentProcessor.GetSignerCertificates();
				SmimeCapabilities = currentProcessor.GetSignerIdentity();
			}
			catch (Exception ex)
			{
				// Every failure is wrapped as SmimeCryptoException. A PdfException with code 10201
				// keeps that code; every other failure, PdfException or not, gets 10196.
				if (ex is PdfException)
				{
					int num = ((PdfException)ex).GetCode();
					if (num != 10201)
					{
						num = 10196;
					}
					throw new SmimeCryptoException(ex, num, "Unable to verify signature: " + PdfException.GetErrorText(ex));
				}
				throw new SmimeCryptoException(ex, 10196, "Unable to verify signature: " + PdfException.GetErrorText(ex));
			}
			finally
			{
				currentProcessor = null;
			}
		}

		/// <summary>
		/// Async twin of VerifyMessage, with the same outputs and error codes.
		/// </summary>
		public async Task VerifyMessageOp()
		{
			if (IncludeHeaders || await IsSignedAsyncCheck())
			{
				await ReadBodyAsync();
			}
			if (UseNativeProcessor())
			{
				GetProcessor().Verify(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			try
			{
				currentProcessor = new SecureMimeProcessor(events, SyncRoot, activeOutput);
				currentProcessor.SetIsSigned(true);
				currentProcessor.SetIgnoreExpiry(RequireOaep);
				currentProcessor.SetIgnoreRevocation(RequirePss);
				currentProcessor.SetCertificateList(GetCertificateList());
				currentProcessor.SetNormalizeLineEndings(ParseInternalHeaders);
				currentProcessor.SetRequireSignerMatch(verifyCertChain);
				currentProcessor.SetValidateChain(normalizeMic);
				await currentProcessor.ProcessHeadersAndContentAsync(RecipientsToString(), activeInput);
				ParseSigners(currentProcessor.GetCurrentHeaders());
				DecryptionCertificate = currentProcessor.GetSignerCertificate();
				SignerCertificates = currentProcessor.GetSignerCertificates();
				SmimeCapabilities = currentProcessor.GetSignerIdentity();
			}
			catch (Exception ex)
			{
				if (ex is PdfException)
				{
					int num = ((PdfException)ex).GetCode();
					if (num != 10201)
					{
						num = 10196;
					}
					throw new SmimeCryptoException(ex, num, "Unable to verify signature: " + PdfException.GetErrorText(ex));
				}
				throw new SmimeCryptoException(ex, 10196, "Unable to verify signature: " + PdfException.GetErrorText(ex));
			}
			finally
			{
				currentProcessor = null;
			}
		}

		/// <summary>
		/// Verifies the two arrays in the order given, with no event sink and the current
		/// certificate list. Verified certificates are appended, so they build up across calls.
		/// result.subject goes through SetKeyEncryptionAlgorithm, and Digest, SmimeCapabilities and
		/// SignatureScheme are taken from the result. Errors are mapped as in VerifyMessage.
		/// </summary>
		public async Task VerifySignatureOp(byte[] a, byte[] b)
		{
			try
			{
				SignedDataVerifier verifier = new SignedDataVerifier((ITextEvents)null, (IAsyncStreamOps)null, GetCertificateList(), "");
				verifier.SetRequirePss(RequirePss);
				SigningOptions result = await verifier.VerifyAsync(a, b, false);
				SignerCertificates.AddRange((ICollection)verifier.GetVerifiedCerts());
				DecryptionCertificate = result.Certificate;
				SetKeyEncryptionAlgorithm(result.subject);
				Digest = result.data;
				SmimeCapabilities = result.issuer;
				SignatureScheme = result.reason;
			}
			catch (Exception ex)
			{
				if (ex is PdfException)
				{
					int num = ((PdfException)ex).GetCode();
					if (num != 10201)
					{
						num = 10196;
					}
					throw new SmimeCryptoException(ex, num, "Unable to verify signature: " + PdfException.GetErrorText(ex));
				}
				throw new SmimeCryptoException(ex, 10196, "Unable to verify signature: " + PdfException.GetErrorText(ex));
			}
		}

		/// <summary>
		/// Decodes a complete ContentInfo, whose content must be SignedData or the cast throws. It
		/// builds certificates from either of the two handled choice forms and skips the rest.
		/// Thumbprints are joined with NewLine and no trailing separator, so two certificates give
		/// "T1", NewLine, "T2", and none give an empty string.
		/// </summary>
		public string GetSignerCertsThumbprint(byte[] a)
		{
			ContentInfoDecoder decoder = new ContentInfoDecoder();
			decoder.DecodeComplete(a);
			SignedDataContent2 content = (SignedDataContent2)decoder.contentTag.Value;
			App.Core.TextBuilder builder = new App.Core.TextBuilder();
			for (int i = 0; i < content.CertificateSetTag.Count(); i++)
			{
				CertificateChoice3 choice = (CertificateChoice3)content.CertificateSetTag.GetItem(i);
				Certificate2 certificate = null;
				if (choice.SequenceOption != null)
				{
					certificate = new Certificate2(choice.SequenceOption.GetEncodedBytes());
				}
				else if (choice.CertificateInfoOption != null)
				{
					certificate = new Certificate2(choice.CertificateInfoOption.Content.Element.GetEncodedBytes());
				}
				if (certificate != null)
				{
					if (builder.Length > 0)
					{
						builder.Append(NewLine);
					}
					builder.Append(certificate.GetThumbprintSha256());
				}
			}
			return builder.GetText();
		}

		/// <summary>
		/// Builds a new list on every call: ExtraCertificates first, then DecryptionCertificate.
		/// The list is empty when neither is present.
		/// </summary>
		private App.Core.ObjectList GetCertificateList()
		{
			App.Core.ObjectList list = new App.Core.ObjectList();
			if (ExtraCertificates != null && ExtraCertificates.Count > 0)
			{
				list.AddRange((ICollection)ExtraCertificates);
			}
			if (DecryptionCertificate != null)
			{
				list.Add(DecryptionCertificate);
			}
			return list;
		}

		/// <summary>
		/// After the header handling, the signer certificate must hold a private key; it serves as
		/// the recipient certificate for decryption. On success, Signers, DecryptionCertificate and
		/// SignerCertificates are overwritten as in VerifyMessage.
		/// </summary>
		public void DecryptAndVerify()
		{
			if (IncludeHeaders || HasSignatureHeader())
			{
				ReadHeaderBlock();
			}
			if (UseNativeProcessor())
			{
				GetProcessor().DecryptAndVerify(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			RequireSigningCertificate();
			SecureMimeProcessor obj = new SecureMimeProcessor(events, SyncRoot, activeOutput);
			obj.SetStrictCertChecks(UseRandomFilling);
			obj.SetIsEncrypted(true);
			obj.SetIsSigned(true);
			obj.SetAutoDecodeEncodings(processTransferEncoding);
			obj.SetIgnoreExpiry(RequireOaep);
			obj.SetIgnoreRevocation(RequirePss);
			obj.SetRecipientCertificate(SigningCertificate);
			obj.SetRecipientCertName(RecipientCertName);
			obj.SetRecipientCertFilePath(RecipientCertFile);
			obj.SetCertificateList(GetCertificateList());
			obj.SetRequireSignerMatch(verifyCertChain);
			obj.ProcessHeadersAndContent(HeadersToString(Recipients), activeInput);
			ParseSigners(obj.GetCurrentHeaders());
			DecryptionCertificate = obj.GetSignerCertificate();
			SignerCertificates = obj.GetSignerCertificates();
			if (obj.GetDecryptionSucceeded())
			{
				throw new PdfException(10192, "Unable to decrypt message.");
			}
		}

		/// <summary>
		/// Async twin of DecryptAndVerify.
		/// </summary>
		public async Task DecryptVerifyOp()
		{
			if (IncludeHeaders || await IsSignedAsyncCheck())
			{
				await ReadBodyAsync();
			}
			if (UseNativeProcessor())
			{
				GetProcessor().DecryptAndVerify(activeInput, activeOutput, Recipients, Signers);
				return;
			}
			RequireSigningCertificate();
			SecureMimeProcessor obj = new SecureMimeProcessor(events, SyncRoot, activeOutput);
			obj.SetStrictCertChecks(UseRandomFilling);
			obj.SetIsEncrypted(true);
			obj.SetIsSigned(true);
			obj.SetAutoDecodeEncodings(processTransferEncoding);
			obj.SetIgnoreExpiry(RequireOaep);
			obj.SetIgnoreRevocation(RequirePss);
			obj.SetRecipientCertificate(SigningCertificate);
			obj.SetRecipientCertName(RecipientCertName);
			obj.SetRecipientCertFilePath(RecipientCertFile);
			obj.SetCertificateList(GetCertificateList());
			obj.SetRequireSignerMatch(verifyCertChain);
			await obj.ProcessHeadersAndContentAsync(HeadersToString(Recipients), activeInput);
			ParseSigners(obj.GetCurrentHeaders());
			DecryptionCertificate = obj.GetSignerCertificate();
			SignerCertificates = obj.GetSignerCertificates();
			if (obj.GetDecryptionSucceeded())
			{
				throw new PdfException(10192, "Unable to decrypt message.");
			}
		}

		/// <summary>
		/// Peeks at one Read of up to 8192 bytes. It returns true when DoubleCrLfBytes occurs there
		/// and the bytes before it pass IsValidHeaderBlock. The bytes are pushed back and
		/// activeInput becomes the wrapper, so the next reader starts at byte 0. Empty input
		/// returns false.
		/// </summary>
		public bool HasSignatureHeader()
		{
			try
			{
				bool result = false;
				BufferedLineStream obj = null;
				if (activeInput is BufferedLineStream)
				{
					obj = (BufferedLineStream)activeInput;
				}
				else
				{
					obj = new BufferedLineStream(activeInput);
				}
				byte[] array = new byte[8192];
				// One Read may return fewer bytes than are available, and only that chunk is
				// searched, so a longer header block is not detected.
				int num = obj.Read(array);
				if (num > 0)
				{
					ByteBuffer buffer = new ByteBuffer(array, 0, num);
					int num2 = buffer.IndexOf(DoubleCrLfBytes);
					if (num2 >= 0 && SecureMimeProcessor.IsValidHeaderBlock(buffer.Slice(0, num2), true))
					{
						result = true;
					}
					obj.PrependBytes(buffer.ToArray());
				}
				activeInput = obj;
				return result;
			}
			catch (IOException ex)
			{
				throw new PdfException(0, "Error reading data:" + PdfException.GetErrorText(ex));
			}
		}

		public async Task<bool> IsSignedAsyncCheck()
		{
			try
			{
				bool result = false;
				BufferedLineStream obj = null;
				if (activeInput is BufferedLineStream)
				{
					obj = (BufferedLineStream)activeInput;
				}
				else
				{
					obj = new BufferedLineStream(activeInput);
				}
				byte[] array = new byte[8192];
				int num = await obj.ReadAsync(array);
				if (num > 0)
				{
					ByteBuffer buffer = new ByteBuffer(array, 0, num);
					int num2 = buffer.IndexOf(DoubleCrLfBytes);
					if (num2 >= 0 && SecureMimeProcessor.IsValidHeaderBlock(buffer.Slice(0, num2), true))
					{
						result = true;
					}
					obj.PrependBytes(buffer.ToArray());
				}
				activeInput = obj;
				return result;
			}
			catch (IOException ex)
			{
				throw new PdfException(0, "Error reading data:" + PdfException.GetErrorText(ex));
			}
		}

		/// <summary>
		/// Reads byte by byte until an empty line: LF then LF, or LF, CR, LF. The terminator stays
		/// in the buffer. For "A: b\r\n\r\nbody" it stops after the second LF and leaves "body"
		/// unread. End of stream also stops the loop.
		/// </summary>
		public void ReadHeaderBlock()
		{
			try
			{
				ByteBuffer buffer = new ByteBuffer();
				int num = 0;
				while ((num = activeInput.ReadByte()) > -1)
				{
					buffer.Append((byte)num);
					if (num == 10)
					{
						// After an LF, the next byte decides: CR means checking one more byte for
						// LF, LF ends the loop at once, and anything else keeps scanning.
						num = activeInput.ReadByte();
						buffer.Append((byte)num);
						if (num == 13)
						{
							num = activeInput.ReadByte();
							buffer.Append((byte)num);
							if (num != 10)
							{
								continue;
							}
							break;
						}
						if (num == 10)
						{
							break;
						}
					}
				}
				ParseRecipients(buffer.GetString());
			}
			catch (IOException ex)
			{
				throw new PdfException(0, "Error reading data:" + PdfException.GetErrorText(ex));
			}
		}

		/// <summary>
		/// Same logic as ReadHeaderBlock. It reads with synchronous ReadByte calls and never
		/// awaits.
		/// </summary>
		public async Task ReadBodyAsync()
		{
			try
			{
				ByteBuffer buffer = new ByteBuffer();
				int num = 0;
				while ((num = activeInput.ReadByte()) > -1)
				{
					buffer.Append((byte)num);
					if (num == 10)
					{
						num = activeInput.ReadByte();
						buffer.Append((byte)num);
						if (num == 13)
						{
							num = activeInput.ReadByte();
							buffer.Append((byte)num);
							if (num != 10)
							{
								continue;
							}
							break;
						}
						if (num == 10)
						{
							break;
						}
					}
				}
				ParseRecipients(buffer.GetString());
			}
			catch (IOException ex)
			{
				throw new PdfException(0, "Error reading data:" + PdfException.GetErrorText(ex));
			}
		}

		/// <summary>
		/// Never used off Windows. On Windows it is always used when RequiresFallback is false.
		/// Otherwise it is used only for codes other than sign (3) and verify (6), and only when
		/// the signing or decryption certificate reports the key algorithm "IdEcPublicKey". For
		/// example, with fallback on, decrypting with an EC DecryptionCertificate goes native,
		/// while verifying with that certificate does not.
		/// </summary>
		private bool UseNativeProcessor()
		{
			if (!IsWindows())
			{
				return false;
			}
			if (!RequiresFallback())
			{
				return true;
			}
			return OperationState != 3 && OperationState != 6 && (SigningCertificate != null && SigningCertificate.GetKeyAlgorithmName() == "IdEcPublicKey" || DecryptionCertificate != null && DecryptionCertificate.GetKeyAlgorithmName() == "IdEcPublicKey");
		}

		/// <summary>
		/// The native hook runs first, except for code 8. Input comes from InputStream, else
		/// inputFile, else inputData. Output goes to OutputStream, else outputFile, else an
		/// in-memory ByteBuffer2. Streams created here are marked as owned.
		/// </summary>
		protected internal void PrepareStreams()
		{
			if (UseNativeProcessor() && OperationState != 8)
			{
				GetProcessor().OnProcessing();
			}
			// The Overwrite check applies only when no caller stream is set and an output file
			// name is given.
			if (OutputStream == null && outputFile.Length > 0 && !overwrite && new App.Core.FileInfoWrapper(outputFile).Exists())
			{
				throw new PdfException(10289, "OutputFile already exists and Overwrite is False.");
			}
			// Reset on every run so that ownership from an earlier run does not carry over.
			OwnsInputStream = (OwnsOutputStream = false);
			activeInput = InputStream;
			if (activeInput == null)
			{
				if (!StringUtil.IsNullOrEmpty(inputFile))
				{
					try
					{
						activeInput = App.Core.ByteStream.Wrap(new App.Core.ContentWrapper(App.Core.ByteStream.Adapt(new App.Core.ByteBuffer(inputFile))));
					}
					catch (FileNotFoundException ex)
					{
						throw new PdfException(ex);
					}
				}
				else
				{
					activeInput = new App.Core.ByteArrayContent(inputData);
				}
				OwnsInputStream = true;
			}
			// CRLF normalization wraps any input, including a caller's stream.
			if (normalizeCrlf)
			{
				activeInput = new BufferedLineStream(activeInput, true);
			}
			activeOutput = OutputStream;
			if (activeOutput == null)
			{
				if (!StringUtil.IsNullOrEmpty(outputFile))
				{
					try
					{
						activeOutput = App.Core.ByteStream.Wrap(new App.Core.BufferedByteSink(App.Core.ByteStream.Adapt(new App.Core.CertFileWriter(outputFile))));
					}
					catch (FileNotFoundException ex2)
					{
						throw new PdfException(ex2);
					}
				}
				else
				{
					activeOutput = new App.Core.ByteBuffer2();
				}
				OwnsOutputStream = true;
			}
		}

		/// <summary>
		/// Closes input when owned or when closeInputStream is set. For owned output, except with
		/// code 8, it copies the buffer into outputData, then closes output when owned or when
		/// closeOutputStream is set. An IOException becomes a PdfException with code 0.
		/// </summary>
		protected internal void CleanupStreams()
		{
			if (UseNativeProcessor() && OperationState != 8)
			{
				GetProcessor().OnProcessed();
			}
			try
			{
				if (OwnsInputStream || closeInputStream)
				{
					activeInput.Close();
					activeInput = null;
				}
				// Output is captured only for streams created by PrepareStreams, from a
				// MemoryStream base or a ByteBuffer2.
				if (OwnsOutputStream && OperationState != 8)
				{
					if (activeOutput != null)
					{
						Stream baseStream = activeOutput.BaseStream;
						if (baseStream is MemoryStream)
						{
							outputData = ((MemoryStream)baseStream).ToArray();
						}
					}
					if (activeOutput is App.Core.ByteBuffer2)
					{
						outputData = ((App.Core.ByteBuffer2)activeOutput).ToArray();
					}
				}
				if (OwnsOutputStream || closeOutputStream)
				{
					activeOutput.Close();
					activeOutput = null;
				}
			}
			catch (IOException a)
			{
				throw new PdfException(0, "Error writing data (" + PdfException.FormatError(a, true) + ").");
			}
		}

		/// <summary>
		/// Throws 10222 when there is no signing certificate or it has no private key.
		/// </summary>
		protected internal void RequireSigningCertificate()
		{
			if (SigningCertificate == null || !SigningCertificate.HasPrivateKey())
			{
				throw new PdfException(10222, "No digital id was specified.");
			}
		}

		/// <summary>
		/// A standalone entry that bypasses RunOperationAsync. Its arguments go straight to
		/// CreateEncodingStream: c first, then a, b, and d last. ContentHeaders is used as it
		/// stands, without PrepareContentHeaders or the IncludeInternalHeaders check.
		/// CleanupStreams always runs in the finally block.
		/// </summary>
		public async Task EncryptStreamOp(bool a, bool b, bool c, int d)
		{
			PrepareStreams();
			try
			{
				SmimeEncoder obj = new SmimeEncoder(SyncRoot);
				obj.SetIncludeSignerCertificate(OpaqueEncoding);
				obj.SetPrimaryCertificate(SigningCertificate);
				obj.SetSecondaryCertificate(SigningCertificateStore);
				obj.SetDetachedSignature(UseSigning);
				obj.SetAlgorithm(AlgorithmName);
				obj.SetDigestName(KeyEncryptionAlgorithm);
				obj.SetRecipients(EncryptionCertificates);
				obj.SetUseOaep(UseOaep);
				obj.SetHashAlgorithm(GetOaepRsaHashAlgorithm());
				obj.SetSignerIdentity(GetOaepMgf1HashAlgorithm());
				obj.SetRecipientIdentity(GetOaepParams());
				obj.SetUseRandomIv(WrapDigestInfo);
				obj.SetPreserveHeaders(UsePss);
				App.Core.ByteStream input = obj.CreateEncodingStream(activeInput, c, a, b, ContentHeaders, ApplyBase64Encoding, d);
				try
				{
					int num = 0;
					byte[] array = new byte[65536];
					while ((num = await input.ReadAsync(array)) > 0)
					{
						await activeOutput.WriteAsync(array, 0, num);
					}
					// Both streams are closed before Signers is filled from the encoder's headers.
					input.Close();
					activeOutput.Close();
					ParseSigners(obj.GetMimeHeaders());
					array = null;
				}
				catch (IOException ex)
				{
					throw new PdfException(10220, "Unable to encrypt stream(" + PdfException.FormatError(ex, true) + ").");
				}
			}
			finally
			{
				CleanupStreams();
			}
		}

		/// <summary>
		/// In-memory variant with no streams. The encoder gets the signing and recipient settings
		/// but no OAEP or info-type settings, and the result of SignBytes is returned.
		/// </summary>
		public byte[] EncryptBytes(byte[] a)
		{
			SmimeEncoder obj = new SmimeEncoder(SyncRoot);
			obj.SetIncludeSignerCertificate(OpaqueEncoding);
			obj.SetPrimaryCertificate(SigningCertificate);
			obj.SetSecondaryCertificate(SigningCertificateStore);
			obj.SetDetachedSignature(UseSigning);
			obj.SetAlgorithm(AlgorithmName);
			obj.SetDigestName(KeyEncryptionAlgorithm);
			obj.SetRecipients(EncryptionCertificates);
			obj.SetUseRandomIv(WrapDigestInfo);
			obj.SetPreserveHeaders(UsePss);
			return obj.SignBytes(a);
		}

		/// <summary>
		/// Forwards a and b and passes false for c and d.
		/// </summary>
		public async Task SignAsyncOp(bool a, bool b)
		{
			await SignAndEncryptOp(a, b, false, false);
		}

		/// <summary>
		/// a marks the input as encrypted and b as signed. c and d go to the processor's
		/// constructor. On success it collects the signer certificate, the certificate list and a
		/// Digest decoded from hex. Streams are prepared here and cleaned up in the finally block,
		/// even on failure.
		/// </summary>
		public async Task SignAndEncryptOp(bool a, bool b, bool c, bool d)
		{
			PrepareStreams();
			try
			{
				SecureMimeProcessor obj = new SecureMimeProcessor(events, SyncRoot, activeOutput, false, c, d);
				obj.SetIsEncrypted(a);
				obj.SetIsSigned(b);
				obj.SetIgnoreExpiry(RequireOaep);
				obj.SetIgnoreRevocation(RequirePss);
				obj.SetRecipientCertificate(SigningCertificate);
				obj.SetCertificateList(GetCertificateList());
				await obj.ProcessHeadersAndContentAsync(HeadersToString(Recipients), activeInput);
				ParseSigners(obj.GetCurrentHeaders());
				DecryptionCertificate = obj.GetSignerCertificate();
				SignerCertificates = obj.GetSignerCertificates();
				Digest = StringUtil.DecodeHex(obj.GetDigestWhenUnhashed());
			}
			finally
			{
				CleanupStreams();
			}
		}

		/// <summary>
		/// Counts entries with non-empty raw data. An empty list, or one where every entry is
		/// empty, throws 10199. Every entry must be a Certificate2.
		/// </summary>
		protected internal void RequireEncryptionCertificate()
		{
			int num = 0;
			for (int i = 0; i < EncryptionCertificates.Count; i++)
			{
				if (((Certificate2)EncryptionCertificates[i]).GetRawData().Length != 0)
				{
					num++;
				}
			}
			if (num == 0)
			{
				throw new PdfException(10199, "An encryption certificate was not specified.");
			}
		}

		/// <summary>
		/// Forwards the code and text to the event sink when there is one.
		/// </summary>
		public override void OnError(int a, string b)
		{
			if (events != null)
			{
				events.SetStatus(a, b);
			}
		}

		/// <summary>
		/// An empty name or value gives an empty string, so an absent header leaves no line.
		/// Otherwise it folds "name: value" at width c and appends NewLine. The default variant
		/// passes int.MaxValue as the widest width.
		/// </summary>
		public static string FormatHeader(string a, string b, int c)
		{
			if (!b.Equals("") && !a.Equals(""))
			{
				return TextEncoding.FoldHeader(a + ": ", b, c, "") + NewLine;
			}
			return "";
		}

		public static string FormatHeaderDefault(string a, string b)
		{
			return FormatHeader(a, b, int.MaxValue);
		}

		/// <summary>
		/// Finds header b in list a, then unfolds and decodes its value.
		/// </summary>
		public static string HeadersToText(App.Core.ObjectList a, string b)
		{
			return TextEncoding.DecodeHeader(MessageHeaders.UnfoldLines(MessageHeaders.FindValue(a, b)));
		}

		/// <summary>
		/// The file and byte inputs are read only when no caller stream is set. outputData is
		/// overwritten by CleanupStreams when output goes to an owned in-memory stream.
		/// </summary>
		public void SetInputFileName(string a)
		{
			inputFile = a;
		}

		public string GetInputFileName()
		{
			return inputFile;
		}

		public void SetInputBytes(byte[] a)
		{
			inputData = a;
		}

		public byte[] GetInputBytes()
		{
			return inputData;
		}

		public void SetOutputFileName(string a)
		{
			outputFile = a;
		}

		public string GetOutputFileName()
		{
			return outputFile;
		}

		public void SetOutputBytes(byte[] a)
		{
			outputData = a;
		}

		public byte[] GetOutputBytes()
		{
			return outputData;
		}

		/// <summary>
		/// Rebuilds ContentHeaders from a clone of Recipients. For code 2, an empty list gets
		/// text/plain with an iso-8859-1 charset and 8bit. For codes 3 and 4, a file lookup can
		/// supply the type and encoding. An empty list defaults to 7bit, and a non-empty list
		/// without an encoding gets 8bit. InputContentType and InputContentTransferEncoding
		/// override last. Example: empty Recipients, no lookup result and no overrides give
		/// text/plain with 7bit.
		/// </summary>
		private void PrepareContentHeaders(int a)
		{
			// Reset on every call, so it reflects only the current run.
			decodeTransferEncoding = false;
			App.Core.ObjectList headers = (App.Core.ObjectList)Recipients.Clone();
			if (a == 2)
			{
				if (headers.Count == 0)
				{
					headers.Add(new NameWithText("Content-Type", "text/plain; charset=\"iso-8859-1\""));
					headers.Add(new NameWithText("Content-Transfer-Encoding", "8bit"));
				}
			}
			else if (a == 3 || a == 4)
			{
				string[] mimeType = null;
				// The lookup by file name runs only for signing from an input file with no caller
				// stream. Element 0 is taken as the type and element 1 as the encoding.
				if (UseSigning && InputStream == null && !StringUtil.IsNullOrEmpty(inputFile))
				{
					mimeType = MimePart.LookupMimeType(inputFile);
				}
				// Transfer decoding is enabled when signing and any encoding source exists: a
				// lookup result, an explicit encoding, or an existing Content-Transfer-Encoding
				// header.
				if (UseSigning && (mimeType != null || !StringUtil.IsNullOrEmpty(InputContentTransferEncoding) || FindHeader(headers, "Content-Transfer-Encoding") >= 0))
				{
					decodeTransferEncoding = true;
				}
				if (headers.Count == 0)
				{
					headers.Add(new NameWithText("Content-Type", mimeType == null ? "text/plain; charset=\"iso-8859-1\"" : mimeType[0]));
					headers.Add(new NameWithText("Content-Transfer-Encoding", mimeType == null ? "7bit" : mimeType[1]));
				}
				else
				{
					if (FindHeader(headers, "Content-Transfer-Encoding") < 0)
					{
						headers.Add(new NameWithText("Content-Transfer-Encoding", mimeType == null ? "8bit" : mimeType[1]));
					}
					if (mimeType != null && FindHeader(headers, "Content-Type") < 0)
					{
						headers.Add(new NameWithText("Content-Type", mimeType[0]));
					}
				}
				if (!StringUtil.IsNullOrEmpty(InputContentType))
				{
					int index = FindHeader(headers, "Content-Type");
					if (index < 0)
					{
						headers.Add(new NameWithText("Content-Type", InputContentType));
					}
					else
					{
						((NameWithText)headers[index]).SetValue(InputContentType);
					}
				}
				if (!StringUtil.IsNullOrEmpty(InputContentTransferEncoding))
				{
					int index2 = FindHeader(headers, "Content-Transfer-Encoding");
					if (index2 < 0)
					{
						headers.Add(new NameWithText("Content-Transfer-Encoding", InputContentTransferEncoding));
					}
					else
					{
						((NameWithText)headers[index2]).SetValue(InputContentTransferEncoding);
					}
				}
			}
			ContentHeaders = HeadersToString(headers);
		}

		/// <summary>
		/// Compares labels case-insensitively by lowering both to invariant form. It skips null
		/// entries and returns the first matching index, or -1 when there is none.
		/// </summary>
		private int FindHeader(App.Core.ObjectList a, string b)
		{
			for (int i = 0; i < a.Count; i++)
			{
				NameWithText header = (NameWithText)a[i];
				if (header != null && StringUtil.Compare(header.GetLabel().ToLower(CultureInfo.InvariantCulture), b.ToLower(CultureInfo.InvariantCulture)) == 0)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
