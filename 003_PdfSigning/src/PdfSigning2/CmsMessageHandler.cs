/*
 * Reads, checks and builds CMS/PKCS#7 SignedData for PDF signing, and can also encrypt and decrypt
 * CMS messages. Load parses a DER blob into the shared contentInfo, which most getters then read.
 * GenerateSignedContent instead fills contentInfo through a SignedDataBuilder and re-encodes it.
 * Some methods collect state for that builder and must run before it: signing-certificate
 * references, policy and revocation attributes go into signedAttributes, and CRL and OCSP material
 * goes into crls and ocspResponses. Other methods edit unsigned attributes on the first signer or
 * copy revocation data into a RevocationInfoArchive. EncodeSignedData turns the current
 * contentInfo back into bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using App.CertificateStorage;
namespace PdfSigning2
{
    internal class CmsMessageHandler : CloneableBase
    {
        /// <summary>
        /// Receives signer details during verification and revocation parse errors. LogError calls
        /// it directly, so it must be set before any archive data that may fail to parse is read.
        /// </summary>
        private IDocumentLogger logger;
        #pragma warning disable 0414
        /// <summary>
        /// Holds the DER sequence from the last Load and stays empty until then.
        /// GetSignerCertificate only resolves signers when this is non-empty.
        /// </summary>
        private byte[] encoded = PdfConstants.EmptyBytes;
        #pragma warning restore 0414
        /// <summary>
        /// Holds the CMS structure that most getters read, filled either by Load or by
        /// SignedDataBuilder in GenerateSignedContent. Its SignedDataValue may be null, and readers
        /// check for that.
        /// </summary>
        private ContentInfo contentInfo = new ContentInfo();
        /// <summary>
        /// Passed as the builder's SignatureProvider in GenerateSignedContent, so it must be set
        /// before signing.
        /// </summary>
        private IDigestPipeline digestPipeline;
        /// <summary>
        /// Used as the recipient list by Encrypt and filled by AddExtraCertificate.
        /// </summary>
        private App.CertificateStorage.ObjectList extraCertificates = new App.CertificateStorage.ObjectList();
        /// <summary>
        /// Serves several uses. ResolveSigners fills it with one entry per signer, and an entry may
        /// be null. VerifySigner searches it for candidates, and a successful VerifyCmsSignature
        /// then replaces it with the embedded certificates. GenerateSignedContent passes it to the
        /// builder as Recipients.
        /// </summary>
        private List<Certificate2> certificates = new List<Certificate2>();
        /// <summary>
        /// Collects the attributes added by AddSigningCertificate, AddSignature and
        /// WriteRevocationInfo. GenerateSignedContent hands them to the builder as ExtraAttributes.
        /// </summary>
        private ExtensionSet signedAttributes = new ExtensionSet();
        /// <summary>
        /// Stays null until LoadCertificatesAndCrls sees at least one CRL. GenerateSignedContent
        /// passes it to the builder.
        /// </summary>
        private List<OcspCertId> crls;
        /// <summary>
        /// Stays null until LoadCertificatesAndCrls sees at least one OCSP response.
        /// GenerateSignedContent embeds these into the first signer after signing.
        /// </summary>
        private List<OcspSingleResponse> ocspResponses;
        private AsnParser parser;
        /// <summary>
        /// Caches the signer certificate found by ResolveSigners or by the last VerifySigner call.
        /// </summary>
        private Certificate2 signerCertificate;

        public void SetEventSink(IDocumentLogger sink)
        {
            logger = sink;
        }
        public void SetCertificateStore(IDigestPipeline pipeline)
        {
            // The stored pipeline becomes the signature provider in GenerateSignedContent.
            digestPipeline = pipeline;
        }
        /// <summary>
        /// Clears the cached bytes, certificates, attributes and revocation lists. It leaves
        /// contentInfo, the pipeline and the logger in place, so getters that read contentInfo
        /// still see the last structure.
        /// </summary>
        public void Reset()
        {
            encoded = PdfConstants.EmptyBytes;
            signerCertificate = null;
            certificates.Clear();
            signedAttributes.Reset();
            extraCertificates.Clear();
            parser = null;
            crls = null;
            ocspResponses = null;
        }
        public void Load(byte[] data)
        {
            // If PdfHelper finds no DER sequence, the result is empty and nothing is parsed, so
            // contentInfo keeps whatever it held before.
            encoded = PdfHelper.GetDerSequenceBytes(data);
            if (encoded.Length > 0)
            {
                parser = new AsnParser(encoded);
                try
                {
                    contentInfo.ReadContentInfo(parser);
                }
                catch (EngineException ex)
                {
                    // Parse failures are rethrown as code 828 with the inner exception attached
                    // and its text appended.
                    throw new EngineException(ex, 828, "Invalid PKCS#7 data. " + EngineException.TextOf(ex));
                }
            }
        }
        public byte[] GetEncoded()
        {
            return encoded;
        }
        public int GetEncodedLength()
        {
            return encoded.Length;
        }
        /// <summary>
        /// Resolves the signer lazily on first call, then returns the cached value. It returns null
        /// when nothing was loaded or when no signer matched an embedded certificate, because
        /// ResolveSigners searches without extra candidates.
        /// </summary>
        public Certificate2 GetSignerCertificate()
        {
            if (signerCertificate != null)
            {
                return signerCertificate;
            }
            if (encoded.Length > 0)
            {
                ResolveSigners();
            }
            if (signerCertificate != null)
            {
                return signerCertificate;
            }
            return null;
        }
        public Certificate2 GetSignerOrNull()
        {
            GetFirstSignerInfo();
            return null;
        }
        /// <summary>
        /// Certificates added here become the recipients of the next Encrypt call.
        /// </summary>
        public void AddExtraCertificate(Certificate2 certificate)
        {
            extraCertificates.Add(certificate);
        }
        public int GetExtraCertificateCount()
        {
            return extraCertificates.Count;
        }
        /// <summary>
        /// Returns the live list rather than a copy, so callers see later changes made by
        /// ResolveSigners or VerifyCmsSignature.
        /// </summary>
        public List<Certificate2> GetResolvedCertificates()
        {
            return certificates;
        }
        public void AddCertificateIfAbsent(Certificate2 certificate)
        {
            // Whether a certificate counts as already present is decided by
            // PdfHelper.ContainsResource, and a match means the certificate is skipped.
            if (!PdfHelper.ContainsResource(certificates, certificate))
            {
                certificates.Add(certificate);
            }
        }
        public void AddCertificates(List<Certificate2> list)
        {
            // A null list throws here when Count is read. Each element then goes through the
            // duplicate check.
            int count = list.Count;
            for (int i = 0; i < count; i++)
            {
                AddCertificateIfAbsent(list[i]);
            }
        }
        public void WriteContent(byte[] data)
        {
            // Runs the bytes through an EnvelopedDataDecryptor in non-strict mode with an empty
            // first argument. Nothing is returned or stored here, so any effect comes from the
            // decryptor and the logger it was given.
            EnvelopedDataDecryptor decryptor = new EnvelopedDataDecryptor(logger);
            decryptor.SetStrictMode(false);
            App.CertificateStorage.ByteArrayStream input = new App.CertificateStorage.ByteArrayStream(data);
            decryptor.Decrypt("", input);
        }
        public byte[] Decrypt(Certificate2 certificate, byte[] data, bool lenient, bool checkRevocation)
        {
            // Plaintext is written into this buffer by the reader, and the buffer's bytes are
            // returned.
            App.CertificateStorage.MemoryBuffer output = new App.CertificateStorage.MemoryBuffer();
            App.CertificateStorage.ByteArrayStream input = new App.CertificateStorage.ByteArrayStream(data);
            // The reader gets this handler as well as the logger. It is configured for strict
            // padding, active decryption, header keeping and encoding auto-detection, using the
            // given recipient certificate and no rollover certificate.
            MimeSecurityReader reader = new MimeSecurityReader(logger, this, output);
            reader.SetStrictPadding(true);
            reader.SetDecryptionActive(true);
            reader.SetLenientDecryption(lenient);
            reader.SetCheckRevocation(checkRevocation);
            reader.SetRecipientCertificate(certificate);
            reader.SetRolloverCertificate(null);
            reader.SetAutoDetectEncoding(true);
            reader.SetKeepHeaders(true);
            reader.ProcessMessage("", input);
            if (reader.WasDecrypted())
            {
                throw new EngineException(10192, "Unable to decrypt message.");
            }
            return output.ToArray();
        }
        public byte[] Encrypt(byte[] data, string cipherAlgorithm, bool useOaep, string hashAlgorithm, string recipientLabel, string extraHeaders)
        {
            App.CertificateStorage.MemoryBuffer output = new App.CertificateStorage.MemoryBuffer();
            App.CertificateStorage.ByteArrayStream input = new App.CertificateStorage.ByteArrayStream(data);
            // The encoder takes its recipients from extraCertificates, so AddExtraCertificate must
            // be called first or no recipients are set.
            CmsEncoder encoder = new CmsEncoder(this);
            encoder.SetCipherAlgorithm(cipherAlgorithm);
            encoder.SetRecipients(extraCertificates);
            encoder.SetOaepEnabled(useOaep);
            encoder.SetHashAlgorithm(hashAlgorithm);
            encoder.SetRecipientLabel(recipientLabel);
            encoder.SetExtraHeaders(extraHeaders);
            // Returns a stream that produces the encoded CMS output while it reads from input.
            App.CertificateStorage.StreamAdapter stream = encoder.BuildPipeline(input, true, false, false, "", false, 0);
            try
            {
                int count = 0;
                // Reads the encoded output in 64 KiB chunks until ReadBuffer returns zero or less,
                // appending each chunk to the buffer.
                byte[] buffer = new byte[65536];
                while ((count = stream.ReadBuffer(buffer)) > 0)
                {
                    output.Write(buffer, 0, count);
                }
            }
            catch (IOException ex)
            {
                // Only IOException is wrapped here, as code 10220 with the full exception chain
                // described. Other exceptions propagate unchanged.
                throw new EngineException(10220, "Unable to encrypt stream (" + EngineException.DescribeChain(ex, true) + ").");
            }
            return output.ToArray();
        }
        public void VerifyCmsSignature(byte[] content, byte[] signature, bool contentIsDigest, bool requirePss, bool reserved)
        {
            // A local ContentInfo is used, so verification leaves the loaded contentInfo
            // untouched. It only changes certificates and signerCertificate.
            ContentInfo info = new ContentInfo();
            AsnParser signatureParser = new AsnParser(signature);
            try
            {
                info.ReadContentInfo(signatureParser);
            }
            catch (EngineException ex)
            {
                // Any parse error is reported as code 10196 with the inner text.
                throw new EngineException(10196, "Failed to parse CMS signature. " + EngineException.TextOf(ex));
            }
            SignedData signedData = info.SignedDataValue;
            if (signedData == null)
            {
                throw new EngineException(10196, "Not a correct CMS signature.");
            }
            int signerCount = signedData.SignerInfos.Count;
            if (signerCount <= 0)
            {
                throw new EngineException(10196, "No signers in CMS signature.");
            }
            // Exactly one top-level digest algorithm is required, because VerifySigner hashes with
            // entry 0 and requires every signer to use the same OID.
            if (signedData.DigestAlgorithms.Count != 1)
            {
                throw new EngineException(10196, "CMS signature contains more than one digest algorithm or no digest algorithm.");
            }
            if (content == null || content.Length == 0)
            {
                // An empty content argument with contentIsDigest false means the signature is
                // attached, so the encapsulated content is verified. With contentIsDigest true,
                // the empty value is passed on as the digest.
                if (!contentIsDigest && (signedData.EncapsulatedContent.ContentBytes != null))
                {
                    content = signedData.EncapsulatedContent.ContentBytes;
                }
            }
            string errorMessage = "";
            int errorCode = 0;
            // Signers are tried in order, and the loop stops at the first one that verifies. Only
            // the first failure's message and code are kept, and they are cleared once a later
            // signer verifies.
            for (int i = 0; i < signerCount; i++)
            {
                try
                {
                    VerifySigner(content, contentIsDigest, info, i, requirePss);
                    errorMessage = "";
                }
                catch (Exception ex)
                {
                    if (errorMessage.Length == 0)
                    {
                        errorMessage = "Unable to verify signature: " + EngineException.TextOf(ex);
                        errorCode = EngineException.CodeOf(ex);
                    }
                    continue;
                }
                break;
            }
            // This is reached only when no signer verified. The first failure's code and text are
            // then thrown.
            if (errorMessage.Length > 0)
            {
                throw new EngineException(errorCode, errorMessage);
            }
            // The certificate list is replaced only after success, with every certificate embedded
            // in the SignedData. Certificates a caller added for the lookup are discarded at that
            // point.
            certificates.Clear();
            if (signedData.OtherCertificates != null)
            {
                AddCertificateChoices(signedData.OtherCertificates, certificates);
            }
        }
        /// <summary>
        /// Checks one signer against the content. It finds the certificate, compares the
        /// messageDigest attribute when signed attributes exist, and then verifies the signature
        /// value. It throws EngineException on any failure and returns normally on success.
        /// </summary>
        private void VerifySigner(byte[] content, bool contentIsDigest, ContentInfo info, int index, bool requirePss)
        {
            SignerInfo signer = info.SignedDataValue.SignerInfos[index];
            AlgorithmIdentifier digestAlgorithm = info.SignedDataValue.DigestAlgorithms[0];
            string hashName = ObjectIdentifiers.HashNameFromOid(digestAlgorithm.Algorithm);
            if (!digestAlgorithm.Algorithm.Equals(signer.DigestAlgorithm.Algorithm))
            {
                throw new EngineException(10196, "CMS signature contains different digest algorithms.");
            }
            // This OID identifies RSASSA-PSS. The salt length is taken from the parameters only
            // for this algorithm.
            bool isPss = signer.SignatureAlgorithm.Algorithm.Equals("1.2.840.113549.1.1.10");
            if (requirePss && !isPss)
            {
                throw new EngineException(10196, "CMS signature was not signed with RSA-PSS.");
            }
            // These strings feed the logger and the certificate-not-found message.
            string issuer = signer.Sid.IssuerAndSerial.Issuer.ToString();
            string serial = StringHelper.ToHexText(signer.Sid.IssuerAndSerial.SerialNumber);
            string subjectKeyId = "";
            if (signer.Sid.SubjectKeyIdentifier != null)
            {
                subjectKeyId = StringHelper.ToHexText(signer.Sid.SubjectKeyIdentifier);
            }
            // Embedded certificates are searched first, then the entries in the certificates list
            // compared by serial and issuer name.
            Certificate2 certificate = FindSignerCertificate(info, index, certificates);
            if (logger != null)
            {
                // The logger receives the identifiers before the not-found check, so a signer with
                // no certificate is still reported, with empty certificate bytes.
                byte[] certificateBytes = PlatformInfo.EmptyByteArray;
                if (certificate != null)
                {
                    certificateBytes = certificate.GetEncodedCertificate();
                }
                logger.LogBinaryDetails(issuer, serial, subjectKeyId, certificateBytes);
            }
            if (certificate == null)
            {
                certificate = FindSignerCertificate(info, index, certificates);
            }
            if (certificate == null)
            {
                string message = "Cannot find the signer certificate with issuer [" + issuer + "] and serial number [" + serial + "].";
                throw new EngineException(10201, message);
            }
            // The field is set before the signature is checked, so GetSignerCertificate reports
            // this signer even if its check then fails.
            signerCertificate = certificate;
            byte[] contentDigest;
            // With contentIsDigest the caller's bytes are taken as the digest itself. Otherwise
            // the content is hashed with the top-level algorithm, so SHA-256 yields 32 bytes.
            if (contentIsDigest)
            {
                contentDigest = content;
            }
            else
            {
                contentDigest = CryptoProvider.ComputeHash(hashName, content);
            }
            // Without signed attributes, the signature covers the content and its digest directly.
            byte[] signedBytes = content;
            byte[] signedDigest;
            if (signer.SignedAttributes != null)
            {
                byte[] attributesBytes = StringHelper.DuplicateBytes(signer.SignedAttributesBytes);
                // Per the CMS rules, the signed attributes are stored under an implicit [0] tag
                // but are hashed and signed as a SET OF, so the first tag byte is rewritten to
                // 0x31 (49) before hashing. Without this the digest never matches a conforming
                // signer. The copy from StringHelper.DuplicateBytes is what gets patched.
                attributesBytes[0] = (byte)49;
                signedBytes = attributesBytes;
                signedDigest = CryptoProvider.ComputeHash(hashName, attributesBytes);
                // Every messageDigest attribute present is checked. Each must have exactly one
                // value, and that value's inner content must equal contentDigest. At least one
                // must be present.
                int attributeCount = signer.SignedAttributes.GetCount();
                bool digestFound = false;
                for (int i = 0; i < attributeCount; i++)
                {
                    Extension attribute = signer.SignedAttributes.GetAt(i);
                    if (attribute.ObjectId.Equals("1.2.840.113549.1.9.4"))
                    {
                        if (attribute.Values.Count != 1)
                        {
                            throw new EngineException(10196, "Invalid message digest attribute.");
                        }
                        AsnParser attributeParser = new AsnParser(attribute.Values[0]);
                        if (!StringHelper.BytesMatch(attributeParser.ReadRawContent(), contentDigest))
                        {
                            throw new EngineException(10196, "Message digest attribute does not match.");
                        }
                        digestFound = true;
                    }
                }
                if (!digestFound)
                {
                    throw new EngineException(10196, "Message digest attribute is missing.");
                }
            }
            else
            {
                signedDigest = contentDigest;
            }
            // The value stays -1 for non-PSS signatures. For PSS, a parameter object of any type
            // other than ContextTaggedOptions makes this cast throw.
            int saltLength = -1;
            if (isPss)
            {
                saltLength = ((ContextTaggedOptions)signer.SignatureAlgorithm.ParsedParameters).Number;
            }
            // The numeric key algorithm id selects the verification call. Id 4 passes the signed
            // bytes themselves, and every other id passes the precomputed digest.
            int keyAlgorithm = certificate.GetKeyAlgorithmId();
            bool verified;
            try
            {
                if (keyAlgorithm == 4)
                {
                    verified = SignatureHelper.VerifyDataWithOptions(certificate, signer.Signature, signedBytes, hashName, isPss, saltLength, true);
                }
                else
                {
                    verified = SignatureHelper.VerifyDigestWithOptions(certificate, signer.Signature, signedDigest, hashName, isPss, saltLength, true);
                    // For key algorithm id 1 only, a failed digest check is retried once with the
                    // last option flag set to false.
                    if (!verified && (keyAlgorithm == 1))
                    {
                        verified = SignatureHelper.VerifyDigestWithOptions(certificate, signer.Signature, signedDigest, hashName, isPss, saltLength, false);
                    }
                }
            }
            catch (EngineException ex)
            {
                // Only EngineException from the helpers is rewrapped as 10196. Other exceptions
                // still reach the per-signer catch in VerifyCmsSignature.
                throw new EngineException(10196, "Failed to verify CMS signature. " + EngineException.TextOf(ex));
            }
            if (!verified)
            {
                throw new EngineException(10196, "CMS signature verification failed.");
            }
        }
        public void ConfigureValidation(bool option1, bool option2, bool option3, bool option4, bool option5, bool option6, List<string> extraOptions)
        {
        }
        /// <summary>
        /// Reports whether the first signer's signed attributes reference this certificate. A
        /// signingCertificateV2 reference is hashed with the algorithm it names, and a
        /// signingCertificate (v1) reference always uses SHA1. Only the first reference in each
        /// attribute is compared, and the method returns true on the first match. It returns false
        /// when there is no signer, no signed attributes or no matching reference.
        /// </summary>
        public bool ValidateSigningCertificate(Certificate2 certificate)
        {
            SignerInfo signer = GetFirstSignerInfo();
            if (signer == null)
            {
                return false;
            }
            if (signer.SignedAttributes == null)
            {
                return false;
            }

            int attributeCount = signer.SignedAttributes.GetCount();
            for (int i = 0; i < attributeCount; i++)
            {
                Extension attribute = signer.SignedAttributes.GetAt(i);
                switch (attribute.ObjectId)
                {
                    case "1.2.840.113549.1.9.16.2.47":
                        // id-aa-signingCertificateV2
                        if (attribute.Values.Count != 0)
                        {
                            SignerInfoSet signerInfoSet = new SignerInfoSet();
                            AsnParser v2Parser = new AsnParser(attribute.Values[0]);
                            signerInfoSet.ReadSignerInfoSet(v2Parser);
                            if (signerInfoSet.Signers.Count > 0)
                            {
                                SignerInfo2 reference = signerInfoSet.Signers[0];
                                string hashName = OidMap.ToName(reference.DigestIdentifier.Algorithm);
                                if (MatchesCertificateReference(certificate, reference.SignatureParams, hashName, reference.SignatureBytes))
                                {
                                    return true;
                                }
                            }
                        }
                        break;
                    // This is the v1 signingCertificate attribute, whose reference hash is always
                    // SHA-1.
                    case "1.2.840.113549.1.9.16.2.12":
                        // id-aa-signingCertificate
                        if (attribute.Values.Count != 0)
                        {
                            DigestAlgorithmSet digestSet = new DigestAlgorithmSet();
                            AsnParser v1Parser = new AsnParser(attribute.Values[0]);
                            digestSet.ReadDigestAlgorithmSet(v1Parser);
                            if (digestSet.Algorithms.Count != 0)
                            {
                                DigestAlgorithm reference = digestSet.Algorithms[0];
                                if (MatchesCertificateReference(certificate, reference.AlgorithmParams, "SHA1", reference.DigestBytes))
                                {
                                    return true;
                                }
                            }
                        }
                        break;
                    case "1.2.840.113549.1.9.16.2.19":
                        // id-aa-ocspResponse
                        break;
                }
            }
            return false;
        }
        /// <summary>
        /// When an issuer-serial is given, the serial bytes must match and the first general name
        /// must be a directory name equal to the certificate's issuer. In every case the hash of
        /// the full DER certificate must equal expectedHash. With issuerSerial null, the hash alone
        /// decides.
        /// </summary>
        private bool MatchesCertificateReference(Certificate2 certificate, IssuerSerial issuerSerial, string hashName, byte[] expectedHash)
        {
            byte[] derBytes = certificate.GetDerBytes();
            if (issuerSerial != null)
            {
                Certificate4 parsed = new Certificate4();
                AsnParser certificateParser = new AsnParser(derBytes);
                parsed.ReadFrom(certificateParser);
                if (!StringHelper.BytesMatch(parsed.TbsCertificate.SerialNumber, issuerSerial.Serial))
                {
                    return false;
                }
                if (issuerSerial.Issuers.Count == 0)
                {
                    return false;
                }
                DistinguishedName issuerName = issuerSerial.Issuers[0].DirectoryName;
                if (issuerName == null)
                {
                    return false;
                }
                if (!issuerName.Equals(parsed.TbsCertificate.Issuer))
                {
                    return false;
                }

            }
            return StringHelper.BytesMatch(PdfHelper.ComputeHashByName(hashName, derBytes), expectedHash);
        }
        /// <summary>
        /// Builds an ESS signing-certificate reference from the parsed certificate and stores it in
        /// signedAttributes, to be signed by a later GenerateSignedContent. The issuer-serial
        /// copies the serial, the issuer unique id and the issuer name entries.
        /// </summary>
        public void AddSigningCertificate(bool useVersion2, Certificate2 certificate, string hashName)
        {
            byte[] derBytes = certificate.GetDerBytes();
            Certificate4 parsed = new Certificate4();
            AsnParser certificateParser = new AsnParser(derBytes);
            parsed.ReadFrom(certificateParser);
            
            IssuerSerial issuerSerial = new IssuerSerial();
            issuerSerial.Serial = parsed.TbsCertificate.SerialNumber;
            issuerSerial.IssuerUid = parsed.TbsCertificate.IssuerUniqueId;
            issuerSerial.AddDirectoryName(parsed.TbsCertificate.Issuer.Entries);
            AsnBuilder builder = new AsnBuilder();
            // The v2 form records the chosen hash's OID and the hash of the DER bytes.
            if (useVersion2)
            {
                SignerInfoSet signerInfoSet = new SignerInfoSet();
                SignerInfo2 reference = new SignerInfo2();
                string hashOid = OidMap.ToOid(hashName);
                reference.DigestIdentifier.Algorithm = hashOid;
                reference.SignatureBytes = PdfHelper.ComputeHashByName(hashName, derBytes);
                reference.SignatureParams = issuerSerial;
                signerInfoSet.Signers.Add(reference);
                signerInfoSet.WriteSignerInfoSet(builder);
                signedAttributes.Add("1.2.840.113549.1.9.16.2.47", builder.ToBytes());
                return;
            }
            // The v1 form has no algorithm field and always hashes the certificate DER with SHA1.
            DigestAlgorithmSet digestSet = new DigestAlgorithmSet();
            DigestAlgorithm digestReference = new DigestAlgorithm();
            digestReference.DigestBytes = PdfHelper.ComputeHashByName("SHA1", derBytes);
            digestReference.AlgorithmParams = issuerSerial;
            digestSet.Algorithms.Add(digestReference);
            digestSet.WriteDigestAlgorithmSet(builder);
            signedAttributes.Add("1.2.840.113549.1.9.16.2.12", builder.ToBytes());
        }
        /// <summary>
        /// Builds a signature-policy attribute value and adds it to signedAttributes under the
        /// sigPolicyId OID. The subject and the algorithm OID with key bytes go into the value. A
        /// URI qualifier and a user-notice qualifier are each added only when their text is
        /// non-empty.
        /// </summary>
        public void AddSignature(string subject, string algorithmName, byte[] keyData, string policyUri, string noticeText)
        {
            CertificateOrNull policy = new CertificateOrNull();
            Certificate3 policyInfo = new Certificate3();
            policyInfo.Subject = subject;
            string algorithmOid = OidMap.ToOid(algorithmName);
            policyInfo.PublicKey.Algorithm.Algorithm = algorithmOid;
            policyInfo.PublicKey.KeyBytes = keyData;
            AsnBuilder builder = new AsnBuilder();
            if ((policyUri != null && policyUri.Length > 0) || (noticeText != null && noticeText.Length > 0))
            {
                if (policyInfo.Extensions == null)
                {
                    policyInfo.Extensions = new List<ExtensionEntry>();
                }
                if (policyUri != null && policyUri.Length > 0)
                {
                    ExtensionEntry uriEntry = new ExtensionEntry();
                    uriEntry.Oid = "1.2.840.113549.1.9.16.5.1";
                    // The builder is still fresh here, so no Reset is needed. Later uses call
                    // Reset so earlier bytes do not prefix the next encoding.
                    builder.WriteIA5String(policyUri);
                    uriEntry.Value = builder.ToBytes();
                    policyInfo.Extensions.Add(uriEntry);
                }
                if (noticeText != null && noticeText.Length > 0)
                {
                    builder.Reset();
                    ExtensionEntry noticeEntry = new ExtensionEntry();
                    noticeEntry.Oid = "1.2.840.113549.1.9.16.5.2";
                    UserNotice notice = new UserNotice();
                    notice.ExplicitText = new DisplayTextChoice();
                    // Tag 12 is the ASN.1 universal tag for UTF8String, so the notice text is
                    // encoded as UTF-8.
                    notice.ExplicitText.TextTag = 12;
                    notice.ExplicitText.Text = noticeText;
                    notice.WriteUserNotice(builder);
                    noticeEntry.Value = builder.ToBytes();
                    policyInfo.Extensions.Add(noticeEntry);
                }
            }
            policy.CertificateValue = policyInfo;
            builder.Reset();
            policy.WriteCertificateOrNull(builder);
            signedAttributes.Add("1.2.840.113549.1.9.16.2.15", builder.ToBytes());
        }
        /// <summary>
        /// Signs through SignedDataBuilder using the stored pipeline, the given certificate, hash
        /// and PSS choice, and any collected CRLs, attributes and certificates. The result is
        /// written into contentInfo. Collected OCSP responses are then embedded as unsigned
        /// revocation values on the first signer, and the whole structure is returned as DER.
        /// Attribute adders and LoadCertificatesAndCrls therefore have to run first.
        /// </summary>
        public byte[] GenerateSignedContent(byte[] data, bool isHash, Certificate2 certificate, string hashAlgorithm, bool usePss)
        {
            SignedDataBuilder builder = new SignedDataBuilder();
            builder.SignatureProvider = digestPipeline;
            builder.SigningCertificate = certificate;
            builder.HashAlgorithm = hashAlgorithm;
            builder.UsePss = usePss;
            builder.Crls = crls;
            builder.ExtraAttributes = signedAttributes;
            builder.Recipients = certificates;
            // When isHash is true, data is taken as an already computed digest. Otherwise the
            // builder signs the raw data.
            if (isHash)
            {
                builder.SignPrehashed(data, contentInfo);
            }
            else
            {
                builder.SignData(data, contentInfo);
            }
            EmbedOcspResponses(ocspResponses);
            return EncodeSignedData();
        }
        public void LoadCertificatesAndCrls(RevocationInfoArchive archive)
        {
            // Appends to the stored lists, creating each only when the archive has entries, so
            // repeated calls accumulate.
            int count = archive.CrlCount();
#pragma warning disable 0219
            int index;
#pragma warning restore 0219
            if (count > 0 && crls == null)
            {
                crls = new List<OcspCertId>();
            }
            for (index = 0; index < count; index++)
            {
                crls.Add(archive.GetCrl(index));
            }
            count = archive.OcspCount();
            if (count > 0 && ocspResponses == null)
            {
                ocspResponses = new List<OcspSingleResponse>();
            }
            for (index = 0; index < count; index++)
            {
                ocspResponses.Add(archive.GetOcspResponse(index));
            }
            count = archive.OcspCount();

            // If contentInfo already holds a SignedData with signers, for example after Load, the
            // archive's OCSP responses are also embedded into the first signer immediately.
            SignedData signedData = contentInfo.SignedDataValue;
            if (count > 0 && signedData != null && signedData.SignerInfos.Count > 0)
            {
                List<OcspSingleResponse> responses = new List<OcspSingleResponse>();
                for (index = 0; index < count; index++)
                {
                    responses.Add(archive.GetOcspResponse(index));
                }
                EmbedOcspResponses(responses);
            }
        }
        /// <summary>
        /// Copies revocation material embedded in the SignedData's Certificates list into the
        /// archive. Plain entries are added as CRLs. Other-format entries tagged with the OCSP
        /// response OID are parsed and added as OCSP responses, and other formats are skipped.
        /// </summary>
        public void CopyRevocationAccessLocations(RevocationInfoArchive archive)
        {
            SignedData signedData = contentInfo.SignedDataValue;
            if (signedData == null)
            {
                return;
            }

            if (signedData.Certificates != null)
            {
                int count = signedData.Certificates.Count;
                for (int i = 0; i < count; i++)
                {
                    CertificateChoice3 choice = signedData.Certificates[i];
                    if (choice.CertificateData != null)
                    {
                        archive.AddCrl(choice.CertificateData);
                    }
                    else if (choice.OtherCertificate != null)
                    {
                        if (choice.OtherCertificate.Oid.Equals("1.3.6.1.5.5.7.16.2"))
                        {
                            OcspSingleResponse response = PdfHelper.ReadKeyFromBytes(choice.OtherCertificate.Data);
                            archive.AddOcspResponse(response);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copies every CRL, OCSP response and other revocation entry from the archive into the
        /// message. Each target list is created only when the first item for it arrives.
        /// </summary>
        public static void CopyStoreContents(RevocationInfoArchive archive, OcspMessage message)
        {
            int count = archive.CrlCount();
#pragma warning disable 0219
            int index;
#pragma warning restore 0219
            for (index = 0; index < count; index++)
            {
                OcspCertId crl = archive.GetCrl(index);
                if (message.CertIds == null)
                {
                    message.CertIds = new List<OcspCertId>();
                }
                message.CertIds.Add(crl);
            }
            count = archive.OcspCount();
            for (index = 0; index < count; index++)
            {
                OcspSingleResponse response = archive.GetOcspResponse(index);
                if (message.Responses == null)
                {
                    message.Responses = new List<OcspSingleResponse>();
                }
                message.Responses.Add(response);
            }
            count = archive.OtherRevInfoCount();
            if (count > 0 && message.Extensions == null)
            {
                message.Extensions = new List<OcspExtension>();
            }
            for (index = 0; index < count; index++)
            {
                message.Extensions.Add(archive.GetOtherRevInfo(index));
            }
        }
        /// <summary>
        /// Stores the encoded message as the Adobe revocation-info signed attribute. It has to be
        /// called before GenerateSignedContent for the data to be signed.
        /// </summary>
        public void WriteRevocationInfo(OcspMessage message)
        {
            AsnBuilder builder = new AsnBuilder();
            message.Encode(builder);
            signedAttributes.Add("1.2.840.113583.1.1.8", builder.ToBytes());
        }
        /// <summary>
        /// Reads the Adobe revocation-info attribute from the first signer's signed attributes and
        /// then its unsigned ones, adding both into the archive. Only the first value of each is
        /// used.
        /// </summary>
        public void ReadAdobeRevocationInfo(RevocationInfoArchive archive)
        {
            SignerInfo signer = GetFirstSignerInfo();
            if (signer == null)
            {
                return;
            }
            Extension attribute = signer.FindSignedAttribute("1.2.840.113583.1.1.8");
            if (attribute != null)
            {
                byte[] signedData = attribute.Values[0];
                ReadRevocationArchive(signedData, archive);
            }
            attribute = signer.FindUnsignedAttribute("1.2.840.113583.1.1.8");
            if (attribute != null)
            {
                byte[] unsignedData = attribute.Values[0];
                ReadRevocationArchive(unsignedData, archive);
            }
        }
        /// <summary>
        /// Loads the first value of the first signer's unsigned revocation-values attribute into
        /// the archive.
        /// </summary>
        public void ReadCertificateValues(RevocationInfoArchive archive)
        {
            SignerInfo signer = GetFirstSignerInfo();
            if (signer == null)
            {
                return;
            }
            Extension attribute = signer.FindUnsignedAttribute("1.2.840.113549.1.9.16.2.24");
            if (attribute != null)
            {
                byte[] data = attribute.Values[0];
                ReadRevocationValues(data, archive);
            }
        }
        public int GetSignerCount()
        {
            if (contentInfo.SignedDataValue == null)
            {
                return 0;
            }
            return contentInfo.SignedDataValue.SignerInfos.Count;
        }
        /// <summary>
        /// For each signer with unsigned attributes, the first value of its timestamp-token
        /// attribute is parsed and appended. Signers without one add nothing.
        /// </summary>
        public void GetSignatureTimestamps(List<TimeStampResponse> timestamps)
        {
            if (contentInfo.SignedDataValue == null)
            {
                return;
            }
            int count = contentInfo.SignedDataValue.SignerInfos.Count;
            for (int i = 0; i < count; i++)
            {
                SignerInfo signer = contentInfo.SignedDataValue.SignerInfos[i];
                if (signer.UnsignedAttributes != null)
                {
                    Extension attribute = signer.FindUnsignedAttribute("1.2.840.113549.1.9.16.2.14");
                    if (attribute != null)
                    {
                        byte[] token = attribute.Values[0];
                        TimeStampResponse timestamp = new TimeStampResponse();
                        timestamp.ParseResponse(token);
                        timestamps.Add(timestamp);
                    }
                }
            }
        }
        /// <summary>
        /// Returns -1 when there is no signer. Otherwise the first signer's digest OID is mapped to
        /// a name and then to PdfHelper's numeric id.
        /// </summary>
        public int GetDigestAlgorithmId()
        {
            SignerInfo signer = GetFirstSignerInfo();
            if (signer == null)
            {
                return -1;
            }
            return PdfHelper.HashAlgorithmId(ObjectIdentifiers.HashNameFromOid(signer.DigestAlgorithm.Algorithm));
        }
        /// <summary>
        /// Appends only the plain entries from the SignedData's Certificates list and skips other
        /// formats.
        /// </summary>
        public void GetCertificates(IList<OcspCertId> result)
        {
            if (contentInfo.SignedDataValue == null)
            {
                return;
            }
            List<CertificateChoice3> choices = contentInfo.SignedDataValue.Certificates;
            if (choices == null)
            {
                return;
            }
            int count = choices.Count;
            for (int i = 0; i < count; i++)
            {
                CertificateChoice3 choice = choices[i];
                if (choice.CertificateData != null)
                {
                    result.Add(choice.CertificateData);
                }
            }
        }
        /// <summary>
        /// Appends only other-format entries tagged with the OCSP response OID, each parsed into an
        /// OcspSingleResponse.
        /// </summary>
        public void GetOcspResponders(IList<OcspSingleResponse> result)
        {
            if (contentInfo.SignedDataValue == null)
            {
                return;
            }
            List<CertificateChoice3> choices = contentInfo.SignedDataValue.Certificates;
            if (choices == null)
            {
                return;
            }
            int count = choices.Count;
            for (int i = 0; i < count; i++)
            {
                CertificateChoice3 choice = choices[i];
                if (choice.OtherCertificate != null)
                {
                    if (choice.OtherCertificate.Oid.Equals("1.3.6.1.5.5.7.16.2"))
                    {
                        OcspSingleResponse response = PdfHelper.ReadKeyFromBytes(choice.OtherCertificate.Data);
                        result.Add(response);
                    }
                }
            }
        }
        /// <summary>
        /// Collects certificates from the SignedData, from timestamp-type unsigned attributes, from
        /// OCSP responses in revocation values, and from the content-timestamp signed attribute.
        /// Duplicates are not removed. When the SignedData has no OtherCertificates list, nothing
        /// is added at all.
        /// </summary>
        public void GetAllCertificates(List<Certificate2> result)
        {
            if (contentInfo.SignedDataValue == null)
            {
                return;
            }
            SignedData signedData = contentInfo.SignedDataValue;
            if (signedData.OtherCertificates == null)
            {
                return;
            }
            AddCertificateChoices(signedData.OtherCertificates, result);
            Extension attribute = null;
            int count = signedData.SignerInfos.Count;
            
            for (int i = 0; i < count; i++)
            {
                SignerInfo signer = signedData.SignerInfos[i];
                if (signer.UnsignedAttributes != null)
                {
                    int attributeCount = signer.UnsignedAttributes.GetCount();
                    for (int j = 0; j < attributeCount; j++)
                    {
                        attribute = signer.UnsignedAttributes.GetAt(j);
                        if (attribute != null)
                        {
                            switch (attribute.ObjectId)
                            {
                                // These attributes each hold an embedded ContentInfo, such as a
                                // timestamp token, whose certificates are collected.
                                case "1.2.840.113549.1.9.16.2.14":
                                case "1.2.840.113549.1.9.16.2.25":
                                case "1.2.840.113549.1.9.16.2.26":
                                case "1.2.840.113549.1.9.16.2.27":
                                case "1.2.840.113549.1.9.16.2.48":
                                case "0.4.0.1733.2.4":
                                    CollectEmbeddedCertificates(attribute.Values[0], result);
                                    break;
                                case "1.2.840.113549.1.9.16.2.24":
                                    // For revocation values, the certificates carried inside each
                                    // basic OCSP response are collected.
                                    CertificateChoice2 revocationValues = new CertificateChoice2();
                                    AsnParser valuesParser = new AsnParser(attribute.Values[0]);
                                    revocationValues.ReadCertificateChoice(valuesParser);
                                    if (revocationValues.RevocationList != null)
                                    {
                                        int responseCount = revocationValues.RevocationList.Count;
                                        for (int k = 0; k < responseCount; k++)
                                        {
                                            BasicOcspResponse basicResponse = revocationValues.RevocationList[k];
                                            if (basicResponse.Certificates != null)
                                            {
                                                AddOcspCertificates(basicResponse.Certificates, result);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
                // The signed content-timestamp attribute is checked for every signer as well.
                attribute = signer.FindSignedAttribute("1.2.840.113549.1.9.16.2.20");
                if (attribute != null)
                {
                    CollectEmbeddedCertificates(attribute.Values[0], result);
                }
            }
        }
        /// <summary>
        /// Parses the bytes as a ContentInfo. Only a SignedData payload contributes certificates,
        /// and other content types are ignored.
        /// </summary>
        private void CollectEmbeddedCertificates(byte[] data, List<Certificate2> result)
        {
            RawContentInfo embedded = new RawContentInfo();
            AsnParser embeddedParser = new AsnParser(data);
            embedded.ReadContentInfo(embeddedParser);
            if (embedded.SignedDataValue != null)
            {
                AddCertificateChoices(embedded.SignedDataValue.OtherCertificates, result);
            }
        }
        /// <summary>
        /// Fills certificates with one entry per signer in order, an entry being null when nothing
        /// matched. The first non-null entry becomes signerCertificate.
        /// </summary>
        private void ResolveSigners()
        {
            signerCertificate = null;
            certificates.Clear();
            if (contentInfo == null || contentInfo.SignedDataValue == null)
            {
                return;
            }
            int count = contentInfo.SignedDataValue.SignerInfos.Count;
            for (int i = 0; i < count; i++)
            {
                Certificate2 certificate = FindSignerCertificate(contentInfo, i, null);
                certificates.Add(certificate);
                if (signerCertificate == null)
                {
                    signerCertificate = certificate;
                }
            }
        }
        /// <summary>
        /// Finds a signer's certificate by issuer and serial. It checks embedded certificates
        /// first, using serial bytes and issuer name equality. It then checks the candidates, using
        /// hex serial text and the issuer-name comparison. It returns null when the signer has no
        /// issuer-and-serial or nothing matches.
        /// </summary>
        private static Certificate2 FindSignerCertificate(ContentInfo info, int index, List<Certificate2> candidates)
        {
            SignedData signedData = info.SignedDataValue;
            SignerInfo signer = signedData.SignerInfos[index];
            if (signer.Sid.IssuerAndSerial != null)
            {
                if (signedData.OtherCertificates != null)
                {
                    int count = signedData.OtherCertificates.Count;
                    for (int i = 0; i < count; i++)
                    {
                        CertificateChoice4 choice;
                        choice = signedData.OtherCertificates[i];
                        if (((choice.CertificateValue != null) && StringHelper.BytesMatch(choice.CertificateValue.TbsCertificate.SerialNumber, signer.Sid.IssuerAndSerial.SerialNumber)) && choice.CertificateValue.TbsCertificate.Issuer.Equals(signer.Sid.IssuerAndSerial.Issuer))
                        {
                            return ToCertificate(choice.CertificateValue);
                        }
                    }
                }
                if (candidates != null)
                {
                    string serial = StringHelper.ToHexText(signer.Sid.IssuerAndSerial.SerialNumber);
                    string issuer = signer.Sid.IssuerAndSerial.Issuer.ToString();
                    int count = candidates.Count;
                    for (int j = 0; j < count; j++)
                    {
                        Certificate2 candidate = candidates[j];
                        if (CertificateHelper.HexValuesEqual(candidate.GetSerialNumber(), serial) && CertificateHelper.SameName(candidate.GetIssuerDn(), issuer))
                        {
                            return candidate;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Re-encodes the parsed certificate to DER and wraps it as a Certificate2.
        /// </summary>
        private static Certificate2 ToCertificate(Certificate4 certificate)
        {
            AsnBuilder builder = new AsnBuilder();
            certificate.WriteTo(builder);
            return new Certificate2(builder.ToBytes());
        }
        private static void AddOcspCertificates(List<Certificate4> source, List<Certificate2> result)
        {
            if (source == null)
            {
                return;
            }
            // One builder is reused, so Reset before each certificate keeps the bytes of earlier
            // certificates out of the next one.
            AsnBuilder builder = new AsnBuilder();
            int count = source.Count;
            for (int i = 0; i < count; i++)
            {
                builder.Reset();
                source[i].WriteTo(builder);
                Certificate2 certificate = new Certificate2(builder.ToBytes());
                result.Add(certificate);
            }
        }
        /// <summary>
        /// Converts plain certificate entries and the certificate inside extended entries. Other
        /// kinds of entry are skipped.
        /// </summary>
        private static void AddCertificateChoices(List<CertificateChoice4> choices, List<Certificate2> result)
        {
            if (choices == null)
            {
                return;
            }
            AsnBuilder builder = new AsnBuilder();
            int count = choices.Count;
            for (int i = 0; i < count; i++)
            {
                CertificateChoice4 choice = choices[i];
                if (choice.CertificateValue != null)
                {
                    builder.Reset();
                    choice.CertificateValue.WriteTo(builder);
                    Certificate2 certificate = new Certificate2(builder.ToBytes());
                    result.Add(certificate);
                }
                else if (choice.ExtendedCertificateChoice != null)
                {
                    builder.Reset();
                    choice.ExtendedCertificateChoice.Info.Certificate.WriteTo(builder);
                    Certificate2 certificate = new Certificate2(builder.ToBytes());
                    result.Add(certificate);
                }
            }
        }
        /// <summary>
        /// Returns null when nothing is loaded or built, or when the SignedData has no signers.
        /// Many readers and writers here act only on this first signer.
        /// </summary>
        public SignerInfo GetFirstSignerInfo()
        {
            SignedData signedData = contentInfo.SignedDataValue;
            if (signedData == null || (signedData.SignerInfos.Count == 0))
            {
                return null;
            }
            return signedData.SignerInfos[0];
        }
        /// <summary>
        /// Merges OCSP responses into the first signer's revocation-values unsigned attribute,
        /// creating the attribute set and the attribute if needed. Existing values are parsed and
        /// kept, new basic responses are appended, and the attribute is rewritten with a single
        /// value. For example, one stored response plus two new ones with response bytes gives
        /// three. Responses without ResponseBytes are skipped.
        /// </summary>
        private void EmbedOcspResponses(List<OcspSingleResponse> responses)
        {
            if (responses == null)
            {
                return;
            }
            if ((responses.Count == 0))
            {
                return;
            }
            int count = responses.Count;
            SignedData signedData = contentInfo.SignedDataValue;
            if ((signedData != null) && (signedData.SignerInfos.Count > 0))
            {
                SignerInfo signer = signedData.SignerInfos[0];
                if (signer.UnsignedAttributes == null)
                {
                    signer.UnsignedAttributes = new ExtensionSet();
                }
                Extension attribute = signer.UnsignedAttributes.FindByObjectId("1.2.840.113549.1.9.16.2.24");

                if (attribute == null)
                {
                    Extension newAttribute = new Extension();
                    signer.UnsignedAttributes.Append(newAttribute);
                    // The appended attribute is fetched back by index so the object edited is the
                    // one held in the set.
                    attribute = signer.UnsignedAttributes.GetAt(signer.UnsignedAttributes.GetCount() - 1);
                    attribute.ObjectId = "1.2.840.113549.1.9.16.2.24";
                }

                attribute = signer.UnsignedAttributes.FindByObjectId("1.2.840.113549.1.9.16.2.24");
                CertificateChoice2 revocationValues = new CertificateChoice2();
                if (attribute.Values.Count > 0)
                {
                    AsnParser valuesParser = new AsnParser(attribute.Values[0]);
                    revocationValues.ReadCertificateChoice(valuesParser);
                }
                AsnBuilder builder = new AsnBuilder();
                if (revocationValues.RevocationList == null)
                {
                    revocationValues.RevocationList = new List<BasicOcspResponse>();
                }
                for (int j = 0; j < count; j++)
                {
                    OcspSingleResponse response = responses[j];
                    if (response.ResponseBytes != null)
                    {
                        revocationValues.RevocationList.Add(response.ResponseBytes.BasicResponse);
                    }
                }
                revocationValues.WriteCertificateChoice(builder);
                // The attribute is cleared first so it ends up holding exactly one value with the
                // merged list.
                attribute.Values.Clear();
                attribute.Values.Add(builder.ToBytes());
            }
        }
        /// <summary>
        /// Only one branch applies, checked in order. A CRL list is added as CRLs. Otherwise each
        /// basic OCSP response is wrapped into a full response with status 0, meaning successful,
        /// and the basic-response type OID. Otherwise the protected item's trailer is stored as
        /// unsupported data.
        /// </summary>
        private void ReadRevocationValues(byte[] data, RevocationInfoArchive archive)
        {
            CertificateChoice2 revocationValues = new CertificateChoice2();
            AsnParser valuesParser = new AsnParser(data);
            revocationValues.ReadCertificateChoice(valuesParser);
            int count;
            int i;
            if (revocationValues.CertificateList != null)
            {
                count = revocationValues.CertificateList.Count;
                for (i = 0; i < count; i++)
                {
                    OcspCertId crl = revocationValues.CertificateList[i];
                    archive.AddCrl(crl);
                }
            }
            else if (revocationValues.RevocationList != null)
            {
                count = revocationValues.RevocationList.Count;
                for (i = 0; i < count; i++)
                {
                    OcspSingleResponse response = new OcspSingleResponse();
                    response.status = 0;
                    response.ResponseBytes = new OcspResponseBytes();
                    response.ResponseBytes.responseType = "1.3.6.1.5.5.7.48.1.1";
                    response.ResponseBytes.BasicResponse = revocationValues.RevocationList[i];
                    archive.AddOcspResponse(response);
                }
            }
            else if (revocationValues.ProtectedItem != null)
            {
                archive.AddUnsupportedData(revocationValues.ProtectedItem.Trailer);
            }
        }
        /// <summary>
        /// Decodes an Adobe revocation archive and adds its CRLs, OCSP responses and re-encoded
        /// extensions to the archive. An EngineException is logged with code 829 and the data in
        /// hex instead of being thrown, so the caller carries on.
        /// </summary>
        private void ReadRevocationArchive(byte[] data, RevocationInfoArchive archive)
        {
            OcspMessage message = new OcspMessage();
            AsnParser messageParser = new AsnParser(data);
            try
            {
                message.Decode(messageParser);
                int count;
                int i;
                if (message.CertIds != null)
                {
                    count = message.CertIds.Count;
                    for (i = 0; i < count; i++)
                    {
                        OcspCertId crl = message.CertIds[i];
                        archive.AddCrl(crl);
                    }
                }
                if (message.Responses != null)
                {
                    count = message.Responses.Count;
                    for (i = 0; i < count; i++)
                    {
                        OcspSingleResponse response = message.Responses[i];
                        archive.AddOcspResponse(response);
                    }
                }
                if (message.Extensions != null)
                {
                    count = message.Extensions.Count;
                    AsnBuilder builder = new AsnBuilder();
                    for (i = 0; i < count; i++)
                    {
                        OcspExtension extension = message.Extensions[i];
                        builder.Reset();
                        extension.EncodeTo(builder);
                        archive.AddUnsupportedData(builder.ToBytes());
                    }
                }
            }
            catch (EngineException ex)
            {
                string errorMessage = "Failed to parse revocation info: \"" + StringHelper.ToHexText(data) + "\" Error: " + EngineException.TextOf(ex);
                LogError(829, errorMessage);
            }
        }
        /// <summary>
        /// Returns false for a null timestamp and throws 803 when there is no signer. Otherwise it
        /// hashes the first signer's signature value with the algorithm named by GetPolicyId and
        /// compares the result with the timestamp's message imprint.
        /// </summary>
        public bool VerifyTimestampDigest(TimeStampResponse timestamp)
        {
            if (timestamp == null)
            {
                return false;
            }
            SignerInfo signer = GetFirstSignerInfo();
            if (signer == null)
            {
                throw new EngineException(803, "No signature.");
            }
            byte[] signature = signer.Signature;
            string hashName = timestamp.GetPolicyId();
            byte[] imprint = timestamp.GetMessageImprint();
            byte[] digest = PdfHelper.ComputeHashByName(hashName, signature);
            return StringHelper.BytesMatch(imprint, digest);
        }
        /// <summary>
        /// Sends the first signer's signature value through the transport and stores the returned
        /// token as an unsigned timestamp attribute. It does nothing when there is no signer.
        /// EncodeSignedData has to be called afterwards to get bytes that include the token.
        /// </summary>
        public void AddSignatureTimestamp(RequestTransport transport)
        {
            SignerInfo signer = GetFirstSignerInfo();
            if (signer == null)
            {
                return;
            }
            byte[] signature = signer.Signature;
            transport.WriteBody(signature, false);
            byte[] token = transport.GetTimestampToken();
            if (signer.UnsignedAttributes == null)
            {
                signer.UnsignedAttributes = new ExtensionSet();
            }
            signer.UnsignedAttributes.Add("1.2.840.113549.1.9.16.2.14", token);
        }
        /// <summary>
        /// Appends every value of the first signer's timestamp attribute, not just the first.
        /// </summary>
        public void CopySignatureTimestamps(IList<byte[]> timestamps)
        {
            SignerInfo signer = GetFirstSignerInfo();
            if (signer == null)
            {
                return;
            }
            Extension attribute = signer.FindUnsignedAttribute("1.2.840.113549.1.9.16.2.14");
            if (attribute != null)
            {
                int count = attribute.Values.Count;
                for (int i = 0; i < count; i++)
                {
                    byte[] token = attribute.Values[i];
                    timestamps.Add(token);
                }
            }
        }
        /// <summary>
        /// Encodes the current contentInfo, so edits to unsigned attributes made after signing or
        /// loading are included. The encoded field is not updated by this call.
        /// </summary>
        public byte[] EncodeSignedData()
        {
            AsnBuilder builder = new AsnBuilder();
            contentInfo.WriteContentInfo(builder);
            return builder.ToBytes();
        }
        private void LogError(int code, string message)
        {
            // Fails with a NullReferenceException if no sink was set through SetEventSink.
            logger.LogEntry(code, message);
        }
    }
}
