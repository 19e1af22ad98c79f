using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using PdfSigning2;

namespace PdfSigning2 {
/// <summary>
/// Caches certificate status responses by key. Internal use only.
/// </summary>
internal class IssuerCache   {
    /// <summary>
    /// These two lists are parallel, so the key at index k belongs to the response at index k. They
    /// are only appended together, under syncRoot, to keep them in step.
    /// </summary>
    private static IList<string> cachedKeys = new System.Collections.Generic.List<string>();
    private static IList<OcspSingleResponse> cachedResponses = new System.Collections.Generic.List<OcspSingleResponse>();
    private static object syncRoot = new object();

    /// <summary>
    /// Adds a response to the cache unless an equal one is already cached for the key.
    /// </summary>
    /// <param name="hostname">the cache key.</param>
    /// <param name="chain">the response to add.</param>
    public static void AddToCache(string hostname, OcspSingleResponse chain) {
        lock (syncRoot) {
            // A duplicate needs both an equal key and an equal response. The same response under
            // another key is stored again.
            for (int i = cachedResponses.Count, k = 0; k < i; k++) {
                if (cachedKeys[k].Equals(hostname) && PdfHelper.KeysEqual(cachedResponses[k], chain))
                    return;
                }
            cachedKeys.Add(hostname);
            cachedResponses.Add(chain);
            }
        }

    /// <summary>
    /// Returns a cached response for the specified key and certificates.
    /// </summary>
    /// <param name="hostname">the cache key.</param>
    /// <param name="certificate">The certificate whose status is requested.</param>
    /// <param name="issuer">The issuer of the certificate.</param>
    /// <param name="candidates">Certificates that may have signed the response.</param>
    /// <param name="validationTime">The time of validation.</param>
    /// <param name="trustResponder">If true, a responder certificate with the OCSP signing usage is accepted without being issued by the issuer.</param>
    /// <param name="toleranceSeconds">The tolerance, in seconds, applied to the response times.</param>
    /// <returns>A cached response, or <see langword="null" /> if not found.</returns>
    public static OcspSingleResponse FindIssuer(string hostname, Certificate2 certificate, Certificate2 issuer, System.Collections.Generic.IList<Certificate4> candidates, DateTimeValue validationTime, bool trustResponder, int toleranceSeconds) {
        // The lookup reads the shared lists without taking syncRoot.
        int idx = FindCandidateIndex(   cachedResponses, cachedKeys, certificate, issuer, candidates, validationTime, hostname, trustResponder, toleranceSeconds);
        if (idx >= 0)
            return cachedResponses[idx];
        return null;
        }

    /// <summary>
    /// Returns the index of the cached response for the specified key and certificates.
    /// </summary>
    /// <param name="listItems">The cached responses.</param>
    /// <param name="hostnames">The keys of the cached responses.</param>
    /// <param name="certificate">The certificate whose status is requested.</param>
    /// <param name="issuer">The issuer of the certificate.</param>
    /// <param name="candidates">Certificates that may have signed the response.</param>
    /// <param name="validationTime">The time of validation.</param>
    /// <param name="hostname">the cache key.</param>
    /// <param name="trustResponder">If true, a responder certificate with the OCSP signing usage is accepted without being issued by the issuer.</param>
    /// <param name="toleranceSeconds">The tolerance, in seconds, applied to the response times.</param>
    /// <returns>The index of a matching cached response, else -1.</returns>
    public static int FindCandidateIndex(IList<OcspSingleResponse> listItems, IList<string> hostnames, Certificate2 certificate, Certificate2 issuer, System.Collections.Generic.IList<Certificate4> candidates, DateTimeValue validationTime, string hostname, bool trustResponder, int toleranceSeconds) {
        // Without an issuer no response can be matched, so the method gives up at once.
        if (issuer == null)
            return -1;

        Certificate4 primaryCert = PdfHelper.GetResourceType(issuer);
        for (int i=0; i<listItems.Count; i++) {
            // if the key is not specified, match on the certificates only
            if (hostname != null && hostname.Length > 0 && hostnames != null && hostnames.Count == listItems.Count && hostnames[i].Equals(hostname) == false)
                continue;
            OcspSingleResponse chain = listItems[i];
            TextBuilder thisUpdateText = new TextBuilder();
            TextBuilder nextUpdateText = new TextBuilder();
            // Only responses whose status is 0 are considered, and they must also match both the
            // certificate and the issuer.
            if (chain.status != 0 || MatchResponse( chain, certificate, issuer, thisUpdateText, nextUpdateText) == false)
                continue;
            DateTimeValue MHS ;
            DateTimeValue MHEx ;
            MHS = PdfHelper.ParseAsn1Time( thisUpdateText.AsString(), false);

            // A response with no next-update time gets a null end, and IsValidResponder then
            // measures from thisUpdate using the tolerance.
            if (nextUpdateText.TextLength() > 0)
                MHEx = PdfHelper.ParseAsn1Time( nextUpdateText.AsString(), false);
            else
                MHEx = null;
            Certificate4 embeddedCert = IssuerCache.FindEmbeddedResponder( chain);
            // If a signer certificate is embedded in the response, only that certificate is
            // checked, and the candidate list is not consulted.
            if (embeddedCert != null) {
                if (IsValidResponder( primaryCert, embeddedCert, MHS, MHEx, validationTime, trustResponder, toleranceSeconds))
                    return i; // found a cached response
                }
            else {
                // With no embedded signer, the issuer itself is tried first, then each candidate
                // in list order.
                if (primaryCert != null && IsResponderCertificate( chain, primaryCert)
                    && IsValidResponder( primaryCert, primaryCert, MHS, MHEx, validationTime, trustResponder, toleranceSeconds))
                    return i; // found a cached response
                for (int f=0; f<candidates.Count; ++f) {
                    Certificate4 cert = candidates[f];
                    if (IsResponderCertificate( chain, cert) && IsValidResponder( primaryCert, cert, MHS, MHEx, validationTime, trustResponder, toleranceSeconds))
                        return i; // found a cached response
                    }
                }
            }
        return -1;
        }

