/*
 * Declares the event and callback interfaces the PDF components call out through, internal
 * contracts for document objects, streams, hashing and keys, and public enums for signature
 * profiles, trust, revocation and certificate stores. No implementation appears, so each interface
 * fixes only member signatures. Four interfaces extend ISslEvents. Many members pass bool[], int[]
 * or string[] arguments, so a handler can write a reply into an array that the caller then reads.
 * In the last namespace the explicit numbers of each enum are its contract.
 */
using Apple.NativeInterop;
using PdfSigning2;
using nsoftware.Sys.Internal.Public;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using App.CertificateStorage;

#pragma warning disable CS1591

namespace PdfSigning2
{
    internal enum PdfImageType
    {
        pitJPEG2000 = 0,
        pitJPEG = 1,
        pitMask = 2,
        pitMaskInverted = 3,
        pitCustom = 4,
    } // PdfImageType

    /// <summary>
    /// FireDocumentInfo here takes only a page count, while the other event interfaces take two
    /// ints. A class implementing both kinds therefore needs both overloads. FireReplaceText passes
    /// substitute and skip as arrays, so the handler can hand a replacement string and a skip
    /// choice back.
    /// </summary>
    public interface IReplaceTextEvents
    {
        void FireDocumentInfo(int pageCount);
        void FireError(int errorCode, string description);
        void FireLog(int logLevel, string message, string logType);
        void FirePassword(System.Boolean available, System.Boolean[] cancel);
        void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
        void FireReplaceText(int pageIndex, int entryIndex, int offset, string pattern, string[] substitute, bool[] skip);
    }

    /// <summary>
    /// Adds a two-count FireDocumentInfo to the four members IErrorEvents also declares. It does
    /// not inherit IErrorEvents, so it is not assignable to that type.
    /// </summary>
    public interface IDocumentInfoEvents
    {
        void FireDocumentInfo(int pageCount, int SignatureCount);
        void FireError(int errorCode, string description);
        void FireLog(int logLevel, string message, string logType);
        void FirePassword(System.Boolean available, System.Boolean[] cancel);
        void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
    }

    /// <summary>
    /// Every member matches ISignatureEvents signature for signature; only one parameter name
    /// differs. A single set of public methods on a class can therefore implement both.
    /// validationResult and validationDetails are arrays the handler can write into.
    /// </summary>
    public interface ISignatureVerifyEvents : ISslEvents
    {
        void FireChainCert(byte[] certEncoded, string certSubject, string certIssuer, string validationTime, int[] validationResult, int[] validationDetails);
        void FireDocumentInfo(int pageCount, int sigCount);
        void FireError(int errorCode, string description);
        void FireLog(int logLevel, string message, string logType);
        void FirePassword(System.Boolean available, System.Boolean[] cancel);
        void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
        void FireSignatureInfo(int signatureIndex, bool[] validateSignature, bool[] validateChain);
        void FireSignatureProcessed(int signatureIndex, int signatureValidationResult, int chainValidationResult, int chainValidationDetails);
    }

    public interface IBookmarkSink
    {
        void SetBookmarkTitle(int p0, string p1);
        void SetBookmarkTarget(int p0, string p1);
        void SetBookmarkAction(int p0, string p1, string p2);
    }

    public interface ISignatureWriter
    {
        void WriteSignatureData(byte[] p0, string p1, int p2);
        void WriteSignatureField(int p0, string p1);
        void FinishSignature();
    }

    /// <summary>
    /// Extending ISslEvents means an implementer also supplies FireSSLStatus and
    /// FireSSLServerAuthentication.
    /// </summary>
    public interface IRevocationEvents : ISslEvents
    {
        void ReportRevocationCheck(int p0, string p1);
        void ReportRevocationSource(string p0, int p1, string p2);
        void ReportRevocationData(byte[] p0, bool p1);
        void ReportRevocationError(int p0, string p1);
        void ReportRevocationStatus(int p0, string p1);
        void ReportRevocationComplete();
    }
    
    public interface IFieldValueListener
    {
        void SetIndexedValue(int p0, string p1);
        void AddFieldEntry(int p0, string p1, string p2, int p3, int p4, int p5, string p6, bool p7);
    }

