namespace nsoftware.SecurePDF {
	using System;
	using System.ComponentModel;
	using System.Threading;

/// <summary>
///   The PDFSign class signs PDF documents, and upgrades signatures to a signature profile.
/// </summary>
/// <remarks>
///   <para>Set InputData, SigningCert and the signature properties, then call
///   Sign. For a signature made elsewhere (an HSM), set Config("RemoteSignatureMethod=pkcs1"):
///   Sign then reserves the signature and Config("RemoteSignatureDigest") gives the data to sign;
///   after Reset, the presigned document and Config("RemoteSignatureData=...") with the signature
///   in hex complete it with a second Sign. Update upgrades the signature to SignatureProfile.</para>
/// </remarks>
[DefaultEvent("OnSSLStatus")]
[LicenseProvider(typeof(PDFSignExtraValues))]
public class PDFSign : Component, PdfSigning2.ISignatureVerifyEvents {
	#region Code to get Http Context
	/// <summary>
	/// Never assigned, so GetHttpContext depends only on GetHttpContextBase, which returns null.
	/// </summary>
	private static object httpCtx = null;
	static object GetHttpContext() {
		try {
			return httpCtx ?? GetHttpContextBase();
		}
		catch {
			return null;
		}
	}
	static object GetHttpContextBase() {
		return null;
	}
	#endregion

	// the object we will delegate to.
	private PdfSigning2.SecurePdfSettings obj;
	// The locker object, needed for thread safe events
	private object syncObj;

	/// <summary>
	/// Token passed to LicenseManager.LockContext and UnlockContext; both must use the same object.
	/// </summary>
	static readonly object licenseManagerLock = new object();

	#region Constructors

	public PDFSign() : this(null, null) {}

	public PDFSign(string rtk) : this(null, rtk) {}
	public PDFSign(IContainer container) : this(container, null) {}

	/// <summary>
	/// All other constructors funnel here. An explicit run-time key is checked at once; otherwise
	/// the licence goes through LicenseManager.Validate and PDFSignExtraValues.
	/// </summary>
	public PDFSign(IContainer container, string rtk)
	{
		if (container != null) {
			container.Add(this);
		}

		// Engine defaults; they match the DefaultValue attributes below. Engine errors during setup
		// are swallowed, so construction still reaches the licence handling.
		try {
			syncObj = new object();
			obj = new PdfSigning2.SecurePdfSettings(this, syncObj);
			obj.SetProductName("SecurePDF");
			obj.SetBuildNumber("9350");
			obj.SetUserPassword("");
			obj.SetSignatureAuthorName("");
			obj.SetClaimedSigningTime("");
			obj.SetDefaultHashAlgorithm("SHA256");
			obj.SetSignatureLevel((int)PDFSignSignatureProfiles.pfNone);
			obj.SetTimestampServer("");
			obj.SetCertificationLevelValue((int)PDFSignValidationPolicies.vpFull);
		}
		catch (PdfSigning2.EngineException) {}

		if (rtk != null) {
			this.rtk = rtk;
			RTKCheck();
		}
		else if ((GetHttpContext() != null) && (LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)) {
			// CurrentContext is process-wide: it is swapped under a lock on the LicenseManager type
			// and restored in finally.
			lock (typeof(LicenseManager)) {
				LicenseContext savedContext = LicenseManager.CurrentContext;
				try {
					LicenseManager.CurrentContext = new PdfSigning2.RuntimeLicenseContext();
					LicenseManager.LockContext(licenseManagerLock);
					LicenseManager.Validate(typeof(PDFSign), this);
				}
				catch (System.Exception) {}
				finally {
					LicenseManager.UnlockContext(licenseManagerLock);
					LicenseManager.CurrentContext = savedContext;
				}
			}
		}
		else {
			// The returned licence is kept so that MyDispose can release it.
			lob = LicenseManager.Validate(typeof(PDFSign), this);
		}
	}
	#endregion

