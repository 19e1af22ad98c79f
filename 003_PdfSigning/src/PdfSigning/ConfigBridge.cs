/*
 * Maps configuration lines onto this object's getters and setters, and relays callbacks from the
 * PdfDocument4 base to an optional IValidationEvents receiver. ProcessConfigAsync picks a branch
 * by the line's name: a bare key reads a value and returns it as a string, while a line carrying a
 * value writes it and returns an empty string. Names it doesn't handle go to the base
 * implementation. Every callback override forwards its arguments unchanged to the matching Fire
 * method, or does nothing when no receiver was supplied.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning {
  class ConfigBridge : PdfDocument4 {

    /// <summary>
    /// Stays null when the constructor's target isn't an IValidationEvents. Each override checks
    /// for that, so callbacks are dropped rather than throwing.
    /// </summary>
    private IValidationEvents events;
    /// <summary>
    /// Created per instance and attached in the constructor, before any config line or callback can
    /// reach it.
    /// </summary>
    private PdfDocument2 document = new PdfDocument2();

    /// <summary>
    /// The owner goes only to the base constructor. A null eventTarget or one of any other type
    /// leaves events unset.
    /// </summary>
    public ConfigBridge(object eventTarget, object owner) : base(owner)  {
      Attach(document);
      if (eventTarget is IValidationEvents) {
        events = (IValidationEvents) eventTarget;
      }
    }

    /// <summary>
    /// For example, a bare "HTTPRetryCount" returns GetOffset() as text, and "HTTPRetryCount" with
    /// a value calls SetOffset with its integer form and returns "".
    /// </summary>
    protected internal async override Task<string> ProcessConfigAsync(ConfigLine line) {
      if (line.HasName("Permissions")) {
        // Read-only entry: a line that supplies a value is ignored and yields "" without any
        // error.
        if (!line.IsBareKey()) return "";
        return GetPermissions().ToString();
      }
      else if (line.HasName("HTTPRetryCount")) {
        if (line.IsBareKey()) return GetOffset().ToString();
        SetOffset(line.GetIntValue());
        return "";
      }
      else if (line.HasName("HTTPRetryInterval")) {
        if (line.IsBareKey()) return GetLength().ToString();
        SetLength(line.GetIntValue());
        return "";
      }
      else if (line.HasName("GracePeriod")) {
        if (line.IsBareKey()) return GetChunkSize().ToString();
        SetChunkSize(line.GetIntValue());
        return "";
      }
      else if (line.HasName("FilterName")) {
        if (!line.IsBareKey()) return "";
        // The subscript selects which entry is read. No bounds check happens here.
        return GetRevocationSource(line.GetSubscriptAsInt());
      }
      else if (line.HasName("PreferEmbeddedRevocationInfo")) {
        if (line.IsBareKey()) return GetPrimary().ToString();
        SetPrimary(line.GetBoolValue());
        return "";
      }
      else if (line.HasName("CacheRevocationInfo")) {
        if (line.IsBareKey()) return GetDirty().ToString();
        SetDirty(line.GetBoolValue());
        return "";
      }
      else if (line.HasName("ContactInfo")) {
        // Reads and writes here go through different accessors, with the subscript as the index
        // and the raw, unconverted value.
        if (line.IsBareKey()) return GetSignatureField(line.GetSubscriptAsInt());
        SetSignerName(line.GetSubscriptAsInt(), line.GetRawValue());
        return "";
      }
      else if (line.HasName("FullSignatureName")) {
        if (line.IsBareKey()) return GetLocation(line.GetSubscriptAsInt());
        SetLocation(line.GetSubscriptAsInt(), line.GetRawValue());
        return "";
      }
      else if (line.HasName("OCSPHashAlgorithm")) {
        if (line.IsBareKey()) return GetContact();
        // Unlike the indexed entries above, this passes GetValue rather than GetRawValue.
        SetContact(line.GetValue());
        return "";
      }
      else if (line.HasName("TrustedListDataCache")) {
        if (line.IsBareKey()) return GetTrustedListData();
        SetTrustedListData(line.GetValue());
        return "";
      }
      else if (line.HasName("TimestampData")) {
        if (!line.IsBareKey()) return "";
        return GetEntryDetails(line.GetSubscriptAsInt());
      }
      else if (line.HasName("SerialNumber")) {
        if (!line.IsBareKey()) return "";
        return GetEntryName(line.GetSubscriptAsInt());
      }
      else if (line.HasName("SignatureData")) {
        if (!line.IsBareKey()) return "";
        return GetRevocationData(line.GetSubscriptAsInt());
      }
      else if (line.HasName("AFRelationship")) {
        // These three names are rejected here with code 202, so the base implementation never sees
        // them.
        throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
      }
      else if (line.HasName("FontPaths")) {
        throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
      }
      else if (line.HasName("FallbackFont")) {
        throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
      }
      else return await base.ProcessConfigAsync(line);
    }

    /// <summary>
    /// The two int arrays are passed through by reference, so the receiver sees the caller's arrays
    /// as they are.
    /// </summary>
    public override void WriteEmbeddedFont(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int[] trustStatus, int[] trustSource) {
      if (events != null) events.FireChainCert(certEncoded,certSubject,certIssuer,certSerialNumber,trustStatus,trustSource);
    }

    public override void OnError(int errorCode, string description) {
      if (events != null) events.FireError(errorCode,description);
    }

    public override void SetSize(int pageCount, int signatureCount) {
      if (events != null) events.FireDocumentInfo(pageCount,signatureCount);
    }

    /// <summary>
    /// Because arrays are references, a receiver that sets an element of cancel changes the
    /// caller's array. With no receiver, cancel is left as it was.
    /// </summary>
    public override void WriteCMap(string certIssuer, string serialNumber, string subjectKeyIdentifier, bool certFound, bool[] cancel) {
      if (events != null) events.FireRecipientInfo(certIssuer,serialNumber,subjectKeyIdentifier,certFound,cancel);
    }

    public override void WriteEntry(int logLevel, string message, string logType) {
      if (events != null) events.FireLog(logLevel,message,logType);
    }

    public override void SetFlags(bool available, bool[] cancel) {
      if (events != null) events.FirePassword(available,cancel);
    }

    /// <summary>
    /// The receiver can report back through the setCertificate and cancel arrays, which are passed
    /// through unchanged.
    /// </summary>
    public override void WriteGlyphMask(int signatureIndex, bool[] setCertificate, bool[] cancel) {
      if (events != null) events.FireSignatureInfo(signatureIndex,setCertificate,cancel);
    }

    public override void SetBounds(int signatureIndex, int errorCode, int validationResult, int status) {
      if (events != null) events.FireSignatureProcessed(signatureIndex,errorCode,validationResult,status);
    }

    public override void WriteTitle(string message) {
      if (events != null) events.FireSSLStatus(message);
    }

    /// <summary>
    /// Any choice written into accept reaches the caller only when a receiver is attached.
    /// </summary>
    public override void WriteProfileData(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
      if (events != null) events.FireSSLServerAuthentication(certEncoded,certSubject,certIssuer,status,accept);
    }
  }
}
