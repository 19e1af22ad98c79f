using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using nsoftware.async.SecurePDF;
using PdfSigning;
using App.Core;
	

namespace nsoftware.async.SecurePDF {
	/// <summary>
	/// OnSSLStatus is the event a designer selects by default when the component is double-clicked.
	/// </summary>
	[DefaultEvent("OnSSLStatus")]
	[LicenseProvider(typeof(PDFVerifyExtraValues))]
	public class PDFVerify : Component
	, IValidationEvents
	, ISslEvents
	{
		/// <summary>
		/// Private lock token passed to LicenseManager.LockContext, so only this class can unlock
		/// the license context it swapped in.
		/// </summary>
		private static readonly object licenseManagerLock = new object();
		private static object httpCtx = null;
		/// <summary>
		/// Returns null rather than throwing when the context lookup fails, so the constructor
		/// falls through to the ordinary license validation path.
		/// </summary>
		private static object GetHttpContext()
		{
			try
			{
				return httpCtx ?? GetHttpContextBase();
			}
			catch
			{
				return null;
			}
		}
		private static object GetHttpContextBase()
		{
			return null;
		}
		private ConfigBridge obj;
		private object syncObj;
		private bool disposed;
		private string rtk;
		private bool rtk_pass;
		/// <summary>
		/// Walks the whole InnerException chain and rethrows the first TaskCanceledException found,
		/// so a cancelled call surfaces to the caller as a cancellation and not wrapped in
		/// SecurePDFException.
		/// </summary>
		private void CheckCancelException(Exception e)
		{
			while (e != null)
			{
				if (e is System.Threading.Tasks.TaskCanceledException)
					throw e;
				e = e.InnerException;
			}
		}
		public PDFVerify()
			: this(null, null)
		{
		}
		public PDFVerify(string rtk)
			: this(null, rtk)
		{
		}
		public PDFVerify(System.ComponentModel.IContainer container)
			: this(container, null)
		{
		}

		/// <summary>
		/// One semaphore per public operation, each with a single slot, so concurrent calls to the
		/// same method run one at a time. Calls to different methods are not serialized against
		/// each other, although they all share obj.
		/// </summary>
		private System.Threading.SemaphoreSlim CloseGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim ConfigGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim EncryptedGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim GetPagePropertyGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim GetSignedVersionGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim InterruptGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim OpenGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim ResetGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim SaveAttachmentGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim SetInputStreamGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim SetOutputStreamGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim SignedGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim UnsignGuard = new System.Threading.SemaphoreSlim(1,1);
		private System.Threading.SemaphoreSlim VerifyGuard = new System.Threading.SemaphoreSlim(1,1);
		
		
		/// <summary>
		/// Every public constructor funnels into this one. The container, when given, takes
		/// ownership and will dispose this component along with itself.
		/// </summary>
		public PDFVerify(System.ComponentModel.IContainer container, string rtk)
		{
			if (container != null)
				container.Add(this);
			try
			{
				// syncObj is shared with ConfigBridge and is also the lock InvokeEvent holds while
				// waiting for a marshalled event, so it must exist before obj is built.
				syncObj = new object();
				obj = new ConfigBridge(this, syncObj);
				// The values set below match the DefaultValue attributes on the properties that
				// read them back: Name is InputFile, Locked is OfflineMode, Iv is OutputFile,
				// Enabled is Overwrite, Path is Password, KeyLength is RevocationCheck, Subject is
				// TrustedLists, Rounds is TrustSources, Level is ValidationFlags, IvLength is
				// ValidationPolicy and Message is ValidationTime. Change both together, or the
				// designer will serialize values it believes are non-default.
				obj.SetCharsetName("SecurePDF");
				obj.SetEncodingName("9350");
				obj.SetName("");
				obj.SetLocked(false);
				obj.SetIv("");
				obj.SetEnabled(false);
				obj.SetPath("");
				obj.SetKeyLength(6);
				obj.SetSubject("%EUTL%");
				obj.SetRounds(3);
				obj.SetLevel(0);
				obj.SetIvLength(1);
				obj.SetMessage("");
			}
			catch (PdfException ex)
			{
			}
			// On Mono the license checks are skipped entirely, and rtk_pass is set so that
			// RTKCheck also becomes a no-op for every later call.
			if (SecurityProviderBase.IsMonoRuntime())
			{
				rtk_pass = true;
				return;
			}
			// An explicit runtime key is checked immediately, so a bad key fails in the
			// constructor rather than at the first operation.
			if (rtk != null)
			{
				this.rtk = rtk;
				RTKCheck();
			}
			else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)
			{
				// Locking on the LicenseManager type serializes this temporary swap of the
				// process-wide CurrentContext with any other instance doing the same thing.
				lock(typeof(LicenseManager))
				{
					LicenseContext context = LicenseManager.CurrentContext;
					try
					{
						LicenseManager.CurrentContext = new RuntimeLicenseContext();
						LicenseManager.LockContext(licenseManagerLock);
						LicenseManager.Validate(typeof(PDFVerify), this);
					}
					catch (Exception)
					{}
					finally {
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = context;
					}
				}
			}
			else
				lob = LicenseManager.Validate(typeof(PDFVerify), this);
		}