    public interface ITextSink
    {
        void SetTextAt(int p0, string p1);
        void AppendText(string p0);
        void InsertText(string p0);
        void ReplaceText(string p0);
        void FindText(string p0);
        void RemoveText(string p0);
        void ClearText();
        void FlushText();

    }

    public interface IAttachmentSink
    {
        void SetAttachmentIndex(int p0);
        void SetAttachmentName(int p0, string p1);
        void SetAttachmentData(int p0, string p1, byte[] p2);
    }

    /// <summary>
    /// Declares the same four members as ILicensedComponent, but the two are distinct types. An
    /// object converts from one to the other only if its class lists both.
    /// </summary>
    public interface IErrorEvents
    {
        void FireError(int errorCode, string description);
        void FireLog(int logLevel, string message, string logType);
        void FirePassword(System.Boolean available, System.Boolean[] cancel);
        void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
    }

    public interface ILicensedComponent
    {
        void FireError(int errorCode, string description);
        void FireLog(int logLevel, string message, string logType);
        void FirePassword(System.Boolean available, System.Boolean[] cancel);
        void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
    }

    public interface ISignatureEvents : ISslEvents
    {
        void FireChainCert(byte[] certEncoded, string certSubject, string certIssuer, string validationTime, int[] validationResult, int[] validationDetails);
        void FireDocumentInfo(int pageCount, int signatureCount);
        void FireError(int errorCode, string description);
        void FireLog(int logLevel, string message, string logType);
        void FirePassword(System.Boolean available, System.Boolean[] cancel);
        void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
        void FireSignatureInfo(int signatureIndex, bool[] validateSignature, bool[] validateChain);
        void FireSignatureProcessed(int signatureIndex, int signatureValidationResult, int chainValidationResult, int chainValidationDetails);
    }

    public interface IPdfBuffer
    {
        void SetBufferName(System.String p0);
        void AppendBuffer(System.Byte[] p0, System.Int32 p1, System.Int32 p2, System.Boolean p3);
        void ClearBuffer();
        System.Byte[] GetBufferData();
        IPdfBuffer Clone();
    }

