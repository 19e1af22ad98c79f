using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel.Design;
namespace nsoftware.SecurePDF {
	/// <summary>
	/// The PDFEdit class can be used to view and edit static PDF documents.
	/// </summary>
	[DefaultEvent("OnReplaceText")]
	[LicenseProvider(typeof(nsoftware.SecurePDF.PDFEditExtraValues))]
	public class PDFEdit : System.ComponentModel.Component, PdfSigning2.IReplaceTextEvents {
		#region Private objects

		private static readonly object licenseManagerLock = new object(); //synchronizes access to LicenseManager (use during design-time)
		private static object httpCtx = null; //used to detect design-time status in ASP.NET

		private static object GetHttpContext()
		{
			try
			{
				// Any failure while probing for an HTTP context is treated as having none.
				return httpCtx ?? GetHttpContextBase();
			}
			catch { return null; } //return null on any error
		}

		private static object GetHttpContextBase()
		{
			return null; //PDFEdit does not currently reference System.Web.dll so we always run as a desktop component
		}


		#endregion

		public PDFEdit() : this(null, null) {}

		public PDFEdit(string rtk) : this(null, rtk) {}

		public PDFEdit(IContainer container) : this(container, null) {}

		public PDFEdit(IContainer container, string rtk) : base()  {
			if (container != null) {
				container.Add(this);
			}
			try {
				syncObj = new Object();
				obj = new PdfSigning2.PdfDocumentEditor(this, syncObj);
				// Sets the engine defaults: empty input and output files, no overwrite, and an
				// empty password. Engine errors during setup are swallowed, so the license checks
				// below still run.
				obj.SetProductName("SecurePDF");obj.SetBuildNumber("9350");obj.SetInputFile("");obj.SetOutputFile("");obj.SetOverwrite(false);obj.SetUserPassword("");
			}
			catch (PdfSigning2.EngineException) { }

			// An explicit runtime key is verified right away, so a bad key fails in the
			// constructor rather than on first use.
			if (rtk != null) {
				this.rtk = rtk;
				RTKCheck();
			}
			else if (!(GetHttpContext() == null) && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
				// Locking on the LicenseManager type serializes this context swap with any other
				// code in the process that locks the same type.
				lock (typeof(LicenseManager)) {
					LicenseContext oldContext = LicenseManager.CurrentContext;
					try {
						LicenseManager.CurrentContext = new PdfSigning2.RuntimeLicenseContext();
						LicenseManager.LockContext(licenseManagerLock);
						LicenseManager.Validate(typeof(PDFEdit), this);
					} catch (Exception) {
						// GetHttpContext() may have returned an object but we're not actually loaded into ASP.NET
					} finally {
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = oldContext;
					}
				}
			} else {
				// The license returned here is kept in lob and released in MyDispose.
				lob = LicenseManager.Validate(typeof(PDFEdit), this);
			}
		}

		#region Design Time support

		private System.ComponentModel.License lob;