		private License lob = null;
		[
		ParenthesizePropertyName(true),
		DefaultValue("Secure PDF 2024 - www.nsoftware.com"),
		DescriptionAttribute("Information about the component. Click to visit the product web page."),
		Editor("nsoftware.async.SecurePDF.AboutPDFVerifyTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")
		]
		public string About
		{
			// The value is fixed. The empty setter exists only so designers that expect a writable
			// property can assign to it.
			get
			{
				return "Secure PDF 2024 [Build 9350]";
			}
			set { }
		}
		
		
		[
		Browsable(false),
		Category("PDFVerify"),
		DefaultValue(""),
		Description("Runtime license key (derived automatically from the development license)."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content)
		]
		public string RuntimeLicense
		{
			// A non-empty key is cached in rtk. Once it has been derived it is never fetched
			// again, and any error while deriving it yields "" instead of an exception.
			get
			{
				if (rtk != null && rtk.Length > 0) {
					return rtk; } 
				try { int kc = 0;
					rtk = LicenseHelper.GetRuntimeKey(12, typeof(nsoftware.async.SecurePDF.PDFVerify), ref kc);
				} catch (System.Exception) { ; }
				return rtk != null ? rtk : "";
			}
			// A null or empty value leaves the current key in place. The single character "-"
			// clears it, so the next get derives it again.
			set
			{
				if (value != null && value.Length > 0)
					rtk = value;
				if (value == "-")
					rtk = null;
			}
		}
		
		/// <summary>
		/// The check runs at most once per instance. After it passes, rtk_pass short-circuits every
		/// later call, including those made from each async method.
		/// </summary>
		private void RTKCheck() {
			if (!rtk_pass) {
				LicenseHelper.CheckRuntimeKey(12, typeof(PDFVerify), rtk);
				rtk_pass = true; }}

		/// <summary>
		/// Safe to call repeatedly, because lob is nulled after disposal. obj, however, is not
		/// nulled, so its Dispose may be reached more than once.
		/// </summary>
		private void MyDispose()
		{
			if(lob != null) {
				lob.Dispose();
				lob = null; }
			if (obj != null) {
			    obj.Dispose(); }
		}

		/// <summary>
		/// The semaphores are disposed only once, guarded by the disposed flag. base.Dispose runs
		/// in the finally block, so container removal and the Disposed event still happen if
		/// cleanup throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try {
				this.MyDispose();
				if (!disposed)
				{
					disposed = true;
					CloseGuard.Dispose();
					ConfigGuard.Dispose();
					EncryptedGuard.Dispose();
					GetPagePropertyGuard.Dispose();
					GetSignedVersionGuard.Dispose();
					InterruptGuard.Dispose();
					OpenGuard.Dispose();
					ResetGuard.Dispose();
					SaveAttachmentGuard.Dispose();
					SetInputStreamGuard.Dispose();
					SetOutputStreamGuard.Dispose();
					SignedGuard.Dispose();
					UnsignGuard.Dispose();
					VerifyGuard.Dispose();
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
		
		// events
		
		
		/// <summary>
		/// Fired when the component encounters a chain certificate.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired when the component encounters a chain certificate.")]
		public event EventHandler<PDFVerifyChainCertEventArgs> OnChainCert;
		
		/// <summary>
		/// The single-element arrays act as in/out parameters. A handler's changes to
		/// ValidationResult and ValidationDetails are copied back into element 0 for the caller,
		/// and element 0 must exist.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireChainCert(byte[] certEncoded, string certSubject, string certIssuer, string validationTime, int[] validationResult, int[] validationDetails) {
			if (OnChainCert != null)
			{
				PDFVerifyChainCertEventArgs e = new PDFVerifyChainCertEventArgs();
				e.Charset = obj.GetCharset();
				e._CertEncodedB = certEncoded;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._ValidationTime = validationTime;
				e._ValidationResult = validationResult[0];
				e._ValidationDetails = validationDetails[0];
				try
				{
				// Events are marshalled only when an invoker is set and it is not the current
				// context. Posting to the current context and then waiting for it would never
				// complete.
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnChainCert, e);
				else
					OnChainCert(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the ChainCert event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
				// The write-back happens even when the handler threw, so any fields it changed
				// before failing are still returned.
				validationResult[0] = e._ValidationResult;
				validationDetails[0] = e._ValidationDetails;
			}
		}
		
		/// <summary>
		/// Fired when the document has been loaded into memory.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired when the document has been loaded into memory.")]
		public event EventHandler<PDFVerifyDocumentInfoEventArgs> OnDocumentInfo;
		
		/// <summary>
		/// Raised with the page and signature counts once the document is loaded.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireDocumentInfo(int pageCount, int signatureCount) {
			if (OnDocumentInfo != null)
			{
				PDFVerifyDocumentInfoEventArgs e = new PDFVerifyDocumentInfoEventArgs();
				e.Charset = obj.GetCharset();
				e._PageCount = pageCount;
				e._SignatureCount = signatureCount;
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnDocumentInfo, e);
				else
					OnDocumentInfo(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the DocumentInfo event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
			}
		}
		
		/// <summary>
		/// Fired when information is available about errors during data delivery.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired when information is available about errors during data delivery.")]
		public event EventHandler<PDFVerifyErrorEventArgs> OnError;
		
