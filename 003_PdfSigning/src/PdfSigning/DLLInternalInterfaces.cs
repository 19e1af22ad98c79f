/*
 * Declares further internal contracts and enums. Node interfaces layer BigNumber getters over
 * shared key and byte-source bases, and event sinks cover encryption, certificate and password
 * notifications. There is also a symmetric cipher contract, plus enums for form field types and
 * flags, annotation flags, fonts, colour spaces, image kinds and signature validity. Most enums
 * are numbered implicitly from 0; FieldFlagBits alone spells out its values.
 */
using System;
using System.Collections.Generic;
using nsoftware.Sys.Internal.Public;
using System.Security.Cryptography;
using System.Net.Sockets;
using nsoftware.Sys;
using System.ComponentModel;
using PdfSigning;
using App.CertificateStorage;
using App.Core;
using System.IO.Compression;
#nullable enable

namespace PdfSigning {
  /// <summary>
  /// AsymmetricKey is inherited by an interface, so it is itself an interface. Implementers provide
  /// GetNode, GetBytes, GetRoot and AsymmetricKey's members.
  /// </summary>
  internal interface IDocumentNode : AsymmetricKey, IDataSource, IObjectProvider{
    BigNumber GetNode();
  } // end interface IDocumentNode

  /// <summary>
  /// Extends ISslEvents with six notifications; NotifyData passes a byte array together with a bool
  /// named last.
  /// </summary>
  public interface IEncryptionEvents : ISslEvents {
    void NotifyError(int code, string description);
    void NotifyAlert(string name, int code, string description);
    void NotifyData(byte[] data, bool last);
    void NotifyWarning(int code, string description);
    void NotifyProgress(int code, string description);
    void NotifyDone();
  } // end interface IEncryptionEvents

  public interface IDocumentOperations
  {
    void AddPage(int index, string name);
    void AddField(int index, string name, int type, string value, bool required);
    void RemovePage(int index, string name, string reason);
    /// <summary>
    /// cancel is an array whose element the implementation can set for the caller.
    /// </summary>
    void ExportForm(string path, int format, byte[] data, string name, string value, string options, bool[] cancel);
    void ImportForm(string path, int format, string options);
  } // end interface IDocumentOperations

  
  /// <summary>
  /// Implicitly numbered 0 to 2, so pastBasic is the default value.
  /// </summary>
  internal enum PastLevel {

    pastBasic,
    pastEnhanced,
    pastDocumentTimestamp,
  }

  /// <summary>
  /// IDocumentNode already includes AsymmetricKey, IDataSource and IObjectProvider, so repeating
  /// them adds no members. The six getters come on top of GetNode.
  /// </summary>
  interface ICipherNodes : IDocumentNode, AsymmetricKey, IDataSource, IObjectProvider {
    BigNumber GetFirstNode();
    BigNumber GetSecondNode();
    BigNumber GetThirdNode();
    BigNumber GetFourthNode();
    BigNumber GetFifthNode();
    BigNumber GetSixthNode();
  } // end interface ICipherNodes

  public interface ISymmetricCipher {
    /// <summary>
    /// Takes CipherMode from System.Security.Cryptography. Its members CBC through CTS have values
    /// 1 to 5, the same as BlockCipherMode, which also adds CTR as 6 and XTS as 7.
    /// </summary>
    void Initialize(string algorithm, byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, string options);
    byte[] Encrypt(byte[] data, int offset, int count, bool final);
    byte[] Decrypt(byte[] data, int offset, int count, bool final);
    void EncryptInPlace(byte[] data, int offset, byte[] output, bool final);
    byte[] EncryptBlock(byte[] data, int offset, int count, bool final);
    byte[] DecryptBlock(byte[] data, int offset, int count, bool final);
  } // end interface ISymmetricCipher

