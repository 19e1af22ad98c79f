/*
 * Wraps a PDF encryption engine, held in obj, as a component. Properties forward to that engine's
 * getters and setters. Each async operation waits on its own semaphore, hands the caller's
 * cancellation token to the engine, awaits one engine call and clears the token again. Engine
 * errors come back as SecurePDFException, unless a TaskCanceledException sits in their
 * inner-exception chain, in which case that exception is rethrown. The engine calls back through
 * the Fire methods, which raise the public events either directly or through the InvokeThrough
 * context; license checks run in the constructor and once more through RTKCheck before operations.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace nsoftware.async.SecurePDF
{	
	/// <summary>
	/// The PDFEncrypt component encrypts an existing PDF file.
	///
	/// The encryption status of the document can be inspected and document permissions
	/// can be changed, if the document is encrypted with a password.
	/// </summary>
	[DefaultEvent("OnRecipientInfo")]
	[LicenseProvider(typeof(nsoftware.async.SecurePDF.PDFEncryptExtraValues))]
	public class PDFEncrypt : Component, PdfSigning.EventSink {
		/// <summary>
		/// Passed to LicenseManager.LockContext and UnlockContext so that the current license
		/// context cannot be replaced by others while this class validates under its temporary
		/// context.
		/// </summary>
		private static readonly object licenseManagerLock = new object();
		private static object httpCtx = null;
		/// <summary>
		/// Returns httpCtx if set, else GetHttpContextBase's result, which is null. Any exception
		/// also yields null. The constructor's RuntimeLicenseContext branch runs only when this is
		/// non-null.
		/// </summary>
		private static object GetHttpContext() {
			try {
				return httpCtx ?? GetHttpContextBase();
			}
			catch {
				return null;
			}
		}

		private static object GetHttpContextBase() {
			return null;
		}
		
		/// <summary>
		/// Engine that does the work; every property, operation and event charset goes through it.
		/// The constructor creates it with this component as its event sink and syncObj as its
		/// lock.
		/// </summary>
		private PdfSigning.EncryptionConfig obj;
		
		/// <summary>
		/// Shared with obj at construction, and locked by InvokeEvent while it waits for a posted
		/// handler to finish.
		/// </summary>
		private object syncObj;
		/// <summary>
		/// Set once by Dispose. After that, operations no longer wait on or release the guard
		/// semaphores, because Dispose has disposed them.
		/// </summary>
		private bool disposed;
		private string rtk;
		/// <summary>
		/// True once RTKCheck has passed, or from the start on Mono, so the license check runs at
		/// most once per instance after it succeeds.
		/// </summary>
		private bool rtk_pass = false;
		private SynchronizationContext invoker;
		
	
		/// <summary>
		/// Walks e and its InnerException chain, and throws the first TaskCanceledException found
		/// as is, so a cancelled call surfaces as a cancellation rather than a SecurePDFException.
		/// If none is found it returns and the caller wraps e.
		/// </summary>
		private void CheckCancelException(Exception e)
		{
			while (e != null)
			{
				if (e is System.Threading.Tasks.TaskCanceledException)
					throw e;
				else
					e = e.InnerException;
			}
			return;
		}

		/// <summary>
		/// One semaphore per operation, each with a single slot. Two calls to the same operation
		/// run one after the other, while different operations are not serialized against each
		/// other.
		/// </summary>
		private SemaphoreSlim CloseGuard = new SemaphoreSlim(1, 1);
		private SemaphoreSlim ConfigGuard = new SemaphoreSlim(1, 1);
		private SemaphoreSlim EncryptGuard = new SemaphoreSlim(1, 1);
		private SemaphoreSlim EncryptedGuard = new SemaphoreSlim(1, 1);
		private SemaphoreSlim OpenGuard = new SemaphoreSlim(1, 1);
		private SemaphoreSlim ResetGuard = new SemaphoreSlim(1, 1);
		private SemaphoreSlim SetInputStreamGuard = new SemaphoreSlim(1, 1);
		private SemaphoreSlim SetOutputStreamGuard = new SemaphoreSlim(1, 1);
	
		public PDFEncrypt() : this(null, null) {}
		public PDFEncrypt(string rtk) : this(null, rtk) {}
		public PDFEncrypt(IContainer container) : this(container, null) {}
			/// <summary>
			/// Registers with the container first, then creates the engine and sets its defaults.
			/// The EncryptionAlgorithm, EncryptMetadata, InputFile, OutputFile, Overwrite and
			/// Password defaults set here match those properties' DefaultValue attributes. Engine
			/// errors during this setup are ignored.
			/// </summary>
			public PDFEncrypt(IContainer container, string rtk) {
				if (container != null) container.Add(this);
				try {
				this.syncObj = new object();
					obj = new PdfSigning.EncryptionConfig(this, syncObj);
		
					obj.SetCharsetName("SecurePDF");
					obj.SetEncodingName("9350");
					obj.SetTitle("AES256");
					obj.SetSealed(true);
					obj.SetName("");
					obj.SetIv("");
					obj.SetEnabled(false);
					obj.SetPath("");
				}
				catch (PdfSigning.PdfException ) { }
				// On Mono no license validation is done, and RTKCheck is turned off by setting
				// rtk_pass.
				if (PdfSigning.SecurityProviderBase.IsMonoRuntime ()) {
					rtk_pass = true;
					return;
				}
				// A key passed to the constructor is checked at once, so if RTKCheck throws,
				// construction fails.
				if (rtk != null) {
					this.rtk = rtk;
					RTKCheck();
					return;
				}
				// With a non-null HTTP context outside design time, validation runs under a
				// temporary RuntimeLicenseContext. Any failure is swallowed, the previous context
				// is restored in finally, and the license from this path is not kept in lob.
				if (GetHttpContext () != null && LicenseManager.CurrentContext.UsageMode != LicenseUsageMode.Designtime)
				{
					lock (typeof(LicenseManager))
					{
						LicenseContext defaultContext = LicenseManager.CurrentContext;
						try
						{
							LicenseManager.CurrentContext = new PdfSigning.RuntimeLicenseContext ();
							LicenseManager.LockContext(licenseManagerLock);
							LicenseManager.Validate(typeof(PDFEncrypt), this);
						}
						catch (Exception )
						{
						
						}
						finally
						{
							LicenseManager.UnlockContext(licenseManagerLock);
							LicenseManager.CurrentContext = defaultContext;
						}
					}
					return;
				}
				// Default path: LicenseManager.Validate throws if no license is granted. The
				// license it returns is kept in lob and disposed in MyDispose.
				lob = LicenseManager.Validate(typeof(PDFEncrypt), this);
		}
	
	  #region Public properties

		/// <summary>
		/// Information about the component. Click to visit the product web page.
		/// </summary>
		[ParenthesizePropertyName(true)]
		[DescriptionAttribute("Information about the component. Click to visit the product web page.")]
		[DefaultValueAttribute("Secure PDF 2024 - www.vendor.example")]
		[EditorAttribute("nsoftware.async.SecurePDF.AboutPDFEncryptTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public string About { 
			// The setter discards its value, so this always returns the same fixed text.
			get { return "Secure PDF 2024 [Build 9350]"; } 
			set {}
		}


		/// <summary>
		/// Runtime license key (derived automatically from the development license).
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[DefaultValueAttribute("")]
		[Category("PDFEncrypt")]
		[Description("Runtime license key (derived automatically from the development license).")]
	public string RuntimeLicense
	{
			// Returns a stored key if it is non-empty. Otherwise it tries to derive one with
			// LicenseHelper._lHb(13, ...) and caches the result in rtk. Failures are swallowed and
			// give an empty string, never null.
			get { 
				if (rtk != null && rtk.Length > 0)
					return rtk;
				try
				{
					int tmo = 0;
					rtk = PdfSigning.LicenseHelper._lHb(13, typeof(PDFEncrypt), ref tmo);
				}
				catch (Exception){}
				return rtk == null ? "" : rtk; 
			}
			// A non-empty value is stored. The value "-" is first stored and then cleared to null,
			// so the getter derives a key again. Null or empty leaves the current key unchanged.
			set {
				if (value != null && value.Length > 0)
					rtk = value;
				if (value == "-")
					rtk = null;
			}
	}


		/// <summary>
		/// Calls LicenseHelper._Lpf only until it succeeds. rtk_pass is set after the call returns,
		/// so if the call throws, the exception reaches the caller and the next operation tries
		/// again.
		/// </summary>
		private void RTKCheck()
		{
			if (!rtk_pass) {
				PdfSigning.LicenseHelper._Lpf(13, typeof(PDFEncrypt), rtk);
				rtk_pass = true;
			}
		}

	    #endregion
	
		/// <summary>
		/// The encryption algorithm to encrypt the document with.
		/// </summary>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValueAttribute("AES256")]
		[Category("PDFEncrypt")]
		[Description("The encryption algorithm to encrypt the document with.")]
	public string EncryptionAlgorithm { 
    		// Each property here is a thin wrapper over one engine getter and setter, turning
    		// PdfSigning.PdfException into SecurePDFException tagged "PDFEncrypt". Any checking of
    		// values happens inside the engine.
    		get{
    			try {
					return obj.GetTitle();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					obj.SetTitle(value);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// The encryption certificate.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorAttribute("nsoftware.async.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Category("PDFEncrypt")]
		[Description("The encryption certificate.")]
	public Certificate EncryptionCert { 
    		get{
    			try {
    				// The engine holds a PdfSigning.Certificate2, which is wrapped in a new
    				// Certificate on each read; null stays null.
    				PdfSigning.Certificate2 value = obj.GetOutputBuffer();
    				return (value == null) ? null : new Certificate(value);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					// Unwrap hands the engine the underlying certificate; assigning null clears
					// it.
					obj.SetOutputBuffer((value != null)? value.Unwrap() : null);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// Follows the ShouldSerialize naming convention and reports whether EncryptionCert differs
		/// from its default of null.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeEncryptionCert() {
			return EncryptionCert != null;
		}
		/// <summary>
		/// Whether to encrypt the document metadata.
		/// </summary>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValueAttribute(true)]
		[Category("PDFEncrypt")]
		[Description("Whether to encrypt the document metadata.")]
	public bool EncryptMetadata { 
    		get{
    			try {
					return obj.GetSealed();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					obj.SetSealed(value);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// A byte array containing the PDF document to process.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Category("PDFEncrypt")]
		[Description("A byte array containing the PDF document to process.")]
	public byte[] InputData { 
    		get{
    			try {
					return obj.GetKey();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					// The caller's array is cloned, so changing it after assignment does not
					// change the stored input.
					obj.SetKey((value != null) ? (byte[])value.Clone() : null);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// The PDF file to process.
		/// </summary>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValueAttribute("")]
		[Category("PDFEncrypt")]
		[Description("The PDF file to process.")]
	public string InputFile { 
    		get{
    			try {
					return obj.GetName();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					obj.SetName(value);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// A byte array containing the PDF document after processing.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[ReadOnly(true)]
		[Category("PDFEncrypt")]
		[Description("A byte array containing the PDF document after processing.")]
	public byte[] OutputData { 
    		get{
    			try {
					return obj.GetNonce();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// The path to a local file where the output will be written.
		/// </summary>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValueAttribute("")]
		[Category("PDFEncrypt")]
		[Description("The path to a local file where the output will be written.")]
	public string OutputFile { 
    		get{
    			try {
					return obj.GetIv();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					obj.SetIv(value);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// Whether or not the component should overwrite files.
		/// </summary>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValueAttribute(false)]
		[Category("PDFEncrypt")]
		[Description("Whether or not the component should overwrite files.")]
	public bool Overwrite { 
    		get{
    			try {
					return obj.GetEnabled();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					obj.SetEnabled(value);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// The password to encrypt the document with.
		/// </summary>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValueAttribute("")]
		[Category("PDFEncrypt")]
		[Description("The password to encrypt the document with.")]
	public string Password { 
    		get{
    			try {
					return obj.GetPath();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					obj.SetPath(value);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// The document permissions associated with the encryption.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValueAttribute(0)]
		[Category("PDFEncrypt")]
		[Description("The document permissions associated with the encryption.")]
	public int Permissions { 
    		get{
    			try {
					return obj.GetPermissions();
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
			set{
    			try{
					obj.SetPermissions(value);
				}
				catch(PdfSigning.PdfException e) {
					throw new SecurePDFException(e, "PDFEncrypt");
				}
			}
		}
	
		/// <summary>
		/// Overloads without a token pass CancellationToken.None to the async version.
		/// </summary>
		public Task Close()
		{
			return Close(System.Threading.CancellationToken.None);
		}
	
		/// <summary>
		/// Every operation follows the same steps: license check, wait on its guard, store the
		/// token on the engine, await one engine call, then in finally reset the token to None and
		/// release the guard. After dispose the guard is skipped because the semaphore is gone. A
		/// cancelled WaitAsync throws before try, so no slot is released that was never taken.
		/// </summary>
		public async Task Close(CancellationToken cancellationToken)
		{	RTKCheck();
			if (!disposed)
				await CloseGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				// Close runs the engine's HandshakeAsync.
				await obj.HandshakeAsync();
			}
			catch(PdfSigning.PdfException e)
			{
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFEncrypt");
			}
			finally
			{
				obj.SetCancellationToken(CancellationToken.None);
				if (!disposed)
					CloseGuard.Release();
			}
		}
	
		public Task<string> Config(string configurationString)
		{
			return Config(configurationString, System.Threading.CancellationToken.None);
		}
	
		/// <summary>
		/// NodeID, BuildInfo, MajorVersion and LicenseInfo are answered here at once, before the
		/// license check and without the guard. Any other string, including null, goes to the
		/// engine's ProcessConfigNameAsync, whose result is returned.
		/// </summary>
		public async Task<string> Config(string configurationString, CancellationToken cancellationToken)
		{	if (configurationString == "NodeID")
				return PdfSigning.NodeIdProvider._4Gc();
			if (configurationString == "BuildInfo")
				return "24.0.9350";
			if (configurationString == "MajorVersion")
				return "24";
			if (configurationString == "LicenseInfo")
				return PdfSigning.LicenseHelper._u3d(13, typeof(PDFEncrypt), rtk, "");
			// A UseFIPSCompliantAPI setting is matched case-insensitively after trimming, and only
			// when it contains '=' past the first character. It first passes rtk to
			// LicenseHelper._X3G and then still goes to the engine. For example, "
			// usefipscompliantapi=true" qualifies, while "UseFIPSCompliantAPI" alone does not.
			if ((configurationString != null) && (configurationString.Trim ().StartsWith ("UseFIPSCompliantAPI", StringComparison.OrdinalIgnoreCase)) && (configurationString.IndexOf ('=') > 0))
				PdfSigning.LicenseHelper._X3G(rtk);
			RTKCheck();
			if (!disposed)
				await ConfigGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				return await obj.ProcessConfigNameAsync(configurationString);
			}
			catch(PdfSigning.PdfException e)
			{
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFEncrypt");
			}
			finally
			{
				obj.SetCancellationToken(CancellationToken.None);
				if (!disposed)
					ConfigGuard.Release();
			}
		}
	
		public Task Encrypt()
		{
			return Encrypt(System.Threading.CancellationToken.None);
		}
	
		public async Task Encrypt(CancellationToken cancellationToken)
		{	RTKCheck();
			if (!disposed)
				await EncryptGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				// Encrypt runs the engine's SignAsync.
				await obj.SignAsync();
			}
			catch(PdfSigning.PdfException e)
			{
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFEncrypt");
			}
			finally
			{
				obj.SetCancellationToken(CancellationToken.None);
				if (!disposed)
					EncryptGuard.Release();
			}
		}
	
		public Task<bool> Encrypted()
		{
			return Encrypted(System.Threading.CancellationToken.None);
		}
	
		public async Task<bool> Encrypted(CancellationToken cancellationToken)
		{	RTKCheck();
			if (!disposed)
				await EncryptedGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				// Encrypted returns the result of the engine's ValidateAsync.
				return await obj.ValidateAsync();
			}
			catch(PdfSigning.PdfException e)
			{
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFEncrypt");
			}
			finally
			{
				obj.SetCancellationToken(CancellationToken.None);
				if (!disposed)
					EncryptedGuard.Release();
			}
		}
	
		public Task Open()
		{
			return Open(System.Threading.CancellationToken.None);
		}
	
		public async Task Open(CancellationToken cancellationToken)
		{	RTKCheck();
			if (!disposed)
				await OpenGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.OpenAsync();
			}
			catch(PdfSigning.PdfException e)
			{
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFEncrypt");
			}
			finally
			{
				obj.SetCancellationToken(CancellationToken.None);
				if (!disposed)
					OpenGuard.Release();
			}
		}
	
		public Task Reset()
		{
			return Reset(System.Threading.CancellationToken.None);
		}
	
		public async Task Reset(CancellationToken cancellationToken)
		{	RTKCheck();
			if (!disposed)
				await ResetGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				// Reset runs the engine's RunAsync2.
				await obj.RunAsync2();
			}
			catch(PdfSigning.PdfException e)
			{
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFEncrypt");
			}
			finally
			{
				obj.SetCancellationToken(CancellationToken.None);
				if (!disposed)
					ResetGuard.Release();
			}
		}

		public Task SetInputStream(Stream inputStream)
		{
			return SetInputStream(inputStream, System.Threading.CancellationToken.None);
		}

		public async Task SetInputStream(Stream inputStream, CancellationToken cancellationToken)
        {	RTKCheck();
			if (!disposed)
				await SetInputStreamGuard.WaitAsync(cancellationToken);
            try
            {
				obj.SetCancellationToken(cancellationToken);
				// The stream is wrapped with ByteStream.FromStream before the engine's
				// ApplyKeyAsync receives it. Nothing in this method disposes the stream.
				await obj.ApplyKeyAsync(App.Core.ByteStream.FromStream(inputStream));
			}
            catch(PdfSigning.PdfException e)
            {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFEncrypt");
            }
			finally
			{
				obj.SetCancellationToken(CancellationToken.None);
				if (!disposed)
					SetInputStreamGuard.Release();
			}
        }

		public Task SetOutputStream(Stream outputStream)
		{
			return SetOutputStream(outputStream, System.Threading.CancellationToken.None);
		}

		public async Task SetOutputStream(Stream outputStream, CancellationToken cancellationToken)
        {	RTKCheck();
			if (!disposed)
				await SetOutputStreamGuard.WaitAsync(cancellationToken);
            try
            {
				obj.SetCancellationToken(cancellationToken);
				// As with the input stream, the output stream is wrapped and passed on, here to
				// the engine's LoadKeyAsync.
				await obj.LoadKeyAsync(App.Core.ByteStream.FromStream(outputStream));
			}
            catch(PdfSigning.PdfException e)
            {
				CheckCancelException(e);
				throw new SecurePDFException(e, "PDFEncrypt");
            }
			finally
			{
				obj.SetCancellationToken(CancellationToken.None);
				if (!disposed)
					SetOutputStreamGuard.Release();
			}
        }
	
		/// <summary>
		/// License from LicenseManager.Validate on the default constructor path; it stays null on
		/// the other paths.
		/// </summary>
		private System.ComponentModel.License lob;
	
		/// <summary>
		/// Disposes lob once and clears it. Because obj is not cleared, obj is disposed again on
		/// every call.
		/// </summary>
		private void MyDispose()
		{
			if (lob != null)
			{
				lob.Dispose();
				lob = null;
			}
			if (obj != null)
				obj.Dispose();
				}
	
		/// <summary>Dispose of MyComponent and free allocated resources.</summary>
		protected override void Dispose( bool disposing ) {
			// MyDispose runs on every Dispose call, but the guards are disposed only on the first.
			// disposed is set before they are disposed, so operations stop using them.
			// base.Dispose runs even if disposal throws.
			try {
				MyDispose();
			if (!disposed)
			{
				disposed = true;
					this.CloseGuard.Dispose();
					this.ConfigGuard.Dispose();
					this.EncryptGuard.Dispose();
					this.EncryptedGuard.Dispose();
					this.OpenGuard.Dispose();
					this.ResetGuard.Dispose();
					this.SetInputStreamGuard.Dispose();
					this.SetOutputStreamGuard.Dispose();
			}
			}
			finally {
				base.Dispose( disposing );
				}
			}
	 /**
 	 * Fired when information is available about errors during data delivery.
 	 */
 	 		

		[DescriptionAttribute("Fired when information is available about errors during data delivery.")]
 		public event EventHandler<PDFEncryptErrorEventArgs> OnError;
 		
 		/// <summary>
 		/// Called by the engine. It builds the args with the engine's charset and raises OnError,
 		/// posting through InvokeThrough when that context is set and is not the current one. A
 		/// handler exception is stored on the engine as a PdfException with code -1. Unlike the
 		/// other events, it is not also passed to ReportEventError, which would call the same
 		/// failing handler again.
 		/// </summary>
 		[EditorBrowsable(EditorBrowsableState.Never)]
 		public void FireError(int errorCode, string description) {
 			if (OnError != null) {
 			
		  		PDFEncryptErrorEventArgs e = new PDFEncryptErrorEventArgs();
				e.Charset = obj.GetCharset();
		  		e._ErrorCode = errorCode;
		  		e._Description = description;
		  				
				try{
					if (this.invoker != null && this.invoker != SynchronizationContext.Current)
					{
						InvokeEvent(OnError, e);
					}
					else
					{
						OnError(this, e);
					}
				}
				catch (System.Exception __ex) {
					
					PdfSigning.PdfException __fex = new PdfSigning.PdfException(__ex, -1, "An unhandled error occurred in the Error event handler: " + __ex.Message);
					obj.SetError(__fex);
				}
 			}
 		}
 		
 		
	
	 /**
 	 * Fired once for each log message.
 	 */
 	 		

		[DescriptionAttribute("Fired once for each log message.")]
 		public event EventHandler<PDFEncryptLogEventArgs> OnLog;
 		
 		/// <summary>
 		/// Same dispatch as FireError. A handler exception is also passed to ReportEventError
 		/// before being stored on the engine.
 		/// </summary>
 		[EditorBrowsable(EditorBrowsableState.Never)]
 		public void FireLog(int logLevel, string message, string logType) {
 			if (OnLog != null) {
 			
		  		PDFEncryptLogEventArgs e = new PDFEncryptLogEventArgs();
				e.Charset = obj.GetCharset();
		  		e._LogLevel = logLevel;
		  		e._Message = message;
		  		e._LogType = logType;
		  				
				try{
					if (this.invoker != null && this.invoker != SynchronizationContext.Current)
					{
						InvokeEvent(OnLog, e);
					}
					else
					{
						OnLog(this, e);
					}
				}
				catch (System.Exception __ex) {
					PdfSigning.PdfException __fex = new PdfSigning.PdfException(__ex, -1, "An unhandled error occurred in the Log event handler: " + __ex.Message);
					ReportEventError(__fex);
					obj.SetError(__fex);
				}
 			}
 		}
 		
 		

	 /**
 	 * Fired when the component detects that the document is encrypted with a password.
 	 */
 	 		

		[DescriptionAttribute("Fired when the component detects that the document is encrypted with a password.")]
 		public event EventHandler<PDFEncryptPasswordEventArgs> OnPassword;
 		
 		/// <summary>
 		/// cancel is a one-element array used as an in-out flag: its value seeds e.Cancel, and the
 		/// handler's final choice is written back.
 		/// </summary>
 		[EditorBrowsable(EditorBrowsableState.Never)]
 		public void FirePassword(bool available, bool[] cancel) {
 			if (OnPassword != null) {
 			
		  		PDFEncryptPasswordEventArgs e = new PDFEncryptPasswordEventArgs();
				e.Charset = obj.GetCharset();
		  		e._Available = available;
		  		e._Cancel = cancel[0];
		  				
				try{
					if (this.invoker != null && this.invoker != SynchronizationContext.Current)
					{
						InvokeEvent(OnPassword, e);
					}
					else
					{
						OnPassword(this, e);
					}
				}
				catch (System.Exception __ex) {
					PdfSigning.PdfException __fex = new PdfSigning.PdfException(__ex, -1, "An unhandled error occurred in the Password event handler: " + __ex.Message);
					ReportEventError(__fex);
					obj.SetError(__fex);
				}
		  		// Copied back after the try, so the caller gets the flag even when the handler
		  		// threw.
		  		cancel[0] = e._Cancel;
 			}
 		}
 		
 		
	
	 /**
 	 * Fired for each recipient certificate of the encrypted document.
 	 */
 	 		

		[DescriptionAttribute("Fired for each recipient certificate of the encrypted document.")]
 		public event EventHandler<PDFEncryptRecipientInfoEventArgs> OnRecipientInfo;
 		
 		/// <summary>
 		/// Raised once per recipient certificate with its identifiers; cancel works as in
 		/// FirePassword.
 		/// </summary>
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
		  				
				try{
					if (this.invoker != null && this.invoker != SynchronizationContext.Current)
					{
						InvokeEvent(OnRecipientInfo, e);
					}
					else
					{
						OnRecipientInfo(this, e);
					}
				}
				catch (System.Exception __ex) {
					PdfSigning.PdfException __fex = new PdfSigning.PdfException(__ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + __ex.Message);
					ReportEventError(__fex);
					obj.SetError(__fex);
				}
		  		cancel[0] = e._Cancel;
 			}
 		}
 		
 		
 		/// <summary>
 		/// Raises OnError directly on the current thread, not through InvokeThrough, with the code
 		/// and message taken from the exception. Charset is not set.
 		/// </summary>
 		private void ReportEventError(PdfSigning.PdfException ce) {
 			if (OnError != null) {
				PDFEncryptErrorEventArgs e = new PDFEncryptErrorEventArgs();
				e._ErrorCode = ce.GetCode();
				e._Description = ce.GetErrorMessage();
				OnError(this, e);
			}
		}

		/// <summary>
 		/// If set to a valid Control, all event calls are synchronized through it.
 		/// </summary>
		[DefaultValueAttribute(null)]
 		[DescriptionAttribute("If set to a valid Control, all event calls are synchronized through it.")]
 		[BrowsableAttribute(true)]
		public SynchronizationContext InvokeThrough { get { return invoker; } set { invoker = value; } }
		
		/// <summary>
		/// Holds syncObj while it posts the handler to invoker, then loops on
		/// CoreUtilities.DelayAsync(syncObj, 10) until the posted callback sets Finished. The
		/// firing thread therefore waits for the handler, including one that throws; that exception
		/// is raised on the invoker's side, outside the Fire method's catch.
		/// </summary>
		private void InvokeEvent(System.Delegate onEventDelegate, object onEventArgs) {
			bool Finished;
			lock(syncObj) {
				Finished = false;
				invoker.Post(new SendOrPostCallback(obj =>
				{
					try
					{
						// DynamicInvoke passes this and the args, matching the EventHandler
						// signature.
						onEventDelegate.DynamicInvoke(new object[]{ this, onEventArgs });
					}
					finally
					{
						Finished = true;
					}
				}
				), null);
				while (!Finished) 
				{
					PdfSigning.CoreUtilities.DelayAsync(syncObj, 10);
				}
			} 
		}
	
		/// <summary>
		/// Gets or sets an object that can be used to synchronize access to this component.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DescriptionAttribute("Gets or sets an object that can be used to synchronize access to this component.")]
		public object SyncRoot {
			// The sync root is stored by the engine, not by this component.
			get{
		    	return obj.GetSyncRoot();
		   }
		   set{
		    	obj.SetSyncRoot(value);
		   }
		 }
	}	
	
}