		/// <summary>
		/// Information about the component. Click to visit the product web page.
		/// </summary>
		[EditorAttribute("nsoftware.SecurePDF.AboutPDFEditTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[DescriptionAttribute("Information about the component. Click to visit the product web page.")]
		[ParenthesizePropertyName(true)]
		[DefaultValueAttribute("Secure PDF 2024 - www.nsoftware.com")]
		public string About {
			// The value is fixed; the empty setter exists only so designers can assign the
			// property without failing.
			get { return "Secure PDF 2024 [Build 9350]"; }
			set { }
		}

		private string rtk = null;
		private bool rtk_pass = false;


		/// <summary>
		/// Runtime license key (derived automatically from the development license).
		/// </summary>
		/// <remarks>
		/// Use this property to assign a runtime license key to the component instance. Under normal circumstances it is preferable to do this when instantiating the component, by using the class' other constructors.
		/// </remarks>
		[DescriptionAttribute("Runtime license key (derived automatically from the development license).")]
		[CategoryAttribute("PDFEdit")]
		[DefaultValueAttribute("")]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense {
			get { 
			// Once a key is set or derived it is cached in rtk, and later reads return it without
			// calling GetRuntimeKey again.
			if (rtk != null && rtk.Length > 0) return rtk;
				try {
					int indexHelpVar = 0;
					rtk = PdfSigning2.LicenseHelper.GetRuntimeKey(21, typeof(PDFEdit), ref indexHelpVar);

				} catch (Exception) {
					// ignore exceptions in GetRuntimeKey()
				}
				// Returns an empty string, never null, when no key could be derived.
				return (rtk != null) ? rtk : "";
			}
			set { 
			// Null or empty values are ignored, so assigning "" never clears a key; only "-"
			// resets rtk to null.
			if (value != null && value.Length > 0) rtk = value;
			if (value == "-") rtk = null; //compatibility with old RTK usage
			}
		}

		/// <summary>
		/// Verification happens at most once per instance: after the first call returns without
		/// throwing, rtk_pass short-circuits every later check. Every public method except a few
		/// Config keys calls this before touching the engine.
		/// </summary>
		private void RTKCheck() { 
			if (rtk_pass) return;
			PdfSigning2.LicenseHelper.CheckRuntimeKey(21, typeof(PDFEdit), rtk);
			rtk_pass = true;
		}



		/// <summary>
		/// Releases the license object once and nulls it, so a repeated dispose skips it; the
		/// engine object is disposed on every call.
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

		protected override void Dispose(bool disposing)
		{
			try
			{
				MyDispose();
			}
			finally
			{
				// Runs in finally so the base component is disposed even if releasing the license
				// or engine throws.
				base.Dispose(disposing);
			}
		}
		#endregion
		#region Events

		/// Fired when the document has been loaded into memory.
		[DescriptionAttribute("Fired when the document has been loaded into memory.")]
		public event OnDocumentInfoHandler OnDocumentInfo;
		/// Delegate for the OnDocumentInfo event.
		public delegate void OnDocumentInfoHandler(object sender, PDFEditDocumentInfoEventArgs e);

		/// Used by the PDFEdit class to call a wrapping OnDocumentInfo event. This method is not intended to be called directly; it is exposed for use by other nsoftware components.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireDocumentInfo(int pageCount) {
			if (OnDocumentInfo == null) return;
			PDFEditDocumentInfoEventArgs e = new PDFEditDocumentInfoEventArgs();
			e.Charset = obj.GetCharset();
			e._PageCount = pageCount;
			try {
				// Marshals only when a context is set and the caller is not already running on it;
				// otherwise the handler is called directly on the current thread.
				if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
					InvokeEvent(OnDocumentInfo, e);
				} else {
					OnDocumentInfo(this, e);
				}
			} catch (Exception ex) {
				PdfSigning2.EngineException exc = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the DocumentInfo event handler: " + ex.Message);
				ReportEventError(exc);
				obj.ErrorOccurred(exc);
			}
		}
		/// Fired when information is available about errors during data delivery.
		[DescriptionAttribute("Fired when information is available about errors during data delivery.")]
		public event OnErrorHandler OnError;
		/// Delegate for the OnError event.
		public delegate void OnErrorHandler(object sender, PDFEditErrorEventArgs e);