    private static bool MatchResponse( OcspSingleResponse chain, Certificate2 certificate, Certificate2 issuer, TextBuilder thisUpdateText, TextBuilder nextUpdateText) {
        return OcspRequest.TryFindMatchingResponse( chain, certificate, issuer, thisUpdateText, nextUpdateText);
        }
    private static bool IsValidResponder(Certificate4 primaryCert, Certificate4 cert, DateTimeValue MHS, DateTimeValue MHEx, DateTimeValue validationTime, bool trustResponder, int toleranceSeconds) {
        IList<string> ekuOIDs = cert.TbsCertificate.GetExtendedKeyUsage(   );
                bool hasEKU = (ekuOIDs != null)
                              && ekuOIDs.Contains("1.3.6.1.5.5.7.3.9");
                DateTimeValue lowerBound = new DateTimeValue( validationTime.GetDateTime( ));
                lowerBound.AddSeconds( -toleranceSeconds);

                DateTimeValue upperBound = new DateTimeValue( MHS.GetDateTime() );
                upperBound.AddSeconds( toleranceSeconds);
                // A responder is accepted if it is the issuer itself. It is also accepted if it
                // has OCSP signing and is either trusted outright or issued by the issuer's
                // subject.
                if (primaryCert != null && primaryCert.TbsCertificate.IsSameAs(cert.TbsCertificate)
                    || (trustResponder || primaryCert != null && cert.TbsCertificate.Issuer.Equals( primaryCert.TbsCertificate.Subject)) && hasEKU) {
                    // The time window: thisUpdate is later than the validation time minus the
                    // tolerance, or the validation time falls within thisUpdate..nextUpdate, or,
                    // when there is no nextUpdate, within thisUpdate..thisUpdate plus the
                    // tolerance. For example, with a tolerance of 300, thisUpdate 10:00 and no
                    // nextUpdate, validation at 10:04 passes.
                    if (PdfHelper.CompareDates( MHS, lowerBound) > 0
                        || (MHEx != null && PdfHelper.CompareDates( validationTime, MHS) >= 0 && PdfHelper.CompareDates( validationTime, MHEx) <= 0
                            || MHEx == null && PdfHelper.CompareDates( validationTime, MHS) >= 0 && PdfHelper.CompareDates( validationTime, upperBound) <= 0)) {
                        return true;
                        }
                    }
                return false;
        }

    private static Certificate4 FindEmbeddedResponder(OcspSingleResponse chain) {
        if (chain.ResponseBytes != null && chain.ResponseBytes.BasicResponse.Certificates != null) {
            for (int i=0; i<chain.ResponseBytes.BasicResponse.Certificates.Count; i++) {
                Certificate4 cert = chain.ResponseBytes.BasicResponse.Certificates[i];
                if (IsResponderCertificate( chain, cert))
                    return cert;
                }
            }
        return null;
        }

    private static bool IsResponderCertificate( OcspSingleResponse chain, Certificate4 cert) {
        if (chain.ResponseBytes != null) {
            byte[] fingerprint = chain.ResponseBytes.BasicResponse.ResponseContent.ResponderKeyHash;
            // A 20-byte responder id is compared with the SHA-1 hash of the certificate's field;
            // any other length falls back to a name comparison.
            if (fingerprint != null && fingerprint.Length == 20) {
                return StringHelper.BytesMatch( PdfHelper.ComputeHashByName( "SHA1", cert.TbsCertificate.SubjectPublicKeyInfo.PublicKey), fingerprint);
                }
            if (chain.ResponseBytes.BasicResponse.ResponseContent.ResponderName != null)
                return chain.ResponseBytes.BasicResponse.ResponseContent.ResponderName.Equals( cert.TbsCertificate.Subject);
            }
        return false;
        }
    }
}
