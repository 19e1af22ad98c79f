/*
 * Wraps a CertificateManager held in obj as an asynchronous designer component for creating,
 * importing, exporting, listing and checking certificates and keys. Init sets the store defaults
 * on obj and settles licensing. Each public async method then runs RTKCheck, takes its own
 * one-slot semaphore, lends its cancellation token to obj for the call and turns PdfException into
 * SecurePDFException. obj reports back through the Fire methods of CertEventSink, which raise the
 * matching On events either directly or, when InvokeThrough is set, through InvokeEvent. Dispose
 * releases obj, any License held in lob and every semaphore.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using PdfSigning;
using App.Core;

namespace nsoftware.@async.SecurePDF {
	/// <summary>
	/// OnStoreList is the event a designer opens by default, and LicenseManager.Validate uses
	/// CertMgrExtraValues as the license provider for this type.
	/// </summary>
	[DefaultEvent("OnStoreList")]
	[LicenseProvider(typeof(CertMgrExtraValues))]
	public class CertMgr : Component, CertEventSink {
		// main object reference
		private CertificateManager obj;
		
		/// <summary>
		/// Created in Init and shared with obj; InvokeEvent holds a lock on it while it waits for a
		/// posted handler.
		/// </summary>
		private object syncObj;

		// Threading support
		private bool disposed;
		/// <summary>
		/// Holds the value the RuntimeLicense property returns and the value RTKCheck passes on;
		/// when null or empty, the RuntimeLicense getter fills it lazily.
		/// </summary>
		private string rtk;
		/// <summary>
		/// Becomes true after the first RTKCheck that returns normally, or in Init on the Mono
		/// runtime, so later calls skip the check.
		/// </summary>
		private bool rtk_pass;
		/// <summary>
		/// Target context for event handlers, set through InvokeThrough; null means handlers run on
		/// whichever thread fires them.
		/// </summary>
		private SynchronizationContext invoker;

		/// <summary>
		/// License returned by LicenseManager.Validate in the last branch of Init, kept until
		/// MyDispose disposes it.
		/// </summary>
		private License lob;

		#region Constructors 

		/// <summary>
		/// All four constructors funnel into Init. A null container adds the component to no
		/// container, and a null rtk leaves the choice to the LicenseManager branches.
		/// </summary>
		public CertMgr() {
			this.Init((IContainer)null, (string)null);
		}

		public CertMgr(string rtk) {
			this.Init((IContainer)null, rtk);
		}

		public CertMgr(IContainer container) {
			this.Init(container, (string)null);
		}

		public CertMgr(IContainer container, string rtk) {
			this.Init(container, rtk);
		}

		#endregion Constructors 
		
		#region Properties 
	
		[ParenthesizePropertyName(true)]
		[Editor("nsoftware.async.SecurePDF.AboutCertMgrTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Description("Information about the component. Click to visit the product web page.")]
		[DefaultValueAttribute("Secure PDF 2024 - www.vendor.example")]
		public string About {
			// The setter ignores its value, so reads always return this fixed text.
			get { return "Secure PDF 2024 [Build 9350]"; }
			set { }
		}

		[DefaultValue("")]
		[Category("CertMgr")]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense {
			// Returns a cached non-empty rtk first; otherwise it asks LicenseHelper, ignores any
			// exception and caches the result, so later reads skip the lookup unless it came back
			// null or empty.
			get {
				if (this.rtk != null && this.rtk.Length > 0) 
					return this.rtk;
				try {
					int i = 0;
					// i is passed by reference, but its value is not read afterwards here.
					this.rtk = LicenseHelper.GetRuntimeLicense(57, typeof(CertMgr), ref i);
				}
				catch (Exception) {
				}
				// A null from a failed or empty lookup is reported as an empty string, never as
				// null.
				return this.rtk ?? "";
			}
			// Null or empty assignments leave rtk unchanged. "-" is first stored and then cleared:
			// setting "-" leaves rtk null, so the next get performs the LicenseHelper lookup
			// again.
			set {
				if (value != null && value.Length > 0)
					this.rtk = value;
				if (value == "-")
					this.rtk = null;
			}
		}
		#endregion Properties 
		
		#region Methods 
	
		/// <summary>
		/// Runs the license check at most once per instance. rtk_pass is set only after
		/// CheckRuntimeLicense returns, so if that call throws the flag stays false and the next
		/// method call checks again.
		/// </summary>
		private void RTKCheck() {
			if (!this.rtk_pass) {
				LicenseHelper.CheckRuntimeLicense(57, typeof(CertMgr), this.rtk);
				this.rtk_pass = true;
			}
		}

		/// <summary>
		/// Disposes the License from Init and clears lob, so a second call skips it. obj is
		/// disposed, but its reference is kept.
		/// </summary>
		private void MyDispose() {
			if (this.lob != null) {
				this.lob.Dispose();
				this.lob = null;
			}

			if (this.obj != null) {
				this.obj.Dispose();
			}
		}

		/// <summary>
		/// Returns httpCtx when it is set, otherwise GetHttpContextBase's result; any exception
		/// becomes null, which steers Init away from its HTTP branch.
		/// </summary>
		private static object GetHttpContext() {
			try {
				return httpCtx ?? GetHttpContextBase();
			}
			catch { return null; }
		}

		private static object GetHttpContextBase() { return null; }

		/// <summary>
		/// Static key passed to both LicenseManager.LockContext and UnlockContext. The same object
		/// must be given to both, so one shared instance serves every CertMgr.
		/// </summary>
		private static readonly object licenseManagerLock = new object();
		private static object httpCtx = null;

		/// <summary>
		/// Walks the inner-exception chain and rethrows the first TaskCanceledException it finds,
		/// so a cancelled call surfaces as cancellation instead of being wrapped. If there is none,
		/// it returns and the caller wraps the original exception.
		/// </summary>
		private void CheckCancelException(Exception e) {
			while (e != null) {
				if (e is TaskCanceledException)
					throw e;
				e = e.InnerException;
			}
		}

		/// <summary>
		/// Overloads without a token pass CancellationToken.None, so such calls cannot be
		/// cancelled.
		/// </summary>
		public Task CheckCRL() {
			return CheckCRL(CancellationToken.None);
		}
	
		public async Task CheckCRL(CancellationToken cancellationToken) {			
			RTKCheck();
			// Acquires this method's own semaphore, so two CheckCRL calls on one instance run one
			// after the other. If the token is cancelled while waiting, WaitAsync throws before
			// the try block, so the finally never releases a slot that was not taken.
			if (!this.disposed)
				await CheckCRLGuard.WaitAsync(cancellationToken);
			try
			{
				// obj holds one token at a time. It is set here for the length of the call and
				// reset to None in finally, whether the call succeeds or fails.
				obj.SetCancellationToken(cancellationToken);
				await obj.CheckCrlAsync();
			}
			catch (PdfException ex) {
				// A TaskCanceledException anywhere in the chain escapes as is; any other
				// PdfException is wrapped with the component name.
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					CheckCRLGuard.Release();
			}
		}
		public Task CheckOCSP() {
			return CheckOCSP(CancellationToken.None);
		}
	
		/// <summary>
		/// Follows the same steps as CheckCRL, guarded by CheckOCSPGuard and calling
		/// obj.CheckOcspAsync.
		/// </summary>
		public async Task CheckOCSP(CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await CheckOCSPGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.CheckOcspAsync();
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					CheckOCSPGuard.Release();
			}
		}
		public Task<string> Config(string configurationString) {
			return Config(configurationString, CancellationToken.None);
		}
	
		/// <summary>
		/// Exact, case-sensitive matches on NodeID, BuildInfo, MajorVersion and LicenseInfo are
		/// answered here and return at once, before RTKCheck runs or any semaphore is taken.
		/// </summary>
		public async Task<string> Config(string configurationString, CancellationToken cancellationToken) {
			if(configurationString == "NodeID")
				return NodeIdProvider.GetNodeId();
			if(configurationString == "BuildInfo")
				return "24.0.9350";
			if(configurationString == "MajorVersion")
				return "24";
			if(configurationString == "LicenseInfo")
				return LicenseHelper.GetLicenseInfo(57, typeof(CertMgr), this.rtk, "");
			// A setting such as " usefipscompliantapi=true" (trimmed, case-insensitive prefix, '='
			// after the first character) first runs CheckFips. "UseFIPSCompliantAPI" with no '='
			// skips CheckFips and goes straight to obj. Null skips every check here and is passed
			// on to obj.
			if(configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.OrdinalIgnoreCase) && configurationString.IndexOf('=') > 0)
				LicenseHelper.CheckFips(this.rtk);
			RTKCheck();
			if (!this.disposed)
				await ConfigGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				// The task's result is whatever string obj produces for the name or assignment.
				return await obj.ProcessConfigNameAsync(configurationString);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ConfigGuard.Release();
			}
		}
		public Task CreateCertificate(string certSubject, int serialNumber) {
			return CreateCertificate(certSubject, serialNumber, CancellationToken.None);
		}
	
		/// <summary>
		/// certSubject and serialNumber go to obj.CreateCertificateAsync unchanged; this wrapper
		/// validates neither.
		/// </summary>
		public async Task CreateCertificate(string certSubject, int serialNumber, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await CreateCertificateGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.CreateCertificateAsync(certSubject, serialNumber);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					CreateCertificateGuard.Release();
			}
		}
		public Task CreateKey(string keyName) {
			return CreateKey(keyName, CancellationToken.None);
		}
	
		public async Task CreateKey(string keyName, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await CreateKeyGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				// keyName is the only input. CreateKey and DeleteKey use separate semaphores, so
				// creating and deleting the same key name are not ordered against each other.
				await obj.GenerateKeyAsync(keyName);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					CreateKeyGuard.Release();
			}
		}
		public Task DeleteCertificate() {
			return DeleteCertificate(CancellationToken.None);
		}
	
		public async Task DeleteCertificate(CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await DeleteCertificateGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.DeleteCertificateAsync();
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					DeleteCertificateGuard.Release();
			}
		}
		public Task DeleteKey(string keyName) {
			return DeleteKey(keyName, CancellationToken.None);
		}
	
		/// <summary>
		/// Forwards keyName to obj.ReservedOperationAsync, with the same guard, token handling and
		/// error handling as the other methods.
		/// </summary>
		public async Task DeleteKey(string keyName, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await DeleteKeyGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.ReservedOperationAsync(keyName);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					DeleteKeyGuard.Release();
			}
		}
		public Task ExportCertificate(string certFile, string password) {
			return ExportCertificate(certFile, password, CancellationToken.None);
		}
	
		/// <summary>
		/// certFile and password go straight to obj.ExportCertificateAsync under
		/// ExportCertificateGuard.
		/// </summary>
		public async Task ExportCertificate(string certFile, string password, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await ExportCertificateGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.ExportCertificateAsync(certFile, password);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ExportCertificateGuard.Release();
			}
		}
		public Task<string> GenerateCSR(string certSubject, string keyName) {
			return GenerateCSR(certSubject, keyName, CancellationToken.None);
		}
	
		/// <summary>
		/// Returns the string obj.CreateCsrAsync produces for the subject and key name.
		/// </summary>
		public async Task<string> GenerateCSR(string certSubject, string keyName, CancellationToken cancellationToken) {
			RTKCheck();
			if (!this.disposed)
				await GenerateCSRGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				return await obj.CreateCsrAsync(certSubject, keyName);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					GenerateCSRGuard.Release();
			}
		}
		public Task ImportCertificate(string certFile, string password, string subject) {
			return ImportCertificate(certFile, password, subject, CancellationToken.None);
		}
	
		public async Task ImportCertificate(string certFile, string password, string subject, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await ImportCertificateGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.ImportCertificateAsync(certFile, password, subject);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ImportCertificateGuard.Release();
			}
		}
		public Task ImportSignedCSR(byte[] signedCSR, string keyName) {
			return ImportSignedCSR(signedCSR, keyName, CancellationToken.None);
		}
	
		/// <summary>
		/// signedCSR arrives as bytes and is handed to obj as given. Unlike the CertStoreB setter,
		/// this method makes no copy.
		/// </summary>
		public async Task ImportSignedCSR(byte[] signedCSR, string keyName, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await ImportSignedCSRGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.ImportSignedCsrAsync(signedCSR, keyName);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ImportSignedCSRGuard.Release();
			}
		}
		public Task IssueCertificate(string certSubject, int serialNumber) {
			return IssueCertificate(certSubject, serialNumber, CancellationToken.None);
		}
	
		/// <summary>
		/// Same pattern as CreateCertificate, but it calls obj.IssueCertificateAsync under its own
		/// IssueCertificateGuard, so the two can overlap.
		/// </summary>
		public async Task IssueCertificate(string certSubject, int serialNumber, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await IssueCertificateGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.IssueCertificateAsync(certSubject, serialNumber);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					IssueCertificateGuard.Release();
			}
		}
		public Task<string> ListCertificateStores() {
			return ListCertificateStores(CancellationToken.None);
		}
	
		/// <summary>
		/// The string result comes from obj.EnumerateStoresAsync.
		/// </summary>
		public async Task<string> ListCertificateStores(CancellationToken cancellationToken) {
			RTKCheck();
			if (!this.disposed)
				await ListCertificateStoresGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				return await obj.EnumerateStoresAsync();
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ListCertificateStoresGuard.Release();
			}
		}
		public Task<string> ListKeys() {
			return ListKeys(CancellationToken.None);
		}
	
		/// <summary>
		/// Returns obj.ListKeyContainersAsync's string under ListKeysGuard.
		/// </summary>
		public async Task<string> ListKeys(CancellationToken cancellationToken) {
			RTKCheck();
			if (!this.disposed)
				await ListKeysGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				return await obj.ListKeyContainersAsync();
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ListKeysGuard.Release();
			}
		}
		public Task<string> ListMachineStores() {
			return ListMachineStores(CancellationToken.None);
		}
	
		/// <summary>
		/// Calls obj.EnumerateMachineStoresAsync. Each list method has its own semaphore, so
		/// ListCertificateStores and ListMachineStores are not serialized against each other.
		/// </summary>
		public async Task<string> ListMachineStores(CancellationToken cancellationToken) {
			RTKCheck();
			if (!this.disposed)
				await ListMachineStoresGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				return await obj.EnumerateMachineStoresAsync();
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ListMachineStoresGuard.Release();
			}
		}
		public Task<string> ListStoreCertificates() {
			return ListStoreCertificates(CancellationToken.None);
		}
	
		/// <summary>
		/// Returns obj.ListCertificatesAsync's string under ListStoreCertificatesGuard.
		/// </summary>
		public async Task<string> ListStoreCertificates(CancellationToken cancellationToken) {
			RTKCheck();
			if (!this.disposed)
				await ListStoreCertificatesGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				return await obj.ListCertificatesAsync();
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ListStoreCertificatesGuard.Release();
			}
		}
		public Task ReadCertificate(string fileName) {
			return ReadCertificate(fileName, CancellationToken.None);
		}
	
		public async Task ReadCertificate(string fileName, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await ReadCertificateGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				// fileName is passed to obj.LoadCertificateAsync. SaveCertificate has its own
				// guard, so a read and a save on one instance can overlap.
				await obj.LoadCertificateAsync(fileName);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ReadCertificateGuard.Release();
			}
		}
		public Task<string> ReadCSR(string CSR) {
			return ReadCSR(CSR, CancellationToken.None);
		}
	
		/// <summary>
		/// The CSR text is parsed by obj.ParseCertificateBlobAsync, and its string result is
		/// returned.
		/// </summary>
		public async Task<string> ReadCSR(string CSR, CancellationToken cancellationToken) {
			RTKCheck();
			if (!this.disposed)
				await ReadCSRGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				return await obj.ParseCertificateBlobAsync(CSR);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ReadCSRGuard.Release();
			}
		}
		public Task Reset() {
			return Reset(CancellationToken.None);
		}
	
		/// <summary>
		/// Calls obj.ResetToDefaultsAsync; this wrapper does not reapply the defaults assigned in
		/// Init.
		/// </summary>
		public async Task Reset(CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await ResetGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.ResetToDefaultsAsync();
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ResetGuard.Release();
			}
		}
		public Task SaveCertificate(string fileName) {
			return SaveCertificate(fileName, CancellationToken.None);
		}
	
		public async Task SaveCertificate(string fileName, CancellationToken cancellationToken) {			
			RTKCheck();
			if (!this.disposed)
				await SaveCertificateGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				await obj.SaveCertificateFileAsync(fileName);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					SaveCertificateGuard.Release();
			}
		}
		public Task<string> ShowCertificateChain() {
			return ShowCertificateChain(CancellationToken.None);
		}
	
		public async Task<string> ShowCertificateChain(CancellationToken cancellationToken) {
			RTKCheck();
			if (!this.disposed)
				await ShowCertificateChainGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				// Returns the string from obj.ListCertificateDetailsAsync.
				return await obj.ListCertificateDetailsAsync();
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					ShowCertificateChainGuard.Release();
			}
		}
		public Task<string> SignCSR(byte[] CSR, int serialNumber) {
			return SignCSR(CSR, serialNumber, CancellationToken.None);
		}
	
		/// <summary>
		/// serialNumber goes with the CSR bytes to obj.SignCsrAsync, whose string is returned.
		/// </summary>
		public async Task<string> SignCSR(byte[] CSR, int serialNumber, CancellationToken cancellationToken) {
			RTKCheck();
			if (!this.disposed)
				await SignCSRGuard.WaitAsync(cancellationToken);
			try
			{
				obj.SetCancellationToken(cancellationToken);
				return await obj.SignCsrAsync(CSR, serialNumber);
			}
			catch (PdfException ex) {
				CheckCancelException(ex);
				throw new SecurePDFException(ex, "CertMgr");
			}
			finally {
				obj.SetCancellationToken(CancellationToken.None);
				if (!this.disposed)
					SignCSRGuard.Release();
			}
		}
 	 
		/// <summary>
		/// One single-slot semaphore per public async method, each starting free (count 1, max 1);
		/// Dispose disposes them together.
		/// </summary>
		private System.Threading.SemaphoreSlim CheckCRLGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim CheckOCSPGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ConfigGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim CreateCertificateGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim CreateKeyGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim DeleteCertificateGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim DeleteKeyGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ExportCertificateGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim GenerateCSRGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ImportCertificateGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ImportSignedCSRGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim IssueCertificateGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ListCertificateStoresGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ListKeysGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ListMachineStoresGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ListStoreCertificatesGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ReadCertificateGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ReadCSRGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ResetGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim SaveCertificateGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim ShowCertificateChainGuard = new SemaphoreSlim(1, 1);
		private System.Threading.SemaphoreSlim SignCSRGuard = new SemaphoreSlim(1, 1);
		
		//  Init 
		private void Init(IContainer container, string rtk) {
			// Adding the component to a container ties its disposal to that container's.
			if (container != null) {
				container.Add(this);
			}
			try {
				// obj is created before licensing runs. A PdfException from construction or from
				// any default below is swallowed, and later steps still run.
				this.syncObj = new object();
				obj = new CertificateManager(this, syncObj);
				//  Assign default property values 

				this.obj.SetCharsetName("SecurePDF");
				this.obj.SetEncodingName("9350");
				this.obj.SetCertificateData(StringUtil.ToBytes("MY"));
				this.obj.SetPassword("");
				this.obj.SetStoreType(0);
				this.obj.SetExportFormat("PFX");
				this.obj.SetExportPrivateKey(true);
			}
			catch (PdfException) {
			}

			// Licensing takes the first matching path. On Mono the check is marked passed. An
			// explicit rtk is stored and checked at once. Under an HTTP context outside design
			// time, validation runs in a temporary runtime context. Otherwise the License from
			// Validate is kept in lob.
			if (SecurityProviderBase.IsMonoRuntime())
			{
				this.rtk_pass = true;
			}
			else if (rtk != null)
			{
				this.rtk = rtk;
				this.RTKCheck();
			}
			else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode != LicenseUsageMode.Designtime)
			{
				// Locks on the LicenseManager type, so concurrent instances don't interleave their
				// swaps of the global CurrentContext.
				lock (typeof(LicenseManager))
				{
					LicenseContext context = LicenseManager.CurrentContext;
					try
					{
						// A RuntimeLicenseContext is swapped in and locked for Validate. Any
						// failure is swallowed, and the finally unlocks and restores the previous
						// context, so the global state is the same after the block.
						LicenseManager.CurrentContext = new RuntimeLicenseContext();
						LicenseManager.LockContext(licenseManagerLock);

						LicenseManager.Validate(typeof(CertMgr), this);
					}
					catch (Exception)
					{
					}
					finally
					{
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = context;
					}
				}
			}
			else
			{
				// LicenseManager.Validate throws a LicenseException when no valid license is
				// granted, and that exception propagates out of the constructor.
				this.lob = LicenseManager.Validate(typeof(CertMgr), this);
			}
		}

		// Close the CertMgr object on dispose
		protected override void Dispose(bool disposing) {
		    // MyDispose runs on every call, while the disposed flag makes sure the semaphores are
		    // disposed only once. base.Dispose runs in finally even if disposal throws.
		    try { 
				MyDispose();

				if (!this.disposed) {
					// disposed is set before the semaphores are disposed, so methods starting
					// afterwards skip them.
					this.disposed = true;
					CheckCRLGuard.Dispose();
					CheckOCSPGuard.Dispose();
					ConfigGuard.Dispose();
					CreateCertificateGuard.Dispose();
					CreateKeyGuard.Dispose();
					DeleteCertificateGuard.Dispose();
					DeleteKeyGuard.Dispose();
					ExportCertificateGuard.Dispose();
					GenerateCSRGuard.Dispose();
					ImportCertificateGuard.Dispose();
					ImportSignedCSRGuard.Dispose();
					IssueCertificateGuard.Dispose();
					ListCertificateStoresGuard.Dispose();
					ListKeysGuard.Dispose();
					ListMachineStoresGuard.Dispose();
					ListStoreCertificatesGuard.Dispose();
					ReadCertificateGuard.Dispose();
					ReadCSRGuard.Dispose();
					ResetGuard.Dispose();
					SaveCertificateGuard.Dispose();
					ShowCertificateChainGuard.Dispose();
					SignCSRGuard.Dispose();
				}
			}
			finally { base.Dispose(disposing); }
		}

		#endregion Methods

		#region Events
	
		[Description("This event shows the certificate chain for the certificate (see the ShowCertificateChain method).")]
		public event EventHandler<CertMgrCertChainEventArgs> OnCertChain;
	
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo) {
			// Args are built only when a handler is subscribed, and obj's Charset travels with
			// them for decoding their string values.
			if(OnCertChain != null) {
				CertMgrCertChainEventArgs e = new CertMgrCertChainEventArgs();
				e.Charset = this.obj.GetCharset();				
				e._CertEncodedB = certEncoded;  
				e._CertSubject = certSubject;  
				e._CertIssuer = certIssuer;  
				e._CertSerialNumber = certSerialNumber;  
				e._TrustStatus = trustStatus;  
				e._TrustInfo = trustInfo;  
				try {
					// Handlers go through InvokeEvent only when InvokeThrough is set and the
					// current context differs. With no context, or when already on it, they run
					// directly and nothing is posted.
					if(invoker != null && invoker != SynchronizationContext.Current) {
						this.InvokeEvent(OnCertChain, e);
					}
					else {
						OnCertChain(this, e);
					}
				}
				catch(Exception ex) {
					// A handler exception is wrapped as a PdfException with code -1, passed to
					// OnError subscribers through ReportEventError, and recorded on obj with
					// SetError.
					PdfException icex = new PdfException(ex, -1, "An unhandled error occurred in the CertChain event handler: " + ex.Message);
					this.ReportEventError(icex);
					this.obj.SetError(icex);
				}
			}
		}
	
		[Description("This event lists the certificates in a store (see the ListStoreCertificates method).")]
		public event EventHandler<CertMgrCertListEventArgs> OnCertList;
	
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey) {
			if(OnCertList != null) {
				// Carries one certificate's encoded bytes, names, serial number and private-key
				// flag per call.
				CertMgrCertListEventArgs e = new CertMgrCertListEventArgs();
				e.Charset = this.obj.GetCharset();				
				e._CertEncodedB = certEncoded;  
				e._CertSubject = certSubject;  
				e._CertIssuer = certIssuer;  
				e._CertSerialNumber = certSerialNumber;  
				e._HasPrivateKey = hasPrivateKey;  
				try {
					if(invoker != null && invoker != SynchronizationContext.Current) {
						this.InvokeEvent(OnCertList, e);
					}
					else {
						OnCertList(this, e);
					}
				}
				catch(Exception ex) {
					PdfException icex = new PdfException(ex, -1, "An unhandled error occurred in the CertList event handler: " + ex.Message);
					this.ReportEventError(icex);
					this.obj.SetError(icex);
				}
			}
		}
	
		[Description("Fired when information is available about errors during data delivery.")]
		public event EventHandler<CertMgrErrorEventArgs> OnError;
	
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireError(int errorCode, string description) {
			if(OnError != null) {
				CertMgrErrorEventArgs e = new CertMgrErrorEventArgs();
				e.Charset = this.obj.GetCharset();				
				e._ErrorCode = errorCode;  
				e._Description = description;  
				try {
					if(invoker != null && invoker != SynchronizationContext.Current) {
						this.InvokeEvent(OnError, e);
					}
					else {
						OnError(this, e);
					}
				}
				catch(Exception ex) {
					// Unlike the other Fire methods, a failing OnError handler is not passed to
					// ReportEventError, which would call OnError again; the error is only recorded
					// on obj.
					PdfException icex = new PdfException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					this.obj.SetError(icex);
				}
			}
		}
	
		[Description("This lists the keysets in a Cryptographic Service Provider (CSP); see the ListKeys method.")]
		public event EventHandler<CertMgrKeyListEventArgs> OnKeyList;
	
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireKeyList(string keyContainer, int keyType, string algId, int keyLen) {
			if(OnKeyList != null) {
				// keyContainer, keyType, algId and keyLen are copied into the args unchanged.
				CertMgrKeyListEventArgs e = new CertMgrKeyListEventArgs();
				e.Charset = this.obj.GetCharset();				
				e._KeyContainer = keyContainer;  
				e._KeyType = keyType;  
				e._AlgId = algId;  
				e._KeyLen = keyLen;  
				try {
					if(invoker != null && invoker != SynchronizationContext.Current) {
						this.InvokeEvent(OnKeyList, e);
					}
					else {
						OnKeyList(this, e);
					}
				}
				catch(Exception ex) {
					PdfException icex = new PdfException(ex, -1, "An unhandled error occurred in the KeyList event handler: " + ex.Message);
					this.ReportEventError(icex);
					this.obj.SetError(icex);
				}
			}
		}
	
		[Description("This event fires once for each log message.")]
		public event EventHandler<CertMgrLogEventArgs> OnLog;
	
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireLog(int logLevel, string message, string logType) {
			if(OnLog != null) {
				// Carries the log level, message and log type as received from obj.
				CertMgrLogEventArgs e = new CertMgrLogEventArgs();
				e.Charset = this.obj.GetCharset();				
				e._LogLevel = logLevel;  
				e._Message = message;  
				e._LogType = logType;  
				try {
					if(invoker != null && invoker != SynchronizationContext.Current) {
						this.InvokeEvent(OnLog, e);
					}
					else {
						OnLog(this, e);
					}
				}
				catch(Exception ex) {
					PdfException icex = new PdfException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					this.ReportEventError(icex);
					this.obj.SetError(icex);
				}
			}
		}
	
		[Description("This lists the system certificate stores (see the ListCertificateStores and ListMachineStores methods).")]
		public event EventHandler<CertMgrStoreListEventArgs> OnStoreList;
	
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public void FireStoreList(string certStore) {
			if(OnStoreList != null) {
				// Carries one store name per call.
				CertMgrStoreListEventArgs e = new CertMgrStoreListEventArgs();
				e.Charset = this.obj.GetCharset();				
				e._CertStore = certStore;  
				try {
					if(invoker != null && invoker != SynchronizationContext.Current) {
						this.InvokeEvent(OnStoreList, e);
					}
					else {
						OnStoreList(this, e);
					}
				}
				catch(Exception ex) {
					PdfException icex = new PdfException(ex, -1, "An unhandled error occurred in the StoreList event handler: " + ex.Message);
					this.ReportEventError(icex);
					this.obj.SetError(icex);
				}
			}
		}

		/// <summary>
		/// Calls OnError synchronously on the current thread, without going through InvokeThrough.
		/// </summary>
		private void ReportEventError(PdfException ce) {
			if(OnError != null) {
				CertMgrErrorEventArgs e = new CertMgrErrorEventArgs();
				e._ErrorCode = ce.GetErrorCode();
				e._Description = ce.GetMessage();
			
				OnError(this, e);
			}
		}
		#endregion

		#region Events support

		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)][Browsable(true)]
		public SynchronizationContext InvokeThrough {
			get { return invoker; }
			set { invoker = value; }
		}

		/// <summary>
		/// Posts the handler to invoker and polls the finished flag, so the Fire method does not
		/// return before the handler has run. Because syncObj stays locked meanwhile, only one
		/// marshalled event is in flight per instance.
		/// </summary>
		private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
			lock (this.syncObj)
			{
				bool finished = false;
				// The lambda parameter obj is the post state (null here) and hides the field obj
				// inside the lambda.
				invoker.Post(obj =>
				{
					try
					{
						onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs});
					}
					finally
					{
						// Set in finally, so polling ends even when the handler throws.
						finished = true;
					}
				}, null);
				while (!finished)
					CoreUtilities.DelayAsync(this.syncObj, 10);
			}
		}

		#endregion

		#region Config

		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot
		{
			// The sync root lives in obj, not in this component.
			get { return obj.GetSyncRoot(); }
			set { obj.SetSyncRoot(value); }
		}

		#endregion

		#region CertEventSink Implementation 

		[Category("CertMgr")]
		[Description("This is the currently selected certificate.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		[Editor("nsoftware.async.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate Cert {
		    get {
					try {
						// Each read builds a new Certificate wrapper around obj's current one, so
						// two reads return different objects; null stays null.
						Certificate2 val = obj.GetCurrentCertificate();
						return (val == null ? null : new Certificate(val)); 
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		    set {
					try {
						// Null clears obj's selection; otherwise the unwrapped Certificate2 is
						// handed over.
						obj.SetCurrentCertificate(value == null ? null : value.Unwrap());
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
		/// <summary>
		/// The designer serializes Cert only when one is selected. The check reads Cert and so
		/// builds a wrapper.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		private bool ShouldSerializeCert() { return Cert != null; }
	
		[Category("CertMgr")]
		[Description("This is a list of extensions used by the currently selected certificate.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(false)]
		public CertExtensionList CertExtensions {
		    get {
					try {
						// A new list is built around obj's extensions on every read.
						return new CertExtensionList(obj.GetCertExtensions(), false); 
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
	
		[Category("CertMgr")]
		[Description("This is the certificate store to search for certificates.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public byte[] CertStoreB {
		    get {
					try {
						return obj.GetCertificateData();
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		    set {
					try {
						// The setter clones the array, so later changes the caller makes to it do
						// not reach obj; null passes through.
						obj.SetCertificateData(value == null ? null : (byte[])value.Clone());
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
	
		[Category("CertMgr")]
		[Description("This is the certificate store to search for certificates.")]
		[DefaultValue("MY")]
		[Browsable(true)]
		public string CertStore {
		    get {
					try {
						// A string view of the same data as CertStoreB, decoded with obj's current
						// charset, so a charset change alters how the existing bytes read.
						return CertificateDecoder.DecodeString(obj.GetCertificateData(), obj.GetCharset());
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		    set {
					try {
						obj.SetCertificateData(CertificateDecoder.EncodeString(value, obj.GetCharset()));
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
		public void SetCertStore(byte[] value, int offset, int length) {
				try {
					// Stores whatever StringUtil.CopyBytes returns for value, offset and length.
					obj.SetCertificateData(StringUtil.CopyBytes(value, offset, length));
				}
		    catch(PdfException ex) {
				throw new SecurePDFException(ex, "CertMgr");
		    }
		}
	
		[Category("CertMgr")]
		[Description("This is the password for the certificate store (if any).")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string CertStorePassword {
		    get {
					try {
						return obj.GetPassword();
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		    set {
					try {
						// The password goes to obj as given, including null.
						obj.SetPassword(value);
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
	
		[Category("CertMgr")]
		[Description("This is the type of certificate store for CertStore .")]
		[DefaultValue(CertStoreTypes.cstUser)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public CertStoreTypes CertStoreType {
		    get {
					try {
						// The int from obj is cast without a range check, so a value outside
						// CertStoreTypes comes back as an undefined enum value rather than an
						// error.
						return (CertStoreTypes)obj.GetStoreType();
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		    set {
					try {
						obj.SetStoreType((int)value);
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
	
		[Category("CertMgr")]
		[Description("This is the exported certificate string.")]
		[ReadOnly(true)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public byte[] ExportedCertB {
		    get {
					try {
						// Read-only; the bytes come from obj's exported data.
						return obj.GetExportedData();
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
	
		[Category("CertMgr")]
		[Description("This is the exported certificate string.")]
		[DefaultValue("")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string ExportedCert {
		    get {
					try {
						// The same bytes as ExportedCertB, decoded with obj's charset.
						return CertificateDecoder.DecodeString(obj.GetExportedData(), obj.GetCharset());
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
	
		[Category("CertMgr")]
		[Description("This is the format to which the certificate is exported.")]
		[DefaultValue("PFX")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string ExportFormat {
		    get {
					try {
						// The format string passes through this wrapper without validation.
						return obj.GetExportFormat();
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		    set {
					try {
						obj.SetExportFormat(value);
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}
	
		[Category("CertMgr")]
		[Description("This controls whether to export the private key.")]
		[DefaultValue(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool ExportPrivateKey {
		    get {
					try {
						return obj.GetExportPrivateKey();
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		    set {
					try {
						obj.SetExportPrivateKey(value);
					}
			    catch(PdfException ex) {
					throw new SecurePDFException(ex, "CertMgr");
			    }
			}
		}

		#endregion

	}
}
