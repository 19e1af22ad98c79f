/*
 * Wraps a platform X.509 certificate store for a signing layer: it looks certificates up, exports
 * their keys and public keys as PEM or key objects, builds issuer chains, imports or creates
 * certificates, and issues a certificate from a PEM request. WriteSection must run first. It
 * records the store name, location and password, and opens the read-only store that most lookups
 * enumerate, and Compact or disposal closes it. Methods that write or export open their own
 * short-lived store with the same name and location. FindCertificate records the matched
 * certificate's details, subject text and key bytes, which FormatBytes and GetBytes later reuse.
 */
namespace PdfSigning
{
  using System.Security.Cryptography;
  using System.Security.Cryptography.X509Certificates;
  using App.Core;

    /// <summary>
    /// Holds one open read-only store plus the state left by the last FindCertificate call, so an
    /// instance is meant to serve one store selection at a time.
    /// </summary>
    internal class WindowsCertificateStore : SecurityProviderBase, IPdfDocument, System.IDisposable
        {
            /// <summary>
            /// Details of the certificate matched by the most recent FindCertificate call. It is
            /// empty when nothing matched and null until that method has run. FormatBytes reads its
            /// subject and display name.
            /// </summary>
            private CertificateInfo certificateInfo;
            /// <summary>
            /// The read-only store that WriteSection opens. It stays null until then and after
            /// Compact, so every method that enumerates it needs WriteSection first.
            /// </summary>
            private System.Security.Cryptography.X509Certificates.X509Store store;
            /// <summary>
            /// Subject text used for later matching. FindCertificate sets it from its argument, or
            /// from the found certificate's reversed subject when the argument is empty. GetBytes
            /// treats "*" as "match any certificate".
            /// </summary>
            private string subjectName = "";
            /// <summary>
            /// Password that WriteSection stores. AddSignature and AddNode pass it into key
            /// creation and use it to load the result; an empty value loads with a null password.
            /// </summary>
            private string password = "";

            /// <summary>
            /// Name and location from WriteSection. Together they let the write and export methods
            /// open their own store instances beside the read-only one.
            /// </summary>
            private string storeName = "";
            private System.Security.Cryptography.X509Certificates.StoreLocation storeLocation = System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser;

            /// <summary>
            /// The value FindCertificate derives from its data argument. FormatBytes passes it to
            /// GetText and GetDatum as the public key bytes to match against.
            /// </summary>
            private byte[] certificateData = EmptyBytes;

            /// <summary>
            /// The base class receives a fresh object. Nothing in this class reads it back.
            /// </summary>
            protected internal WindowsCertificateStore() : base(new object())
            {
            }

            /// <summary>
            /// Closes the store only on explicit disposal, then lets the base class finish its own
            /// cleanup.
            /// </summary>
            public override void DisposeCore(bool disposing)
            {
                if (disposing)
                {
                    Compact();
                }
                base.DisposeCore(disposing);
            }

            /// <summary>
            /// Selects and opens the store. A location of 0 means the current user and any other
            /// value means the local machine. The name bytes are turned into text by
            /// StringUtil.Latin1Text. Calling this a second time replaces the store field without
            /// closing the earlier instance.
            /// </summary>
            public virtual void WriteSection(int location, byte[] name, string storePassword)
            {
                password = storePassword;
                storeLocation = location == 0 ? System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser : System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
                storeName = StringUtil.Latin1Text(name);
                store = new System.Security.Cryptography.X509Certificates.X509Store(storeName, storeLocation);
                // Opened read-only. RemoveNode and AddToStore open separate read-write instances
                // for changes, so this handle never needs write access.
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
            }

            /// <summary>
            /// Closes the store and clears the field, so a second call, or disposal after an
            /// explicit call, does nothing.
            /// </summary>
            public virtual void Compact()
            {
                if (store != null)
                {
                    store.Close();
                    store = null;
                }
            }

            /// <summary>
            /// Looks up by thumbprint alone. The empty issuer, serial and subject keep the other
            /// branches of FindCertificate inactive while a thumbprint is present.
            /// </summary>
            public virtual CertificateInfo GetNode(string thumbprint)
            {
                return FindCertificate("", "", "", null, thumbprint);
            }

            /// <summary>
            /// Looks up by subject, or by matching certificate bytes when the subject does not
            /// match.
            /// </summary>
            public virtual CertificateInfo GetNodeWithData(string subject, byte[] data)
            {
                return FindCertificate("", "", subject, data, null);
            }

            /// <summary>
            /// Looks up by issuer string and serial number. Both must be non-empty for that branch
            /// to apply.
            /// </summary>
            public virtual CertificateInfo GetNamed(string issuer, string serialNumber)
            {
                return FindCertificate(issuer, serialNumber, "", null, null);
            }

