/*
 * Validates a signer's certificate chain and checks its revocation status. BuildChain copies the
 * certificate's own chain, drops certificates whose thumbprints are excluded, and tries to extend
 * the chain from user roots, user intermediates and the platform store. EvaluateChain and
 * EvaluateChainAsync then check validity periods, issuer CA constraints, required extended key
 * usages and root trust, and may defer to the platform verifier. They then apply the override
 * flags, run CheckRevocation over CRL and OCSP according to revocationMode, and map the collected
 * status bits to one error code and message. Certificate lists are loaded lazily and cached;
 * setters that change a list's source or the exclusions reset the cache to null. All network
 * traffic goes through FetchBytes, which uses the transport callback if one is set and HTTP
 * otherwise; each sync method has an async twin with the same logic, so the two must be changed
 * together.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	// Summary: Contains logic relating to chain trust
	internal class CertificateChainValidator {
		/// <summary>
		/// Request kinds passed to FetchBytes and forwarded to the transport, so a callback can
		/// tell a CRL download, an issuer download and an OCSP post apart.
		/// </summary>
		public const string CrlMethodName = "CRL";
		public const string OcspIssuerMethodName = "OCSP_ISSUER";
		public const string OcspMethodName = "OCSP";
		/// <summary>
		/// Bits OR-ed into the status word b[0] by EvaluateChain. The final mapping tests
		/// NotTimeValidFlag first, then ProcessingErrorFlag, then any bit other than
		/// PolicyConstraintFlag or InvalidUsageFlag, then those two in that order.
		/// </summary>
		public const int NotTimeValidFlag = 0x00000001;
		public const int InvalidUsageFlag = 0x00000010;
		public const int UntrustedRootFlag = 0x00000020;
		public const int PolicyConstraintFlag = 0x00000400;
		public const int ProcessingErrorFlag = 0x00100000;

		/// <summary>
		/// Bits of validationFlags that clear failures after all checks have run. TimeValidityFlag
		/// drops time failures; UsageFlag drops the untrusted-root bit, but only when the last
		/// certificate's IsSameCertificate() is true.
		/// </summary>
		public const int TimeValidityFlag = 0x00000001;
		public const int UsageFlag = 0x00000010;

		/// <summary>
		/// Values of revocationMode that CheckRevocation matches exactly. Zero disables revocation
		/// checking, and any other value falls through to the bitwise branch that tests the four
		/// flags below. Those flags start at 0x100, so they never equal a mode from 1 to 7; for
		/// example 0x900 means CRL where available and OCSP required.
		/// </summary>
		public const int ModeNone = 0;
		public const int ModeCrlOnly = 1;
		public const int ModeOcspOnly = 2;
		public const int ModeCrlThenOcsp = 3;
		public const int ModeCrlEndEntityOnly = 4;
		public const int ModeOcspEndEntityOnly = 5;
		public const int ModeCrlWithOcspFallback = 6;
		public const int ModeOcspWithCrlFallback = 7;
		public const int CrlEndEntityFlag = 0x00000100;
		public const int CrlRequiredFlag = 0x00000200;
		public const int OcspEndEntityFlag = 0x00000400;
		public const int OcspRequiredFlag = 0x00000800;

		public const int CheckRevocationFlag = 0x00000001;
		public const int CheckSignatureFlag = 0x00000002;
		public const int CheckIssuerFlag = 0x00000004;
		public const int CheckNameFlag = 0x00000008;
		public const int CheckUsageFlag = 0x00000010;
		public const int CheckPolicyFlag = 0x00000020;

		/// <summary>
		/// Modes for CheckCrl. FirstSuccess stops after the first URL that passes. Lenient tries
		/// every URL and succeeds if at least one passes. Strict rethrows the first failure of any
		/// URL.
		/// </summary>
		const int CrlModeFirstSuccess = 0x1;
		const int CrlModeLenient = 0x2;
		const int CrlModeStrict = 0x3;
		/// <summary>
		/// Code that marks a revoked result. CheckRevocation rewrites it to 280 before reporting,
		/// but first records bit 0x1 for that certificate instead of 0x10.
		/// </summary>
		const int RevokedErrorCode = 900;

		/// <summary>
		/// Source settings; an empty root or intermediate path means that source is never loaded or
		/// consulted.
		/// </summary>
		string rootCertificatesPath = "";
		string intermediateCertificatesPath = "";
		string excludedSubjects = "";
		string storePath = "";
		bool useLocalMachineStore = true;

		/// <summary>
		/// validationTime is passed to CheckValidityAt and used as the revocation cut-off date; the
		/// platform verifier runs only while it is empty.
		/// </summary>
		string validationTime = "";
		bool useSystemVerifier = true;
		bool allowTrustStore = true;
		string requiredNames = "";
		int validationFlags = 0;
		int revocationMode = 0;
		string ocspRequestExtension = "";
		bool requireCaCertificates = false;
		bool includeFullChain = false;

		/// <summary>
		/// Lazy caches: null means not loaded yet, or invalidated by a setter.
		/// </summary>
		List<Certificate2> rootCertificates = null;
		List<Certificate2> intermediateCertificates = null;
		List<Certificate2> storeCertificates = null;

		/// <summary>
		/// When set, every CRL, issuer and OCSP download goes through this object's SendEnvelope
		/// instead of HTTP.
		/// </summary>
		IEnvelopeSender transport = null;

		// Summary: 
		// internal use
		public IEnvelopeSender GetTransport()
		{
			return transport;
		}

		// Summary: 
		// internal use
		public void SetTransport(IEnvelopeSender a)
		{
			transport = a;
		}

		// Summary: 
		// trusted roots in DER format with extra roots appended
		List<Certificate2> GetRootCertificates()
		{
			// Loads once per path: PEM certificates from the path, plus the Windows intermediate
			// CAs of the chosen store, minus excluded thumbprints. An empty path returns the
			// cache, which is null after any setter reset.
			if (this.rootCertificates == null && !StringUtil.IsNullOrEmpty(this.rootCertificatesPath))
			{
				this.rootCertificates = CertificateBuilder.SplitPemCertificates(this.rootCertificatesPath); // trusted certificates
				this.rootCertificates.AddRange(CertificateBuilder.GetWindowsIntermediateCas(this.useLocalMachineStore)); // trusted roots
				this.RemoveExcludedCertificates(this.rootCertificates, this.excludedSubjects); // exclude certs
			}
			return this.rootCertificates;
		}

		// Summary: 
		// trusted roots in DER format with extra roots appended
		public void SetRootCertificatesPath(string a)
		{
			this.rootCertificatesPath = a;
			// Clearing the cache makes the next GetRootCertificates reload from the new path.
			this.rootCertificates = null; // recompute
		}

		// Summary: 
		// trusted certificates in DER format selected by the user
		List<Certificate2> GetIntermediateCertificates()
		{
			// Same lazy pattern as the roots, but only the PEM file is read, with no platform
			// certificates added.
			if (this.intermediateCertificates == null && !StringUtil.IsNullOrEmpty(this.intermediateCertificatesPath))
			{
				this.intermediateCertificates = CertificateBuilder.SplitPemCertificates(this.intermediateCertificatesPath);
				this.RemoveExcludedCertificates(this.intermediateCertificates, this.excludedSubjects); // exclude certs
			}
			return this.intermediateCertificates;
		}

		// Summary: 
		// trusted certificates in DER format selected by the user
		public void SetIntermediateCertificatesPath(string a)
		{
			this.intermediateCertificatesPath = a;
			this.intermediateCertificates = null; // recompute
		}

		/// <summary>
		/// Exclusion is applied only at load time, so all three caches are cleared to apply the new
		/// list on the next access.
		/// </summary>
		public void SetExcludedSubjects(string a)
		{
			this.excludedSubjects = a;
			this.intermediateCertificates = null; // recompute
			this.rootCertificates = null; // recompute
			this.storeCertificates = null; // recompute
		}

		/// <summary>
		/// Has no empty-path guard, so storePath is passed on as it is whenever the cache is null;
		/// excluded thumbprints are removed after loading.
		/// </summary>
		public List<Certificate2> LoadStoreCertificates()
		{
			if (this.storeCertificates == null)
			{
				this.storeCertificates = CertificateBuilder.LoadPlatformCertificates(storePath, useLocalMachineStore);

				this.RemoveExcludedCertificates(this.storeCertificates, this.excludedSubjects); // exclude certs
			}
			return this.storeCertificates;
		}

		public string GetStorePath()
		{
			return storePath;
		}

		/// <summary>
		/// Both the store path and the machine/user choice feed LoadPlatformCertificates, so either
		/// setter clears the store cache.
		/// </summary>
		public void SetStorePath(string a)
		{
			storePath = a;
			this.storeCertificates = null; // recompute
		}

		public bool GetUseLocalMachineStore()
		{
			return useLocalMachineStore;
		}

		public void SetUseLocalMachineStore(bool a) {
			useLocalMachineStore = a;
			storeCertificates = null; // recompute
		}

		public int GetValidationFlags() {
			return this.validationFlags;
		}

		public void SetValidationFlags(int a) {
			validationFlags = a;
		}

		public string GetValidationTime() {
			return validationTime;
		}

		public void SetValidationTime(string a) {
			validationTime = a;
		}

		public int GetRevocationMode(int a) {
			return this.revocationMode;
		}

		/// <summary>
		/// Takes either one of the Mode constants or an OR of the CRL/OCSP flag constants; see
		/// CheckRevocation.
		/// </summary>
		public void SetRevocationMode(int a) {
			this.revocationMode = a;
		}

		public bool GetUseSystemVerifier() {
			return useSystemVerifier;
		}

		public void SetUseSystemVerifier(bool a) {
			useSystemVerifier = a;
		}

		public bool GetAllowTrustStore() {
			return allowTrustStore;
		}

		public void SetAllowTrustStore(bool a) {
			allowTrustStore = a;
		}

		public void SetRequireCaCertificates(bool a) {
			requireCaCertificates = a;
		}

		public bool GetRequireCaCertificates() {
			return requireCaCertificates;
		}

		public void SetRequiredNames(string a) {
			this.requiredNames = a;
		}

		public string GetRequiredNames() {
			return this.requiredNames;
		}

		public string GetOcspRequestExtension() {
			return ocspRequestExtension;
		}

		public void SetOcspRequestExtension(string a) {
			ocspRequestExtension = a;
		}

		public void SetIncludeFullChain(bool a) {
			includeFullChain = a;
		}

		public bool GetIncludeFullChain() {
			return includeFullChain;
		}

		// Summary: 
		// internal use
		public uint VerifyChain(Certificate2 a, string[] b, string[] c) {
			// The chain status word e and the null per-certificate array are discarded, so only
			// the return code and c[0] reach the caller. b[0] is written only when building or
			// evaluating throws, and the result is then 275.
			uint d = TlsConstants.ErrorCodeNone;
			try {
				int[] e = new int[1]; // out
				List<Certificate2> o = BuildChain(a);
				// verify chain
				d = this.EvaluateChain(o, e, c, null);
			} catch (Exception p) {
				b[0] = "Error verifying certificate chain: " + PdfException.Describe(p);
				d = 275;
			}
			return d;
		}

		// Summary: 
		// internal use
		public async Task<uint> VerifyChainAsync(Certificate2 a, string[] b, string[] c) {
			// Async twin of VerifyChain; chain building stays synchronous and only the evaluation
			// is awaited.
			uint d = TlsConstants.ErrorCodeNone;
			try {
				int[] e = new int[1]; // out
				List<Certificate2> o = BuildChain(a);
				// verify chain
				d = await this.EvaluateChainAsync(o, e, c, null);
			} catch (Exception p) {
				b[0] = "Error verifying certificate chain: " + PdfException.Describe(p);
				d = 275;
			}
			return d;
		}

		// Summary: 
		// Construct chain
		public List<Certificate2> BuildChain(Certificate2 a) {
			// New Certificate2 objects are built from each chain element's encoded bytes, so
			// removals and extensions here act on a separate list.
			List<Certificate2> b = new List<Certificate2>();
			Certificate2[] c = a.GetChain();
			for (int e = 0; e < c.Length; e++) {
				b.Add(new Certificate2(c[e].GetEncodedData()));
			}

			this.RemoveExcludedCertificates(b, excludedSubjects);

			// d records whether the user intermediates extended the chain; only if they did not is
			// the platform store tried. The result of the root extension is ignored.
			bool d = false;
			if (!StringUtil.IsNullOrEmpty(this.rootCertificatesPath)) {
				// user added roots
				CertificateBuilder.TryExtendChain(b, this.GetRootCertificates());
			}

			if (!StringUtil.IsNullOrEmpty(this.intermediateCertificatesPath)) {
				// user added certificates
				d = CertificateBuilder.TryExtendChain(b, this.GetIntermediateCertificates());
			}

			if (allowTrustStore && !d) {
				// public certificates
				CertificateBuilder.TryExtendChain(b, this.LoadStoreCertificates());
			}

			return b;
		}

		// Summary: 
		// verify chain
		public uint EvaluateChain(List<Certificate2> a, int[] b, string[] c, int[] d) {
			// a is the chain with the leaf first. b is a one-element status word that the caller
			// must zero, since bits are only OR-ed in. c receives the message. d, if not null,
			// gets per-certificate bits at the same index as the possibly shortened chain, so it
			// needs at least a.Count entries.
			uint e = TlsConstants.ErrorCodeNone;

			// if includeFullChain is true the roots will be passed to the verification process
			if (!this.includeFullChain) {
				// Keeps everything up to and including the first certificate found in the
				// intermediates list or the store. For example, [leaf, inter, root] with inter
				// listed becomes [leaf, inter]; certificates that are only in the roots list do
				// not stop the cut.
				List<Certificate2> f = new List<Certificate2>();
				for (int g = 0; g < a.Count; g++) {
					f.Add(a[g]);
					if (IsTrustedCertificate(a[g])) {
						break; // exclude roots
					}
				}
				a = f;
			}

			// check the validity period of each certificate
			for (int h = 0; h < a.Count; h++) {
				// Any certificate outside its validity period sets the shared time bit and marks
				// that certificate with 0x2.
				if (a[h].CheckValidityAt(this.validationTime) != 0) {
					b[0] |= NotTimeValidFlag;
					if (d != null) {
						d[h] |= 0x00000002;
					}
				}
			}

			if (requireCaCertificates)
			{
				// check to make sure issuer certificates are CA
				for (int i = 1; i < a.Count; i++) {
					Certificate2 j = a[i];
					if (!j.GetBasicConstraints().IsCa) {
						b[0] |= PolicyConstraintFlag;
						if (d != null) {
							d[i] |= 0x00000008;
						}
					}
					if (!j.GetKeyUsageText().Contains("Certificate Signing")) {
						b[0] |= InvalidUsageFlag;
						if (d != null) {
							d[i] |= 0x00000008;
						}
					}
				}
			}

			// check the required extended key usages
			if (!StringUtil.IsNullOrEmpty(this.requiredNames)) {
				// requiredNames is a comma list, and every entry must appear in the leaf's
				// extended key usage list. For example, a required "A,B" against a leaf with only
				// "A" sets InvalidUsageFlag because B is missing.
				string[] l = StringUtil.Split(this.requiredNames, ",");
				string[] m = StringUtil.Split(a[0].GetExtendedKeyUsage(), ",");
				for (int n = 0; n < l.Length; n++) {
					if (!StringUtil.Contains(m, l[n])) {
						b[0] |= InvalidUsageFlag;
						if (d != null) {
							d[0] |= 0x00000008;
						}
					}
				}
			}

			// After the cut, the last element is the one the cut stopped at, so the chain counts
			// as untrusted only when nothing in it matched the intermediates or the store.
			bool o = this.IsTrustedCertificate(a[a.Count - 1]);
			if (!o) {
				b[0] |= UntrustedRootFlag;
				if (d != null) {
					d[a.Count - 1] |= 0x00000004;
				}
			}

			// let the platform verify the chain when the root is not trusted locally
			if (this.allowTrustStore && !o && StringUtil.IsNullOrEmpty(this.validationTime)) {
				if (SecurityProviderBase.IsWindows() && this.useSystemVerifier) {
					// Windows
					int p = 0x00000000;
					int q = 0x00000000;
					CertificateBuilder.VerifyWindowsChain(a[a.Count - 1].GetNativeHandle(), ref p, ref q);
					b[0] = p;
				}
				else if (CertificateBuilder.IsCfAvailable()) {
					// not Windows
					byte[][] r = new byte[a.Count][];
					for (int s = 0; s < a.Count; s++) {
						r[s] = a[s].GetEncodedData();
					}

					int t = CertificateBuilder.EvaluateClientTrust(r);
					b[0] = (t == 1 || t == 4) ? 0 : t;
				}
			}

			// Runs after the platform verifier, so these overrides also clear bits that the
			// verifier reported. The per-certificate bits are cleared in every entry of d.
			if ((this.validationFlags & TimeValidityFlag) != 0) {
				b[0] &= ~NotTimeValidFlag;
				if (d != null) {
					for (int u = 0; u < d.Length; u++) {
						d[u] &= ~0x00000002;
					}
				}
			}
			if ((this.validationFlags & UsageFlag) != 0 && a[a.Count - 1].IsSameCertificate()) {
				b[0] &= ~UntrustedRootFlag;
				if (d != null) {
					for (int v = 0; v < d.Length; v++) {
						d[v] &= ~0x00000004;
					}
				}
			}

			// perform revocation checking based on the validation options selected
			try {
				// A revocation failure does not stop evaluation: it sets ProcessingErrorFlag and
				// supplies the return code and message, which are kept unless a time failure takes
				// precedence below.
				this.CheckRevocation(a, d);
			} catch (PdfException w) {
				b[0] |= ProcessingErrorFlag;
				e = (uint)w.GetCode();
				c[0] = w.GetMessage();
			}

			// Finally set the return value to indicate whether or not the certificate passed all tests
			if ((b[0] & NotTimeValidFlag) != 0) {
				e = TlsConstants.ErrorCodeInternal;
				c[0] = "A required certificate is not within its validity period.";
			}
			else if ((b[0] & ProcessingErrorFlag) == 0) {
				if ((b[0] & ~(PolicyConstraintFlag | InvalidUsageFlag)) != 0) {
					e = TlsConstants.ErrorCodeUnsupported;
					c[0] = "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
				}
				else if ((b[0] & PolicyConstraintFlag) != 0) {
					e = TlsConstants.ErrorCodeUnsupported;
					c[0] = "The certificate or one of the certificates in the certificate chain has a policy constraints extension, and one of the issued certificates has a disallowed policy mapping extension or does not have a required issuance policies extension.";
				}
				else if ((b[0] & InvalidUsageFlag) != 0) {
					e = TlsConstants.ErrorCodeUnsupported;
					c[0] = "The certificate or certificate chain is not valid for its proposed usage.";
				}
				else {
					e = TlsConstants.ErrorCodeNone;
					c[0] = "OK";
				}
			}
			return e;
		}

		// Summary: 
		// verify chain
		public async Task<uint> EvaluateChainAsync(List<Certificate2> a, int[] b, string[] c, int[] d) {
			// Same steps and precedence as EvaluateChain; only the revocation call is awaited, so
			// a change to either method must be copied to the other.
			uint e = TlsConstants.ErrorCodeNone;

			// if includeFullChain is true the roots will be passed to the verification process
			if (!this.includeFullChain) {
				List<Certificate2> f = new List<Certificate2>();
				for (int g = 0; g < a.Count; g++) {
					f.Add(a[g]);
					if (IsTrustedCertificate(a[g])) {
						break; // exclude roots
					}
				}
				a = f;
			}

			// check the validity period of each certificate
			for (int h = 0; h < a.Count; h++) {
				if (a[h].CheckValidityAt(this.validationTime) != 0) {
					b[0] |= NotTimeValidFlag;
					if (d != null) {
						d[h] |= 0x00000002;
					}
				}
			}

			if (requireCaCertificates)
			{
				// check to make sure issuer certificates are CA
				for (int i = 1; i < a.Count; i++) {
					Certificate2 j = a[i];
					if (!j.GetBasicConstraints().IsCa) {
						b[0] |= PolicyConstraintFlag;
						if (d != null) {
							d[i] |= 0x00000008;
						}
					}
					if (!j.GetKeyUsageText().Contains("Certificate Signing")) {
						b[0] |= InvalidUsageFlag;
						if (d != null) {
							d[i] |= 0x00000008;
						}
					}
				}
			}

			// check the required extended key usages
			if (!StringUtil.IsNullOrEmpty(this.requiredNames)) {
				string[] l = StringUtil.Split(this.requiredNames, ",");
				string[] m = StringUtil.Split(a[0].GetExtendedKeyUsage(), ",");
				for (int n = 0; n < l.Length; n++) {
					if (!StringUtil.Contains(m, l[n])) {
						b[0] |= InvalidUsageFlag;
						if (d != null) {
							d[0] |= 0x00000008;
						}
					}
				}
			}

			bool o = this.IsTrustedCertificate(a[a.Count - 1]);
			if (!o) {
				b[0] |= UntrustedRootFlag;
				if (d != null) {
					d[a.Count - 1] |= 0x00000004;
				}
			}

			// let the platform verify the chain when the root is not trusted locally
			if (this.allowTrustStore && !o && StringUtil.IsNullOrEmpty(this.validationTime)) {
				if (SecurityProviderBase.IsWindows() && this.useSystemVerifier) {
					// Windows
					int p = 0x00000000;
					int q = 0x00000000;
					CertificateBuilder.VerifyWindowsChain(a[a.Count - 1].GetNativeHandle(), ref p, ref q);
					b[0] = p;
				}
				else if (CertificateBuilder.IsCfAvailable()) {
					// not Windows
					byte[][] r = new byte[a.Count][];
					for (int s = 0; s < a.Count; s++) {
						r[s] = a[s].GetEncodedData();
					}

					int t = CertificateBuilder.EvaluateClientTrust(r);
					b[0] = (t == 1 || t == 4) ? 0 : t;
				}
			}

			if ((this.validationFlags & TimeValidityFlag) != 0) {
				b[0] &= ~NotTimeValidFlag;
				if (d != null) {
					for (int u = 0; u < d.Length; u++) {
						d[u] &= ~0x00000002;
					}
				}
			}
			if ((this.validationFlags & UsageFlag) != 0 && a[a.Count - 1].IsSameCertificate()) {
				b[0] &= ~UntrustedRootFlag;
				if (d != null) {
					for (int v = 0; v < d.Length; v++) {
						d[v] &= ~0x00000004;
					}
				}
			}

			// perform revocation checking based on the validation options selected
			try {
				await this.CheckRevocationAsync(a, d);
			} catch (PdfException w) {
				b[0] |= ProcessingErrorFlag;
				e = (uint)w.GetCode();
				c[0] = w.GetMessage();
			}

			// Finally set the return value to indicate whether or not the certificate passed all tests
			if ((b[0] & NotTimeValidFlag) != 0) {
				e = TlsConstants.ErrorCodeInternal;
				c[0] = "A required certificate is not within its validity period.";
			}
			else if ((b[0] & ProcessingErrorFlag) == 0) {
				if ((b[0] & ~(PolicyConstraintFlag | InvalidUsageFlag)) != 0) {
					e = TlsConstants.ErrorCodeUnsupported;
					c[0] = "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
				}
				else if ((b[0] & PolicyConstraintFlag) != 0) {
					e = TlsConstants.ErrorCodeUnsupported;
					c[0] = "The certificate or one of the certificates in the certificate chain has a policy constraints extension, and one of the issued certificates has a disallowed policy mapping extension or does not have a required issuance policies extension.";
				}
				else if ((b[0] & InvalidUsageFlag) != 0) {
					e = TlsConstants.ErrorCodeUnsupported;
					c[0] = "The certificate or certificate chain is not valid for its proposed usage.";
				}
				else {
					e = TlsConstants.ErrorCodeNone;
					c[0] = "OK";
				}
			}
			return e;
		}

		// Summary: 
		// remove the list of certs from the list
		void RemoveExcludedCertificates(List<Certificate2> a, string b) {
			// Exclusions are comma-separated SHA-256 thumbprints compared without regard to case.
			// Walking backwards keeps RemoveAt from skipping the element that shifts into the
			// removed slot.
			if (StringUtil.IsNullOrEmpty(b)) {
				return;
			}
			if (a == null) {
				return;
			}
			string[] c = StringUtil.Tokenize(b, ",", true, false);
			for (int d = a.Count - 1; d >= 0; d--) {
				for (int e = 0; e < c.Length; e++) {
					if (StringUtil.EqualsIgnoreCase(c[e], a[d].GetThumbprintSha256())) {
						a.RemoveAt(d);
						break;
					}
				}
			}
		}

		// Summary: 
		// returns true if the specified certificate is self-signed and trusted
		bool IsTrustedCertificate(Certificate2 a) {
			// Trust means an exact match with a user intermediate or, when the store is allowed, a
			// store certificate; the user roots list is not consulted here.
			List<Certificate2> b = this.GetIntermediateCertificates();
			if (b != null) {
				for (int c = 0; c < b.Count; c++) {
					if (CertificateBuilder.IsSameCertificate(a, b[c])) {
						return true;
					}
				}
			}
			if (allowTrustStore) {
				b = this.LoadStoreCertificates();
				if (b != null) {
					for (int d = 0; d < b.Count; d++) {
						if (CertificateBuilder.IsSameCertificate(a, b[d])) {
							return true;
						}
					}
				}
			}
			return false;
		}

		// Summary: 
		// check the revocation status of the first certificate over OCSP
		public async Task<bool> TryCheckOcspAsync(List<Certificate2> a, bool b, string c) {
			// Checks only a[0] and uses a[1] as its issuer if present; otherwise it passes null so
			// CheckOcsp can download the issuer. Returns false when skipped and true when the
			// check passes. Every failure, including a revocation, is rethrown with code 280.
			Certificate2 d = a[0];

			if (d.HasOcspNoCheck()) {
				return false; // nothing to do
			}

			if (d.GetOcspUrl().Length == 0) {
				if (b) {
					throw new PdfException(280, "OCSP check failed: OCSP is not supported by the certificate.");
				}
				return false;
			}

			// OCSP
			Certificate2 e = a.Count > 1 ? a[1] : null;
			try {
				await this.CheckOcspAsync(d, e, c);
			} catch (PdfException f) {
				throw new PdfException(280, f.GetMessage());
			}
			return true;
		}

		/// <summary>
		/// Sync twin of TryCheckOcspAsync with the same skip rules and the same rewrap to 280.
		/// </summary>
		public bool TryCheckOcsp(List<Certificate2> a, bool b, string c) {
			Certificate2 d = a[0];

			if (d.HasOcspNoCheck()) {
				return false; // nothing to do
			}

			if (d.GetOcspUrl().Length == 0) {
				if (b) {
					throw new PdfException(280, "OCSP check failed: OCSP is not supported by the certificate.");
				}
				return false;
			}

			// OCSP
			Certificate2 e = a.Count > 1 ? a[1] : null;
			try {
				this.CheckOcsp(d, e, c);
			} catch (PdfException f) {
				throw new PdfException(280, f.GetMessage());
			}
			return true;
		}

		// Summary: 
		// Perform POST over OCSP to check certificate's revocation status  
		public void CheckOcsp(Certificate2 a, Certificate2 b, string c) {
			// The issuer b is required. If it is null and the certificate names a CA issuers URL,
			// the issuer is downloaded, parsed, and taken as the first certificate whose
			// normalized subject equals the normalized issuer name of a. Any failure along that
			// path throws 280.
			if (a.HasOcspNoCheck()) {
				return; // nothing to do
			}

			string endpoint = a.GetOcspUrl();
			if (endpoint.Length == 0) {
				throw new PdfException(280, "OCSP check failed: OCSP is not supported by the certificate.");
			}

			string f = CertificateBuilder.NormalizeDistinguishedName(a.GetIssuerIdentifier());
			string g = a.GetCaIssuersUrl();
			if (b == null && g.Length > 0) {
				// get the issuer from the authority information access extension
				byte[] h = this.FetchBytes(a, b, OcspIssuerMethodName, g, null, null); // load the certificate from the URL
				if (h == null || h.Length == 0) {
					throw new PdfException(280, "Failed to get the issuer from the URL: " + g);
				}

				// decode the output
				CertificateStore i = new CertificateStore();
				try {
					CertificateBuilder.LoadKeyData(i, h, "");
				} catch (Exception) {
					throw new PdfException(280, "Failed to decode the issuer certificate");
				}

				// search for the issuer certificate
				ObjectList j = i.GetAllCertificates();
				for (int k = 0; k < j.Count; k++) {
					Certificate2 l = new Certificate2(((CertificateParser)j[k]).GetEncoded());
					string m = CertificateBuilder.NormalizeDistinguishedName(l.GetSubjectIdentifier());
					if (f.Equals(m)) {
						b = l; // found issuer
						break;
					}
				}
			}

			if (b == null) {
				throw new PdfException(280, "Failed to find the issuer of the certificate: " + a.GetSubjectIdentifier());
			}

			// specify the ocsp request
			OcspRequestor n = new OcspRequestor();
			n.SetResponderCertificate(b.GetEncodedData()); // issuer
			n.AddRequestedCertificate(a.GetEncodedData()); // certificate
			if (!StringUtil.IsNullOrEmpty(this.ocspRequestExtension)) {
				n.SetHashAlgorithmName(this.ocspRequestExtension);
			}

			// create the ocsp request
			byte[] o = n.BuildRequest();

			// specify headers
			List<string> p = new List<string>(); // headers
			// Header names and values alternate in one list; DownloadAsync reads them in pairs.
			p.Add("Content-Type");
			p.Add("application/ocsp-request");

			// send the request
			byte[] q = this.FetchBytes(a, b, OcspMethodName, endpoint, p, o);
			if (q == null || q.Length == 0) {
				throw new PdfException(280, "Failed to get a valid response from the OCSP endpoint: " + endpoint);
			}

			// parse response
			n.ParseResponse(q);
			List<SingleResponse> r = n.GetSingleResponses();
			// Exactly one status is expected because exactly one certificate was requested.
			if (r.Count != 1) {
				throw new PdfException(280, "OCSP response doesn't match request");
			}

			SingleResponse s = r[0];
			// Status 0 returns normally, status 1 is revoked and status 2 throws 280 as unknown.
			if (s.StatusKind != 0) { // not good
				if (s.StatusKind == 1) { // revoked
					// With a cut-off c, a revocation time later than c is accepted and the method
					// returns; one at or before c throws RevokedErrorCode. The revocation time
					// must match yyyyMMddHHmmss.
					if (!StringUtil.IsNullOrEmpty(c)) {
						// allow revoked certificates before a specified date
						DateTime t = Asn1Time.ParseDate(c);
						if (Asn1Time.ParseDateStrict(s.RevokedInfo.RevocationTime, new string[] { "yyyyMMddHHmmss" }, true).CompareTo(t) > 0) {
							return; // revoked after this date, but it's okay								
						}
					}
					throw new PdfException(RevokedErrorCode, "The certificate was revoked. The revocation date is: "
						+ s.RevokedInfo.RevocationTime
						+ ". Reason: " + s.RevokedInfo.Reason.ToString());
				}
				if (s.StatusKind == 2) { // unknown
					throw new PdfException(280, "Unknown certificate");
				}
			}
		}

		// Summary: 
		// Perform POST over OCSP to check certificate's revocation status  
		public async Task CheckOcspAsync(Certificate2 a, Certificate2 b, string c) {
			if (a.HasOcspNoCheck()) {
				return; // nothing to do
			}

			string endpoint = a.GetOcspUrl();
			if (endpoint.Length == 0) {
				throw new PdfException(280, "OCSP check failed: OCSP is not supported by the certificate.");
			}

			string f = CertificateBuilder.NormalizeDistinguishedName(a.GetIssuerIdentifier());
			string g = a.GetCaIssuersUrl();
			if (b == null && g.Length > 0) {
				// get the issuer from the authority information access extension
				byte[] h = await this.FetchBytesAsync(a, b, OcspIssuerMethodName, g, null, null); // load the certificate from the URL
				if (h == null || h.Length == 0) {
					throw new PdfException(280, "Failed to get the issuer from the URL: " + g);
				}

				// decode the output
				CertificateStore i = new CertificateStore();
				try {
					CertificateBuilder.LoadKeyData(i, h, "");
				} catch (Exception) {
					throw new PdfException(280, "Failed to decode the issuer certificate");
				}

				// search for the issuer certificate
				ObjectList j = i.GetAllCertificates();
				for (int k = 0; k < j.Count; k++) {
					Certificate2 l = new Certificate2(((CertificateParser)j[k]).GetEncoded());
					string m = CertificateBuilder.NormalizeDistinguishedName(l.GetSubjectIdentifier());
					if (f.Equals(m)) {
						b = l; // found issuer
						break;
					}
				}
			}

			if (b == null) {
				throw new PdfException(280, "Failed to find the issuer of the certificate: " + a.GetSubjectIdentifier());
			}

			// specify the ocsp request
			OcspRequestor n = new OcspRequestor();
			n.SetResponderCertificate(b.GetEncodedData()); // issuer
			n.AddRequestedCertificate(a.GetEncodedData()); // certificate
			if (!StringUtil.IsNullOrEmpty(this.ocspRequestExtension)) {
				n.SetHashAlgorithmName(this.ocspRequestExtension);
			}

			// create the ocsp request
			byte[] o = n.BuildRequest();

			// specify headers
			List<string> p = new List<string>(); // headers
			p.Add("Content-Type");
			p.Add("application/ocsp-request");

			// send the request
			byte[] q = await this.FetchBytesAsync(a, b, OcspMethodName, endpoint, p, o);
			if (q == null || q.Length == 0) {
				throw new PdfException(280, "Failed to get a valid response from the OCSP endpoint: " + endpoint);
			}

			// parse response
			n.ParseResponse(q);
			List<SingleResponse> r = n.GetSingleResponses();
			if (r.Count != 1) {
				throw new PdfException(280, "OCSP response doesn't match request");
			}

			SingleResponse s = r[0];
			if (s.StatusKind != 0) { // not good
				if (s.StatusKind == 1) { // revoked
					if (!StringUtil.IsNullOrEmpty(c)) {
						// allow revoked certificates before a specified date
						DateTime t = Asn1Time.ParseDate(c);
						if (Asn1Time.ParseDateStrict(s.RevokedInfo.RevocationTime, new string[] { "yyyyMMddHHmmss" }, true).CompareTo(t) > 0) {
							return; // revoked after this date, but it's okay								
						}
					}
					throw new PdfException(RevokedErrorCode, "The certificate was revoked. The revocation date is: "
						+ s.RevokedInfo.RevocationTime
						+ ". Reason: " + s.RevokedInfo.Reason.ToString());
				}
				if (s.StatusKind == 2) { // unknown
					throw new PdfException(280, "Unknown certificate");
				}
			}
		}

		// Summary: 
		// Perform GET over CRL to check certificate's revocation status
		public async Task CheckCrlsAsync(List<Certificate2> a, bool b, string c) {
			// Drops the last certificate when there are at least two and it reports
			// IsSameCertificate(). Each remaining certificate uses the next element as its issuer.
			// With b true, a certificate without CRL URLs throws; otherwise it is skipped. Every
			// failure is rethrown as 280, so a revocation loses its own code here.
			int count = a.Count;
			if (count > 1 && a[count - 1].IsSameCertificate()) {
				count--; // skip root
			}
			for (int d = 0; d < count; d++) {
				Certificate2 e = a[d];
				Certificate2 f = d + 1 < a.Count ? a[d + 1] : null;
				if (e.GetCrlUrls().Count == 0) {
					if (b) {
						throw new PdfException(280, "CRL check failed: CRL is not supported by the certificate.");
					}
					continue;
				}

				try {
					await this.CheckCrlAsync(e, f, c, CrlModeFirstSuccess);
				} catch (PdfException g) {
					throw new PdfException(280, g.GetMessage());
				}
			}
		}

		// Summary: 
		// Perform GET over CRL to check certificate's revocation status
		void CheckCrl(Certificate2 a, Certificate2 b, string c, int d) {
			// e is the list of CRL URLs, p collects the URLs tried for the final message, and f
			// counts the URLs that passed.
			List<string> e = a.GetCrlUrls(); // CRL Url
			byte[] o = null;
			string p = "";
			int f = 0;
			for (int q = 0; q < e.Count; q++) {
				try {
					string g = e[q];
					p = p + (q > 0 ? ", " : "") + g;
					o = this.FetchBytes(a, b, CrlMethodName, g, null, null); // load CRL
					if (o == null || o.Length == 0) {
						throw new PdfException(280, "Failed to get a valid response from the CRL endpoint: " + g);
					}

					CrlResponse h = new CrlResponse();
					h.Parse(o);
					// The CRL signature is verified only when an issuer is known. An exception
					// from the verifier counts as a failed signature.
					if (b != null) {
						bool i = false;
						try {
							i = CertificateBuilder.VerifySignatureWithKey(b, h.SignedData, h.Signature, h.SignatureAlgorithm);
						} catch (Exception) {
							// ignore
						}
						if (!i) {
							throw new PdfException(280, "Invalid signature over the CRL.");
						}
					}
					byte[] j = StringUtil.FromHex(a.GetSignatureAlgorithmName());
					// A revoked entry at or before the cut-off c throws RevokedErrorCode. One
					// dated after c breaks out of the entry loop, so this URL still counts as
					// passed.
					for (int k = 0; k < h.RevokedSerials.Count; k++) {
						if (CertificateBuilder.BytesEqualAsIntegers((byte[])h.RevokedSerials[k], j)) {
							if (!StringUtil.IsNullOrEmpty(c)) {
								// allow revoked certificates before a specified date
								DateTime l = Asn1Time.ParseDate(c);
								if (Asn1Time.ParseDateStrict((string)h.RevocationDates[k], new string[] { "yyyyMMddHHmmss" }, true).CompareTo(l)
									> 0) {
									break; // revoked after this date, but it's okay								
								}
							}
							throw new PdfException(RevokedErrorCode, "The certificate was revoked. The revocation date is: "
								+ h.RevocationDates[k]?.ToString());
						}
					}

					f++;
					// Under FirstSuccess the loop ends here; under Lenient and Strict the
					// remaining URLs are still fetched and checked.
					if (d == CrlModeFirstSuccess) {
						break; // success
					}
				} catch (PdfException m) {
					// Strict rethrows any failure. The other modes rethrow only revocations and
					// code 301 and swallow everything else, moving on to the next URL. For
					// example, with FirstSuccess and URLs u1, u2, an empty reply from u1 is
					// swallowed and a valid u2 ends with f = 1.
					if (d == CrlModeStrict) {
						throw m;
					}
					if (m.GetCode() == RevokedErrorCode) {
						throw m;
					}
					if (m.GetCode() == 301) {
						throw m;
					}
				} catch (Exception n) {
					if (d == CrlModeStrict) {
						throw new PdfException(280, PdfException.Describe(n));
					}
				}
			}

			// If every URL failed without a revocation, the error lists all URLs tried, separated
			// by commas.
			if (f == 0) {
				throw new PdfException(280, "Failed to get a valid response from the CRL endpoint: " + p);
			}
		}

		// Summary: 
		// Perform GET over CRL to check certificate's revocation status
		async Task CheckCrlAsync(Certificate2 a, Certificate2 b, string c, int d) {
			// Async twin of CheckCrl; the URL loop, signature rule, cut-off and mode handling are
			// identical.
			List<string> e = a.GetCrlUrls(); // CRL Url
			byte[] f = null;
			string g = "";
			int h = 0;
			for (int i = 0; i < e.Count; i++) {
				try {
					string j = e[i];
					g = g + (i > 0 ? ", " : "") + j;
					f = await this.FetchBytesAsync(a, b, CrlMethodName, j, null, null);
					if (f == null || f.Length == 0) {
						throw new PdfException(280, "Failed to get a valid response from the CRL endpoint: " + j);
					}
					CrlResponse k = new CrlResponse();
					k.Parse(f);
					if (b != null) {
						bool l = false;
						try {
							l = CertificateBuilder.VerifySignatureWithKey(b, k.SignedData, k.Signature, k.SignatureAlgorithm);
						} catch (Exception) {
							// ignore
						}
						if (!l) {
							throw new PdfException(280, "Invalid signature over the CRL.");
						}
					}
					byte[] m = StringUtil.FromHex(a.GetSignatureAlgorithmName());
					for (int n = 0; n < k.RevokedSerials.Count; n++) {
						if (CertificateBuilder.BytesEqualAsIntegers((byte[])k.RevokedSerials[n], m)) {
							if (!StringUtil.IsNullOrEmpty(c)) {
								// allow revoked certificates before a specified date
								DateTime o = Asn1Time.ParseDate(c);
								if (Asn1Time.ParseDateStrict((string)k.RevocationDates[n], new string[] { "yyyyMMddHHmmss" }, true).CompareTo(o)
									> 0) {
									break; // revoked after this date, but it's okay								
								}
							}
							throw new PdfException(RevokedErrorCode, "The certificate was revoked. The revocation date is: "
								+ k.RevocationDates[n]?.ToString());
						}
					}

					h++;
					if (d == CrlModeFirstSuccess) {
						break; // success
					}
				} catch (PdfException p) {
					if (d == CrlModeStrict) {
						throw p;
					}
					if (p.GetCode() == RevokedErrorCode) {
						throw p;
					}
					if (p.GetCode() == 301) {
						throw p;
					}
				} catch (Exception q) {
					if (d == CrlModeStrict) {
						throw new PdfException(280, PdfException.Describe(q));
					}
				}
			}

			if (h == 0) {
				throw new PdfException(280, "Failed to get a valid response from the CRL endpoint: " + g);
			}
		}

		// Summary: 
		// Validate the chain of certificates
		void CheckRevocation(List<Certificate2> a, int[] b) {
			// Nothing is checked when the mode is 0 or the chain is empty.
			if (this.revocationMode == 0 || a.Count == 0) {
				return; // nothing to do
			}

			int c = a.Count;
			Certificate2 d = a[c - 1];
			// The last certificate is not checked when it is self-signed in a chain of two or
			// more, or when it is locally trusted. It can still serve as h, the issuer of the
			// certificate before it.
			if ((c > 1 && d.IsSameCertificate()) || this.IsTrustedCertificate(d)) {
				c--; // skip root
			}
			PdfException e = null;
			for (int f = 0; f < c; f++) {
				try {
					Certificate2 g = a[f];
					Certificate2 h = f + 1 < a.Count ? a[f + 1] : null;
					bool i = !StringUtil.IsNullOrEmpty(g.GetOcspUrl());
					bool j = g.GetCrlUrls().Count > 0;
					// ModeCrlOnly and ModeOcspOnly skip certificates that lack that method.
					// ModeCrlThenOcsp runs Strict CRL and then OCSP for each method present, so
					// either one can fail the certificate.
					if (this.revocationMode == ModeCrlOnly) {
						if (!j) {
							continue; // no crl
						}
						this.CheckCrl(g, h, this.validationTime, CrlModeStrict);
					}
					else if (this.revocationMode == ModeOcspOnly) {
						if (!i) {
							continue; // no ocsp
						}
						this.CheckOcsp(g, h, this.validationTime);
					}
					else if (this.revocationMode == ModeCrlThenOcsp) {
						if (j) {
							this.CheckCrl(g, h, this.validationTime, CrlModeStrict);
						}
						if (i) {
							this.CheckOcsp(g, h, this.validationTime);
						}
					}
					else if (this.revocationMode == ModeCrlEndEntityOnly) {
						if (j) {
							this.CheckCrl(g, h, this.validationTime, CrlModeLenient);
						}
					}
					else if (this.revocationMode == ModeOcspEndEntityOnly) {
						if (i) {
							this.CheckOcsp(g, h, this.validationTime);
						}
					}
					else if (this.revocationMode == ModeCrlWithOcspFallback) {
						// The fallback modes try the first method, then the second only if the
						// first fails with anything other than a revocation or code 301. If no
						// attempted method passes, the certificate fails with 280.
						if (!j && !i) {
							continue; // no crl and no ocsp
						}
						if (j) {
							try {
								this.CheckCrl(g, h, this.validationTime, CrlModeLenient);
								continue;
							} catch (PdfException k) {
								if (k.GetCode() == RevokedErrorCode) {
									throw k;
								}
								if (k.GetCode() == 301) {
									throw k;
								}

							}
						}
						if (i) {
							try {
								this.CheckOcsp(g, h, this.validationTime);
								continue;
							} catch (PdfException l) {
								if (l.GetCode() == RevokedErrorCode) {
									throw l;
								}
								if (l.GetCode() == 301) {
									throw l;
								}
							}
						}
						throw new PdfException(280, "CRL/OCSP check failed for the certificate [" + g.GetSubjectIdentifier() + "]");
					}
					else if (this.revocationMode == ModeOcspWithCrlFallback) {
						if (!j && !i) {
							continue; // no crl and no ocsp
						}
						if (i) {
							try {
								this.CheckOcsp(g, h, this.validationTime);
								continue;
							} catch (PdfException m) {
								if (m.GetCode() == RevokedErrorCode) {
									throw m;
								}
								if (m.GetCode() == 301) {
									throw m;
								}
							}
						}
						if (j) {
							try {
								this.CheckCrl(g, h, this.validationTime, CrlModeLenient);
								continue;
							} catch (PdfException n) {
								if (n.GetCode() == RevokedErrorCode) {
									throw n;
								}
								if (n.GetCode() == 301) {
									throw n;
								}
							}
						}
						throw new PdfException(280, "CRL/OCSP check failed for the certificate [" + g.GetSubjectIdentifier() + "]");
					}
					else {
						// Bitwise branch. An EndEntity flag checks the method only where it
						// exists, while a Required flag also throws when the method is missing.
						// For example, 0x900 runs CRL where listed and throws for a certificate
						// without an OCSP URL.
						if ((this.revocationMode & CrlEndEntityFlag) != 0 || (this.revocationMode & CrlRequiredFlag) != 0) {
							if (!j) {
								if ((this.revocationMode & CrlRequiredFlag) != 0) {
									throw new PdfException(280, "CRL is not available for the certificate [" + g.GetSubjectIdentifier()
										+ "]");
								}
							}
							else {
								this.CheckCrl(g, h, this.validationTime, CrlModeFirstSuccess);
							}
						}

						if ((this.revocationMode & OcspEndEntityFlag) != 0 || (this.revocationMode & OcspRequiredFlag) != 0) {
							if (!i) {
								if ((this.revocationMode & OcspRequiredFlag) != 0) {
									throw new PdfException(280, "OCSP is not available for the certificate [" + g.GetSubjectIdentifier()
										+ "]");
								}
							}
							else {
								this.CheckOcsp(g, h, this.validationTime);
							}
						}
					}
				} catch (PdfException o) {
					// The revoked code is turned into 280, but per-certificate bit 0x1 still tells
					// a revocation apart from other failures (0x10). Without a result array the
					// first failure is thrown at once.
					bool p = o.GetCode() == RevokedErrorCode;
					if (p) {
						o = new PdfException(280, o.GetMessage());
					}
					if (b == null) {
						throw o;
					} // caller doesn't care about the results
					// With a result array every certificate is still checked; afterwards the first
					// error is thrown. For example, with certificate 1 revoked and certificate 2
					// unreachable, b[1] gets 0x1, b[2] gets 0x10, and certificate 1's error is
					// thrown.
					if (e == null)
						e = o; // store the first one
					b[f] |= p ? 0x00000001 : 0x00000010;
				}
			}
			if (e != null) {
				throw e; // the first error
			}
		}

		// Summary: 
		// Validate the chain of certificates
		async Task CheckRevocationAsync(List<Certificate2> a, int[] b) {
			// Async twin of CheckRevocation: same root skip, mode dispatch, fallback rules and
			// error collection, with each check awaited.
			if (this.revocationMode == 0 || a.Count == 0) {
				return; // nothing to do
			}

			int c = a.Count;
			Certificate2 d = a[c - 1];
			if ((c > 1 && d.IsSameCertificate()) || this.IsTrustedCertificate(d)) {
				c--; // skip root
			}
			PdfException e = null;
			for (int f = 0; f < c; f++) {
				try {
					Certificate2 g = a[f];
					Certificate2 h = f + 1 < a.Count ? a[f + 1] : null;
					bool i = !StringUtil.IsNullOrEmpty(g.GetOcspUrl());
					bool j = g.GetCrlUrls().Count > 0;
					if (this.revocationMode == ModeCrlOnly) {
						if (!j) {
							continue; // no crl
						}
						await this.CheckCrlAsync(g, h, this.validationTime, CrlModeStrict);
					}
					else if (this.revocationMode == ModeOcspOnly) {
						if (!i) {
							continue; // no ocsp
						}
						await this.CheckOcspAsync(g, h, this.validationTime);
					}
					else if (this.revocationMode == ModeCrlThenOcsp) {
						if (j) {
							await this.CheckCrlAsync(g, h, this.validationTime, CrlModeStrict);
						}
						if (i) {
							await this.CheckOcspAsync(g, h, this.validationTime);
						}
					}
					else if (this.revocationMode == ModeCrlEndEntityOnly) {
						if (j) {
							await this.CheckCrlAsync(g, h, this.validationTime, CrlModeLenient);
						}
					}
					else if (this.revocationMode == ModeOcspEndEntityOnly) {
						if (i) {
							await this.CheckOcspAsync(g, h, this.validationTime);
						}
					}
					else if (this.revocationMode == ModeCrlWithOcspFallback) {
						if (!j && !i) {
							continue; // no crl and no ocsp
						}
						if (j) {
							try {
								await this.CheckCrlAsync(g, h, this.validationTime, CrlModeLenient);
								continue;
							} catch (PdfException k) {
								if (k.GetCode() == RevokedErrorCode) {
									throw k;
								}
								if (k.GetCode() == 301) {
									throw k;
								}

							}
						}
						if (i) {
							try {
								await this.CheckOcspAsync(g, h, this.validationTime);
								continue;
							} catch (PdfException l) {
								if (l.GetCode() == RevokedErrorCode) {
									throw l;
								}
								if (l.GetCode() == 301) {
									throw l;
								}
							}
						}
						throw new PdfException(280, "CRL/OCSP check failed for the certificate [" + g.GetSubjectIdentifier() + "]");
					}
					else if (this.revocationMode == ModeOcspWithCrlFallback) {
						if (!j && !i) {
							continue; // no crl and no ocsp
						}
						if (i) {
							try {
								await this.CheckOcspAsync(g, h, this.validationTime);
								continue;
							} catch (PdfException m) {
								if (m.GetCode() == RevokedErrorCode) {
									throw m;
								}
								if (m.GetCode() == 301) {
									throw m;
								}
							}
						}
						if (j) {
							try {
								await this.CheckCrlAsync(g, h, this.validationTime, CrlModeLenient);
								continue;
							} catch (PdfException n) {
								if (n.GetCode() == RevokedErrorCode) {
									throw n;
								}
								if (n.GetCode() == 301) {
									throw n;
								}
							}
						}
						throw new PdfException(280, "CRL/OCSP check failed for the certificate [" + g.GetSubjectIdentifier() + "]");
					}
					else {
						if ((this.revocationMode & CrlEndEntityFlag) != 0 || (this.revocationMode & CrlRequiredFlag) != 0) {
							if (!j) {
								if ((this.revocationMode & CrlRequiredFlag) != 0) {
									throw new PdfException(280, "CRL is not available for the certificate [" + g.GetSubjectIdentifier()
										+ "]");
								}
							}
							else {
								await this.CheckCrlAsync(g, h, this.validationTime, CrlModeFirstSuccess);
							}
						}

						if ((this.revocationMode & OcspEndEntityFlag) != 0 || (this.revocationMode & OcspRequiredFlag) != 0) {
							if (!i) {
								if ((this.revocationMode & OcspRequiredFlag) != 0) {
									throw new PdfException(280, "OCSP is not available for the certificate [" + g.GetSubjectIdentifier()
										+ "]");
								}
							}
							else {
								await this.CheckOcspAsync(g, h, this.validationTime);
							}
						}
					}
				} catch (PdfException o) {
					bool p = o.GetCode() == RevokedErrorCode;
					if (p) {
						o = new PdfException(280, o.GetMessage());
					}
					if (b == null) {
						throw o;
					} // caller doesn't care about the results
					if (e == null) {
						e = o; // store the first one
					}
					b[f] |= p ? 0x00000001 : 0x00000010;
				}
			}
			if (e != null) {
				throw e; // the first error
			}
		}

		// Summary: 
		// Make requests to the specified server over HTTP or a file system
		byte[] FetchBytes(Certificate2 a, Certificate2 b, string c, string d, List<string> e, byte[] o) {
			// With a transport, the callback must add at least one element to p, since p[0] is
			// returned. Without one, the HTTP download is run synchronously through
			// AsyncResultHelper.RunSync.
			if (this.transport != null) {
				// callback
				List<byte[]> p = new List<byte[]>(); // byte[][]
				this.FetchViaTransport(a, b, c, d, e, o, p);
				return p[0];
			}
			else {
				return AsyncResultHelper.RunSync<byte[]>(CertificateChainValidator.DownloadAsync(d, e, o));
			}
		}

		// Summary: 
		// Make requests to the specified server over HTTP or a file system
		async Task<byte[]> FetchBytesAsync(Certificate2 a, Certificate2 b, string c, string d, List<string> e, byte[] o) {
			// Async twin of FetchBytes; the transport callback is still called synchronously, and
			// only the HTTP path is awaited.
			byte[] ret = null;
			if (this.transport != null) {
				// callback
				List<byte[]> p = new List<byte[]>(); // byte[][]
				this.FetchViaTransport(a, b, c, d, e, o, p);
				ret = p[0];
			}
			else {
				ret = await CertificateChainValidator.DownloadAsync(d, e, o);
			}
			return ret;
		}

		// Summary: 
		// Make requests to the specified server over HTTP or a file system
		static async Task<byte[]> DownloadAsync(string a, List<string> b, byte[] c) {
			// The method never throws: any failure, or a status other than 200, leaves the buffer
			// empty and returns an empty array. Callers treat an empty array as a failed fetch.
			HttpWebRequest wr = null;
			HttpWebResponse resp = null;
			System.IO.MemoryStream ms = new System.IO.MemoryStream();

			try {
				wr = (HttpWebRequest)WebRequest.Create(a);
				// A request with a body is sent as POST and one without as GET.
				wr.Method = c == null ? "GET" : "POST";

				wr.AllowAutoRedirect = true; // for redirected URL
				if (b != null) {
					// Headers arrive as name/value pairs. Content-Type goes through the
					// ContentType property, because HttpWebRequest does not accept it through
					// Headers.Add.
					for (int i = 0; i < b.Count; i += 2) {
						if (StringUtil.EqualsIgnoreCase(b[i], "Content-Type")) {
							wr.ContentType = b[i + 1];
						}
						else {
							wr.Headers.Add(b[i], b[i + 1]);
						}
					}
				}

				if (c != null) {
					wr.GetRequestStream().Write(c, 0, c.Length);
				}

				resp = (HttpWebResponse)(await wr.GetResponseAsync());
				if (resp.StatusCode == HttpStatusCode.OK) {
					System.IO.Stream s = resp.GetResponseStream();
					// The body is copied in 4 KB chunks until a read returns 0.
					byte[] buf = new byte[4096];  // 4k buffer.
					int nread = await s.ReadAsync(buf, 0, buf.Length);
					while (nread > 0) {
						ms.Write(buf, 0, nread);
						nread = await s.ReadAsync(buf, 0, buf.Length);
					}
				}
			}
			catch {
				// ignore
			}
			finally {
				// The response is closed on every path, including failures after it was received.
				if (resp != null) {
					resp.Close();
				}
			}
			return ms.ToArray();
		}

		// Summary: 
		// Make requests to the specified server over HTTP or a file system
		public void FetchViaTransport(Certificate2 a, Certificate2 b, string c, string d, List<string> e, byte[] o, List<byte[]> p) {
			// Does nothing when no transport is set, leaving p empty.
			if (this.transport != null) {
				// callback
				this.transport.SendEnvelope(a, b, c, d, e, o, p);
			}
		}
	}
}
