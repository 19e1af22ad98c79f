/*
 * Validates a certificate chain. ValidateCertificate may first load Trusted List certificates for
 * the issuer countries it finds, then builds the chain with BuildCertificateChain.
 * ValidateChainCertificates walks the chain from index 0, which it treats as the end entity,
 * toward the root, and checks blocking, trust, validity period, CA constraints and revocation for
 * each entry. CombineResults then folds the per-certificate results into one code. CheckRevocation
 * picks the CRL and OCSP order from revocationCheck, and both paths fetch through
 * FetchRevocationData, which tries embedded data, then caches, then downloads. Settings survive
 * between runs until Reset, per-run lists are cleared on each validation, and all diagnostics pass
 * through the shared log buffer to the IChainValidator, which may also rewrite each certificate's
 * result.
 */
namespace PdfSigning2 {
    internal class CertificateValidator : CloneableBase, ISignatureSink, ISslEvents, IStringSink {
        /// <summary>
        /// Source kinds passed to FetchRevocationData to choose between a CRL download, an issuer
        /// certificate download and an OCSP query; any other value makes it throw a not-supported
        /// error.
        /// </summary>
        private const int SourceCrl = 1;
        private const int SourceIssuerCertificate = 2;
        private const int SourceOcsp = 3;
        /// <summary>
        /// Strategy used by CheckRevocation; LogSettings names the values 0 (all CRL) through 6
        /// (any OCSP or CRL, the Reset default), and a value outside 0 to 5 takes the same path as
        /// 6.
        /// </summary>
        private int revocationCheck;
        /// <summary>
        /// Meanings as LogSettings names them: 0 skips chain validation, 1 full, 2 skips trust
        /// checks, 3 skips revocation checks, 4 best effort (the Reset default).
        /// </summary>
        private int validationPolicy;
        /// <summary>
        /// Meanings as LogSettings names them: 0 TrustedCerts only, 1 local stores, 2 Trusted
        /// Lists, 3 local plus Trusted Lists; UsesLocalTrust accepts 1 and 3, and the Trusted List
        /// download in ValidateCertificate accepts 2 and 3.
        /// </summary>
        private int trustSources;
        private bool skipCertSigningCheck;
        private bool allowPartialChains;
        private bool requireStrongHash;
        private bool allowOcspCache;
        private bool followRedirects;
        private bool allowDownloads;
        private bool skipBasicConstraints;
        private bool forceRevocation;
        private bool stopAtBlockedCertificate;
        private bool implicitlyTrustSelfSigned;
        private bool allowUnknownRoots;
        private bool requireRevocationData;
        private bool fullChainValidation;
        private bool ignoreTimeValidity;
        private bool forceFullChain;
        private bool ignoreRevocationErrors;
        private bool useSystemRoots;
        private bool allowIncompleteChain;
        /// <summary>
        /// Forwarded to IssuerCache lookups of OCSP responses; Reset sets it to 0.
        /// </summary>
        private int networkTimeout;
        private HttpDownloader downloader;
        /// <summary>
        /// Log forwards a message only when its level is at most this value, so 1 keeps summary
        /// lines and 2 or more (IsVerbose) adds per-step detail.
        /// </summary>
        private int logLevel;
        /// <summary>
        /// Moment the chain is checked against; ValidateCertificate fills it with the current time
        /// when the caller passes null, and FindEmbeddedCrl and IssuerCache compare against it.
        /// </summary>
        private DateTimeValue validationMoment;
        /// <summary>
        /// Certificate whose revocation data was fetched last; FetchRevocationData uses it to
        /// detect a change of certificate, and error messages name it in place of the target.
        /// </summary>
        private Certificate2 currentCertificate;
        /// <summary>
        /// Sentinel states shared by GetCrl and GetOcspResponse: -1 means not searched yet for
        /// currentCertificate, -2 means searched with no match, and 0 or more indexes
        /// ocspResponses.
        /// </summary>
        private int embeddedOcspIndex;
        /// <summary>
        /// Same sentinel scheme as embeddedOcspIndex, indexing crls.
        /// </summary>
        private int embeddedCrlIndex;
        private IChainValidator chainValidator;
        private bool useCachedRevocationData;
        private bool useEmbeddedRevocationData;
        private string systemCaBundlePaths;
        private string requiredKeyUsages;
        private bool extraChecks;
        /// <summary>
        /// SHA-256 thumbprints compared case-insensitively by IsExcluded; null or empty means
        /// nothing is excluded.
        /// </summary>
        private string[] excludedCertificateHashes;
        /// <summary>
        /// System roots loaded once per instance by GetSystemCertificates; Reset keeps them, so
        /// later runs skip reloading the bundle files.
        /// </summary>
        private System.Collections.Generic.List<Certificate2> systemCertificates;
        /// <summary>
        /// Copy of systemCertificates minus excluded entries; setting it to null makes
        /// GetSystemCertificates rebuild it on the next call.
        /// </summary>
        private System.Collections.Generic.List<Certificate2> filteredSystemCertificates;
        private System.Collections.Generic.IList<Certificate2> extraCertificates = new System.Collections.Generic.List<Certificate2>();
        /// <summary>
        /// Must remain a List instance because AsList casts it to List before passing it to
        /// ExtendChain.
        /// </summary>
        private System.Collections.Generic.IList<Certificate2> trustedCertificates = new System.Collections.Generic.List<Certificate2>();
        /// <summary>
        /// Filled at the start of each ValidateCertificate from the Trusted List download; like
        /// trustedCertificates it must stay a List for AsList.
        /// </summary>
        private System.Collections.Generic.IList<Certificate2> trustedListCertificates = new System.Collections.Generic.List<Certificate2>();
        private System.Collections.Generic.IList<Certificate2> blockedCertificates = new System.Collections.Generic.List<Certificate2>();
        /// <summary>
        /// Embedded CRLs added through AddCrl; FindEmbeddedCrl searches them before any cache or
        /// download.
        /// </summary>
        private System.Collections.Generic.IList<OcspCertId> crls = new System.Collections.Generic.List<OcspCertId>();
        private System.Collections.Generic.IList<OcspSingleResponse> ocspResponses = new System.Collections.Generic.List<OcspSingleResponse>();
        private System.Collections.Generic.IList<Certificate4> extraCertificateInfos = new System.Collections.Generic.List<Certificate4>();
        private TrustedListLoader trustedListLoader = new TrustedListLoader();
        /// <summary>
        /// CRLs that actually served a revocation check during the last run, exposed through
        /// GetUsedCrlCount and GetUsedCrl.
        /// </summary>
        private System.Collections.Generic.IList<OcspCertId> usedCrls = new System.Collections.Generic.List<OcspCertId>();
        private System.Collections.Generic.IList<OcspSingleResponse> usedOcspResponses = new System.Collections.Generic.List<OcspSingleResponse>();
        /// <summary>
        /// Copy of the built chain taken before validation, so a shortened working chain in
        /// ValidateChainCertificates does not shorten it.
        /// </summary>
        public System.Collections.Generic.IList<Certificate2> validatedChain = new System.Collections.Generic.List<Certificate2>();
        private string ocspHashAlgorithm = "";
        /// <summary>
        /// Shared scratch buffer: methods append a message, then FlushLog sends it at a level and
        /// clears it, so text must be copied out before the flush.
        /// </summary>
        private TextBuilder log = new TextBuilder();
        /// <summary>
        /// During a run, holds the Trusted List certificates loaded for that run followed by the
        /// certificates from the store chain.
        /// </summary>
        public System.Collections.Generic.IList<Certificate2> certificateChain = new System.Collections.Generic.List<Certificate2>();
        public CertificateValidator() {
            // Registers this instance with the Trusted List loader, so the loader's callbacks
            // reach the sink methods at the end of this class.
            trustedListLoader.SetDownloader(this);
            Reset();
        }

        /// <summary>
        /// Assigns the collaborators and then calls Reset, so any earlier configuration returns to
        /// defaults; the downloader must be set before any revocation data is fetched, because
        /// GetCrl, GetOcspResponse and DownloadIssuerCertificate call it directly.
        /// </summary>
        public void Initialize(IChainValidator a, HttpDownloader b) {
            chainValidator = a;
            downloader = b;
            Reset();
        }

        /// <summary>
        /// Restores default settings and clears per-run data; blockedCertificates and the cached
        /// systemCertificates are kept, while the filtered system list is dropped and rebuilt
        /// lazily.
        /// </summary>
        public void Reset() {
            extraCertificates.Clear();
            trustedCertificates.Clear();
            trustedListCertificates.Clear();
            crls.Clear();
            ocspResponses.Clear();
            extraCertificateInfos.Clear();
            logLevel = 1;
            revocationCheck = 6;
            validationPolicy = 4;
            trustSources = 3;
            forceFullChain = false;
            skipCertSigningCheck = false;
            allowPartialChains = false;
            requireStrongHash = false;
            allowOcspCache = false;
            followRedirects = false;
            allowDownloads = false;
            skipBasicConstraints = false;
            forceRevocation = false;
            useSystemRoots = true;
            stopAtBlockedCertificate = false;
            ignoreRevocationErrors = false;
            allowUnknownRoots = false;
            useCachedRevocationData = true;
            useEmbeddedRevocationData = true;
            requireRevocationData = true;
            fullChainValidation = true;
            ignoreTimeValidity = false;
            allowIncompleteChain = true;
            extraChecks = true;
            validatedChain.Clear();
            certificateChain.Clear();
            usedCrls.Clear();
            usedOcspResponses.Clear();
            log.Clear();
            networkTimeout = 0;
            validationMoment = null;
            currentCertificate = null;
            embeddedCrlIndex = -1;
            embeddedOcspIndex = -1;
            // Restoring the bundle paths here does not drop systemCertificates; only the filtered
            // copy is cleared two lines below.
            SetDefaultCaBundlePaths();
            requiredKeyUsages = "";
            excludedCertificateHashes = null;
            filteredSystemCertificates = null;
        }