		/// <summary>
		/// A handler that throws here is only stored with SetError. It is not passed to
		/// ReportEventError, which would call OnError again.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireError(int errorCode, string description) {
			if (OnError != null)
			{
				PDFVerifyErrorEventArgs e = new PDFVerifyErrorEventArgs();
				e.Charset = obj.GetCharset();
				e._ErrorCode = errorCode;
				e._Description = description;
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnError, e);
				else
					OnError(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					obj.SetError(exc);
				}
			}
		}
		
		/// <summary>
		/// Fired once for each log message.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired once for each log message.")]
		public event EventHandler<PDFVerifyLogEventArgs> OnLog;
		
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireLog(int logLevel, string message, string logType) {
			if (OnLog != null)
			{
				PDFVerifyLogEventArgs e = new PDFVerifyLogEventArgs();
				e.Charset = obj.GetCharset();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnLog, e);
				else
					OnLog(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
			}
		}
		
		/// <summary>
		/// Fired when the component detects that the document is encrypted with a password.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired when the component detects that the document is encrypted with a password.")]
		public event EventHandler<PDFVerifyPasswordEventArgs> OnPassword;
		
		/// <summary>
		/// cancel[0] carries the handler's decision back to the caller. Its incoming value is the
		/// default the handler sees.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FirePassword(bool available, bool[] cancel) {
			if (OnPassword != null)
			{
				PDFVerifyPasswordEventArgs e = new PDFVerifyPasswordEventArgs();
				e.Charset = obj.GetCharset();
				e._Available = available;
				e._Cancel = cancel[0];
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnPassword, e);
				else
					OnPassword(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the Password event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
				cancel[0] = e._Cancel;
			}
		}
		
		/// <summary>
		/// Fired for each recipient certificate of the encrypted document.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired for each recipient certificate of the encrypted document.")]
		public event EventHandler<PDFVerifyRecipientInfoEventArgs> OnRecipientInfo;
		
		/// <summary>
		/// Same in/out convention as FirePassword: the caller reads cancel[0] after the event to
		/// see whether the handler asked to stop.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel) {
			if (OnRecipientInfo != null)
			{
				PDFVerifyRecipientInfoEventArgs e = new PDFVerifyRecipientInfoEventArgs();
				e.Charset = obj.GetCharset();
				e._Issuer = issuer;
				e._SerialNumber = serialNumber;
				e._SubjectKeyIdentifier = subjectKeyIdentifier;
				e._Available = available;
				e._Cancel = cancel[0];
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnRecipientInfo, e);
				else
					OnRecipientInfo(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
				cancel[0] = e._Cancel;
			}
		}
		
		/// <summary>
		/// Fired when the component finds a signature in the document.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired when the component finds a signature in the document.")]
		public event EventHandler<PDFVerifySignatureInfoEventArgs> OnSignatureInfo;
		
		/// <summary>
		/// The handler can switch off signature or chain validation for this signature index. Both
		/// flags are copied back through element 0.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireSignatureInfo(int signatureIndex, bool[] validateSignature, bool[] validateChain) {
			if (OnSignatureInfo != null)
			{
				PDFVerifySignatureInfoEventArgs e = new PDFVerifySignatureInfoEventArgs();
				e.Charset = obj.GetCharset();
				e._SignatureIndex = signatureIndex;
				e._ValidateSignature = validateSignature[0];
				e._ValidateChain = validateChain[0];
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnSignatureInfo, e);
				else
					OnSignatureInfo(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the SignatureInfo event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
				validateSignature[0] = e._ValidateSignature;
				validateChain[0] = e._ValidateChain;
			}
		}
		
		/// <summary>
		/// Fired after a signature has been processed.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired after a signature has been processed.")]
		public event EventHandler<PDFVerifySignatureProcessedEventArgs> OnSignatureProcessed;
		
		/// <summary>
		/// Reports the three validation outcomes for one signature. Nothing is returned to the
		/// caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireSignatureProcessed(int signatureIndex, int signatureValidationResult, int chainValidationResult, int chainValidationDetails) {
			if (OnSignatureProcessed != null)
			{
				PDFVerifySignatureProcessedEventArgs e = new PDFVerifySignatureProcessedEventArgs();
				e.Charset = obj.GetCharset();
				e._SignatureIndex = signatureIndex;
				e._SignatureValidationResult = signatureValidationResult;
				e._ChainValidationResult = chainValidationResult;
				e._ChainValidationDetails = chainValidationDetails;
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnSignatureProcessed, e);
				else
					OnSignatureProcessed(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the SignatureProcessed event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
			}
		}
		
		/// <summary>
		/// Fired after the server presents its certificate to the client.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired after the server presents its certificate to the client.")]
		public event EventHandler<PDFVerifySSLServerAuthenticationEventArgs> OnSSLServerAuthentication;
		
		/// <summary>
		/// accept[0] returns the handler's choice about the presented server certificate. Its
		/// incoming value is the default the handler sees.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
			if (OnSSLServerAuthentication != null)
			{
				PDFVerifySSLServerAuthenticationEventArgs e = new PDFVerifySSLServerAuthenticationEventArgs();
				e.Charset = obj.GetCharset();
				e._CertEncodedB = certEncoded;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._Status = status;
				e._Accept = accept[0];
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnSSLServerAuthentication, e);
				else
					OnSSLServerAuthentication(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the SSLServerAuthentication event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
				accept[0] = e._Accept;
			}
		}
		
		/// <summary>
		/// Fired when secure connection progress messages are available.
		/// </summary>
	#pragma warning disable 0067
		[Description("Fired when secure connection progress messages are available.")]
		public event EventHandler<PDFVerifySSLStatusEventArgs> OnSSLStatus;
		
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireSSLStatus(string message) {
			if (OnSSLStatus != null)
			{
				PDFVerifySSLStatusEventArgs e = new PDFVerifySSLStatusEventArgs();
				e.Charset = obj.GetCharset();
				e._Message = message;
				try
				{
				if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
					InvokeEvent(OnSSLStatus, e);
				else
					OnSSLStatus(this, e);
				}
				catch (Exception ex)
				{
					PdfException exc = new PdfException(ex, -1, "An unhandled error occurred in the SSLStatus event handler: " + ex.Message);
					this.ReportEventError(exc);
					obj.SetError(exc);
				}
			}
		}
		
		/// <summary>
		/// Calls OnError directly on the current thread, bypassing InvokeThrough, and without
		/// setting Charset on the event arguments.
		/// </summary>
		private void ReportEventError(PdfException ce)
		{
			if (OnError != null) {
				PDFVerifyErrorEventArgs ex = new PDFVerifyErrorEventArgs();
				ex._ErrorCode = ce.GetCode();
				ex._Description = ce.GetDescription();
				OnError(this, ex); } }
		
		private SynchronizationContext invoker;
		/// <summary>
		/// If set to a valid Control, all event calls are synchronized through it.
		/// </summary>
	#pragma warning disable 1591
		[
		DefaultValue(null),
		Description("If set to a valid Control, all event calls are synchronized through it."),
		Browsable(true)
		]
		public SynchronizationContext InvokeThrough {
			get {
				return invoker;
			}
			set {
				invoker = value;
			}
		}
		
		/// <summary>
		/// Posts the handler to the invoker, then polls every 10 ms, while still holding syncObj,
		/// until it has run. The caller therefore blocks as if the call were synchronous.
		/// </summary>
		private void InvokeEvent(System.Delegate onEventDelegate, object onEventArgs) {
			bool finished;
			lock (syncObj) {
				finished = false;
				invoker.Post(new SendOrPostCallback(delegate(object obj) {
					try
					{
						// DynamicInvoke runs on the invoker's thread. An exception it throws is
						// raised there, not in the Fire method that waits for it.
						onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs });
					} finally {
						finished = true;
					}
				}), null);
				while (!finished) {
					CoreUtilities.DelayAsync(syncObj, 10);
				}
			}
		}
		
		/// <summary>
		/// Gets or sets an object that can be used to synchronize access to this component.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Description("Gets or sets an object that can be used to synchronize access to this component."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]				
		public object SyncRoot {
			// Both accessors hand through to obj. The component keeps no lock object of its own
			// here.
			get {
				return obj.GetSyncRoot(); }
			set {
				obj.SetSyncRoot(value); }
		}
		
		/// <summary>
		/// A collection of all attached files found in the document.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		Description("A collection of all attached files found in the document.")
		]				
		public PDFAttachmentList Attachments {
			// Each read builds a new wrapper over obj's current data. Take the reference again
			// after operations that reload the document.
			get {
				try  {
					return new PDFAttachmentList(obj.GetExtensions(), false);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// The certificates that must be rejected as trust anchors.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		Description("The certificates that must be rejected as trust anchors.")
		]				
		public CertificateList BlockedCerts {
			get {
				try  {
					return new CertificateList(obj.GetTargetBuffers(), false);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// The decryption certificate.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Editor("nsoftware.async.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"),
		Description("The decryption certificate.")
		]
		public Certificate DecryptionCert {
			get {
				try  {
					// A null certificate from obj maps to null instead of an empty wrapper. The
					// setter accepts null to clear the value.
					Certificate2 __v = obj.GetDataBuffer();
					return __v == null ? null : new Certificate(__v);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetDataBuffer(value == null ? null : value.Unwrap());
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// Designer hook: the certificate is written to designer code only when one is set.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		// required by the "Properties" window in VS-IDE
		private bool ShouldSerializeDecryptionCert()
		{
			return this.DecryptionCert != null;
		}
		
		/// <summary>
		/// A collection of certificates read from the document during processing.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("A collection of certificates read from the document during processing.")
		]				
		public CertificateList DocumentCerts {
			get {
				try  {
					return new CertificateList(obj.GetSourceBuffers(), true);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// A set of properties related to firewall access.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		Description("A set of properties related to firewall access.")
		]				
		public Firewall Firewall {
			get {
				try  {
					FirewallSettings __v = obj.GetProtocolOptions();
					return __v == null ? null : new Firewall(__v);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetProtocolOptions(value == null ? null : value.Unwrap());
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// Designer hook: Firewall is serialized only when obj returns settings for it.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		private bool ShouldSerializeFirewall()
		{
			return this.Firewall != null;
		}
		
		/// <summary>
		/// A byte array containing the PDF document to process.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Description("A byte array containing the PDF document to process.")
		]				
		public byte[] InputData {
			get {
				try  {
					return obj.GetKey();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			// The array is cloned, so later changes to the caller's buffer do not affect the
			// document held by obj. The getter, by contrast, returns whatever obj holds.
			set {
				try  {
					obj.SetKey(value == null ? null : (byte[])value.Clone());
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// The PDF file to process.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("The PDF file to process.")
		]
		public string InputFile {
			get {
				try  {
					return obj.GetName();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetName(value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// A collection of additional certificates for chain validation.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		Description("A collection of additional certificates for chain validation.")
		]				
		public CertificateList KnownCerts {
			get {
				try  {
					return new CertificateList(obj.GetSpareBuffers(), false);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// Whether the component is operating in offline mode.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("Whether the component is operating in offline mode.")
		]
		public bool OfflineMode {
			get {
				try  {
					return obj.GetLocked();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetLocked(value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// A byte array containing the PDF document after processing.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		ReadOnly(true),
		Description("A byte array containing the PDF document after processing.")
		]				
		public byte[] OutputData {
			// Read-only. The content is whatever obj produced during the last operation.
			get {
				try  {
					return obj.GetNonce();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// The path to a local file where the output will be written.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("The path to a local file where the output will be written.")
		]
		public string OutputFile {
			get {
				try  {
					return obj.GetIv();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetIv(value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// Whether or not the component should overwrite files.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("Whether or not the component should overwrite files.")
		]
		public bool Overwrite {
			get {
				try  {
					return obj.GetEnabled();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetEnabled(value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// The password to decrypt the document with.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("The password to decrypt the document with.")
		]
		public string Password {
			get {
				try  {
					return obj.GetPath();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetPath(value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// A set of properties related to proxy access.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		Description("A set of properties related to proxy access.")
		]				
		public Proxy Proxy {
			get {
				try  {
					ProxyCredential __v = obj.GetStatistics();
					return __v == null ? null : new Proxy(__v);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetStatistics(value == null ? null : value.Unwrap());
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// Designer hook: Proxy is serialized only when obj returns settings for it.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		private bool ShouldSerializeProxy()
		{
			return this.Proxy != null;
		}
		
		/// <summary>
		/// The kind(s) of revocation check to perform for all chain certificates.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(PDFVerifyRevocationChecks.rcAnyOCSPOrCRL),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("The kind(s) of revocation check to perform for all chain certificates.")
		]
		public PDFVerifyRevocationChecks RevocationCheck {
			// The enum is stored in obj as a plain int. An out-of-range int casts without error
			// and comes back as an undefined enum value.
			get {
				try  {
					return (PDFVerifyRevocationChecks) obj.GetKeyLength();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetKeyLength((int) value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// A collection of all the signatures and empty fields found in the document.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("A collection of all the signatures and empty fields found in the document.")
		]				
		public PDFSignatureList Signatures {
			get {
				try  {
					return new PDFSignatureList(obj.GetChainLinks(), true);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// A collection of trusted certificates for chain validation.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(false),
		Category("PDFVerify"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		Description("A collection of trusted certificates for chain validation.")
		]				
		public CertificateList TrustedCerts {
			get {
				try  {
					return new CertificateList(obj.GetPendingBuffers(), false);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// A list of known Trusted Lists for chain validation.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue("%EUTL%"),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("A list of known Trusted Lists for chain validation.")
		]
		public string TrustedLists {
			get {
				try  {
					return obj.GetSubject();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetSubject(value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// The trust sources to use during chain validation.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(PDFVerifyTrustSources.tsLocalAndTrustedLists),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("The trust sources to use during chain validation.")
		]
		public PDFVerifyTrustSources TrustSources {
			// Stored in obj as an int, like RevocationCheck. The default set in the constructor is
			// the stored form of tsLocalAndTrustedLists.
			get {
				try  {
					return (PDFVerifyTrustSources) obj.GetRounds();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetRounds((int) value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// Additional chain validation settings.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(0),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("Additional chain validation settings.")
		]
		public int ValidationFlags {
			get {
				try  {
					return obj.GetLevel();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetLevel(value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// The level at which to perform chain validation.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(PDFVerifyValidationPolicies.vpFull),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("The level at which to perform chain validation.")
		]
		public PDFVerifyValidationPolicies ValidationPolicy {
			// Stored in obj as an int. The default set in the constructor is the stored form of
			// vpFull.
			get {
				try  {
					return (PDFVerifyValidationPolicies) obj.GetIvLength();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetIvLength((int) value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		/// The time point at which the signature should be validated.
		/// </summary>
	#pragma warning disable 1591
		[
		Browsable(true),
		Category("PDFVerify"),
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Description("The time point at which the signature should be validated.")
		]
		public string ValidationTime {
			get {
				try  {
					return obj.GetMessage();
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
			set {
				try  {
					obj.SetMessage(value);
				}
				catch (PdfException __e) {
					throw new SecurePDFException(__e, "PDFVerify"); }
			}
		}
		
		/// <summary>
		 /// Closes the document.
		 /// </summary>
		 /// <remarks>
		/// Closes the document.
		/// 
		/// This method will erase all input and output data without making the document available for inspection.
		/// </remarks>
		public System.Threading.Tasks.Task Close()
		{
			return Close(System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		 /// Closes the document.
		 /// </summary>
		 /// <remarks>
		/// Closes the document.
		/// 
		/// This method will erase all input and output data without making the document available for inspection.
		/// </remarks>
		public async System.Threading.Tasks.Task Close(System.Threading.CancellationToken cancellationToken)
		{
			// Every async operation below follows the same order. It checks the license first,
			// then takes its guard, then places the token on the shared obj, and finally clears
			// the token and releases the guard.
			RTKCheck();
			// After disposal the guard is neither awaited nor released, because a disposed
			// SemaphoreSlim would throw ObjectDisposedException.
			if (!disposed)
				await CloseGuard.WaitAsync(cancellationToken);
			try  {
				// The token lives on the shared obj rather than being passed as a parameter, so an
				// operation running under another guard at the same moment can see or overwrite
				// it.
				obj.SetCancellationToken(cancellationToken);
				await obj.HandshakeAsync();
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				// The token is reset before the guard is released, so the next caller never
				// inherits a stale token.
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					CloseGuard.Release();
			}
		}
				
		/// <summary>
		/// Sets or retrieves a configuration setting.
		/// </summary>
		/// <param name="configurationString">A semicolon-separated list of keywords and their values.</param>	
		/// <remarks>
		/// Sets or retrieves a configuration setting.
		/// 
		/// This method is used to set or retrieve configuration settings for this component.  It can be called at any time, and settings will take effect immediately. The configurationString parameter is a string consisting of one or more configuration keywords, each in the format "Keyword=Value" and separated by a semicolon (";").
		/// 
		/// Most configuration keywords are implemented in special-case get and set methods and are not accessible using this method.  See the list of special-case <link doc_secpdf_attributes_pdfverify.html, configuration settings>.
		/// </remarks>
		public System.Threading.Tasks.Task<string> Config(string configurationString)
		{
			return Config(configurationString, System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Sets or retrieves a configuration setting.
		/// </summary>
		/// <param name="configurationString">A semicolon-separated list of keywords and their values.</param>	
		/// <remarks>
		/// Sets or retrieves a configuration setting.
		/// 
		/// This method is used to set or retrieve configuration settings for this component.  It can be called at any time, and settings will take effect immediately. The configurationString parameter is a string consisting of one or more configuration keywords, each in the format "Keyword=Value" and separated by a semicolon (";").
		/// 
		/// Most configuration keywords are implemented in special-case get and set methods and are not accessible using this method.  See the list of special-case <link doc_secpdf_attributes_pdfverify.html, configuration settings>.
		/// </remarks>
		public async System.Threading.Tasks.Task<string> Config(string configurationString, System.Threading.CancellationToken cancellationToken)
		{
			// These keywords are answered here, before the license check and without touching obj,
			// so they work even when RTKCheck would throw.
			if (configurationString == "NodeID")
				return NodeIdProvider.GetNodeId();
			if (configurationString == "BuildInfo")
				return "24.0.9350";
			if (configurationString == "MajorVersion")
				return "24";
			if (configurationString == "LicenseInfo") {
				return LicenseHelper.GetLicenseInfo(12, typeof(PDFVerify), rtk, ""); }
	// Setting UseFIPSCompliantAPI needs an extra license check. Only a string containing '='
	// counts as a set, so a plain read of the keyword skips the check.
	if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0)
				LicenseHelper.CheckFipsLicense(rtk);
			RTKCheck();
			if (!disposed)
				await ConfigGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				return await obj.ProcessConfigNameAsync(configurationString);
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					ConfigGuard.Release();
			}
		}
				
		/// <summary>
		/// Detects whether the document is encrypted with a password.
		/// </summary>
		/// <remarks>
		/// Detects whether the document is encrypted with a password.
		/// 
		/// This method checks if the document is encrypted with a password. Certificate encryption is not supported at the moment.
		/// </remarks>
		public System.Threading.Tasks.Task<bool> Encrypted()
		{
			return Encrypted(System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Detects whether the document is encrypted with a password.
		/// </summary>
		/// <remarks>
		/// Detects whether the document is encrypted with a password.
		/// 
		/// This method checks if the document is encrypted with a password. Certificate encryption is not supported at the moment.
		/// </remarks>
		public async System.Threading.Tasks.Task<bool> Encrypted(System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await EncryptedGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				return await obj.ValidateAsync();
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					EncryptedGuard.Release();
			}
		}
				
		/// <summary>
		/// Obtains the value of the specified property on the specified page.
		/// </summary>
		/// <param name="pageIndex">Zero-based page index.</param>
		/// <param name="pageProperty">Name of the property.</param>	
		/// <remarks>
		/// Obtains the value of the specified property on the specified page.
		/// 
		/// This method checks the page type and orientation. The following PageProperty values are supported for 
		/// this method:
		/// 
		/// ID | Description
		/// ---|---
		/// Type | The page type.
		/// Orientation | The page orientation (portrait or landscape).
		/// 
		/// 
		/// </remarks>
		public System.Threading.Tasks.Task<string> GetPageProperty(int pageIndex, string pageProperty)
		{
			return GetPageProperty(pageIndex, pageProperty, System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Obtains the value of the specified property on the specified page.
		/// </summary>
		/// <param name="pageIndex">Zero-based page index.</param>
		/// <param name="pageProperty">Name of the property.</param>	
		/// <remarks>
		/// Obtains the value of the specified property on the specified page.
		/// 
		/// This method checks the page type and orientation. The following PageProperty values are supported for 
		/// this method:
		/// 
		/// ID | Description
		/// ---|---
		/// Type | The page type.
		/// Orientation | The page orientation (portrait or landscape).
		/// 
		/// 
		/// </remarks>
		public async System.Threading.Tasks.Task<string> GetPageProperty(int pageIndex, string pageProperty, System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await GetPagePropertyGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				// pageIndex is zero-based. Unsupported property names are handled inside obj.
				return await obj.EncryptAsync(pageIndex, pageProperty);
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					GetPagePropertyGuard.Release();
			}
		}
				
		/// <summary>
		/// Isolates the signed version of the document for verification.
		/// </summary>
		/// <param name="signatureIndex">A zero-based index of the signature to isolate.</param>	
		/// <remarks>
		/// Isolates the signed version of the document for verification.
		/// 
		/// This method can be used to get the version of the document that was signed by any of its  signatures. For example, 
		/// GetSignedVersion(0) gets the version that was signed by the first signature, etc. It is important to note that 
		/// this method is not useful on singly-signed files as the output will be the exact same as on input. Additionally, 
		/// GetSignedVersion can be used to get previous versions of documents that have been signed multiple times by decrypting 
		/// the document again with each signature's certificate.
		/// 
		/// For example:
		/// 
		///    pdfVerify.GetSignedVersion(0);
		/// 
		///    pdfVerify.Password = "second-signature-password";
		///    pdfVerify.Verify();
		/// 
		/// </remarks>
		public System.Threading.Tasks.Task GetSignedVersion(int signatureIndex)
		{
			return GetSignedVersion(signatureIndex, System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Isolates the signed version of the document for verification.
		/// </summary>
		/// <param name="signatureIndex">A zero-based index of the signature to isolate.</param>	
		/// <remarks>
		/// Isolates the signed version of the document for verification.
		/// 
		/// This method can be used to get the version of the document that was signed by any of its  signatures. For example, 
		/// GetSignedVersion(0) gets the version that was signed by the first signature, etc. It is important to note that 
		/// this method is not useful on singly-signed files as the output will be the exact same as on input. Additionally, 
		/// GetSignedVersion can be used to get previous versions of documents that have been signed multiple times by decrypting 
		/// the document again with each signature's certificate.
		/// 
		/// For example:
		/// 
		///    pdfVerify.GetSignedVersion(0);
		/// 
		///    pdfVerify.Password = "second-signature-password";
		///    pdfVerify.Verify();
		/// 
		/// </remarks>
		public async System.Threading.Tasks.Task GetSignedVersion(int signatureIndex, System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await GetSignedVersionGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				// signatureIndex is zero-based. The isolated revision replaces the current
				// document state in obj.
				await obj.WriteChunkAsync(signatureIndex);
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					GetSignedVersionGuard.Release();
			}
		}
				
		/// <summary>
		/// Interrupt the current method.
		/// </summary>
		/// <remarks>
		/// Interrupt the current method.
		/// 
		/// This method will interrupt the component in the event that it is in blocking mode, or in the event that an asynchronous call has 
		/// been made and should be interrupted.
		/// 
		/// </remarks>
		public System.Threading.Tasks.Task Interrupt()
		{
			return Interrupt(System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Interrupt the current method.
		/// </summary>
		/// <remarks>
		/// Interrupt the current method.
		/// 
		/// This method will interrupt the component in the event that it is in blocking mode, or in the event that an asynchronous call has 
		/// been made and should be interrupted.
		/// 
		/// </remarks>
		public async System.Threading.Tasks.Task Interrupt(System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await InterruptGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				// This call takes its own guard, so it can run while another operation holds a
				// different guard.
				await obj.InterruptAsync();
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					InterruptGuard.Release();
			}
		}
				
		/// <summary>
		/// Opens the document.
		/// </summary>
		/// <remarks>
		/// Opens the document.
		/// 
		/// This method makes the document available in PDF format.
		/// </remarks>
		public System.Threading.Tasks.Task Open()
		{
			return Open(System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Opens the document.
		/// </summary>
		/// <remarks>
		/// Opens the document.
		/// 
		/// This method makes the document available in PDF format.
		/// </remarks>
		public async System.Threading.Tasks.Task Open(System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await OpenGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				await obj.OpenAsync();
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					OpenGuard.Release();
			}
		}
				
		/// <summary>
		/// Resets the component.
		/// </summary>
		/// <remarks>
		/// Resets the component.
		/// 
		/// This method resets all of the component's properties to their default values.
		/// </remarks>
		public System.Threading.Tasks.Task Reset()
		{
			return Reset(System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Resets the component.
		/// </summary>
		/// <remarks>
		/// Resets the component.
		/// 
		/// This method resets all of the component's properties to their default values.
		/// </remarks>
		public async System.Threading.Tasks.Task Reset(System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await ResetGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				await obj.RunAsync2();
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					ResetGuard.Release();
			}
		}
				
		/// <summary>
		/// Saves an attachment to a local file.
		/// </summary>
		/// <param name="index">The zero-based index of the attachment to save</param>
		/// <param name="fileName">Path to the file to save the attachment as.</param>	
		/// <remarks>
		/// Saves an attachment to a local file.
		/// 
		/// This method saves the attachment specified by index to the given file fileName.
		/// </remarks>
		public System.Threading.Tasks.Task SaveAttachment(int index, string fileName)
		{
			return SaveAttachment(index, fileName, System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Saves an attachment to a local file.
		/// </summary>
		/// <param name="index">The zero-based index of the attachment to save</param>
		/// <param name="fileName">Path to the file to save the attachment as.</param>	
		/// <remarks>
		/// Saves an attachment to a local file.
		/// 
		/// This method saves the attachment specified by index to the given file fileName.
		/// </remarks>
		public async System.Threading.Tasks.Task SaveAttachment(int index, string fileName, System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await SaveAttachmentGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				await obj.StoreAsync(index, fileName);
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					SaveAttachmentGuard.Release();
			}
		}
				
		/// <summary>
		/// Specifies the input stream to process.
		/// </summary>
		/// <param name="inputStream">The stream to read from.</param>	
		/// <remarks>
		/// Specifies the input stream to process.
		/// 
		/// This method can be used to specify a stream to read from. If set, processing will commence until 
		/// he end of the stream is reached. SetInputStream can be called before or after other configuration methods and/or exceptions 
		/// will be raised as appropriate if the stream does not exist or is not readable.
		/// </remarks>
		public System.Threading.Tasks.Task SetInputStream(Stream inputStream)
		{
			return SetInputStream(inputStream, System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Specifies the input stream to process.
		/// </summary>
		/// <param name="inputStream">The stream to read from.</param>	
		/// <remarks>
		/// Specifies the input stream to process.
		/// 
		/// This method can be used to specify a stream to read from. If set, processing will commence until 
		/// he end of the stream is reached. SetInputStream can be called before or after other configuration methods and/or exceptions 
		/// will be raised as appropriate if the stream does not exist or is not readable.
		/// </remarks>
		public async System.Threading.Tasks.Task SetInputStream(Stream inputStream, System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await SetInputStreamGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				// The stream is wrapped and handed to obj, which reads from it during later
				// processing. The caller must keep it open until then.
				await obj.ApplyKeyAsync(ByteStream.FromStream(inputStream));
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					SetInputStreamGuard.Release();
			}
		}
				
		/// <summary>
		/// Specifies an output destination stream.
		/// </summary>
		/// <param name="outputStream">An output stream to write to.</param>	
		/// <remarks>
		/// Specifies an output destination stream.
		/// 
		/// This method can be used to specify a stream to write to. If set, the output stream will be writting to as the method proceeds.  SetOutputStream can be called before or after other configuration methods.
		/// </remarks>
		public System.Threading.Tasks.Task SetOutputStream(Stream outputStream)
		{
			return SetOutputStream(outputStream, System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Specifies an output destination stream.
		/// </summary>
		/// <param name="outputStream">An output stream to write to.</param>	
		/// <remarks>
		/// Specifies an output destination stream.
		/// 
		/// This method can be used to specify a stream to write to. If set, the output stream will be writting to as the method proceeds.  SetOutputStream can be called before or after other configuration methods.
		/// </remarks>
		public async System.Threading.Tasks.Task SetOutputStream(Stream outputStream, System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await SetOutputStreamGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				// As with the input stream, obj writes to this stream during later operations, so
				// it must stay open and writable until they finish.
				await obj.LoadKeyAsync(ByteStream.FromStream(outputStream));
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					SetOutputStreamGuard.Release();
			}
		}
				
		/// <summary>
		/// Detects whether the document is signed.
		/// </summary>
		/// <remarks>
		/// Detects whether the document is signed.
		/// 
		/// This method checks to see if the input document is signed.
		/// </remarks>
		public System.Threading.Tasks.Task<bool> Signed()
		{
			return Signed(System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Detects whether the document is signed.
		/// </summary>
		/// <remarks>
		/// Detects whether the document is signed.
		/// 
		/// This method checks to see if the input document is signed.
		/// </remarks>
		public async System.Threading.Tasks.Task<bool> Signed(System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await SignedGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				return await obj.VerifyAsync();
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					SignedGuard.Release();
			}
		}
				
		/// <summary>
		/// Removes a signature placeholder or a digital signature from the page.
		/// </summary>
		/// <param name="signatureIndex">The zero-based index of the signature field to remove.</param>
		/// <param name="unsignKind">The kind of removal to be done.</param>	
		/// <remarks>
		/// Removes a signature placeholder or a digital signature from the page.
		/// 
		/// This method is used to unsign a document. The `SignatureIndex` refers to the signature that should be removed.  `UnsignKind` specifies the kind of removal to be done:
		/// 
		/// Constant | Value | Description
		/// ---|---|---
		/// uaRemovePlaceholders | 0 | Remove empty signature placeholders.
		/// uaClearField | 1 | Clear the signature field (remove the digital signature and revert back to an empty placeholder).
		/// uaRemoveField | 2 | Remove the signature field (erase the signature).
		/// 
		/// </remarks>
		public System.Threading.Tasks.Task Unsign(int signatureIndex, int unsignKind)
		{
			return Unsign(signatureIndex, unsignKind, System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Removes a signature placeholder or a digital signature from the page.
		/// </summary>
		/// <param name="signatureIndex">The zero-based index of the signature field to remove.</param>
		/// <param name="unsignKind">The kind of removal to be done.</param>	
		/// <remarks>
		/// Removes a signature placeholder or a digital signature from the page.
		/// 
		/// This method is used to unsign a document. The `SignatureIndex` refers to the signature that should be removed.  `UnsignKind` specifies the kind of removal to be done:
		/// 
		/// Constant | Value | Description
		/// ---|---|---
		/// uaRemovePlaceholders | 0 | Remove empty signature placeholders.
		/// uaClearField | 1 | Clear the signature field (remove the digital signature and revert back to an empty placeholder).
		/// uaRemoveField | 2 | Remove the signature field (erase the signature).
		/// 
		/// </remarks>
		public async System.Threading.Tasks.Task Unsign(int signatureIndex, int unsignKind, System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await UnsignGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				// unsignKind takes the values 0, 1 or 2 listed in the remarks. Checking its range
				// is left to obj.
				await obj.CopyRangeAsync(signatureIndex, unsignKind);
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					UnsignGuard.Release();
			}
		}
				
		/// <summary>
		/// Performs document verification.
		/// </summary>
		/// <remarks>
		/// Performs document verification.
		/// 
		/// This method verifies the digital signatures in the document. It can 
		/// also print important information about the certificate chain if Validation 
		/// and Revocation Refresh (VRC) information is present in the document.
		/// </remarks>
		public System.Threading.Tasks.Task Verify()
		{
			return Verify(System.Threading.CancellationToken.None);
		}
		
		/// <summary>
		/// Performs document verification.
		/// </summary>
		/// <remarks>
		/// Performs document verification.
		/// 
		/// This method verifies the digital signatures in the document. It can 
		/// also print important information about the certificate chain if Validation 
		/// and Revocation Refresh (VRC) information is present in the document.
		/// </remarks>
		public async System.Threading.Tasks.Task Verify(System.Threading.CancellationToken cancellationToken)
		{
			RTKCheck();
			if (!disposed)
				await VerifyGuard.WaitAsync(cancellationToken);
			try  {
				obj.SetCancellationToken(cancellationToken);
				await obj.RenewAsync();
				return;
			}
			catch (PdfException __e) {
				CheckCancelException(__e);
				throw new SecurePDFException(__e, "PDFVerify"); }
			finally {
				obj.SetCancellationToken(System.Threading.CancellationToken.None);
				if (!disposed)
					VerifyGuard.Release();
			}
		}
	}
	

}