	#region Runtime license handling
	string rtk;
	bool rtk_pass = false;
	System.ComponentModel.License lob = null;

/// <summary>
///   Runtime license key (derived automatically from the development license).
/// </summary>
[DefaultValue("")]
[Category("PDFSign")]
[Description("Runtime license key (derived automatically from the development license).")]
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
public string RuntimeLicense {
	// A cached non-empty key is returned first; otherwise one is looked up and cached, and "" is
	// returned instead of null.
	get {
		if (rtk != null && rtk.Length > 0) {
			return rtk;
		}
		try {
			int keyInfo = 0;
			rtk = PdfSigning2.LicenseHelper.GetRuntimeKey(11, typeof(PDFSign), ref keyInfo);
		}
		catch (Exception) { }
		return rtk == null ? "" : rtk;
	}
	// Null or empty values are ignored; "-" clears the key.
	set {
		if (value != null && value.Length > 0) {
			rtk = value;
		}
		if (value == "-") {
			rtk = null;
		}
	}
}

/// <summary>
/// The check runs until it first succeeds; a refusal leaves rtk_pass false, so the next method
/// call checks again.
/// </summary>
private void RTKCheck() {
	if (!rtk_pass) {
		PdfSigning2.LicenseHelper.CheckRuntimeKey(11, typeof(PDFSign), rtk);
		rtk_pass = true;
	}
}
	#endregion

	#region MyDispose
	private void MyDispose() {
		if (lob != null) {
			lob.Dispose();
			lob = null;
		}
		if (obj != null) {
			obj.Dispose();
		}
	}
	#endregion

	/// <summary>
	///   Releases all the resources used by this object.
	/// </summary>
	protected override void Dispose(bool disposing) {
		try {
			MyDispose();
		}
		finally {
			base.Dispose(disposing);
		}
	}

#region Events
public delegate void OnChainCertHandler(object sender, PDFSignChainCertEventArgs e);
public delegate void OnDocumentInfoHandler(object sender, PDFSignDocumentInfoEventArgs e);
public delegate void OnErrorHandler(object sender, PDFSignErrorEventArgs e);
public delegate void OnLogHandler(object sender, PDFSignLogEventArgs e);
public delegate void OnPasswordHandler(object sender, PDFSignPasswordEventArgs e);
public delegate void OnRecipientInfoHandler(object sender, PDFSignRecipientInfoEventArgs e);
public delegate void OnSignatureInfoHandler(object sender, PDFSignSignatureInfoEventArgs e);
public delegate void OnSignatureProcessedHandler(object sender, PDFSignSignatureProcessedEventArgs e);
public delegate void OnSSLServerAuthenticationHandler(object sender, PDFSignSSLServerAuthenticationEventArgs e);
public delegate void OnSSLStatusHandler(object sender, PDFSignSSLStatusEventArgs e);

/// <summary>
///   Fired when the component encounters a chain certificate.
/// </summary>
[Description("Fired when the component encounters a chain certificate.")]
public event OnChainCertHandler OnChainCert;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireChainCert(byte[] certEncoded, string certSubject, string certIssuer, string validationTime, int[] validationResult, int[] validationDetails) {
	if (OnChainCert != null) {
		PDFSignChainCertEventArgs e = new PDFSignChainCertEventArgs();
		e.Charset = obj.GetCharset();
		e._CertEncodedB = certEncoded;
		e._CertSubject = certSubject;
		e._CertIssuer = certIssuer;
		e._ValidationTime = validationTime;
		e._ValidationResult = validationResult[0];
		e._ValidationDetails = validationDetails[0];
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnChainCert, e);
			} else {
				OnChainCert(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the ChainCert event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
		// The one-element arrays carry the handler's changes back to the engine.
		validationResult[0] = e._ValidationResult;
		validationDetails[0] = e._ValidationDetails;
	}
}

/// <summary>
///   Fired when the document has been loaded into memory.
/// </summary>
[Description("Fired when the document has been loaded into memory.")]
public event OnDocumentInfoHandler OnDocumentInfo;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireDocumentInfo(int pageCount, int sigCount) {
	if (OnDocumentInfo != null) {
		PDFSignDocumentInfoEventArgs e = new PDFSignDocumentInfoEventArgs();
		e.Charset = obj.GetCharset();
		e._PageCount = pageCount;
		e._SignatureCount = sigCount;
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnDocumentInfo, e);
			} else {
				OnDocumentInfo(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the DocumentInfo event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
	}
}

/// <summary>
///   Fired when information is available about errors during data delivery.
/// </summary>
[Description("Fired when information is available about errors during data delivery.")]
public event OnErrorHandler OnError;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireError(int errorCode, string description) {
	if (OnError != null) {
		PDFSignErrorEventArgs e = new PDFSignErrorEventArgs();
		e.Charset = obj.GetCharset();
		e._ErrorCode = errorCode;
		e._Description = description;
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnError, e);
			} else {
				OnError(this, e);
			}
		}
		catch (Exception _ex) {
			// Not routed back to OnError, which would recurse into the failing handler.
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the Error event handler: " + _ex.Message);
			obj.ReportError(exc);
		}
	}
}