        public void ClearExtraCertificates() {
            extraCertificates.Clear();
            extraCertificateInfos.Clear();
        }

        public void ClearTrustedCertificates() {
            trustedCertificates.Clear();
            trustedListCertificates.Clear();
        }

        public void ClearBlockedCertificates() {
            blockedCertificates.Clear();
        }

        public void ClearCrls() {
            crls.Clear();
        }

        public void ClearOcspResponses() {
            ocspResponses.Clear();
        }

        /// <summary>
        /// Appends every entry, with no null or duplicate check, unlike AddExtraCertificate.
        /// </summary>
        public void AddTrustedCertificates(System.Collections.Generic.IList<Certificate2> a) {
            for (int b = (a.Count), c = 0; c < b; c++) {
                trustedCertificates.Add(a[c]);
            }
        }

        public void AddExtraCertificates(System.Collections.Generic.IList<Certificate2> a) {
            for (int b = 0; b < (a.Count); b++) {
                AddExtraCertificate(a[b]);
            }
        }

        /// <summary>
        /// Replaces the blocked list with the given entries through StringHelper.CopyList.
        /// </summary>
        public void SetBlockedCertificates(System.Collections.Generic.IList<Certificate2> a) {
            StringHelper.CopyList(blockedCertificates, a);
        }

        /// <summary>
        /// Keeps extraCertificateInfos parallel to extraCertificates, one parsed entry per
        /// certificate, because the info list is what IssuerCache lookups receive; a null argument
        /// is ignored.
        /// </summary>
        public void AddExtraCertificate(Certificate2 a) {
            if (a != null) {
                extraCertificates.Add(a);
                extraCertificateInfos.Add(PdfHelper.GetResourceType(a));
            }
        }

        public void AddTrustedCertificate(Certificate2 a) {
            trustedCertificates.Add(a);
        }

        public void AddCrl(OcspCertId a) {
            // Adds the CRL only if an equal one is not already present.
            PdfHelper.AddNameIfAbsent(crls, a);
        }

        public void AddOcspResponse(OcspSingleResponse a) {
            // Only responses with status 0 are kept; GetOcspResponse applies the same status test
            // before caching downloaded responses.
            if (a.status == 0) {
                PdfHelper.AddKeyIfAbsent(ocspResponses, a);
            }
        }

        public int GetOcspResponseCount() {
            return ocspResponses.Count;
        }

        public int GetUsedCrlCount() {
            return usedCrls.Count;
        }

        public OcspCertId GetUsedCrl(int a) {
            return usedCrls[a];
        }

        public int GetUsedOcspResponseCount() {
            return usedOcspResponses.Count;
        }

        public OcspSingleResponse GetUsedOcspResponse(int a) {
            return usedOcspResponses[a];
        }

        public void SetImplicitlyTrustSelfSigned(bool a) {
            implicitlyTrustSelfSigned = a;
        }

        public void SetAllowUnknownRoots(bool a) {
            allowUnknownRoots = a;
        }

        public void SetRequireRevocationData(bool a) {
            requireRevocationData = a;
        }

        public void SetFullChainValidation(bool a) {
            fullChainValidation = a;
        }

        public void SetUseCachedRevocationData(bool a) {
            useCachedRevocationData = a;
        }

        public void SetUseEmbeddedRevocationData(bool a) {
            useEmbeddedRevocationData = a;
        }

        public void SetForceFullChain(bool a) {
            forceFullChain = a;
        }

        public void SetIgnoreRevocationErrors(bool a) {
            ignoreRevocationErrors = a;
        }

        public void SetNetworkTimeout(int a) {
            networkTimeout = a;
        }

        public void SetRevocationKind(int a) {
            revocationCheck = a;
        }

        public void SetValidationPolicy(int a) {
            validationPolicy = a;
        }

        public void SetSkipCertSigningCheck(bool a) {
            skipCertSigningCheck = a;
        }

        public void SetAllowPartialChains(bool a) {
            allowPartialChains = a;
        }

        public void SetRequireStrongHash(bool a) {
            requireStrongHash = a;
        }

        public void SetAllowOcspCache(bool a) {
            allowOcspCache = a;
        }

        public void SetFollowRedirects(bool a) {
            followRedirects = a;
        }

        public void SetAllowDownloads(bool a) {
            allowDownloads = a;
        }

        public void SetSkipBasicConstraints(bool a) {
            skipBasicConstraints = a;
        }

        public void SetForceRevocation(bool a) {
            forceRevocation = a;
        }

        public void SetStopAtBlockedCertificate(bool a) {
            stopAtBlockedCertificate = a;
        }

        public void SetUseSystemRoots(bool a) {
            useSystemRoots = a;
        }

        public void SetTrustSource(int a) {
            trustSources = a;
        }

        public void SetOcspHashAlgorithm(string a) {
            trustedListLoader.SetContent(a);
        }

        /// <summary>
        /// The name is handed to every OCSP request built in CheckOcsp and reported by LogSettings;
        /// an empty string leaves the request's own default in place.
        /// </summary>
        public void SetOcspHashName(string a) {
            ocspHashAlgorithm = a;
        }

        public void SetAllowIncompleteChain(bool a) {
            allowIncompleteChain = a;
        }

        public void SetLogLevel(int a) {
            logLevel = a;
        }

        /// <summary>
        /// Dropping the filtered list makes the next GetSystemCertificates rebuild it; this only
        /// happens on Unix and only when the value changes.
        /// </summary>
        public void SetSystemCaBundlePaths(string a) {
            if (systemCaBundlePaths != a && System.Environment.OSVersion.Platform == System.PlatformID.Unix) {
                filteredSystemCertificates = null;
            }
            systemCaBundlePaths = a;
        }

        /// <summary>
        /// The filtered system list is dropped so that the next lookup applies the new exclusions.
        /// </summary>
        public void SetExcludedCertificateHashes(string[] a) {
            excludedCertificateHashes = a;
            filteredSystemCertificates = null;
        }

        /// <summary>
        /// Fills c with the target's store chain, then lets CertificateHelper.ExtendChain append
        /// issuers from, in order, the extra certificates, the caller's candidates b (which may be
        /// null), TrustedCerts, the Trusted List certificates and the system roots; excluded
        /// certificates are filtered out of each source first.
        /// </summary>
        public void BuildCertificateChain(Certificate2 a, System.Collections.Generic.IList<Certificate2> b, System.Collections.Generic.List<Certificate2> c) {
            Log(2, "Building certificate chain.");
            Certificate2[] d = a.GetChainFromStore();
            // The store chain is cut at its first excluded certificate; for a store chain of three
            // where the second is excluded, only the first reaches c.
            for (int e = 0; e < (d.Length); e++) {
                if (IsExcluded(d[e])) {
                    break;
                }
                certificateChain.Add(d[e]);
                Certificate2 f = certificateChain[certificateChain.Count - 1];
                c.Add(f);
            }
            // g holds what ExtendChain returned for the trusted sets; the Trusted List set is
            // tried only if TrustedCerts did not return true, and system roots only if neither
            // did.
            bool g = false;
            System.Collections.Generic.List<Certificate2> h = new System.Collections.Generic.List<Certificate2>();
            for (int i = 0; i < (extraCertificates.Count); i++) {
                Certificate2 j = extraCertificates[i];
                if (!IsExcluded(j)) {
                    h.Add(j);
                }
            }
            if ((h.Count) > 0) {
                CertificateHelper.ExtendChain(c, h);
            }
            if (b != null) {
                System.Collections.Generic.List<Certificate2> k = new System.Collections.Generic.List<Certificate2>();
                for (int l = 0; l < (b.Count); l++) {
                    Certificate2 m = b[l];
                    if (!IsExcluded(m)) {
                        k.Add(m);
                    }
                }
                if ((k.Count) > 0) {
                    CertificateHelper.ExtendChain(c, k);
                }
            }
            if ((trustedCertificates.Count) > 0) {
                g = CertificateHelper.ExtendChain(c, AsList(trustedCertificates));
            }
            if (!g && (trustedListCertificates.Count) > 0) {
                g = CertificateHelper.ExtendChain(c, AsList(trustedListCertificates));
            }
            // System roots are consulted only under trust sources 1 or 3, and
            // GetSystemCertificates returns null when useSystemRoots is off.
            if (UsesLocalTrust() && !g) {
                CertificateHelper.ExtendChain(c, GetSystemCertificates());
            }
            LogChain(c);
        }

