/*
 * Builds a CMS signed-data structure inside a ContentInfo for one signer. Both public entry points
 * set the content type, create the SignedData and call BuildSignedData. That method declares the
 * digest algorithm, adds certificates from the configured lists and appends one SignerInfo, which
 * BuildSignerInfo fills with signed attributes, a signature algorithm and the signature from
 * SignatureProvider. Every step reads HashAlgorithm, so set it and the other fields before
 * signing.
 */
using PdfSigning2;

namespace PdfSigning2 {
    internal class SignedDataBuilder : CloneableBase {
        public Certificate2 SigningCertificate;
        public System.Collections.Generic.List<Certificate2> Recipients;
        public System.Collections.Generic.List<OcspCertId> Crls;
        public System.Collections.Generic.List<byte[]> RawCertificates;
        public ExtensionSet ExtraAttributes;
        public bool UsePss;
        public IDigestPipeline SignatureProvider;

        /// <summary>
        /// Signs a digest the caller already computed, which must come from HashAlgorithm because
        /// that is the algorithm declared in the output; no content bytes are stored.
        /// </summary>
        public void SignPrehashed(byte[] hash, ContentInfo contentInfo) {
            contentInfo.ContentType = "1.2.840.113549.1.7.2";
            contentInfo.SignedDataValue = new SignedData();
            BuildSignedData(hash, contentInfo.SignedDataValue);
        }

        /// <summary>
        /// Hashes the data with HashAlgorithm itself, then attaches the data as encapsulated
        /// content once the signer info is built from the digest.
        /// </summary>
        public void SignData(byte[] data, ContentInfo contentInfo) {
            byte[] hash = PdfHelper.ComputeHashByName(HashAlgorithm, data);
            contentInfo.ContentType = "1.2.840.113549.1.7.2";
            contentInfo.SignedDataValue = new SignedData();
            BuildSignedData(hash, contentInfo.SignedDataValue);
            contentInfo.SignedDataValue.EncapsulatedContent.ContentBytes = data;
        }

        void BuildSignedData(byte[] digest, SignedData signedData) {
            signedData.Version = 1;
            AlgorithmIdentifier digestAlgorithm = new AlgorithmIdentifier();
            digestAlgorithm.Algorithm = ObjectIdentifiers.HashOidFromName(HashAlgorithm);
            digestAlgorithm.Parameters = PdfConstants.EmptyBytes;
            signedData.DigestAlgorithms.Add(digestAlgorithm);
            signedData.EncapsulatedContent.ContentType = "1.2.840.113549.1.7.1";
            // A null Recipients list counts as empty; then a certificate built from the signing
            // certificate's DER bytes is added instead of recipient certificates.
            if ((object)Recipients == null || Recipients.Count == 0) {
                Certificate2 certificate = new Certificate2(9, SigningCertificate.GetDerBytes(), "", "*");
                signedData.AddAttributeCertificate(certificate.GetDerBytes());
            }
            else {
                for (int i = 0; i < Recipients.Count; i++) {
                    signedData.AddAttributeCertificate(Recipients[i].GetDerBytes());
                }
            }
            if ((object)Crls != null) {
                for (int i = 0; i < Crls.Count; i++) {
                    signedData.AddCertificate(Crls[i]);
                }
            }
            if ((object)RawCertificates != null) {
                for (int i = 0; i < RawCertificates.Count; i++) {
                    signedData.AddOtherCertificate(RawCertificates[i]);
                }
            }
            SignerInfo signerInfo = new SignerInfo();
            signedData.SignerInfos.Add(signerInfo);
            // The signer info just appended is fetched back as the last list item and filled in
            // place.
            SignerInfo current = App.CertificateStorage.ListUtil.GetLastItem<SignerInfo>(signedData.SignerInfos);
            BuildSignerInfo(digest, current);
        }

