/*
 * Declares the callback and operation contracts used around document signing. Event interfaces
 * raise document, signature, password, recipient, SSL and log notifications. Other contracts cover
 * document objects, key operations, streams and form fields. Several event interfaces repeat
 * identical member signatures, so one class can implement them all with a single set of methods.
 * Many operations come as a synchronous method with a Task-returning twin. Parameters typed bool[]
 * let an implementation write a result into an element that the caller reads after the call
 * returns.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.Sys.Internal.Public;
using nsoftware.Sys;
using PdfSigning;
using App.Core;
using App.CertificateStorage;
using System.Security.Cryptography;
#nullable enable

namespace PdfSigning {
  public interface IDocumentSigner {
    /// <summary>
    /// cancel is an array, so an implementation can set an element and the caller sees the change
    /// after SignDocument returns.
    /// </summary>
    void SignDocument(string name, byte[] data, string algorithm, string reason, string location, bool[] cancel);
    void VerifyDocument(string name, string value);
    /// <summary>
    /// indices, names, values and options are arrays, so the implementation can fill their elements
    /// and the caller reads them afterwards.
    /// </summary>
    void ExportFields(string name, string type, string value, int[] indices, string[] names, string[] values, string[] options);
  } // end interface IDocumentSigner

  /// <summary>
  /// Delete, Open and Close each have a Task-returning twin; Write, Rename, CreateDirectory and
  /// Flush are synchronous only.
  /// </summary>
  public interface IAsyncFileOps {
    void Delete(string path);
    Task DeleteAsync(string path); // AsyncRW
    void Open(string path);
    Task OpenAsync(string path); // AsyncRW
    void Write(int code, string text);
    void Rename(string path);
    void CreateDirectory(string path);
    void Flush();
    void Close();
    Task CloseAsync(); // AsyncRW
  } // end interface IAsyncFileOps

  public interface IDsaKeyOps {
    void SetParameters(DSAParameters parameters);
    void Reset();
    DSAParameters GetParameters();
    DSAParameters GetParametersFor(int keySize);
    /// <summary>
    /// format is a plain int selector, and both SignHash and VerifyHash take the hash algorithm
    /// name as a string rather than a HashAlgorithmName.
    /// </summary>
    byte[] SignHash(byte[] hash, string hashAlgorithm, int format);
    bool VerifyHash(byte[] hash, byte[] signature, string hashAlgorithm);
  } // end interface IDsaKeyOps

  /// <summary>
  /// Inherits FireSSLStatus and FireSSLServerAuthentication from ISslEvents, so an implementer
  /// provides ten methods in all.
  /// </summary>
  public interface IValidationEvents : ISslEvents {
    void FireChainCert(byte[] certEncoded, string certSubject, string certIssuer, string validationTime, int[] validationResult, int[] validationDetails);
    void FireDocumentInfo(int pageCount, int signatureCount);
    void FireError(int errorCode, string description);
    void FireLog(int logLevel, string message, string logType);
    /// <summary>
    /// cancel, like accept in ISslEvents, is an array whose element a handler can set for the
    /// caller to read back.
    /// </summary>
    void FirePassword(bool available, bool[] cancel);
    void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
    void FireSignatureInfo(int signatureIndex, bool[] validateSignature, bool[] validateChain);
    void FireSignatureProcessed(int signatureIndex, int signatureValidationResult, int chainValidationResult, int chainValidationDetails);
  } // end interface IValidationEvents

  internal interface IPdfSaver {
    void SaveTo(PdfObject target);
    Task SaveToAsync(PdfObject target); // AsyncRW
    byte[] Encrypt(Certificate2 certificate, byte[] data, string algorithm, bool detached);
    void Validate(byte[] data);
  } // end interface IPdfSaver

  /// <summary>
  /// Extends IDisposable, so an IPdfDocument can be used in a using statement. AddSignature takes
  /// the same parameters as AddNode plus a trailing signer string.
  /// </summary>
  internal interface IPdfDocument : IDisposable {
    void AddSignature(string name, int page, int left, int top, Certificate2 certificate, CertificateInfo info, App.Core.ObjectList items, string hashAlgorithm, int level, string reason, string location, string contact, string signer);
    void AddContext(CertificateManager manager);
    void RemoveNode(string name);
    CertificateInfo GetNode(string name);
    CertificateInfo GetNodeWithData(string name, byte[] data);
    CertificateInfo GetNamed(string name, string value);
    byte[] GetBytes(string name);
    Certificate2[] GetElements(string name);
    nint GetHandle();
    int GetCount();
    string GetName(string name);
    bool Exists(string name);
    string GetValue(string name);
    AsymmetricKey GetLeaf(string name);
    string GetText(string name, byte[] data);
    IPublicKeyInfo GetDatum(string name, byte[] data);
    void WriteHeader(byte[] data, string name, string value, int flags);
    void AddNode(string name, int page, int left, int top, Certificate2 certificate, CertificateInfo info, App.Core.ObjectList items, string hashAlgorithm, int level, string reason, string location, string contact);
    void WriteSection(int index, byte[] data, string name);
    void Compact();
    void SetHandle(nint handle);
    string FormatBytes(byte[] data, int offset, int count, int format, string separator);
    Hashtable GetTable();
  } // end interface IPdfDocument

  /// <summary>
  /// Inherits the two ISslEvents members and declares twelve setters of its own.
  /// </summary>
  public interface IFormFillEvents : ISslEvents {
    void SetTextField(int index, string text);
    void SetNamedField(string name, int index, string value);
    void SetCheckValue(int index, string value);
    void SetIndex(int index);
    void SetChoice(int index, string value);
    void SetSignatureText(string name, string text);
    void SetOptionText(int index, string name, string text);
    void SetFlags(string name, bool[] flags);
    void SetFieldValues(string name, string type, string value, string defaultValue, string options, bool readOnly);
    void SetFieldIndex(string name, int index, string value);
    void SetTabOrder(int order);
    void SetRawField(int index, long offset, int length, byte[] data);
  } // end interface IFormFillEvents

  public interface IErrorEvent {
    void ReportFault(int code, string description);
  } // end interface IErrorEvent

  /// <summary>
  /// Declares exactly the same eight members as IValidationEvents. It differs only in the sigCount
  /// parameter name, which plays no part in signature matching, so one class method can implement
  /// both interfaces.
  /// </summary>
  public interface IPdfSignCore : ISslEvents {
    void FireChainCert(byte[] certEncoded, string certSubject, string certIssuer, string validationTime, int[] validationResult, int[] validationDetails);
    void FireDocumentInfo(int pageCount, int sigCount);
    void FireError(int errorCode, string description);
    void FireLog(int logLevel, string message, string logType);
    void FirePassword(bool available, bool[] cancel);
    void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
    void FireSignatureInfo(int signatureIndex, bool[] validateSignature, bool[] validateChain);
    void FireSignatureProcessed(int signatureIndex, int signatureValidationResult, int chainValidationResult, int chainValidationDetails);
  } // end interface IPdfSignCore

  /// <summary>
  /// Its five members also appear with identical signatures in IValidationEvents and IPdfSignCore;
  /// the capitalized SignatureCount parameter name does not change the signature.
  /// </summary>
  public interface ISignatureEvents {
    void FireDocumentInfo(int pageCount, int SignatureCount);
    void FireError(int errorCode, string description);
    void FireLog(int logLevel, string message, string logType);
    void FirePassword(bool available, bool[] cancel);
    void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
  } // end interface ISignatureEvents

  public interface IBufferOps {
    void AppendBuffer(byte[] data, string name, int flags);
    void AppendSegment(int index, string text);
    void ClearBuffer();
  } // end interface IBufferOps

  /// <summary>
  /// Base interface for several event contracts in this namespace. accept is an array, so a handler
  /// can set an element for the caller to read after the call.
  /// </summary>
  public interface ISslEvents {
    void FireSSLStatus(string message);
    void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept);
  } // end interface ISslEvents

  /// <summary>
  /// FireDocumentInfo here takes only a page count, so it is a different overload from the
  /// two-argument form in the other event interfaces.
  /// </summary>
  public interface IReplaceEvents
  {
    void FireDocumentInfo(int pageCount);
    void FireError(int errorCode, string description);
    void FireLog(int logLevel, string message, string logType);
    void FirePassword(bool available, bool[] cancel);
    void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
    /// <summary>
    /// substitute and skip are arrays whose elements a handler can write for the caller to read
    /// back.
    /// </summary>
    void FireReplaceText(int pageIndex, int entryIndex, int offset, string pattern, string[] substitute, bool[] skip);
  } // end interface IReplaceEvents

  public interface IImageOps {
    void SetMetadata(int index, string value);
    void SetGlyph(int code, string name, string font, bool embedded, string encoding, string style, string text);
    void SetRotation(int page, int angle);
    void SetImage(byte[] data, string type, byte[] mask, string name, int width, int height);
  } // end interface IImageOps

  internal interface IBlockWriter {
    void WriteBlock(byte[] buffer, int offset, int count);
  } // end interface IBlockWriter

  /// <summary>
  /// WriteBuffer and Reset have Task-returning twins; the other members, including Lock, Unlock and
  /// IsLocked, are synchronous.
  /// </summary>
  internal interface IBufferedStream {
    void SetFlag(bool value);
    void WriteBuffer(byte[] buffer, int offset, int count);
    Task WriteBufferAsync(byte[] buffer, int offset, int count); // AsyncRW
    void SeekTo(int position);
    void Reset();
    Task ResetAsync(); // AsyncRW
    void Lock();
    void SetName(string name);
    bool HasName(string name);
    void Unlock();
    bool IsLocked();
  } // end interface IBufferedStream

  public interface IRsaKeyOps {
    void SetRsaParameters(RSAParameters parameters);
    void ResetRsa();
    RSAParameters GetRsaParameters();
    RSAParameters GetRsaParametersFor(int keySize);
    /// <summary>
    /// EncryptRsaData and DecryptRsaData share one parameter list, so the same label and hash names
    /// can be passed to both.
    /// </summary>
    byte[] EncryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm);
    byte[] DecryptRsaData(byte[] data, bool useOaep, byte[] label, string hashAlgorithm, string mgfHashAlgorithm);
    byte[] SignRsaData(byte[] hash, string hashAlgorithm, bool usePss, string mgfHashAlgorithm, int saltLength, bool useDigestInfo);
    /// <summary>
    /// VerifyRsa takes the same padding parameters in the same order as SignRsaData, plus the
    /// signature. Its parameter names differ, which does not affect positional callers.
    /// </summary>
    bool VerifyRsa(byte[] hash, byte[] signature, string hashAlgorithm, bool pss, string mgfAlgorithm, int saltLength, bool flag);
  } // end interface IRsaKeyOps

  /// <summary>
  /// Members carry implicit values 0, 1 and 2, so Default is what an uninitialized field holds.
  /// </summary>
  internal enum SerializeMode {

    Default,
    Full,
    OnlyValue,
  }

  public interface IPageOps {
    void SetPageCount(int count);
    void SetPageLabel(int index, string label);
    void SetPageData(int index, string name, byte[] data);
  } // end interface IPageOps

  /// <summary>
  /// Declares the same four members, with identical signatures, that also appear in
  /// ISignatureEvents, so one implementation method serves both.
  /// </summary>
  public interface IPasswordEvents {
    void FireError(int errorCode, string description);
    void FireLog(int logLevel, string message, string logType);
    void FirePassword(bool available, bool[] cancel);
    void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
  } // end interface IPasswordEvents

  /// <summary>
  /// Extends ITextEvents, so an implementer also provides SetStatus, SetDetail and SetBinary.
  /// </summary>
  public interface IOptionsEvents : ITextEvents {
    void SetOptions(string name, string value, bool first, bool second, bool third);
  } // end interface IOptionsEvents

  public interface IProgressEvents {
    void ReportStep(int step, string message);
    void ReportStepDetail(int step, string name, string value, int current, int total, int flags, string details, bool cancel);
  } // end interface IProgressEvents

  internal interface IAsyncStream {
    /// <summary>
    /// ReadAsyncBytes returns Task&lt;int&gt;, while the other async members return a plain Task.
    /// </summary>
    Task<int> ReadAsyncBytes(byte[] buffer, int offset, int count); // AsyncRW
    Task WriteAsyncBlock(byte[] buffer, int offset, int count, int start, int length); // AsyncRW
    void WriteBytesSync(byte[] data);
    void SetSink(PdfException sink);
    Task FlushAsync(); // AsyncRW
    void SetAutoFlush(bool value);
    Task DisposeAsync(); // AsyncRW
  } // end interface IAsyncStream

  public interface IFieldOptions {
    void SetFieldOptions(int index, int count, string name, string[] options, bool[] selected);
  } // end interface IFieldOptions

  public interface ITextEvents {
    void SetStatus(int code, string text);
    void SetDetail(string name, string type, string value, string details);
    void SetBinary(string name, string type, string value, byte[] data);
  } // end interface ITextEvents

  internal interface ICryptoKeyOps {
    void SetKey(EccCurveParams key);
    void ClearKey();
    EccCurveParams GetKey();
    EccCurveParams GetKeyAt(int index);
    void SetSignatureOutputFormat(int format);
    byte[] Encrypt(byte[] data);
    bool VerifyData(byte[] data, byte[] signature);
    byte[] Decrypt(byte[] data, bool flag, byte[] extra);
    bool Verify(byte[] data, byte[] signature, bool flag, byte[] extra);
    byte[] DeriveKey(EccCurveParams key, int size, byte[] first, byte[] second, byte[] third);
    byte[] DeriveKeyEx(EccCurveParams key, string algorithm, byte[] first, byte[] second, byte[] third, byte[] fourth, byte[] fifth);
  } // end interface ICryptoKeyOps

  public interface IDocumentOps {
    void SetTitle(string value);
    void SetSubject(string value);
    void SetAuthorInfo(string name, string email, string details, bool flag);
    void SetKeywords(string value);
    void SetVersion(int version, string value);
    void SetCategories(string name, string[] values);
    void SetCreator(string value);
    void SetProducer(string value);
    void SetLanguage(string value);
    void SetCustomProperty(string name, string value);
    void SetPermissions(string owner, string user, string permissions, bool flag);
    void SetEncryptionKey(string name, string value);
  } // end interface IDocumentOps

  /// <summary>
  /// ReadAsync and ReadAsyncChunk return a plain Task, not Task&lt;int&gt;, while the synchronous
  /// Read returns an int.
  /// </summary>
  internal interface IStreamBuffer {
    bool IsReady();
    int Read(byte[] buffer, int offset, int count);
    Task ReadAsync(byte[] buffer, int offset, int count); // AsyncRW
    Task ReadAsyncChunk(byte[] buffer, int offset, int count, int flags); // AsyncRW
    object GetState();
    object GetContext();
    Hashtable GetTable();
    Task AttachSink(IAsyncStream sink); // AsyncRW
    void SetTitleText(string value);
    void SetSubjectText(string value);
    void SetEnabled(bool value);
    void SetCertificate(Certificate2 certificate);
    void SetTag(object value);
    void SetLevel(int level);
    void SetHandler(SessionCache cache);
    void SetVisible(bool value);
    void SetLocked(bool value);
    void SetText(string value);
    void SetValue(object value);
    Task CompleteAsync(); // AsyncRW
    void SetAllowed(bool value);
  } // end interface IStreamBuffer

  /// <summary>
  /// Extends IFormFieldOps, so implementers also provide its five members, including GetField.
  /// </summary>
  internal interface IFieldAccess : IFormFieldOps {
    void SetField(string name, string type, string value, string options);
    void SetFieldBytes(string name, string type, string value, byte[] data);
    void SetFieldArrays(byte[] data, string name, string type, string value, int[] first, int[] second);
    CertificateValidator GetFields();
  } // end interface IFieldAccess

  /// <summary>
  /// WriteSlice and WriteChunkTo share the same parameter list and differ only in name.
  /// </summary>
  public interface IFileWriter {
    void WriteSlice(string name, byte[] buffer, int offset, int count);
    bool IsComplete();
    void WriteChunkTo(string name, byte[] buffer, int offset, int count);
    int GetPosition();
    void SetNamedValue(int index, string name, string value);
  } // end interface IFileWriter

  public interface IPageLabelOps {
    void SetLabel(int index, string label);
    void SetTitleText2(string value);
    void SetAuthor(string value);
    void SetSubjectText2(string value);
    void SetKeywordsText(string value);
    void SetCreatorText(string value);
    void Commit();
    void Reset();
  } // end interface IPageLabelOps

  /// <summary>
  /// ICryptoTransform already derives from IDisposable, so listing IDisposable again adds no
  /// member. Implementers supply the transform members plus GetFinal and SetFinal.
  /// </summary>
  public interface IDisposableTransform : ICryptoTransform, IDisposable {
    byte[] GetFinal();
    void SetFinal(byte[] data);
  } // end interface IDisposableTransform

  /// <summary>
  /// AsymmetricKey appears in an interface base list, so it must itself be an interface.
  /// Implementers provide GetBytes, GetProvider, GetParentNode and AsymmetricKey's members.
  /// </summary>
  internal interface IObjectNode : AsymmetricKey, IDataSource, INodeProvider {
    BigNumber GetParentNode();
  } // end interface IObjectNode

  public interface IIndexedEvents {
    void SetIndex2(int index, string value);
    void SetIndexOnly(int index);
  } // end interface IIndexedEvents

  internal interface IFontProvider {
    IFontMetrics GetFontProvider();
  } // end interface IFontProvider

  internal interface IFontMetrics {
    BigNumber GetAscent();
    BigNumber GetDescent();
    BigNumber GetWidth();
  } // end interface IFontMetrics

  internal interface IFormFieldOps {
    void SetNumber(int index, string value);
    void SetNumeric(int index, string name, string value);
    void SetFieldName(string name);
    /// <summary>
    /// flags is an array, so an implementation can write results into it for the caller.
    /// </summary>
    void SetBytesField(byte[] data, string name, string type, string value, bool[] flags);
    AnnotationWriter GetField(string name, string type, bool create, bool flag);
  } // end interface IFormFieldOps

  /// <summary>
  /// Combines IFontProvider, IPublicKeyInfo and IDataSource, so an implementer also supplies
  /// GetFontProvider and GetBytes alongside GetElement.
  /// </summary>
  internal interface IElementProvider : IFontProvider, IPublicKeyInfo, IDataSource {
    BigNumber GetElement();
  } // end interface IElementProvider

  internal interface ISizeProvider {
    long GetSize();
  } // end interface ISizeProvider

  /// <summary>
  /// IObjectProvider adds GetRoot, so an implementer supplies it together with GetBytes and
  /// GetSignatureNode.
  /// </summary>
  internal interface ISignatureNode : IPublicKeyInfo, IDataSource, IObjectProvider {
    BigNumber GetSignatureNode(); 
  } // end interface ISignatureNode

  /// <summary>
  /// OpenAsync pairs with Open, while CloseAsync3 has no synchronous counterpart here.
  /// </summary>
  internal interface IAsyncFlags {
    bool IsOpen();
    void SetOpen(bool value);
    void Open();
    Task OpenAsync(); // AsyncRW
    Task WriteAsyncBytes(byte[] chunk); // AsyncRW
    Task CloseAsync3(); // AsyncRW
  } // end IAsyncFlags

  /// <summary>
  /// GetBytes is the only member. Several node interfaces inherit it, so each of them exposes a
  /// parameterless GetBytes.
  /// </summary>
  internal interface IDataSource {
    byte[] GetBytes(); 
  } // end interface IDataSource
}
