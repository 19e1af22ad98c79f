/*
 * Bridges a PDF signer base to a licensed component that owns it. The constructor attaches an
 * AcroFormSigner, keeps the owner only if it implements ILicensedComponent, and then resets
 * defaults. ProcessOption answers reads of two options, rejects six other names with code 202, and
 * hands every other name to the base class. The event overrides pass warnings, password prompts,
 * recipient matches and log lines on to the owner's Fire methods.
 */
namespace PdfSigning2 {
	using System.Runtime.CompilerServices;

internal class PdfConfigHandler : PdfSigner
{
  /// <summary>
  /// Stays null when the owner is not an ILicensedComponent, and then every event below is silently
  /// dropped.
  /// </summary>
  private ILicensedComponent component;

  private AcroFormSigner formSigner = new AcroFormSigner();
  public PdfConfigHandler(object owner, object context) : base(context){
    AttachDocument(formSigner);
    if (owner is ILicensedComponent) {
      component = (ILicensedComponent)owner;
    }
    ResetDefaults();
  }
  protected internal override string ProcessOption(SettingsReader request){
    if (request.IsName("EncryptionAlgorithm")){
      // A request that is not a get for this name or Permissions skips the inner branch and
      // reaches the final return of an empty string, so nothing changes.
      if (request.IsGet()) {
        return GetEncryptionAlgorithm();
      }
    }
    else if (request.IsName("Permissions")){
      if (request.IsGet()) {
        return GetPermissionsValue().ToString() ?? "";
      }
    }
    else if (request.IsName("AFRelationship")){
      // This name and the five after it get the same code-202 error as an unknown name and never
      // reach the base class.
      throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
    }
    else if (request.IsName("FontPaths")){
      throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
    }
    else if (request.IsName("FallbackFont")){
      throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
    }
    else if (request.IsName("EnforcePDFA")){
      throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
    }
    else if (request.IsName("PDFALevel")){
      throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
    }
    else if (request.IsName("PDFAPolicy")){
      throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
    }
    else {
      return base.ProcessOption(request);
    }
    return "";
  }
  protected internal override void ResetDefaults(){
    base.ResetDefaults();
    // Runs after the base reset, so the user password is always empty once defaults are restored.
    SetUserPassword("");
  }
  public override void OnWarning(int code, string description){
    if (component != null) {
      component.FireError(code, description);
    }
  }
  public override void OnResolveSignature(bool isOwner, bool[] cancel){
    if (component != null) {
      // The same cancel array goes to the handler, so anything it writes there is seen by the
      // caller.
      component.FirePassword(isOwner, cancel);
    }
  }
  public override void OnProcessSignature(string certIssuer, string certSerialNumber, string certSubject, bool isMatch, bool[] cancel){
    if (component != null) {
      component.FireRecipientInfo(certIssuer, certSerialNumber, certSubject, isMatch, cancel);
    }
  }
  public override void OnError(int logLevel, string message, string logType){
    if (component != null) {
      component.FireLog(logLevel, message, logType);
    }
  }
}
}