        void BuildSignerInfo(byte[] digest, SignerInfo signerInfo) {
            AsnBuilder builder = new AsnBuilder();
            int hashId = PdfHelper.HashAlgorithmId(HashAlgorithm);
            int hashSize = CryptoProvider.GetHashSizeById(hashId);
            string hashOid = ObjectIdentifiers.HashOidFromName(HashAlgorithm);
            signerInfo.Version = 1;
            signerInfo.DigestAlgorithm.Algorithm = hashOid;
            signerInfo.DigestAlgorithm.Parameters = PdfConstants.EmptyBytes;
            int keyAlgorithm = SigningCertificate.GetKeyAlgorithmId();
            Certificate4 parsedCertificate = new Certificate4();
            AsnParser parser = new AsnParser(SigningCertificate.GetDerBytes());
            parsedCertificate.ReadFrom(parser);
            signerInfo.Sid.IssuerAndSerial = new IssuerAndSerialNumber();
            signerInfo.Sid.IssuerAndSerial.Issuer = parsedCertificate.TbsCertificate.Issuer;
            signerInfo.Sid.IssuerAndSerial.SerialNumber = parsedCertificate.TbsCertificate.SerialNumber;
            signerInfo.SignedAttributes = new ExtensionSet();
            // Signed attributes start with the content type (id-data) and the message digest, an
            // OCTET STRING wrapping the given digest; extra attributes follow in list order.
            signerInfo.SignedAttributes.BeginExtension("1.2.840.113549.1.9.3").WriteOid("1.2.840.113549.1.7.1");
            signerInfo.SignedAttributes.EndExtension();
            builder.WriteOctetString(digest);
            signerInfo.SignedAttributes.Add("1.2.840.113549.1.9.4", builder.ToBytes());
            if (ExtraAttributes != null) {
                for (int i = 0; i < ExtraAttributes.GetCount(); i++) {
                    signerInfo.SignedAttributes.Append(ExtraAttributes.GetAt(i));
                }
            }
            builder.Reset();
            // The attributes are encoded under the universal SET tag, which is the form that gets
            // signed, then switched back to the context [0] tag they carry inside SignerInfo.
            signerInfo.SignedAttributes.Tag = 49;
            signerInfo.SignedAttributes.WriteTo(builder);
            signerInfo.SignedAttributes.Tag = 160;
            // Key algorithm 3 gets the EC public-key OID and 4 reuses the certificate's own
            // signature algorithm; any other key takes the RSA paths, PSS when UsePss is set.
            if (keyAlgorithm == 3) {
                signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.10045.2.1";
            }
            else if (keyAlgorithm == 4) {
                signerInfo.SignatureAlgorithm.Algorithm = parsedCertificate.SignatureAlgorithm.Algorithm;
            }
            else if (UsePss) {
                signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.113549.1.1.10";
                // Both PSS algorithm slots get the digest OID, and the number gets the hash size
                // that CryptoProvider reports for the hash id.
                signerInfo.SignatureAlgorithm.ParsedParameters = new ContextTaggedOptions();
                ContextTaggedOptions pssParams = (ContextTaggedOptions)signerInfo.SignatureAlgorithm.ParsedParameters;
                pssParams.FirstElement = new AlgorithmIdentifier();
                pssParams.FirstElement.Algorithm = hashOid;
                pssParams.SecondElement = new AlgorithmIdentifier();
                pssParams.SecondElement.Algorithm = hashOid;
                pssParams.Number = hashSize;
            }
            else {
                // Each recognised hash id selects a PKCS#1 v1.5 RSA-with-hash OID; any other id
                // falls back to the bare rsaEncryption OID.
                switch (hashId) {
                    case 23:
                        signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.113549.1.1.5";
                        break;
                    case 26:
                        signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.113549.1.1.14";
                        break;
                    case 25:
                        signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.113549.1.1.11";
                        break;
                    case 30:
                        signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.113549.1.1.12";
                        break;
                    case 27:
                        signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.113549.1.1.13";
                        break;
                    case 24:
                        signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.113549.1.1.4";
                        break;
                    default:
                        signerInfo.SignatureAlgorithm.Algorithm = "1.2.840.113549.1.1.1";
                        break;
                }
                signerInfo.SignatureAlgorithm.Parameters = PdfConstants.EmptyBytes;
            }
            // The provider signs the SET-encoded attribute bytes held in the reused builder, not
            // the raw digest; with no provider the signature is not set here.
            if (SignatureProvider != null) {
                signerInfo.Signature = SignatureProvider.ComputePageDigest(SigningCertificate, builder.ToBytes(), HashAlgorithm, UsePss);
            }
        }

        /// <summary>
        /// Default digest name read by every signing step; change it before calling SignData or
        /// SignPrehashed.
        /// </summary>
        public string HashAlgorithm = "SHA256";
    }
}