        /// <summary>
        /// Outputs go through single-element arrays: d[0] gets the combined result code (1 VALID, 2
        /// VALID BUT UNTRUSTED, 3 INVALID, 4 CANNOT BE ESTABLISHED, 0 UNKNOWN), e[0] the OR of all
        /// detail flags, and o the error text; a null certificate yields 0 and 0 with nothing
        /// logged.
        /// </summary>
        public void ValidateCertificate(Certificate2 a, System.Collections.Generic.IList<Certificate2> b, DateTimeValue c, int[] d, int[] e, TextBuilder o) {
            if (a == null) {
                d[0] = 0;
                e[0] = 0;
                return;
            }
            // A missing moment means the current time, and it is stored in validationMoment for
            // the embedded CRL and OCSP lookups.
            if (c == null) {
                c = DateTimeValue.CreateNow();
            }
            validationMoment = c;
            string p = GetValidationMomentText();
            log.Append("Starting validation of certificate ");
            AppendCertificate(a, log);
            log.Append(" with validation moment ");
            log.Append(p);
            FlushLog(1);
            if (IsVerbose()) {
                LogSettings();
            }
            // Per-run state is cleared, including trustedListCertificates, so Trusted Lists are
            // downloaded again on every call.
            validatedChain.Clear();
            certificateChain.Clear();
            usedCrls.Clear();
            usedOcspResponses.Clear();
            trustedListCertificates.Clear();
            d[0] = 0;
            e[0] = 0;
            bool noValidation = validationPolicy == 0;
            // Trusted Lists are fetched only when validation is on, trust checks are not disabled
            // (policy 2), and trust sources include lists (2 or 3).
            if (!noValidation && validationPolicy != 2) {
                if (trustSources == 2 || trustSources == 3) {
                    // Collects the distinct issuer country (the C attribute) of the target and of
                    // each extra certificate; for example, a target issued under DE with extras
                    // under DE and FR gives the list DE, FR.
                    System.Collections.Generic.List<string> countries = new System.Collections.Generic.List<string>();
                    string country = CertificateHelper.GetDnValue(a.GetIssuerDn(), "C");
                    if (country.Length > 0) {
                        countries.Add(country);
                    }
                    for (int i = 0; i < (extraCertificates.Count); i++) {
                        country = CertificateHelper.GetDnValue(extraCertificates[i].GetIssuerDn(), "C");
                        if (country.Length > 0 && !countries.Contains(country)) {
                            countries.Add(country);
                        }
                    }
                    log.Append("Getting trusted certificates from EU Trusted List for country [");
                    int countryCount = countries.Count;
                    string[] countryArray = new string[countryCount];
                    for (int i = 0; i < countryCount; i++) {
                        string name = countries[i];
                        countryArray[i] = (name);
                        if (i > 0) {
                            log.Append(", ");
                        }
                        log.Append(name);
                    }
                    log.Append("].");
                    FlushLog(2);
                    // The loader returns list content that LoadCertificateList appends to
                    // certificateChain; the slice appended after previousCount is copied into
                    // trustedListCertificates, so with previousCount 0 and five loaded
                    // certificates, indices 0 to 4 are copied.
                    string listContent = trustedListLoader.ProcessLists(countryArray);
                    int previousCount = certificateChain.Count;
                    CertificateHelper.LoadCertificateList(listContent, certificateChain);
                    {
                        int added = certificateChain.Count - previousCount;
                        for (int i = 0; i < added; i++) {
                            Certificate2 listCertificate = certificateChain[previousCount + i];
                            trustedListCertificates.Add(listCertificate);
                        }
                    }
                }
            }
            // Cleared before chain building so the first revocation fetch resets the embedded
            // sentinels and error messages fall back to the target certificate.
            currentCertificate = null;
            embeddedCrlIndex = -1;
            embeddedOcspIndex = -1;
            TextBuilder innerErrors = new TextBuilder();
            int chainLength = 0;
            int[] results = null;
            int[] details = null;
            System.Collections.Generic.List<Certificate2> chain = new System.Collections.Generic.List<Certificate2>();
            try {
                BuildCertificateChain(a, b, chain);
                StringHelper.CopyList(validatedChain, chain);
                // Under policy 0 each chain certificate is still offered to
                // chainValidator.ValidateChain, but the results are discarded and both outputs
                // stay 0.
                if (noValidation) {
                    if (chainValidator != null) {
                        int count = validatedChain.Count;
                        int[] singleResult = new int[1];
                        int[] singleDetails = new int[1];
                        for (int i = 0; i < count; i++) {
                            singleResult[0] = 0;
                            singleDetails[0] = 0;
                            Certificate2 chainCertificate = validatedChain[i];
                            chainValidator.ValidateChain(chainCertificate.GetRawCertificate(), chainCertificate.GetSubjectDn(), chainCertificate.GetIssuerDn(), p, singleResult, singleDetails);
                        }
                    }
                    o.Assign("No chain validation is attempted at all.");
                    Log(1, o.GetText());
                    d[0] = 0;
                    e[0] = 0;
                    return;
                }
                Log(2, "Starting chain validation.");
                // Both arrays are sized to the full chain, while chainLength is read after
                // validation, when the trusted shortcut may have shortened chain; entries past
                // chainLength are then ignored.
                results = new int[chain.Count];
                details = new int[chain.Count];
                ValidateChainCertificates(chain, results, details, innerErrors);
                chainLength = chain.Count;
                Log(2, "Finished chain validation.");
                if (IsVerbose()) {
                    LogChainDetails(validatedChain, results, details);
                }
            } catch (EngineException ex) {
                o.Clear();
                o.Append("Failed to verify certificate chain for certificate ");
                AppendCurrentCertificate(o, a);
                o.Append(". Error code: ");
                o.AppendInt(ex.GetCode());
                o.Append(", Error: ");
                o.Append(EngineException.GetMessage(ex));
                ReportError(830, o.GetText());
                if (EngineException.GetErrorCode(ex) == PdfConstants.InterruptedErrorCode) {
                    d[0] = 4;
                    e[0] = 64;
                    throw new EngineException(PdfConstants.InterruptedErrorCode, "Interrupted.");
                }
                d[0] = 3;
                e[0] = 64;
                return;
            }
            // Flags from every processed certificate are ORed together, so details of 0 and 4 give
            // e[0] = 4.
            for (int i = 0; i < chainLength; i++) {
                e[0] |= details[i];
            }
            // For results of 1, 1 and 2 the combined code is 2; if any entry is 3 it is 3
            // regardless of the others.
            d[0] = CombineResults(results, chainLength);
            log.Append("Finished validation of certificate ");
            AppendCertificate(a, log);
            log.Append(". Result: ");
            log.Append(GetResultName(d[0]));
            log.Append(". Details: ");
            AppendDetails(e[0], log);
            FlushLog(1);
            // Anything other than VALID is reported with the collected inner errors, which hold
            // the CRL and OCSP failure text appended by CheckCrl and CheckOcsp.
            if (d[0] != 1) {
                o.Clear();
                o.Append("Failed to verify certificate chain for certificate ");
                AppendCurrentCertificate(o, a);
                o.Append(". Result: ");
                o.Append(GetResultName(d[0]));
                o.Append(". Details: ");
                AppendDetails(e[0], o);
                if (innerErrors.GetLength() > 0) {
                    o.Append(". Inner error: ");
                    o.Append(innerErrors.GetText());
                }
                ReportError(830, o.GetText());
            }
        }

        private bool IsTimeValidityIgnored() {
            return ignoreTimeValidity;
        }

        private string GetValidationMomentText() {
            if (validationMoment != null) {
                // This moment text is what CheckCrl, CheckOcsp and chainValidator receive; an
                // empty string makes the revocation checks skip their revocation-date comparison.
                return validationMoment.FormatWithZone("yyyyMMddHHmmssZ");
            }
            return "";
        }

