/*
 * Wraps a PDF signing engine, held in the forwarder field obj, as a designer-friendly Component
 * with async methods, events and typed properties. Each property getter and setter calls one
 * forwarder accessor and turns a PdfException into SecurePDFException, and the constructor seeds
 * those accessors with the same defaults the DefaultValue attributes declare. The forwarder calls
 * back into the public Fire methods. These build event args, run handlers directly or through
 * InvokeThrough, and copy handler changes back through single-element arrays. Each async method
 * checks the runtime key, takes its own one-slot semaphore, and pins the caller's cancellation
 * token on the forwarder only for that call. Dispose releases the license, the forwarder and the
 * semaphores, after which methods stop using the semaphores.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace nsoftware.@async.SecurePDF {

	/// <summary>PDF digital signer.</summary>
	[DefaultEvent("OnSSLStatus")]
	[LicenseProvider(typeof(PDFSignExtraValues))]
	public class PDFSign : Component, PdfSigning.IPdfSignCore, PdfSigning.ISslEvents {
		/// <summary>
		/// Forwarder that does the document work and calls back into the Fire methods. It is
		/// created once in the constructor and shared by every property and method, so input,
		/// output and signing settings live on it rather than in fields of this class.
		/// </summary>
		PdfSigning.SecurePdfEventForwarder obj;
		/// <summary>
		/// Lock object created before the forwarder and handed to it. InvokeEvent holds it for the
		/// whole time it waits on a marshalled handler, so marshalled event calls run one at a
		/// time.
		/// </summary>
		object syncObj;
		/// <summary>
		/// Set once by Dispose. From then on every async method skips both taking and releasing its
		/// semaphore, because those semaphores have been disposed and would throw
		/// ObjectDisposedException.
		/// </summary>
		bool disposed;
		/// <summary>
		/// Runtime key. It comes from the constructor argument or the RuntimeLicense setter, or is
		/// filled lazily by the RuntimeLicense getter. It is also passed to the license-info and
		/// FIPS calls in Config.
		/// </summary>
		string rtk;
		/// <summary>
		/// True once RTKCheck has validated the key, or once the constructor has found the Mono
		/// runtime. While it is false, every method call tries validation again.
		/// </summary>
		bool rtk_pass;
		#region License
		/// <summary>
		/// Static key passed to LicenseManager.LockContext and UnlockContext. The constructor must
		/// unlock with the same object it locked with.
		/// </summary>
		static readonly object licenseManagerLock = new object();
		/// <summary>
		/// License returned by LicenseManager.Validate in the constructor's final branch. MyDispose
		/// disposes it and sets it to null, so a second Dispose skips it.
		/// </summary>
		License lob;
		/// <summary>
		/// The getter returns a fixed build string. The setter is empty, so a designer can assign
		/// the property without error while nothing is stored.
		/// </summary>
		[ParenthesizePropertyName(true)]
		[Editor("nsoftware.async.SecurePDF.AboutPDFSignTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Description("Information about the component. Click to visit the product web page.")]
		[DefaultValue("Secure PDF 2024 - www.pdfvendor.example")]
		public string About {
			get { return @"Secure PDF 2024 [Build 9350]"; }
			// Assignments are accepted and discarded.
			set {}
		}
		#endregion
		
		/// <summary>
		/// Hidden from the property grid (Browsable false). It reads and writes the rtk field; the
		/// forwarder has no part in it.
		/// </summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("Runtime license key (derived automatically from the development license).")]
		[DefaultValue("")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense
		{
			get {
				// A cached non-empty key is returned as is. An empty string counts as absent, so
				// the helper is asked again.
				if (rtk != null && rtk.Length > 0) return rtk;

				// Any failure in the helper is swallowed and rtk keeps its earlier value, possibly
				// null. ret_code is passed by reference and not read afterwards.
				try {
					int ret_code = 0;
					rtk = PdfSigning.LicenseHelper.GetRuntimeKey(11, typeof(PDFSign), ref ret_code);
				}
				catch {}
				// Never returns null; a missing key reads as an empty string.
				return rtk ?? "";
			}
			// Null and empty values are ignored and the previous key is kept. The value "-" clears
			// the key: it passes the length test and is stored, then the second test sets rtk to
			// null, so the next get asks the helper again.
			set {
				if (value != null && value.Length > 0)
					rtk = value;
				if (value == "-")
					rtk = null;
			}
		}

		/// <summary>
		/// Validates rtk once per instance. rtk_pass is set only after ValidateRuntimeKey returns,
		/// so if that call throws the flag stays false and the next method call retries. Every
		/// async method calls this before touching its semaphore, so a license failure never leaves
		/// a slot taken.
		/// </summary>
		void RTKCheck() {
			if (!rtk_pass) {
				PdfSigning.LicenseHelper.ValidateRuntimeKey(11, typeof(PDFSign), rtk);
				rtk_pass = true;
			}
		}

		/// <summary>
		/// Releases the license and the forwarder. It runs on every Dispose call, before the
		/// disposed check. lob is cleared after disposal but obj is not, so a repeated Dispose
		/// calls obj.Dispose again. The try has an empty finally, so an exception from obj.Dispose
		/// propagates into Dispose's finally.
		/// </summary>
		void MyDispose() {
			if (lob != null) {
				lob.Dispose();
				lob = null;
			}
			
			if (obj != null)
				try {
					obj.Dispose();
				}
				finally {
				}
		}

		/// <summary>
		/// The semaphores are disposed only on the first call, behind the disposed flag.
		/// base.Dispose sits in the finally so Component's own cleanup runs even when the forwarder
		/// or a semaphore throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
				if (!disposed) {
					// The flag is set before the semaphores are disposed. A method that took its
					// slot before disposal and finishes afterwards sees the flag in its finally
					// and skips Release on the disposed semaphore.
					disposed = true;
					
					AddAttachmentGuard.Dispose();
					AddTimestampGuard.Dispose();
					CloseGuard.Dispose();
					ConfigGuard.Dispose();
					EncryptedGuard.Dispose();
					GetPagePropertyGuard.Dispose();
					GetWidgetPropertyGuard.Dispose();
					InterruptGuard.Dispose();
					OpenGuard.Dispose();
					RemoveAttachmentGuard.Dispose();
					ResetGuard.Dispose();
					SaveAttachmentGuard.Dispose();
					SetInputStreamGuard.Dispose();
					SetOutputStreamGuard.Dispose();
					SetWidgetPropertyGuard.Dispose();
					SignGuard.Dispose();
					SignedGuard.Dispose();
					UpdateGuard.Dispose();
				}
			}
			finally {
				base.Dispose(disposing);
			}
		}

		#region Constructor

		/// <summary>
		/// Static slot that GetHttpContext returns when it is non-null.
		/// </summary>
		static object httpCtx = null;

		/// <summary>
		/// Returns httpCtx when it is set, otherwise GetHttpContextBase's result, and null if
		/// either throws. The constructor takes a non-null result, together with runtime usage
		/// mode, as the cue for its temporary-license-context branch.
		/// </summary>
		static object GetHttpContext() {
			try {
				return httpCtx ?? GetHttpContextBase();
			}
			catch {
				return null;
			}
		}

		/// <summary>
		/// Returns null. Without httpCtx, GetHttpContext therefore yields null and the constructor
		/// goes on to its plain LicenseManager.Validate branch.
		/// </summary>
		static object GetHttpContextBase() {
			return null;
		}

		/// <summary>
		/// Walks e and its InnerException chain and rethrows the first TaskCanceledException it
		/// finds. A cancelled operation therefore reaches the caller as cancellation instead of
		/// being wrapped in SecurePDFException. When the chain holds none, it returns normally and
		/// the caller wraps e.
		/// </summary>
		void CheckCancelException(Exception e) {
			for (; e != null; e = e.InnerException) {
				if (e is System.Threading.Tasks.TaskCanceledException) {
					throw e;
				}
			}
		}

		///<summary>Creates a new instance of PDFSign.</summary>
		public PDFSign() : this((IContainer)null, null) { }

		/// <summary>
		/// Passes the key to the main constructor, which on non-Mono runtimes validates it at once
		/// through RTKCheck instead of going through LicenseManager.
		/// </summary>
		public PDFSign(string rtk) : this((IContainer)null, rtk) { }

		///<summary>Creates a new instance of PDFSign.</summary>
		public PDFSign(System.ComponentModel.IContainer container) : this(container, null) { }

		/// <summary>
		/// One semaphore per async method, eighteen in all, each with a single slot. Two
		/// overlapping calls to the same method run one after the other, but calls to different
		/// methods are not serialized against each other. Field initializers run before the
		/// constructor body, so all of them exist before any method can be called.
		/// </summary>
		System.Threading.SemaphoreSlim AddAttachmentGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim AddTimestampGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim CloseGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim ConfigGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim EncryptedGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim GetPagePropertyGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim GetWidgetPropertyGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim InterruptGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim OpenGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim RemoveAttachmentGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim ResetGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim SaveAttachmentGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim SetInputStreamGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim SetOutputStreamGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim SetWidgetPropertyGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim SignGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim SignedGuard = new System.Threading.SemaphoreSlim(1, 1);
		System.Threading.SemaphoreSlim UpdateGuard = new System.Threading.SemaphoreSlim(1, 1);

		///<summary>Creates a new instance of PDFSign.</summary>
		public PDFSign(System.ComponentModel.IContainer container, string rtk) {
			// Registers with the container first. The container then owns this component and
			// disposes it along with itself.
			if (container != null)
				container.Add(this);
			
			// syncObj must exist before the forwarder, which receives it. The setters that follow
			// give the forwarder the values named in the properties' DefaultValue attributes, for
			// example SignatureField -1, SignatureHashAlgorithm SHA256, and widget width and
			// height 70. Keep both in step when changing a default, since designers compare
			// against DefaultValue. A PdfException anywhere in this block is swallowed and the
			// remaining setters are skipped.
			try {
				syncObj = new object();
				
				obj = new PdfSigning.SecurePdfEventForwarder(this, syncObj);
				obj.SetCharsetName("SecurePDF");
				obj.SetEncodingName("9350");
				obj.SetName("");
				obj.SetLocked(false);
				obj.SetIv("");
				obj.SetEnabled(false);
				obj.SetPath("");
				// Enum defaults are stored as their int values. The matching properties cast back
				// to the enum type on read.
				obj.SetKeyLength((int)PDFSignRevocationChecks.rcAnyOCSPOrCRL);
				obj.SetAnchor("");
				obj.SetDisplayName("");
				obj.SetVersion((int)-1);
				obj.SetDefaultName("SHA256");
				obj.SetNonceLength((int)PDFSignSignatureProfiles.pfNone);
				obj.SetBinding("");
				obj.SetTagLength((int)PDFSignSignatureTypes.stLegacy);
				obj.SetCounter("70");
				obj.SetPepper("0");
				obj.SetSecret("0");
				obj.SetReference("");
				obj.SetSeed("70");
				obj.SetLabel("");
				obj.SetSubject("%EUTL%");
				obj.SetRounds((int)PDFSignTrustSources.tsLocalAndTrustedLists);
				obj.SetLevel((int)0);
				obj.SetIvLength((int)PDFSignValidationPolicies.vpFull);
				obj.SetMessage("");
			} catch (PdfSigning.PdfException) {}

			// Exactly one licensing path runs. On Mono the check is simply marked passed. An
			// explicit key is validated at once. With an HTTP context at runtime, LicenseManager
			// validates under a temporary RuntimeLicenseContext. Otherwise LicenseManager.Validate
			// runs in the current context and its License is kept in lob for disposal.
			if (PdfSigning.SecurityProviderBase.IsMonoRuntime()) {
				rtk_pass = true;
			}
			else if (rtk != null) {
				this.rtk = rtk;
				RTKCheck();
			}
			else if (GetHttpContext() != null && (LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)) {
				// Locks on the LicenseManager type while it swaps CurrentContext, so the temporary
				// context serves only this Validate call. Validation errors are swallowed. The
				// finally unlocks before restoring the old context, because LicenseManager refuses
				// to change CurrentContext while the context is locked.
				lock (typeof(LicenseManager)) {
					LicenseContext oldContext = LicenseManager.CurrentContext;
					try {
						LicenseManager.CurrentContext = new PdfSigning.RuntimeLicenseContext();
						LicenseManager.LockContext(licenseManagerLock);
						LicenseManager.Validate(typeof(PDFSign), this);
					}   
					catch(Exception) {
					}  
					finally {
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = oldContext;
					}
				} 
			}
			else {
				// Obtain if the component can be used.
				lob = LicenseManager.Validate(typeof(PDFSign), this);
			}
		}
		#endregion

		#region Events

		/// <summary>Fired when the component encounters a chain certificate.</summary>
		[Description("Fired when the component encounters a chain certificate.")]
		public event EventHandler<PDFSignChainCertEventArgs> OnChainCert;
		/// <summary>
		/// Called by the forwarder for each chain certificate. validationResult and
		/// validationDetails are single-element arrays used as in/out values: element 0 seeds the
		/// args, and the handler's values are written back after it runs, even when it threw. With
		/// no handler attached nothing happens and the arrays are left untouched.
		/// </summary>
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
					// A handler is marshalled only when InvokeThrough is set and differs from the
					// current context. Posting to the current context and then blocking for the
					// result would wait on itself, so that case calls the handler directly, as
					// does the null case.
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnChainCert, e);
					} else {
						OnChainCert(this, e); //use old method
					}
				} catch (Exception ex) {
					// A handler exception gets code -1. It is raised through OnError and stored on
					// the forwarder with SetError instead of propagating into the forwarder's
					// call.
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the ChainCert event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

				validationResult[0] = e._ValidationResult;
				validationDetails[0] = e._ValidationDetails;
			}
		}
		
		/// <summary>Fired when the document has been loaded into memory.</summary>
		[Description("Fired when the document has been loaded into memory.")]
		public event EventHandler<PDFSignDocumentInfoEventArgs> OnDocumentInfo;
		/// <summary>
		/// Page and signature counts flow one way into the args; nothing is copied back to the
		/// forwarder.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDocumentInfo(int pageCount, int signatureCount) {
			if (OnDocumentInfo != null) {
				PDFSignDocumentInfoEventArgs e = new PDFSignDocumentInfoEventArgs();
				e.Charset = obj.GetCharset();
				
				e._PageCount = pageCount;
				e._SignatureCount = signatureCount;
				
				try {
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnDocumentInfo, e);
					} else {
						OnDocumentInfo(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the DocumentInfo event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

			}
		}
		
		/// <summary>Fired when information is available about errors during data delivery.</summary>
		[Description("Fired when information is available about errors during data delivery.")]
		public event EventHandler<PDFSignErrorEventArgs> OnError;
		/// <summary>
		/// Unlike the other Fire methods, a handler exception here is only stored with SetError. It
		/// is not passed to ReportEventError, which would call OnError, the handler that just
		/// failed, a second time.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description) {
			if (OnError != null) {
				PDFSignErrorEventArgs e = new PDFSignErrorEventArgs();
				e.Charset = obj.GetCharset();
				
				e._ErrorCode = errorCode;
				e._Description = description;
				
				try {
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnError, e);
					} else {
						OnError(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					obj.SetError(err);
				}

			}
		}
		
		/// <summary>Fired once for each log message.</summary>
		[Description("Fired once for each log message.")]
		public event EventHandler<PDFSignLogEventArgs> OnLog;
		/// <summary>
		/// Carries level, message and type one way to the handler; handler exceptions follow the
		/// common wrap-report-store path.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			if (OnLog != null) {
				PDFSignLogEventArgs e = new PDFSignLogEventArgs();
				e.Charset = obj.GetCharset();
				
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				
				try {
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnLog, e);
					} else {
						OnLog(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

			}
		}
		
		/// <summary>Fired when the component detects that the document is encrypted with a password.</summary>
		[Description("Fired when the component detects that the document is encrypted with a password.")]
		public event EventHandler<PDFSignPasswordEventArgs> OnPassword;
		/// <summary>
		/// cancel is a single-element in/out array. The handler starts from cancel[0], and its
		/// Cancel value is written back for the forwarder to read once the call returns.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FirePassword(bool available, bool[] cancel) {
			if (OnPassword != null) {
				PDFSignPasswordEventArgs e = new PDFSignPasswordEventArgs();
				e.Charset = obj.GetCharset();
				
				e._Available = available;
				e._Cancel = cancel[0];
				
				try {
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnPassword, e);
					} else {
						OnPassword(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the Password event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

				cancel[0] = e._Cancel;
			}
		}
		
		/// <summary>Fired for each recipient certificate of the encrypted document.</summary>
		[Description("Fired for each recipient certificate of the encrypted document.")]
		public event EventHandler<PDFSignRecipientInfoEventArgs> OnRecipientInfo;
		/// <summary>
		/// Raised per recipient certificate of an encrypted document. Like FirePassword, it returns
		/// the handler's Cancel through cancel[0], and with no handler the array keeps the
		/// forwarder's value.
		/// </summary>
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
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnRecipientInfo, e);
					} else {
						OnRecipientInfo(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

				cancel[0] = e._Cancel;
			}
		}
		
		/// <summary>Fired when the component finds a signature in the document.</summary>
		[Description("Fired when the component finds a signature in the document.")]
		public event EventHandler<PDFSignSignatureInfoEventArgs> OnSignatureInfo;
		/// <summary>
		/// Lets the handler decide, for each signature, whether to validate it and its chain. Both
		/// flags start from the forwarder's array values and are written back after the handler, so
		/// an untouched args object returns them unchanged.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSignatureInfo(int signatureIndex, bool[] validateSignature, bool[] validateChain) {
			if (OnSignatureInfo != null) {
				PDFSignSignatureInfoEventArgs e = new PDFSignSignatureInfoEventArgs();
				e.Charset = obj.GetCharset();
				
				e._SignatureIndex = signatureIndex;
				e._ValidateSignature = validateSignature[0];
				e._ValidateChain = validateChain[0];
				
				try {
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnSignatureInfo, e);
					} else {
						OnSignatureInfo(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the SignatureInfo event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

				validateSignature[0] = e._ValidateSignature;
				validateChain[0] = e._ValidateChain;
			}
		}
		
		/// <summary>Fired after a signature has been processed.</summary>
		[Description("Fired after a signature has been processed.")]
		public event EventHandler<PDFSignSignatureProcessedEventArgs> OnSignatureProcessed;
		/// <summary>
		/// Reports the results for one signature index. The three result codes flow one way, and
		/// nothing is returned to the forwarder.
		/// </summary>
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
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnSignatureProcessed, e);
					} else {
						OnSignatureProcessed(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the SignatureProcessed event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

			}
		}
		
		/// <summary>Fired after the server presents its certificate to the client.</summary>
		[Description("Fired after the server presents its certificate to the client.")]
		public event EventHandler<PDFSignSSLServerAuthenticationEventArgs> OnSSLServerAuthentication;
		/// <summary>
		/// The handler's Accept decision is returned through accept[0]. With no handler attached,
		/// accept[0] keeps whatever the forwarder put there.
		/// </summary>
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
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnSSLServerAuthentication, e);
					} else {
						OnSSLServerAuthentication(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the SSLServerAuthentication event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

				accept[0] = e._Accept;
			}
		}
		
		/// <summary>Fired when secure connection progress messages are available.</summary>
		[Description("Fired when secure connection progress messages are available.")]
		public event EventHandler<PDFSignSSLStatusEventArgs> OnSSLStatus;
		/// <summary>
		/// Passes one status message to the handler. Handler failures are reported and stored like
		/// those of the other events.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSLStatus(string message) {
			if (OnSSLStatus != null) {
				PDFSignSSLStatusEventArgs e = new PDFSignSSLStatusEventArgs();
				e.Charset = obj.GetCharset();
				
				e._Message = message;
				
				try {
					if ((invoker != null) && (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnSSLStatus, e);
					} else {
						OnSSLStatus(this, e); //use old method
					}
				} catch (Exception ex) {
					PdfSigning.PdfException err = new PdfSigning.PdfException(ex, -1, "An unhandled error occurred in the SSLStatus event handler: " + ex.Message);
					ReportEventError(err);
					obj.SetError(err);
				}

			}
		}
		
		/// <summary>
		/// Raises OnError synchronously on the calling thread, bypassing InvokeThrough, with code
		/// and description taken from the wrapped exception. Charset is not set on these args. An
		/// exception from this OnError call is not caught, so it escapes the calling Fire method's
		/// catch block before obj.SetError runs.
		/// </summary>
		void ReportEventError(PdfSigning.PdfException ce) {
			if (OnError != null) {
				PDFSignErrorEventArgs args = new PDFSignErrorEventArgs();
				args._ErrorCode = ce.GetCode();
				args._Description = ce.GetDescription();
				OnError(this, args);
			}
		}
		#endregion

		#region Invoke

		/// <summary>
		/// Null by default. Events then run on whichever thread the forwarder raises them from.
		/// </summary>
		SynchronizationContext invoker;
		/// <summary>
		/// Takes a SynchronizationContext, such as the one captured on a UI thread. Event handlers
		/// are posted to it unless the caller is already running in that context.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)]
		[Browsable(true)]
		public SynchronizationContext InvokeThrough {
			get { return invoker; }
			set { invoker = value; }
		}

		/// <summary>
		/// Posts the handler to invoker and blocks until it has run, so the calling Fire method can
		/// read back changes made to the args. The finished flag is captured by the posted lambda
		/// and set in finally, so the wait also ends when the handler throws. That exception is
		/// raised inside the posted callback and is not rethrown here, so the Fire method's catch
		/// never sees it.
		/// </summary>
		void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {	
			lock (syncObj) {
				bool finished = false;
				invoker.Post(state => {
					try {
						onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs });
					} finally {
						finished = true;
					}
				}, null);
				
				while (!finished) PdfSigning.CoreUtilities.DelayAsync(syncObj, 10);
			}
		}
		#endregion

		#region Properties


		/// <summary>Gets or sets an object that can be used to synchronize access to this component.</summary>
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot {
			// Stored on the forwarder. It is separate from syncObj, the lock InvokeEvent uses.
			get { return obj.GetSyncRoot(); }
			set { obj.SetSyncRoot(value); }
		}

		///<summary>A collection of all attached files found in the document.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A collection of all attached files found in the document.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(false)]
		public PDFAttachmentList Attachments  {
			get {
				try {
					// Each read builds a new list wrapper over the forwarder's collection. The
					// second argument is false here and for the other certificate lists, and true
					// for DocumentCerts and Signatures.
					return new PDFAttachmentList(obj.GetExtensions(), false);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The certificates that must be rejected as trust anchors.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The certificates that must be rejected as trust anchors.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(false)]
		public CertificateList BlockedCerts  {
			get {
				try {
					// Each read returns a new wrapper over the forwarder's blocked-certificate
					// collection.
					return new CertificateList(obj.GetTargetBuffers(), false);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The decryption certificate.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The decryption certificate.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Editor("nsoftware.async.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate DecryptionCert  {
			// Null maps to null in both directions. Otherwise the getter wraps the forwarder's
			// Certificate2 in a new Certificate on every read, and the setter passes the unwrapped
			// value.
			get {
				try {
					PdfSigning.Certificate2 retVal__ = obj.GetDataBuffer();
					return (retVal__ == null) ? null : new Certificate(retVal__);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetDataBuffer((value != null) ? value.Unwrap() : null);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		/// <summary>
		/// Designer serialization hook, found by name. The certificate is written to designer code
		/// only when set. Reading DecryptionCert here can throw SecurePDFException like any getter.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeDecryptionCert() {
			return DecryptionCert != null;
		}

		///<summary>A collection of certificates read from the document during processing.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A collection of certificates read from the document during processing.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(false)]
		public CertificateList DocumentCerts  {
			get {
				try {
					// Each read builds a new wrapper over the certificates the forwarder collected
					// while processing.
					return new CertificateList(obj.GetSourceBuffers(), true);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>A set of properties related to firewall access.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A set of properties related to firewall access.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public Firewall Firewall  {
			get {
				try {
					// Same null-preserving wrap and unwrap as the certificate properties, over the
					// forwarder's FirewallSettings.
					PdfSigning.FirewallSettings retVal__ = obj.GetProtocolOptions();
					return (retVal__ == null) ? null : new Firewall(retVal__);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetProtocolOptions((value != null) ? value.Unwrap() : null);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		/// <summary>
		/// Serializes Firewall only when the getter returns a non-null object.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall() {
			return this.Firewall != null;
		}

		///<summary>A byte array containing the PDF document to process.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A byte array containing the PDF document to process.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public byte[] InputData  {
			get {
				try {
					// Returns the forwarder's buffer as it stands.
					return obj.GetKey();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					// The setter clones the caller's array, so later changes to that array don't
					// alter the stored document. Null is passed through.
					obj.SetKey((value != null) ? (byte[])value.Clone() : null);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The PDF file to process.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The PDF file to process.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string InputFile  {
			get {
				try {
					// Starts as the empty string set in the constructor through SetName.
					return obj.GetName();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetName(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>A collection of additional certificates for chain validation.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A collection of additional certificates for chain validation.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(false)]
		public CertificateList KnownCerts  {
			get {
				try {
					// Each read builds a new wrapper over the extra certificates used for chain
					// validation.
					return new CertificateList(obj.GetSpareBuffers(), false);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>Whether the component is operating in offline mode.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("Whether the component is operating in offline mode.")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool OfflineMode  {
			get {
				try {
					// Starts as false, the value set in the constructor through SetLocked.
					return obj.GetLocked();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetLocked(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>A byte array containing the PDF document after processing.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A byte array containing the PDF document after processing.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[ReadOnly(true)]
		[Browsable(false)]
		public byte[] OutputData  {
			get {
				try {
					// Read-only here; no setter exists, so only the forwarder changes the buffer.
					return obj.GetNonce();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The path to a local file where the output will be written.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The path to a local file where the output will be written.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string OutputFile  {
			get {
				try {
					// Starts empty through the constructor's SetIv call.
					return obj.GetIv();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetIv(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>Whether or not the component should overwrite files.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("Whether or not the component should overwrite files.")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool Overwrite  {
			get {
				try {
					// Starts as false through the constructor's SetEnabled call.
					return obj.GetEnabled();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetEnabled(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The password to decrypt the document with.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The password to decrypt the document with.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string Password  {
			get {
				try {
					// Stored on the forwarder through SetPath; it starts empty.
					return obj.GetPath();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetPath(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>A set of properties related to proxy access.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A set of properties related to proxy access.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public Proxy Proxy  {
			get {
				try {
					// Same null-preserving wrap and unwrap pattern, over the forwarder's
					// ProxyCredential.
					PdfSigning.ProxyCredential retVal__ = obj.GetStatistics();
					return (retVal__ == null) ? null : new Proxy(retVal__);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetStatistics((value != null) ? value.Unwrap() : null);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		/// <summary>
		/// Serializes Proxy only when the getter returns a non-null object.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeProxy() {
			return this.Proxy != null;
		}

		///<summary>The kind(s) of revocation check to perform for all chain certificates.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The kind(s) of revocation check to perform for all chain certificates.")]
		[DefaultValue(PDFSignRevocationChecks.rcAnyOCSPOrCRL)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public PDFSignRevocationChecks RevocationCheck {
			get {
				try {
					// The int from the forwarder is cast without a range check, so an unknown
					// value comes back as an undefined enum member rather than an error.
					return (PDFSignRevocationChecks)(obj.GetKeyLength());
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetKeyLength((int)value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The human-readable name of the signer.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The human-readable name of the signer.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureAuthorName  {
			get {
				try {
					// Plain string passed to and from the forwarder; it starts empty.
					return obj.GetAnchor();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetAnchor(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The signature's creation time.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The signature's creation time.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureClaimedSigningTime  {
			get {
				try {
					// Kept as a string; no parsing or format check happens here.
					return obj.GetDisplayName();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetDisplayName(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The index of the empty signature field to sign.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The index of the empty signature field to sign.")]
		[DefaultValue(-1)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int SignatureField  {
			get {
				try {
					// -1 is both the constructor default and the DefaultValue; the value is not
					// range-checked here.
					return obj.GetVersion();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetVersion(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The hash algorithm to be used for signing.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The hash algorithm to be used for signing.")]
		[DefaultValue("SHA256")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureHashAlgorithm  {
			get {
				try {
					// Passed through as a string and not checked here; SHA256 is the default.
					return obj.GetDefaultName();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetDefaultName(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The PAdES profile to apply when creating the signature.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The PAdES profile to apply when creating the signature.")]
		[DefaultValue(PDFSignSignatureProfiles.pfNone)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public PDFSignSignatureProfiles SignatureProfile {
			get {
				try {
					// Cast to and from int like the other enum-backed properties, with no range
					// check.
					return (PDFSignSignatureProfiles)(obj.GetNonceLength());
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetNonceLength((int)value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The reason for signing.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The reason for signing.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureReason  {
			get {
				try {
					// Plain string; it starts empty.
					return obj.GetBinding();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetBinding(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>A collection of all the signatures and empty fields found in the document.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A collection of all the signatures and empty fields found in the document.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(false)]
		public PDFSignatureList Signatures  {
			get {
				try {
					// Each read builds a new wrapper over the forwarder's signature and
					// empty-field collection.
					return new PDFSignatureList(obj.GetChainLinks(), true);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The type of signature to create.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The type of signature to create.")]
		[DefaultValue(PDFSignSignatureTypes.stLegacy)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public PDFSignSignatureTypes SignatureType {
			get {
				try {
					// Enum stored as int on the forwarder. The cast back is unchecked, as with the
					// other enum properties.
					return (PDFSignSignatureTypes)(obj.GetTagLength());
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetTagLength((int)value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The height of the signature widget.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The height of the signature widget.")]
		[DefaultValue("70")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureWidgetHeight  {
			get {
				try {
					// The widget's size and offsets are strings passed through unparsed. The
					// defaults are "70" for height and width and "0" for both offsets.
					return obj.GetCounter();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetCounter(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The signature widget offset from the left-hand page border.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The signature widget offset from the left-hand page border.")]
		[DefaultValue("0")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureWidgetOffsetX  {
			get {
				try {
					// Horizontal offset, stored as text with a default of "0".
					return obj.GetPepper();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetPepper(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The signature widget offset from the bottom page border.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The signature widget offset from the bottom page border.")]
		[DefaultValue("0")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureWidgetOffsetY  {
			get {
				try {
					// Vertical offset, stored as text with a default of "0".
					return obj.GetSecret();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetSecret(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The pages to place the signature and its widget on.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The pages to place the signature and its widget on.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureWidgetPages  {
			get {
				try {
					// Page selection kept as a raw string; it starts empty.
					return obj.GetReference();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetReference(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The width of the signature widget.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The width of the signature widget.")]
		[DefaultValue("70")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SignatureWidgetWidth  {
			get {
				try {
					// Width, stored as text with a default of "70".
					return obj.GetSeed();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetSeed(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The certificate to be used for signing.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The certificate to be used for signing.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		[Editor("nsoftware.async.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate SigningCert  {
			get {
				try {
					// Same null-preserving wrap and unwrap as DecryptionCert, against a different
					// forwarder slot.
					PdfSigning.Certificate2 retVal__ = obj.GetInputBuffer();
					return (retVal__ == null) ? null : new Certificate(retVal__);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetInputBuffer((value != null) ? value.Unwrap() : null);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		/// <summary>
		/// Serializes SigningCert only when one is set.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSigningCert() {
			return SigningCert != null;
		}

		///<summary>The address of the timestamping server.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The address of the timestamping server.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string TimestampServer  {
			get {
				try {
					// Server address kept as a plain string; it starts empty.
					return obj.GetLabel();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetLabel(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>A collection of trusted certificates for chain validation.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A collection of trusted certificates for chain validation.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(false)]
		public CertificateList TrustedCerts  {
			get {
				try {
					// Each read builds a new wrapper over the forwarder's trusted-certificate
					// collection.
					return new CertificateList(obj.GetPendingBuffers(), false);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>A list of known Trusted Lists for chain validation.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("A list of known Trusted Lists for chain validation.")]
		[DefaultValue("%EUTL%")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string TrustedLists  {
			get {
				try {
					// Passed through unchanged; the constructor sets the same default that the
					// DefaultValue attribute names.
					return obj.GetSubject();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetSubject(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The trust sources to use during chain validation.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The trust sources to use during chain validation.")]
		[DefaultValue(PDFSignTrustSources.tsLocalAndTrustedLists)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public PDFSignTrustSources TrustSources {
			get {
				try {
					// Enum stored as int on the forwarder, with no range check on the cast back.
					return (PDFSignTrustSources)(obj.GetRounds());
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetRounds((int)value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>Additional chain validation settings.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("Additional chain validation settings.")]
		[DefaultValue(0)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int ValidationFlags {
			get {
				try {
					// A plain int with no enum type, so any value reaches the forwarder; the
					// default is 0.
					return obj.GetLevel();
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetLevel(value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The level at which to perform chain validation.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The level at which to perform chain validation.")]
		[DefaultValue(PDFSignValidationPolicies.vpFull)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public PDFSignValidationPolicies ValidationPolicy {
			get {
				try {
					// Enum stored as int on the forwarder, cast without checks.
					return (PDFSignValidationPolicies)(obj.GetIvLength());
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetIvLength((int)value);
				} catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		///<summary>The time point at which the signature should be validated.</summary>
		[CategoryAttribute("PDFSign")]
		[DescriptionAttribute("The time point at which the signature should be validated.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string ValidationTime  {
			get {
				try {
					// Kept as a string; an empty value is the default.
					return obj.GetMessage();
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
			set {
				try {
					obj.SetMessage(value);
				} catch (PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFSign");
				}
			}
		}

		#endregion

		#region Methods
		///<summary>Adds a new file attachment to the document.</summary>
		public Task AddAttachment(String fileName, String description) {
			// The overloads without a token pass CancellationToken.None, so neither the semaphore
			// wait nor the forwarder call can be cancelled through them.
			return AddAttachment(fileName, description, CancellationToken.None);
		}
		/// <summary>
		/// RTKCheck runs first. WaitAsync sits outside the try, so a cancelled wait throws
		/// OperationCanceledException without reaching the finally, which would otherwise release a
		/// slot that was never taken. The token is stored on the forwarder only for this call and
		/// reset to None in finally, so later work is not cancelled by it. Every async method below
		/// repeats this sequence with its own semaphore, each time calling one forwarder method.
		/// </summary>
		public async Task AddAttachment(String fileName, String description, CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await AddAttachmentGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				// Hands the file name and description to the forwarder's SendAsync. A PdfException
				// that wraps no TaskCanceledException becomes SecurePDFException; other exception
				// types pass through unchanged.
				await obj.SendAsync(fileName, description);
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					AddAttachmentGuard.Release();
				}
			}
		}
		
		///<summary>Adds a new timestamp to the document.</summary>
		public Task AddTimestamp() {
			return AddTimestamp(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Same check, wait, token and release sequence as AddAttachment, driving the forwarder's
		/// DisposeAsync.
		/// </summary>
		public async Task AddTimestamp(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await AddTimestampGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.DisposeAsync();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					AddTimestampGuard.Release();
				}
			}
		}
		
		///<summary>Closes the input and output streams (if they are open).</summary>
		public Task Close() {
			return Close(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Same sequence around the forwarder's HandshakeAsync, guarded by CloseGuard.
		/// </summary>
		public async Task Close(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await CloseGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.HandshakeAsync();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					CloseGuard.Release();
				}
			}
		}
		
		///<summary>Sets or retrieves a configuration setting.</summary>
		public Task<string> Config(string configurationString) {
			return Config(configurationString, System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Four exact, case-sensitive queries are answered before the license check and without
		/// taking the semaphore, so they work even when the runtime key is invalid. A null argument
		/// skips every special case and is passed on to the forwarder.
		/// </summary>
		public async Task<string> Config(string configurationString, CancellationToken cancellationToken) {
			if (configurationString == "NodeID") {
				return PdfSigning.NodeIdProvider.GetNodeId();
			}
			if (configurationString == "BuildInfo") {
				// Build number returned as a fixed string.
				return "24.0.9350";
			}
			if (configurationString == "MajorVersion") {
				return "24";
			}
			if (configurationString == "LicenseInfo") {
				return PdfSigning.LicenseHelper.GetLicenseInfo(11, typeof(PDFSign), rtk, "");
			}
			// A FIPS setting is recognized case-insensitively after trimming and needs an '='
			// beyond the first character. "  UseFIPSCompliantAPI=true" passes both tests, while
			// "UseFIPSCompliantAPI" alone has no '=' (IndexOf gives -1) and is treated as a plain
			// query. Enabling FIPS mode does not return early; the string still goes to the
			// forwarder below.
			if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
				PdfSigning.LicenseHelper.EnableFipsMode(rtk);
			}
			// Any other string goes through the usual check-and-semaphore sequence to the
			// forwarder, and its reply is returned.
			RTKCheck();
			if (!disposed) {
				await ConfigGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				return await obj.ProcessConfigNameAsync(configurationString);
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					ConfigGuard.Release();
				}
			}
		}
		
		///<summary>Tests whether the input PDF is encrypted.</summary>
		public Task<bool> Encrypted() {
			return Encrypted(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Returns the forwarder's ValidateAsync result under EncryptedGuard.
		/// </summary>
		public async Task<bool> Encrypted(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await EncryptedGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				return await obj.ValidateAsync();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					EncryptedGuard.Release();
				}
			}
		}
		
		///<summary>Gets a specific property of a page of the document being processed.</summary>
		public Task<string> GetPageProperty(int pageIndex, string pageProperty) {
			return GetPageProperty(pageIndex, pageProperty, System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Index and property name reach the forwarder's EncryptAsync unchecked, and its string
		/// result is returned.
		/// </summary>
		public async Task<string> GetPageProperty(int pageIndex, string pageProperty, CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await GetPagePropertyGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				return await obj.EncryptAsync(pageIndex, pageProperty);
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					GetPagePropertyGuard.Release();
				}
			}
		}
		
		///<summary>Gets a specific property of a signature or empty signature field found in the document.</summary>
		public Task<string> GetWidgetProperty(int signatureIndex, string widgetProperty) {
			return GetWidgetProperty(signatureIndex, widgetProperty, System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Passes the signature index and property name to the forwarder's DecryptAsync and returns
		/// its string.
		/// </summary>
		public async Task<string> GetWidgetProperty(int signatureIndex, string widgetProperty, CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await GetWidgetPropertyGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				return await obj.DecryptAsync(signatureIndex, widgetProperty);
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					GetWidgetPropertyGuard.Release();
				}
			}
		}
		
		///<summary>Interrupts any pending operations.</summary>
		public Task Interrupt() {
			return Interrupt(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Uses its own semaphore, separate from those of the operations it interrupts, so it is
		/// not queued behind a running Sign or Open.
		/// </summary>
		public async Task Interrupt(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await InterruptGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.InterruptAsync();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					InterruptGuard.Release();
				}
			}
		}
		
		///<summary>Opens the input source for processing.</summary>
		public Task Open() {
			return Open(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Calls the forwarder's OpenAsync under OpenGuard, with the usual token handling.
		/// </summary>
		public async Task Open(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await OpenGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.OpenAsync();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					OpenGuard.Release();
				}
			}
		}
		
		///<summary>Removes a currently associated file attachment from the attachment collection.</summary>
		public Task RemoveAttachment(int index) {
			return RemoveAttachment(index, System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Passes the index to the forwarder's ReceiveAsync without any range check here.
		/// </summary>
		public async Task RemoveAttachment(int index, CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await RemoveAttachmentGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.ReceiveAsync(index);
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					RemoveAttachmentGuard.Release();
				}
			}
		}
		
		///<summary>Resets the component.</summary>
		public Task Reset() {
			return Reset(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Calls the forwarder's RunAsync2. The runtime key and InvokeThrough live on this class,
		/// and nothing here resets them.
		/// </summary>
		public async Task Reset(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await ResetGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.RunAsync2();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					ResetGuard.Release();
				}
			}
		}
		
		///<summary>Saves an attached file to disk.</summary>
		public Task SaveAttachment(int index, String fileName) {
			return SaveAttachment(index, fileName, System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Passes index and target file name to the forwarder's StoreAsync.
		/// </summary>
		public async Task SaveAttachment(int index, String fileName, CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await SaveAttachmentGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.StoreAsync(index, fileName);
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					SaveAttachmentGuard.Release();
				}
			}
		}
		
		///<summary>Sets a stream that holds the input PDF (to process).</summary>
		public Task SetInputStream(System.IO.Stream inputStream) {
			return SetInputStream(inputStream, System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Wraps the stream with ByteStream.FromStream before handing it to ApplyKeyAsync. The
		/// stream is not closed or disposed here.
		/// </summary>
		public async Task SetInputStream(System.IO.Stream inputStream, CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await SetInputStreamGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.ApplyKeyAsync(App.Core.ByteStream.FromStream(inputStream));
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					SetInputStreamGuard.Release();
				}
			}
		}
		
		///<summary>Sets a stream that will hold the output of processed PDF code.</summary>
		public Task SetOutputStream(System.IO.Stream outputStream) {
			return SetOutputStream(outputStream, System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Wraps the output stream the same way and hands it to LoadKeyAsync. The caller keeps
		/// ownership of the stream.
		/// </summary>
		public async Task SetOutputStream(System.IO.Stream outputStream, CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await SetOutputStreamGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.LoadKeyAsync(App.Core.ByteStream.FromStream(outputStream));
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					SetOutputStreamGuard.Release();
				}
			}
		}
		
		///<summary>Sets the value of a specific property of a signature or empty signature field found in the document.</summary>
		public Task SetWidgetProperty(string widgetProperty, string value) {
			return SetWidgetProperty(widgetProperty, value, System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Takes no signature index, unlike GetWidgetProperty; name and value go straight to the
		/// forwarder's ExportAsync.
		/// </summary>
		public async Task SetWidgetProperty(string widgetProperty, string value, CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await SetWidgetPropertyGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.ExportAsync(widgetProperty, value);
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					SetWidgetPropertyGuard.Release();
				}
			}
		}
		
		///<summary>Signs a document that hasn't been signed yet.</summary>
		public Task Sign() {
			return Sign(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Runs the forwarder's FinishAsync under SignGuard. Cancellation surfaces as
		/// TaskCanceledException when the forwarder wraps one.
		/// </summary>
		public async Task Sign(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await SignGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.FinishAsync();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					SignGuard.Release();
				}
			}
		}
		
		///<summary>Returns TRUE if the document has been signed, FALSE otherwise.</summary>
		public Task<bool> Signed() {
			return Signed(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Returns the forwarder's VerifyAsync result.
		/// </summary>
		public async Task<bool> Signed(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await SignedGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				return await obj.VerifyAsync();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					SignedGuard.Release();
				}
			}
		}
		
		///<summary>Modifies a signature to make it conform to the specified signature profile.</summary>
		public Task Update() {
			return Update(System.Threading.CancellationToken.None);
		}
		/// <summary>
		/// Runs the forwarder's RefreshAsync under UpdateGuard.
		/// </summary>
		public async Task Update(CancellationToken cancellationToken) {
			RTKCheck();
			if (!disposed) {
				await UpdateGuard.WaitAsync(cancellationToken);
			}
			try {
				obj.SetCancellationToken(cancellationToken);
				await obj.RefreshAsync();
			} catch(PdfSigning.PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFSign");
			} finally {
				obj.SetCancellationToken(CancellationToken.None);
				if(!disposed) {
					UpdateGuard.Release();
				}
			}
		}
		
		#endregion
	}
}