/// <summary>
///   Fired once for each log message.
/// </summary>
[Description("Fired once for each log message.")]
public event OnLogHandler OnLog;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireLog(int logLevel, string message, string logType) {
	if (OnLog != null) {
		PDFSignLogEventArgs e = new PDFSignLogEventArgs();
		e.Charset = obj.GetCharset();
		e._LogLevel = logLevel;
		e._Message = message;
		e._LogType = logType;
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnLog, e);
			} else {
				OnLog(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the Log event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
	}
}

/// <summary>
///   Fired when the component detects that the document is encrypted with a password.
/// </summary>
[Description("Fired when the component detects that the document is encrypted with a password.")]
public event OnPasswordHandler OnPassword;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FirePassword(bool available, bool[] cancel) {
	if (OnPassword != null) {
		PDFSignPasswordEventArgs e = new PDFSignPasswordEventArgs();
		e.Charset = obj.GetCharset();
		e._Available = available;
		e._Cancel = cancel[0];
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnPassword, e);
			} else {
				OnPassword(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the Password event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
		cancel[0] = e._Cancel;
	}
}

/// <summary>
///   Fired for each recipient certificate of the encrypted document.
/// </summary>
[Description("Fired for each recipient certificate of the encrypted document.")]
public event OnRecipientInfoHandler OnRecipientInfo;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel) {
	if (OnRecipientInfo != null) {
		PDFSignRecipientInfoEventArgs e = new PDFSignRecipientInfoEventArgs();
		e.Charset = obj.GetCharset();
		e._Issuer = issuer;
		e._SerialNumber = serialNumber;
		e._SubjectKeyIdentifier = subjectKeyIdentifier;
		e._Available = available;
		e._Cancel = cancel[0];
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnRecipientInfo, e);
			} else {
				OnRecipientInfo(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
		cancel[0] = e._Cancel;
	}
}

/// <summary>
///   Fired when the component finds a signature in the document.
/// </summary>
[Description("Fired when the component finds a signature in the document.")]
public event OnSignatureInfoHandler OnSignatureInfo;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireSignatureInfo(int signatureIndex, bool[] validateSignature, bool[] validateChain) {
	if (OnSignatureInfo != null) {
		PDFSignSignatureInfoEventArgs e = new PDFSignSignatureInfoEventArgs();
		e.Charset = obj.GetCharset();
		e._SignatureIndex = signatureIndex;
		e._ValidateSignature = validateSignature[0];
		e._ValidateChain = validateChain[0];
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnSignatureInfo, e);
			} else {
				OnSignatureInfo(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the SignatureInfo event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
		validateSignature[0] = e._ValidateSignature;
		validateChain[0] = e._ValidateChain;
	}
}

/// <summary>
///   Fired after a signature has been processed.
/// </summary>
[Description("Fired after a signature has been processed.")]
public event OnSignatureProcessedHandler OnSignatureProcessed;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireSignatureProcessed(int signatureIndex, int signatureValidationResult, int chainValidationResult, int chainValidationDetails) {
	if (OnSignatureProcessed != null) {
		PDFSignSignatureProcessedEventArgs e = new PDFSignSignatureProcessedEventArgs();
		e.Charset = obj.GetCharset();
		e._SignatureIndex = signatureIndex;
		e._SignatureValidationResult = signatureValidationResult;
		e._ChainValidationResult = chainValidationResult;
		e._ChainValidationDetails = chainValidationDetails;
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnSignatureProcessed, e);
			} else {
				OnSignatureProcessed(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the SignatureProcessed event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
	}
}

