/*
 * Builds and validates an X.509 certificate chain. ValidateAsync may load trusted-list
 * certificates by issuer country, then calls BuildChain and then ValidateChainAsync, which checks
 * each link for blocking, trust, validity period and CA rules, and calls CheckRevocationAsync.
 * That method picks CheckCrlAsync and/or CheckOcspAsync, which get their data through
 * SendRequestAsync from embedded items, caches or the network. Problems are detail bits: 1
 * revoked, 2 outside validity, 4 unknown CA, 8 policy, 16 revocation failure, 32 blocked, 64
 * general failure, 256 no response. ToValidationResult and GetChainResult fold these into 1 valid,
 * 2 untrusted, 3 invalid, 4 undetermined or 0 unknown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
namespace PdfSigning
{
/// <summary>
/// Holds the settings, the certificate sets and the per-run state of one validator. Of the
/// interface members at the end, some forward notifications to the events listener, some log them,
/// and the rest have empty bodies.
/// </summary>
internal class CertificateValidator : DocumentBase, IFormFillEvents, ISslEvents, IAsyncStringOps
{
	/// <summary>
	/// Request kinds understood by SendRequestAsync: 1 fetches a CRL, 2 an issuer certificate and 3
	/// an OCSP response. The call sites pass these as literal numbers.
	/// </summary>
	private const int RequestCrl = 1;

	private const int RequestIssuerCertificate = 2;

	private const int RequestOcsp = 3;

	/// <summary>
	/// revocationCheckKind 0 to 6 selects a branch in CheckRevocationAsync. validationPolicy 0
	/// skips validation, 2 skips trust checks and 3 skips revocation. trustSources 0 is manual, 1
	/// local, 2 trusted lists and 3 both.
	/// </summary>
	private int revocationCheckKind,
	validationPolicy,
	trustSources;

	/// <summary>
	/// Option flags set through the setters below. ResetState restores a default for each of them
	/// except implicitlyTrustSelfSigned.
	/// </summary>
	private bool keyUsageCheckDisabled,
	skipIssuerCheck,
	allowWeakHash,
	cachedOnly,
	allowRevokedChain,
	allowUnlistedRoots,
	skipBasicConstraintsCheck,
	allowMissingRevocation,
	stopOnBlocked,
	implicitlyTrustSelfSigned,
	ignoreRevocationFlag,
	cacheEnabled,
	fullChainValidation,
	ignoreTimeValidity,
	strictTrust,
	allowUnknownCa,
	useSystemRoots,
	fetchOnline;

	/// <summary>
	/// Passed together with cachedOnly to the CertificateCache lookups of OCSP responses.
	/// </summary>
	private int cacheAgeLimit;

	/// <summary>
	/// Carries every network fetch made here: CRL downloads, OCSP queries, issuer certificate
	/// downloads and ReadStringAsync.
	/// </summary>
	private HttpRequester httpRequester;

	/// <summary>
	/// At 1, DebugLog passes only the start and finish summaries of a run; at 2 or more
	/// IsDebugEnabled is true and step-by-step detail is emitted.
	/// </summary>
	private int logLevel;

	/// <summary>
	/// The moment of the current run, set by ValidateAsync. GetValidationMoment formats it for the
	/// checks, and the embedded CRL and OCSP lookups use it directly.
	/// </summary>
	private Asn1Time validationTime;

	/// <summary>
	/// The certificate last passed to SendRequestAsync. When it changes, both lookup indexes are
	/// reset, and AppendFailedCertificate names it in error text.
	/// </summary>
	private Certificate2 currentCertificate;

	/// <summary>
	/// Embedded lookup state for currentCertificate: -1 means not yet searched, -2 means searched
	/// without a match, and 0 or more is the index into ocspResponses or crls.
	/// </summary>
	private int ocspIndex,
	crlIndex;

	/// <summary>
	/// When null, DebugLog, ReportError and the per-certificate callbacks do nothing, so validation
	/// runs silently.
	/// </summary>
	private IFieldAccess events;

	/// <summary>
	/// useCache controls CrlCache2 and CertificateCache; useEmbeddedRevocation controls whether the
	/// crls and ocspResponses lists are searched.
	/// </summary>
	private bool useCache,
	useEmbeddedRevocation;

	/// <summary>
	/// trustedCertificatesPath is a semicolon-separated list of bundle files handed to
	/// LoadPlatformCertificates. requiredExtendedKeyUsages is a comma-separated list that the
	/// end-entity certificate must fully contain; an empty value disables that check.
	/// </summary>
	private string trustedCertificatesPath,
	requiredExtendedKeyUsages;

	private bool defaultsApplied;

	/// <summary>
	/// Each entry is tested against certificate SHA-256 thumbprints in IsExcluded. A null or empty
	/// array turns exclusion off.
	/// </summary>
	private string[] excludedSerials;

	/// <summary>
	/// platformCertificates holds the loaded bundle contents. systemRootCertificates is a copy of
	/// them with excluded entries removed, rebuilt lazily whenever it is set back to null.
	/// </summary>
	private List<Certificate2> platformCertificates,
	systemRootCertificates;

	/// <summary>
	/// Program-added certificates. certificateInfos holds one parallel entry for each of them in
	/// the same order, because AddCertificate always adds to both lists.
	/// </summary>
	private IList<Certificate2> certificates = new List<Certificate2>();

	/// <summary>
	/// Explicitly trusted certificates. They are matched in ValidateChainAsync and used to extend
	/// the chain in BuildChain.
	/// </summary>
	private IList<Certificate2> trustedCertificates = new List<Certificate2>();

	/// <summary>
	/// Refilled on each run from the trusted lists; ValidateAsync clears it first, so earlier runs
	/// never leak into a new one.
	/// </summary>
	private IList<Certificate2> trustedListCertificates = new List<Certificate2>();

	/// <summary>
	/// Only BlockCertificates and ClearBlockedCertificates change this list; ResetState leaves it
	/// untouched.
	/// </summary>
	private IList<Certificate2> blockedCertificates = new List<Certificate2>();

	/// <summary>
	/// Embedded CRLs, kept free of duplicates by AddCrl and searched by FindCrlIndex.
	/// </summary>
	private IList<OcspSingleRequest> crls = new List<OcspSingleRequest>();

	/// <summary>
	/// Embedded OCSP responses; AddOcspResponse admits only those with status 0.
	/// </summary>
	private IList<OcspResponse> ocspResponses = new List<OcspResponse>();

	private IList<SignedCertificate> certificateInfos = new List<SignedCertificate>();

	private TrustedListLoader trustedListLoader = new TrustedListLoader();

	/// <summary>
	/// The CRLs actually used in the last run, whether embedded, cached or downloaded, exposed
	/// through GetCrlCount and GetCrl.
	/// </summary>
	private IList<OcspSingleRequest> usedCrls = new List<OcspSingleRequest>();

	/// <summary>
	/// The OCSP responses used in the last run, from any source, exposed through
	/// GetValidatedOcspCount and GetValidatedOcsp.
	/// </summary>
	private IList<OcspResponse> usedOcspResponses = new List<OcspResponse>();

	// The output list that contains the validated certificate chain.
	//
	public IList<Certificate2> chainCertificates = new List<Certificate2>();

	/// <summary>
	/// When empty, CheckOcspAsync leaves the requestor's hash algorithm as it is.
	/// </summary>
	private string ocspHashAlgorithm = "";

	/// <summary>
	/// Messages are assembled here and emitted by FlushLog, which also clears the buffer. The CRL
	/// and OCSP checks copy its text into errors before flushing, so the same text reaches both.
	/// </summary>
	private TextBuilder logBuffer = new TextBuilder();

	// The certificates collected while building the chain.
	//
	public IList<Certificate2> builtChain = new List<Certificate2>();

	// CTOR
	//
	public CertificateValidator()
	{
		// Hands this instance to the loader as its host; NotifyString and NotifyFault below are
		// the loader's logging path.
		trustedListLoader.SetHost(this);
		ResetState();
	}

	// Initialize
	//
	//  Assigns the event listener and the HTTP requester.
	//
	public void Initialize(IFieldAccess listener, HttpRequester requester)
	{
		events = listener;
		httpRequester = requester;
		// The reset runs after the listener and requester are assigned, so it restores defaults
		// without dropping them.
		ResetState();
	}

	// ResetState
	//
	//  Resets the value properties to the default values.
	//
	public void ResetState()
	{
		((ICollection<Certificate2>)certificates).Clear();
		((ICollection<Certificate2>)trustedCertificates).Clear();
		((ICollection<Certificate2>)trustedListCertificates).Clear();
		((ICollection<OcspSingleRequest>)crls).Clear();
		((ICollection<OcspResponse>)ocspResponses).Clear();
		((ICollection<SignedCertificate>)certificateInfos).Clear();
		// Default log level 1 emits only the summaries.
		logLevel = 1;
		// 6 is rcAnyOCSPOrCRL, the OCSP-first branch of CheckRevocationAsync.
		revocationCheckKind = 6;
		// 4 is vpBestEffort.
		validationPolicy = 4;
		// 3 is tsLocalAndTrustedLists, which enables both the trusted-list download and the system
		// roots.
		trustSources = 3;
		strictTrust = false;
		keyUsageCheckDisabled = false;
		skipIssuerCheck = false;
		allowWeakHash = false;
		cachedOnly = false;
		allowRevokedChain = false;
		allowUnlistedRoots = false;
		skipBasicConstraintsCheck = false;
		allowMissingRevocation = false;
		useSystemRoots = true;
		stopOnBlocked = false;
		allowUnknownCa = false;
		ignoreRevocationFlag = false;
		useCache = true;
		useEmbeddedRevocation = true;
		cacheEnabled = true;
		fullChainValidation = true;
		ignoreTimeValidity = false;
		fetchOnline = true;
		defaultsApplied = true;
		((ICollection<Certificate2>)chainCertificates).Clear();
		((ICollection<Certificate2>)builtChain).Clear();
		((ICollection<OcspSingleRequest>)usedCrls).Clear();
		((ICollection<OcspResponse>)usedOcspResponses).Clear();
		logBuffer.ClearText();
		cacheAgeLimit = 0;
		validationTime = null;
		currentCertificate = null;
		// -1 makes the next embedded lookup search the lists again.
		crlIndex = -1;
		ocspIndex = -1;

		// Restores the default bundle path. Unlike SetTrustedCertificatesPath, this assignment
		// leaves platformCertificates in place, so bundles already loaded stay cached.
		ResetTrustedCertificatesPath();
		requiredExtendedKeyUsages = "";
		excludedSerials = null;
		// Forces GetSystemRootCertificates to rebuild its copy, now with no exclusions.
		systemRootCertificates = null;
	}

	// ClearAddedCertificates
	//
	//  Clears the added certificate list.
	//
	public void ClearAddedCertificates()
	{
		((ICollection<Certificate2>)certificates).Clear();
		((ICollection<SignedCertificate>)certificateInfos).Clear();
	}

	// ClearTrustedCertificates
	//
	//  Clears the trusted certificates and the trusted list certificates.
	//
	public void ClearTrustedCertificates()
	{
		((ICollection<Certificate2>)trustedCertificates).Clear();
		((ICollection<Certificate2>)trustedListCertificates).Clear();
	}

	// ClearBlockedCertificates
	//
	//  Clears the blocked certificate list.
	//
	public void ClearBlockedCertificates()
	{
		((ICollection<Certificate2>)blockedCertificates).Clear();
	}

	// ClearCrls
	//
	//  Clears the CRLs.
	//
	public void ClearCrls()
	{
		((ICollection<OcspSingleRequest>)crls).Clear();
	}

	// ClearOcspResponses
	//
	//  Clears the OCSP responses.
	//
	public void ClearOcspResponses()
	{
		((ICollection<OcspResponse>)ocspResponses).Clear();
	}

	// AddTrustedCertificates
	//
	//  Adds a program-provided list of trusted certificates.
	//
	public void AddTrustedCertificates(IList<Certificate2> list)
	{
		// Entries are added as given, including nulls, whereas AddCertificates skips nulls by
		// going through AddCertificate.
		for(int count = ((ICollection<Certificate2>)list).Count, i = 0; i < count; i++)
		{
			((ICollection<Certificate2>)trustedCertificates).Add(list[i]);
		}
	}

	// AddCertificates
	//
	//  Adds a program-provided list of certificates.
	//
	public void AddCertificates(IList<Certificate2> list)
	{
		for(int i = 0; i < ((ICollection<Certificate2>)list).Count; i++)
		{
			// Routed through AddCertificate so that certificateInfos stays aligned with
			// certificates.
			AddCertificate(list[i]);
		}
	}

	// BlockCertificates
	//
	//  Adds a program-provided list of blocked certificates.
	//
	public void BlockCertificates(IList<Certificate2> list)
	{
		StringUtil.CopyList<Certificate2>(blockedCertificates, list);
	}

	// AddCertificate
	//
	//  Adds a certificate.
	//
	public void AddCertificate(Certificate2 certificate)
	{
		// A null certificate is ignored, which keeps both parallel lists the same length.
		if(certificate != null)
		{
			((ICollection<Certificate2>)certificates).Add(certificate);
			((ICollection<SignedCertificate>)certificateInfos).Add(PdfUtil.GetEntryOwner(certificate));
		}
	}


	// AddTrustedCertificate
	//
	//  Adds a certificate to the trusted certificates.
	//
	public void AddTrustedCertificate(Certificate2 certificate)
	{
		((ICollection<Certificate2>)trustedCertificates).Add(certificate);
	}

	// AddCrl
	//
	//  Adds an embedded CRL.
	//
	public void AddCrl(OcspSingleRequest crl)
	{
		// AddUniqueResource keeps the same CRL from being stored twice.
		PdfUtil.AddUniqueResource(crls, crl);
	}

	// AddOcspResponse
	//
	//  Adds an embedded OCSP response when its status is successful.
	//
	public void AddOcspResponse(OcspResponse response)
	{
		// Responses with any status other than 0 are dropped without notice.
		if(response.Status == 0)
		{
			PdfUtil.AddUniqueFont(ocspResponses, response);
		}
	}

	// GetOcspResponseCount
	//
	//  Gets the number of embedded OCSP responses.
	//
	public int GetOcspResponseCount()
	{
		return ((ICollection<OcspResponse>)ocspResponses).Count;
	}

	// GetCrlCount
	//
	//  Gets the number of CRLs used during the last validation.
	//
	public int GetCrlCount()
	{
		return ((ICollection<OcspSingleRequest>)usedCrls).Count;
	}

	// GetCrl
	//
	//  Gets a downloaded or cached CRL used during the last validation.
	//
	public OcspSingleRequest GetCrl(int index)
	{
		// The index must lie between 0 and GetCrlCount() - 1, and the list is refilled on every
		// run.
		return usedCrls[index];
	}

	// GetValidatedOcspCount
	//
	//  Gets the number of OCSP responses used during the last validation.
	//
	public int GetValidatedOcspCount()
	{
		return ((ICollection<OcspResponse>)usedOcspResponses).Count;
	}

	// GetValidatedOcsp
	//
	//  Gets a downloaded or cached OCSP response used during the last validation.
	//
	public OcspResponse GetValidatedOcsp(int index)
	{
		return usedOcspResponses[index];
	}

	// SetImplicitlyTrustSelfSigned
	//
	//  Sets whether to implicitly trust self-signed certificates.
	//
	public void SetImplicitlyTrustSelfSigned(bool value)
	{
		implicitlyTrustSelfSigned = value;
	}

	public void SetIgnoreRevocationFlag(bool value)
	{
		ignoreRevocationFlag = value;
	}

	public void SetCacheEnabled(bool value)
	{
		cacheEnabled = value;
	}

	// SetFullChainValidation
	//
	//  Sets whether explicitly trusted certificates are still fully validated.
	//
	//  The default value is true.
	//
	public void SetFullChainValidation(bool value)
	{
		fullChainValidation = value;
	}

	// SetUseCache
	//
	//  Sets whether cached CRLs and OCSP responses are used and stored.
	//
	//  The default value is true.
	//
	public void SetUseCache(bool value)
	{
		useCache = value;
	}

	// SetUseEmbeddedRevocation
	//
	//  Sets whether embedded CRLs and OCSP responses are used.
	//
	//  The default value is true.
	//
	public void SetUseEmbeddedRevocation(bool value)
	{
		useEmbeddedRevocation = value;
	}

	public void SetStrictTrust(bool value)
	{
		strictTrust = value;
	}

	public void SetAllowUnknownCa(bool value)
	{
		allowUnknownCa = value;
	}

	// SetCacheAgeLimit
	//
	//  The default value is 0.
	//
	public void SetCacheAgeLimit(int value)
	{
		// Passed as the age limit to the CertificateCache lookups in FetchCrlAsync and
		// FetchOcspAsync.
		cacheAgeLimit = value;
	}

	// SetRevocationCheckKind
	//
	//  Sets the kind of revocation checks to perform.
	//
	//  The default value is rcAnyOCSPOrCRL.
	//
	public void SetRevocationCheckKind(int value)
	{
		// Values 0 to 5 each have their own branch in CheckRevocationAsync; 6 and any other value
		// take the OCSP-first branch.
		revocationCheckKind = value;
	}

	// SetValidationPolicy
	//
	//  Sets the validation policy.
	//
	//  The default value is vpBestEffort.
	//
	public void SetValidationPolicy(int value)
	{
		// 0 is vpNone, 1 vpFull, 2 vpFullNoTrust, 3 vpFullNoRevocation and 4 vpBestEffort. In the
		// checks shown, 1 and 4 take the same paths.
		validationPolicy = value;
	}

	// SetRequireCertSigningUsage
	//
	//  When true, the CertSigning key usage of CA certificates is not checked.
	//
	//  The default value is false.
	//
	public void SetRequireCertSigningUsage(bool value)
	{
		keyUsageCheckDisabled = value;
	}

	public void SetSkipIssuerCheck(bool value)
	{
		skipIssuerCheck = value;
	}

	public void SetAllowWeakHash(bool value)
	{
		allowWeakHash = value;
	}

	// SetCachedOnly
	//
	//  The default value is false.
	//
	public void SetCachedOnly(bool value)
	{
		// Passed together with cacheAgeLimit to the CertificateCache lookups.
		cachedOnly = value;
	}

	public void SetAllowRevokedChain(bool value)
	{
		allowRevokedChain = value;
	}

	public void SetAllowUnlistedRoots(bool value)
	{
		allowUnlistedRoots = value;
	}

	// SetSkipBasicConstraintsCheck
	//
	//  Sets whether to skip the basic constraints check of CA certificates.
	//
	//  The default value is false.
	//
	public void SetSkipBasicConstraintsCheck(bool value)
	{
		skipBasicConstraintsCheck = value;
	}

	public void SetAllowMissingRevocation(bool value)
	{
		allowMissingRevocation = value;
	}

	// SetStopOnBlocked
	//
	//  The default value is false.
	//
	public void SetStopOnBlocked(bool value)
	{
		// When true, a blocked certificate still gets the remaining checks, revocation included.
		// When false, those checks are skipped. Either way bit 32 ends the chain loop after that
		// certificate, unless a trust match clears the bits.
		stopOnBlocked = value;
	}

	// SetUseSystemRoots
	//
	//  Sets whether the system root certificates are used.
	//
	//  The default value is true.
	//
	public void SetUseSystemRoots(bool value)
	{
		// When false, GetSystemRootCertificates returns null, so system roots neither extend nor
		// trust the chain.
		useSystemRoots = value;
	}

	// SetTrustSources
	//
	//  Sets the trust sources.
	//
	//  The default value is tsLocalAndTrustedLists.
	//
	public void SetTrustSources(int value)
	{
		// Values 2 and 3 trigger the trusted-list download in ValidateAsync; values 1 and 3 add
		// system roots through UsesLocalTrust.
		trustSources = value;
	}

	// SetTrustListSource
	//
	//  Sets the trusted list locations.
	//
	public void SetTrustListSource(string value)
	{
		// The locations are handed to the trusted list loader, which uses them on the next run's
		// download.
		trustedListLoader.SetListUrls(value);
	}

	// SetHashAlgorithm
	//
	//  Sets the OCSP hash algorithm.
	//
	public void SetHashAlgorithm(string value)
	{
		ocspHashAlgorithm = value;
	}

	public void SetFetchOnline(bool value)
	{
		fetchOnline = value;
	}

	// SetLogLevel
	//
	//  Sets the debug logging level.
	//
	//  The default value is 1.
	//
	public void SetLogLevel(int value)
	{
		// DebugLog forwards a message only when its level is at most this value.
		logLevel = value;
	}

	// SetTrustedCertificatesPath
	//
	//  Sets the location of the system certificate bundles.
	//
	public void SetTrustedCertificatesPath(string value)
	{
		// The cached bundles are dropped only when the path really changes and the platform is
		// Unix. On other platforms the new path is stored while any loaded bundles stay in use.
		if(trustedCertificatesPath != value)
		{
			if(Environment.OSVersion.Platform == PlatformID.Unix)
			{
				platformCertificates = null;
				systemRootCertificates = null;
			}
		}
		trustedCertificatesPath = value;
	}

	// SetExcludedSerials
	//
	//  Sets the blocked certificate identifiers.
	//
	public void SetExcludedSerials(string[] value)
	{
		// Clearing systemRootCertificates makes the next lookup reapply the exclusions.
		// platformCertificates is kept, so bundle files are not loaded again.
		excludedSerials = value;
		systemRootCertificates = null;
	}

	// ==========================================================================
	// Chain building and validation
	// ==========================================================================
	//

	// Reference: RFC5280, Section 6.
	//
	public void BuildChain(Certificate2 certificate, IList<Certificate2> extraCertificates, List<Certificate2> chain)
	{
		// Chain order is end entity first; each extension step below appends issuers from one
		// source.
		DebugLog(2, "Building certificate chain.");

		// Build the temporary certificates list.
		//
		Certificate2[] embedded = certificate.GetChain();
		bool completed;
		// Copies the chain that the certificate itself carries. The first excluded entry ends the
		// copy, so it and every entry after it are left out, and each kept entry also goes into
		// builtChain.
		for(int i = 0; i < embedded.Length; i++)
		{
			if(IsExcluded(embedded[i]))
			{
				break;
			}
			((ICollection<Certificate2>)builtChain).Add(embedded[i]);
			// Reads back the last builtChain entry, which is the one just added.
			Certificate2 added = builtChain[((ICollection<Certificate2>)builtChain).Count - 1];
			chain.Add(added);
		}
		// completed records only the results of the trusted and trusted-list extensions, so
		// program-added and extra certificates extend the chain without deciding whether system
		// roots are consulted.
		completed = false;
		// Excluded program-added certificates are filtered out before they can extend the chain.
		List<Certificate2> candidates = new List<Certificate2>();
		for(int i = 0; i < ((ICollection<Certificate2>)certificates).Count; i++)
		{
			Certificate2 candidate = certificates[i];
			if(!IsExcluded(candidate))
			{
				candidates.Add(candidate);
			}
		}
		if(candidates.Count > 0)
		{
			CertificateBuilder.TryExtendChain(chain, candidates);
		}
		if(extraCertificates != null)
		{
			List<Certificate2> extra = new List<Certificate2>();
			for(int i = 0; i < ((ICollection<Certificate2>)extraCertificates).Count; i++)
			{
				Certificate2 candidate = extraCertificates[i];
				if(!IsExcluded(candidate))
				{
					extra.Add(candidate);
				}
			}
			if(extra.Count > 0)
			{
				CertificateBuilder.TryExtendChain(chain, extra);
			}
		}
		// The extension order is program-added, extra, TrustedCerts, then trusted-list
		// certificates only if not yet completed, then system roots only if local trust applies
		// and the chain is still incomplete.
		if(((ICollection<Certificate2>)trustedCertificates).Count > 0)
		{
			// AsList casts the field back to List; this holds because every certificate list field
			// is created as a List.
			completed = CertificateBuilder.TryExtendChain(chain, AsList(trustedCertificates));
		}
		if(!completed && ((ICollection<Certificate2>)trustedListCertificates).Count > 0)
		{
			completed = CertificateBuilder.TryExtendChain(chain, AsList(trustedListCertificates));
		}
		// With trustSources 3 and TrustedCerts completing the chain, system roots are skipped;
		// with trustSources 2 they are never tried here.
		if(UsesLocalTrust() && !completed)
		{
			CertificateBuilder.TryExtendChain(chain, GetSystemRootCertificates());
		}
		LogChain(chain);
	}

	// ValidateAsync
	//
	//  Builds and validates the certificate chain.
	//
	//  Also returns the validation result and the validation details.
	//
	public async Task ValidateAsync(Certificate2 certificate, IList<Certificate2> extraCertificates, Asn1Time moment, int[] result, int[] details, TextBuilder errors)
	{
		// A null certificate yields result 0 (unknown) and details 0, with no logging and no
		// callbacks.
		if(certificate == null)
		{
			result[0] = 0;
			details[0] = 0;
			return;
		}

		// A null moment is replaced by Asn1Time.Create(), and the value becomes the run's
		// validationTime, so every later check in the run uses the same moment.
		if(moment == null)
		{
			moment = Asn1Time.Create();
		}
		validationTime = moment;
		// Formatted as yyyyMMddHHmmssZ; this string goes to every check and every listener
		// callback of the run.
		string momentText = GetValidationMoment();

		logBuffer.AppendText("Starting validation of certificate ");
		AppendCertificate(certificate, logBuffer);
		logBuffer.AppendText(" with validation moment ");
		logBuffer.AppendText(momentText);
		FlushLog(1);

		if(IsDebugEnabled())
		{
			LogValidationPolicy();
		}

		((ICollection<Certificate2>)chainCertificates).Clear();
		((ICollection<Certificate2>)builtChain).Clear();
		((ICollection<OcspSingleRequest>)usedCrls).Clear();
		((ICollection<OcspResponse>)usedOcspResponses).Clear();
		((ICollection<Certificate2>)trustedListCertificates).Clear();

		// The per-run lists above are cleared, so the Get accessors describe only this run; result
		// and details start at 0.
		result[0] = 0;
		details[0] = 0;

		// vpNone still builds the chain and reports each link to the listener, but runs no checks
		// on it.
		bool noValidation = validationPolicy == 0;
		// Trusted lists are loaded only when trust checks will happen (policy neither 0 nor 2) and
		// the trust sources include lists (2 or 3).
		if(!noValidation && validationPolicy != 2 && (trustSources == 2 || trustSources == 3))
		{
			int i;
			List<string> countries = new List<string>();

			// Countries are the C component of the issuer name of the certificate and of every
			// program-added certificate, without repeats. For example, a DE issuer plus added
			// certificates from DE and FR gives [DE, FR], and a name without C adds nothing.
			string country = CertificateBuilder.GetDnComponentValue(certificate.GetIssuerIdentifier(), "C");
			if(country.Length > 0)
			{
				countries.Add(country);
			}

			for(i = 0; i < ((ICollection<Certificate2>)certificates).Count; i++)
			{
				country = CertificateBuilder.GetDnComponentValue(certificates[i].GetIssuerIdentifier(), "C");
				if(country.Length > 0 && !countries.Contains(country))
				{
					countries.Add(country);
				}
			}

			logBuffer.AppendText("Getting trusted certificates from EU Trusted List for country [");

			int countryCount = countries.Count;
			string[] countryCodes = new string[countryCount];

			for(int p = 0; p < countryCount; p++)
			{
				string code = countries[p];
				countryCodes[p] = code;
				if(p > 0)
				{
					logBuffer.AppendText(", ");
				}
				logBuffer.AppendText(code);
			}

			logBuffer.AppendText("].");
			FlushLog(2);

			// The loader returns text that AppendParsedItems parses into certificates appended to
			// builtChain.
			string listData = await trustedListLoader.LoadTrustedListsAsync(countryCodes);

			// Counting before and after isolates the newly parsed certificates: with 0 entries
			// before and 5 after, indexes 0 to 4 are copied to trustedListCertificates. These
			// precede the embedded chain that BuildChain appends to builtChain afterwards.
			int before = ((ICollection<Certificate2>)builtChain).Count;
			CertificateBuilder.AppendParsedItems(listData, builtChain);
			int added = ((ICollection<Certificate2>)builtChain).Count - before;
			for(i = 0; i < added; i++)
			{
				Certificate2 listed = builtChain[before + i];
				((ICollection<Certificate2>)trustedListCertificates).Add(listed);
			}
		}

		// Fresh lookup state for the run; -1 makes the first request for a certificate search the
		// embedded lists.
		currentCertificate = null;
		crlIndex = -1;
		ocspIndex = -1;
		// Collects CRL and OCSP failure text; it is appended to errors only when the final result
		// is not valid.
		TextBuilder innerErrors = new TextBuilder();

		// Stays 0 unless ValidateChainAsync returns normally. It then holds the chain length after
		// any truncation, which limits the aggregation below.
		int validated = 0;
		int[] results = null;
		int[] chainDetails = null;
		try
		{
			List<Certificate2> chain = new List<Certificate2>();
			BuildChain(certificate, extraCertificates, chain);

			// chainCertificates is a separate list object, so a later truncation of chain inside
			// ValidateChainAsync does not shorten it.
			StringUtil.CopyList<Certificate2>(chainCertificates, chain);

			if(noValidation)
			{
				// Without validation, the listener still receives each link, with result and
				// details 0.
				if(events != null)
				{
					int count = ((ICollection<Certificate2>)chainCertificates).Count;
					int[] itemResult = new int[1];
					int[] itemDetails = new int[1];
					for(int i = 0; i < count; i++)
					{
						itemResult[0] = 0;
						itemDetails[0] = 0;
						Certificate2 item = chainCertificates[i];
						events.SetFieldArrays(item.GetPemData(), item.GetSubjectIdentifier(), item.GetIssuerIdentifier(), momentText, itemResult, itemDetails);
					}
				}
				errors.SetText("No chain validation is attempted at all.");
				DebugLog(1, errors.GetText());
				result[0] = 0;
				details[0] = 0;
				return;
			}

			DebugLog(2, "Starting chain validation.");

			// Both arrays are sized before any truncation; entries past an early break keep their
			// initial 0.
			results = new int[chain.Count];
			chainDetails = new int[chain.Count];

			await ValidateChainAsync(chain, results, chainDetails, innerErrors);
			validated = chain.Count;
			DebugLog(2, "Finished chain validation.");

			if(IsDebugEnabled())
			{
				LogValidationDetails(chainCertificates, results, chainDetails);
			}
		}
		catch(PdfException ex)
		{
			// Any PdfException from building or validating ends the run and is reported with code
			// 830. Code 301 sets result 4 and details 64 and is thrown again; any other code gives
			// result 3 and details 64.
			errors.ClearText();
			errors.AppendText("Failed to verify certificate chain for certificate ");
			AppendFailedCertificate(errors, certificate);
			errors.AppendText(". Error code: ");
			errors.AppendInt(ex.GetCode());
			errors.AppendText(", Error: ");
			errors.AppendText(PdfException.GetMessage(ex));
			ReportError(830, errors.GetText());
			if(PdfException.GetErrorCode(ex) == 301)
			{
				result[0] = 4;
				details[0] = 64;
				throw new PdfException(301, "Interrupted.");
			}
			else
			{
				result[0] = 3;
				details[0] = 64;
				return;
			}
		}

		// Details of all validated links are OR-ed together: bit 4 from the root and bit 16 from
		// an intermediate give 20.
		for(int i = 0; i < validated; i++)
		{
			details[0] |= chainDetails[i];
		}

		// GetChainResult looks only at the first validated entries.
		result[0] = GetChainResult(results, validated);
		logBuffer.AppendText("Finished validation of certificate ");
		AppendCertificate(certificate, logBuffer);
		logBuffer.AppendText(". Result: ");
		logBuffer.AppendText(CertificateValidator.ToResultText(result[0]));
		logBuffer.AppendText(". Details: ");
		CertificateValidator.DescribeDetails(details[0], logBuffer);
		FlushLog(1);

		// Everything but 1 is reported, including 2 (valid but untrusted).
		if(result[0] != 1)
		{
			errors.ClearText();
			errors.AppendText("Failed to verify certificate chain for certificate ");
			AppendFailedCertificate(errors, certificate);
			errors.AppendText(". Result: ");
			errors.AppendText(CertificateValidator.ToResultText(result[0]));
			errors.AppendText(". Details: ");
			CertificateValidator.DescribeDetails(details[0], errors);
			if(innerErrors.TextLength() > 0)
			{
				errors.AppendText(". Inner error: ");
				errors.AppendText(innerErrors.GetText());
			}
			ReportError(830, errors.GetText());
		}
	}

	// IgnoresTimeValidity
	//
	//  Returns true if the time validity of the certificates is ignored.
	//
	private bool IgnoresTimeValidity()
	{
		return ignoreTimeValidity;
	}

	private string GetValidationMoment()
	{
		if(validationTime != null)
		{
			return validationTime.FormatOffset("yyyyMMddHHmmssZ");
		}
		else
		{
			return "";
		}
	}

	/// <summary>
	/// Checks each chain entry in order, end entity first, and writes a result and detail bits per
	/// index. It may shorten chain when a trusted link ends validation early.
	/// </summary>
	private async Task ValidateChainAsync(List<Certificate2> chain, int[] results, int[] details, TextBuilder errors)
	{
		string moment = GetValidationMoment();
		int count = chain.Count,
		blockedCount = ((ICollection<Certificate2>)blockedCertificates).Count;

		// Results start at 0 (unknown), so entries left unvisited by an early break count as
		// unknown in GetChainResult.
		for(int i = 0; i < count; i++)
		{
			results[i] = 0;
		}

		for(int index = 0; index < count; index++)
		{
			Certificate2 current = chain[index];

			logBuffer.AppendText("Starting validation of certificate ");
			AppendCertificate(current, logBuffer);
			logBuffer.AppendText(" (");
			logBuffer.AppendInt(index + 1);
			logBuffer.AppendText(" of ");
			logBuffer.AppendInt(count);
			logBuffer.AppendText(")");
			FlushLog(2);

			bool skip = false;
			int previousResult,
			previousDetails,
			k;

			// Check if this certificate is blocked.
			//
			for(k = 0; k < blockedCount; k++)
			{
				if(CertificateBuilder.IsSameCertificate(blockedCertificates[k], current))
				{
					// Bit 32 alone maps to result 3 and later stops the loop.
					details[index] |= 32;
					DebugLog(2, "This certificate is blocked.");
					if(stopOnBlocked)
					{
						break;
					}
					else
					{
						skip = true;
						break;
					}
				}
			}

			bool trusted = false;

			if(!skip)
			{
				// Under vpFullNoTrust (2), nothing is ever marked trusted.
				if(validationPolicy != 2)
				{
					if(PdfUtil.IndexOfEntry(trustedCertificates, current) >= 0)
					{
						DebugLog(2, "This certificate was found in TrustedCerts.");
						trusted = true;
					}

					if(PdfUtil.IndexOfEntry(trustedListCertificates, current) >= 0)
					{
						DebugLog(2, "This certificate was found in a Trusted List.");
						trusted = true;
					}

					// System roots apply only for trust sources 1 or 3, and the list is null when
					// system roots are disabled.
					if(UsesLocalTrust())
					{
						List<Certificate2> roots = GetSystemRootCertificates();
						if(roots != null)
						{
							// The loop keeps running after a match; trusted simply stays true.
							for(k = 0; k < roots.Count; k++)
							{
								if(CertificateBuilder.IsSameCertificate(current, roots[k]))
								{
									DebugLog(2, "This certificate was found in system Trusted Root Certification Authorities.");
									trusted = true;
								}
							}
						}
					}
				}
			}

			// A trusted certificate is not checked further unless full chain validation is enabled.
			//
			if(trusted)
			{
				// A trust match wipes earlier bits, including bit 32 set when stopOnBlocked let
				// the checks continue.
				details[index] = 0;
				if(!fullChainValidation)
				{
					skip = true;
				}
			}

			if(!skip)
			{
				// Only the last entry must be a trust anchor, so an untrusted intermediate never
				// gets bit 4.
				if(!trusted && index == count - 1)
				{
					if(validationPolicy == 2)
					{
						DebugLog(2, "This certificate is treated as trusted because ValidationPolicy is set to vpFullNoTrust.");
					}
					else if(implicitlyTrustSelfSigned && current.IsSameCertificate())
					{
						DebugLog(2, "This certificate is treated as trusted because ImplicitlyTrustSelfSignedCertificates is true.");
					}
					else
					{
						// Bit 4 alone maps to result 2 (valid but untrusted) in
						// ToValidationResult.
						details[index] |= 4;
						DebugLog(2, "This certificate is not trusted by the trust provider.");
					}
				}

				if(!trusted)
				{
					// CheckValidityAt returns 0 inside the validity period. Trusted certificates
					// skip this check even when fullChainValidation is on.
					if(current.CheckValidityAt(moment) == 0)
					{
						DebugLog(2, "This certificate is within its validity period.");
					}
					else if(IgnoresTimeValidity())
					{
						DebugLog(2, "This certificate is not within its validity period, but this is ignored because IgnoreTimeValidity is true.");
					}
					else
					{
						details[index] |= 2;
						DebugLog(2, "This certificate is not within its validity period.");
					}
				}

				// At index 1 or more, the certificate signed the previous entry, so both CA rules
				// apply; either failure sets bit 8.
				if(index > 0)
				{
					// Check basic constraints -> all CA certificates must contain the CA:true flag
					//
					if(!skipBasicConstraintsCheck)
					{
						BasicConstraints constraints = new BasicConstraints();

						byte[] extension = current.GetExtensionValue("2.5.29.19");
						if(extension != null && extension.Length > 0)
						{
							Asn1Reader reader = new Asn1Reader(extension);
							constraints.Read(reader);
						}

						if(!constraints.IsCa)
						{
							details[index] |= 8;
							DebugLog(2, "This certificate cannot be used as a CA. Basic constraints are violated.");
						}
					}

					// Check key usage -> all CA certificates must contain the keyCertSign usage flag
					//
					// From RFC5280: If the keyUsage extension is present, then the subject public key MUST NOT be used to verify signatures on certificates or CRLs unless the corresponding keyCertSign or cRLSign bit is asserted.
					//

					int version = GetCertificateVersion(current);

					// GetCertificateVersion reports 3 for anything other than V1 or V2, so the key
					// usage check covers those certificates.
					if(!keyUsageCheckDisabled && version >= 3)
					{
						// Matched by substring against the textual key usage list.
						if(!current.GetKeyUsageText().Contains("Certificate Signing"))
						{
							details[index] |= 8;
							DebugLog(2, "This certificate does not contain the required key usage CertSigning.");
						}
					}

					if((details[index] & 8) == 0)
					{
						DebugLog(2, "The CA constraints are valid.");
					}
				}

				// Applies to the end entity only. Each comma-separated required usage that is
				// missing from the certificate's own list sets bit 8 and is logged; with required
				// "a,b" and present "a", only b is flagged.
				if(index == 0 && !StringUtil.IsNullOrEmptyText(requiredExtendedKeyUsages))
				{
					string[] required = StringUtil.Split(requiredExtendedKeyUsages, ",");

					// Check that the end-entity certificate contains all of the required extended key usages.
					//
					string[] present = StringUtil.Split(current.GetExtendedKeyUsage(), ",");

					for(k = 0; k < required.Length; k++)
					{
						if(!StringUtil.ContainsItem(present, required[k]))
						{
							details[index] |= 8;
							logBuffer.AppendText("This certificate does not contain the required key usage ");
							logBuffer.AppendText(required[k]);
							FlushLog(2);
						}
					}
				}
			}

			int[] itemResult = new int[1];
			int[] itemDetails = new int[1];

			// The result is derived before revocation. The one-element arrays let the listener
			// overwrite both values later.
			itemResult[0] = ToValidationResult(details[index]);
			itemDetails[0] = details[index];

			// The order of these tests decides which reason is logged; a trusted link without full
			// validation wins over the skip flag.
			if(trusted && !fullChainValidation)
			{
				DebugLog(2, "Revocation checks will not occur because this certificate is trusted.");
			}
			else if(skip)
			{
				DebugLog(2, "Revocation checks will not occur because the skip flag is true.");
			}
			else if(validationPolicy == 3)
			{
				DebugLog(2, "Revocation checks will not occur because ValidationPolicy is set to vpFullNoRevocation.");
			}
			else
			{
				// The issuer of the certificate may be 'next' in the provided list of certificates, but may not be the issuer in the end.
				//
				Certificate2 issuer = null;
				// The next entry is passed as issuer. For the last entry the issuer is null, and
				// the CRL code then falls back to a self-signed certificate while the OCSP code
				// downloads one.
				if(index + 1 < count)
				{
					issuer = chain[index + 1];
				}

				await CheckRevocationAsync(current, issuer, moment, itemDetails, errors);
				// The result is computed while bit 256 is still set, so details 16|256 = 272 give
				// result 4 (cannot be established). The bit is then cleared, and the reported
				// details show 16 only.
				itemResult[0] = ToValidationResult(itemDetails[0]);
				if((itemDetails[0] & 256) != 0)
				{
					itemDetails[0] = itemDetails[0] & ~256;
				}
			}

			// Snapshot taken before the callback, so edits made by the listener can be detected
			// and logged.
			previousResult = itemResult[0];
			previousDetails = itemDetails[0];

			if(events != null)
			{
				// The listener may edit itemResult and itemDetails; the edited values are what
				// gets stored below.
				events.SetFieldArrays(current.GetPemData(), current.GetSubjectIdentifier(), current.GetIssuerIdentifier(), moment, itemResult, itemDetails);
			}

			if(previousResult != itemResult[0] || previousDetails != itemDetails[0])
			{
				if(IsDebugEnabled())
				{
					logBuffer.AppendText("Chain validation result was modified by the user. From ValidationResult: ");
					logBuffer.AppendText(CertificateValidator.ToResultText(previousResult));
					logBuffer.AppendText(", ValidationDetails: ");
					CertificateValidator.DescribeDetails(previousDetails, logBuffer);
					logBuffer.AppendText(" to ValidationResult: ");
					logBuffer.AppendText(CertificateValidator.ToResultText(itemResult[0]));
					logBuffer.AppendText(", ValidationDetails: ");
					CertificateValidator.DescribeDetails(itemDetails[0], logBuffer);
					logBuffer.AppendText("");
					FlushLog(2);
				}
			}

			results[index] = itemResult[0];
			details[index] = itemDetails[0];

			logBuffer.AppendText("Finished checking certificate ");
			AppendCertificate(current, logBuffer);
			logBuffer.AppendText(" with ValidationResult: ");
			logBuffer.AppendText(CertificateValidator.ToResultText(itemResult[0]));
			logBuffer.AppendText(", ValidationDetails: ");
			CertificateValidator.DescribeDetails(itemDetails[0], logBuffer);
			FlushLog(2);

			// A clean trusted link without full validation ends the chain, and later entries are
			// removed from chain, so validated counts only up to it. A chain of 3 with a trusted
			// intermediate at index 1 ends with length 2.
			if(trusted && itemDetails[0] == 0 && !fullChainValidation && index < count - 1)
			{
				DebugLog(2, "This certificate is trusted and valid. Skipping the remaining certificates in the chain.");

				// Remove the remaining certificates since the trusted certificate is valid.
				//
				for(k = count - 1; k > index; k--)
				{
					((IList<Certificate2>)chain).RemoveAt(chain.Count - 1);
				}

				break;
			}

			// Stop processing the chain further -> it is invalid already
			//
			if((itemDetails[0] & 1) != 0 || (itemDetails[0] & 2) != 0 || (itemDetails[0] & 32) != 0)
			{
				if(index < count - 1)
				{
					DebugLog(2, "Will stop processing the remaining certificates in the chain because this certificate is revoked, expired, or blocked.");
					break;
				}
			}
		}
	}

	// CheckRevocationAsync
	//
	//  Performs the revocation checks chosen by the revocation check kind.
	//
	private async Task CheckRevocationAsync(Certificate2 certificate, Certificate2 issuer, string moment, int[] details, TextBuilder errors)
	{
		// Each check writes into its own array, so CRL and OCSP outcomes can be merged or
		// discarded separately.
		int[] crlDetails = new int[1];
		int[] ocspDetails = new int[1];

		// 4, rcAnyOCSP: the single OCSP check runs in any-endpoint mode.
		if(revocationCheckKind == 4)
		{
			await CheckOcspAsync(certificate, issuer, moment, false, ocspDetails, errors);
			details[0] |= ocspDetails[0];
		}
		else if(revocationCheckKind == 1)
		{
			// 1, rcAllOCSP: the single OCSP check runs with requireAll set.
			await CheckOcspAsync(certificate, issuer, moment, true, ocspDetails, errors);
			details[0] |= ocspDetails[0];
		}
		else if(revocationCheckKind == 0)
		{
			// 0, rcAllCRL: the bits of every CRL endpoint are merged.
			await CheckCrlAsync(certificate, issuer, moment, true, crlDetails, errors);
			details[0] |= crlDetails[0];
		}
		else if(revocationCheckKind == 3)
		{
			// 3, rcAnyCRL: one clean CRL endpoint is enough.
			await CheckCrlAsync(certificate, issuer, moment, false, crlDetails, errors);
			details[0] |= crlDetails[0];
		}
		else if(revocationCheckKind == 2)
		{
			// 2, rcAllCRLAndOCSP: OCSP runs only if every CRL endpoint came back clean, and both
			// sets of bits are merged.
			await CheckCrlAsync(certificate, issuer, moment, true, crlDetails, errors);
			if(crlDetails[0] == 0)
			{
				await CheckOcspAsync(certificate, issuer, moment, true, ocspDetails, errors);
			}
			details[0] |= crlDetails[0];
			details[0] |= ocspDetails[0];
		}
		else if(revocationCheckKind == 5)
		{
			// 5, rcAnyCRLOrOCSP: a clean CRL result ends the check, and a revoked one returns only
			// the CRL bits. Any other CRL outcome is dropped and OCSP decides, so a failed
			// download (272) followed by a good OCSP answer leaves details unchanged.
			if(certificate.GetCrlUrls().Count > 0)
			{
				await CheckCrlAsync(certificate, issuer, moment, false, crlDetails, errors);
				if(crlDetails[0] == 0)
				{
					return;
				}
				if((crlDetails[0] & 1) != 0)
				{
					details[0] |= crlDetails[0];
					return;
				}
			}
			else
			{
				DebugLog(2, "Skipping revocation check via CRL because no endpoint is present.");
			}

			await CheckOcspAsync(certificate, issuer, moment, false, ocspDetails, errors);
			details[0] |= ocspDetails[0];
		}
		else
		{
			// 6 and unknown values mirror branch 5 with OCSP tried first.
			if(!StringUtil.IsNullOrEmptyText(certificate.GetOcspUrl()))
			{
				await CheckOcspAsync(certificate, issuer, moment, false, ocspDetails, errors);
				if(ocspDetails[0] == 0)
				{
					return;
				}
				if((ocspDetails[0] & 1) != 0)
				{
					details[0] |= ocspDetails[0];
					return;
				}
			}
			else
			{
				DebugLog(2, "Skipping revocation check via OCSP because no endpoint is present.");
			}

			await CheckCrlAsync(certificate, issuer, moment, false, crlDetails, errors);
			details[0] |= crlDetails[0];
		}
	}

	// CheckCrlAsync
	//
	//  Checks the revocation status of the certificate against the CRLs of all its endpoints.
	//
	private async Task CheckCrlAsync(Certificate2 certificate, Certificate2 issuer, string moment, bool requireAll, int[] details, TextBuilder errors)
	{
		List<string> urls = certificate.GetCrlUrls();
		int count = urls.Count;
		if(count == 0)
		{
			DebugLog(2, "Skipping revocation check via CRL because no endpoint is present.");
			return;
		}

		DebugLog(2, "Starting revocation check via CRL.");
		byte[] response = null;
		// Bits per endpoint, combined at the end according to requireAll.
		int[] endpointDetails = new int[count];

		for(int i = 0; i < count; i++)
		{
			string url = urls[i];
			logBuffer.AppendText("Starting CRL check from endpoint ");
			logBuffer.AppendText(url);
			FlushLog(2);

			int errorCode = 0;
			string errorText = "";
			try
			{
				// Kind 1 makes SendRequestAsync go through FetchCrlAsync, which may answer from
				// embedded data or the cache instead of the network.
				response = await SendRequestAsync(certificate, issuer, 1, url, null, null);
			}
			catch(PdfException ex)
			{
				// Code 301 ends the whole run. Any other code is recorded and handled like an
				// empty response.
				if(ex.GetCode() == 301)
				{
					throw;
				}
				errorCode = ex.GetCode();
				errorText = PdfException.GetMessage(ex);
			}

			// An error, a null response and an empty response all give this endpoint 16|256.
			if(errorText.Length > 0 || response == null || response.Length == 0)
			{
				logBuffer.AppendText("Failed to get a valid response from the CRL endpoint: ");
				logBuffer.AppendText(url);
				if(errorText.Length > 0)
				{
					logBuffer.AppendText(" Error: ");
					logBuffer.AppendInt(errorCode);
					logBuffer.AppendText(", ");
					logBuffer.AppendText(errorText);
				}
				// errors receives a copy of the buffer before FlushLog clears it.
				errors.AppendText(logBuffer.GetText());
				errors.AppendChar('\n');
				FlushLog(2);
				endpointDetails[i] |= 16;
				endpointDetails[i] |= 256;
			}
			else
			{
				DebugLog(2, "Finished obtaining CRL.");
				try
				{
					OcspSingleRequest crl = new OcspSingleRequest();
					Asn1Reader reader = new Asn1Reader(response);
					crl.Read(reader);
					// With no issuer passed and certificate.IsSameCertificate() true, the
					// certificate itself is taken as the CRL signer.
					Certificate2 crlSigner = issuer;
					if(crlSigner == null && certificate.IsSameCertificate())
					{
						crlSigner = certificate;
					}
					if(crlSigner == null)
					{
						logBuffer.AppendText("Cannot check the CRL signature because the issuer certificate is not available for endpoint: ");
						logBuffer.AppendText(url);
						errors.AppendText(logBuffer.GetText());
						errors.AppendChar('\n');
						FlushLog(2);
						endpointDetails[i] |= 16;
						// continue moves to the next endpoint. Bit 16 without 256 later maps to
						// result 3 rather than 4.
						continue;
					}
					else if(!VerifySignature(crlSigner, crl.TrailingBytes, crl.RawHeader, crl.Algorithm))
					{
						logBuffer.AppendText("Invalid signature over the CRL from endpoint: ");
						logBuffer.AppendText(url);
						errors.AppendText(logBuffer.GetText());
						errors.AppendChar('\n');
						FlushLog(2);
						endpointDetails[i] |= 16;
						continue;
					}

					// The hex string from GetSignatureAlgorithmName is left-padded to an even
					// length before decoding: "abc" becomes "0abc", which decodes to the bytes
					// 0x0a and 0xbc.
					string serial = certificate.GetSignatureAlgorithmName();
					if(serial.Length % 2 != 0)
					{
						serial = "0" + serial;
					}
					byte[] serialBytes = StringUtil.HexDecode(serial);
					int entryCount = 0;
					if(crl.CertId.Items != null)
					{
						entryCount = crl.CertId.Items.Count;
					}
					for(int j = 0; j < entryCount; j++)
					{
						CertificateRequestInfo entry = crl.CertId.Items[j];
						// Each CRL entry's Version is compared with those bytes as integers; the
						// first match decides.
						if(CertificateBuilder.BytesEqualAsIntegers(entry.Version, serialBytes))
						{
							string revocationDate = entry.Label;
							if(!StringUtil.IsNullOrEmptyText(moment))
							{
								Asn1Time at = PdfUtil.ParsePdfDate(moment);
								// A revocation date later than the moment means the certificate
								// was not yet revoked then; break leaves this endpoint without
								// bits.
								if(PdfUtil.ParseAsn1Time(revocationDate, true).CompareWith(at) > 0)
								{
									logBuffer.AppendText("\nThe CRL shows the certificate was revoked at ");
									logBuffer.AppendText(revocationDate);
									logBuffer.AppendText(" but it is not revoked at the specific time point ");
									logBuffer.AppendText(moment);
									logBuffer.AppendText(".");
									FlushLog(2);
									break;
								}
							}
							logBuffer.AppendText("\nThe certificate was revoked. The revocation date is: ");
							logBuffer.AppendText(revocationDate);
							errors.AppendText(logBuffer.GetText());
							errors.AppendChar('\n');
							FlushLog(2);
							endpointDetails[i] |= 1;
							break;
						}
					}
				}
				catch(Exception ex)
				{
					logBuffer.AppendText("Failed to process the CRL endpoint: \"");
					logBuffer.AppendText(url);
					logBuffer.AppendText("\". Error: ");
					logBuffer.AppendText(PdfException.GetMessage(ex));
					errors.AppendText(logBuffer.GetText());
					errors.AppendChar('\n');
					FlushLog(2);
					// Parse and processing failures set 64, which ToValidationResult maps to 3.
					endpointDetails[i] |= 64;
				}
			}
		}

		// All-endpoints mode merges every endpoint's bits, so one unreachable endpoint among clean
		// ones still adds 272.
		if(requireAll)
		{
			for(int i = 0; i < count; i++)
			{
				if(endpointDetails[i] != 0)
				{
					details[0] |= endpointDetails[i];
				}
			}
		}
		else
		{
			// Any-endpoint mode: a revocation anywhere adds only bit 1, one clean endpoint adds
			// nothing, and otherwise every failure is merged. For endpoints [272, 0] nothing is
			// added.
			for(int i = 0; i < count; i++)
			{
				if((endpointDetails[i] & 1) != 0)
				{
					details[0] |= 1;
					DebugLog(2, "Finished CRL check with result: revoked.");
					return;
				}
			}
			for(int i = 0; i < count; i++)
			{
				if(endpointDetails[i] == 0)
				{
					DebugLog(2, "Finished CRL check with result: not revoked.");
					return;
				}
			}
			for(int i = 0; i < count; i++)
			{
				if(endpointDetails[i] != 0)
				{
					details[0] |= endpointDetails[i];
				}
			}
		}

		logBuffer.AppendText("Finished CRL check with result: ");
		logBuffer.AppendInt(details[0]);
		FlushLog(2);
	}

	private bool VerifySignature(Certificate2 issuer, byte[] signature, byte[] signedData, AlgorithmIdentifier algorithm)
	{
		return CertificateBuilder.VerifySignatureWithKey(issuer, signature, signedData, algorithm);
	}

	private void ResetTrustedCertificatesPath()
	{
		// Semicolon-separated default bundle locations handed to LoadPlatformCertificates.
		trustedCertificatesPath = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
	}

	// CheckOcspAsync
	//
	//  Checks the revocation status of the certificate through its OCSP endpoint.
	//
	private async Task CheckOcspAsync(Certificate2 certificate, Certificate2 issuer, string moment, bool requireAll, int[] details, TextBuilder errors)
	{
		// A certificate carrying the noCheck extension is not checked through OCSP.
		if(certificate.HasOcspNoCheck())
		{
			DebugLog(2, "Skipping revocation check via OCSP because the noCheck extension is present.");
			return;
		}

		string url = certificate.GetOcspUrl();
		if(url.Length == 0)
		{
			DebugLog(2, "Skipping revocation check via OCSP because no endpoint is present.");
			return;
		}

		DebugLog(2, "Starting revocation check via OCSP.");
		int errorCode = 0;
		string errorText = "";
		// The normalized issuer name is used to pick the right certificate out of a downloaded
		// issuer bundle.
		string issuerName = CertificateBuilder.NormalizeDistinguishedName(certificate.GetIssuerIdentifier());
		string issuerUrl = certificate.GetCaIssuersUrl();

		// The issuer is downloaded only when none was passed and the certificate names an issuer
		// URL.
		if(issuer == null && issuerUrl.Length > 0)
		{
			DebugLog(2, "Starting download of OCSP issuer certificate.");
			byte[] issuerData = null;
			try
			{
				issuerData = await SendRequestAsync(certificate, issuer, 2, issuerUrl, null, null);
			}
			catch(PdfException ex)
			{
				if(ex.GetCode() == 301)
				{
					throw;
				}
				errorCode = ex.GetCode();
				errorText = PdfException.GetMessage(ex);
			}

			if(errorText.Length > 0 || issuerData == null || issuerData.Length == 0)
			{
				logBuffer.AppendText("\nFailed to get issuer response from the URL \"");
				logBuffer.AppendText(issuerUrl);
				logBuffer.AppendText("\".");
				if(errorText.Length > 0)
				{
					logBuffer.AppendText(" Error: ");
					logBuffer.AppendInt(errorCode);
					logBuffer.AppendText(", ");
					logBuffer.AppendText(errorText);
				}
				errors.AppendText(logBuffer.GetText());
				errors.AppendChar('\n');
				FlushLog(2);
				details[0] |= 16;
				// A failed download sets 16|256 and, through ValidateChainAsync, yields result 4.
				details[0] |= 256;
				return;
			}

			DebugLog(2, "Finished downloading OCSP issuer certificate.");
			CertificateStore store = new CertificateStore();
			try
			{
				CertificateBuilder.LoadKeyInput(store, issuerData, false, "", null, null, null);
			}
			catch(Exception)
			{
				string message = "\nFailed to decode issuer certificate.";
				DebugLog(2, message);
				errors.AppendText(message);
				errors.AppendChar('\n');
				details[0] |= 16;
				return;
			}

			// The first parsed certificate whose normalized subject equals the issuer name becomes
			// the issuer; if none matches, the issuer stays null.
			Utilities.ByteArrayList parsed = store.GetAllCertificates();
			for(int i = 0; i < parsed.Count; i++)
			{
				CertificateParser candidate = (CertificateParser)parsed[i];
				string subjectName = CertificateBuilder.NormalizeDistinguishedName(GetSubjectDistinguishedName(candidate));
				if(issuerName.Equals(subjectName))
				{
					issuer = ToCertificate(candidate);
					break;
				}
			}
		}

		// Without an issuer no request can be built, so bit 16 is set.
		if(issuer == null)
		{
			logBuffer.AppendText("Failed to find issuer certificate ");
			AppendCertificate(certificate, logBuffer);
			errors.AppendText(logBuffer.GetText());
			errors.AppendChar('\n');
			FlushLog(2);
			details[0] |= 16;
			return;
		}

		OcspRequestor requestor = new OcspRequestor();
		// The issuer certificate is given to the requestor as the responder certificate, alongside
		// the certificate being checked.
		requestor.SetResponderCertificate(issuer.GetEncodedData());
		requestor.AddRequestedCertificate(certificate.GetEncodedData());
		if(!StringUtil.IsNullOrEmptyText(ocspHashAlgorithm))
		{
			requestor.SetHashAlgorithmName(ocspHashAlgorithm);
		}
		byte[] request = requestor.BuildRequest();
		// The headers list alternates names and values.
		List<string> headers = new List<string>();
		headers.Add("Content-Type");
		headers.Add("application/ocsp-request");
		DebugLog(2, "Starting OCSP request.");

		byte[] response = null;
		errorCode = 0;
		errorText = "";
		try
		{
			// Kind 3 goes through FetchOcspAsync, which may return an embedded or cached response
			// instead of querying the URL.
			response = await SendRequestAsync(certificate, issuer, 3, url, headers, request);
		}
		catch(PdfException ex)
		{
			if(ex.GetCode() == 301)
			{
				throw;
			}
			errorCode = ex.GetCode();
			errorText = PdfException.GetMessage(ex);
		}

		if(errorText.Length > 0 || response == null || response.Length == 0)
		{
			logBuffer.AppendText("Failed to get a valid response from the OCSP endpoint \"");
			logBuffer.AppendText(url);
			logBuffer.AppendText("\".");
			if(errorText.Length > 0)
			{
				logBuffer.AppendText(" Error: ");
				logBuffer.AppendInt(errorCode);
				logBuffer.AppendText(", ");
				logBuffer.AppendText(errorText);
			}
			errors.AppendText(logBuffer.GetText());
			errors.AppendChar('\n');
			FlushLog(2);
			details[0] |= 16;
			details[0] |= 256;
			return;
		}

		DebugLog(2, "Finished sending OCSP request.");
		try
		{
			requestor.ParseResponse(response);
			List<SingleResponse> responses = requestor.GetSingleResponses();
			// Exactly one single response is expected because one certificate was requested. Any
			// other count throws, and the catch below turns it into bit 16.
			if(responses.Count != 1)
			{
				throw new PdfException(280, "OCSP response doesn't match request.");
			}

			SingleResponse single = responses[0];
			// StatusKind 1 is revoked and 2 is unknown; 0 and any other value fall through as not
			// revoked.
			if(single.StatusKind != 0)
			{
				if(single.StatusKind == 1)
				{
					string revocationTime = GetRevocationTime(single);
					if(!StringUtil.IsNullOrEmptyText(moment))
					{
						DateTime at = Asn1Time.ParseDate(moment);
						string[] formats = new string[] { "yyyyMMddHHmmss" };
						// A revocation time later than the moment means the certificate was not
						// yet revoked then, so no bit is set.
						if(Asn1Time.ParseDateStrict(revocationTime, formats, true).CompareTo(at) > 0)
						{
							logBuffer.AppendText("The OCSP response shows the certificate was revoked at ");
							logBuffer.AppendText(revocationTime);
							logBuffer.AppendText(" but it is not revoked at the specific time point ");
							logBuffer.AppendText(moment);
							logBuffer.AppendText(".");
							FlushLog(2);
							return;
						}
					}

					details[0] |= 1;
					logBuffer.AppendText("The certificate was revoked. The revocation date is: ");
					logBuffer.AppendText(revocationTime);
					logBuffer.AppendText(". Reason: ");
					logBuffer.AppendInt(GetRevocationReason(single));
					errors.AppendText(logBuffer.GetText());
					FlushLog(2);
					return;
				}

				if(single.StatusKind == 2)
				{
					throw new PdfException(280, "Unknown certificate.");
				}
			}

			DebugLog(2, "Finished OCSP check.");
		}
		catch(Exception ex)
		{
			// A parse error, a count mismatch or an unknown status all give bit 16 alone, and so
			// result 3.
			details[0] |= 16;
			logBuffer.AppendText("Failed to check OCSP. Error: ");
			logBuffer.AppendText(PdfException.GetMessage(ex));
			errors.AppendText(logBuffer.GetText());
			FlushLog(2);
		}
	}

	// GetRevocationTime
	//
	//  Returns the revocation time of the response, or an empty string.
	//
	private string GetRevocationTime(SingleResponse response)
	{
		if(response.RevokedInfo != null)
		{
			return response.RevokedInfo.RevocationTime;
		}
		else
		{
			return "";
		}
	}

	// GetRevocationReason
	//
	//  Returns the revocation reason of the response, or -1.
	//
	private int GetRevocationReason(SingleResponse response)
	{
		if(response.RevokedInfo != null)
		{
			return response.RevokedInfo.Reason;
		}
		else
		{
			return -1;
		}
	}

	// GetSubjectDistinguishedName
	//
	//  Gets the subject name of the parsed certificate as a string.
	//
	private string GetSubjectDistinguishedName(CertificateParser parser)
	{
		if(parser.Certificate != null && parser.Certificate.SequenceOption != null)
		{
			return CertificateBuilder.EncodeBuffer(parser.Certificate.SequenceOption.signedBundle.Subject.NameEntries);
		}
		else
		{
			return "";
		}
	}

	// ToCertificate
	//
	//  Returns the certificate of the parsed data.
	//
	private Certificate2 ToCertificate(CertificateParser parser)
	{
		return new Certificate2(parser.GetEncoded());
	}

	private bool UsesLocalTrust()
	{
		// Trust sources 1 (local) and 3 (local plus lists) include the system roots.
		return trustSources == 3 || trustSources == 1;
	}

	private List<Certificate2> GetSystemRootCertificates()
	{
		// Returns null when system roots are disabled; callers either check for null or pass it
		// on.
		if(!useSystemRoots)
		{
			return null;
		}

		// Built once and reused until SetExcludedSerials, ResetState or a path change on Unix
		// clears it.
		if(systemRootCertificates == null)
		{
			systemRootCertificates = new List<Certificate2>();

			if(platformCertificates == null)
			{
				// The bundles are loaded at most once per path; the filtered copy below leaves
				// this list unchanged for later rebuilds.
				platformCertificates = CertificateBuilder.LoadPlatformCertificates(trustedCertificatesPath, true);
			}

			systemRootCertificates.AddRange(platformCertificates);
			RemoveExcluded(systemRootCertificates);
		}

		return systemRootCertificates;
	}

	private List<Certificate2> AsList(IList<Certificate2> list)
	{
		return (List<Certificate2>)list;
	}

	private bool HasExcludedSerials()
	{
		return excludedSerials != null && excludedSerials.Length != 0;
	}

	private void RemoveExcluded(List<Certificate2> list)
	{
		if(list != null && HasExcludedSerials())
		{
			// Walks backwards so that RemoveAt does not shift an entry past the loop.
			for(int i = list.Count - 1; i >= 0; i--)
			{
				if(IsExcluded(list[i]))
				{
					list.RemoveAt(i);
				}
			}
		}
	}

	private bool IsExcluded(Certificate2 certificate)
	{
		if(HasExcludedSerials())
		{
			for(int i = 0; i < excludedSerials.Length; i++)
			{
				// The certificate is excluded when StringUtil._H5A returns true for any entry
				// paired with its SHA-256 thumbprint.
				if(StringUtil._H5A(excludedSerials[i], certificate.GetThumbprintSha256()))
				{
					return true;
				}
			}
		}

		return false;
	}

	private int GetCertificateVersion(Certificate2 certificate)
	{
		// The version comes from GetFriendlyName: "V1" gives 1, "V2" gives 2, and anything else,
		// empty included, gives 3.
		string version = certificate.GetFriendlyName();

		if("V1".Equals(version))
		{
			return 1;
		}
		else if("V2".Equals(version))
		{
			return 2;
		}
		else
		{
			return 3;
		}
	}

	private int FindCrlIndex(Certificate2 certificate, Asn1Time moment)
	{
		// Returns -1 when no embedded CRL matches, which FetchCrlAsync records as -2.
		int found = -1;
		SignedCertificate info = PdfUtil.GetEntryOwner(certificate);

		int count = ((ICollection<OcspSingleRequest>)crls).Count;
		OcspSingleRequest best = null;

		for(int i = 0; i < count; i++)
		{
			OcspSingleRequest candidate = crls[i];
			if(CrlMatches(candidate, info, moment))
			{
				// Keeps the matching CRL with the latest ThisUpdateTime; on a tie the earlier
				// entry stays.
				if(best == null || (best != null && PdfUtil.CompareDates(candidate.CertId.ThisUpdateTime, best.CertId.ThisUpdateTime) > 0))
				{
					best = candidate;
					found = i;
				}
			}
		}

		return found;
	}

	// GetChainResult
	//
	//  Gets the overall chain validation result.
	//
	private int GetChainResult(int[] results, int count)
	{
		int i;

		bool hasUnknown = false;
		bool hasUndetermined = false;
		bool hasUntrusted = false;

		// Precedence is 3, then 0, then 4, then 2. [1,4,2] gives 4, [1,2,1] gives 2, and any 3
		// returns at once.
		for(i = 0; i < count; i++)
		{
			if(results[i] == 3)
			{
				return 3;
			}

			if(results[i] == 0)
			{
				hasUnknown = true;
			}
			else if(results[i] == 4)
			{
				hasUndetermined = true;
			}
			else if(results[i] == 2)
			{
				hasUntrusted = true;
			}
		}

		if(hasUnknown)
		{
			return 0;
		}

		if(hasUndetermined)
		{
			return 4;
		}

		if(hasUntrusted)
		{
			return 2;
		}

		// Only 1s and codes outside 0 to 4 remain here, and the first such code is returned. An
		// all-1 array, or a count of 0, gives 1.
		for(i = 0; i < count; i++)
		{
			if(results[i] != 1)
			{
				return results[i];
			}
		}

		if(i == count)
		{
			return 1;
		}
		else
		{
			return 0;
		}
	}

	// ToValidationResult
	//
	//  Gets the validation result of a single certificate from its details.
	//
	private int ToValidationResult(int details)
	{
		// No bits means valid.
		if(details == 0)
		{
			return 1;
		}

		// Any hard failure among bits 1, 2, 8, 32 and 64 outweighs a missing response or an
		// unknown CA.
		if((details & 1) != 0 || (details & 2) != 0 || (details & 8) != 0 || (details & 32) != 0 || (details & 64) != 0)
		{
			return 3;
		}

		if((details & 256) != 0)
		{
			return 4;
		}

		if((details & 4) != 0)
		{
			return 2;
		}

		// Bit 16 without 256, or any other bit, gives 3.
		return 3;
	}

	// FlushLog
	//
	//  Writes and clears the current log buffer.
	//
	private void FlushLog(int level)
	{
		// An empty buffer emits nothing.
		if(logBuffer.TextLength() > 0)
		{
			DebugLog(level, logBuffer.GetText());
			logBuffer.ClearText();
		}
	}

	// LogChain
	//
	//  Logs the certificate chain.
	//
	private void LogChain(IList<Certificate2> chain)
	{
		if(IsDebugEnabled())
		{
			logBuffer.AppendText("Finished building certificate chain. The chain: \n");

			for(int count = ((ICollection<Certificate2>)chain).Count, i = 0; i < count; i++)
			{
				Certificate2 item = chain[i];

				if(i > 0)
				{
					logBuffer.AppendChar('\n');
				}

				// Entry i gets i + 1 tabs, so each issuer is shown indented below the certificate
				// it signed.
				for(int indent = 0; indent <= i; indent++)
				{
					logBuffer.AppendChar('\t');
				}

				AppendCertificate(item, logBuffer);
			}

			FlushLog(2);
		}
	}

	// LogValidationDetails
	//
	//  Logs the certificate chain and the corresponding validation results.
	//
	private void LogValidationDetails(IList<Certificate2> chain, int[] results, int[] details)
	{
		logBuffer.AppendText("Certificate chain validation details: \n");

		for(int count = ((ICollection<Certificate2>)chain).Count, i = 0; i < count; i++)
		{
			Certificate2 item = chain[i];

			if(i > 0)
			{
				logBuffer.AppendChar('\n');
			}

			logBuffer.AppendChar('\t');
			AppendCertificate(item, logBuffer);

			logBuffer.AppendText(": ");
			logBuffer.AppendText(CertificateValidator.ToResultText(results[i]));
			if(details[i] != 0)
			{
				logBuffer.AppendText(", ValidationDetails: ");
				DescribeDetails(details[i], logBuffer);
			}
		}

		FlushLog(2);
	}

	// LogValidationPolicy
	//
	//  Logs the validation policy details.
	//
	private void LogValidationPolicy()
	{
		if(validationPolicy == 0)
		{
			logBuffer.AppendText("No chain validation will be attempted at all because of the chosen validation policy (vpNone).");
		}
		else
		{
			logBuffer.AppendText("The chosen validation policy ");

			if(validationPolicy == 1)
			{
				logBuffer.AppendText("(vpFull) requires revocation and trust checks to succeed for all chains.");
			}
			else if(validationPolicy == 2)
			{
				logBuffer.AppendText("(vpFullNoTrust) requires revocation checks to succeed, but trust checks will not occur.");
			}
			else if(validationPolicy == 3)
			{
				logBuffer.AppendText("(vpFullNoRevocation) requires trust checks to succeed, but revocation checks will not occur.");
			}
			else if(validationPolicy == 4)
			{
				logBuffer.AppendText("(vpBestEffort) will try to get whatever we can.");
			}

			// Revocation settings are described unless revocation is off (3), and trust sources
			// unless trust is off (2).
			if(validationPolicy != 3)
			{
				logBuffer.AppendText("\nThe chosen revocation check kind ");

				switch(revocationCheckKind)
				{
					case 0:
						logBuffer.AppendText("(rcAllCRL) requires all CRL checks to succeed.");

						break;
					case 1:
						logBuffer.AppendText("(rcAllOCSP) requires all OCSP checks to succeed.");

						break;
					case 2:
						logBuffer.AppendText("(rcAllCRLAndOCSP) requires all CRL and OCSP checks to succeed.");

						break;
					case 3:
						logBuffer.AppendText("(rcAnyCRL) requires at least one CRL check to succeed.");

						break;
					case 4:
						logBuffer.AppendText("(rcAnyOCSP) requires at least one OCSP check to succeed.");

						break;
					case 5:
						logBuffer.AppendText("(rcAnyCRLOrOCSP) requires at least one OCSP or CRL check to succeed. CRL endpoints are checked first.");

						break;
					case 6:
						logBuffer.AppendText("(rcAnyOCSPOrCRL) requires at least one OCSP or CRL check to succeed. OCSP endpoints are checked first.");

						break;
					default:
						logBuffer.AppendText(" is UNKNOWN.");

						break;
				}

				if(ocspHashAlgorithm.Length > 0)
				{
					logBuffer.AppendText("\nThe ");
					logBuffer.AppendText(ocspHashAlgorithm);
					logBuffer.AppendText(" hash algorithm will be used in OCSP requests.");
				}
			}

			if(validationPolicy != 2)
			{
				logBuffer.AppendText("\nThe available trust sources ");

				if(trustSources == 1)
				{
					logBuffer.AppendText("(tsLocal) include the TrustedCerts property and local system stores.");
				}
				else if(trustSources == 2)
				{
					logBuffer.AppendText("(tsTrustedLists) include Trusted Lists.");
				}
				else if(trustSources == 3)
				{
					logBuffer.AppendText("(tsLocalAndTrustedLists) include the TrustedCerts property, local system stores, and Trusted Lists.");
				}
				else if(trustSources == 0)
				{
					logBuffer.AppendText("(tsManual) include the TrustedCerts property only.");
				}
				else
				{
					logBuffer.AppendText(" are UNKNOWN.");
				}

				if(implicitlyTrustSelfSigned)
				{
					logBuffer.AppendText("\nAll self-signed certificates will be implicitly trusted.");
				}
			}

			if(fullChainValidation)
			{
				logBuffer.AppendText("\nFull chain validation for explicitly trusted intermediary or end-entity certificates is enabled.");
			}
		}

		FlushLog(2);
	}

	// CrlMatches
	//
	//  Returns true if the CRL belongs to the issuer and is still current at the given moment.
	//
	private bool CrlMatches(OcspSingleRequest crl, SignedCertificate info, Asn1Time moment)
	{
		// A CRL matches only if its issuer equals the certificate's issuer, a moment is given and
		// its next update is not before that moment; an expired match is logged and rejected.
		if(crl.CertId.IssuerName.Equals(info.TbsCertificate.Issuer) && moment != null && crl.CertId.NextUpdateTime != null)
		{
			if(PdfUtil.CompareDates(crl.CertId.NextUpdateTime, moment) >= 0)
			{
				return true;
			}
			else
			{
				DebugLog(2, "CRL was found but is expired.");
			}
		}

		return false;
	}

	// AppendFailedCertificate
	//
	//  Appends the certificate that was being checked when the validation failed.
	//
	private void AppendFailedCertificate(TextBuilder output, Certificate2 certificate)
	{
		// Names the certificate whose CRL or OCSP request was last sent, falling back to the
		// validated certificate when none was sent.
		if(currentCertificate == null)
		{
			AppendCertificate(certificate, output);
		}
		else
		{
			AppendCertificate(currentCertificate, output);
		}
	}

	private bool IsDebugEnabled()
	{
		return logLevel >= 2;
	}

	// AppendCertificate
	//
	// Appends the subject and issuer of the certificate to the provided output.
	//
	private void AppendCertificate(Certificate2 certificate, TextBuilder output)
	{
		output.AppendChar('[');
		output.AppendText("Subject: ");
		output.AppendText(certificate.GetSubjectIdentifier());
		output.AppendText("\tIssuer: ");
		output.AppendText(certificate.GetIssuerIdentifier());
		output.AppendChar(']');
	}

	// ReportError
	//
	//  Reports a validation error to the listener.
	//
	private void ReportError(int code, string message)
	{
		if(events != null)
		{
			events.SetNumber(code, message);
		}
	}

	// DebugLog
	//
	//  Sends a diagnostic message to the listener.
	//
	private void DebugLog(int level, string message)
	{
		if(events != null)
		{
			// Messages from the validator are tagged "CertValidator", separating them from the
			// loader's "TSL" messages.
			if(logLevel >= level)
			{
				events.SetNumeric(level, message, "CertValidator");
			}
		}
	}

	// ToResultText
	//
	//  Returns a textual representation of the validation result.
	//
	public static string ToResultText(int result)
	{
		switch(result)
		{
			case 1:
				return "VALID";
			case 2:
				return "VALID BUT UNTRUSTED";
			case 3:
				return "INVALID";
			case 4:
				return "CANNOT BE ESTABLISHED";
			default:
				return "UNKNOWN";
		}
	}

	// DescribeDetails
	//
	//  Appends the textual representation of the validation details.
	//
	public static void DescribeDetails(int details, TextBuilder output)
	{
		if(details == 0)
		{
			output.AppendText("valid");
			return;
		}

		TextBuilder text = new TextBuilder();
		if((details & 1) != 0)
		{
			text.AppendText("revoked, ");
		}
		if((details & 2) != 0)
		{
			text.AppendText("expired or not yet valid, ");
		}
		if((details & 4) != 0)
		{
			text.AppendText("unknown CA, ");
		}
		if((details & 8) != 0)
		{
			text.AppendText("policy violated, ");
		}
		if((details & 16) != 0)
		{
			text.AppendText("revocation check failure, ");
		}
		if((details & 32) != 0)
		{
			text.AppendText("blocked, ");
		}
		if((details & 64) != 0)
		{
			text.AppendText("general failure, ");
		}

		// Removes the trailing ", ": details 3 give "[revoked, expired or not yet valid]".
		if(text.TextLength() > 2)
		{
			text.SetLength(text.TextLength() - 2);
		}

		// Bits without a name, such as 256 alone, give "[NIL]".
		if(text.TextLength() == 0)
		{
			text.SetText("NIL");
		}

		output.AppendChar('[');
		output.AppendText(text.GetText());
		output.AppendChar(']');
	}

	private async Task<byte[]> FetchCrlAsync(Certificate2 certificate, Certificate2 issuer, string url, List<string> headers)
	{
		int index;
		OcspSingleRequest crl = null;

		// Embedded data is searched only when enabled; otherwise the cache and then the network
		// are tried.
		if(useEmbeddedRevocation)
		{
			index = -1;
			// A stored index is reused for further endpoints of the same certificate, and -2 skips
			// a search that already failed.
			if(crlIndex >= 0)
			{
				index = crlIndex;
			}
			else if(crlIndex == -1)
			{
				index = FindCrlIndex(certificate, validationTime);
			}

			if(index >= 0)
			{
				crl = crls[index];
				crlIndex = index;

				if(IsDebugEnabled())
				{
					logBuffer.AppendText("Found embedded CRL for the certificate ");
					AppendCertificate(certificate, logBuffer);
					FlushLog(2);
				}
			}
			else
			{
				// -2 marks the search as done for this certificate.
				crlIndex = -2;
				// Under rcAnyCRLOrOCSP (5), an embedded OCSP response takes priority over
				// downloading a CRL.
				if(revocationCheckKind == 5 && certificate.GetOcspUrl().Length > 0)
				{
					int found = CertificateCache.FindMatchIndex(ocspResponses, null, certificate, issuer, certificateInfos, validationTime, url, cachedOnly, cacheAgeLimit);
					if(found >= 0)
					{
						ocspIndex = found;
						if(IsDebugEnabled())
						{
							logBuffer.AppendText("Found embedded OCSP response for the certificate ");
							AppendCertificate(certificate, logBuffer);
							logBuffer.AppendText(". Skipping CRL and using OCSP.");
							FlushLog(2);
						}
						// Returns SecurityProviderBase.EmptyBytes in place of CRL data. ocspIndex
						// now points at the embedded response, which FetchOcspAsync uses directly
						// once CheckRevocationAsync moves on to OCSP.
						return SecurityProviderBase.EmptyBytes;
					}
					else
					{
						ocspIndex = -2;
					}
				}
			}
		}

		// The cache is keyed by URL only.
		if(crl == null && useCache)
		{
			crl = CrlCache2.Find(url);
			if(crl != null)
			{
				logBuffer.AppendText("Found cached CRL ");
				logBuffer.AppendText(url);
				FlushLog(2);
			}
		}

		OcspSingleRequest downloaded = new OcspSingleRequest();

		if(crl == null)
		{
			logBuffer.AppendText("Could not find cached CRL ");
			logBuffer.AppendText(url);
			logBuffer.AppendText(" for the certificate ");
			AppendCertificate(certificate, logBuffer);
			logBuffer.AppendText(". Downloading CRL from ");
			logBuffer.AppendText(url);
			FlushLog(2);

			// A network failure here propagates to CheckCrlAsync, which records it for this
			// endpoint.
			byte[] data = await httpRequester.SendRequestAsync(url, headers, null);
			DebugLog(2, "CRL download complete.");

			PdfUtil.LoadFromBytes(data, downloaded);

			crl = downloaded;
			// Downloaded CRLs are cached before parsing errors in CheckCrlAsync can be detected.
			if(useCache)
			{
				CrlCache2.Store(url, crl);
			}
		}

		// Every CRL handed back, whatever its source, is recorded once for GetCrl.
		PdfUtil.AddUniqueResource(usedCrls, crl);
		return crl.RawEncoding;
	}

	private async Task<byte[]> FetchOcspAsync(Certificate2 certificate, Certificate2 issuer, string url, List<string> headers, byte[] request)
	{
		int index;
		OcspResponse response = null;

		// Mirrors FetchCrlAsync with the two indexes swapped.
		if(useEmbeddedRevocation)
		{
			index = -1;
			if(ocspIndex >= 0)
			{
				index = ocspIndex;
			}
			else if(ocspIndex == -1)
			{
				index = CertificateCache.FindMatchIndex(ocspResponses, null, certificate, issuer, certificateInfos, validationTime, url, cachedOnly, cacheAgeLimit);
			}

			if(index >= 0)
			{
				ocspIndex = index;
				response = ocspResponses[index];

				logBuffer.AppendText("Found embedded OCSP response for the certificate ");
				AppendCertificate(certificate, logBuffer);
				FlushLog(2);
			}
			else
			{
				ocspIndex = -2;
				// Under rcAnyOCSPOrCRL (6), an embedded CRL takes priority over querying OCSP.
				if(revocationCheckKind == 6 && certificate.GetCrlUrls().Count > 0)
				{
					int found = FindCrlIndex(certificate, validationTime);
					if(found >= 0)
					{
						crlIndex = found;
						logBuffer.AppendText("Found embedded CRL for the certificate ");
						AppendCertificate(certificate, logBuffer);
						logBuffer.AppendText(". Skipping OCSP and using CRL.");
						FlushLog(2);
						// Returns SecurityProviderBase.EmptyBytes in place of OCSP data, with
						// crlIndex set so that the following CRL step uses the embedded CRL.
						return SecurityProviderBase.EmptyBytes;
					}
					else
					{
						crlIndex = -2;
					}
				}
			}
		}

		if(useCache && response == null)
		{
			// Cache lookups also pass the certificate, issuer, moment and age settings, so a
			// stored response must fit all of them.
			response = CertificateCache.FindMatch(url, certificate, issuer, certificateInfos, validationTime, cachedOnly, cacheAgeLimit);
			if(response != null)
			{
				logBuffer.AppendText("Found cached OCSP response for the certificate ");
				AppendCertificate(certificate, logBuffer);
				FlushLog(2);
			}
		}

		if(response == null)
		{
			logBuffer.AppendText("Could not find cached OCSP response for the certificate ");
			AppendCertificate(certificate, logBuffer);
			logBuffer.AppendText(". Querying from ");
			logBuffer.AppendText(url);
			FlushLog(2);

			byte[] data = await httpRequester.SendRequestAsync(url, headers, request);
			// A response with a non-zero status is still recorded and returned, but it is not
			// cached.
			response = PdfUtil.CreateFromBytes(data);

			if(IsDebugEnabled())
			{
				if(response.Status == 0)
				{
					DebugLog(2, "OCSP response received successfully.");
				}
				else
				{
					logBuffer.AppendText("OCSP response received with status code ");
					logBuffer.AppendInt(response.Status);
					logBuffer.AppendText(". This OCSP response will be ignored.");
					FlushLog(2);
				}
			}

			if(useCache && response.Status == 0)
			{
				CertificateCache.AddToCache(url, response);
			}
		}

		// Recorded once for GetValidatedOcsp, whatever its source.
		PdfUtil.AddUniqueFont(usedOcspResponses, response);
		return response.RawEncoding;
	}

	// DownloadOcspSignerAsync
	//
	//  Downloads the issuer certificate from the specified url.
	//
	private async Task<byte[]> DownloadOcspSignerAsync(Certificate2 certificate, string url, List<string> headers)
	{
		logBuffer.AppendText("OCSP response is signed with a dedicated certificate. Downloading from ");
		logBuffer.AppendText(url);
		FlushLog(2);

		// Always downloaded; no cache is consulted for issuer certificates.
		return await httpRequester.SendRequestAsync(url, headers, null);
	}

	// SendRequestAsync
	//
	//  Obtains a CRL, an OCSP response or an issuer certificate for the certificate.
	//
	protected internal async Task<byte[]> SendRequestAsync(Certificate2 certificate, Certificate2 issuer, int kind, string url, List<string> headers, byte[] request)
	{
		// A different certificate resets both lookup indexes, so its embedded CRLs and OCSP
		// responses are searched afresh; requests for the same certificate reuse them.
		if(currentCertificate == null || !CertificateBuilder.IsSameCertificate(currentCertificate, certificate))
		{
			ocspIndex = -1;
			crlIndex = -1;
		}
		currentCertificate = certificate;

		// Kind 1 is a CRL, 3 an OCSP response and 2 an issuer certificate, matching the request
		// constants at the top of the class.
		if(kind == 1)
		{
			return await FetchCrlAsync(certificate, issuer, url, headers);
		}
		else if(kind == 3)
		{
			return await FetchOcspAsync(certificate, issuer, url, headers, request);
		}
		else if(kind == 2)
		{
			return await DownloadOcspSignerAsync(certificate, url, headers);
		}

		// Any other kind fails with code 702.
		throw new PdfException(702, "Not supported.");
	}

	/// <summary>
	/// These empty handlers receive notifications that this class takes no action on.
	/// </summary>
	public void SetTextField(int value, string text)
	{

	}

	public void SetNamedField(string name, int value, string text)
	{

	}

	public void SetCheckValue(int value, string text)
	{

	}

	public void SetIndex(int value)
	{

	}

	// SetChoice
	//
	//  Logs an HTTP error.
	//
	public void SetChoice(int code, string description)
	{
		// HTTP errors from the requester appear as debug messages only.
		DebugLog(2, "HTTP error code: " + code.ToString() + ", description: " + description);
	}

	public void SetSignatureText(string name, string value)
	{

	}

	public void SetOptionText(int value, string name, string text)
	{

	}

	// SetFlags
	//
	//  Logs an HTTP redirect.
	//
	public void SetFlags(string location, bool[] accept)
	{
		// Redirects are logged; the accept array is left unchanged.
		DebugLog(2, "Redirecting to " + location);
	}

	public void SetFieldValues(string first, string second, string third, string fourth, string fifth, bool flag)
	{

	}

	public void SetFieldIndex(string name, int value, string text)
	{

	}

	public void SetTabOrder(int value)
	{

	}

	public void SetRawField(int value, long position, int length, byte[] data)
	{

	}

	public void FireSSLStatus(string message)
	{
		// TLS status messages go to the listener's SetFieldName.
		if(events != null)
		{
			events.SetFieldName(message);
		}
	}

	public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
	{
		if(events != null)
		{
			// Server authentication passes through to the listener, which may set accept.
			events.SetBytesField(certEncoded, certSubject, certIssuer, status, accept);
		}
	}

	// ReadStringAsync
	//
	//  Downloads the content of the url as a string.
	//
	public async Task<string> ReadStringAsync(string url)
	{
		byte[] data = await httpRequester.SendRequestAsync(url, null, null);
		// The downloaded bytes are decoded with Latin1Text.
		return StringUtil.Latin1Text(data);
	}

	// NotifyString
	//
	//  Called by the trusted list loader to log a message.
	//
	public void NotifyString(int level, string message)
	{
		if(events != null)
		{
			// Loader messages carry the "TSL" tag.
			events.SetNumeric(level, message, "TSL");
		}
	}

	// NotifyFault
	//
	//  Called by the trusted list loader to report an error.
	//
	public void NotifyFault(int code, string message)
	{
		if(events != null)
		{
			// Loader faults reach the listener the same way ReportError reports validator errors.
			events.SetNumber(code, message);
		}
	}
}
}