    /// <summary>
    /// Unlike most event interfaces here, it has no FirePassword or FireRecipientInfo and does not
    /// extend ISslEvents.
    /// </summary>
    public interface ICertificateEvents
    {
        void FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber,
            int trustStatus, int trustInfo);
        void FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber,
            bool hasPrivateKey);
        void FireKeyList(string keyContainer, int keyType, string algId, int keyLen);
        void FireError(int errorCode, string description);
        void FireStoreList(string certStore);
        void FireLog(int logLevel, string message, string logType);
    }
    
	/// <summary>
	/// Takes the library's CipherMode and PaddingMode, not BlockCipherMode below. CTR and XTS,
	/// which CipherMode lacks, therefore have no value to pass here.
	/// </summary>
	public interface ISymmetricCipher
	{
		void InitializeCipher(string p0, byte[] p1, byte[] p2, bool p3, CipherMode p4, PaddingMode p5, string p6);
		byte[] EncryptBlock(byte[] p0, int p1, int p2, bool p3);
		byte[] DecryptBlock(byte[] p0, int p1, int p2, bool p3);
		void EncryptInto(byte[] p0, int p1, byte[] p2, bool p3);
		byte[] DecryptFinal(byte[] p0, int p1, int p2, bool p3);
		byte[] EncryptFinal(byte[] p0, int p1, int p2, bool p3);
	}

	public interface IMessageLogger
	{
		void LogMessage(int p0, string p1);
	}

	public interface IDocumentLogger
	{
		void LogEntry(int p0, string p1);
		void LogDetails(string p0, string p1, string p2, string p3);
		void LogBinaryDetails(string p0, string p1, string p2, byte[] p3);
	}

    /// <summary>
    /// Implementers supply the three IDocumentLogger members as well as LogFormEvent.
    /// </summary>
    public interface IFormLogger : IDocumentLogger
    {
        void LogFormEvent(string p0, string p1, bool p2, bool p3, bool p4);
    }

	public interface IBookmarkTree
	{
		void AddBookmark(string p0);
		void RemoveBookmark(string p0);
		void SetBookmarkLevel(int p0, string p1);
		void SelectBookmark(string p0);
		void RenameBookmark(string p0);
		void ExpandAll();
		void CollapseAll();
	}

	/// <summary>
	/// DSAParameters is a struct whose key parts are byte arrays. Passing or returning it copies
	/// the struct but shares those arrays.
	/// </summary>
	public interface IDsaKeyProvider
	{
		void SetDsaParameters(DSAParameters p0);
		void ClearDsaKey();
		DSAParameters GetDsaParameters();
		DSAParameters ExportDsaParameters(int p0);
		byte[] SignDsaData(byte[] p0, string p1, int p2);
		bool VerifyDsaData(byte[] p0, byte[] p1, string p2);
	}

	public interface IPdfMetadataWriter
	{
		void SetMetadataTitle(string p0);

		void SetMetadataAuthor(string p0);

        void SetMetadataEntry(string p0, string p1, string p2, bool p3);

        void SetMetadataSubject(string p0);

		void SetMetadataVersion(int p0, string p1);

		void SetMetadataList(string p0, string[] p1);

		void SetMetadataKeywords(string p0);

        void SetMetadataCreator(string p0);

        void SetMetadataProducer(string p0);

		void SetMetadataPair(string p0, string p1);

		void SetMetadataCustom(string p0, string p1, string p2, bool p3);
		void SetMetadataCustomPair(string p0, string p1);
	}

	/// <summary>
	/// GetPosition returns int, so it cannot report a position past int.MaxValue, 2,147,483,647.
	/// </summary>
	public interface IDataStream
	{
		void WriteBlock(string p0, byte[] p1, int p2, int p3);
		bool IsComplete();
		void ReadBlock(string p0, byte[] p1, int p2, int p3);
		int GetPosition();
		void SetBlockName(int p0, string p1, string p2);
	}

	public interface IStreamSink
	{
		void WriteStreamBlock(byte[] p0, int p1, int p2, bool p3);
		void ReadStreamBlock(byte[] p0, int p1, int p2, bool p3);
		void EncodeStreamBlock(byte[] p0, int p1, int p2, bool p3);
		void DecodeStreamBlock(byte[] p0, int p1, int p2, bool p3);
		void SetStreamKey(string p0);
	}

	/// <summary>
	/// As with DSAParameters, RSAParameters holds its key parts in byte arrays that are shared, not
	/// copied, when the struct is passed.
	/// </summary>
	public interface IRsaKeyProvider
	{
		void SetRsaParameters(RSAParameters p0);
		void ClearRsaKey();
		RSAParameters GetRsaParameters();
		RSAParameters ExportRsaParameters(int p0);
		byte[] EncryptRsaData(byte[] p0, bool p1, byte[] p2, string p3, string p4);
		byte[] DecryptRsaData(byte[] p0, bool p1, byte[] p2, string p3, string p4);
		byte[] SignRsaData(byte[] p0, string p1, bool p2, string p3, int p4, bool p5);
		bool VerifyRsaData(byte[] p0, byte[] p1, string p2, bool p3, string p4, int p5, bool p6);
	}

	public interface IStreamWriter
	{
		void WriteStreamBytes(byte[] p0, int p1, int p2);
	}

    public interface IStreamBuffer
    {
        void WriteChunk(System.String p0, System.Byte[] p1);
        void ReadChunk(System.Byte[] p0, System.Int32 p1, System.Int32 p2, System.Boolean p3);
        void Reset();
        System.Byte[] ToByteArray();
    }

    /// <summary>
    /// ICryptoTransform already extends IDisposable, so naming IDisposable again adds nothing.
    /// Implementers supply TransformBlock, TransformFinalBlock, InputBlockSize, OutputBlockSize,
    /// CanTransformMultipleBlocks, CanReuseTransform and Dispose, plus the two members here.
    /// </summary>
    public interface IIncrementalCryptoTransform : ICryptoTransform, IDisposable
    {
        byte[] FinishTransform();
        void SetTransformKey(byte[] p0);
    }

    public interface IFieldAppearanceSink
    {
        void SetOptionText(int p0, string p1);
        void RemoveItem(int p0);
    }

    public interface IFontSink
    {
        void SetFontName(int p0, string p1);
        void SetFontDescriptor(int p0, string p1, string p2, bool p3, string p4, string p5, string p6);
        void SetFontFlags(int p0, int p1);
        void EmbedFontData(byte[] p0, string p1, byte[] p2, string p3, int p4, int p5);
    }

    public interface IFormFieldSink
    {
        void SetFieldName(int p0, string p1);
        void SetFieldOption(int p0, string p1, int p2, string p3, bool p4);
        void SetFieldValue(int p0, string p1, string p2);
        void ImportFieldData(string p0, int p1, byte[] p2, string p3, string p4, string p5, bool[] p6);
        void ExportFieldData(string p0, int p1, string p2);
    }

	/// <summary>
	/// The bool[], int[] and string[] parameters let a handler fill values for the caller to read.
	/// </summary>
	public interface IEncryptionSink
	{
		void EncryptDocument(string p0, byte[] p1, string p2, string p3, string p4, bool[] p5);
		void SetOwnerPassword(string p0, string p1);
        void SetPermissions(string p0, string p1, string p2, int[] p3, string[] p4, string[] p5, string[] p6);
    }

	/// <summary>
	/// CheckSignatureFlag passes a bool array the handler can set. WriteSignatureBlock takes the
	/// only long argument in the interface.
	/// </summary>
	public interface ISignatureSink : ISslEvents
	{
		void SetSignatureName(int p0, string p1);
		void SetSignerField(string p0, int p1, string p2);
		void SetPageText(int p0, string p1);
		void ClearSignature(int p0);
		void SetReasonText(int p0, string p1);
		void SetLocationPair(string p0, string p1);
		void SetContactInfo(int p0, string p1, string p2);
		void CheckSignatureFlag(string p0, bool[] p1);
		void SetCertificateDetails(string p0, string p1, string p2, string p3, string p4, bool p5);
		void SetTimestampServer(string p0, int p1, string p2);
		void SetSignatureLevel(int p0);
		void WriteSignatureBlock(int p0, long p1, int p2, byte[] p3);
	}

	public interface IAnnotationSink
	{
		void RedactAnnotations(int p0, int p1, string p2, string[] p3, bool[] p4);
	}

	internal interface IElementProvider
	{
		EcDomainParameters GetElement();
	}

	/// <summary>
	/// EcParameters appears in an interface base list, so it must itself be an interface. Its
	/// members join GetColorSpace, GetBytes and GetPartResult.
	/// </summary>
	internal interface IPdfDocumentPart : IColorSpaceProvider, EcParameters, IBytesProvider
	{
		BigNumber GetPartResult();
	}

	internal interface IBytesProvider
	{
		byte[] GetBytes();
	}

	internal interface IPdfResource
	{
		BigNumber GetResourceHandle();
	}

	internal interface IPdfObjectWrapper : IPdfObject, IBytesProvider, IPdfResource
	{
		BigNumber GetContainerResult();
	}

	/// <summary>
	/// IPdfObject, IBytesProvider and IPdfResource already come through IPdfObjectWrapper; listing
	/// them again adds no members.
	/// </summary>
	internal interface IAnnotationList : IPdfObjectWrapper, IPdfObject, IBytesProvider, IPdfResource
	{
		BigNumber GetAnnotations();
		BigNumber GetFields();
		BigNumber GetPages();
		BigNumber GetBookmarks();
		BigNumber GetSignatures();
		BigNumber GetAttachments();
	}

	internal interface IColorProfileSource
	{
		BigNumber GetPrimaryProfile();
		BigNumber GetSecondaryProfile();
		BigNumber GetDeviceProfile();
	}

    /// <summary>
    /// Values follow declaration order: None2 0, Pkcs1 1, Pkcs7 2. Inserting a member shifts every
    /// later value.
    /// </summary>
    internal enum SignatureFormat
    {
        None2,
        Pkcs1,
        Pkcs7,
    } // SignatureFormat

	internal interface IPdfComposite : IColorSpaceProvider, IPdfObject, IBytesProvider
	{
		BigNumber GetResultHandle();
	}

	internal interface ISignatureParts : EcParameters, IBytesProvider, IPdfResource
	{
		BigNumber GetPartsResult();
	}

	internal interface ISignatureContext : IPdfObject, IBytesProvider, IElementProvider
	{
		BigNumber GetContextResult();
	}

	internal interface ISignedContent : EcParameters, IBytesProvider, IElementProvider
	{
		EcPoint GetSignedData();
	}

	/// <summary>
	/// CBC through CTS, 1 to 5, equal the numeric values of CipherMode, so a cast keeps those
	/// meanings. CTR 6 and XTS 7 become unnamed CipherMode values.
	/// </summary>
	public enum BlockCipherMode
	{
		CBC = 1,
		ECB = 2,
		OFB = 3,
		CFB = 4,
		CTS = 5,
		CTR = 6,
		XTS = 7,
	} // BlockCipherMode

	internal interface IChainBuilder
	{
		void AddChainEntry(int p0, string p1);
		void SetChainStatus(int p0, string p1, string p2);
		void SetChainSource(string p0);
		void BuildChain(byte[] p0, string p1, string p2, string p3, bool[] p4);
		SecurityHandler FindChainCertificate(string p0, string p1, bool p2, bool p3);
	}

	/// <summary>
	/// Implementers also supply all five IChainBuilder members. ValidateChain returns results
	/// through its two int arrays.
	/// </summary>
	internal interface IChainValidator : IChainBuilder
	{
		void AddValidationEntry(string p0, string p1, string p2, string p3);
		void AddValidationData(string p0, string p1, string p2, byte[] p3);
		void ValidateChain(byte[] p0, string p1, string p2, string p3, int[] p4, int[] p5);
		CertificateValidator GetValidationResult();
	}

	/// <summary>
	/// Numbered 0 to 7 in the same order as Windows Forms DialogResult, so a cast keeps meaning.
	/// </summary>
	public enum DialogAnswer
	{
		None = 0,
		OK = 1,
		Cancel = 2,
		Abort = 3,
		Retry = 4,
		Ignore = 5,
		Yes = 6,
		No = 7,
	} // DialogAnswer

	/// <summary>
	/// Numbered like MessageBoxButtons, 0 to 5.
	/// </summary>
	public enum MessageButtons
	{
		OK = 0,
		OKCancel = 1,
		AbortRetryIgnore = 2,
		YesNoCancel = 3,
		YesNo = 4,
		RetryCancel = 5,
	} // MessageButtons

	internal interface ICryptoKeyProvider
	{
		void SetKeyHandle(CurveNames p0);
		void ResetKeyState();
		CurveNames GetKeyHandle();
		CurveNames GetKeyHandleAt(int p0);
		void SetSignatureOutputFormat(int p0);
		byte[] EncryptKeyData(byte[] p0);
		bool VerifyKeyData(byte[] p0, byte[] p1);
		byte[] WrapKey(byte[] p0, bool p1, byte[] p2);
		bool UnwrapKey(byte[] p0, byte[] p1, bool p2, byte[] p3);
		byte[] DeriveKeyMaterial(CurveNames p0, int p1, byte[] p2, byte[] p3, byte[] p4);
		byte[] AgreeSharedSecret(CurveNames p0, string p1, byte[] p2, byte[] p3, byte[] p4, byte[] p5, byte[] p6);
	}

	internal interface IHashEngine
	{
		int ComputeHashSlice(byte[] p0, int p1, int p2);
		void ProcessHashRange(byte[] p0, int p1, int p2, int p3, int p4);
		void UpdateHash(byte[] p0);
		void SetHashAlgorithm(EngineException p0);
		void FinalizeHash();
		void SetHashEnabled(bool p0);
		void ResetHash();
	}

	internal interface IStateFlags
	{
		bool IsEnabled();
		bool HasWidths();
		bool IsValid();
		void AppendName(int p0, TextBuilder p1);
		void GetWidth(int p0, int[] p1);
		void SetFlagByName(string p0, TextBuilder p1);
	}

	/// <summary>
	/// GetAttributes returns a non-generic Hashtable, so its keys and values come back as object
	/// and need casts.
	/// </summary>
	internal interface IPdfStream
	{
		bool IsOpen();
		int ReadBytes(byte[] p0, int p1, int p2);
		void WriteBytes(byte[] p0, int p1, int p2);
		void WriteBytesAt(byte[] p0, int p1, int p2, int p3);
		object GetStreamObject();
		object GetStreamState();
		Hashtable GetAttributes();
		void SetHashHandler(IHashEngine p0);
		void SetStreamName(string p0);
		void SetStreamType(string p0);
		void SetCompressed(bool p0);
		void SetStreamFilter(Certificate2 p0);
		void SetStreamValue(object p0);
		void SetStreamLength(int p0);
		void SetStreamHandler(SessionCache p0);
		void SetStreamFlag(bool p0);
		void SetStreamEnabled(bool p0);
		void SetStreamTag(string p0);
		void SetStreamMeta(object p0);
		void FlushStream();
		void SetStreamDirty(bool p0);
	}

	internal interface IPdfCheckState
	{
		bool IsChecked();
		void SetChecked(bool p0);
		void ToggleChecked();
		void ResetChecked();
		void SetCheckData(byte[] p0);
		void ClearCheckData();
	}

	/// <summary>
	/// Extending IDisposable lets a using statement run Dispose even when an exception leaves the
	/// block. CloseDocument and ReleaseDocument are separate members, and the interface sets no
	/// order between them and Dispose.
	/// </summary>
	internal interface IPdfDocumentHandle : IDisposable
	{
		void CreateFormField(string p0, int p1, int p2, int p3, Certificate2 p4, Pkcs12Options p5, ObjectList p6, string p7, int p8, string p9, string p10, string p11, string p12);
		void SetDocumentHandler(CertificateManager p0);
		void OpenDocument(string p0);
		Pkcs12Options LoadDocument(string p0);
		Pkcs12Options LoadDocumentBytes(string p0, byte[] p1);
		Pkcs12Options LoadDocumentWithPassword(string p0, string p1);
		byte[] ReadDocumentData(string p0);
		Certificate2[] GetPageList(string p0);
		nint GetDocumentHandle();
		int GetPageCount();
		string GetDocumentTag(string p0);
		bool HasDocumentTag(string p0);
		string GetDocumentValue(string p0);
		IPdfObject GetNamedItem(string p0);
		string HashDocumentData(string p0, byte[] p1);
		EcParameters CreateDocumentPart(string p0, byte[] p1);
		void AddDocumentBlob(byte[] p0, string p1, string p2, int p3);
		void CreateSignatureField(string p0, int p1, int p2, int p3, Certificate2 p4, Pkcs12Options p5, ObjectList p6, string p7, int p8, string p9, string p10, string p11);
		void WriteDocumentPage(int p0, byte[] p1, string p2);
		void CloseDocument();
		void ReleaseDocument(nint p0);
		string ExtractDocumentText(byte[] p0, int p1, int p2, int p3, string p4);
		Hashtable GetDocumentProperties();
	}

	internal interface ILengthProvider
	{
		int GetCount();
	}

	/// <summary>
	/// GetLength returns long, but the int arguments of WriteByteSpan cap a single write at
	/// int.MaxValue bytes.
	/// </summary>
	internal interface IByteSink
	{
		void WriteByteSpan(byte[] p0, int p1, int p2);
		byte[] ReadAllBytes();
		long GetLength();
	}

	internal interface IXmpMetadataSink
	{
		void SetXmpEntry(int p0, string p1);
		void SetXmpNamespace(string p0);
		void RemoveXmpEntry(string p0);
	}

	internal interface IDigestPipeline
	{
		void AttachIntegrityHandler(PdfObject p0);
		byte[] ComputePageDigest(Certificate2 p0, byte[] p1, string p2, bool p3);
		void UpdateDigest(byte[] p0);
	}

	internal interface IBufferWriter
	{
		void WriteSpan(byte[] p0, int p1, int p2);
	}

	internal interface IStringSink
	{
		string GetStringValue(string p0);
		void SetStringAt(int p0, string p1);
		void SetStringEntry(int p0, string p1);
	}

	internal interface IPdfSignatureFormatter
	{
		/// <summary>
		/// List&lt;string&gt; and List&lt;byte[]&gt; are references, so an implementation can read
		/// or change the caller's lists in place.
		/// </summary>
		void FormatSignatureBlock(Certificate2 p0, Certificate2 p1, string p2, string p3, List<string> p4, byte[] p5, List<byte[]> p6);
	}

	internal interface IStreamState
	{
		void SetStateEnabled(bool p0);
		void WriteStateBytes(byte[] p0, int p1, int p2);
		void SetStateIndex(int p0);
		void ResetState();
		void CommitState();
		void SetStateName(string p0);
		bool HasStateName(string p0);
		void ClearStateNames();
		bool IsStateDirty();
	}

	internal interface ILongProvider
	{
		long GetLongValue();
	}
}

