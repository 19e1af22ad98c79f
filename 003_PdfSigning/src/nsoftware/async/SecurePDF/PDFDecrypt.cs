using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace nsoftware.@async.SecurePDF{
	using PdfSigning;
	using App.Core;
	/// <summary>
	///   The PDFDecrypt component decrypts encrypted PDF documents.
	/// </summary>
	///
	/// <remarks>
	///   <para><b>Introduction</b></para>
	///   <para>PDFDecrypt allows processing existing PDF documents which are secured with certificates or passwords.</para>
	///   <para>Use the <see cref="Open()" /> method to open an encrypted PDF. To identify the associated certificates, use the <see cref="OnRecipientInfo" /> event. If a certificate is available, use the <see cref="DecryptionCert" /> property to specify it.</para>
	///   <para>The document can be fully decrypted only if <see cref="DecryptionCert" /> is valid and corresponds to a certificate reported through <see cref="OnRecipientInfo" />.</para>
	/// </remarks>
	[DefaultEvent("OnRecipientInfo")]
	[LicenseProvider(typeof(PDFDecryptExtraValues))]
	public class PDFDecrypt : Component, IPasswordEvents
	{
		/// <summary>
		/// Private lock object handed to LockContext and UnlockContext, so only this code can
		/// unlock the temporarily swapped license context.
		/// </summary>
		static readonly object licenseManagerLock = new object();

		static Object httpCtx = null;

#pragma warning disable
		/// <summary>
		/// Any failure is swallowed and reported as null. With httpCtx null, GetHttpContextBase
		/// always returns null, so the constructor's HTTP-context branch is not taken.
		/// </summary>
		static Object GetHttpContext() {
			try { return httpCtx ?? GetHttpContextBase(); } catch { return null; }
		}
		static Object GetHttpContextBase() {
			return null;
		}
#pragma warning restore

		// Check both the base exception and the inner exceptions for a task canceled exception.
		void CheckCancelException(Exception e) {
			// Walks the inner chain so a TaskCanceledException is rethrown as it is, instead of
			// being wrapped in a SecurePDFException.
			while (e != null) {
				if (e is System.Threading.Tasks.TaskCanceledException)
					throw e;
				e = e.InnerException;
			}
		}

		/// <summary>
		///   Creates an instance of PDFDecrypt.
		/// </summary>
		public PDFDecrypt() : this(null,null) {}
		/// <summary>
		///   Creates an instance of PDFDecrypt.
		/// </summary>
		/// <param name="rtk">A runtime license key.</param>
		public PDFDecrypt(String rtk) : this(null,rtk) { }

		/// <summary>
		///   Creates an instance of PDFDecrypt.
		/// </summary>
		/// <param name="container">The Container for the component.</param>
		public PDFDecrypt(IContainer container) : this( container,null ) {}

		/// <summary>
		/// One guard per operation, each admitting a single caller. Concurrent calls to the same
		/// operation queue up, but different operations do not block each other.
		/// </summary>
		SemaphoreSlim CloseGuard = new SemaphoreSlim(1,1);
		SemaphoreSlim ConfigGuard = new SemaphoreSlim(1,1);
		SemaphoreSlim DecryptGuard = new SemaphoreSlim(1,1);
		SemaphoreSlim EncryptedGuard = new SemaphoreSlim(1,1);
		SemaphoreSlim OpenGuard = new SemaphoreSlim(1,1);
		SemaphoreSlim ResetGuard = new SemaphoreSlim(1,1);
		SemaphoreSlim SetInputStreamGuard = new SemaphoreSlim(1,1);
		SemaphoreSlim SetOutputStreamGuard = new SemaphoreSlim(1,1);


		internal CallbackRelay obj;
		internal object syncObj;
		private bool disposed;
		internal string rtk;
		internal bool rtk_pass;
		System.ComponentModel.License lob;

		/// <summary>
		///   Creates an instance of PDFDecrypt.
		/// </summary>
		/// <param name="container">The Container for the component.</param>
		/// <param name="rtk">A runtime license key.</param>
		public PDFDecrypt(IContainer container,String rtk) {
			// The relay starts with empty input file, output file and password and with Overwrite
			// off. A PdfException during this setup is ignored.
			if( container != null)
				container.Add(this);
			try {
				syncObj = new object();
				obj = new CallbackRelay(this,syncObj);
				obj.SetCharsetName("SecurePDF");
				obj.SetEncodingName("9350");
				obj.SetName("");
				obj.SetIv("");
				obj.SetEnabled(false);
				obj.SetPath("");
}
			catch (PdfException e) {}
			// On Mono no license check runs, and rtk_pass makes every later RTKCheck a no-op.
			if (SecurityProviderBase.IsMonoRuntime()){
				rtk_pass = true;
				return;
			}

			// An explicit runtime key is checked right away, so a rejected key surfaces from the
			// constructor.
			if (rtk != null) {
				this.rtk = rtk;
				RTKCheck();
				return;
			}

			// With an HTTP context at runtime, validation runs against a fresh
			// RuntimeLicenseContext while the LicenseManager type is locked. The previous context
			// is restored in finally, and any validation failure is swallowed here.
			if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
				lock (typeof(LicenseManager)) {
					System.ComponentModel.LicenseContext oldContext = LicenseManager.CurrentContext;
					try {
						LicenseManager.CurrentContext = new RuntimeLicenseContext();
						LicenseManager.LockContext(licenseManagerLock);
						LicenseManager.Validate(typeof(PDFDecrypt), this);
						return;
					} catch (Exception) {
						return;
					} finally {
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = oldContext;
					}
				}
			}

			// Default path. The license object is kept so Dispose can release it.
			lob = LicenseManager.Validate(typeof(PDFDecrypt), this);
		}





		/// <summary>
		///   Information about the component.
		/// </summary>
		[
		ParenthesizePropertyName(true),
		Description("Information about the component. Click to visit the product web page."),
		DefaultValue("Secure PDF 2024 - www.nsoftware.com"),
		Editor("nsoftware.async.SecurePDF.AboutPDFDecryptTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"),
		]
		public string About {
			get {return "Secure PDF 2024 [Build 9350]";}
			set{}
		}

		#region Runtime License
		/// <summary>
		///   A runtime license key.
		/// </summary>
		/// <remarks>
		///   An invalid license causes an exception to be thrown when a method is called.
		/// </remarks>
		[
		DefaultValue(""),
		Category("PDFDecrypt"),
		Description("Runtime license key (derived automatically from the development license)."),
		Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)
		]
		public string RuntimeLicense {
			get{
				// A null or empty key triggers derivation on every read. A failed derivation
				// returns the empty string.
				if (rtk != null && rtk.Length > 0){return rtk;}
				else{try {
				int rtkDate = 0;
				rtk = LicenseHelper._lHb(14, typeof(PDFDecrypt), out rtkDate);
			}
			catch (Exception) { }

				if (rtk == null) { return ""; }
				else { return rtk; }}}
			set{
				// Null or empty values are ignored, so they never clear the key. Only "-" clears
				// it.
				if (value != null && value.Length > 0){rtk = value;}

				if(value == "-"){rtk = null;}}
		}

		internal void RTKCheck() {
			// The check runs until it succeeds once per instance. If it throws, rtk_pass stays
			// false and the next call checks again.
			if (!rtk_pass) {
				LicenseHelper._Lpf(14, typeof(PDFDecrypt), rtk);
				rtk_pass = true;
			}
		}
		#endregion

		#region IDisposable
		private void MyDispose()
		{
			if (lob != null) {
				lob.Dispose();
				lob = null;
			}
		if(obj!=null) obj.Dispose();
		}

		/// <summary>
		/// The relay and license are released on every call, but the guards are disposed only once.
		/// Every method tests disposed before touching its guard.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
				if (!disposed) {
					disposed = true;
					CloseGuard.Dispose();
					ConfigGuard.Dispose();
					DecryptGuard.Dispose();
					EncryptedGuard.Dispose();
					OpenGuard.Dispose();
					ResetGuard.Dispose();
					SetInputStreamGuard.Dispose();
					SetOutputStreamGuard.Dispose();
				}
			}
			finally {
				base.Dispose(disposing);
			}
		}
		#endregion

		#region Events
		/// <summary>
		///   Fired when information is available about errors during data delivery.
		/// </summary>
		///
		/// <remarks>
		///   <para>The Error event is fired in case of exceptional conditions during processing.</para>
		/// </remarks>
		[Description("Fired when information is available about errors during data delivery.")]
		public event EventHandler<PDFDecryptErrorEventArgs> OnError;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, String description) {
			if (!(OnError == null)) {
				PDFDecryptErrorEventArgs e = new PDFDecryptErrorEventArgs();
				e.Charset = obj.GetCharset();
				e._ErrorCode = errorCode;
				e._Description = description;
				try {
					// Handlers are posted to InvokeThrough only when it is set and differs from
					// the current context. Otherwise they run inline on the calling thread.
					if (!(invoker == null) & invoker != SynchronizationContext.Current) {
						InvokeEvent(OnError, e);
					} else {
						OnError(this, e);
					}
				}
				catch (Exception ex) {
					// A throwing Error handler does not propagate. Its exception is wrapped with
					// code -1 and stored on the relay.
					PdfException ex2 = new PdfException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					obj.SetError(ex2);
				}
			}}

		/// <summary>
		///   Fired once for each log message.
		/// </summary>
		///
		/// <remarks>This event carries information about the flow of the component during operation.</remarks>
		///
		[Description("Fired once for each log message.")]
		public event EventHandler<PDFDecryptLogEventArgs> OnLog;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, String message, String logType) {
			if (!(OnLog == null)) {
				PDFDecryptLogEventArgs e = new PDFDecryptLogEventArgs();
				e.Charset = obj.GetCharset();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				try {
					if (!(invoker == null) & invoker != SynchronizationContext.Current) {
						InvokeEvent(OnLog, e);
					} else {
						OnLog(this, e);
					}
				}
				catch (Exception ex) {
					PdfException ex2 = new PdfException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					// A failing Log handler is also reported through OnError before being stored
					// on the relay. The Password and RecipientInfo events do the same.
					ReportEventError(ex2);
					obj.SetError(ex2);
				}
			}}

		/// <summary>
		///   Fired when the component detects that the document is encrypted with a password.
		/// </summary>
		///
		/// <remarks>
		///   If your document is password protected, set the Password property in this event, or an exception will be thrown. Set Cancel to stop the operation.
		/// </remarks>
		[Description("Fired when the component detects that the document is encrypted with a password.")]
		public event EventHandler<PDFDecryptPasswordEventArgs> OnPassword;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FirePassword(bool available, bool[] cancel) {
			if (!(OnPassword == null)) {
				PDFDecryptPasswordEventArgs e = new PDFDecryptPasswordEventArgs();
				e.Charset = obj.GetCharset();
				e._Available = available;
				// The array is the cancel channel. Index 0 is read before the handler and written
				// after it, even when the handler threw.
				e._Cancel = cancel[0];
				try {
					if (!(invoker == null) & invoker != SynchronizationContext.Current) {
						InvokeEvent(OnPassword, e);
					} else {
						OnPassword(this, e);
					}
				}
				catch (Exception ex) {
					PdfException ex2 = new PdfException(ex, -1, "An unhandled error occurred in the Password event handler: " + ex.Message);
					ReportEventError(ex2);
					obj.SetError(ex2);
				}
				cancel[0] = e.Cancel;
			}}

		/// <summary>
		///   Fired for each recipient certificate of the encrypted document.
		/// </summary>
		///
		/// <remarks>
		///   If the document is encrypted with a certificate public key, identify the subject certificate by the fields of this event and assign it to the DecryptionCert property before the Decrypt call.
		///   Set Cancel to true to stop the enumeration.
		/// </remarks>
		[Description("Fired for each recipient certificate of the encrypted document.")]
		public event EventHandler<PDFDecryptRecipientInfoEventArgs> OnRecipientInfo;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireRecipientInfo(String issuer, String serialNumber, String subjectKeyIdentifier, bool available, bool[] cancel) {
			if (!(OnRecipientInfo == null)) {
				PDFDecryptRecipientInfoEventArgs e = new PDFDecryptRecipientInfoEventArgs();
				e.Charset = obj.GetCharset();
				e._Issuer = issuer;
				e._SerialNumber = serialNumber;
				e._SubjectKeyIdentifier = subjectKeyIdentifier;
				e._Available = available;
				e._Cancel = cancel[0];
				try {
					if (!(invoker == null) & invoker != SynchronizationContext.Current) {
						InvokeEvent(OnRecipientInfo, e);
					} else {
						OnRecipientInfo(this, e);
					}
				}
				catch (Exception ex) {
					PdfException ex2 = new PdfException(ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + ex.Message);
					ReportEventError(ex2);
					obj.SetError(ex2);
				}
				cancel[0] = e.Cancel;
			}}
		/// <summary>
		/// Raises OnError inline, bypassing InvokeThrough. An exception from the Error handler here
		/// is not caught and propagates to the caller.
		/// </summary>
		private void ReportEventError(PdfException ce) {
			if (OnError != null) {
				PDFDecryptErrorEventArgs e = new PDFDecryptErrorEventArgs();
				e._ErrorCode = ce.GetCode();
				e._Description = ce.GetErrorMessage();
				OnError(this, e);
				}
			}

		/// <summary>
		///   If set, all event calls are posted through this synchronization context.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it."), 
		DefaultValue(null),
		Browsable(true)]
		public SynchronizationContext InvokeThrough { get { return invoker; } set { invoker = value; } }
		System.Threading.SynchronizationContext invoker = null;
		/// <summary>
		/// Posts the handler and waits, while holding syncObj, until the posted call finishes. The
		/// finally block sets finished even when the handler throws.
		/// </summary>
		private void InvokeEvent(System.Delegate onEventDelegate, Object onEventArgs) {
			bool finished;
			lock (syncObj) {
				finished = false;
				invoker.Post(delegate (object obj) {
					try {
						onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs });
					}
					finally {
						finished = true;
					}
				}, null);
				while (!finished) { CoreUtilities.DelayAsync(syncObj, 10); }
			}
		}
		#endregion

		#region Properties

		/// <summary>
		///   Gets or sets an object that can be used to synchronize access to this component.
		/// </summary>
		[Description("Gets or sets an object that can be used to synchronize access to this component."), 
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot {
			get{ 
							
			return obj.GetSyncRoot();}
			
			set{ 
							
			obj.SetSyncRoot(value);}
		}

		/// <summary>
		///   The decryption certificate.
		/// </summary>
		[
		Category("PDFDecrypt"),
		Description("The decryption certificate."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Browsable(false),
		Editor("nsoftware.async.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate DecryptionCert {
			get{
				try {
					// Each read wraps the relay's certificate in a new Certificate, or returns
					// null when none is set.
					Certificate2 value = obj.GetDataBuffer();
					return value != null ? new Certificate(value) : null;}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
			
			set{
				try {
					obj.SetDataBuffer(value != null ? value.Unwrap() : null);}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeDecryptionCert() { return DecryptionCert != null; }
		/// <summary>
		///   A byte array containing the PDF document to process.
		/// </summary>
		[
		Category("PDFDecrypt"),
		Description("A byte array containing the PDF document to process."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Browsable(false)
		]
		public byte[] InputData {
			get{
				try {
					return obj.GetKey();}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
			
			set{
				try {
					// Cloned so that later changes the caller makes to its array do not alter the
					// stored input.
					obj.SetKey(value != null ? (byte[])value.Clone() : null);}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
		}

		/// <summary>
		///   The PDF file to process.
		/// </summary>
		[
		Category("PDFDecrypt"),
		Description("The PDF file to process."),
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Browsable(true)
		]
		public string InputFile {
			get{
				try {
					return obj.GetName();}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
			
			set{
				try {
					obj.SetName(value);}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
		}

		/// <summary>
		///   A byte array containing the PDF document after processing.
		/// </summary>
		[
		Category("PDFDecrypt"),
		Description("A byte array containing the PDF document after processing."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		ReadOnly(true),
		Browsable(false)
		]
		public byte[] OutputData {
			get{
				try {
					return obj.GetNonce();}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
		}

		/// <summary>
		///   The path to a local file where the output will be written.
		/// </summary>
		[
		Category("PDFDecrypt"),
		Description("The path to a local file where the output will be written."),
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Browsable(true)
		]
		public string OutputFile {
			get{
				try {
					return obj.GetIv();}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
			
			set{
				try {
					obj.SetIv(value);}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
		}

		/// <summary>
		///   Whether or not the component should overwrite files.
		/// </summary>
		[
		Category("PDFDecrypt"),
		Description("Whether or not the component should overwrite files."),
		DefaultValue(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Browsable(true)
		]
		public bool Overwrite {
			get{
				try {
					return obj.GetEnabled();}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
			
			set{
				try {
					obj.SetEnabled(value);}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
		}

		/// <summary>
		///   The password to decrypt the document with.
		/// </summary>
		[
		Category("PDFDecrypt"),
		Description("The password to decrypt the document with."),
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		Browsable(true)
		]
		public string Password {
			get{
				try {
					return obj.GetPath();}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
			
			set{
				try {
					obj.SetPath(value);}
				catch (PdfException e) {
					throw new SecurePDFException(e, "PDFDecrypt");					}
				}
		}

		#endregion 

		#region Methods
		/// <summary>
		///   Close the PDF document.
		/// </summary>
		///
		/// <remarks>
		///   This method closes the InputFile if one is open and frees the internal representation of the document contents.
		/// </remarks>
		public Task Close() {
			return Close(CancellationToken.None);
		}

		/// <summary>
		///   Close the PDF document.
		/// </summary>
		///
		/// <remarks>
		///   This method closes the InputFile if one is open and frees the internal representation of the document contents.
		/// </remarks>
		public async Task Close(CancellationToken cancellationToken) {
			// The license is checked before the guard, so a rejected key throws without waiting.
			RTKCheck(); 
    
		if (!disposed) {
			// If the token fires while waiting, WaitAsync throws before the try block, so no
			// Release happens for a guard that was never taken.
			await CloseGuard.WaitAsync(cancellationToken);
		}
			try {
				// The token is attached only for this call and reset to None in finally, so it
				// cannot cancel later operations.
				obj.SetCancellationToken(cancellationToken);
				 await obj.HandshakeAsync(); 
				 return; 
			}
			catch(PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFDecrypt");
			}
			finally {
			    obj.SetCancellationToken(CancellationToken.None);
			  // Release is skipped after disposal because the guard has been disposed.
			  if (!disposed) {
				CloseGuard.Release();
			  }
		    }
		}

		/// <summary>
		///   Get or set a configuration setting that applies to this component.
		/// </summary>
		///
		/// <remarks>
		///   To set a configuration, use a string of the form 'PROPID=VALUE', where PROPID is the name of a valid configuration property.
		///  To query a configuration, specify the configuration property by itself or followed by "=" to retrieve the configuration setting as a string.
		///  Example - MyComponent.Config("MyConfigurationProperty")
		///
		/// <B>BuildInfo</B> Returns the build version of the current assembly.
		///</remarks>
		public Task<string> Config(string configurationString) {
			return Config(configurationString, CancellationToken.None);
		}

		/// <summary>
		///   Get or set a configuration setting that applies to this component.
		/// </summary>
		///
		/// <remarks>
		///   To set a configuration, use a string of the form 'PROPID=VALUE', where PROPID is the name of a valid configuration property.
		///  To query a configuration, specify the configuration property by itself or followed by "=" to retrieve the configuration setting as a string.
		///  Example - MyComponent.Config("MyConfigurationProperty")
		///
		/// <B>BuildInfo</B> Returns the build version of the current assembly.
		///</remarks>
		public async Task<string> Config(string configurationString, CancellationToken cancellationToken) {
			// These four keys are answered before the license check and without taking
			// ConfigGuard.
			if (String.Equals(configurationString, "NodeID")) { return NodeIdProvider._4Gc(); }
			if (String.Equals(configurationString, "BuildInfo")) { return "24.0.9350"; }
			if (String.Equals(configurationString, "MajorVersion")) { return "24"; }
			if (String.Equals(configurationString, "LicenseInfo")) { return LicenseHelper._u3d(14, typeof(PDFDecrypt), rtk, ""); }

			// Only a setting with "=" after the first character counts, as in
			// "UseFIPSCompliantAPI=true". It hands the runtime key to the license helper before
			// the string goes to the relay.
			if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) { LicenseHelper._X3G(rtk); }

			RTKCheck(); string retval = "";

		if (!disposed) {
			await ConfigGuard.WaitAsync(cancellationToken);
		}
			try {
				obj.SetCancellationToken(cancellationToken);
				retval = await obj.ProcessConfigNameAsync(configurationString); }
			catch(PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFDecrypt");
			}
			finally {
			    obj.SetCancellationToken(CancellationToken.None);
			  if (!disposed) {
				ConfigGuard.Release();
			  }
		    }
			return retval;
		}

		/// <summary>
		///   Decrypt the PDF document.
		/// </summary>
		///
		/// <remarks>
		///   This method processes the InputFile and writes the decrypted document to the output stream specified by OutputFile, or to an OutputStream if one was specified through SetOutputStream.
		/// </remarks>
		///
		public Task Decrypt() {
			return Decrypt(CancellationToken.None);
		}
		/// <summary>
		///   Decrypt the PDF document.
		/// </summary>
		///
		/// <remarks>
		///   This method processes the InputFile and writes the decrypted document to the output stream specified by OutputFile, or to an OutputStream if one was specified through SetOutputStream.
		/// </remarks>
		///
		public async Task Decrypt(CancellationToken cancellationToken) {
			RTKCheck(); 
    
		if (!disposed) {
			await DecryptGuard.WaitAsync(cancellationToken);
		}
			try {
				obj.SetCancellationToken(cancellationToken);
				 await obj.NegotiateAsync(); 
				 return; 
			}
			catch(PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFDecrypt");
			}
			finally {
			    obj.SetCancellationToken(CancellationToken.None);
			  if (!disposed) {
				DecryptGuard.Release();
			  }
		    }
		}

		/// <summary>
		///   Checks whether the document is encrypted.
		/// </summary>
		public Task<bool> Encrypted() {
			return Encrypted(CancellationToken.None);
		}

		/// <summary>
		///   Checks whether the document is encrypted.
		/// </summary>
		public async Task<bool> Encrypted(CancellationToken cancellationToken) {
			RTKCheck(); bool retval = false;

		if (!disposed) {
			await EncryptedGuard.WaitAsync(cancellationToken);
		}
			try {
				obj.SetCancellationToken(cancellationToken);
				retval = await obj.ValidateAsync(); }
			catch(PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFDecrypt");
			}
			finally {
			    obj.SetCancellationToken(CancellationToken.None);
			  if (!disposed) {
				EncryptedGuard.Release();
			  }
		    }
			return retval;
		}

		/// <summary>
		///   Open and prepare the encrypted PDF for processing.
		/// </summary>
		///
		/// <remarks>
		///   This method opens the InputFile. It also causes the component to fire the RecipientInfo event to allow you to specify the decryption certificate, if the document is encrypted with a public key. If the document is encrypted with a password, the Password event will also fire.
		/// </remarks>
		public Task Open() {
			return Open(CancellationToken.None);
		}

		/// <summary>
		///   Open and prepare the encrypted PDF for processing.
		/// </summary>
		///
		/// <remarks>
		///   This method opens the InputFile. It also causes the component to fire the RecipientInfo event to allow you to specify the decryption certificate, if the document is encrypted with a public key. If the document is encrypted with a password, the Password event will also fire.
		/// </remarks>
		public async Task Open(CancellationToken cancellationToken) {
			RTKCheck(); 
    
		if (!disposed) {
			await OpenGuard.WaitAsync(cancellationToken);
		}
			try {
				obj.SetCancellationToken(cancellationToken);
				 await obj.OpenAsync(); 
				 return; 
			}
			catch(PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFDecrypt");
			}
			finally {
			    obj.SetCancellationToken(CancellationToken.None);
			  if (!disposed) {
				OpenGuard.Release();
			  }
		    }
		}

		/// <summary>
		///   Resets the class to its initial state.
		/// </summary>
		public Task Reset() {
			return Reset(CancellationToken.None);
		}

		/// <summary>
		///   Resets the class to its initial state.
		/// </summary>
		public async Task Reset(CancellationToken cancellationToken) {
			RTKCheck(); 
    
		if (!disposed) {
			await ResetGuard.WaitAsync(cancellationToken);
		}
			try {
				obj.SetCancellationToken(cancellationToken);
				 await obj.RunAsync2(); 
				 return; 
			}
			catch(PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFDecrypt");
			}
			finally {
			    obj.SetCancellationToken(CancellationToken.None);
			  if (!disposed) {
				ResetGuard.Release();
			  }
		    }
		}

		/// <summary>
		///   Set the Input Stream for the input data.
		/// </summary>
		///
		/// <remarks>
		///   This method sets the Input Stream for the input data. To process data from a Stream, pass the stream to the InputStream parameter of the SetInputStream method.
		/// </remarks>
		///
		public Task SetInputStream(Stream inputStream) {
			return SetInputStream(inputStream, CancellationToken.None);
		}
		/// <summary>
		///   Set the Input Stream for the input data.
		/// </summary>
		///
		/// <remarks>
		///   This method sets the Input Stream for the input data. To process data from a Stream, pass the stream to the InputStream parameter of the SetInputStream method.
		/// </remarks>
		///
		public async Task SetInputStream(Stream inputStream, CancellationToken cancellationToken) {
			RTKCheck(); 
    
		if (!disposed) {
			await SetInputStreamGuard.WaitAsync(cancellationToken);
		}
			try {
				obj.SetCancellationToken(cancellationToken);
				 // The caller's stream is wrapped before it is handed to the relay.
				 // SetOutputStream does the same for the output stream.
				 await obj.ApplyKeyAsync(ByteStream.FromStream(inputStream)); 
				 return; 
			}
			catch(PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFDecrypt");
			}
			finally {
			    obj.SetCancellationToken(CancellationToken.None);
			  if (!disposed) {
				SetInputStreamGuard.Release();
			  }
		    }
		}

		/// <summary>
		///   Set the Output Stream for the output data.
		/// </summary>
		///
		/// <remarks>
		///   This method sets the Output Stream for the output data. Make sure to flush this stream to ensure proper delivery of all bytes to their final destination.
		/// </remarks>
		///
		public Task SetOutputStream(Stream outputStream) {
			return SetOutputStream(outputStream, CancellationToken.None);
		}
		/// <summary>
		///   Set the Output Stream for the output data.
		/// </summary>
		///
		/// <remarks>
		///   This method sets the Output Stream for the output data. Make sure to flush this stream to ensure proper delivery of all bytes to their final destination.
		/// </remarks>
		///
		public async Task SetOutputStream(Stream outputStream, CancellationToken cancellationToken) {
			RTKCheck(); 
    
		if (!disposed) {
			await SetOutputStreamGuard.WaitAsync(cancellationToken);
		}
			try {
				obj.SetCancellationToken(cancellationToken);
				 await obj.LoadKeyAsync(ByteStream.FromStream(outputStream)); 
				 return; 
			}
			catch(PdfException e) {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFDecrypt");
			}
			finally {
			    obj.SetCancellationToken(CancellationToken.None);
			  if (!disposed) {
				SetOutputStreamGuard.Release();
			  }
		    }
		}
		#endregion
	}
	/// <summary>
	/// Same flow as CertMgrExtraValues, but the saved key goes into PDFDecrypt.RuntimeLicense, and
	/// derivation uses the same id that RTKCheck passes.
	/// </summary>
	internal class PDFDecryptExtraValues : LicenseProvider 
      {
         	public override License GetLicense( LicenseContext context, Type type, object instance, bool allowExceptions ) {
				EmbeddedLicense license = null;
				if (context == null)
					return null;

				if (context.UsageMode == LicenseUsageMode.Runtime) {
					//usage mode is runtime
					//check for the license key in LicenseContext
					string licenseKey = null;
					try{
						licenseKey = context.GetSavedLicenseKey(type, null);
						}
					catch (Exception) {}
					if (licenseKey != null) {
						license = new EmbeddedLicense(System.Text.Encoding.Default.GetBytes(licenseKey + '\0'));
						((PDFDecrypt)instance).RuntimeLicense = licenseKey;
						return license;
					}
				}	
				if (license == null) {
					//Save the license key, if any
					string licenseKey = null;
					int rtkDate = 0;
					try {
						licenseKey = LicenseHelper._lHb(14, type, out rtkDate);}
					catch (Exception) {
					}
					if (licenseKey != null) {
						context.SetSavedLicenseKey(type, licenseKey);
					}
				}
				return new EmbeddedLicense(null);
			}
			}
}