            /// <summary>
            /// Enumerates the open store and chooses a certificate by one criterion in this order
            /// of precedence: thumbprint, then issuer plus serial, then subject, then certificate
            /// bytes. It then copies the match's fields into a new CertificateInfo, which it both
            /// returns and keeps for later calls. When nothing matches it returns an empty
            /// CertificateInfo rather than null, so callers must inspect its fields.
            /// </summary>
            public virtual CertificateInfo FindCertificate(string issuer, string serialNumber, string subject, byte[] data, string thumbprint)
            {
	            System.Security.Cryptography.X509Certificates.X509Certificate2
		            found = null;
		            subjectName = subject;
		            // Recorded before any match is attempted, so the value persists even when the
		            // search finds nothing.
		            certificateData = StringUtil._ecb(data);
		            string hashAlgorithm = null;
		            // The hash algorithm is inferred from the hex length. For example, 40
		            // characters selects SHA1 and 64 selects SHA256, while a 50-character
		            // thumbprint throws before the store is read. Lower-casing makes the
		            // comparison case-insensitive against the lower-cased hex used below.
		            if (thumbprint != null && thumbprint.Length > 0)
		            {
			            thumbprint = thumbprint.ToLower();
			            if (thumbprint.Length == 32)
			            {
				            hashAlgorithm = "MD5";
			            }
			            else if (thumbprint.Length == 40)
			            {
				            hashAlgorithm = "SHA1";
			            }
			            else if (thumbprint.Length == 64)
			            {
				            hashAlgorithm = "SHA256";
			            }
			            else
			            {
				            throw new PdfException(272, "Unsupported thumbprint hash algorithm.");
			            }
		            }
		            // The loop never breaks, so for exact criteria the last matching certificate
		            // in store order wins. The containment match applies only while nothing has
		            // been found yet.
		            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
			            candidate in store.Certificates)
		            {
			            if (thumbprint != null && thumbprint.Length > 0)
			            {
				            // For SHA1 the platform's own Thumbprint property is compared first.
				            // If that differs, the hash is recomputed over the raw certificate
				            // bytes, which is also the only path for MD5 and SHA256.
				            if (hashAlgorithm.Equals("SHA1") && candidate.Thumbprint.ToLower().Equals(thumbprint))
				            {
					            found = candidate;
				            }
				            else if (CertificateBuilder.ComputeHexHash(hashAlgorithm, candidate.RawData).Equals(thumbprint))
				            {
					            found = candidate;
				            }
			            }
			            else if (issuer.Length > 0 && serialNumber.Length > 0)
			            {
				            if (issuer.Equals(candidate.Issuer) && serialNumber.Equals(candidate.SerialNumber))
				            {
					            found = candidate;
				            }
			            }
			            else if (subject.Length > 0 && subject.Equals(candidate.Subject))
			            {
				            found = candidate;
			            }
			            else if (found == null && subject.Length > 0 && CertificateBuilder.DnContains(subject, candidate.Subject))
			            {
				            found = candidate;
			            }
			            else if (StringUtil.BytesMatch(CertificateBuilder.StripPrivateKeyWrapper(data), candidate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)))
			            {
				            found = candidate;
			            }
		            }
		            // A fresh object is made on every call, so details from an earlier match never
		            // leak into a failed lookup.
		            certificateInfo = new CertificateInfo();
		            if (found == null)
		            {
			            return certificateInfo;
		            }
		            certificateInfo.SetRawData(StringUtil._ecb(found.RawData));
		            certificateInfo.SetEffectiveDate(GetValidFrom(found));
		            certificateInfo.SetExpirationDate(GetValidTo(found));
		            certificateInfo.SetExtensions(GetExtensions(found));
		            // Issuer and subject are stored in reversed component order; see
		            // ReverseDistinguishedName.
		            certificateInfo.SetIssuer(ReverseDistinguishedName(found.Issuer));
		            certificateInfo.SetIssuerAsn(CertificateBuilder.EncodeBytes(found.IssuerName.RawData, true));
		            certificateInfo.SetCertificateName(GetDisplayName(found));
		            certificateInfo.SetPublicKeyAlgorithm(GetKeyAlgorithmName(found));
		            certificateInfo.SetPublicKeyLength(GetPublicKeyLength(found));
		            certificateInfo.SetSerialNumber(found.SerialNumber);
		            certificateInfo.SetSignatureAlgorithm(GetSignatureAlgorithm(found));
		            certificateInfo.SetSubject(ReverseDistinguishedName(found.Subject));
		            certificateInfo.SetSubjectAsn(CertificateBuilder.EncodeBytes(found.SubjectName.RawData, true));
		            // All three thumbprints are computed from the raw bytes, whichever algorithm
		            // was used to search.
		            certificateInfo.SetThumbprintMD5(CertificateBuilder.ComputeHexHash("MD5", found.RawData));
		            certificateInfo._fb(CertificateBuilder.ComputeHexHash("SHA1", found.RawData));
		            certificateInfo.SetThumbprintSHA256(CertificateBuilder.ComputeHexHash("SHA256", found.RawData));
		            certificateInfo.SetVersion(GetVersionString(found));
		            certificateInfo.SetFriendlyName(found.FriendlyName);
		            // With no subject argument, the subject later used by GetBytes and FormatBytes
		            // falls back to the found certificate's reversed subject.
		            if (string.IsNullOrEmpty(subjectName))
		            {
			            subjectName = certificateInfo.GetSubject();
		            }
		            return certificateInfo;
            }

            /// <summary>
            /// Reverses the order of distinguished-name components. For example, "CN=A, O=B, C=US"
            /// becomes "C=US, O=B, CN=A". Each component is prepended to the text built so far, and
            /// stray trailing commas are trimmed from each piece.
            /// </summary>
            private string ReverseDistinguishedName(string name)
            {
	            // Splits only on the literal comma-space sequence and drops empty pieces. An empty
	            // name therefore returns an empty string.
	            string[] array = name.Split(new[]
	            {
		            ", "
	            }, System.StringSplitOptions.RemoveEmptyEntries);
	            name = "";
	            string[] array2 = array;
	            foreach (string text in array2)
	            {
		            name = ((name.Length > 0) ? (text.Trim(',') + ", ") : text.Trim(',')) + name;
	            }
	            return name;
            }

            /// <summary>
            /// Deletes every certificate whose friendly name or subject exactly equals name. It
            /// works in a separately opened read-write store because the field store is read-only.
            /// </summary>
            public virtual void RemoveNode(string name)
            {
                System.Security.Cryptography.X509Certificates.X509Store
                    writableStore = new System.Security.Cryptography.X509Certificates.X509Store(storeName, storeLocation);
                writableStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                // Removal happens while iterating the collection snapshot taken from Certificates,
                // not the live store contents.
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
                    candidate in writableStore.Certificates)
                {
                    if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                    {
                        writableStore.Remove(candidate);
                    }
                }
                writableStore.Close();
            }

            /// <summary>
            /// NotBefore is the platform's local-time value, so the formatted text carries no time
            /// zone.
            /// </summary>
            protected internal string GetValidFrom(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                return Asn1Time.FormatDate(certificate.NotBefore, "dd-MMM-yyyy HH:mm:ss");
            }

            /// <summary>
            /// Uses the same format and local-time basis as GetValidFrom, so the two dates can be
            /// compared as text pairs.
            /// </summary>
            protected internal string GetValidTo(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                return Asn1Time.FormatDate(certificate.NotAfter, "dd-MMM-yyyy HH:mm:ss");
            }

            /// <summary>
            /// Copies each platform extension into the application's own X509Extension type,
            /// keeping its OID, raw DER value and critical flag in store order.
            /// </summary>
            protected internal ObjectList GetExtensions(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                ObjectList extensions = new ObjectList();
                foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in certificate.Extensions)
                {
                    extensions.Add(new X509Extension(extension.Oid.Value, extension.RawData, extension.Critical));
                }
                return extensions;
            }

            /// <summary>
            /// Prefers the friendly name and uses the subject when the friendly name is empty.
            /// </summary>
            protected internal string GetDisplayName(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                if (certificate.FriendlyName.Length <= 0)
                {
                    return certificate.Subject;
                }
                return certificate.FriendlyName;
            }

            /// <summary>
            /// Tries RSA first, then DSA. Both extension methods return null when the certificate
            /// has no private key of that type, so any other key type, or a missing private key,
            /// gives null.
            /// </summary>
            private static System.Security.Cryptography.AsymmetricAlgorithm GetPrivateKey(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                if (System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(certificate) != null)
                {
                    return System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(certificate);
                }
                if (System.Security.Cryptography.X509Certificates.DSACertificateExtensions.GetDSAPrivateKey(certificate) != null)
                {
                    return System.Security.Cryptography.X509Certificates.DSACertificateExtensions.GetDSAPrivateKey(certificate);
                }
                return null;
            }

            /// <summary>
            /// Attaches a private key to a copy of the certificate. Key types other than RSA or DSA
            /// give null.
            /// </summary>
            private static System.Security.Cryptography.X509Certificates.X509Certificate2 CopyWithPrivateKey(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.AsymmetricAlgorithm key)
            {
                if (key is RSA)
                {
                    return System.Security.Cryptography.X509Certificates.RSACertificateExtensions.CopyWithPrivateKey(certificate, (RSA)key);
                }
                if (key is DSA)
                {
                    return System.Security.Cryptography.X509Certificates.DSACertificateExtensions.CopyWithPrivateKey(certificate, (System.Security.Cryptography.DSA)key);
                }
                return null;
            }

            /// <summary>
            /// The public-key counterpart of GetPrivateKey, with the same RSA-then-DSA order and
            /// null for any other key type.
            /// </summary>
            private static System.Security.Cryptography.AsymmetricAlgorithm GetPublicKeyAlgorithm(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                if (System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPublicKey(certificate) != null)
                {
                    return System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPublicKey(certificate);
                }
                if (System.Security.Cryptography.X509Certificates.DSACertificateExtensions.GetDSAPublicKey(certificate) != null)
                {
                    return System.Security.Cryptography.X509Certificates.DSACertificateExtensions.GetDSAPublicKey(certificate);
                }
                return null;
            }

            /// <summary>
            /// Exports the private key of the last certificate whose friendly name or subject
            /// equals name, as PEM text labelled PRIVATE KEY. It returns an empty string when
            /// nothing matches or the key is neither RSA nor DSA. ExportParameters(true) needs an
            /// exportable private key, so a non-exportable key throws.
            /// </summary>
            public string GetName(string name)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    found = null;
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
                    candidate in store.Certificates)
                {
                    if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                    {
                        found = candidate;
                    }
                }
                if (found != null)
                {
                    System.Security.Cryptography.AsymmetricAlgorithm
                        key = GetPrivateKey(found);
                    if (key is RSA)
                    {
                        System.Security.Cryptography.RSAParameters
                            rsaParameters = ((RSA)key).ExportParameters(true);
                        // Each RSA component passes through BigNumber with a sign argument of 1,
                        // and its unsigned bytes become the matching field of the inner key
                        // structure. The version is 0 and the optional other-primes field is left
                        // out.
                        PrivateKeyInfoBuilder privateKey = new PrivateKeyInfoBuilder();
                        privateKey.version.Value = 0;
                        privateKey.modulus.Content = new BigNumber(1, rsaParameters.Modulus).ToByteArrayUnsigned();
                        privateKey.publicExponent.Content = new BigNumber(1, rsaParameters.Exponent).ToByteArrayUnsigned();
                        privateKey.privateExponent.Content = new BigNumber(1, rsaParameters.D).ToByteArrayUnsigned();
                        privateKey.prime1.Content = new BigNumber(1, rsaParameters.P).ToByteArrayUnsigned();
                        privateKey.prime2.Content = new BigNumber(1, rsaParameters.Q).ToByteArrayUnsigned();
                        privateKey.exponent1.Content = new BigNumber(1, rsaParameters.DP).ToByteArrayUnsigned();
                        privateKey.exponent2.Content = new BigNumber(1, rsaParameters.DQ).ToByteArrayUnsigned();
                        privateKey.coefficient.Content = new BigNumber(1, rsaParameters.InverseQ).ToByteArrayUnsigned();
                        privateKey.otherPrimeInfos.IsEncoded = false;
                        SignatureBlock block = new SignatureBlock();
                        block.Algorithm.Value = 0;
                        // The wrapping algorithm identifier is the OID that GetKeyAlgorithmName
                        // reports as RSA. The encoded RSA key structure becomes the wrapper's
                        // octet content.
                        block.Body.algorithmId.ObjectId = "1.2.840.113549.1.1.1";
                        block.Footer.Content = privateKey.GetEncodedBytes();
                        block.OptionalTag.IsEncoded = false;
                        byte[] encoded = block.GetEncodedBytes();
                        return StringUtil.ToLatin1Text(StringUtil.ToPem(encoded, "PRIVATE KEY"));
                    }
                    if (key is DSA)
                    {
                        System.Security.Cryptography.DSAParameters
                            dsaParameters = ((DSA) key).ExportParameters(true);
                        // For DSA, the domain parameters p, q and g go into the algorithm
                        // identifier's parameters. Only the private value x is encoded as the key
                        // content, under the OID that GetKeyAlgorithmName reports as DSA.
                        DerReaderHelper domainParameters = new DerReaderHelper();
                        domainParameters.DomainPrime.Content = new BigNumber(1, dsaParameters.P).ToByteArrayUnsigned();
                        domainParameters.DomainSubPrime.Content = new BigNumber(1, dsaParameters.Q).ToByteArrayUnsigned();
                        domainParameters.DomainGenerator.Content = new BigNumber(1, dsaParameters.G).ToByteArrayUnsigned();
                        DsaPrivateKeyAsn privateValue = new DsaPrivateKeyAsn();
                        privateValue.Content = new BigNumber(1, dsaParameters.X).ToByteArrayUnsigned();
                        SignatureBlock block2 = new SignatureBlock();
                        block2.Algorithm.Value = 0;
                        block2.Body.algorithmId.ObjectId = "1.2.840.10040.4.1";
                        block2.Body.parameters.SetEncoded(true);
                        block2.Body.parameters = domainParameters;
                        block2.Footer.Content = privateValue.GetEncodedBytes();
                        block2.OptionalTag.IsEncoded = false;
                        byte[] encoded = block2.GetEncodedBytes();
                        return StringUtil.ToLatin1Text(StringUtil.ToPem(encoded, "PRIVATE KEY"));
                    }
                }
                return "";
            }

            /// <summary>
            /// Reports whether the last certificate matching name by friendly name or subject
            /// carries a private key. It returns false when nothing matches.
            /// </summary>
            public bool Exists(string name)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    found = null;
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
                    candidate in store.Certificates)
                {
                    if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                    {
                        found = candidate;
                    }
                }
                if (found != null)
                {
                    return found.HasPrivateKey;
                }
                return false;
            }

            /// <summary>
            /// Returns the CSP key container name of the certificate's private key. The cast assumes
            /// a CSP-backed key, so a key of another kind, or no private key, throws instead of
            /// returning an empty string.
            /// </summary>
            public string GetValue(string name)
            {
                // Uses the same last-match-wins search by friendly name or subject as the other
                // name-based lookups.
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    found = null;
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
                    candidate in store.Certificates)
                {
                    if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                    {
                        found = candidate;
                    }
                }
                if (found != null)
                {
                    return ((ICspAsymmetricAlgorithm) found.PrivateKey).CspKeyContainerInfo.KeyContainerName;
                }
                return "";
            }

            /// <summary>
            /// Exports the public key of a matching certificate as PEM labelled PUBLIC KEY, or
            /// returns an empty string. A candidate matches by exact subject, by partial subject
            /// while nothing has been found, or by its encoded public key bytes equal to publicKey.
            /// </summary>
            public string GetText(string subject, byte[] publicKey)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    found = null;
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
                    candidate in store.Certificates)
                {
                    if (subject.Equals(candidate.Subject))
                    {
                        found = candidate;
                    }
                    else if (found == null && CertificateBuilder.DnContains(subject, candidate.Subject))
                    {
                        found = candidate;
                    }
                    else if (StringUtil.BytesMatch(publicKey, candidate.PublicKey.EncodedKeyValue.RawData))
                    {
                        found = candidate;
                    }
                }
                if (found != null)
                {
                    // GetPublicKey returns the encoded key without the BIT STRING prefix, so a
                    // zero unused-bits byte is placed in front. For example, 270 key bytes become
                    // a 271-byte bit string content.
                    if (found.PublicKey.Oid.Value.Equals("1.2.840.113549.1.1.1"))
                    {
                        byte[] array = found.GetPublicKey();
                        byte[] array2 = new byte[array.Length + 1];
                        System.Array.Copy(array, 0, array2, 1, array.Length);
                        SubjectPublicKeyInfo keyInfo = new SubjectPublicKeyInfo();
                        keyInfo.algorithmIdentifier.algorithmId.ObjectId = "1.2.840.113549.1.1.1";
                        keyInfo.publicKeyBits.Content = array2;
                        byte[] array3 = keyInfo.GetEncodedBytes();
                        return StringUtil.ToLatin1Text(StringUtil.ToPem(array3, "PUBLIC KEY"));
                    }
                    if (found.PublicKey.Oid.Value.Equals("1.2.840.10040.4.1"))
                    {
                        // The DSA domain parameters come from the certificate's encoded
                        // parameters. They are decoded as tag 48, the DER SEQUENCE tag, and
                        // carried into the algorithm identifier unchanged.
                        Asn1Element2 parameters = new Asn1Element2();
                        parameters.SetTag(48);
                        parameters.DecodeComplete(found.PublicKey.EncodedParameters.RawData);
                        byte[] array4 = found.GetPublicKey();
                        byte[] array5 = new byte[array4.Length + 1];
                        System.Array.Copy(array4, 0, array5, 1, array4.Length);
                        SubjectPublicKeyInfo keyInfo2 = new SubjectPublicKeyInfo();
                        keyInfo2.algorithmIdentifier.algorithmId.ObjectId = "1.2.840.10040.4.1";
                        keyInfo2.algorithmIdentifier.parameters.IsEncoded = true;
                        keyInfo2.algorithmIdentifier.parameters.ExpectedTag = 48;
                        keyInfo2.algorithmIdentifier.parameters = parameters;
                        keyInfo2.publicKeyBits.Content = array5;
                        byte[] array6 = keyInfo2.GetEncodedBytes();
                        return StringUtil.ToLatin1Text(StringUtil.ToPem(array6, "PUBLIC KEY"));
                    }
                }
                return "";
            }

            /// <summary>
            /// Maps the certificate's key algorithm OID to this library's algorithm names. Any
            /// other algorithm gives an empty string.
            /// </summary>
            protected internal string GetKeyAlgorithmName(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
	            string keyAlgorithm = certificate.GetKeyAlgorithm();
	            if (keyAlgorithm.Equals("1.2.840.113549.1.1.1"))
	            {
		            return "RSA_RSA";
	            }
	            if (keyAlgorithm.Equals("1.2.840.10040.4.1"))
	            {
		            return "X957_DSA";
	            }
	            return "";
            }

            /// <summary>
            /// Any parse failure is treated as a key length of 0. A result of 0 therefore cannot
            /// tell "none" apart from "unreadable".
            /// </summary>
            protected internal int GetPublicKeyLength(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
	            try
	            {
		            CertificateParser parser = new CertificateParser(certificate.RawData);
		            return parser._t9E.GetKeySize();
	            }
	            catch (System.Exception)
	            {
	            }
	            return 0;
            }

            /// <summary>
            /// Delegates the mapping from signature-algorithm OID to name to CertificateBuilder.
            /// </summary>
            protected internal string GetSignatureAlgorithm(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                return CertificateBuilder.GetSignatureAlgorithmName(certificate.SignatureAlgorithm.Value);
            }

            /// <summary>
            /// Maps the platform's version number 1, 2 or 3 to "V1", "V2" or "V3". Any other value
            /// gives an empty string.
            /// </summary>
            protected internal string GetVersionString(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                switch (certificate.Version)
                {
                    case 1:
                        return "V1";
                    case 2:
                        return "V2";
                    case 3:
                        return "V3";
                    default:
                        return "";
                }
            }

            /// <summary>
            /// Reports every certificate in the open store to manager as PEM. Each report includes
            /// the subject and issuer identifiers, the signature algorithm name taken from a parsed
            /// Certificate2, and whether a private key is present.
            /// </summary>
            public virtual void AddContext(CertificateManager manager)
            {
                for (int i = 0; i < store.Certificates.Count; i++)
                {
                    byte[] array = StringUtil.ToPem(store.Certificates[i].RawData, "CERTIFICATE");
                    Certificate2 certificate = new Certificate2(array);
                    manager.ReportCertList(array, certificate.GetSubjectIdentifier(), certificate.GetIssuerIdentifier(), certificate.GetSignatureAlgorithmName(), store.Certificates[i].HasPrivateKey);
                }
            }

            /// <summary>
            /// Builds a library private-key object from the last certificate matching name. RSA
            /// uses all CRT components and DSA uses x with p, q and g. It returns null when nothing
            /// matches or the key type is unsupported.
            /// </summary>
            public AsymmetricKey GetLeaf(string name)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    found = null;
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
                    candidate in store.Certificates)
                {
                    if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                    {
                        found = candidate;
                    }
                }
                if (found != null)
                {
                    System.Security.Cryptography.AsymmetricAlgorithm
                        key = GetPrivateKey(found);
                    if (key is RSA)
                    {
                        System.Security.Cryptography.RSAParameters
                            parameters = ((RSA)key).ExportParameters(true);
                        BigNumber modulus = new BigNumber(1, parameters.Modulus);
                        BigNumber exponent = new BigNumber(1, parameters.Exponent);
                        BigNumber privateExponent = new BigNumber(1, parameters.D);
                        BigNumber p = new BigNumber(1, parameters.P);
                        BigNumber q = new BigNumber(1, parameters.Q);
                        BigNumber dp = new BigNumber(1, parameters.DP);
                        BigNumber dq = new BigNumber(1, parameters.DQ);
                        BigNumber inverseQ = new BigNumber(1, parameters.InverseQ);
                        KeyParameters keyParameters = new RsaPrivateCrtKeySpec(modulus, exponent, privateExponent, p, q, dp, dq, inverseQ);
                        return AsymmetricKeyFactory.GetInstance("RSA").CreateKey(keyParameters);
                    }
                    if (key is DSA)
                    {
                        System.Security.Cryptography.DSAParameters
                            dsaParameters = ((DSA) key).ExportParameters(true);
                        BigNumber x = new BigNumber(1, dsaParameters.X);
                        BigNumber dsaP = new BigNumber(1, dsaParameters.P);
                        BigNumber dsaQ = new BigNumber(1, dsaParameters.Q);
                        BigNumber g = new BigNumber(1, dsaParameters.G);
                        KeyParameters keyParameters2 = new DsaPrivateKeySpec(x, dsaP, dsaQ, g);
                        return AsymmetricKeyFactory.GetInstance("DSA").CreateKey(keyParameters2);
                    }
                }
                return null;
            }

            /// <summary>
            /// Builds a library public-key object using the same matching rules as GetText. RSA
            /// uses modulus and exponent, and DSA uses y with p, q and g. It returns null when
            /// nothing matches.
            /// </summary>
            public IPublicKeyInfo GetDatum(string subject, byte[] publicKey)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    found = null;
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
                    candidate in store.Certificates)
                {
                    if (subject.Equals(candidate.Subject))
                    {
                        found = candidate;
                    }
                    else if (found == null && CertificateBuilder.DnContains(subject, candidate.Subject))
                    {
                        found = candidate;
                    }
                    else if (StringUtil.BytesMatch(publicKey, candidate.PublicKey.EncodedKeyValue.RawData))
                    {
                        found = candidate;
                    }
                }
                if (found != null)
                {
                    System.Security.Cryptography.AsymmetricAlgorithm
                        key = GetPublicKeyAlgorithm(found);
                    if (key is RSA)
                    {
                        System.Security.Cryptography.RSAParameters
                            rsaParameters = ((RSA)key).ExportParameters(false);
                        BigNumber modulus = new BigNumber(1, rsaParameters.Modulus);
                        BigNumber exponent = new BigNumber(1, rsaParameters.Exponent);
                        KeyParameters keyParameters = new RsaKeyParameters(modulus, exponent);
                        return AsymmetricKeyFactory.GetInstance("RSA").CreatePublicKey(keyParameters);
                    }
                    if (key is DSA)
                    {
                        System.Security.Cryptography.DSAParameters dsaParameters = ((DSA) key).ExportParameters(false);
                        BigNumber y = new BigNumber(1, dsaParameters.Y);
                        BigNumber p = new BigNumber(1, dsaParameters.P);
                        BigNumber q = new BigNumber(1, dsaParameters.Q);
                        BigNumber g = new BigNumber(1, dsaParameters.G);
                        KeyParameters keyParameters2 = new DsaPublicKeySpec(y, p, q, g);
                        return AsymmetricKeyFactory.GetInstance("DSA").CreatePublicKey(keyParameters2);
                    }
                }
                return null;
            }

            /// <summary>
            /// Always IntPtr.Zero. No native handle is exposed by this store.
            /// </summary>
            public System.IntPtr GetHandle()
            {
                return System.IntPtr.Zero;
            }

            /// <summary>
            /// Always throws. A native handle cannot be assigned to this store.
            /// </summary>
            public void SetHandle(System.IntPtr handle)
            {
                throw new PdfException(ErrorPlatformUnavailable, "Functionality not available");
            }

            /// <summary>
            /// Returns -1 rather than counting the store.
            /// </summary>
            public int GetCount()
            {
                return -1;
            }

            /// <summary>
            /// Returns the last certificate matching name, followed by its issuers as
            /// AddIssuerChain finds them, leaf first. It returns an empty array when nothing
            /// matches.
            /// </summary>
            public Certificate2[] GetElements(string name)
            {
                ObjectList chain = new ObjectList();
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    found = null;
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
                    candidate in store.Certificates)
                {
                    if (name.Equals(candidate.FriendlyName) || name.Equals(candidate.Subject))
                    {
                        found = candidate;
                    }
                }
                if (found != null)
                {
                    byte[] encoded = StringUtil.ToPem(found.RawData, "CERTIFICATE");
                    chain.Add(new Certificate2(encoded));
                    AddIssuerChain(found, chain);
                }
                return (Certificate2[]) chain.ToArray(typeof(Certificate2));
            }

            /// <summary>
            /// Appends the verified issuer of certificate to chain, then recurses on that issuer.
            /// The recursion ends at a self-issued certificate, where subject equals issuer, or
            /// when no store holds a candidate whose signature checks out. Current-user stores are
            /// searched before local-machine stores, and the first verified candidate wins.
            /// </summary>
            private void AddIssuerChain(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, ObjectList chain)
            {
	            string subject = certificate.Subject;
	            string issuer = certificate.Issuer;
	            // Subject and issuer are compared as plain strings, so a root reached at any depth
	            // stops the recursion here.
	            if (subject.Equals(issuer))
	            {
		            return;
	            }
	            CertificateManager manager = new CertificateManager(null, new object());
	            string[] array;
	            // On Windows the store names come from CertificateManager, split on NewLine.
	            // Elsewhere a fixed list of common current-user store names is searched.
	            if (IsWindows())
	            {
		            array = StringUtil.Split(AsyncResultHelper.WaitResult<string>(manager.EnumerateStoresAsync()), NewLine, true, false);
	            }
	            else
	            {
		            array = new string[]
		            {
			            "My",
			            "AddressBook",
			            "AuthRoot",
			            "CertificateAuthority",
			            "TrustedPeople",
			            "TrustedPublisher",
			            "Root",
			            "Intermediate"
		            };
	            }
	            for (int i = 0; i < array.Length; i++)
	            {
		            System.Security.Cryptography.X509Certificates.X509Store
			            userStore = new System.Security.Cryptography.X509Certificates.X509Store(array[i], System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
		            userStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
		            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
			            candidate in userStore.Certificates)
		            {
			            // A matching subject alone is not enough. The candidate is accepted only
			            // if its certificate verifies the child's signature, so several
			            // certificates with the same subject are tried in turn.
			            if (issuer.Equals(candidate.Subject))
			            {
				            byte[] encoded = StringUtil.ToPem(candidate.RawData, "CERTIFICATE");
				            // The store is closed before verification, but the enumerated
				            // collection remains usable, so a failed check continues with the next
				            // candidate.
				            userStore.Close();
				            if (CertificateBuilder.VerifyPemCertificateSignature(certificate.RawData, encoded))
				            {
					            chain.Add(new Certificate2(encoded));
					            AddIssuerChain(candidate, chain);
					            return;
				            }
			            }
		            }
		            userStore.Close();
	            }
	            string[] array2;
	            // Local-machine stores are searched only after every current-user store fails.
	            // Outside Windows only the Root store is checked.
	            if (IsWindows())
	            {
		            array2 = StringUtil.Split(AsyncResultHelper.WaitResult<string>(manager.EnumerateMachineStoresAsync()), NewLine, true, false);
	            }
	            else
	            {
		            array2 = new[]
		            {
			            "Root"
		            };
	            }
	            for (int i = 0; i < array2.Length; i++)
	            {
		            System.Security.Cryptography.X509Certificates.X509Store
			            machineStore = new System.Security.Cryptography.X509Certificates.X509Store(array2[i], System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
		            machineStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
		            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
			            candidate in machineStore.Certificates)
		            {
			            if (issuer.Equals(candidate.Subject))
			            {
				            byte[] encoded = StringUtil.ToPem(candidate.RawData, "CERTIFICATE");
				            machineStore.Close();
				            if (CertificateBuilder.VerifyPemCertificateSignature(certificate.RawData, encoded))
				            {
					            chain.Add(new Certificate2(encoded));
					            AddIssuerChain(candidate, chain);
					            return;
				            }
			            }
		            }
		            machineStore.Close();
	            }
            }

            /// <summary>
            /// Creates a certificate with a new key through CertificateBuilder.CreateKeyBytes,
            /// using the WriteSection password, and adds it to the selected store. unusedName is
            /// not passed on.
            /// </summary>
            public void AddSignature(string subject, int number, int first, int second, Certificate2 issuerCertificate, CertificateInfo issuerInfo, ObjectList extensions, string unusedName, int flags,
                string value1, string value2, string value3, string value4)
            {
                byte[] encoded = CertificateBuilder.CreateKeyBytes(subject, number, password, first, second, issuerCertificate, issuerInfo, extensions, flags, value1, value2, value3, value4);
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    x509Certificate;
                // The key is marked exportable so GetName, GetLeaf and GetBytes can read it later,
                // and persisted so it survives this object. It goes into the user or machine key
                // set to match the store location.
                if (password.Length > 0)
                {
                    x509Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(encoded, password,
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable |
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet |
                        (store.Location ==
                         System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser
                            ? System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet
                            : System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet));
                }
                else
                {
                    x509Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(encoded, (string)null,
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable |
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet |
                        (store.Location ==
                         System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser
                            ? System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet
                            : System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet));
                }
                AddToStore(x509Certificate);
            }

            /// <summary>
            /// Exports the first certificate whose subject contains subjectName, or any certificate
            /// when subjectName is "*". The export is PKCS#12 protected by exportPassword, with an
            /// empty password passed as null. It returns EmptyBytes when nothing matches.
            /// </summary>
            public byte[] GetBytes(string exportPassword)
            {
	            byte[] array = EmptyBytes;
	            System.Security.Cryptography.X509Certificates.X509Store
		            readStore = new System.Security.Cryptography.X509Certificates.X509Store(storeName, storeLocation);
	            readStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
	            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2
		            candidate in readStore.Certificates)
	            {
		            if (subjectName.Equals("*") || CertificateBuilder.DnContains(subjectName, candidate.Subject))
		            {
			            try
			            {
				            array = candidate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12, (exportPassword.Length == 0) ? null : exportPassword);
			            }
			            catch
			            {
				            array = candidate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert, (exportPassword.Length == 0) ? null : exportPassword);
			            }
			            break;
		            }
	            }
	            readStore.Close();
	            return array;
            }

            /// <summary>
            /// Accepts PKCS#12 data either raw or as base64 text. The base64 check runs on the
            /// bytes read as text and decodes them first when it passes. The result loads with the
            /// same exportable, persisted, location-matched key flags as created certificates.
            /// </summary>
            public void ImportPfx(byte[] data, string pfxPassword, string unused)
            {
	            string text = StringUtil.BytesAsText(data);
	            if (CertificateBuilder.IsBase64Input(text))
	            {
		            data = StringUtil.FromBase64(text);
	            }
	            System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(data, pfxPassword.Length == 0 ? null : pfxPassword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet | ((store.Location == System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser) ? System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet : System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet));
	            AddToStore(x509Certificate);
            }

            /// <summary>
            /// Same as AddSignature, but with an empty string in the second of the four trailing
            /// text slots of CreateKeyBytes and one fewer parameter.
            /// </summary>
            public void AddNode(string subject, int number, int first, int second, Certificate2 issuerCertificate, CertificateInfo issuerInfo, ObjectList extensions, string unusedName, int flags,
                string value1, string value2, string value3)
            {
                byte[] encoded = CertificateBuilder.CreateKeyBytes(subject, number, password, first, second, issuerCertificate, issuerInfo, extensions, flags, value1, "", value2, value3);
                System.Security.Cryptography.X509Certificates.X509Certificate2
                    x509Certificate;
                if (password.Length > 0)
                {
                    x509Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(encoded, password,
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable |
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet |
                        (store.Location ==
                         System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser
                            ? System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet
                            : System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet));
                }
                else
                {
                    x509Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(encoded, (string)null,
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable |
                        System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.PersistKeySet |
                        (store.Location ==
                         System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser
                            ? System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet
                            : System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet));
                }
                AddToStore(x509Certificate);
            }

            /// <summary>
            /// Issues a certificate from a PEM request labelled NEW CERTIFICATE REQUEST, signed
            /// with the key of the certificate that the last FindCertificate call found. That call
            /// must come first, because the issuer name, key lookup names and key bytes all come
            /// from its state. It returns PEM text labelled CERTIFICATE, or null when neither a
            /// private nor a public key can be found.
            /// </summary>
            public string FormatBytes(byte[] requestData, int serialNumber, int startDays, int validDays, string hashAlgorithm)
            {
	            byte[] decoded = StringUtil.DecodePem(requestData, "NEW CERTIFICATE REQUEST");
	            global::CertificateRequest request = new global::CertificateRequest();
	            request.DecodeComplete(decoded);
	            Asn1Integer version = new Asn1Integer();
	            // Version value 2 is the zero-based X.509 encoding of version 3. The serial number
	            // is the int's bytes as an unsigned integer.
	            version.Value = 2;
	            EncryptedContentInfo certificate = new EncryptedContentInfo();
	            certificate.signedBundle.VersionTag.Inner = version;
	            certificate.signedBundle.SerialNumber.Content = new BigNumber(1, StringUtil.IntToBytes(serialNumber)).ToByteArrayUnsigned();
	            certificate.signedBundle.SignatureAlgorithm.algorithmId.ObjectId = CertificateBuilder.GetSignatureOidFromName(hashAlgorithm);
	            // The issuer is built from the stored subject, which FindCertificate saved in
	            // reversed component order.
	            certificate.signedBundle.Issuer.NameEntries = CertificateBuilder.ToSshBuffer(certificateInfo.GetSubject());
	            int[] array = new int[1];
	            Asn1Time2 notBefore = certificate.signedBundle.Validity.NotBefore;
	            System.DateTime utcNow = System.DateTime.UtcNow;
	            // Validity starts startDays from now and ends validDays after that start. For
	            // example, startDays 0 and validDays 365 give one year from the moment of signing.
	            // FormatAsn1Time reports through array[0] the tag each time value must carry.
	            notBefore.TimeText = CertificateBuilder.FormatAsn1Time(utcNow.AddDays(startDays), array);
	            certificate.signedBundle.Validity.NotBefore.ExpectedTag = array[0];
	            Asn1Time2 notAfter = certificate.signedBundle.Validity.NotAfter;
	            utcNow = System.DateTime.UtcNow;
	            utcNow = utcNow.AddDays(startDays);
	            notAfter.TimeText = CertificateBuilder.FormatAsn1Time(utcNow.AddDays(validDays), array);
	            certificate.signedBundle.Validity.NotAfter.ExpectedTag = array[0];
	            certificate.signedBundle.Subject = request.RequestInfo.RequestSubject;
	            // The public key algorithm is always set to the RSA OID. The key bits are copied
	            // unchanged from the request.
	            certificate.signedBundle.PublicKeyInfo.algorithmIdentifier.algorithmId.ObjectId = "1.2.840.113549.1.1.1";
	            certificate.signedBundle.PublicKeyInfo.publicKeyBits = request.RequestInfo.SubjectKeyInfo.publicKeyBits;
	            // The outer signature algorithm mirrors the one inside the signed body.
	            certificate.signerAlgorithm.algorithmId.ObjectId = certificate.signedBundle.SignatureAlgorithm.algorithmId.ObjectId;
	            Asn1Sequence attributes = request.RequestInfo.RequestAttributes;
	            // Request attributes become certificate extensions only when there is at least
	            // one. Otherwise the extensions field stays unencoded.
	            if (attributes != null && attributes.ChildCount() > 0)
	            {
		            certificate.signedBundle.Extensions.IsEncoded = true;
		            ExtensionSet extensions = CertificateBuilder.GetCertificateAttributes(attributes);
		            certificate.signedBundle.Extensions.Content = extensions.GetEncodedBytes();
	            }
	            IDocumentNode privateNode = (IDocumentNode)GetLeaf(certificateInfo.GetCertificateName());
	            ISignatureNode publicNode = (ISignatureNode)GetDatum(subjectName, certificateData);
	            if (privateNode == null && publicNode == null)
	            {
		            return null;
	            }
	            System.Security.Cryptography.RSAParameters rsaparameters = default(System.Security.Cryptography.RSAParameters);
	            // RSA parameters are assembled in two layers. First comes the public modulus and
	            // exponent when a public key is found by subject or key bytes. These are
	            // overwritten by the private key's components when the named certificate has a
	            // private key. ToBytes keeps any component it cannot supply as null.
	            if (GetText(subjectName, certificateData).Length > 0)
	            {
		            rsaparameters.Modulus = ToBytes(publicNode.GetRoot());
		            rsaparameters.Exponent = ToBytes(publicNode.GetSignatureNode());
	            }
	            if (Exists(certificateInfo.GetCertificateName()))
	            {
		            rsaparameters.Modulus = ToBytes(privateNode.GetRoot());
		            rsaparameters.D = ToBytes(privateNode.GetNode());
		            if (privateNode is ICipherNodes)
		            {
			            ICipherNodes nodes = (ICipherNodes)privateNode;
			            rsaparameters.Exponent = ToBytes(nodes.GetFirstNode());
			            rsaparameters.P = ToBytes(nodes.GetSecondNode());
			            rsaparameters.Q = ToBytes(nodes.GetThirdNode());
			            rsaparameters.DP = ToBytes(nodes.GetFourthNode());
			            rsaparameters.DQ = ToBytes(nodes.GetFifthNode());
			            rsaparameters.InverseQ = ToBytes(nodes.GetSixthNode());
		            }
	            }
	            CryptoEngine engine = new CryptoEngine();
	            engine.ImportRsaParameters(rsaparameters);
	            // The body is hashed with hashAlgorithm and that hash is signed, so the name must
	            // be one both CryptoEngine calls and GetSignatureOidFromName accept.
	            byte[] array2 = engine.SignHash(CryptoEngine.ComputeHash(hashAlgorithm, certificate.signedBundle.GetEncodedBytes()), hashAlgorithm);
	            // A leading zero byte, the BIT STRING unused-bits count, is added. An empty
	            // signature is stored as is.
	            if (array2 != null && array2.Length != 0)
	            {
		            byte[] array3 = new byte[array2.Length + 1];
		            Clock.ArrayCopy(array2, 0, array3, 1, array2.Length);
		            certificate.publicKey.Content = array3;
	            }
	            else
	            {
		            certificate.publicKey.Content = array2;
	            }
	            return StringUtil.ToLatin1Text(StringUtil.ToPem(certificate.GetEncodedBytes(), "CERTIFICATE"));
            }

            /// <summary>
            /// Binds a PEM certificate to an existing key container and adds the combined
            /// certificate to the store. GetCspProviderType may shorten providerName, so the parsed
            /// name is what reaches CspParameters.
            /// </summary>
            public void WriteHeader(byte[] certificateData, string containerName, string providerName, int keyNumber)
            {
                uint providerType = GetCspProviderType(ref providerName);
                System.Security.Cryptography.CspParameters parameters =
                    new System.Security.Cryptography.CspParameters((int) providerType, providerName, containerName);
                // Fails early, before opening the container, when no key with that container name
                // is reachable.
                if (!new System.Security.Cryptography.CspKeyContainerInfo(parameters).Accessible)
                {
                    string message = "Could not find key: a key with that name does not exist.";
                    throw new PdfException(221, message);
                }
                System.Security.Cryptography.RSACryptoServiceProvider
                    rsacryptoServiceProvider =
                        new System.Security.Cryptography.RSACryptoServiceProvider(
                            new System.Security.Cryptography.CspParameters((int) providerType, providerName, containerName)
                                {KeyNumber = keyNumber});
                System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate =
                    new System.Security.Cryptography.X509Certificates.X509Certificate2(
                        StringUtil.DecodePem(certificateData, "CERTIFICATE"));
                // With a named container, the certificate's public key and the container's public
                // key are compared as exported key blobs. A mismatch throws rather than pairing
                // the certificate with the wrong key.
                if (!StringUtil.IsNullOrEmptyText(containerName))
                {
                    byte[] arr2 = (GetPublicKeyAlgorithm(x509Certificate) as System.Security.Cryptography.RSACryptoServiceProvider)
                        .ExportCspBlob(false);
                    byte[] arr3 = rsacryptoServiceProvider.ExportCspBlob(false);
                    if (!StringUtil.BytesMatch(arr2, arr3))
                    {
                        throw new PdfException(282, "The public key doesn't match!");
                    }
                }
                // The certificate is first copied with the container key attached. The copy is
                // what gets stored, so the store entry points at that key.
                x509Certificate = CopyWithPrivateKey(x509Certificate, rsacryptoServiceProvider);
                AddToStore(x509Certificate);
            }

            /// <summary>
            /// Opens a separate read-write instance of the selected store for the add. The field
            /// store was opened read-only.
            /// </summary>
            private void AddToStore(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
            {
                System.Security.Cryptography.X509Certificates.X509Store
                    writableStore = new System.Security.Cryptography.X509Certificates.X509Store(storeName, storeLocation);
                writableStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                writableStore.Add(certificate);
                writableStore.Close();
            }

            /// <summary>
            /// Passes null through, so RSA components that the key objects lack stay null in
            /// RSAParameters instead of throwing.
            /// </summary>
            private static byte[] ToBytes(BigNumber number)
            {
                if (number == null)
                {
                    return null;
                }
                return number.ToByteArrayUnsigned();
            }

            /// <summary>
            /// Always a new empty table.
            /// </summary>
            public System.Collections.Hashtable GetTable()
            {
                return new System.Collections.Hashtable();
            }

            /// <summary>
            /// Chooses a provider type for a provider name. An empty name gives 1. A "name:number"
            /// form, where the number parses as uint, returns that number and cuts providerName
            /// back to the part before the colon; for example "Custom:24" returns 24 and leaves
            /// "Custom". Otherwise a fixed set of names is compared case-insensitively, and
            /// anything unrecognised gives 1.
            /// </summary>
            public static uint GetCspProviderType(ref string providerName)
            {
                if (string.IsNullOrEmpty(providerName))
                {
                    return 1U;
                }
                int num = providerName.IndexOf(':');
                // A colon at index 0 is not treated as a suffix. If the text after the colon fails
                // to parse, the full name, colon included, falls through to the name comparisons
                // and providerName is left unchanged.
                if (num > 0)
                {
                    try
                    {
                        uint result = uint.Parse(providerName.Substring(num + 1));
                        providerName = providerName.Substring(0, num);
                        return result;
                    }
                    catch (System.Exception)
                    {
                    }
                }
                if (string.Compare(providerName, "Microsoft Base DSS and Diffie-Hellman Cryptographic Provider", true,
                        System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return 13U;
                }
                if (string.Compare(providerName, "Microsoft Base DSS Cryptographic Provider", true,
                        System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return 3U;
                }
                if (string.Compare(providerName, "Microsoft DH SChannel Cryptographic Provider", true,
                        System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return 18U;
                }
                if (string.Compare(providerName, "Microsoft Enhanced DSS and Diffie-Hellman Cryptographic Provider", true,
                        System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return 13U;
                }
                if (string.Compare(providerName, "Microsoft Enhanced RSA and AES Cryptographic Provider", true,
                        System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return 24U;
                }
                if (string.Compare(providerName, "Microsoft RSA SChannel Cryptographic Provider", true,
                        System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    return 12U;
                }
                return 1U;
            }
        }
}