/// <summary>
///   Fired after the server presents its certificate to the client.
/// </summary>
[Description("Fired after the server presents its certificate to the client.")]
public event OnSSLServerAuthenticationHandler OnSSLServerAuthentication;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
	if (OnSSLServerAuthentication != null) {
		PDFSignSSLServerAuthenticationEventArgs e = new PDFSignSSLServerAuthenticationEventArgs();
		e.Charset = obj.GetCharset();
		e._CertEncodedB = certEncoded;
		e._CertSubject = certSubject;
		e._CertIssuer = certIssuer;
		e._Status = status;
		e._Accept = accept[0];
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnSSLServerAuthentication, e);
			} else {
				OnSSLServerAuthentication(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the SSLServerAuthentication event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
		accept[0] = e._Accept;
	}
}

/// <summary>
///   Fired when secure connection progress messages are available.
/// </summary>
[Description("Fired when secure connection progress messages are available.")]
public event OnSSLStatusHandler OnSSLStatus;
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireSSLStatus(string message) {
	if (OnSSLStatus != null) {
		PDFSignSSLStatusEventArgs e = new PDFSignSSLStatusEventArgs();
		e.Charset = obj.GetCharset();
		e._Message = message;
		try {
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnSSLStatus, e);
			} else {
				OnSSLStatus(this, e);
			}
		}
		catch (Exception _ex) {
			PdfSigning2.EngineException exc = new PdfSigning2.EngineException(_ex, -1, "An unhandled error occurred in the SSLStatus event handler: " + _ex.Message);
			ReportEventError(exc);
			obj.ReportError(exc);
		}
	}
}

	/// <summary>
	/// Raises OnError directly, without InvokeThrough, to report a failure in another handler.
	/// </summary>
	private void ReportEventError(PdfSigning2.EngineException ce) {
		if (OnError != null) {
			PDFSignErrorEventArgs e = new PDFSignErrorEventArgs();
			e._ErrorCode = ce.GetCode();
			e._Description = ce.GetDescription();
			OnError(this, e);
		}
	}
#endregion

#region Event Control
SynchronizationContext invoker;

/// <summary>
///   If set to a valid Control, all event calls are synchronized through it.
/// </summary>
[DefaultValue(null)]
[Browsable(true)]
[Description("If set to a valid Control, all event calls are synchronized through it.")]
public SynchronizationContext InvokeThrough {
	get { return invoker; }
	set { invoker = value; }
}

/// <summary>
/// Posts the handler to the context and waits, in 10 ms steps on syncObj, until it has run.
/// </summary>
private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
	lock (syncObj) {
		bool finished = false;
		invoker.Post(delegate(object state) {
			try {
				onEventDelegate.DynamicInvoke(new object[] {this, onEventArgs});
			} finally {
				finished = true;
			}
		}, null);
		while (!finished) {
			PdfSigning2.SystemUtilities.WaitOnMonitorWithTimeout(syncObj, 10);
		}
	}
}
#endregion

