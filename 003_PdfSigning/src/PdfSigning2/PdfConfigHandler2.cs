/*
 * Exposes a PdfSigner through named text options and relays its callbacks to an owner. The
 * constructor attaches an AcroFormSigner, keeps the owner as the event sink when it implements
 * IErrorEvents, then resets defaults. ProcessOption reads a value when the option is a query and
 * sets it otherwise, rejects six names with error 202, and passes any other name to the base
 * class. Each overridden callback forwards its arguments to a matching sink method, or does
 * nothing when there is no sink.
 */
namespace PdfSigning2 {
  internal class PdfConfigHandler2
          : PdfSigner {
    private IErrorEvents _events;
    /// <summary>
    /// Created with the handler and handed to AttachDocument in the constructor, before
    /// ResetDefaults runs.
    /// </summary>
    private AcroFormSigner _signer = new AcroFormSigner();
    public PdfConfigHandler2(object owner, object parent)
              : base(parent) {
      AttachDocument(_signer);
      // Any other owner leaves _events null, which makes all four callbacks below do nothing.
      if (owner is IErrorEvents)
        _events = (IErrorEvents)owner;
      ResetDefaults();
    }
    protected internal override void ResetDefaults() {
      base.ResetDefaults();

      // Runs after base.ResetDefaults, so this empty filter name is the value that remains.
      SetSignatureFilterName("");
    }
    protected internal override string ProcessOption(
              SettingsReader option) {
      // A query returns the current value as text. A set reads the typed value and then reaches
      // the final return of an empty string. For example, setting CompressStreams to true calls
      // SetCertificationFlag(true) and returns "".
      if (option.Matches("RC4KeyBits")) {
        if (option.IsQuery())
          return GetPermissionValue().ToString() ??"";
        else
          SetPermissionValue(option.GetIntValue());
      }
      else if (option.Matches("CompressStreams")) {
        if (option.IsQuery())
          return GetCertificationFlag().ToString() ??"";
        else
          SetCertificationFlag(option.GetBoolValue());
      }
      else if (option.Matches("UseOAEP")) {
        if (option.IsQuery())
          return GetAllowFormFill().ToString() ??"";
        else
          SetAllowFormFill(option.GetBoolValue());
      }
      else if (option.Matches("OAEPMGF1HashAlgorithm")) {
        if (option.IsQuery())
          return GetTimestampHash();
        else
          SetTimestampHash(option.GetStringValue());
      }
      else if (option.Matches("OAEPRSAHashAlgorithm")) {
        if (option.IsQuery())
          return GetDocumentHash();
        else
          SetDocumentHash(option.GetStringValue());
      }
      else if (option.Matches("OAEPParams")) {
        if (option.IsQuery())
          return GetCertificateLabel();
        else
          SetCertificateLabel(option.GetStringValue());
      }
      else if (option.Matches("EncryptMetadata")) {
        if (option.IsQuery())
          return GetEmbedCertificates().ToString() ??"";
        else
          SetEmbedCertificates(option.GetBoolValue());
      }
      else if (option.Matches("HardenedKeyGeneration")) {
        if (option.IsQuery())
          return GetEmbedRevocation().ToString() ??"";
        else
          SetEmbedRevocation(option.GetBoolValue());
      }
      else if (option.Matches("AFRelationship")) {
        // These six names are matched only to raise error 202, so they never reach the base
        // handler.
        throw(new EngineException(
          202,
          "Unknown config property name \"" + option.GetName() + "\"."
        ));
      }
      else if (option.Matches("FontPaths")) {
        throw(new EngineException(
          202,
          "Unknown config property name \"" + option.GetName() + "\"."
        ));
      }
      else if (option.Matches("FallbackFont")) {
        throw(new EngineException(
          202,
          "Unknown config property name \"" + option.GetName() + "\"."
        ));
      }
      else if (option.Matches("EnforcePDFA")) {
        throw(new EngineException(
          202,
          "Unknown config property name \"" + option.GetName() + "\"."
        ));
      }
      else if (option.Matches("PDFALevel")) {
        throw(new EngineException(
          202,
          "Unknown config property name \"" + option.GetName() + "\"."
        ));
      }
      else if (option.Matches("PDFAPolicy")) {
        throw(new EngineException(
          202,
          "Unknown config property name \"" + option.GetName() + "\"."
        ));
      }
      else {
        return base.ProcessOption(option);
      }
      // Reached only after a set, because queries and the base call return earlier and the error
      // branches throw.
      return "";
    }
    public override void OnWarning(int code, string description) {
      if (_events != null)
        _events.FireError(code, description);
    }
    public override void OnError(int level, string message, string logType) {
      if (_events != null)
        _events.FireLog(level, message, logType);
    }
    public override void OnResolveSignature(bool available, bool[] cancel) {
      if (_events != null)
        _events.FirePassword(available, cancel);
    }
    public override void OnProcessSignature(string issuer, string serialNumber, string subjectKeyIdentifier, bool certMatch, bool[] skip) {
      if (_events != null)
        _events.FireRecipientInfo(issuer, serialNumber, subjectKeyIdentifier, certMatch, skip);
    }
  }
}