  /// <summary>
  /// Its FireError and FireLog match those of EventSink and the other event interfaces, so one
  /// method can serve them all.
  /// </summary>
  public interface CertEventSink {
    void FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo);
    void FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey);
    void FireKeyList(string keyContainer, int keyType, string algId, int keyLen);
    void FireError(int errorCode, string description);
    void FireStoreList(string certStore);
    void FireLog(int logLevel, string message, string logType);
  } // end interface CertEventSink

  interface IEnvelopeSender {
    void SendEnvelope(Certificate2 signer, Certificate2 recipient, string algorithm, string contentType, List<string> names, byte[] content, List<byte[]> values);
  } // end interface IEnvelopeSender

  public interface EventSink {
    void FireError(int errorCode, string description);
    void FireLog(int logLevel, string message, string logType);
    void FirePassword(bool available, bool[] cancel);
    void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel);
  } // end interface EventSink

  
  internal enum ChoiceExportMode {

    Default,
    NamesOnly,
    ValuesOnly,
    NamesAndValues,
  }

  interface IFilterable {
    bool IsEmpty(); 
    bool IsFull(); 
    bool IsSorted(); 
    void SetEntry(int index, TextBuilder text); 
    void SetValues(int index, int[] values); 
    void SetNamed(string name, TextBuilder text); 
  } // end interface IFilterable

  interface IObjectProvider {
    BigNumber GetRoot(); 
  }
  
  internal enum ColorSpaceKind {

    pcstNone,
    pcstGray,
    pcstRGB,
    pcstCMYK,
  }
  
  internal enum FieldMatchAction {

    fmaAll,
    fmaInclude,
    fmaExclude,
    fmaUnknown,
  }
  
  internal enum FormFieldType {

    Undefined,
    PushButton,
    CheckBox,
    RadioGroup,
    RadioButton,
    Text,
    ListBox,
    ComboBox,
    Signature,
  }
  
  /// <summary>
  /// Values run 0 to 9 rather than powers of two, so members cannot be combined with |: Hidden |
  /// Print gives 3, the same as NoZoom.
  /// </summary>
  internal enum AnnotationFlags {

    Invisible,
    Hidden,
    Print,
    NoZoom,
    NoRotate,
    NoView,
    ReadOnly,
    Locked,
    ToggleNoView,
    LockedContents,
  }
  
  internal enum ObjectKind {

    Unknown,
    Simple,
    Struct,
    Array,
  }

  interface INodeProvider {
    EcDomainParameters GetProvider(); 
  } // end interface INodeProvider

  public interface IDescriptive
  {
    string[] GetDescriptiveProps();
    bool GetShouldSerialize();
  } // end interface IDescriptive

  
  /// <summary>
  /// casvValid is 0, so a zero-initialized SignatureValidity reads as valid.
  /// </summary>
  internal enum SignatureValidity {
    
    casvValid, 
    casvSignatureCorrupted, 
    casvSignerNotFound, 
    casvIncompleteChain, 
    casvBadCountersignature, 
    casvBadTimestamp, 
    casvCertificateExpired, 
    casvCertificateRevoked, 
    casvCertificateCorrupted, 
    casvUntrustedCA, 
    casvRevInfoNotFound, 
    casvTimestampInfoNotFound, 
    casvFailure, 
    casvCertificateMalformed, 
    casvUnknown, 
    casvChainValidationFailed, 
  }
  
  /// <summary>
  /// Starts at OK = 0 and is public, unlike most enums here.
  /// </summary>
  public enum MessageButtons {

    OK, 
    OKCancel, 
    AbortRetryIgnore, 
    YesNoCancel, 
    YesNo, 
    RetryCancel, 
  }
  
  internal enum PageAnchor {

    ppaDefault,
    ppaBottomLeft,
    ppaBottomRight,
    ppaTopLeft,
    ppaTopRight,
    ppaCenter,
  }
  
  internal enum PadScheme {

    none,
    pkcs1,
    pkcs7,
  }
  
  internal enum StructureKind {

    Bag,
    Seq,
    Alt,
  }
  
  /// <summary>
  /// psfUnknown is 0, and the fourteen named fonts follow from 1.
  /// </summary>
  internal enum StandardFontKind {

    psfUnknown,
    psfHelvetica,
    psfTimesRoman,
    psfCourier,
    psfHelveticaBold,
    psfTimesBold,
    psfCourierBold,
    psfHelveticaOblique,
    psfTimesItalic,
    psfCourierOblique,
    psfHelveticaBoldOblique,
    psfTimesBoldItalic,
    psfCourierBoldOblique,
    psfSymbol,
    psfZapfDingbats,
  }
  
  internal enum BackgroundStyle {

    pbsDefault,
    pbsNoBackground,
    pbsCustom,
  }
  
  internal enum TransformMethod {

    tmDocMDP,
    tmUR,
    tmUR3,
    tmFieldMDP,
    tmIdentity,
    tmObject,
    tmUnknown,
  }
  
  /// <summary>
  /// Members are numbered 0 to 9 implicitly, so they differ from FieldFlagBits. Password is 3 here
  /// but FIELD_PASSWORD is 13, and MultiLine is 4 against FIELD_MULTILINE at 12, so converting
  /// between the two enums needs an explicit mapping.
  /// </summary>
  internal enum FieldFlags {
    
    ReadOnly, 
    Required, 
    NoExport, 
    Password, 
    MultiLine, 
    MultiSelect, 
    UnisonSelect, 
    IncludeEdit, 
    Sort, 
    NoToggleToOff, 
  }

  /// <summary>
  /// The getter returns an EcPoint, where the sibling node interfaces return BigNumber.
  /// </summary>
  interface IAnnotationProvider : IPublicKeyInfo, IDataSource, INodeProvider {
    EcPoint GetAnnotation(); 
  } // end interface IAnnotationProvider
  
  internal enum ReplaceOptions {
    
    sroFull, 
    sroKeepField, 
    sroKeepAppearance, 
  }
  
  /// <summary>
  /// Every value is written out and runs 0 to 26 without gaps, with FIELD_NOT_USE1 to 9 filling 3
  /// to 11, so reordering members would not renumber them.
  /// </summary>
  internal enum FieldFlagBits {
    
    FIELD_READONLY = 0, 
    FIELD_REQUIRED = 1, 
    FIELD_NO_EXPORT = 2, 
    FIELD_NOT_USE1 = 3, 
    FIELD_NOT_USE2 = 4, 
    FIELD_NOT_USE3 = 5, 
    FIELD_NOT_USE4 = 6, 
    FIELD_NOT_USE5 = 7, 
    FIELD_NOT_USE6 = 8, 
    FIELD_NOT_USE7 = 9, 
    FIELD_NOT_USE8 = 10, 
    FIELD_NOT_USE9 = 11, 
    FIELD_MULTILINE = 12, 
    FIELD_PASSWORD = 13, 
    FIELD_NO_TOGGLE_TO_OFF = 14, 
    FIELD_RADIO = 15, 
    FIELD_PUSHBUTTON = 16, 
    FIELD_COMBO = 17, 
    FIELD_EDIT = 18, 
    FIELD_SORT = 19, 
    FIELD_FILE_SELECT = 20, 
    FIELD_MULTISELECT = 21, 
    FIELD_DO_NOT_SPELL_CHECK = 22, 
    FIELD_DO_NOT_SCROLL = 23, 
    FIELD_COMB = 24, 
    FIELD_RADIOS_IN_UNISON_RICH_TEXT = 25, 
    FIELD_COMMIT_ON_SEL_CHANGE = 26, 
  }
  
  internal enum ImageType {

    pitJPEG2000,
    pitJPEG,
    pitMask,
    pitMaskInverted,
    pitCustom,
  }

  internal interface IResourceProvider : IFontProvider, AsymmetricKey, IDataSource {
    BigNumber GetResource(); 
  } // end interface IResourceProvider
  
  internal enum BitmapPosition {

    pbpCenter,
    pbpCustom,
  }
}

namespace App.Core {

  /// <summary>
  /// Both handlers take a FileInfoWrapper and return bool; INamedLookupHandler also receives a
  /// name.
  /// </summary>
  internal interface ILookupHandler {
    bool Resolve(FileInfoWrapper info); 
  } // end interface ILookupHandler

  internal interface INamedLookupHandler {
    bool ResolveNamed(FileInfoWrapper info, string name); 
  } // end interface INamedLookupHandler
}

namespace PdfSigning {

  /// <summary>
  /// None is 0, so an unset UserChoice means no choice rather than OK.
  /// </summary>
  public enum UserChoice {

    None,

    OK,

    Cancel,

    Abort,

    Retry,

    Ignore,

    Yes,

    No,
  } // end enum UserChoice
}