		/// Used by the PDFEdit class to call a wrapping OnError event. This method is not intended to be called directly; it is exposed for use by other nsoftware components.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description) {
			if (OnError == null) return;
			PDFEditErrorEventArgs e = new PDFEditErrorEventArgs();
			e.Charset = obj.GetCharset();
			e._ErrorCode = errorCode;
			e._Description = description;
			try {
				if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
					InvokeEvent(OnError, e);
				} else {
					OnError(this, e);
				}
			} catch (Exception ex) {
				// Unlike the other Fire methods this does not call ReportEventError, which would
				// raise OnError again from inside a failing OnError handler.
				PdfSigning2.EngineException exc = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
				obj.ErrorOccurred(exc);
			}
		}
		/// Fired once for each log message.
		[DescriptionAttribute("Fired once for each log message.")]
		public event OnLogHandler OnLog;
		/// Delegate for the OnLog event.
		public delegate void OnLogHandler(object sender, PDFEditLogEventArgs e);

		/// Used by the PDFEdit class to call a wrapping OnLog event. This method is not intended to be called directly; it is exposed for use by other nsoftware components.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			if (OnLog == null) return;
			PDFEditLogEventArgs e = new PDFEditLogEventArgs();
			e.Charset = obj.GetCharset();
			e._LogLevel = logLevel;
			e._Message = message;
			e._LogType = logType;
			try {
				if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
					InvokeEvent(OnLog, e);
				} else {
					OnLog(this, e);
				}
			} catch (Exception ex) {
				PdfSigning2.EngineException exc = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
				ReportEventError(exc);
				obj.ErrorOccurred(exc);
			}
		}
		/// Fired when the component detects that the document is encrypted with a password.
		[DescriptionAttribute("Fired when the component detects that the document is encrypted with a password.")]
		public event OnPasswordHandler OnPassword;
		/// Delegate for the OnPassword event.
		public delegate void OnPasswordHandler(object sender, PDFEditPasswordEventArgs e);

		/// Used by the PDFEdit class to call a wrapping OnPassword event. This method is not intended to be called directly; it is exposed for use by other nsoftware components.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FirePassword(bool available, bool[] cancel) { 
			if (OnPassword == null) return;
			PDFEditPasswordEventArgs e = new PDFEditPasswordEventArgs();
			e.Charset = obj.GetCharset();
			e._Available = available;
			// The single-element array acts as a by-reference flag shared with the engine; the
			// handler sees its current value through the event args.
			e._Cancel = cancel[0];
			try {
				if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
					InvokeEvent(OnPassword, e);
				} else {
					OnPassword(this, e);
				}
			} catch (Exception ex) {
				PdfSigning2.EngineException exc = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Password event handler: " + ex.Message);
				ReportEventError(exc);
				obj.ErrorOccurred(exc);
			}
			// Copied back after the try block, so the handler's choice still reaches the engine
			// even when the handler threw.
			cancel[0] = e._Cancel;
		}
		/// Fired for each recipient certificate of the encrypted document.
		[DescriptionAttribute("Fired for each recipient certificate of the encrypted document.")]
		public event OnRecipientInfoHandler OnRecipientInfo;
		/// Delegate for the OnRecipientInfo event.
		public delegate void OnRecipientInfoHandler(object sender, PDFEditRecipientInfoEventArgs e);

		/// Used by the PDFEdit class to call a wrapping OnRecipientInfo event. This method is not intended to be called directly; it is exposed for use by other nsoftware components.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel) { 
			if (OnRecipientInfo == null) return;
			PDFEditRecipientInfoEventArgs e = new PDFEditRecipientInfoEventArgs();
			e.Charset = obj.GetCharset();
			e._Issuer = issuer;
			e._SerialNumber = serialNumber;
			e._SubjectKeyIdentifier = subjectKeyIdentifier;
			e._Available = available;
			e._Cancel = cancel[0];
			try {
				if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
					InvokeEvent(OnRecipientInfo, e);
				} else {
					OnRecipientInfo(this, e);
				}
			} catch (Exception ex) {
				PdfSigning2.EngineException exc = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + ex.Message);
				ReportEventError(exc);
				obj.ErrorOccurred(exc);
			}
			cancel[0] = e._Cancel;
		}
		/// Fired when a substring in the document is due to be replaced.
		[DescriptionAttribute("Fired when a substring in the document is due to be replaced.")]
		public event OnReplaceTextHandler OnReplaceText;
		/// Delegate for the OnReplaceText event.
		public delegate void OnReplaceTextHandler(object sender, PDFEditReplaceTextEventArgs e);

		/// Used by the PDFEdit class to call a wrapping OnReplaceText event. This method is not intended to be called directly; it is exposed for use by other nsoftware components.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public void FireReplaceText(int pageIndex, int entryIndex, int offset, string pattern, string[] substitute, bool[] skip) { 
			if (OnReplaceText == null) return;
			PDFEditReplaceTextEventArgs e = new PDFEditReplaceTextEventArgs();
			e.Charset = obj.GetCharset();
			e._PageIndex = pageIndex;
			e._EntryIndex = entryIndex;
			e._Offset = offset;
			e._Pattern = pattern;
			e._Substitute = substitute[0];
			e._Skip = skip[0];
			try {
				if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
					InvokeEvent(OnReplaceText, e);
				} else {
					OnReplaceText(this, e);
				}
			} catch (Exception ex) {
				PdfSigning2.EngineException exc = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the ReplaceText event handler: " + ex.Message);
				ReportEventError(exc);
				obj.ErrorOccurred(exc);
			}
			// Substitute and skip are returned through their arrays the same way, so the handler
			// can change the replacement text or skip this match.
			substitute[0] = e._Substitute;
			skip[0] = e._Skip;
		}
		/// <summary>
		/// Calls OnError directly on the current thread, not through InvokeThrough, and leaves
		/// Charset unset on the args.
		/// </summary>
		private void ReportEventError(PdfSigning2.EngineException ce) {
			if (OnError == null) return;
			PDFEditErrorEventArgs e = new PDFEditErrorEventArgs();
			e._ErrorCode = ce.GetCode();			e._Description = ce.GetMessage();
			OnError(this, e);
		}

		#endregion
		#region SynchronizationContext
		private SynchronizationContext invoker; // If set, all events are marshalled to this thread
		/// <summary>
		/// If set to a valid Control, all event calls are synchronized through it.
		/// </summary>
		[BrowsableAttribute(true)]
		[DefaultValueAttribute((string)null)]
		[DescriptionAttribute("If set to a valid Control, all event calls are synchronized through it.")]
		public SynchronizationContext InvokeThrough
		{
		  get{ return invoker; }
		  set{ invoker = value; }
		}

		/// <summary>
		/// Runs an event handler on the InvokeThrough context and blocks the calling thread until
		/// it returns, so values the handler writes into the event args can be read back
		/// afterwards.
		/// </summary>
		private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
			lock(this.syncObj) {
				bool finished = false;
				invoker.Post(new SendOrPostCallback(delegate(object obj) {
					try {
						onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs });
					} finally {
						// Set in finally so the wait loop still ends when the handler throws on
						// the target thread.
						finished = true;
					}
				}), null);
				// Waits in 10 ms slices until the posted callback has run, so every Fire method
				// stays synchronous even though Post is asynchronous. The syncObj lock is held for
				// the whole wait, so only one marshalled event is in flight per instance.
				while (!finished) {
					PdfSigning2.SystemUtilities.WaitOnMonitorWithTimeout(syncObj, 10);
				}
			}
		}
		#endregion

		#region Properties
		private PdfSigning2.PdfDocumentEditor obj; //the engine object
		private Object syncObj; //synchronization object

		/// <summary>
		/// Gets or sets an object that can be used to synchronize access to this component.
		/// </summary>
		[DescriptionAttribute("Gets or sets an object that can be used to synchronize access to this component.")]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Object SyncRoot
		{
			// Delegates to the engine's own sync root, which is separate from the private syncObj
			// used to marshal events.
			get{ return obj.GetSyncRoot(); }
			set{ obj.SetSyncRoot(value); }
		}

		/// A collection of all attached files found in the document.
		[DescriptionAttribute("A collection of all attached files found in the document.")]
		[CategoryAttribute("PDFEdit")]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public PDFAttachmentList Attachments {
			get {
				try {
					// A new wrapper is built on every read, so repeated reads each return a
					// separate list object.
					return new PDFAttachmentList(obj.GetSignatureList(), false);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}

		/// The decryption certificate.
		[DescriptionAttribute("The decryption certificate.")]
		[CategoryAttribute("PDFEdit")]
		[BrowsableAttribute(false)]
		[EditorAttribute("nsoftware.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Certificate DecryptionCert {
			get {
				try {
					PdfSigning2.Certificate2 retVal = obj.GetDecryptionCertificate();
					return (retVal == null) ? null : new Certificate(retVal);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
			set {
				try {
					obj.SetDecryptionCertificate((value == null) ? null : value.Unwrap());
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}
		/// Determines if the property indicated should be persisted.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		private bool ShouldSerializeDecryptionCert() {
			// Tells the designer to persist the certificate only when one is set.
			return !(DecryptionCert == null);  
		}

		/// The currently set font.
		[DescriptionAttribute("The currently set font.")]
		[CategoryAttribute("PDFEdit")]
		[ReadOnlyAttribute(true)]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PDFFont Font {
			get {
				try {
					PdfSigning2.TextStyle retVal = obj.GetTextStyle();
					return (retVal == null) ? null : new PDFFont(retVal);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}
		/// Determines if the property indicated should be persisted.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		private bool ShouldSerializeFont() {
			// Never persisted, because the value is read-only engine state.
			return false;  
		}

		/// A byte array containing the PDF document to process.
		[DescriptionAttribute("A byte array containing the PDF document to process.")]
		[CategoryAttribute("PDFEdit")]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public byte[] InputData {
			get {
				try {
					return obj.GetInputBytes();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
			set {
				try {
					// Stores a copy of the array, so later changes to the caller's array do not
					// affect the document being processed; null is passed through unchanged.
					obj.SetInputBytes((value == null) ? null : (byte[])value.Clone());
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}

		/// The PDF file to process.
		[DescriptionAttribute("The PDF file to process.")]
		[CategoryAttribute("PDFEdit")]
		[DefaultValueAttribute("")]
		[BrowsableAttribute(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string InputFile {
			get {
				try {
					return obj.GetInputFile();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
			set {
				try {
					obj.SetInputFile(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}

		/// A collection of all media objects found in the document.
		[DescriptionAttribute("A collection of all media objects found in the document.")]
		[CategoryAttribute("PDFEdit")]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public PDFMediaList Media {
			get {
				try {
					// A new wrapper is built on every read, like Attachments.
					return new PDFMediaList(obj.GetEntries(), false);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}

		/// A placeholder for a page object to be added to the document.
		[DescriptionAttribute("A placeholder for a page object to be added to the document.")]
		[CategoryAttribute("PDFEdit")]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PDFPage NewPage {
			get {
				try {
					PdfSigning2.PageGeometry retVal = obj.GetPendingPage();
					return (retVal == null) ? null : new PDFPage(retVal);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
			set {
				try {
					obj.SetPendingPage((value == null) ? null : value.Unwrap());
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}
		/// Determines if the property indicated should be persisted.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		private bool ShouldSerializeNewPage() {
			return !(NewPage == null);  
		}

		/// A byte array containing the PDF document after processing.
		[DescriptionAttribute("A byte array containing the PDF document after processing.")]
		[CategoryAttribute("PDFEdit")]
		[ReadOnlyAttribute(true)]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public byte[] OutputData {
			get {
				try {
					return obj.GetOutputBytes();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}

		/// The path to a local file where the output will be written.
		[DescriptionAttribute("The path to a local file where the output will be written.")]
		[CategoryAttribute("PDFEdit")]
		[DefaultValueAttribute("")]
		[BrowsableAttribute(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string OutputFile {
			get {
				try {
					return obj.GetOutputFile();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
			set {
				try {
					obj.SetOutputFile(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}

		/// Whether or not the component should overwrite files.
		[DescriptionAttribute("Whether or not the component should overwrite files.")]
		[CategoryAttribute("PDFEdit")]
		[DefaultValueAttribute(false)]
		[BrowsableAttribute(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool Overwrite {
			get {
				try {
					return obj.IsOverwrite();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
			set {
				try {
					obj.SetOverwrite(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}

		/// The password to decrypt the document with.
		[DescriptionAttribute("The password to decrypt the document with.")]
		[CategoryAttribute("PDFEdit")]
		[DefaultValueAttribute("")]
		[BrowsableAttribute(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string Password {
			get {
				try {
					return obj.GetUserPassword();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
			set {
				try {
					obj.SetUserPassword(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}

		/// The currently set position.
		[DescriptionAttribute("The currently set position.")]
		[CategoryAttribute("PDFEdit")]
		[ReadOnlyAttribute(true)]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PDFPagePosition Position {
			get {
				try {
					PdfSigning2.Coordinates retVal = obj.GetCursor();
					return (retVal == null) ? null : new PDFPagePosition(retVal);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}
		/// Determines if the property indicated should be persisted.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		private bool ShouldSerializePosition() {
			return false;  
		}

		/// The currently selected page.
		[DescriptionAttribute("The currently selected page.")]
		[CategoryAttribute("PDFEdit")]
		[ReadOnlyAttribute(true)]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public PDFPage SelectedPage {
			get {
				try {
					PdfSigning2.PageGeometry retVal = obj.GetCurrentPage();
					return (retVal == null) ? null : new PDFPage(retVal);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e,"PDFEdit");
				}
			}
		}
		/// Determines if the property indicated should be persisted.
		[EditorBrowsableAttribute(EditorBrowsableState.Never)]
		private bool ShouldSerializeSelectedPage() {
			return false;  
		}

		#endregion // properties

		#region Methods


		/// Adds an attachment to the document.
		public void AddAttachment(string fileName, string description) {
			RTKCheck();
			try {
				obj.AddSignatureField(fileName, description);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Adds a bitmap/image to the document.
		public void AddBitmap(string format, byte[] bitmapBytes, int width, int height) {
			RTKCheck();
			try {
				obj.DrawImage(format, bitmapBytes, width, height);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Adds vector drawing commands to the currently selected page, after any existing content.
		public void AddDrawing(string format, byte[] drawingBytes) {
			RTKCheck();
			try {
				obj.AppendRawContent(format, drawingBytes);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Adds a block of text to the document.
		public void AddTextBlock(string text) {
			RTKCheck();
			try {
				obj.DrawText(text);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Adds a new PDF page to the document after the currently selected page.
		public void AppendPage() {
			RTKCheck();
			try {
				obj.AppendPage();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Closes the PDF file being processed.
		public void Close() {
			RTKCheck();
			try {
				obj.SaveDocument();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}

		/// <summary>Sets or retrieves a configuration setting.</summary>
		public string Config(string configurationString) {
			// The keys NodeID, BuildInfo, MajorVersion, LicenseInfo and SetEditionAndPlat= are
			// answered before RTKCheck, so they work even on an instance whose runtime key has not
			// been verified.
			if (configurationString == "NodeID") {
				return PdfSigning2.NodeInfo.GetNodeId();
			}
			if (configurationString == "BuildInfo") {
				return "24.0.9350";
			}
			if (configurationString == "MajorVersion") {
				return "24";
			}
			if (configurationString == "LicenseInfo") {
				return PdfSigning2.LicenseHelper.GetLicenseInfo(21, typeof(nsoftware.SecurePDF.PDFEdit), rtk, "");
			}
			if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture)) {
				PdfSigning2.LicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
				return "";
			}
			// Matches "UseFIPSCompliantAPI" with any casing and leading whitespace, but only when
			// an '=' follows, meaning it is a setting rather than a query. The expectation is
			// recorded before the setting reaches the engine.
			if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
				PdfSigning2.LicenseHelper.EnableFipsMode(rtk);
			}
			RTKCheck();
			try {
				return obj.Config(configurationString);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Converts the encoding of the document from/to Unicode.
		public void Convert(string format) {
			RTKCheck();
			try {
				obj.SetStreamCompression(format);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Creates a new PDF document.
		public void CreateNew() {
			RTKCheck();
			try {
				obj.Sign();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Determines whether the document is encrypted.
		public bool Encrypted() {
			RTKCheck();
			try {
				return obj.IsDocumentSigned();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Returns the requested document attribute to the caller.
		public string GetDocumentProperty(string documentProperty) {
			RTKCheck();
			try {
				return obj.GetMetadata(documentProperty);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Returns the text of the document.
		public string GetDocumentText() {
			RTKCheck();
			try {
				return obj.GetContentStream();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Returns the requested page attribute to the caller.
		public string GetPageProperty(int pageIndex, string pageProperty) {
			RTKCheck();
			try {
				return obj.GetSignatureInfoText(pageIndex, pageProperty);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Returns the text of the specified page.
		public string GetPageText(int pageIndex) {
			RTKCheck();
			try {
				return obj.GetEntryContent(pageIndex);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Inserts a new PDF page in the document.
		public void InsertPage(int pageIndex) {
			RTKCheck();
			try {
				obj.InsertPageAt(pageIndex);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Opens the PDF file to read the attributes.
		public void Open() {
			RTKCheck();
			try {
				obj.OpenDocument();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Removes an attachment from the document.
		public void RemoveAttachment(int index) {
			RTKCheck();
			try {
				obj.RemoveSignatureField(index);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Removes a page from the document.
		public void RemovePage(int pageIndex) {
			RTKCheck();
			try {
				obj.RemovePage(pageIndex);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Removes a number of pages from the document.
		public void RemovePages(int pageIndex, int count) {
			RTKCheck();
			try {
				obj.RemovePageRange(pageIndex, count);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Replaces text within the entire document.
		public int ReplaceDocumentText(string pattern, string value) {
			RTKCheck();
			try {
				return obj.ReplaceText(pattern, value);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Replaces text within a specific page.
		public int ReplacePageText(int pageIndex, string pattern, string value) {
			RTKCheck();
			try {
				return obj.ReplaceTextAt(pageIndex, pattern, value);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Resets the class.
		public void Reset() {
			RTKCheck();
			try {
				obj.ResetState4();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Writes an attachment to disk.
		public void SaveAttachment(int index, string fileName) {
			RTKCheck();
			try {
				obj.SetSignatureAt(index, fileName);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Writes a media object to disk.
		public void SaveMedia(int index, string fileName) {
			RTKCheck();
			try {
				obj.EmbedFont(index, fileName);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Selects the specified page for processing.
		public void SelectPage(int pageIndex) {
			RTKCheck();
			try {
				obj.SelectPage(pageIndex);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Sets the alignment of BlankPage object.
		public void SetAlignment(int horizontalAlignment, int verticalAlignment) {
			RTKCheck();
			try {
				obj.SetAlignment(horizontalAlignment, verticalAlignment);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Sets the provided attribute of the document.
		public void SetDocumentProperty(string documentProperty, string value) {
			RTKCheck();
			try {
				obj.SetMetadata(documentProperty, value);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Sets a font for the BlankPage object.
		public void SetFont(string name, string size, string style, string color) {
			RTKCheck();
			try {
				obj.SetContentText(name, size, style, color);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Specifies a .NET Stream object as the input for document data.
		public void SetInputStream(Stream inputStream) {
			RTKCheck();
			try {
				// The .NET stream is wrapped in an adapter before being handed to the engine.
				obj.SetInputStream(App.CertificateStorage.StreamAdapter.Wrap(inputStream));
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Specifies a .NET Stream object as the destination for the output document.
		public void SetOutputStream(Stream outputStream) {
			RTKCheck();
			try {
				// The output stream is wrapped the same way as the input stream.
				obj.SetOutputStream(App.CertificateStorage.StreamAdapter.Wrap(outputStream));
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Sets the position of the BlankPage object.
		public void SetPosition(int pageIndex, string X, string Y) {
			RTKCheck();
			try {
				obj.ReplacePageContent(pageIndex, X, Y);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		/// Sets a transform for the BlankPage object.
		public void SetTransform(string translationX, string translationY, string scaleX, string scaleY, string rotation, string skewA, string skewB) {
			RTKCheck();
			try {
				obj.SetTextPlacement(translationX, translationY, scaleX, scaleY, rotation, skewA, skewB);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e,"PDFEdit");
			}
		}


		#endregion
	}

}
