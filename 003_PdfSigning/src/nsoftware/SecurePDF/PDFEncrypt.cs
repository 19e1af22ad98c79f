namespace nsoftware.SecurePDF {
	using System;
	using System.ComponentModel;
	using System.Threading;
	using System.Security;
	using System.IO;
	using System.Net.Sockets;
	using System.Runtime.CompilerServices;
	using System.Resources;
	using System.Diagnostics.CodeAnalysis;
/// <summary>
///   The PDFEncrypt class can be used to encrypt a PDF, or to get information about an encrypted PDF file.
/// </summary>
/// <remarks>
///   <para><b>Encryption</b></para>
///   <para> Encrypting a PDF can be done in the following way: </para>
///   <para> 1) Set EncryptionAlgorithm, EncryptionCert and EncryptMetadata
///   so that only a specified certificate can decrypt the file.
///   <br/> 2) Set the InputFile and OutputFile and call Encrypt. </para>
///   <para><br/><b>Adding A Password</b></para>
///   <para>
///   To add a password to the PDF file,
///   set the Password property to the password you would like to use. This does not require
///   specifying a certificate, unless you wish to specify both.
///   </para>
/// </remarks>
[DefaultEvent("OnRecipientInfo")]
[LicenseProvider(typeof(PDFEncryptExtraValues))]
public class PDFEncrypt : Component, PdfSigning2.IErrorEvents {
	#region Code to get Http Context
	/// <summary>
	/// This is never assigned in the shown code, so GetHttpContext depends only on
	/// GetHttpContextBase, which returns null.
	/// </summary>
	private static object httpCtx = null;
	static object GetHttpContext() {
		try {
			if (httpCtx != null) {
				return httpCtx;
			} else {
				return GetHttpContextBase();
			}
		}
		catch { 
		}

		return null;
	}
	static object GetHttpContextBase() {
		return null;
	}

    #endregion

	
	// the object we will delegate to.
	private PdfSigning2.PdfConfigHandler2 obj;
	// The locker object, needed for thread safe events
	private object syncObj;

	/// <summary>
	/// Token passed to LicenseManager.LockContext and UnlockContext. The same object must be used
	/// for both, or the unlock fails.
	/// </summary>
	static readonly object licenseManagerLock = new object();
	#region Constructors


	public PDFEncrypt() : this(null, null) {}

	public PDFEncrypt(string rtk) : this(null, rtk) {}
	public PDFEncrypt(IContainer container) : this(container, null) {}

	/// <summary>
	/// All other constructors funnel here. An explicit run-time key takes precedence over
	/// LicenseManager validation.
	/// </summary>
	public PDFEncrypt(IContainer container, string rtk)
	{
		if (container != null) {
			container.Add(this);
		}

		
		// Engine defaults are set here. They must match the DefaultValue attributes below, or the
		// designer serializes wrong values. Engine errors during setup are swallowed, so
		// construction still completes.
		try {
			syncObj = new object();
			obj = new PdfSigning2.PdfConfigHandler2(this, syncObj);
			obj.SetProductName("SecurePDF");
		    obj.SetBuildNumber("9350");
		    obj.SetEncryptionAlgorithm("AES256");
		    obj.SetEmbedCertificates(true);
		    obj.SetInputFile("");
		    obj.SetOutputFile("");
		    obj.SetOverwrite(false);
		    obj.SetUserPassword("");
		}
		catch (PdfSigning2.EngineException) {}

		if (rtk != null) {
			this.rtk = rtk;
			// An explicit key is checked immediately. rtk_pass then skips the check on later
			// method calls.
			RTKCheck();
		}
		else if ((GetHttpContext() != null) && (LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)) {
			// Locks on the LicenseManager type so that concurrent instances do not interleave
			// swapping CurrentContext.
			lock (typeof(LicenseManager)) {
				// Save off the CurrentContext property value since we will overwrite it.

				LicenseContext savedContext = LicenseManager.CurrentContext;

				try {
					// Now override LicenseManager.CurrentContext.
					// This hack makes LicenseManager.Validate() to think we are not at run-time

					LicenseManager.CurrentContext = new PdfSigning2.RuntimeLicenseContext();
					LicenseManager.LockContext(licenseManagerLock);

					// Now run LicenseManager.Validate() to get the LicFileLicenseProvider to decode
					// the embedded .lic file resource.

					LicenseManager.Validate(typeof(PDFEncrypt), this);
				}
				catch (System.Exception) {}
				finally {
					LicenseManager.UnlockContext(licenseManagerLock);
					// Restoring in finally keeps the process-wide CurrentContext intact even when
					// validation throws.
					LicenseManager.CurrentContext = savedContext;
				}
			}
		}
		else {
			#pragma warning disable 0219
			// The returned licence is kept so that MyDispose can release it.
			lob = LicenseManager.Validate(typeof(PDFEncrypt), this);
			#pragma warning restore 0219
		}
	}
	#endregion

	#region Properties
/// <summary>
///   Information about the component. Click to visit the product web page.
/// </summary>
[ParenthesizePropertyName(true)]
[Editor("nsoftware.SecurePDF.AboutPDFEncryptTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
[Description("Information about the component. Click to visit the product web page.")]
[DefaultValue("Secure PDF 2024 - www.nsoftware.com")]
public string About {
	// This is a fixed string. The setter ignores values so that designer-serialized text cannot
	// change it.
	get { return "Secure PDF 2024 [Build 9350]"; }
	set { }
}
string rtk;
bool rtk_pass = false;
		
/// <summary>
///   Runtime license key (derived automatically from the development license).
/// </summary>
[DefaultValue("")]
[Category("PDFEncrypt")]
[Description("Runtime license key (derived automatically from the development license).")]
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
public string RuntimeLicense {
	// A cached non-empty key is returned first. Otherwise one is derived and cached, and "" is
	// returned instead of null.
	get { 
		if (rtk != null && rtk.Length > 0) {
			return rtk;
		}

		try {
			int warn = 0;
			rtk = PdfSigning2.LicenseHelper.GetRuntimeKey(13, typeof(PDFEncrypt), ref warn);
		}
		catch (Exception) { }

		return rtk == null ? "" : rtk;
	}
	set {
		// Null or empty values are ignored, so assigning "" never clears an existing key.
		if (value != null && value.Length > 0) {
			rtk = value;
		}

		// "-" clears the key, so the next getter call derives it again.
		if (value == "-") {
			// If -, then don't bother looking for a key at run time
			rtk = null;
		}
	}
}
/// <summary>
/// The check runs at most once per instance. If CheckRuntimeKey throws, rtk_pass stays false and
/// the check repeats on the next call.
/// </summary>
private void RTKCheck() {
	if (!rtk_pass) {
		PdfSigning2.LicenseHelper.CheckRuntimeKey(13, typeof(PDFEncrypt), rtk);
		rtk_pass = true;
	}
}
	#endregion // Properties
	
	#region Runtime license handling (from LicenseManager.Validate())
	System.ComponentModel.License lob = null;
	#endregion //runtime license handling
	
	#region MyDispose
	/// <summary>
	/// The licence is released before the engine. Only lob is nulled, so obj stays referenced after
	/// disposal.
	/// </summary>
	private void MyDispose() {
		if (lob != null) {
			lob.Dispose();
			lob = null;
		}
		
		if (obj != null) {
			obj.Dispose();
		}
	}
	#endregion //MyDispose
	
	
	//IDispose implementation
	/// <summary>
	///   Releases all the resources used by this object.
	/// </summary>
	protected override void Dispose(bool disposing) {
		// base.Dispose runs even if releasing resources throws.
		try {
			MyDispose();
		}
		finally {
			base.Dispose(disposing);
		}
	}
#region Events
/// <summary>
///   Fired when information is available about errors during data delivery.
/// </summary>
[Description("Fired when information is available about errors during data delivery.")]
public event OnErrorHandler OnError;
public delegate void OnErrorHandler(object sender, PDFEncryptErrorEventArgs e);
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireError(int errorCode, string description) {
	// Arguments are built only when a handler is attached, which avoids the GetCharset call
	// otherwise.
	if (OnError != null) {
		PDFEncryptErrorEventArgs e = new PDFEncryptErrorEventArgs();
		e.Charset = obj.GetCharset();
		e._ErrorCode = errorCode;
		e._Description = description;
		try {
			// The call is marshalled only when InvokeThrough is set and the current thread is not
			// already on that context. Otherwise it is invoked directly.
			if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
				InvokeEvent(OnError, e);
			} else {
				OnError(this, e);
			}
		}
		catch (Exception _ex) {
			// A handler exception is reported to the engine and not rethrown. Here it is not
			// routed back to OnError, which would risk recursion.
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
public delegate void OnLogHandler(object sender, PDFEncryptLogEventArgs e);
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireLog(int logLevel, string message, string logType) {
	if (OnLog != null) {
		PDFEncryptLogEventArgs e = new PDFEncryptLogEventArgs();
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
			// OnError sees the failure first, and then the engine receives it.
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
public delegate void OnPasswordHandler(object sender, PDFEncryptPasswordEventArgs e);
[EditorBrowsable(EditorBrowsableState.Never)]
public void FirePassword(bool available, bool[] cancel) {
	if (OnPassword != null) {
		PDFEncryptPasswordEventArgs e = new PDFEncryptPasswordEventArgs();
		e.Charset = obj.GetCharset();
		e._Available = available;
		// The array lets the engine read back the handler's Cancel decision. Only element 0 is
		// used.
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
		// This runs even after a handler exception, so a Cancel set before the throw still takes
		// effect.
		cancel[0] = e._Cancel;
	}
}

/// <summary>
///   Fired for each recipient certificate of the encrypted document.
/// </summary>
[Description("Fired for each recipient certificate of the encrypted document.")]
public event OnRecipientInfoHandler OnRecipientInfo;
public delegate void OnRecipientInfoHandler(object sender, PDFEncryptRecipientInfoEventArgs e);
[EditorBrowsable(EditorBrowsableState.Never)]
public void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel) {
	if (OnRecipientInfo != null) {
		PDFEncryptRecipientInfoEventArgs e = new PDFEncryptRecipientInfoEventArgs();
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
	/// OnError is called directly, bypassing InvokeThrough and the exception catch, and Charset is
	/// left unset.
	/// </summary>
	private void ReportEventError(PdfSigning2.EngineException ce) {
		if (OnError != null) {
			PDFEncryptErrorEventArgs e = new PDFEncryptErrorEventArgs();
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
/// Posts to the context and blocks until the handler finishes, so an asynchronous Post behaves like
/// Send. The 10 ms waits on syncObj release the lock between polls. If the target context's thread
/// is the one blocked here, this loop never ends.
/// </summary>
private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
	bool finished;
	lock(syncObj) {
		finished = false;
		// The lambda parameter obj shadows the engine field. It is unused because the post passes
		// null.
		invoker.Post(delegate(object obj) {
			try {
				onEventDelegate.DynamicInvoke(new object[] {this, onEventArgs});
			} finally {
				// This is set in finally, so a throwing handler still ends the wait. The exception
				// itself surfaces on the context's thread.
				finished = true;
			}
		}, null);

		while(!finished) {
			PdfSigning2.SystemUtilities.WaitOnMonitorWithTimeout(syncObj, 10);
		}
	}
}
#endregion

/// <summary>
///   Gets or sets an object that can be used to synchronize access to this component.
/// </summary>
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
[Description("Gets or sets an object that can be used to synchronize access to this component.")]
public object SyncRoot { 
	get { 
		return obj.GetSyncRoot(); 
	} 
	set { 
		obj.SetSyncRoot(value);
	}
}
/// <summary>
///   The encryption algorithm to encrypt the document with.
/// </summary>
[Category("PDFEncrypt")]
[DefaultValue("AES256")]
[Browsable(true)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
[Description("The encryption algorithm to encrypt the document with.")]
public string EncryptionAlgorithm {
	get {
		try {
			return obj.GetEncryptionAlgorithm();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			obj.SetEncryptionAlgorithm(value);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}


/// <summary>
///   The encryption certificate.
/// </summary>
[Category("PDFEncrypt")]
[Description("The encryption certificate.")]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
[Browsable(false)]
[Editor("nsoftware.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
public Certificate EncryptionCert {
	get {
		try {
			PdfSigning2.Certificate2 _retVal = obj.GetRevocationSignature();
			// The engine certificate is wrapped on each read, so two reads return different
			// Certificate objects.
			return _retVal != null ? new Certificate(_retVal) : null;
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			obj.SetRevocationSignature(value != null ? value.Unwrap() : null);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}
[EditorBrowsable(EditorBrowsableState.Never)]
private bool ShouldSerializeEncryptionCert() {
	// The designer writes EncryptionCert only when one is set.
	return EncryptionCert != null;
}

/// <summary>
///   Whether to encrypt the document metadata.
/// </summary>
[Category("PDFEncrypt")]
[DefaultValue(true)]
[Browsable(true)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
[Description("Whether to encrypt the document metadata.")]
public bool EncryptMetadata {
	get {
		try {
			return obj.GetEmbedCertificates();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			obj.SetEmbedCertificates(value);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}
/// <summary>
///   A byte array containing the PDF document to process.
/// </summary>
[Category("PDFEncrypt")]
[Description("A byte array containing the PDF document to process.")]
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
public byte[] InputData {
	get {
		try {
			return obj.GetInputBytes();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			// The caller's array is cloned, so later changes to it do not alter the queued input.
			obj.SetInputBytes(value != null ? (byte[])value.Clone() : null);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}
/// <summary>
///   The PDF file to process.
/// </summary>
[Category("PDFEncrypt")]
[Description("The PDF file to process.")]
[DefaultValue("")]
[Browsable(true)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
public string InputFile {
	get {
		try {
			return obj.GetInputFile();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			obj.SetInputFile(value);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}
/// <summary>
///   A byte array containing the PDF document after processing.
/// </summary>
[Category("PDFEncrypt")]
[Description("A byte array containing the PDF document after processing.")]
[ReadOnly(true)]
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
public byte[] OutputData {
	get {
		try {
			return obj.GetOutputBytes();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
}
/// <summary>
///   The path to a local file where the output will be written.
/// </summary>
[Category("PDFEncrypt")]
[Description("The path to a local file where the output will be written.")]
[DefaultValue("")]
[Browsable(true)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
public string OutputFile {
	get {
		try {
			return obj.GetOutputFile();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			obj.SetOutputFile(value);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}

/// <summary>
///   Whether or not the component should overwrite files.
/// </summary>
[Category("PDFEncrypt")]
[DefaultValue(false)]
[Browsable(true)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
[Description("Whether or not the component should overwrite files.")]
public bool Overwrite {
	get {
		try {
			return obj.IsOverwrite();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			obj.SetOverwrite(value);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}
/// <summary>
///   The password to encrypt the document with.
/// </summary>
[Category("PDFEncrypt")]
[Description("The password to encrypt the document with.")]
[DefaultValue("")]
[Browsable(true)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
public string Password {
	get {
		try {
			return obj.GetUserPassword();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			obj.SetUserPassword(value);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}

/// <summary>
///   The document permissions associated with the encryption.
/// </summary>
[Category("PDFEncrypt")]
[DefaultValue(0)]
[Browsable(false)]
[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
[Description("The document permissions associated with the encryption.")]
public int Permissions {
	get {
		try {
			return obj.GetPermissionsValue();
		} catch (PdfSigning2.EngineException _e) {
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}
	set {
		try {
			obj.SetPermissionsValue(value);
		}
		catch (PdfSigning2.EngineException _e) { 
			throw new SecurePDFException(_e, "PDFEncrypt");
		}
	}

}
#region Methods

/// <summary>Reset the PDFEncrypt object.</summary>
public void Close() {
	RTKCheck();
	try {
		obj.SaveDocument();
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFEncrypt");
	}
}


/// <summary>Set or retrieve a configuration setting.</summary>
public string Config(string configurationString) {
		// These keys are answered locally, without a licence check or the engine.
		if (configurationString == "NodeID") return PdfSigning2.NodeInfo.GetNodeId();
		if (configurationString == "BuildInfo") return 24 + "." + 0 + "." + "9350";
		if (configurationString == "MajorVersion") return "24";
		if (configurationString == "LicenseInfo") return PdfSigning2.LicenseHelper.GetLicenseInfo(13, typeof(PDFEncrypt), rtk, "");
		// Returns "" after applying the value after the '='. It is never passed to the engine.
		if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture)) {
			PdfSigning2.LicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
			return "";
		}
	// FIPS mode is enabled only when the setting name is followed by '=' somewhere after the first
	// character. The value itself is still forwarded to the engine below.
	if (configurationString != null)
		if (configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase))
			if (configurationString.IndexOf('=') > 0)
				PdfSigning2.LicenseHelper.EnableFipsMode(rtk);
	// Every engine-bound setting requires the run-time licence check first.
	RTKCheck();
	try {
		return obj.Config(configurationString);
	} catch (PdfSigning2.EngineException _e) {
	throw new SecurePDFException(_e, "PDFEncrypt");
	}
}

/// <summary>Encrypt the input PDF file.</summary>
/// <remarks>
/// You can set EncryptionAlgorithm, EncryptionCert, EncryptMetadata and Password before encryption.
/// </remarks>
public void Encrypt() {
	// The licence check comes before any engine work. Each public method below follows the same
	// order.
	RTKCheck();
	try {
		obj.DecryptDocument();
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFEncrypt");
	}
}


/// <summary>
/// Return true if the PDF document is encrypted with a password.
/// </summary>
public bool Encrypted() {
	RTKCheck();
	try {
		return obj.IsDocumentSigned();
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFEncrypt");
	}
}

/// <summary>Open the input PDF document.</summary>
public void Open() {
	RTKCheck();
	try {
		obj.OpenDocument();
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFEncrypt");
	}
}


/// <summary>Reset all properties to their default values.</summary>
public void Reset() {
	RTKCheck();
	try {
		obj.ResetState4();
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFEncrypt");
	}
}


/// <summary>Specify an input stream for read the document data.</summary>
public void SetInputStream(Stream inputStream) {
	RTKCheck();
	try {
		// The stream is wrapped for the engine. The caller keeps ownership of it.
		obj.SetInputStream(App.CertificateStorage.StreamAdapter.Wrap(inputStream));
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFEncrypt");
	}
}


/// <summary>Specify an output stream to write the document data.</summary>
public void SetOutputStream(Stream outputStream) {
	RTKCheck();
	try {
		obj.SetOutputStream(App.CertificateStorage.StreamAdapter.Wrap(outputStream));
	} catch (PdfSigning2.EngineException _e) {
		throw new SecurePDFException(_e, "PDFEncrypt");
	}
}


#endregion
}

}