#region Properties
/// <summary>
///   A byte array containing the PDF document to process.
/// </summary>
[Category("PDFSign")]
[Description("A byte array containing the PDF document to process.")]
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
public byte[] InputData {
	get {
		try {
			return obj.GetInputBytes();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetInputBytes(value != null ? (byte[])value.Clone() : null);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   A byte array containing the PDF document after processing.
/// </summary>
[Category("PDFSign")]
[Description("A byte array containing the PDF document after processing.")]
[ReadOnly(true)]
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
public byte[] OutputData {
	get {
		try {
			return obj.GetOutputBytes();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   The password to decrypt the document with.
/// </summary>
[Category("PDFSign")]
[Description("The password to decrypt the document with.")]
[DefaultValue("")]
public string Password {
	get {
		try {
			return obj.GetUserPassword();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetUserPassword(value);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   The human-readable name of the signer (the signature's /Name).
/// </summary>
[Category("PDFSign")]
[Description("The human-readable name of the signer.")]
[DefaultValue("")]
public string SignatureAuthorName {
	get {
		try {
			return obj.GetSignatureAuthorName();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetSignatureAuthorName(value);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   The signature's creation time (the signature's /M); empty or unparseable means the current time.
/// </summary>
[Category("PDFSign")]
[Description("The signature's creation time.")]
[DefaultValue("")]
public string SignatureClaimedSigningTime {
	get {
		try {
			return obj.GetClaimedSigningTime();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetClaimedSigningTime(value);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   The hash algorithm to be used for signing.
/// </summary>
[Category("PDFSign")]
[Description("The hash algorithm to be used for signing.")]
[DefaultValue("SHA256")]
public string SignatureHashAlgorithm {
	get {
		try {
			return obj.GetDefaultHashAlgorithm();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetDefaultHashAlgorithm(value);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   The PAdES profile to apply when creating or updating the signature.
/// </summary>
[Category("PDFSign")]
[Description("The PAdES profile to apply when creating the signature.")]
[DefaultValue(PDFSignSignatureProfiles.pfNone)]
public PDFSignSignatureProfiles SignatureProfile {
	get {
		try {
			return (PDFSignSignatureProfiles)obj.GetSignatureLevel();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetSignatureLevel((int)value);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   The certificate to be used for signing.
/// </summary>
[Category("PDFSign")]
[Description("The certificate to be used for signing.")]
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
public Certificate SigningCert {
	get {
		try {
			PdfSigning2.Certificate2 _retVal = obj.GetSigningCertificate();
			return _retVal != null ? new Certificate(_retVal) : null;
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetSigningCertificate(value != null ? value.Unwrap() : null);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   The address of the timestamping server.
/// </summary>
[Category("PDFSign")]
[Description("The address of the timestamping server.")]
[DefaultValue("")]
public string TimestampServer {
	get {
		try {
			return obj.GetTimestampServer();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetTimestampServer(value);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}

/// <summary>
///   The level at which to perform chain validation.
/// </summary>
[Category("PDFSign")]
[Description("The level at which to perform chain validation.")]
[DefaultValue(PDFSignValidationPolicies.vpFull)]
public PDFSignValidationPolicies ValidationPolicy {
	get {
		try {
			return (PDFSignValidationPolicies)obj.GetCertificationLevelValue();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
	set {
		try {
			obj.SetCertificationLevelValue((int)value);
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFSign");
		}
	}
}
#endregion

#region Methods
/// <summary>Set or retrieve a configuration setting.</summary>
public string Config(string configurationString) {
	// These keys are answered locally, before the licence check and the engine.
	if (configurationString == "NodeID") return PdfSigning2.NodeInfo.GetNodeId();
	if (configurationString == "BuildInfo") return "24.0.9350";
	if (configurationString == "MajorVersion") return "24";
	if (configurationString == "LicenseInfo") return PdfSigning2.LicenseHelper.GetLicenseInfo(11, typeof(PDFSign), rtk, "");
	if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture)) {
		PdfSigning2.LicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
		return "";
	}
	// A FIPS setting (with '=') is recorded first and still forwarded to the engine below.
	if (configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0)
		PdfSigning2.LicenseHelper.EnableFipsMode(rtk);
	RTKCheck();
	try {
		return obj.Config(configurationString);
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFSign");
	}
}

/// <summary>Reset all properties to their default values.</summary>
public void Reset() {
	RTKCheck();
	try {
		obj.ResetState4();
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFSign");
	}
}

/// <summary>Set a property of the signature widget (for example "Invisible", "OffsetX", "CustomText[0]").</summary>
public void SetWidgetProperty(string widgetProperty, string value) {
	RTKCheck();
	try {
		obj.SetWidgetValue(widgetProperty, value);
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFSign");
	}
}

/// <summary>Sign the input document, or complete a remote signature.</summary>
public void Sign() {
	RTKCheck();
	try {
		obj.SignDocument();
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFSign");
	}
}

/// <summary>Upgrade the document's signature to SignatureProfile (timestamp and revocation data).</summary>
public void Update() {
	RTKCheck();
	try {
		obj.UpdateSignature();
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFSign");
	}
}
#endregion
}

}