        /// <summary>
        /// Checks each entry of chain a in order, writing result codes into b and detail flags into
        /// c, and appends revocation error text to d; it may return early, and it shortens a itself
        /// when a trusted certificate ends the walk.
        /// </summary>
        private void ValidateChainCertificates(System.Collections.Generic.List<Certificate2> a, int[] b, int[] c, TextBuilder d) {
            string e = GetValidationMomentText();
            int o = a.Count;
            int p = blockedCertificates.Count;
            // Results start at 0 so that entries never reached after an early return stay 0, which
            // CombineResults turns into 0 unless another entry is 3.
            for (int i = 0; i < o; i++) {
                b[i] = 0;
            }
            for (int index = 0; index < o; index++) {
                Certificate2 certificate = a[index];
                log.Append("Starting validation of certificate ");
                AppendCertificate(certificate, log);
                log.Append(" (");
                log.AppendInt(index + 1);
                log.Append(" of ");
                log.AppendInt(o);
                log.Append(")");
                FlushLog(2);
                bool skip = false;
                for (int i = 0; i < p; i++) {
                    // A blocked match sets flag 32 (blocked); in the usual case skip is set, so
                    // trust, validity, constraint and revocation checks are bypassed for this
                    // entry.
                    if (CertificateHelper.IsSameCertificate(blockedCertificates[i], certificate)) {
                        c[index] |= 32;
                        Log(2, "This certificate is blocked.");
                        if (stopAtBlockedCertificate) {
                            break;
                        }
                        skip = true;
                        break;
                    }
                }
                bool trusted = false;
                // Trust lookup is skipped for skipped entries and under policy 2; every source
                // that matches is logged, and any one match makes the certificate trusted.
                if (!skip && validationPolicy != 2) {
                    if (PdfHelper.IndexOfResource(trustedCertificates, certificate) >= 0) {
                        Log(2, "This certificate was found in TrustedCerts.");
                        trusted = true;
                    }
                    if (PdfHelper.IndexOfResource(trustedListCertificates, certificate) >= 0) {
                        Log(2, "This certificate was found in a Trusted List.");
                        trusted = true;
                    }
                    if (UsesLocalTrust()) {
                        System.Collections.Generic.List<Certificate2> roots = GetSystemCertificates();
                        if (roots != null) {
                            for (int i = 0; i < roots.Count; i++) {
                                if (CertificateHelper.IsSameCertificate(certificate, roots[i])) {
                                    Log(2, "This certificate was found in system Trusted Root Certification Authorities.");
                                    trusted = true;
                                }
                            }
                        }
                    }
                }
                // A trusted certificate starts from clean details; without fullChainValidation all
                // remaining checks, including revocation, are bypassed for it.
                if (trusted) {
                    c[index] = 0;
                    if (!fullChainValidation) {
                        skip = true;
                    }
                }
                if (!skip) {
                    // Only the last entry can be flagged unknown CA (4), and only when it is
                    // untrusted, policy 2 is not set, and it is not accepted under
                    // ImplicitlyTrustSelfSigned through MatchesThis.
                    if (!trusted && index == o - 1) {
                        if (validationPolicy == 2) {
                            Log(2, "This certificate is treated as trusted because ValidationPolicy is set to vpFullNoTrust.");
                        } else if (implicitlyTrustSelfSigned && certificate.MatchesThis()) {
                            Log(2, "This certificate is treated as trusted because ImplicitlyTrustSelfSignedCertificates is true.");
                        } else {
                            c[index] |= 4;
                            Log(2, "This certificate is not trusted by the trust provider.");
                        }
                    }
                    // The validity period is checked against the moment text only for untrusted
                    // certificates; a nonzero status sets flag 2 unless IsTimeValidityIgnored
                    // returns true.
                    if (!trusted) {
                        if (certificate.GetValidityStatusAt(e) == 0) {
                            Log(2, "This certificate is within its validity period.");
                        } else if (IsTimeValidityIgnored()) {
                            Log(2, "This certificate is not within its validity period, but this is ignored because IgnoreTimeValidity is true.");
                        } else {
                            c[index] |= 2;
                            Log(2, "This certificate is not within its validity period.");
                        }
                    }
                    // Entries after index 0 act as issuers of the entry before them, so they must
                    // satisfy CA constraints; a failure sets flag 8 (policy violated).
                    if (index > 0) {
                        if (!skipBasicConstraints) {
                            DefaultedFlags basicConstraints = new DefaultedFlags();
                            byte[] extension = certificate.GetExtensionValue("2.5.29.19");
                            if (extension != null && (extension.Length) != 0) {
                                AsnParser parser = new AsnParser(extension);
                                basicConstraints.ReadFrom(parser);
                            }
                            if (!basicConstraints.Flag) {
                                c[index] |= 8;
                                Log(2, "This certificate cannot be used as a CA. Basic constraints are violated.");
                            }
                        }
                        int version = GetCertificateVersion(certificate);
                        // Any version other than V1 or V2 counts as 3, and such a certificate must
                        // list Certificate Signing in its key usage text.
                        if (!skipCertSigningCheck && version >= 3 && !certificate.GetKeyUsageText().Contains("Certificate Signing")) {
                            c[index] |= 8;
                            Log(2, "This certificate does not contain the required key usage CertSigning.");
                        }
                        if ((c[index] & 8) == 0) {
                            Log(2, "The CA constraints are valid.");
                        }
                    }
                    // requiredKeyUsages is a comma list; each name missing from the end entity's
                    // extended key usage list sets flag 8 and is logged on its own.
                    if (index == 0 && !StringHelper.IsNullOrEmpty(requiredKeyUsages)) {
                        string[] required = StringHelper.Split(requiredKeyUsages, ",");
                        string[] present = StringHelper.Split(certificate.GetExtendedKeyUsage(), ",");
                        for (int i = 0; i < (required.Length); i++) {
                            object[] presentItems = present;
                            if (!StringHelper.ContainsItem(presentItems, required[i])) {
                                c[index] |= 8;
                                log.Append("This certificate does not contain the required key usage ");
                                log.Append(required[i]);
                                FlushLog(2);
                            }
                        }
                    }
                }
                // Single-element arrays let CheckRevocation and chainValidator change the result
                // and details in place.
                int[] result = new int[1];
                int[] detail = new int[1];
                result[0] = ResultFromDetails(c[index]);
                detail[0] = c[index];
                if (trusted && !fullChainValidation) {
                    Log(2, "Revocation checks will not occur because this certificate is trusted.");
                } else if (skip) {
                    Log(2, "Revocation checks will not occur because the skip flag is true.");
                } else if (validationPolicy == 3) {
                    Log(2, "Revocation checks will not occur because ValidationPolicy is set to vpFullNoRevocation.");
                } else {
                    // The issuer is the next entry; the last entry gets null, so CheckCrl skips
                    // the signature check and CheckOcsp tries to download the issuer instead.
                    Certificate2 issuer = null;
                    if (index + 1 < o) {
                        issuer = a[index + 1];
                    }
                    CheckRevocation(certificate, issuer, e, detail, d);
                    // The result is computed before flag 256 is cleared: details 16 | 256 = 272
                    // give result 4 (CANNOT BE ESTABLISHED), and the stored details become 16.
                    result[0] = ResultFromDetails(detail[0]);
                    if ((detail[0] & 256) != 0) {
                        detail[0] &= ~256;
                    }
                }
                int previousResult = result[0];
                int previousDetails = detail[0];
                // The chain validator may overwrite both values; any change is logged at verbose
                // level and then stored as the final outcome.
                if (chainValidator != null) {
                    chainValidator.ValidateChain(certificate.GetRawCertificate(), certificate.GetSubjectDn(), certificate.GetIssuerDn(), e, result, detail);
                }
                if (previousResult != result[0] || previousDetails != detail[0]) {
                    if (IsVerbose()) {
                        log.Append("Chain validation result was modified by the user. From ValidationResult: ");
                        log.Append(GetResultName(previousResult));
                        log.Append(", ValidationDetails: ");
                        AppendDetails(previousDetails, log);
                        log.Append(" to ValidationResult: ");
                        log.Append(GetResultName(result[0]));
                        log.Append(", ValidationDetails: ");
                        AppendDetails(detail[0], log);
                        log.Append("");
                        FlushLog(2);
                    }
                }
                b[index] = result[0];
                c[index] = detail[0];
                log.Append("Finished checking certificate ");
                AppendCertificate(certificate, log);
                log.Append(" with ValidationResult: ");
                log.Append(GetResultName(result[0]));
                log.Append(", ValidationDetails: ");
                AppendDetails(detail[0], log);
                FlushLog(2);
                // A clean, trusted certificate without fullChainValidation ends the walk and
                // removes the rest of chain a; for four entries and index 1, two entries are
                // removed, so the caller sees a chain of two.
                if (trusted && detail[0] == 0 && !fullChainValidation && index < o - 1) {
                    Log(2, "This certificate is trusted and valid. Skipping the remaining certificates in the chain.");
                    for (int i = o - 1; i > index; i--) {
                        a.RemoveAt(a.Count - 1);
                    }
                    return;
                }
                // Revoked (1), expired (2) or blocked (32) flags stop the walk before the last
                // entry; results after this index stay 0.
                if ((detail[0] & 1) != 0 || (detail[0] & 2) != 0 || (detail[0] & 32) != 0) {
                    if (index < o - 1) {
                        Log(2, "Will stop processing the remaining certificates in the chain because this certificate is revoked, expired, or blocked.");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs CRL and OCSP checks for certificate a with issuer b at moment c, in the order
        /// revocationCheck selects, and ORs the flags into d[0]; failure text goes to e.
        /// </summary>
        private void CheckRevocation(Certificate2 a, Certificate2 b, string c, int[] d, TextBuilder e) {
            int[] crlResult = new int[1];
            int[] ocspResult = new int[1];
            // Modes 4 and 1 use OCSP alone, and modes 0 and 3 use CRL alone; CheckCrl's boolean
            // picks whether every endpoint counts (true) or any clean endpoint suffices (false).
            if (revocationCheck == 4) {
                CheckOcsp(a, b, c, false, ocspResult, e);
                d[0] |= ocspResult[0];
                return;
            }
            if (revocationCheck == 1) {
                CheckOcsp(a, b, c, true, ocspResult, e);
                d[0] |= ocspResult[0];
                return;
            }
            if (revocationCheck == 0) {
                CheckCrl(a, b, c, true, crlResult, e);
                d[0] |= crlResult[0];
                return;
            }
            if (revocationCheck == 3) {
                CheckCrl(a, b, c, false, crlResult, e);
                d[0] |= crlResult[0];
                return;
            }
            // Mode 2 runs the CRL check over all endpoints and adds OCSP only when CRL found
            // nothing.
            if (revocationCheck == 2) {
                CheckCrl(a, b, c, true, crlResult, e);
                if (crlResult[0] == 0) {
                    CheckOcsp(a, b, c, true, ocspResult, e);
                }
                d[0] |= crlResult[0];
                d[0] |= ocspResult[0];
                return;
            }
            // Mode 5 tries CRL first: a clean CRL result ends the check, a revoked one is
            // reported, and any other CRL outcome is dropped in favour of the OCSP result.
            if (revocationCheck == 5) {
                if ((a.GetCrlUrls().Count) > 0) {
                    CheckCrl(a, b, c, false, crlResult, e);
                    if (crlResult[0] == 0) {
                        return;
                    }
                    if ((crlResult[0] & 1) != 0) {
                        d[0] |= crlResult[0];
                        return;
                    }
                } else {
                    Log(2, "Skipping revocation check via CRL because no endpoint is present.");
                }
                CheckOcsp(a, b, c, false, ocspResult, e);
                d[0] |= ocspResult[0];
                return;
            }
            // Mode 6 and any unlisted value use the mirror order: OCSP first, then CRL; only the
            // CRL flags are kept when OCSP neither clears nor revokes.
            if (!StringHelper.IsNullOrEmpty(a.GetOcspUrl())) {
                CheckOcsp(a, b, c, false, ocspResult, e);
                if (ocspResult[0] == 0) {
                    return;
                }
                if ((ocspResult[0] & 1) != 0) {
                    d[0] |= ocspResult[0];
                    return;
                }
            } else {
                Log(2, "Skipping revocation check via OCSP because no endpoint is present.");
            }
            CheckCrl(a, b, c, false, crlResult, e);
            d[0] |= crlResult[0];
        }

        /// <summary>
        /// Checks every CRL endpoint of certificate a and records flags per endpoint, then merges
        /// them into e[0]: with d true every endpoint's flags count, and with d false a revocation
        /// anywhere wins, one clean endpoint clears the certificate, and otherwise all flags are
        /// kept.
        /// </summary>
        private void CheckCrl(Certificate2 a, Certificate2 b, string c, bool d, int[] e, TextBuilder o) {
            System.Collections.Generic.List<string> p = a.GetCrlUrls();
            int endpointCount = p.Count;
            if (endpointCount == 0) {
                Log(2, "Skipping revocation check via CRL because no endpoint is present.");
                return;
            }
            Log(2, "Starting revocation check via CRL.");
            byte[] data = null;
            string endpoints = "";
            int[] endpointResults = new int[endpointCount];
            for (int i = 0; i < endpointCount; i++) {
                string endpoint = p[i];
                endpoints = endpoints + (i > 0 ? ", " : "") + endpoint;
                log.Append("Starting CRL check from endpoint ");
                log.Append(endpoint);
                FlushLog(2);
                int errorCode = 0;
                string errorText = "";
                try {
                    // Fetched through FetchRevocationData, so embedded and cached CRLs are used
                    // first; an interrupt is rethrown, and other errors become log text.
                    data = FetchRevocationData(a, b, SourceCrl, endpoint, null, null);
                } catch (EngineException ex) {
                    if (ex.GetCode() == PdfConstants.InterruptedErrorCode) {
                        throw ex;
                    }
                    errorCode = ex.GetCode();
                    errorText = EngineException.GetMessage(ex);
                }
                // No data, including the empty array GetCrl returns when it hands over to an
                // embedded OCSP response, marks the endpoint with 16 and 256, so a mode 5 check
                // moves on to OCSP.
                if ((errorText.Length) > 0 || data == null || (data.Length) == 0) {
                    log.Append("Failed to get a valid response from the CRL endpoint: ");
                    log.Append(endpoint);
                    if ((errorText.Length) > 0) {
                        log.Append(" Error: ");
                        log.AppendInt(errorCode);
                        log.Append(", ");
                        log.Append(errorText);
                    }
                    o.Append(log.GetText());
                    o.AppendChar('\n');
                    FlushLog(2);
                    endpointResults[i] |= 16;
                    endpointResults[i] |= 256;
                    continue;
                }
                Log(2, "Finished obtaining CRL.");
                try {
                    OcspCertId crl = new OcspCertId();
                    AsnParser parser = new AsnParser(data);
                    crl.DecodeFrom(parser);
                    // Without an issuer the CRL is accepted unverified; with one, a failed
                    // signature marks the endpoint with 16 only.
                    if (b == null) {
                        Log(2, "Skipping CRL signature check because issuer certificate is null.");
                    } else if (!VerifyCrlSignature(b, crl.issuerKeyHash, crl.issuerNameHash, crl.serialNumber)) {
                        log.Append("Invalid signature over the CRL from endpoint: ");
                        log.Append(endpoint);
                        o.Append(log.GetText());
                        o.AppendChar('\n');
                        FlushLog(2);
                        endpointResults[i] |= 16;
                        continue;
                    }
                    // The serial hex string is padded to an even length before conversion, so ABC
                    // becomes 0ABC and then the bytes 0A BC.
                    string serial = a.GetSerialNumber();
                    if (serial.Length % 2 != 0) {
                        serial = "0" + serial;
                    }
                    byte[] serialBytes = StringHelper.HexToBytes(serial);
                    int entryCount = 0;
                    if (crl.hashAlgorithm.Requests != null) {
                        entryCount = crl.hashAlgorithm.Requests.Count;
                    }
                    // Each entry's HashedValue is compared numerically with the serial bytes, and
                    // the first match decides; its SerialNumberText is used as the revocation
                    // date.
                    for (int j = 0; j < entryCount; j++) {
                        Request entry = crl.hashAlgorithm.Requests[j];
                        if (CertificateHelper.BigIntegersEqual(entry.HashedValue, serialBytes)) {
                            string revocationDate = entry.SerialNumberText;
                            // A revocation dated after the validation moment does not count; for a
                            // moment of 2020 and a revocation in 2022 the endpoint stays clean.
                            if (!StringHelper.IsNullOrEmpty(c)) {
                                DateTimeValue moment = PdfHelper.ParseDate(c);
                                if (PdfHelper.ParseAsn1Time(revocationDate, true).CompareTo2(moment) > 0) {
                                    log.Append("\nThe CRL shows the certificate was revoked at ");
                                    log.Append(revocationDate);
                                    log.Append(" but it is not revoked at the specific time point ");
                                    log.Append(c);
                                    log.Append(".");
                                    FlushLog(2);
                                    break;
                                }
                            }
                            log.Append("\nThe certificate was revoked. The revocation date is: ");
                            log.Append(revocationDate);
                            o.Append(log.GetText());
                            o.AppendChar('\n');
                            FlushLog(2);
                            endpointResults[i] |= 1;
                            break;
                        }
                    }
                } catch (System.Exception ex) {
                    log.Append("Failed to process the CRL endpoint: \"");
                    log.Append(endpoint);
                    log.Append("\". Error: ");
                    log.Append(EngineException.GetMessage(ex));
                    o.Append(log.GetText());
                    o.AppendChar('\n');
                    FlushLog(2);
                    endpointResults[i] |= 64;
                }
            }
            // For endpoint flags of 272 and 0, the all-endpoints mode adds 272, while the
            // any-endpoint mode finds the clean one and adds nothing.
            if (d) {
                for (int i = 0; i < endpointCount; i++) {
                    if (endpointResults[i] != 0) {
                        e[0] |= endpointResults[i];
                    }
                }
            } else {
                for (int i = 0; i < endpointCount; i++) {
                    if ((endpointResults[i] & 1) != 0) {
                        e[0] |= 1;
                        Log(2, "Finished CRL check with result: revoked.");
                        return;
                    }
                }
                for (int i = 0; i < endpointCount; i++) {
                    if (endpointResults[i] == 0) {
                        Log(2, "Finished CRL check with result: not revoked.");
                        return;
                    }
                }
                for (int i = 0; i < endpointCount; i++) {
                    if (endpointResults[i] != 0) {
                        e[0] |= endpointResults[i];
                    }
                }
            }
            log.Append("Finished CRL check with result: ");
            log.AppendInt(e[0]);
            FlushLog(2);
        }

        private bool VerifyCrlSignature(Certificate2 a, byte[] b, byte[] c, AlgorithmIdentifier d) {
            return CertificateHelper.VerifySignatureData(a, b, c, d);
        }

        private void SetDefaultCaBundlePaths() {
            systemCaBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
        }

        /// <summary>
        /// Queries the OCSP responder of certificate a at moment c, downloading the issuer when b
        /// is null; it ORs flags straight into e[0] and writes failure text to o.
        /// </summary>
        private void CheckOcsp(Certificate2 a, Certificate2 b, string c, bool d, int[] e, TextBuilder o) {
            // A certificate carrying the OCSP no-check extension and one without a responder URL
            // are both left unchecked with no flags.
            if (a.HasOcspNoCheck()) {
                Log(2, "Skipping revocation check via OCSP because the noCheck extension is present.");
                return;
            }
            string ocspUrl = a.GetOcspUrl();
            if (ocspUrl.Length == 0) {
                Log(2, "Skipping revocation check via OCSP because no endpoint is present.");
                return;
            }
            Log(2, "Starting revocation check via OCSP.");
            int errorCode = 0;
            string errorText = "";
            string issuerDn = CertificateHelper.NormalizeDn(a.GetIssuerDn());
            string issuerUrl = a.GetCaIssuersUrl();
            // With no issuer in the chain, the CA issuers URL is fetched; a failed or empty
            // download sets 16 and 256.
            if (b == null && issuerUrl.Length > 0) {
                Log(2, "Starting download of OCSP issuer certificate.");
                byte[] issuerData = null;
                try {
                    issuerData = FetchRevocationData(a, b, SourceIssuerCertificate, issuerUrl, null, null);
                } catch (EngineException ex) {
                    if (ex.GetCode() == PdfConstants.InterruptedErrorCode) {
                        throw ex;
                    }
                    errorCode = ex.GetCode();
                    errorText = EngineException.GetMessage(ex);
                }
                if ((errorText.Length) > 0 || issuerData == null || (issuerData.Length) == 0) {
                    log.Append("\nFailed to get issuer response from the URL \"");
                    log.Append(issuerUrl);
                    log.Append("\".");
                    if ((errorText.Length) > 0) {
                        log.Append(" Error: ");
                        log.AppendInt(errorCode);
                        log.Append(", ");
                        log.Append(errorText);
                    }
                    o.Append(log.GetText());
                    o.AppendChar('\n');
                    FlushLog(2);
                    e[0] |= 16;
                    e[0] |= 256;
                    return;
                }
                Log(2, "Finished downloading OCSP issuer certificate.");
                // The downloaded data is loaded into a store, and the first entry whose normalized
                // subject equals the normalized issuer DN becomes the issuer.
                CertificateStore store = new CertificateStore();
                try {
                    store.LoadBytes(issuerData, false, "");
                } catch (System.Exception) {
                    string message = "\nFailed to decode issuer certificate.";
                    Log(2, message);
                    o.Append(message);
                    o.AppendChar('\n');
                    e[0] |= 16;
                    return;
                }
                App.CertificateStorage.ObjectList entries = store.GetAllCertificates();
                for (int i = 0; i < entries.Count; i++) {
                    TrustedCertificateEntry entry = (TrustedCertificateEntry) entries[i];
                    string subjectDn = CertificateHelper.NormalizeDn(GetEntrySubject(entry));
                    if (issuerDn.Equals(subjectDn)) {
                        b = ToCertificate(entry);
                        break;
                    }
                }
            }
            // A missing issuer sets 16 without 256, which ResultFromDetails turns into INVALID
            // rather than CANNOT BE ESTABLISHED.
            if (b == null) {
                log.Append("Failed to find issuer certificate ");
                AppendCertificate(a, log);
                o.Append(log.GetText());
                o.AppendChar('\n');
                FlushLog(2);
                e[0] |= 16;
                return;
            }
            OcspRequest request = new OcspRequest();
            request.SetIssuerKeyHash(b.GetDerBytes());
            request.AddRequestItem(a.GetDerBytes());
            if (!StringHelper.IsNullOrEmpty(ocspHashAlgorithm)) {
                request.SetHashAlgorithm(ocspHashAlgorithm);
            }
            byte[] requestData = request.EncodeRequest();
            // Headers are passed as a flat list of name and value pairs; application/ocsp-request
            // is the standard OCSP request media type.
            System.Collections.Generic.List<string> headers = new System.Collections.Generic.List<string>();
            headers.Add("Content-Type");
            headers.Add("application/ocsp-request");
            Log(2, "Starting OCSP request.");
            byte[] responseData = null;
            errorCode = 0;
            errorText = "";
            try {
                responseData = FetchRevocationData(a, b, SourceOcsp, ocspUrl, headers, requestData);
            } catch (EngineException ex) {
                if (ex.GetCode() == PdfConstants.InterruptedErrorCode) {
                    throw ex;
                }
                errorCode = ex.GetCode();
                errorText = EngineException.GetMessage(ex);
            }
            // The empty array GetOcspResponse returns when it hands over to an embedded CRL lands
            // here as 16 and 256, so a mode 6 check moves on to CRL.
            if ((errorText.Length) > 0 || responseData == null || (responseData.Length) == 0) {
                log.Append("Failed to get a valid response from the OCSP endpoint \"");
                log.Append(ocspUrl);
                log.Append("\".");
                if ((errorText.Length) > 0) {
                    log.Append(" Error: ");
                    log.AppendInt(errorCode);
                    log.Append(", ");
                    log.Append(errorText);
                }
                o.Append(log.GetText());
                o.AppendChar('\n');
                FlushLog(2);
                e[0] |= 16;
                e[0] |= 256;
                return;
            }
            Log(2, "Finished sending OCSP request.");
            try {
                request.LoadResponse(responseData);
                System.Collections.Generic.List<SingleResponse> responses = request.GetSingleResponses();
                // The request carries one certificate, so exactly one single response must come
                // back; any other count is treated as a failure.
                if (responses.Count != 1) {
                    throw new EngineException(280, "OCSP response doesn't match request.");
                }
                SingleResponse response = responses[0];
                // Status 1 is revoked and 2 is unknown; the unknown case is thrown and ends as
                // flag 16 in the handler below.
                if (response.Status != 0) {
                    if (response.Status == 1) {
                        string revocationTime = GetRevocationTime(response);
                        if (!StringHelper.IsNullOrEmpty(c)) {
                            System.DateTime moment = DateTimeValue.ParseDateTime(c);
                            string[] formats = new string[1];
                            formats[0] = ("yyyyMMddHHmmss");
                            // The revocation time is parsed in yyyyMMddHHmmss form; a time later
                            // than the validation moment leaves the certificate unrevoked with no
                            // flags.
                            if (DateTimeValue.ParseDateCore(revocationTime, formats, true).CompareTo(moment) > 0) {
                                log.Append("The OCSP response shows the certificate was revoked at ");
                                log.Append(revocationTime);
                                log.Append(" but it is not revoked at the specific time point ");
                                log.Append(c);
                                log.Append(".");
                                FlushLog(2);
                                return;
                            }
                        }
                        e[0] |= 1;
                        log.Append("The certificate was revoked. The revocation date is: ");
                        log.Append(revocationTime);
                        log.Append(". Reason: ");
                        log.AppendInt(GetRevocationReason(response));
                        o.Append(log.GetText());
                        FlushLog(2);
                        return;
                    }
                    if (response.Status == 2) {
                        throw new EngineException(280, "Unknown certificate.");
                    }
                }
                Log(2, "Finished OCSP check.");
            } catch (System.Exception ex) {
                e[0] |= 16;
                log.Append("Failed to check OCSP. Error: ");
                log.Append(EngineException.GetMessage(ex));
                o.Append(log.GetText());
                FlushLog(2);
                return;
            }
        }

        private string GetRevocationTime(SingleResponse a) {
            // With no revoked info the time is empty and the reason is -1.
            if (a.RevokedInfo != null) {
                return a.RevokedInfo.RevocationTime;
            }
            return "";
        }

        private int GetRevocationReason(SingleResponse a) {
            if (a.RevokedInfo != null) {
                return a.RevokedInfo.RevocationReason;
            }
            return -1;
        }

        /// <summary>
        /// Returns the entry subject encoded by CertificateHelper.ToBase64, or an empty string when
        /// the entry has no parsed certificate, which then never matches a normalized issuer DN.
        /// </summary>
        private string GetEntrySubject(TrustedCertificateEntry a) {
            if (a.Certificate != null && a.Certificate.Certificate != null) {
                return CertificateHelper.ToBase64(a.Certificate.Certificate.Tbs.Subject.Entries);
            }
            return "";
        }

        private Certificate2 ToCertificate(TrustedCertificateEntry a) {
            return new Certificate2(a.GetEncoded());
        }

        /// <summary>
        /// True for trust sources 1 and 3, the two that include local stores.
        /// </summary>
        private bool UsesLocalTrust() {
            return trustSources == 3 || trustSources == 1;
        }

        /// <summary>
        /// Returns null when system roots are off; otherwise it loads the bundle once, then caches
        /// a filtered copy until a setter or Reset drops it.
        /// </summary>
        private System.Collections.Generic.List<Certificate2> GetSystemCertificates() {
            if (!useSystemRoots) {
                return null;
            }
            if (filteredSystemCertificates == null) {
                filteredSystemCertificates = new System.Collections.Generic.List<Certificate2>();
                if (systemCertificates == null) {
                    systemCertificates = CertificateHelper.LoadSystemCertificates(systemCaBundlePaths, true);
                }
                filteredSystemCertificates.AddRange(systemCertificates);
                RemoveExcluded(filteredSystemCertificates);
            }
            return filteredSystemCertificates;
        }

        /// <summary>
        /// The cast succeeds because both trusted lists are created as List and only cleared or
        /// appended to.
        /// </summary>
        private System.Collections.Generic.List<Certificate2> AsList(System.Collections.Generic.IList<Certificate2> a) {
            return (System.Collections.Generic.List<Certificate2>) a;
        }

        private bool HasExcludedHashes() {
            return excludedCertificateHashes != null && (excludedCertificateHashes.Length) != 0;
        }

        /// <summary>
        /// Iterates backwards so that RemoveAt does not shift entries that have not been visited
        /// yet.
        /// </summary>
        private void RemoveExcluded(System.Collections.Generic.List<Certificate2> a) {
            if (a != null && HasExcludedHashes()) {
                for (int i = a.Count - 1; i >= 0; i--) {
                    if (IsExcluded(a[i])) {
                        a.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the certificate's SHA-256 thumbprint case-insensitively with each configured
        /// hash.
        /// </summary>
        private bool IsExcluded(Certificate2 a) {
            if (HasExcludedHashes()) {
                for (int i = 0; i < (excludedCertificateHashes.Length); i++) {
                    if (StringHelper.EqualsIgnoreCase(excludedCertificateHashes[i], a.GetSha256Thumbprint())) {
                        return true;
                    }
                }
            }
            return false;
        }

        private int GetCertificateVersion(Certificate2 a) {
            string version = a.GetVersionText();
            if ("V1".Equals(version)) {
                return 1;
            }
            if ("V2".Equals(version)) {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// Picks the applicable embedded CRL with the latest ThisUpdate and returns its index, or
        /// -1; for applicable CRLs dated March and May, the May one wins.
        /// </summary>
        private int FindEmbeddedCrl(Certificate2 a, DateTimeValue b) {
            int found = -1;
            Certificate4 info = PdfHelper.GetResourceType(a);
            int count = crls.Count;
            OcspCertId best = null;
            for (int i = 0; i < count; i++) {
                OcspCertId crl = crls[i];
                if (IsCrlApplicable(crl, info, b)) {
                    if (best == null || best != null && PdfHelper.CompareDates(crl.hashAlgorithm.ThisUpdate, best.hashAlgorithm.ThisUpdate) > 0) {
                        best = crl;
                        found = i;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Any 3 returns INVALID at once; otherwise a 0 (unprocessed entry) gives 0, then 4, then
        /// 2; only when every entry is 1 is the result VALID.
        /// </summary>
        private int CombineResults(int[] a, int b) {
            int i = 0;
            bool hasZero = false;
            bool hasUndetermined = false;
            bool hasUntrusted = false;
            i = 0;
            for (; i < b; i++) {
                if (a[i] == 3) {
                    return 3;
                }
                if (a[i] == 0) {
                    hasZero = true;
                } else if (a[i] == 4) {
                    hasUndetermined = true;
                } else if (a[i] == 2) {
                    hasUntrusted = true;
                }
            }
            if (hasZero) {
                return 0;
            }
            if (hasUndetermined) {
                return 4;
            }
            if (hasUntrusted) {
                return 2;
            }
            i = 0;
            for (; i < b; i++) {
                if (a[i] != 1) {
                    return a[i];
                }
            }
            if (i == b) {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Clean details mean VALID; revoked, expired, policy, blocked or general flags mean
        /// INVALID; 256 alone means CANNOT BE ESTABLISHED; 4 alone means VALID BUT UNTRUSTED;
        /// anything else, such as 16, means INVALID.
        /// </summary>
        private int ResultFromDetails(int a) {
            if (a == 0) {
                return 1;
            }
            if ((a & 1) != 0 || (a & 2) != 0 || (a & 8) != 0 || (a & 32) != 0 || (a & 64) != 0) {
                return 3;
            }
            if ((a & 256) != 0) {
                return 4;
            }
            if ((a & 4) != 0) {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// The buffer is cleared even when Log drops the message for its level, so text never leaks
        /// into the next message.
        /// </summary>
        private void FlushLog(int a) {
            if (log.GetLength() > 0) {
                Log(a, log.GetText());
                log.Clear();
            }
        }

        /// <summary>
        /// Entry i is indented by i + 1 tabs, so the printed chain steps inward from the end entity
        /// toward the root.
        /// </summary>
        private void LogChain(System.Collections.Generic.IList<Certificate2> a) {
            if (IsVerbose()) {
                log.Append("Finished building certificate chain. The chain: \n");
                for (int count = (a.Count), i = 0; i < count; i++) {
                    Certificate2 certificate = a[i];
                    if (i > 0) {
                        log.AppendChar('\n');
                    }
                    for (int j = 0; j <= i; j++) {
                        log.AppendChar('\t');
                    }
                    AppendCertificate(certificate, log);
                }
                FlushLog(2);
            }
        }

        /// <summary>
        /// Prints each certificate with its result name and, when nonzero, its detail flags.
        /// </summary>
        private void LogChainDetails(System.Collections.Generic.IList<Certificate2> a, int[] b, int[] c) {
            log.Append("Certificate chain validation details: \n");
            for (int count = (a.Count), i = 0; i < count; i++) {
                Certificate2 certificate = a[i];
                if (i > 0) {
                    log.AppendChar('\n');
                }
                log.AppendChar('\t');
                AppendCertificate(certificate, log);
                log.Append(": ");
                log.Append(GetResultName(b[i]));
                if (c[i] != 0) {
                    log.Append(", ValidationDetails: ");
                    AppendDetails(c[i], log);
                }
            }
            FlushLog(2);
        }

        /// <summary>
        /// Describes policy, revocation mode, trust sources and options in words; revocation is
        /// omitted under policy 3 and trust under policy 2.
        /// </summary>
        private void LogSettings() {
            if (validationPolicy == 0) {
                log.Append("No chain validation will be attempted at all because of the chosen validation policy (vpNone).");
            } else {
                log.Append("The chosen validation policy ");
                if (validationPolicy == 1) {
                    log.Append("(vpFull) requires revocation and trust checks to succeed for all chains.");
                } else if (validationPolicy == 2) {
                    log.Append("(vpFullNoTrust) requires revocation checks to succeed, but trust checks will not occur.");
                } else if (validationPolicy == 3) {
                    log.Append("(vpFullNoRevocation) requires trust checks to succeed, but revocation checks will not occur.");
                } else if (validationPolicy == 4) {
                    log.Append("(vpBestEffort) will try to get whatever we can.");
                }
                if (validationPolicy != 3) {
                    log.Append("\nThe chosen revocation check kind ");
                    switch (revocationCheck) {
                    case 0:
                        log.Append("(rcAllCRL) requires all CRL checks to succeed.");
                        break;
                    case 1:
                        log.Append("(rcAllOCSP) requires all OCSP checks to succeed.");
                        break;
                    case 2:
                        log.Append("(rcAllCRLAndOCSP) requires all CRL and OCSP checks to succeed.");
                        break;
                    case 3:
                        log.Append("(rcAnyCRL) requires at least one CRL check to succeed.");
                        break;
                    case 4:
                        log.Append("(rcAnyOCSP) requires at least one OCSP check to succeed.");
                        break;
                    case 5:
                        log.Append("(rcAnyCRLOrOCSP) requires at least one OCSP or CRL check to succeed. CRL endpoints are checked first.");
                        break;
                    case 6:
                        log.Append("(rcAnyOCSPOrCRL) requires at least one OCSP or CRL check to succeed. OCSP endpoints are checked first.");
                        break;
                    default:
                        log.Append(" is UNKNOWN.");
                        break;
                    }
                    if (ocspHashAlgorithm.Length > 0) {
                        log.Append("\nThe ");
                        log.Append(ocspHashAlgorithm);
                        log.Append(" hash algorithm will be used in OCSP requests.");
                    }
                }
                if (validationPolicy != 2) {
                    log.Append("\nThe available trust sources ");
                    if (trustSources == 1) {
                        log.Append("(tsLocal) include the TrustedCerts property and local system stores.");
                    } else if (trustSources == 2) {
                        log.Append("(tsTrustedLists) include Trusted Lists.");
                    } else if (trustSources == 3) {
                        log.Append("(tsLocalAndTrustedLists) include the TrustedCerts property, local system stores, and Trusted Lists.");
                    } else if (trustSources == 0) {
                        log.Append("(tsManual) include the TrustedCerts property only.");
                    } else {
                        log.Append(" are UNKNOWN.");
                    }
                    if (implicitlyTrustSelfSigned) {
                        log.Append("\nAll self-signed certificates will be implicitly trusted.");
                    }
                }
                if (fullChainValidation) {
                    log.Append("\nFull chain validation for explicitly trusted intermediary or end-entity certificates is enabled.");
                }
            }
            FlushLog(2);
        }

        /// <summary>
        /// Accepts a CRL whose issuer matches the certificate's issuer, when a moment is given and
        /// NextUpdate is on or after it; for a moment of 1 June, a NextUpdate of 31 May is rejected
        /// and logged as expired.
        /// </summary>
        private bool IsCrlApplicable(OcspCertId a, Certificate4 b, DateTimeValue c) {
            if (a.hashAlgorithm.IssuerName.Equals(b.TbsCertificate.Issuer) && c != null && a.hashAlgorithm.NextUpdate != null) {
                if (PdfHelper.CompareDates(a.hashAlgorithm.NextUpdate, c) >= 0) {
                    return true;
                }
                Log(2, "CRL was found but is expired.");
            }
            return false;
        }

        /// <summary>
        /// Names the certificate being fetched when one is set, else the given target.
        /// </summary>
        private void AppendCurrentCertificate(TextBuilder a, Certificate2 b) {
            if (currentCertificate == null) {
                AppendCertificate(b, a);
                return;
            }
            AppendCertificate(currentCertificate, a);
        }

        private bool IsVerbose() {
            return logLevel >= 2;
        }

        private void AppendCertificate(Certificate2 a, TextBuilder b) {
            b.AppendChar('[');
            b.Append("Subject: ");
            b.Append(a.GetSubjectDn());
            b.Append("\tIssuer: ");
            b.Append(a.GetIssuerDn());
            b.AppendChar(']');
        }

        /// <summary>
        /// Errors and log messages reach the outside only through the chain validator; with none
        /// set they are dropped.
        /// </summary>
        private void ReportError(int a, string b) {
            if (chainValidator != null) {
                chainValidator.AddChainEntry(a, b);
            }
        }

        private void Log(int a, string b) {
            if (chainValidator != null && logLevel >= a) {
                chainValidator.SetChainStatus(a, b, "CertValidator");
            }
        }

        public static string GetResultName(int a) {
            switch (a) {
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

        /// <summary>
        /// Lists flag names in bracket form, for example 17 gives [revoked, revocation check
        /// failure]; 0 gives valid without brackets, and 256 alone gives [NIL] because it has no
        /// name.
        /// </summary>
        public static void AppendDetails(int a, TextBuilder b) {
            if (a == 0) {
                b.Append("valid");
                return;
            }
            TextBuilder text = new TextBuilder();
            if ((a & 1) != 0) {
                text.Append("revoked, ");
            }
            if ((a & 2) != 0) {
                text.Append("expired or not yet valid, ");
            }
            if ((a & 4) != 0) {
                text.Append("unknown CA, ");
            }
            if ((a & 8) != 0) {
                text.Append("policy violated, ");
            }
            if ((a & 16) != 0) {
                text.Append("revocation check failure, ");
            }
            if ((a & 32) != 0) {
                text.Append("blocked, ");
            }
            if ((a & 64) != 0) {
                text.Append("general failure, ");
            }
            // Cuts the trailing comma and space left by the last name.
            if (text.GetLength() > 2) {
                text.SetLength(text.GetLength() - 2);
            }
            if (text.GetLength() == 0) {
                text.Assign("NIL");
            }
            b.AppendChar('[');
            b.Append(text.GetText());
            b.AppendChar(']');
        }

        /// <summary>
        /// Returns raw CRL bytes for URL c with headers d, trying an embedded CRL, then the CRL
        /// cache, then a download; a download is stored in the cache when caching is on, and the
        /// CRL used is recorded in usedCrls.
        /// </summary>
        private byte[] GetCrl(Certificate2 a, Certificate2 b, string c, System.Collections.Generic.List<string> d) {
            OcspCertId crl = null;
            if (useEmbeddedRevocationData) {
                int index = -1;
                // A stored index is reused, -1 triggers a search, and -2 skips the search because
                // it already failed for this certificate.
                if (embeddedCrlIndex >= 0) {
                    index = embeddedCrlIndex;
                } else if (embeddedCrlIndex == -1) {
                    index = FindEmbeddedCrl(a, validationMoment);
                }
                if (index >= 0) {
                    crl = crls[index];
                    embeddedCrlIndex = index;
                    if (IsVerbose()) {
                        log.Append("Found embedded CRL for the certificate ");
                        AppendCertificate(a, log);
                        FlushLog(2);
                    }
                } else {
                    embeddedCrlIndex = -2;
                    // In mode 5 a matching embedded OCSP response is stored in embeddedOcspIndex
                    // and empty bytes are returned, so the CRL step fails and the OCSP step uses
                    // that response.
                    if (revocationCheck == 5 && a.GetOcspUrl().Length > 0) {
                        int ocspIndex = IssuerCache.FindCandidateIndex(ocspResponses, null, a, b, extraCertificateInfos, validationMoment, c, allowOcspCache, networkTimeout);
                        if (ocspIndex >= 0) {
                            embeddedOcspIndex = ocspIndex;
                            if (IsVerbose()) {
                                log.Append("Found embedded OCSP response for the certificate ");
                                AppendCertificate(a, log);
                                log.Append(". Skipping CRL and using OCSP.");
                                FlushLog(2);
                            }
                            return PdfConstants.EmptyBytes;
                        }
                        embeddedOcspIndex = -2;
                    }
                }
            }
            if (crl == null && useCachedRevocationData) {
                crl = CrlCache.Find(c);
                if (crl != null) {
                    log.Append("Found cached CRL ");
                    log.Append(c);
                    FlushLog(2);
                }
            }
            OcspCertId downloaded = new OcspCertId();
            if (crl == null) {
                log.Append("Could not find cached CRL ");
                log.Append(c);
                log.Append(" for the certificate ");
                AppendCertificate(a, log);
                log.Append(". Downloading CRL from ");
                log.Append(c);
                FlushLog(2);
                byte[] data = downloader.SendRequest(c, d, null);
                Log(2, "CRL download complete.");
                PdfHelper.ReadNameFromBytes(data, downloaded);
                crl = downloaded;
                if (useCachedRevocationData) {
                    CrlCache.Store(c, crl);
                }
            }
            PdfHelper.AddNameIfAbsent(usedCrls, crl);
            return crl.rawBytes;
        }

        /// <summary>
        /// Returns raw OCSP response bytes for URL c, trying an embedded response, then
        /// IssuerCache, then posting request e with headers d; the response used is recorded in
        /// usedOcspResponses.
        /// </summary>
        private byte[] GetOcspResponse(Certificate2 a, Certificate2 b, string c, System.Collections.Generic.List<string> d, byte[] e) {
            OcspSingleResponse response = null;
            if (useEmbeddedRevocationData) {
                int index = -1;
                if (embeddedOcspIndex >= 0) {
                    index = embeddedOcspIndex;
                } else if (embeddedOcspIndex == -1) {
                    index = IssuerCache.FindCandidateIndex(ocspResponses, null, a, b, extraCertificateInfos, validationMoment, c, allowOcspCache, networkTimeout);
                }
                if (index >= 0) {
                    embeddedOcspIndex = index;
                    response = ocspResponses[index];
                    log.Append("Found embedded OCSP response for the certificate ");
                    AppendCertificate(a, log);
                    FlushLog(2);
                } else {
                    embeddedOcspIndex = -2;
                    // In mode 6 a matching embedded CRL is stored in embeddedCrlIndex and empty
                    // bytes are returned, so the OCSP step fails and the CRL step uses that CRL.
                    if (revocationCheck == 6 && a.GetCrlUrls().Count > 0) {
                        int crlIndex = FindEmbeddedCrl(a, validationMoment);
                        if (crlIndex >= 0) {
                            embeddedCrlIndex = crlIndex;
                            log.Append("Found embedded CRL for the certificate ");
                            AppendCertificate(a, log);
                            log.Append(". Skipping OCSP and using CRL.");
                            FlushLog(2);
                            return PdfConstants.EmptyBytes;
                        }
                        embeddedCrlIndex = -2;
                    }
                }
            }
            if (useCachedRevocationData && response == null) {
                response = IssuerCache.FindIssuer(c, a, b, extraCertificateInfos, validationMoment, allowOcspCache, networkTimeout);
                if (response != null) {
                    log.Append("Found cached OCSP response for the certificate ");
                    AppendCertificate(a, log);
                    FlushLog(2);
                }
            }
            if (response == null) {
                log.Append("Could not find cached OCSP response for the certificate ");
                AppendCertificate(a, log);
                log.Append(". Querying from ");
                log.Append(c);
                FlushLog(2);
                response = PdfHelper.ReadKeyFromBytes(downloader.SendRequest(c, d, e));
                if (IsVerbose()) {
                    if (response.status == 0) {
                        Log(2, "OCSP response received successfully.");
                    } else {
                        log.Append("OCSP response received with status code ");
                        log.AppendInt(response.status);
                        log.Append(". This OCSP response will be ignored.");
                        FlushLog(2);
                    }
                }
                // Only responses with status 0 are cached, matching what AddOcspResponse accepts.
                if (useCachedRevocationData && response.status == 0) {
                    IssuerCache.AddToCache(c, response);
                }
            }
            PdfHelper.AddKeyIfAbsent(usedOcspResponses, response);
            return response.rawEncoding;
        }

        /// <summary>
        /// Downloads the issuer certificate from URL b with headers c and no request body.
        /// </summary>
        private byte[] DownloadIssuerCertificate(Certificate2 a, string b, System.Collections.Generic.List<string> c) {
            log.Append("OCSP response is signed with a dedicated certificate. Downloading from ");
            log.Append(b);
            FlushLog(2);
            return downloader.SendRequest(b, c, null);
        }

        /// <summary>
        /// The embedded sentinels are reset when the certificate changes, so searches are shared
        /// between the CRL and OCSP steps of one certificate only; source c selects the fetch path.
        /// </summary>
        protected internal byte[] FetchRevocationData(Certificate2 a, Certificate2 b, int c, string d, System.Collections.Generic.List<string> e, byte[] o) {
            if (currentCertificate == null || !CertificateHelper.IsSameCertificate(currentCertificate, a)) {
                embeddedOcspIndex = -1;
                embeddedCrlIndex = -1;
            }
            currentCertificate = a;
            if (c == SourceCrl) {
                return GetCrl(a, b, d, e);
            }
            if (c == SourceOcsp) {
                return GetOcspResponse(a, b, d, e, o);
            }
            if (c == SourceIssuerCertificate) {
                return DownloadIssuerCertificate(a, d, e);
            }
            throw new EngineException(PdfConstants.ErrorNotSupported, "Not supported.");
        }

        /// <summary>
        /// The signature sink callbacks below with empty bodies ignore their input.
        /// </summary>
        public void SetSignatureName(int a, string b) {
        }

        public void SetSignerField(string a, int b, string c) {
        }

        public void SetPageText(int a, string b) {
        }

        public void ClearSignature(int a) {
        }

        public void SetReasonText(int a, string b) {
            // Logs the callback's code and text at verbose level as an HTTP error.
            Log(2, "HTTP error code: " + a.ToString() + ", description: " + b);
        }

        public void SetLocationPair(string a, string b) {
        }

        public void SetContactInfo(int a, string b, string c) {
        }

        public void CheckSignatureFlag(string a, bool[] b) {
            // Logs the redirect target at verbose level; the flag array is left unchanged.
            Log(2, "Redirecting to " + a);
        }

        public void SetCertificateDetails(string a, string b, string c, string d, string e, bool o) {
        }

        public void SetTimestampServer(string a, int b, string c) {
        }

        public void SetSignatureLevel(int a) {
        }

        public void WriteSignatureBlock(int a, long b, int c, byte[] d) {
        }

        /// <summary>
        /// SSL status text is forwarded to the chain validator as a chain source.
        /// </summary>
        public void FireSSLStatus(string message) {
            if (chainValidator != null) {
                chainValidator.SetChainSource(message);
            }
        }

        /// <summary>
        /// Server certificate checks are forwarded to the chain validator, which may set accept[0];
        /// with no validator, accept is left unchanged.
        /// </summary>
        public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
            if (chainValidator != null) {
                chainValidator.BuildChain(certEncoded, certSubject, certIssuer, status, accept);
            }
        }

        /// <summary>
        /// Fetches URL a with no headers or body through the downloader and returns the bytes as a
        /// string.
        /// </summary>
        public string GetStringValue(string a) {
            return StringHelper.BytesToString(downloader.SendRequest(a, null, null));
        }

        /// <summary>
        /// Messages from this sink go to the chain validator as status lines tagged TSL.
        /// </summary>
        public void SetStringAt(int a, string b) {
            if (chainValidator != null) {
                chainValidator.SetChainStatus(a, b, "TSL");
            }
        }

        public void SetStringEntry(int a, string b) {
            if (chainValidator != null) {
                chainValidator.AddChainEntry(a, b);
            }
        }
    }
}
