/*
 * Keeps a process-wide cache of OCSP responses filed under string keys, and finds the first cached
 * response that answers for a certificate and issuer at a check time. Keys and responses sit in
 * two static parallel lists that AddToCache appends to together under one lock, so index i in one
 * pairs with index i in the other. FindMatch delegates to FindMatchIndex, which filters by key and
 * status, reads the update times through OcspRequestor, picks a responder certificate and accepts
 * a response only if IsValidResponder approves both the responder and the time window.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    internal class CertificateCache
    {
        private static IList<string> keys = new List<string>();

        private static IList<OcspResponse> responses = new List<OcspResponse>();

        private static object syncRoot = new object();

        /// <summary>
        /// Skips the add only when an entry with an equal key already holds a response that
        /// PdfUtil.SameFontIdentity treats as the same. An equal key with a different response is
        /// added as another entry, so one key can map to several responses.
        /// </summary>
        public static void AddToCache(string key, OcspResponse response)
        {
            lock (syncRoot)
            {
                var count = responses.Count;
                for (var i = 0; i < count; i++)
                {
                    if (keys[i].Equals(key) && PdfUtil.SameFontIdentity(responses[i], response))
                    {
                        return;
                    }
                }

                keys.Add(key);
                responses.Add(response);
            }
        }

        public static OcspResponse FindMatch(string key, Certificate2 certificate, Certificate2 issuer, IList<SignedCertificate> certificates, Asn1Time checkTime, bool allowAnyResponder, int clockSkew)
        {
            var index = FindMatchIndex(responses, keys, certificate, issuer, certificates, checkTime, key, allowAnyResponder, clockSkew);
            if (index >= 0)
            {
                return responses[index];
            }

            return null;
        }

        /// <summary>
        /// Returns the first passing index, or -1. keyList filters only when key is non-empty and
        /// keyList is exactly as long as responseList; otherwise every response is considered. A
        /// null issuer ends the search at once.
        /// </summary>
        public static int FindMatchIndex(IList<OcspResponse> responseList, IList<string> keyList, Certificate2 certificate, Certificate2 issuer, IList<SignedCertificate> certificates, Asn1Time checkTime, string key,
            bool allowAnyResponder, int clockSkew)
        {
            if (issuer == null)
            {
                return -1;
            }

            var issuerCertificate = PdfUtil.GetEntryOwner(issuer);
            for (var i = 0; i < responseList.Count; i++)
            {
                if (key != null && key.Length > 0 && keyList != null && keyList.Count == responseList.Count && !keyList[i].Equals(key))
                {
                    continue;
                }

                var response = responseList[i];
                var thisUpdateText = new TextBuilder();
                var nextUpdateText = new TextBuilder();
                // Skips a non-zero status or a response with no single response for this
                // certificate and issuer; on success the builders hold thisUpdate and the optional
                // nextUpdate text.
                if (response.Status != 0 || !MatchSingleResponse(response, certificate, issuer, thisUpdateText, nextUpdateText))
                {
                    continue;
                }

                var thisUpdate = PdfUtil.ParseAsn1Time(thisUpdateText.GetText(), false);
                Asn1Time nextUpdate;
                if (nextUpdateText.GetLength() > 0)
                {
                    nextUpdate = PdfUtil.ParseAsn1Time(nextUpdateText.GetText(), false);
                }
                else
                {
                    nextUpdate = null;
                }

                // When the response embeds a certificate that identifies as its responder, only
                // that one is tried. The fallbacks below, first the issuer itself and then each
                // supplied certificate in order, run only when none is embedded.
                var responder = FindResponderCertificate(response);
                if (responder != null)
                {
                    if (IsValidResponder(issuerCertificate, responder, thisUpdate, nextUpdate, checkTime, allowAnyResponder, clockSkew))
                    {
                        return i;
                    }
                }
                else
                {
                    if (issuerCertificate != null && IsResponder(response, issuerCertificate) && IsValidResponder(issuerCertificate, issuerCertificate, thisUpdate, nextUpdate, checkTime, allowAnyResponder, clockSkew))
                    {
                        return i;
                    }

                    var count = certificates.Count;
                    for (var j = 0; j < count; j++)
                    {
                        responder = certificates[j];
                        if (IsResponder(response, responder) && IsValidResponder(issuerCertificate, responder, thisUpdate, nextUpdate, checkTime, allowAnyResponder, clockSkew))
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }

        private static bool MatchSingleResponse(OcspResponse response, Certificate2 certificate, Certificate2 issuer, TextBuilder thisUpdate, TextBuilder nextUpdate)
        {
            return OcspRequestor.TryMatchSingleResponse(response, certificate, issuer, thisUpdate, nextUpdate);
        }

        /// <summary>
        /// Identity check: the responder must be the issuer itself, or carry the OCSP-signing
        /// extended key usage and either be issued by the issuer or be allowed by
        /// allowAnyResponder.
        /// </summary>
        private static bool IsValidResponder(SignedCertificate issuerCertificate, SignedCertificate responder, Asn1Time thisUpdate, Asn1Time nextUpdate, Asn1Time checkTime, bool allowAnyResponder, int clockSkew)
        {
            var usages = responder.TbsCertificate.GetExtendedKeyUsage();
            var canSignOcsp = usages != null && usages.Contains("1.3.6.1.5.5.7.3.9");
            var earliest = new Asn1Time(checkTime.GetDateTime());
            earliest.AddSeconds(-clockSkew);
            var latest = new Asn1Time(thisUpdate.GetDateTime());
            latest.AddSeconds(clockSkew);
            if (!(issuerCertificate != null && issuerCertificate.TbsCertificate.IsSameAs(responder.TbsCertificate) ||
                  (allowAnyResponder || issuerCertificate != null && responder.TbsCertificate.Issuer.Equals(issuerCertificate.TbsCertificate.Subject)) && canSignOcsp))
            {
                return false;
            }

            // Reading CompareDates as the sign of first minus second, rejection needs thisUpdate
            // at least clockSkew before checkTime and checkTime outside [thisUpdate, nextUpdate],
            // or outside [thisUpdate, thisUpdate + clockSkew] without nextUpdate. Example,
            // clockSkew 300: checkTime 12:00, thisUpdate 11:50, no nextUpdate gives earliest and
            // latest 11:55, so it is rejected; with nextUpdate 13:00 it passes.
            if (PdfUtil.CompareDates(thisUpdate, earliest) <= 0 &&
                (nextUpdate == null || PdfUtil.CompareDates(checkTime, thisUpdate) < 0 || PdfUtil.CompareDates(checkTime, nextUpdate) > 0) &&
                (nextUpdate != null || PdfUtil.CompareDates(checkTime, thisUpdate) < 0 || PdfUtil.CompareDates(checkTime, latest) > 0))
            {
                return false;
            }

            return true;
        }

        private static SignedCertificate FindResponderCertificate(OcspResponse response)
        {
            if (response.ResponseBytes != null && response.ResponseBytes.BasicResponse.Certificates != null)
            {
                var count = response.ResponseBytes.BasicResponse.Certificates.Count;
                for (var i = 0; i < count; i++)
                {
                    var candidate = response.ResponseBytes.BasicResponse.Certificates[i];
                    if (IsResponder(response, candidate))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A 20-byte responder key hash is compared with PdfUtil.ComputeHmac("SHA1", ...) over the
        /// certificate's public key; a key hash of another length falls through to comparing ByName
        /// with the subject. Without response bytes, or with neither form set, the result is false.
        /// </summary>
        private static bool IsResponder(OcspResponse response, SignedCertificate certificate)
        {
            if (response.ResponseBytes != null)
            {
                var keyHash = response.ResponseBytes.BasicResponse.ResponderId.KeyHash;
                if (keyHash != null && keyHash.Length == 20)
                {
                    return StringUtil.BytesEqual(PdfUtil.ComputeHmac("SHA1", certificate.TbsCertificate.SubjectPublicKeyInfo.PublicKey), keyHash);
                }

                if (response.ResponseBytes.BasicResponse.ResponderId.ByName != null)
                {
                    return response.ResponseBytes.BasicResponse.ResponderId.ByName.Equals(certificate.TbsCertificate.Subject);
                }
            }

            return false;
        }
    }
}