namespace nsoftware.SecurePDF
{
    /// <summary>
    /// pfNone 0 is the default. Then come B 1, T 2, LT 3 and LTA 4, the PAdES baseline levels, each
    /// building on the one before. PDFSignSignatureProfiles has the same names and numbers but is a
    /// separate type, so converting needs a cast, which keeps the meaning.
    /// </summary>
    public enum PDFSignatureProfiles
    {
        pfNone = 0,
        pfBaselineB = 1,
        pfBaselineT = 2,
        pfBaselineLT = 3,
        pfBaselineLTA = 4
    } // PDFSignatureProfiles
    /// <summary>
    /// Matches PDFSignSignatureTypes value for value; a cast between them keeps meaning.
    /// </summary>
    public enum PDFSignatureTypes
    {
        stLegacy = 0,
        stAdvanced = 1,
        stDTS = 2,
        stEmptyField = 3
    } // PDFSignatureTypes
    public enum PDFSignValidationPolicies
    {
        vpNone = 0,
        vpFull = 1,
        vpFullNoTrust = 2,
        vpFullNoRevocation = 3,
        vpBestEffort = 4
    } // PDFSignValidationPolicies
    /// <summary>
    /// fwSOCKS4A is 10, leaving 4 to 9 unnamed. Enum.IsDefined returns false for those values,
    /// though a cast accepts them.
    /// </summary>
    public enum FirewallTypes
    {
        fwNone = 0,
        fwTunnel = 1,
        fwSOCKS4 = 2,
        fwSOCKS5 = 3,
        fwSOCKS4A = 10
    } // FirewallTypes
    /// <summary>
    /// cvrUnknown is 0, so an unset result reads as unknown rather than valid.
    /// </summary>
    public enum ChainValidationResults
    {
        cvrUnknown = 0,
        cvrValid = 1,
        cvrValidButUntrusted = 2,
        cvrInvalid = 3,
        cvrCantBeEstablished = 4
    } // ChainValidationResults
    /// <summary>
    /// cstAuto sits at 99, apart from the contiguous 0 to 23. A range test over that block leaves
    /// cstAuto out.
    /// </summary>
    public enum CertStoreTypes
    {
        cstUser = 0,
        cstMachine = 1,
        cstPFXFile = 2,
        cstPFXBlob = 3,
        cstJKSFile = 4,
        cstJKSBlob = 5,
        cstPEMKeyFile = 6,
        cstPEMKeyBlob = 7,
        cstPublicKeyFile = 8,
        cstPublicKeyBlob = 9,
        cstSSHPublicKeyBlob = 10,
        cstP7BFile = 11,
        cstP7BBlob = 12,
        cstSSHPublicKeyFile = 13,
        cstPPKFile = 14,
        cstPPKBlob = 15,
        cstXMLFile = 16,
        cstXMLBlob = 17,
        cstJWKFile = 18,
        cstJWKBlob = 19,
        cstSecurityKey = 20,
        cstBCFKSFile = 21,
        cstBCFKSBlob = 22,
        cstPKCS11 = 23,
        cstAuto = 99
    } // CertStoreTypes
    public enum PDFSignSignatureProfiles
    {
        pfNone = 0,
        pfBaselineB = 1,
        pfBaselineT = 2,
        pfBaselineLT = 3,
        pfBaselineLTA = 4
    } // PDFSignSignatureProfiles
    /// <summary>
    /// tsLocalAndTrustedLists is 3, numerically tsLocal | tsTrustedLists, though there is no Flags
    /// attribute.
    /// </summary>
    public enum PDFSignTrustSources
    {
        tsManual = 0,
        tsLocal = 1,
        tsTrustedLists = 2,
        tsLocalAndTrustedLists = 3
    } // PDFSignTrustSources
    /// <summary>
    /// Seven plain ordinals. rcAnyCRLOrOCSP 5 and rcAnyOCSPOrCRL 6 are distinct values whose names
    /// differ only in the order of CRL and OCSP.
    /// </summary>
    public enum PDFSignRevocationChecks
    {
        rcAllCRL = 0,
        rcAllOCSP = 1,
        rcAllCRLAndOCSP = 2,
        rcAnyCRL = 3,
        rcAnyOCSP = 4,
        rcAnyCRLOrOCSP = 5,
        rcAnyOCSPOrCRL = 6
    } // PDFSignRevocationChecks
    public enum PDFSignSignatureTypes
    {
        stLegacy = 0,
        stAdvanced = 1,
        stDTS = 2,
        stEmptyField = 3
    } // PDFSignSignatureTypes

}
