/*
 * Validates an X.509 certificate chain and checks its certificates for revocation, turning the
 * outcome into a status bit mask, a numeric result code and a message. VerifyChain calls
 * BuildCertificateList, which clones the certificate's stored chain and extends it from lazily
 * loaded root, disallowed and intermediate lists, then passes the list to EvaluateChainStatus.
 * That method sets bits for validity, CA constraints, required usages and an untrusted last entry,
 * and may defer to a platform verifier. It then runs CheckRevocation, which fetches CRLs and OCSP
 * responses through FetchUrl. The certificate lists are cached in fields, and every setter that
 * changes their source or filter clears the matching cache so that the next access reloads them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2
{
    class ChainValidator

    {
        /// <summary>
        /// Method names handed to FetchUrl and on to a custom fetcher, telling it whether a CRL, an
        /// issuer certificate or an OCSP response is being fetched.
        /// </summary>
        public const string CrlMethodName = "CRL";
        public const string OcspIssuerMethodName = "OCSP_ISSUER";
        public const string OcspMethodName = "OCSP";
        /// <summary>
        /// Bits of the chain status mask that EvaluateChainStatus builds in its status array; the
        /// final mapping to a result code and message tests them in a fixed order.
        /// </summary>
        public const int ChainStatusTimeInvalid = 0x1;
        public const int ChainStatusUsageInvalid = 0x10;
        public const int ChainStatusRootUntrusted = 0x20;
        public const int ChainStatusPolicyInvalid = 0x400;
        public const int ChainStatusException = 0x100000;
        /// <summary>
        /// Bits of policyFlags. They share values with ChainStatusTimeInvalid and
        /// ChainStatusUsageInvalid, which are the names EvaluateChainStatus tests them by: bit 0x1
        /// clears expiry marks, and bit 0x10 clears the untrusted-root mark when the last entry
        /// passes MatchesThis.
        /// </summary>
        public const int PolicyFlagSkipTimeCheck = 0x1;
        public const int PolicyFlagSkipUsageCheck = 0x10;
        /// <summary>
        /// Values one to seven are compared for equality in CheckRevocation, and each selects one
        /// fixed strategy; zero turns revocation checking off.
        /// </summary>
        public const int RevocationModeNone = 0;
        public const int RevocationCrlEndEntity = 1;
        public const int RevocationOcspEndEntity = 2;
        public const int RevocationCrlAndOcspEndEntity = 3;
        public const int RevocationCrlWholeChain = 4;
        public const int RevocationOcspWholeChain = 5;
        public const int RevocationCrlOrOcspEndEntity = 6;
        public const int RevocationOcspOrCrlEndEntity = 7;
        /// <summary>
        /// Combinable bits for revocationMode, read only when the mode is none of the values one to
        /// seven. A Flag bit checks that source when the certificate names one; a MustExist bit
        /// also fails the certificate when it names none.
        /// </summary>
        public const int RevocationCrlFlag = 0x100;
        public const int RevocationCrlMustExist = 0x200;
        public const int RevocationOcspFlag = 0x400;
        public const int RevocationOcspMustExist = 0x800;
        public const int KeyUsageDigitalSignature = 0x1;
        public const int KeyUsageNonRepudiation = 0x2;
        public const int KeyUsageKeyEncipherment = 0x4;
        public const int KeyUsageDataEncipherment = 0x8;
        public const int KeyUsageKeyAgreement = 0x10;
        public const int KeyUsageKeyCertSign = 0x20;
        /// <summary>
        /// Used both as CheckCrl modes and as status bits. As a mode, FlagPrimary stops after the
        /// first CRL URL that processes, FlagSecondary tries every URL and tolerates failed ones,
        /// and FlagBoth lets any failure end the check. As bits, FlagPrimary marks an expired or
        /// revoked entry and FlagSecondary marks a per-entry validity failure.
        /// </summary>
        private const int FlagPrimary = 1;
        private const int FlagSecondary = 2;
        private const int FlagBoth = 3;
        /// <summary>
        /// Error code that marks a certificate as revoked, kept apart from the generic 280 used for
        /// other check failures, so that callers can rethrow revocation while tolerating fetch
        /// errors.
        /// </summary>
        private const int RevokedCode = 900;
        /// <summary>
        /// Text parsed by SplitPemCertificates into the root list; when empty, no root list is
        /// loaded and BuildCertificateList adds no roots.
        /// </summary>
        private string rootStoreName = "";
        /// <summary>
        /// Source text for the disallowed list; IsTrustedAnchor accepts any certificate that
        /// matches an entry of this list.
        /// </summary>
        private string disallowedStoreName = "";
        /// <summary>
        /// Comma-separated SHA-256 thumbprints that RemoveExcluded drops, comparing
        /// case-insensitively, from every loaded list and from each built chain.
        /// </summary>
        private string excludedSubjects = "";
        private string intermediateStorePath = "";
        /// <summary>
        /// Passed to the helper loaders of both the intermediate and root lists;
        /// SetAutoLoadIntermediates clears only the intermediate cache.
        /// </summary>
        private bool autoLoadIntermediates = true;
        private int policyFlags = 0;
        /// <summary>
        /// Passed to GetValidityStatusAt and used as the reference date string for CRL and OCSP
        /// revocation times; a non-empty value also skips the platform verifier.
        /// </summary>
        private string targetUsage = "";
        private int revocationMode = 0;
        private bool useNativeVerifier = true;
        private bool allowNetworkFetch = true;
        private bool enforceCaCertificates = false;
        /// <summary>
        /// Comma-separated names that must each appear in the leaf's extended key usage list, or
        /// the usage bit is set.
        /// </summary>
        private string requiredSubjectNames = "";
        /// <summary>
        /// Handed to OcspRequest.SetHashAlgorithm when non-empty.
        /// </summary>
        private string ocspRequestorName = "";
        /// <summary>
        /// When false, EvaluateChainStatus cuts the chain after the first entry that
        /// IsTrustedAnchor accepts; when true, the chain is kept whole.
        /// </summary>
        private bool stopAtTrustedRoot = false;
        /// <summary>
        /// Lazily loaded caches where null means not loaded yet; the root and disallowed getters
        /// also leave them null while their source text is empty.
        /// </summary>
        private List<Certificate2> rootCertificates;
        private List<Certificate2> disallowedCertificates;
        private List<Certificate2> intermediateCertificates;
        /// <summary>
        /// When set, FetchUrl hands all downloads to this object through ForwardFetch instead of
        /// issuing HTTP requests itself.
        /// </summary>
        private IPdfSignatureFormatter customFetcher = null;
        public IPdfSignatureFormatter GetCustomFetcher()
        {
            return customFetcher;
        }
        public void SetCustomFetcher(IPdfSignatureFormatter a)
        {
            customFetcher = a;
        }
        /// <summary>
        /// Loads on first use the parsed root text plus the helper's intermediate CAs, minus
        /// excluded thumbprints. Returns null while rootStoreName is empty.
        /// </summary>
        private List<Certificate2> GetRootCertificates()
        {
            if (rootCertificates == null && !StringHelper.IsNullOrEmpty(rootStoreName))
            {
                rootCertificates = CertificateHelper.SplitPemCertificates(rootStoreName);
                rootCertificates.AddRange(CertificateHelper.GetIntermediateCas(autoLoadIntermediates));

                RemoveExcluded(rootCertificates, excludedSubjects);
            }
            return rootCertificates;
        }
        /// <summary>
        /// Clears the cache so that the next GetRootCertificates call reparses the new text.
        /// </summary>
        public void SetRootStoreName(string a)
        {
            rootStoreName = a;
            rootCertificates = null;
        }
        /// <summary>
        /// Same lazy pattern as the root list but without the extra CAs; stays null while
        /// disallowedStoreName is empty, which IsTrustedAnchor tolerates.
        /// </summary>
        private List<Certificate2> GetDisallowedCertificates()
        {
            if (disallowedCertificates == null && !StringHelper.IsNullOrEmpty(disallowedStoreName))
            {
                disallowedCertificates = CertificateHelper.SplitPemCertificates(disallowedStoreName);
                RemoveExcluded(disallowedCertificates, excludedSubjects);
            }
            return disallowedCertificates;
        }
        public void SetDisallowedStoreName(string a)
        {
            disallowedStoreName = a;
            disallowedCertificates = null;
        }
        /// <summary>
        /// Exclusion is applied when a list is loaded, so all three caches are dropped to make the
        /// new thumbprints take effect.
        /// </summary>
        public void SetExcludedSubjects(string a)
        {
            excludedSubjects = a;
            disallowedCertificates = null;
            rootCertificates = null;
            intermediateCertificates = null;
        }
        /// <summary>
        /// Unlike the other lists, this one loads even when the store path is empty, since the path
        /// and the auto-load flag are both passed to the system loader.
        /// </summary>
        public List<Certificate2> LoadIntermediateCertificates()
        {
            if (intermediateCertificates == null)
            {
                intermediateCertificates = CertificateHelper.LoadSystemCertificates(intermediateStorePath, autoLoadIntermediates);

                RemoveExcluded(intermediateCertificates, excludedSubjects);
            }
            return intermediateCertificates;
        }
        public string GetIntermediateStorePath()
        {
            return intermediateStorePath;
        }
        public void SetIntermediateStorePath(string a)
        {
            intermediateStorePath = a;
            intermediateCertificates = null;
        }
        public bool GetAutoLoadIntermediates()
        {
            return autoLoadIntermediates;
        }
        public void SetAutoLoadIntermediates(bool a)
        {
            autoLoadIntermediates = a;
            intermediateCertificates = null;
        }
        public int GetPolicyFlags()
        {
            return policyFlags;
        }
        public void SetPolicyFlags(int a)
        {
            policyFlags = a;
        }
        public string GetTargetUsage()
        {
            return targetUsage;
        }
        public void SetTargetUsage(string a)
        {
            targetUsage = a;
        }
        public int GetRevocationMode(int a)
        {
            return revocationMode;
        }
        public void SetRevocationMode(int a)
        {
            revocationMode = a;
        }
        public bool GetUseNativeVerifier()
        {
            return useNativeVerifier;
        }
        public void SetUseNativeVerifier(bool a)
        {
            useNativeVerifier = a;
        }
        public bool GetAllowNetworkFetch()
        {
            return allowNetworkFetch;
        }
        public void SetAllowNetworkFetch(bool a)
        {
            allowNetworkFetch = a;
        }
        public void SetEnforceCaCertificates(bool a)
        {
            enforceCaCertificates = a;
        }
        public bool GetEnforceCaCertificates()
        {
            return enforceCaCertificates;
        }
        public void SetRequiredSubjectNames(string a)
        {
            requiredSubjectNames = a;
        }
        public String GetRequiredSubjectNames()
        {
            return requiredSubjectNames;
        }
        public string GetOcspRequestorName()
        {
            return ocspRequestorName;
        }
        public void SetOcspRequestorName(string a)
        {
            ocspRequestorName = a;
        }

        public void SetStopAtTrustedRoot(bool a)
        {
            stopAtTrustedRoot = a;
        }

        public bool GetStopAtTrustedRoot()
        {
            return stopAtTrustedRoot;
        }
        /// <summary>
        /// Returns a result code. b[0] receives text only when an exception occurs, while c[0]
        /// receives the message set by EvaluateChainStatus; both arrays need at least one slot. The
        /// status mask array e is local, and no per-entry array is passed, so CheckRevocation
        /// throws its first failure straight back to EvaluateChainStatus.
        /// </summary>
        public uint VerifyChain(Certificate2 a, String[] b, String[] c)
        {
            uint d = TlsConstants.ValidationOk;

            try
            {
                int[] e = new int[1];
                List<Certificate2> f = BuildCertificateList(a);

                d = EvaluateChainStatus(f, e, c, null);
            }
            catch (Exception g)
            {
                // Any exception from building or evaluating the chain becomes code 275 with the
                // exception text; on success b[0] is left as the caller passed it.
                b[0] = "Error verifying certificate chain: " + EngineException.GetExceptionMessage(g);
                d = 275;
            }

            return d;
        }
        /// <summary>
        /// Builds the chain from the certificate's stored chain and then grows it from the
        /// configured lists. EvaluateChainStatus treats index zero as the leaf and the last entry
        /// as the root candidate.
        /// </summary>
        public List<Certificate2> BuildCertificateList(Certificate2 a)
        {
            List<Certificate2> b = new List<Certificate2>();

            // creating clones of certs in case we modify them
            Certificate2[] c = a.GetChainFromStore();
            for (int d = 0; d < c.Length; d++)
            {
                b.Add(new Certificate2(c[d].GetDerBytes()));
            }

            // Excluded thumbprints are dropped before extending, so an excluded certificate from
            // the stored chain cannot stay in the list.
            RemoveExcluded(b, excludedSubjects);

            bool f = false;

            if (!StringHelper.IsNullOrEmpty(rootStoreName))
            {
                CertificateHelper.ExtendChain(b, GetRootCertificates());
            }

            if (!StringHelper.IsNullOrEmpty(disallowedStoreName))
            {
                // The value ExtendChain returns for the disallowed list decides whether the
                // intermediate list is consulted; when it is true, the next step is skipped.
                f = CertificateHelper.ExtendChain(b, GetDisallowedCertificates());
            }

            // Intermediates are added only when network fetching is allowed.
            if (allowNetworkFetch && !f)
            {
                CertificateHelper.ExtendChain(b, LoadIntermediateCertificates());
            }

            return b;
        }

        /// <summary>
        /// a is the chain, b[0] accumulates the status mask, c[0] receives the message, and d, when
        /// not null, collects per-entry bits at the same indices as a. Returns
        /// TlsConstants.ValidationOk, CertExpired, CertUntrusted or the code of a revocation
        /// exception. The chain must hold at least one entry, because the root and leaf steps index
        /// it directly.
        /// </summary>
        public uint EvaluateChainStatus(List<Certificate2> a, int[] b, String[] c, int[] d)
        {
            uint e = TlsConstants.ValidationOk;

            // Example: with entries leaf, intermediate, root and extra, and the root accepted by
            // IsTrustedAnchor, the new list holds the first three. The loop adds an entry before
            // testing it, so the anchor itself stays; if no entry is accepted, the list is copied
            // whole.
            if (!stopAtTrustedRoot)
            {
                List<Certificate2> f = new List<Certificate2>();
                for (int g = 0; g < a.Count; g++)
                {
                    f.Add(a[g]);
                    if (IsTrustedAnchor(a[g]))
                    {
                        break;
                    }
                }
                a = f;
            }
            // Any nonzero validity status marks the chain with FlagPrimary, which later overrides
            // every other outcome with CertExpired unless policy bit 0x1 clears it.
            for (int g = 0; g < a.Count; g++)
            {
                if (a[g].GetValidityStatusAt(targetUsage) != 0)
                {
                    b[0] |= FlagPrimary;
                    // Per-entry bits mirror the mask: FlagSecondary here, 8 for CA or usage
                    // failures, 4 for the untrusted end, and FlagPrimary or 0x10 from
                    // CheckRevocation.
                    if (d != null)
                    {
                        d[g] |= FlagSecondary;
                    }
                }
            }

            // Index zero is skipped because only issuing certificates must carry the CA basic
            // constraint and the certificate-signing key usage; each failure adds per-entry bit 8.
            if (enforceCaCertificates)
            {
                for (int g = 1; g < a.Count; g++)
                {
                    Certificate2 k = a[g];
                    if (!k.GetBasicConstraints().Flag)
                    {
                        b[0] |= ChainStatusPolicyInvalid;
                        if (d != null)
                        {
                            d[g] |= 8;
                        }
                    }
                    if (!k.GetKeyUsageText().Contains("Certificate Signing"))
                    {
                        b[0] |= ChainStatusUsageInvalid;
                        if (d != null)
                        {
                            d[g] |= 8;
                        }
                    }
                }
            }

            // Each required name missing from the leaf's comma-split extended key usage sets the
            // usage bit. Several misses set the same bit again, so the result does not count them.
            if (!StringHelper.IsNullOrEmpty(requiredSubjectNames))
            {
                String[] l = StringHelper.Split(requiredSubjectNames, ",");
                String[] m = StringHelper.Split(a[0].GetExtendedKeyUsage(), ",");
                for (int g = 0; g < l.Length; g++)
                {
                    object[] n = m;
                    if (!StringHelper.ContainsItem(n, l[g]))
                    {
                        b[0] |= ChainStatusUsageInvalid;
                        if (d != null)
                        {
                            d[0] |= 8;
                        }
                    }
                }
            }

            // The last entry is the root candidate; if IsTrustedAnchor rejects it, the
            // untrusted-root bit and per-entry bit 4 are set.
            bool o = IsTrustedAnchor(a[a.Count - 1]);

            if (!o)
            {
                b[0] |= ChainStatusRootUntrusted;
                if (d != null)
                {
                    d[a.Count - 1] |= 4;
                }
            }

            // The platform verifier runs only for an untrusted chain end, with network fetching
            // allowed and no targetUsage. On Windows it is given the last entry's native handle,
            // and its first output replaces the whole mask, dropping every bit set above.
            if (allowNetworkFetch && !o && StringHelper.IsNullOrEmpty(targetUsage))
            {
                if (PdfConstants.IsWindows() && useNativeVerifier)
                {
                    int[] p = new int[1];
                    int[] q = new int[1];

                    CertificateHelper.VerifyNativeChain(a[a.Count - 1].GetNativeHandle(), ref p[0], ref q[0]);

                    b[0] = p[0];
                }
                else if (CertificateHelper.IsCfAvailable())
                {
                    // Otherwise the whole chain is passed as DER blobs; results 1 and 4 clear the
                    // mask, and any other result becomes the mask.
                    byte[][] p = new byte[a.Count][];

                    for (int g = 0; g < a.Count; g++)
                    {
                        p[g] = a[g].GetDerBytes();
                    }

                    int r = CertificateHelper.EvaluateClientTrust(p);

                    switch (r)
                    {
                        case 1:
                        case 4:
                            b[0] = 0;
                            break;
                        default:
                            b[0] = r;
                            break;
                    }
                }
            }

            // Policy bit 0x1 removes the expiry mark from the mask and FlagSecondary from every
            // per-entry slot, so expired certificates no longer decide the result.
            if ((policyFlags & ChainStatusTimeInvalid) != 0)
            {
                b[0] &= ~FlagPrimary;
                if (d != null)
                {
                    for (int g = 0; g < d.Length; g++)
                    {
                        d[g] &= ~FlagSecondary;
                    }
                }
            }

            // Policy bit 0x10 clears the untrusted-root bit only when the last entry passes
            // MatchesThis. Per-entry bit 4, set for the untrusted root above, is cleared through
            // RevocationCrlWholeChain, which has that value.
            if ((policyFlags & ChainStatusUsageInvalid) != 0 && (a[a.Count - 1].MatchesThis()))
            {
                b[0] &= ~ChainStatusRootUntrusted;
                if (d != null)
                {
                    for (int g = 0; g < d.Length; g++)
                    {
                        d[g] &= ~RevocationCrlWholeChain;
                    }
                }
            }

            // Revocation runs after all other checks. A failure sets the exception bit, and its
            // code and message become the result unless FlagPrimary is still set, which takes
            // precedence.
            try
            {
                CheckRevocation(a, d);
            }
            catch (EngineException e1)
            {
                b[0] |= ChainStatusException;
                e = (uint)e1.GetCode();
                c[0] = e1.GetMessage();
            }

            // Mapping order is expiry first, then, only without a revocation failure, any bit
            // other than policy and usage, then policy, then usage. Example: a mask of 0x410
            // yields the policy message, while 0x30 yields the untrusted-root message because 0x20
            // lies outside the policy and usage bits.
            if ((b[0] & FlagPrimary) != 0)
            {
                e = TlsConstants.CertExpired;
                c[0] = "A required certificate is not within its validity period.";
            }
            else if ((b[0] & ChainStatusException) == 0)
            {
                if ((b[0] & ~(ChainStatusPolicyInvalid | ChainStatusUsageInvalid)) != 0)
                {
                    e = TlsConstants.CertUntrusted;
                    c[0] = "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
                }
                else if ((b[0] & ChainStatusPolicyInvalid) != 0)
                {
                    e = TlsConstants.CertUntrusted;
                    c[0] = "The certificate or one of the certificates in the certificate chain has a policy constraints extension, and one of the issued certificates has a disallowed policy mapping extension or does not have a required issuance policies extension.";
                }
                else if ((b[0] & ChainStatusUsageInvalid) != 0)
                {
                    e = TlsConstants.CertUntrusted;
                    c[0] = "The certificate or certificate chain is not valid for its proposed usage.";
                }
                else
                {
                    e = TlsConstants.ValidationOk;
                    c[0] = "OK";
                }
            }

            return e;
        }
        /// <summary>
        /// Removes from a every certificate whose SHA-256 thumbprint equals one of the
        /// comma-separated tokens in b, ignoring case. Walking the list from the end keeps indices
        /// valid after RemoveAt, and the inner break stops at the first match. Does nothing when b
        /// is empty or a is null.
        /// </summary>
        private void RemoveExcluded(List<Certificate2> a, string b)
        {
            if (StringHelper.IsNullOrEmpty(b)) { return; }

            if (a == null) { return; }

            String[] c = StringHelper.SplitTokens(b, ",", true, false);

            for (int d = a.Count - 1; d >= 0; d--)
            {
                for (int e = 0; e < c.Length; e++)
                {
                    if (StringHelper.EqualsIgnoreCase(c[e], a[d].GetSha256Thumbprint()))
                    {
                        a.RemoveAt(d);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when a matches an entry of the disallowed list, or, with network fetching
        /// allowed, an entry of the intermediate list. Both lists are loaded on demand here.
        /// </summary>
        private bool IsTrustedAnchor(Certificate2 a)
        {
            List<Certificate2> b = GetDisallowedCertificates();
            if (b != null)
            {
                for (int c = 0; c < b.Count; c++)
                {
                    if (CertificateHelper.IsSameCertificate(a, b[c]))
                    {
                        return true;
                    }
                }
            }
            if (allowNetworkFetch)
            {
                b = LoadIntermediateCertificates();
                if (b != null)
                {
                    for (int c = 0; c < b.Count; c++)
                    {
                        if (CertificateHelper.IsSameCertificate(a, b[c]))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks only the leaf at index zero, using index one as its issuer when present, and
        /// returns true when an OCSP check ran and passed. Returns false for a certificate with the
        /// OCSP no-check extension, and for one without an OCSP URL unless b demands one. Every
        /// failure, revocation included, is rethrown with code 280, so callers cannot tell
        /// revocation apart by code.
        /// </summary>
        public bool CheckOcspForChain(List<Certificate2> a, bool b, string c)
        {
            Certificate2 d = a[0];

            if (d.HasOcspNoCheck())
            {
                return false;
            }

            if (d.GetOcspUrl().Length == 0)
            {
                // not throwing error here because OCSP might be unsupported
                // but deemed still valid
                if (b)
                {
                    throw new EngineException(280, "OCSP check failed: OCSP is not supported by the certificate.");
                }
                return false;
            }

            Certificate2 e = a.Count > 1 ? a[1] : null;

            try
            {
                CheckOcspSingle(d, e, c);
            }
            catch (EngineException e1)
            {
                throw new EngineException(280, e1.GetMessage());
            }

            return true;
        }
        /// <summary>
        /// Throws on revocation, an unknown status or any failure. Returns normally for a good
        /// status or when the certificate carries the no-check extension. c is a date string, and a
        /// revocation dated after it is accepted.
        /// </summary>
        public void CheckOcspSingle(Certificate2 a, Certificate2 b, string c)
        {
            if (a.HasOcspNoCheck())
            {
                return;
            }

            String d = a.GetOcspUrl();

            if (d.Length == 0)
            {
                throw new EngineException(280, "OCSP check failed: OCSP is not supported by the certificate.");
            }

            // A fetched certificate's subject must equal this normalized issuer name to be taken
            // as the issuer.
            String e = CertificateHelper.NormalizeDn(a.GetIssuerDn());

            String o = a.GetCaIssuersUrl(); // get issuer if location is present
            // Without a given issuer, the certificates at the CA-issuers URL are loaded and the
            // first one whose normalized subject matches is used. If none match, b stays null and
            // the next check throws.
            if (b == null && o.Length > 0)
            {
                byte[] p = FetchUrl(a, b, OcspIssuerMethodName, o, null, null);

                if (p == null || p.Length == 0)
                {
                    throw new EngineException(280, "Failed to get the issuer from the URL: " + o);
                }

                CertificateStore q = new CertificateStore();
                try
                {
                    q.LoadBytes(p, true, "");
                }
                catch (Exception)
                {
                    throw new EngineException(280, "Failed to decode the issuer certificate");
                }

                App.CertificateStorage.ObjectList r = q.GetAllCertificates();
                for (int s = 0; s < r.Count; s++)
                {
                    Certificate2 t = new Certificate2(((TrustedCertificateEntry)r[s]).GetEncoded());

                    String u = CertificateHelper.NormalizeDn(t.GetSubjectDn());
                    if (e.Equals(u))
                    {
                        b = t;
                        break;
                    }
                }
            }

            if (b == null)
            {
                throw new EngineException(280, "Failed to find the issuer of the certificate: " + a.GetSubjectDn());
            }

            // The request identifies the certificate by its issuer's DER bytes and its own DER
            // bytes. Only one item is added, so the response must hold exactly one single
            // response.
            OcspRequest ocsp_req = new OcspRequest();
            ocsp_req.SetIssuerKeyHash(b.GetDerBytes());
            ocsp_req.AddRequestItem(a.GetDerBytes());
            if (!StringHelper.IsNullOrEmpty(ocspRequestorName))
            {
                ocsp_req.SetHashAlgorithm(ocspRequestorName);
            }

            byte[] f = ocsp_req.EncodeRequest();

            // Headers travel as a flat list of name and value pairs, which DownloadUrl walks two
            // entries at a time.
            List<string> g = new List<string>();

            g.Add("Content-Type");
            g.Add("application/ocsp-request");

            // The certificate and issuer go along with the URL so that a custom fetcher can tell
            // which check it serves.
            byte[] h = FetchUrl(a, b, OcspMethodName, d, g, f);

            if (h == null || h.Length == 0)
            {
                throw new EngineException(280, "Failed to get a valid response from the OCSP endpoint: " + d);
            }

            ocsp_req.LoadResponse(h);

            List<SingleResponse> j = ocsp_req.GetSingleResponses();

            if (j.Count != 1)
            {
                throw new EngineException(280, "OCSP response doesn't match request");
            }

            SingleResponse k = j[0];
            // Status 1 is handled as revoked and status 2 as unknown; any other status returns
            // normally. Example: with c set to a date and a revocation time later than it,
            // CompareTo gives a positive result and the certificate is accepted as not yet revoked
            // at that date.
            if (k.Status == 1)
            {
                if (!StringHelper.IsNullOrEmpty(c))
                {
                    DateTime l = DateTimeValue.ParseDateTime(c);
                    if (DateTimeValue.ParseDateCore(k.RevokedInfo.RevocationTime, new string[] { "yyyyMMddHHmmss" }, true).CompareTo(l) > 0)
                    {
                        return;
                    }
                }

                throw new EngineException(RevokedCode, "The certificate was revoked. The revocation date is: " + k.RevokedInfo.RevocationTime + ". Reason: " + k.RevokedInfo.RevocationReason.ToString());
            }
            else if (k.Status == 2)
            {
                throw new EngineException(280, "Unknown certificate");
            }
        }

        /// <summary>
        /// Checks CRLs for every entry except a final self-matching one, each against the entry
        /// after it as issuer; b makes a missing CRL URL an error instead of a skip. CheckCrl runs
        /// in FlagPrimary mode, so one working URL per certificate is enough. Every failure,
        /// revocation included, is rethrown with code 280.
        /// </summary>
        public void CheckCrlChain(List<Certificate2> a, bool b, string c)
        {
            int d = a.Count;
            // Example: for three entries whose last passes MatchesThis, only indices zero and one
            // are checked; a single entry is always checked.
            if (d > 1 && a[d - 1].MatchesThis())
            {
                d--;
            }

            for (int e = 0; e < d; e++)
            {
                Certificate2 o = a[e];
                Certificate2 p = (e + 1 < a.Count ? a[e + 1] : null);

                if (o.GetCrlUrls().Count == 0)
                {
                    // not throwing error here because CRL might be unsupported
                    // but deemed still valid
                    if (b)
                    {
                        throw new EngineException(280, "CRL check failed: CRL is not supported by the certificate.");
                    }
                    continue;
                }

                try
                {
                    CheckCrl(o, p, c, FlagPrimary);
                }
                catch (EngineException e1)
                {
                    throw new EngineException(280, e1.GetMessage());
                }
            }
        }

        /// <summary>
        /// Tries each CRL URL of a, using b when present to verify the CRL signature, and throws
        /// RevokedCode if a's serial number is listed with a date not after c. q counts URLs that
        /// were fetched, parsed and searched without error; if it stays zero, the call fails with
        /// all tried URLs in the message.
        /// </summary>
        private void CheckCrl(Certificate2 a, Certificate2 b, string c, int d)
        {
            List<System.String> e = a.GetCrlUrls();
            byte[] o = null;
            String p = "";
            int q = 0;

            for (int r = 0; r < e.Count; r++)
            {
                try
                {
                    String s = e[r];

                    // Builds the comma-joined list of tried URLs for the final failure message.
                    p += ((r > 0) ? ", " : "") + s;

                    o = FetchUrl(a, b, CrlMethodName, s, null, null);

                    if (o == null || o.Length == 0)
                    {
                        throw new EngineException(280, "Failed to get a valid response from the CRL endpoint: " + s);
                    }

                    PrivateKeyBag t = new PrivateKeyBag();
                    t.Parse(o);

                    // Without an issuer the CRL is used unverified, and a verifier that throws
                    // counts as an invalid signature.
                    if (b != null)
                    {
                        bool u = false;
                        try
                        {
                            u = CertificateHelper.VerifySignatureData(b, t.EncryptedData, t.EncodedAttributes, t.Attributes);
                        }
                        catch (Exception) { }

                        if (!u)
                        {
                            throw new EngineException(280, "Invalid signature over the CRL.");
                        }
                    }

                    // The serial number is compared as a big integer against each listed entry,
                    // and the revocation date is read from the parallel BagOids list at the same
                    // index. A date later than c only leaves the search loop, so the URL still
                    // counts as processed.
                    byte[] v = StringHelper.HexToBytes(a.GetSerialNumber());

                    for (int w = 0; w < t.BagValues.Count; w++)
                    {
                        if (CertificateHelper.BigIntegersEqual((byte[])t.BagValues[w], v))
                        {
                            if (!StringHelper.IsNullOrEmpty(c))
                            {
                                DateTime x = DateTimeValue.ParseDateTime(c);
                                if (DateTimeValue.ParseDateCore((string)t.BagOids[w], new string[] { "yyyyMMddHHmmss" }, true).CompareTo(x) > 0)
                                {
                                    break;
                                }
                            }
                            throw new EngineException(RevokedCode, "The certificate was revoked. The revocation date is: " + t.BagOids[w]?.ToString());
                        }
                    }

                    // FlagPrimary stops after the first processed URL; the other modes go on and
                    // fetch the rest.
                    q++;

                    if (d == FlagPrimary)
                    {
                        break;
                    }
                }
                catch (EngineException e1)
                {
                    // FlagBoth turns any failure into an immediate throw. The other modes rethrow
                    // only revocation and interruption, and otherwise move on to the next URL.
                    if (d == FlagBoth)
                    {
                        throw e1;
                    }
                    if (e1.GetCode() == RevokedCode)
                    {
                        throw e1;
                    }
                    if (e1.GetCode() == PdfConstants.InterruptedErrorCode)
                    {
                        throw e1;
                    }
                }
                catch (Exception e1)
                {
                    // Non-engine exceptions, such as parse errors, are wrapped only under FlagBoth
                    // and skipped otherwise.
                    if (d == FlagBoth)
                    {
                        throw new EngineException(280, EngineException.GetExceptionMessage(e1));
                    }
                }
            }
            // Example: with two URLs under FlagSecondary, if the first download is empty and the
            // second CRL parses, q ends at one and no error is raised. If both fail, the message
            // lists both URLs.
            if (q == 0)
            {
                throw new EngineException(280, "Failed to get a valid response from the CRL endpoint: " + p);
            }
        }

        /// <summary>
        /// Checks each entry of a by the strategy in revocationMode, using the next entry as issuer
        /// and targetUsage as the reference date. With b null, the first failure is thrown at once.
        /// Otherwise failures are recorded per entry, and the first one is thrown after all entries
        /// were tried.
        /// </summary>
        private void CheckRevocation(List<Certificate2> a, int[] b)
        {
            if (revocationMode == 0 || a.Count == 0)
            {
                return;
            }

            int c = a.Count;

            Certificate2 d = a[c - 1];
            // The && binds tighter than ||, so the last entry is dropped when it passes
            // MatchesThis in a chain of two or more, or whenever IsTrustedAnchor accepts it. A
            // single trusted entry therefore leaves nothing to check.
            if (c > 1 && d.MatchesThis() || IsTrustedAnchor(d))
            {
                c--;
            }

            EngineException e = null;

            // Every remaining entry, intermediates included, goes through the branch chosen by
            // revocationMode.
            for (int o = 0; o < c; o++)
            {
                try
                {
                    Certificate2 p = a[o];
                    Certificate2 q = ((o + 1 < a.Count) ? a[o + 1] : null);

                    bool r = !StringHelper.IsNullOrEmpty(p.GetOcspUrl());
                    bool s = p.GetCrlUrls().Count > 0;

                    // In single-source modes, a certificate without that source is skipped. CRL
                    // modes one and three use FlagBoth, so any URL failure fails the entry, while
                    // mode four uses FlagSecondary and tolerates failed URLs as long as one works.
                    if (revocationMode == RevocationCrlEndEntity)
                    {
                        if (!s)
                        {
                            continue;
                        }

                        CheckCrl(p, q, targetUsage, FlagBoth);
                    }
                    else if (revocationMode == RevocationOcspEndEntity)
                    {
                        if (!r)
                        {
                            continue;
                        }

                        CheckOcspSingle(p, q, targetUsage);
                    }
                    else if (revocationMode == RevocationCrlAndOcspEndEntity)
                    {
                        if (s)
                        {
                            CheckCrl(p, q, targetUsage, FlagBoth);
                        }
                        if (r)
                        {
                            CheckOcspSingle(p, q, targetUsage);
                        }
                    }
                    else if (revocationMode == RevocationCrlWholeChain)
                    {
                        if (s)
                        {
                            CheckCrl(p, q, targetUsage, FlagSecondary);
                        }
                    }
                    else if (revocationMode == RevocationOcspWholeChain)
                    {
                        if (r)
                        {
                            CheckOcspSingle(p, q, targetUsage);
                        }
                    }
                    else if (revocationMode == RevocationCrlOrOcspEndEntity)
                    {
                        // Fallback modes try the first source and move to the next entry on
                        // success, while revocation and interruption escape at once. Other
                        // failures fall through to the second source, and if both fail, or only a
                        // failing one exists, a generic error names the certificate.
                        if (!s && !r)
                        {
                            continue;
                        }

                        if (s)
                        {
                            try
                            {
                                CheckCrl(p, q, targetUsage, FlagSecondary);
                                continue;
                            }
                            catch (EngineException x)
                            {
                                if (x.GetCode() == RevokedCode)
                                {
                                    throw x;
                                }
                                if (x.GetCode() == PdfConstants.InterruptedErrorCode)
                                {
                                    throw x;
                                }
                            }
                        }
                        if (r)
                        {
                            try
                            {
                                CheckOcspSingle(p, q, targetUsage);
                                continue;
                            }
                            catch (EngineException x)
                            {
                                if (x.GetCode() == RevokedCode)
                                {
                                    throw x;
                                }
                                if (x.GetCode() == PdfConstants.InterruptedErrorCode)
                                {
                                    throw x;
                                }
                            }
                        }

                        throw new EngineException(280, "CRL/OCSP check failed for the certificate [" + p.GetSubjectDn() + "]");
                    }
                    else if (revocationMode == RevocationOcspOrCrlEndEntity)
                    {
                        // Same fallback as the previous mode, with OCSP tried before CRL.
                        if (!s && !r)
                        {
                            continue;
                        }

                        if (r)
                        {
                            try
                            {
                                CheckOcspSingle(p, q, targetUsage);
                                continue;
                            }
                            catch (EngineException x)
                            {
                                if (x.GetCode() == RevokedCode)
                                {
                                    throw x;
                                }
                                if (x.GetCode() == PdfConstants.InterruptedErrorCode)
                                {
                                    throw x;
                                }
                            }
                        }
                        if (s)
                        {
                            try
                            {
                                CheckCrl(p, q, targetUsage, FlagSecondary);
                                continue;
                            }
                            catch (EngineException x)
                            {
                                if (x.GetCode() == RevokedCode)
                                {
                                    throw x;
                                }
                                if (x.GetCode() == PdfConstants.InterruptedErrorCode)
                                {
                                    throw x;
                                }
                            }
                        }

                        throw new EngineException(280, "CRL/OCSP check failed for the certificate [" + p.GetSubjectDn() + "]");
                    }
                    else
                    {
                        // Example: a mode of 0x100 | 0x800 checks CRLs when the certificate names
                        // any, with one working URL enough. It fails the entry when the
                        // certificate names no OCSP URL, and otherwise checks OCSP.
                        if ((revocationMode & RevocationCrlFlag) != 0 || (revocationMode & RevocationCrlMustExist) != 0)
                        {
                            if (!s)
                            {
                                if ((revocationMode & RevocationCrlMustExist) != 0)
                                {
                                    throw new EngineException(280, "CRL is not available for the certificate [" + p.GetSubjectDn() + "]");
                                }
                            }
                            else
                            {
                                CheckCrl(p, q, targetUsage, FlagPrimary);
                            }
                        }

                        if ((revocationMode & RevocationOcspFlag) != 0 || (revocationMode & RevocationOcspMustExist) != 0)
                        {
                            if (!r)
                            {
                                if ((revocationMode & RevocationOcspMustExist) != 0)
                                {
                                    throw new EngineException(280, "OCSP is not available for the certificate [" + p.GetSubjectDn() + "]");
                                }
                            }
                            else
                            {
                                CheckOcspSingle(p, q, targetUsage);
                            }
                        }
                    }
                }
                catch (EngineException e1)
                {
                    // A revocation is rethrown as code 280 but remembered, so the per-entry slot
                    // gets FlagPrimary for revocation and 0x10 for other failures. Only the first
                    // failure is kept for the final throw, and b must have a slot for every
                    // checked index.
                    bool h2 = e1.GetCode() == RevokedCode;
                    if (h2)
                    {
                        e1 = new EngineException(280, e1.GetMessage());
                    }

                    if (b == null)
                    {
                        throw e1;
                    }

                    if (e == null)
                    {
                        e = e1;
                    }

                    b[o] |= h2 ? FlagPrimary : ChainStatusUsageInvalid;
                    continue;
                }
            }

            if (e != null)
            {
                throw e;
            }
        }
        /// <summary>
        /// With a custom fetcher, the result is the first element the fetcher adds to an empty
        /// list, so the fetcher must add one or the indexing throws. Otherwise the URL is
        /// downloaded directly.
        /// </summary>
        private byte[] FetchUrl(Certificate2 a, Certificate2 b, string c, string d, List<string> e, byte[] o)
        {
            if (customFetcher != null)
            {
                List<byte[]> p = new List<byte[]>();
                ForwardFetch(a, b, c, d, e, o, p);
                return p[0];
            }
            return DownloadUrl(d, e, o);
        }
        /// <summary>
        /// Sends a GET when c is null and a POST with c as body otherwise, following redirects.
        /// Returns the body of a 200 response; any failure, including exceptions, yields an empty
        /// array, which the callers treat as no response.
        /// </summary>
        private static byte[] DownloadUrl(string a, List<string> b, byte[] c)
        {
            HttpWebRequest d = null;
            HttpWebResponse e = null;
            MemoryStream o = new MemoryStream();

            try
            {
                d = (HttpWebRequest)HttpWebRequest.Create(a);

                d.Method = (c == null) ? "GET" : "POST";

                d.AllowAutoRedirect = true;

                if (b != null)
                {
                    for (int p = 0; p < b.Count; p += 2)
                    {
                        // Content-Type goes through the ContentType property because
                        // HttpWebRequest rejects it as a restricted header in the Headers
                        // collection.
                        if (StringHelper.EqualsIgnoreCase(b[p], "Content-Type"))
                        {
                            d.ContentType = b[p + 1];
                        }
                        else
                        {
                            d.Headers.Add(b[p], b[p + 1]);
                        }
                    }
                }

                if (c != null)
                {
                    d.GetRequestStream().Write(c, 0, c.Length);
                }

                e = (HttpWebResponse)d.GetResponse();

                // Only a 200 response is read, in 4096-byte chunks, into the memory stream.
                if (e.StatusCode == HttpStatusCode.OK)
                {
                    Stream q = e.GetResponseStream();
                    byte[] r = new byte[4096];
                    int s = q.Read(r, 0, r.Length);

                    while (s > 0)
                    {
                        o.Write(r, 0, s);
                        s = q.Read(r, 0, r.Length);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The response is closed in finally, so it is released even when reading throws.
                if (e != null)
                {
                    e.Close();
                }
            }

            return o.ToArray();
        }

        /// <summary>
        /// Passes every argument and the output list p on to the custom fetcher's
        /// FormatSignatureBlock; without a fetcher, p stays unchanged.
        /// </summary>
        public void ForwardFetch(Certificate2 a, Certificate2 b, string c, string d, List<string> e, byte[] o, List<byte[]> p)
        {
            if (customFetcher != null)
            {
                customFetcher.FormatSignatureBlock(a, b, c, d, e, o, p);
            }
        }
    }
}
