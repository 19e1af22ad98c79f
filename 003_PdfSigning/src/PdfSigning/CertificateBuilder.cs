/*
 * Builds, converts and checks certificate material for signing. It maps ASN.1 tags and times, and
 * turns a certificate's keys into RSA, DSA, EC or EdDSA parameter objects, XML key values or
 * private-key blocks. It gathers root and intermediate certificates from system stores or PEM
 * bundle files and matches a chain's last certificate against them. It also derives password-based
 * keys to decrypt or encrypt private-key data. Each Export method reads the private and public key
 * from a Certificate2, drops whichever part is absent and hands the rest to the matching Build
 * method. Store and bundle loads share CertificateCache, keyed by store name or file path, so
 * repeated lookups reuse the first load.
 */
using App.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning {
    internal partial class CertificateBuilder {
        /* ASN.1 tags */
        #region ASN.1 tag numbers
        public const int ExtendedTagValue = 99;
        /// <summary>
        /// Some of these constants also serve as plain numbers elsewhere in the class:
        /// CurveBrainpoolP512t1 (24) is the 3DES key length, and BrainpoolP384CurveId (16) is the
        /// AES-128 and DES/RC2 key length in EncryptWithPassword.
        /// </summary>
        public const int ZeroValue = 0;
        public const int OneValue = 1;
        public const int TwoValue = 2;
        public const int ThreeValue = 3;
        public const int FourValue = 4;
        public const int FiveValue = 5;
        public const int SixValue = 6;
        public const int SevenValue = 7;
        public const int EightValue = 8;
        public const int NineValue = 9;
        public const int Secp256k1CurveId = 10;
        public const int CurveBrainpoolP160r1 = 11;
        public const int CurveBrainpoolP192r1 = 12;
        public const int CurveBrainpoolP224r1 = 13;
        public const int BrainpoolP256CurveId = 14;
        public const int CurveBrainpoolP320r1 = 15;
        public const int BrainpoolP384CurveId = 16;
        public const int BrainpoolP512CurveId = 17;
        public const int CurveBrainpoolP160t1 = 18;
        public const int CurveBrainpoolP192t1 = 19;
        public const int CurveBrainpoolP224t1 = 20;
        public const int BcfksBinary = 21;
        public const int BcfksText = 22;
        /// <summary>
        /// FormatAsn1Time writes this value into tag[0] for the two-digit-year form, and
        /// DecodeAsn1Time passes true to the parser only when given this tag.
        /// </summary>
        public const int CurveBrainpoolP384t1 = 23;
        /// <summary>
        /// FormatAsn1Time reports this tag for the four-digit-year form; the same value (24) is the
        /// 3DES key length in bytes in both 3DES key derivations.
        /// </summary>
        public const int CurveBrainpoolP512t1 = 24;
        public const int MinusOneValue = -1;
        #endregion

        public const int ZeroFlag = 0;
        public const int OneFlag = 1;
        public const int TwoFlag = 2;
        public const int ThreeFlag = 3;
        public const int FourFlag = 4;
        public const int ByteMask = 255;

        public const int ZeroOption = 0;
        public const int OneOption = 1;

        public const int FlagOne = 1;

        #region ECDSA key types
        public const string EcdsaP256KeyType = "ecdsa-sha2-nistp256";
        public const string EcdsaP384KeyType = "ecdsa-sha2-nistp384";
        public const string EcdsaP521KeyType = "ecdsa-sha2-nistp521";
        #endregion

        #region SSH-2 algorithm ids
        public const string RsaAlgorithmName = "ssh-rsa";
        public const string DssAlgorithmName = "ssh-dss";
        public const string Ed25519KeyType = "ssh-ed25519";
        public const string Ed448KeyType = "ssh-ed448";
        #endregion

        #region OpenSSH string
        public const string OpenSshKeyMagic = "openssh-key-v1";
        #endregion

        private const int PrivateZero = 0;
        private const int PrivateOne = 1;
        private const int PrivateTwo = 2;
        private const int PrivateThree = 3;
        private const int PrivateFour = 4;
        /// <summary>
        /// Passed to StringUtil.WrapPem by WrapPemEncrypted.
        /// </summary>
        private const int PrivateFive = 5;
        private const int PrivateHundred = 100;


        public const int FlagTwo = 2;
        /// <summary>
        /// Semicolon-separated list of candidate CA bundle files, in the form
        /// LoadCertificatesFromPaths splits; entries that do not exist are skipped there.
        /// </summary>
        public const string CaBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
        public const int FlagFour = 4;
        public const int FlagEight = 8;

        /// <summary>
        /// True only when the tag equals one of the eleven listed constants (99, 21, 4, 18, 11, 6,
        /// 2, 14, 8, 13, 16); any other value, including negatives, gives false.
        /// </summary>
        public static bool IsStringTag(int tag) {
            return tag == ExtendedTagValue || tag == BcfksBinary || tag == FourValue ||
                    tag == CurveBrainpoolP160t1 || tag == CurveBrainpoolP160r1 || tag == SixValue ||
                    tag == TwoValue || tag == BrainpoolP256CurveId || tag == EightValue ||
                    tag == CurveBrainpoolP224r1 || tag == BrainpoolP384CurveId;
        }

        /// <summary>
        /// Passes true to Asn1Time.ParseAsn1 only for tag 23, the tag FormatAsn1Time assigns to
        /// two-digit-year text, and false for any other tag. The parsed value is then converted to
        /// UTC.
        /// </summary>
        public static DateTime DecodeAsn1Time(int tag, string text) {
            return Asn1Time.ParseAsn1(text, tag == CurveBrainpoolP384t1).ToUtc().GetDateTime();
        }

        /// <summary>
        /// Chooses the text decoding from the element's tag. Tag 30 decodes as big-endian UTF-16
        /// and tag 12 as UTF-8; every other tag falls through to ASCII.
        /// </summary>
        private static string DecodeAsn1String(Asn1Element2 element) {
            if (element.ExpectedTag == 30) {// BMPString
                return StringUtil.DecodeString(element.Content, "UTF-16BE");
            }
            if (element.ExpectedTag == CurveBrainpoolP192r1) {// UTF8String
                return StringUtil.DecodeUtf8(element.Content);
            }
            // PrintableString, IA5String, TeletexString, VisibleString
            return StringUtil.DecodeAscii(element.Content);// ASCII
        }

        public static DateTime ConvertToLocal(DateTime time) {
            return time.ToLocalTime();
        }

        /// <summary>
        /// Encodes the distinguished-name text with DistinguishedName.Encode and loads those bytes
        /// into a new SshBuffer. EncodeBuffer passes such a buffer's bytes to
        /// DistinguishedName.Decode.
        /// </summary>
        public static SshBuffer ToSshBuffer(string text) {
            SshBuffer buffer = new SshBuffer();
            buffer.DecodeComplete(DistinguishedName.Encode(text));
            return buffer;
        }

        /// <summary>
        /// Same as EncodeBufferBase64 with its flag false.
        /// </summary>
        public static string EncodeBuffer(SshBuffer buffer) {
            return EncodeBufferBase64(buffer, false);
        }

        /// <summary>
        /// Uses the two-digit-year form before 2050 and the four-digit form from 2050 on, and
        /// reports the chosen tag through tag[0], so the caller must supply an array of at least
        /// one element. For example, 2049-12-31 23:59:59 gives "491231235959Z" and tag 23, while
        /// 2050-01-01 00:00:00 gives "20500101000000Z" and tag 24. No time-zone conversion happens
        /// here: the clock fields are written as they stand, followed by Z.
        /// </summary>
        public static string FormatAsn1Time(DateTime time, int[] tag) {
            string shortTime = time.ToString("yyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
            string longTime = time.ToString("yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
            if (time.Year < 2050) {
                tag[0] = CurveBrainpoolP384t1;
                return shortTime;
            }
            tag[0] = CurveBrainpoolP512t1;
            return longTime;
        }

        /// <summary>
        /// The three Decode wrappers differ only in the two flags passed to
        /// DistinguishedName.Decode. EncodeBufferBase64 controls the third flag, while EncodeBytes
        /// and EncodeBufferWrapped control the second.
        /// </summary>
        public static string EncodeBufferBase64(SshBuffer buffer, bool flag) {
            return DistinguishedName.Decode(buffer.GetEncodedBytes(), false, flag);
        }

        public static string EncodeBytes(byte[] data, bool wrap) {
            return DistinguishedName.Decode(data, wrap, false);
        }

        public static string EncodeBufferWrapped(SshBuffer buffer, bool wrap) {
            return DistinguishedName.Decode(buffer.GetEncodedBytes(), wrap, false);
        }

        /// <summary>
        /// Exports with the private part included, through ExportRsaParametersInternal.
        /// </summary>
        public static object ExportRsaParameters(Certificate2 certificate) {
            return ExportRsaParametersInternal(certificate, false);
        }

        /// <summary>
        /// Takes the private key unless publicOnly is set, and takes the key object as the public
        /// part. It then clears the public part when the exported PEM is empty, and the private
        /// part when HasPrivateKey is false. The casts throw InvalidCastException for a non-null
        /// key of another type, which is why ExportKeyValueXml checks the key kind before calling.
        /// </summary>
        public static object ExportRsaParametersInternal(Certificate2 certificate, bool publicOnly) {
            IDocumentNode privateKey = (publicOnly ? null : (IDocumentNode)certificate.GetPrivateKey());
            ISignatureNode publicKey = (ISignatureNode)certificate.GetPrivateKeyObject();
            if (certificate.GetExportedCertPem().Length <= 0) {
                publicKey = null;
            }
            if (!certificate.HasPrivateKey()) {
                privateKey = null;
            }
            return BuildRsaParameters(privateKey, publicKey);
        }

        /// <summary>
        /// Returns null when neither part exists; otherwise it returns a boxed RSAParameters.
        /// Public values are read first, and a private key then overwrites Modulus. Exponent and
        /// the CRT values come from the private key only when it also implements ICipherNodes. A
        /// private key without that interface therefore yields Modulus and D, plus Exponent when a
        /// public key was given.
        /// </summary>
        public static object BuildRsaParameters(IDocumentNode privateKey, ISignatureNode publicKey) {
            if (privateKey == null && publicKey == null) {
                return null;
            }
            RSAParameters parameters;
            parameters = default(RSAParameters);
            if (publicKey != null) {
                parameters.Modulus = GetBytesOrNull(publicKey.GetRoot());
                parameters.Exponent = GetBytesOrNull(publicKey.GetSignatureNode());
            }
            if (privateKey != null) {
                parameters.Modulus = GetBytesOrNull(privateKey.GetRoot());
                parameters.D = GetBytesOrNull(privateKey.GetNode());
                if (privateKey is ICipherNodes) {
                    ICipherNodes nodes = (ICipherNodes)privateKey;
                    parameters.Exponent = GetBytesOrNull(nodes.GetFirstNode());
                    parameters.P = GetBytesOrNull(nodes.GetSecondNode());
                    parameters.Q = GetBytesOrNull(nodes.GetThirdNode());
                    parameters.DP = GetBytesOrNull(nodes.GetFourthNode());
                    parameters.DQ = GetBytesOrNull(nodes.GetFifthNode());
                    parameters.InverseQ = GetBytesOrNull(nodes.GetSixthNode());
                }
            }
            return parameters;
        }

        /// <summary>
        /// Follows the RSA export pattern but has no public-only option, so a present private key
        /// is always read.
        /// </summary>
        public static object ExportDsaParameters(Certificate2 certificate) {
            IResourceProvider privateKey = (IResourceProvider)certificate.GetPrivateKey();
            IElementProvider publicKey = (IElementProvider)certificate.GetPrivateKeyObject();
            if (certificate.GetExportedCertPem().Length <= 0) {
                publicKey = null;
            }
            if (!certificate.HasPrivateKey()) {
                privateKey = null;
            }
            return BuildDsaParameters(privateKey, publicKey);
        }

        /// <summary>
        /// Returns null when both parts are missing. Y comes from the public key and X from the
        /// private key. P, G and Q come from the font-metrics provider, which is taken from the
        /// private key when one exists (it is read last) and otherwise from the public key. Without
        /// any provider those three values stay null.
        /// </summary>
        public static object BuildDsaParameters(IResourceProvider privateKey, IElementProvider publicKey) {
            if (privateKey == null && publicKey == null) {
                return null;
            }
            DSAParameters parameters;
            parameters = default(DSAParameters);
            IFontMetrics metrics = null;
            if (publicKey != null) {
                parameters.Y = GetBytesOrNull(publicKey.GetElement());
                metrics = publicKey.GetFontProvider();
            }
            if (privateKey != null) {
                parameters.X = GetBytesOrNull(privateKey.GetResource());
                metrics = privateKey.GetFontProvider();
            }
            if (metrics != null) {
                parameters.P = GetBytesOrNull(metrics.GetAscent());
                parameters.G = GetBytesOrNull(metrics.GetWidth());
                parameters.Q = GetBytesOrNull(metrics.GetDescent());
            }
            return parameters;
        }

        /// <summary>
        /// Exports including the private scalar, through ExportEcParametersInternal.
        /// </summary>
        public static object ExportEcParameters(Certificate2 certificate) {
            return ExportEcParametersInternal(certificate, false);
        }

        /// <summary>
        /// Same null-clearing rules as the RSA export: the public part is dropped when the PEM is
        /// empty and the private part when HasPrivateKey is false.
        /// </summary>
        public static object ExportEcParametersInternal(Certificate2 certificate, bool publicOnly) {
            IObjectNode privateKey = (publicOnly ? null : (IObjectNode)certificate.GetPrivateKey());
            IAnnotationProvider publicKey = (IAnnotationProvider)certificate.GetPrivateKeyObject();
            if (certificate.GetExportedCertPem().Length <= 0) {
                publicKey = null;
            }
            if (!certificate.HasPrivateKey()) {
                privateKey = null;
            }
            return BuildEcParameters(privateKey, publicKey);
        }

        /// <summary>
        /// Builds an EccCurveParams from whichever parts exist. The curve id is taken from the
        /// private key's domain when there is one, and otherwise from the public key's. The private
        /// scalar and both point coordinates are padded by EccCurveParams.PadToLength to the field
        /// size of that curve.
        /// </summary>
        public static object BuildEcParameters(IObjectNode privateKey, IAnnotationProvider publicKey) {
            if (privateKey == null && publicKey == null) {
                return null;
            }
            EccCurveParams key = new EccCurveParams();
            EcDomainParameters domain = null;
            // The value -1 means no curve has been resolved yet. The public branch looks up the id
            // only when the private branch did not set it.
            int curveId = -1;
            if (privateKey != null) {
                domain = privateKey.GetProvider();
                curveId = EcKeyData.GetCurveIdFromParameters(domain);
                key.PrivateScalar = EccCurveParams.PadToLength(GetBytesOrNull(privateKey.GetParentNode()), EccCurveParams.GetFieldSize(curveId));
            }
            if (publicKey != null) {
                domain = publicKey.GetProvider();
                if (curveId == -1) {
                    curveId = EcKeyData.GetCurveIdFromParameters(domain);
                }
                key.PointX = EccCurveParams.PadToLength(GetBytesOrNull(publicKey.GetAnnotation().GetAffineX()), EccCurveParams.GetFieldSize(curveId));
                key.PointY = EccCurveParams.PadToLength(GetBytesOrNull(publicKey.GetAnnotation().GetAffineY()), EccCurveParams.GetFieldSize(curveId));
            }
            // A domain was read but matched no known curve (the id is still -1), so the method
            // fails with code 280 instead of returning a key without a curve.
            if (domain != null) {
                if (curveId == -1) {
                    throw new PdfException(280, "Error decoding key: Unsupported EC algorithm.");
                }
                key.CurveId = curveId;
            }
            return key;
        }

        /// <summary>
        /// Same pattern as the other exports; casting to the EdDSA key classes throws if the
        /// certificate holds a non-null key of another type.
        /// </summary>
        public static object ExportEdParameters(Certificate2 certificate) {
            EdDsaPrivateKey privateKey = (EdDsaPrivateKey)certificate.GetPrivateKey();
            EdDsaPublicKey publicKey = (EdDsaPublicKey)certificate.GetPrivateKeyObject();
            if (certificate.GetExportedCertPem().Length <= 0) {
                publicKey = null;
            }
            if (!certificate.HasPrivateKey()) {
                privateKey = null;
            }
            return BuildEdParameters(privateKey, publicKey);
        }

        /// <summary>
        /// The private key's algorithm id wins over the public key's, and the key bytes are stored
        /// as returned, without padding. Because at least one part exists at this point, the id
        /// stays -1 only when GetAlgorithmId itself returned -1; that case raises code 280.
        /// </summary>
        public static object BuildEdParameters(EdDsaPrivateKey privateKey, EdDsaPublicKey publicKey) {
            if (privateKey == null && publicKey == null) {
                return null;
            }
            EccCurveParams key = new EccCurveParams();
            EdDsaAlgorithm algorithm = null;
            int algorithmId = -1;
            if (privateKey != null) {
                algorithm = privateKey.GetAlgorithm();
                algorithmId = algorithm.GetAlgorithmId();
                key.PrivateKeyBytes = privateKey.GetPrivateKeyBytes();
            }
            if (publicKey != null) {
                algorithm = publicKey.GetAlgorithm();
                if (algorithmId == -1) {
                    algorithmId = algorithm.GetAlgorithmId();
                }
                key.PublicKeyBytes = publicKey.GetKeyBytes();
            }
            if (algorithmId == -1) {
                throw new PdfException(280, "Error decoding key: Unsupported EdDSA algorithm.");
            }
            key.CurveId = algorithmId;
            return key;
        }

        /// <summary>
        /// Returns XML only for key kind 1 (RSA) or 2 (DSA). A null certificate, any other kind, or
        /// a certificate with no key part gives an empty string. The private key is read whenever
        /// present; includePrivate only decides which elements the XML writers emit.
        /// </summary>
        public static string ExportKeyValueXml(Certificate2 certificate, bool includePrivate) {
            if (certificate == null) {
                return "";
            }
            if (certificate.GetKeyAlgorithmKind() == 1) {
                object obj = ExportRsaParameters(certificate);
                if (obj == null) {
                    return "";
                }
                return RsaToXml((RSAParameters)obj, includePrivate);
            }
            if (certificate.GetKeyAlgorithmKind() == 2) {
                object obj = ExportDsaParameters(certificate);
                if (obj == null) {
                    return "";
                }
                return DsaToXml((DSAParameters)obj, includePrivate);
            }
            return "";
        }

        /// <summary>
        /// Normalizes the parameters, then writes Modulus and Exponent. With includePrivate it adds
        /// P, Q, DP, DQ, InverseQ and D, in that order.
        /// </summary>
        public static string RsaToXml(RSAParameters parameters, bool includePrivate) {
            TextBuilder builder = new TextBuilder();
            CryptoHelper2.NormalizeRsaParameters(ref parameters);
            builder.Append("<RSAKeyValue>");
            WriteXmlElement(builder, "Modulus", parameters.Modulus);
            WriteXmlElement(builder, "Exponent", parameters.Exponent);
            if (includePrivate) {
                WriteXmlElement(builder, "P", parameters.P);
                WriteXmlElement(builder, "Q", parameters.Q);
                WriteXmlElement(builder, "DP", parameters.DP);
                WriteXmlElement(builder, "DQ", parameters.DQ);
                WriteXmlElement(builder, "InverseQ", parameters.InverseQ);
                WriteXmlElement(builder, "D", parameters.D);
            }
            builder.Append("</RSAKeyValue>");
            return builder.GetText();
        }

        /// <summary>
        /// Writes P, Q, G, Y and J, then adds X only with includePrivate. WriteXmlElement skips
        /// absent or empty values, so a key without J produces no J element.
        /// </summary>
        public static string DsaToXml(DSAParameters parameters, bool includePrivate) {
            CryptoHelper2.NormalizeDsaParameters(ref parameters);
            TextBuilder builder = new TextBuilder();
            builder.Append("<DSAKeyValue>");
            WriteXmlElement(builder, "P", parameters.P);
            WriteXmlElement(builder, "Q", parameters.Q);
            WriteXmlElement(builder, "G", parameters.G);
            WriteXmlElement(builder, "Y", parameters.Y);
            WriteXmlElement(builder, "J", parameters.J);
            if (includePrivate) {
                WriteXmlElement(builder, "X", parameters.X);
            }
            builder.Append("</DSAKeyValue>");
            return builder.GetText();
        }

        /// <summary>
        /// Null or zero-length values produce nothing, so the element is left out rather than
        /// written empty. For example, name Exponent with bytes 01 00 01 writes
        /// &lt;Exponent&gt;AQAB&lt;/Exponent&gt;.
        /// </summary>
        private static void WriteXmlElement(TextBuilder builder, string name, byte[] value) {
            if (value != null && value.Length != 0) {
                builder.Append("<" + name + ">");
                builder.Append(StringUtil.BytesToString(StringUtil.EncodeBase64(value, false)));
                builder.Append("</" + name + ">");
            }
        }

        /// <summary>
        /// Lets absent key components stay null instead of throwing, which the Build methods rely
        /// on for optional parts.
        /// </summary>
        private static byte[] GetBytesOrNull(BigNumber number) {
            if (number == null) {
                return null;
            }
            return number.ToByteArray();
        }

        /// <summary>
        /// Opens the named store read-only and copies each certificate's raw bytes into a new
        /// Certificate2. Any exception is swallowed, so the list may be empty or partial. The store
        /// is closed only if the constructor succeeded.
        /// </summary>
        private static List<Certificate2> LoadCertificatesFromStore(string storeName, StoreLocation location) {
            X509Store store = null;
            List<Certificate2> certificates = new List<Certificate2>();
            try {
                store = new X509Store(storeName, location);
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in store.Certificates) {
                    certificates.Add(new Certificate2(certificate.RawData));
                }
            }
            catch (Exception) {
            }
            finally {
                if (store != null) {
                    store.Close();
                }
            }
            return certificates;
        }

        /// <summary>
        /// The result is cached under one fixed key whatever includeLocalMachine is, so the first
        /// call decides what later calls receive. On macOS nothing is loaded, and an empty list is
        /// cached.
        /// </summary>
        public static List<Certificate2> GetWindowsIntermediateCas(bool includeLocalMachine) {
            List<Certificate2> certificates = CertificateCache.Fetch("WINDOWS_INTERMEDIATE_CAS");
            if (certificates != null) {
                return certificates;
            }
            certificates = new List<Certificate2>();
            if (!SecurityProviderBase.IsMacOs()) {
                certificates.AddRange(LoadCertificatesFromStore("CA", StoreLocation.CurrentUser));
                if (includeLocalMachine) {
                    certificates.AddRange(LoadCertificatesFromStore("CA", StoreLocation.LocalMachine));
                }
            }
            CertificateCache.Store("WINDOWS_INTERMEDIATE_CAS", certificates);
            return certificates;
        }

        /// <summary>
        /// Same caching and platform rules as GetWindowsIntermediateCas, reading the Root stores
        /// instead of CA.
        /// </summary>
        public static List<Certificate2> GetWindowsTrustedRootCas(bool includeLocalMachine) {
            List<Certificate2> certificates = CertificateCache.Fetch("WINDOWS_TRUSTED_ROOT_CAS");
            if (certificates != null) {
                return certificates;
            }
            certificates = new List<Certificate2>();
            if (!SecurityProviderBase.IsMacOs()) {
                certificates.AddRange(LoadCertificatesFromStore("Root", StoreLocation.CurrentUser));
                if (includeLocalMachine) {
                    certificates.AddRange(LoadCertificatesFromStore("Root", StoreLocation.LocalMachine));
                }
            }
            CertificateCache.Store("WINDOWS_TRUSTED_ROOT_CAS", certificates);
            return certificates;
        }

        /// <summary>
        /// Splits paths on ";" and holds a lock on CertificateCache for the whole load. PurgeExcept
        /// receives the requested paths before any lookup. A symbolic link is replaced by its
        /// target resolved against the link's directory; Path.Combine keeps an absolute target
        /// unchanged. The resolved path is then the cache key. Missing files are skipped. A file
        /// that fails to parse adds nothing and is not cached, so it is tried again on the next
        /// call.
        /// </summary>
        public static List<Certificate2> LoadCertificatesFromPaths(string paths) {
            lock (CertificateCache) {
                List<Certificate2> result = new List<Certificate2>();
                string[] files = StringUtil.Split(paths, ";", true, false);
                CertificateCache.PurgeExcept(files);
                for (int i = 0; i < files.Length; i++) {
                    string path = files[i];
                    FileInfo info = new FileInfo(path);
                    if (!StringUtil.IsNullOrEmpty(info.LinkTarget)) {
                        path = Path.Combine(info.DirectoryName ?? string.Empty, info.LinkTarget);
                    }
                    FileInfoWrapper wrapper = new FileInfoWrapper(path);
                    if (wrapper.Exists()) {
                        List<Certificate2> cached = CertificateCache.Fetch(path);
                        if (cached != null) {
                            result.AddRange(cached);
                        }
                        else {
                            cached = new List<Certificate2>();
                            try {
                                // Each parsed entry is re-created from its encoded bytes, so the
                                // cache and the result hold Certificate2 objects.
                                CertificateStore store = new CertificateStore();
                                store.LoadFromText(path);
                                ObjectList entries = store.GetAllCertificates();
                                for (int j = 0; j < entries.GetCount(); j++) {
                                    CertificateChoice3 choice = ((CertificateParser)entries.GetItem(j)).Certificate;
                                    cached.Add(new Certificate2(choice.GetBytes()));
                                }
                                CertificateCache.Store(path, cached);
                                result.AddRange(cached);
                            }
                            catch (Exception) {
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Hands the DER chain to the native trust evaluator and returns its raw code;
        /// VerifyCertificateChain treats results 1 and 4 as success.
        /// </summary>
        internal static int EvaluateClientTrust(byte[][] chain) {
            return nsoftware.Sys.Internal.Public.CFLib.ClientTrustEvaluate(chain);
        }

        internal static bool IsCfAvailable() {
            return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable();
        }

        /// <summary>
        /// Sets errorCode[0] to 32 and returns true only when one of the platform paths brings it
        /// to 0. The chain must hold at least one certificate, because the paths index chain[0] or
        /// the last element. Null errorCode or status arrays are replaced with local ones, so the
        /// method still runs but the caller cannot see the codes. On Unix without caPaths, and on
        /// any other platform path not handled, the code stays 32 and the result is false.
        /// </summary>
        public static bool VerifyCertificateChain(Certificate2[] chain, bool useSystemChain, bool includeLocalMachine, string caPaths, int[] errorCode, int[] status) {
            int defaultError = 32;
            if (errorCode == null) {
                errorCode = new int[1];
            }
            errorCode[0] = defaultError;
            if (SecurityProviderBase.IsWindows()) {
                if (useSystemChain) {
                    if (status == null) {
                        status = new int[1];
                    }
                    // Reset from the default 32 before the system verifier writes its result by
                    // reference.
                    errorCode[0] = 0;
                    VerifyWindowsCertificateChain(chain[0].GetNativeHandle(), ref errorCode[0], ref status[0]);
                }
                else {
                    // Without the system chain, only the last certificate of the chain is compared
                    // with the trusted roots.
                    List<Certificate2> list = GetWindowsTrustedRootCas(includeLocalMachine);
                    CheckRootsForChain(chain[chain.Length - 1].GetEncodedData(), list, errorCode);
                }
            }
            else if (IsCfAvailable()) {
                byte[][] array = new byte[chain.Length][];
                for (int i = 0; i < chain.Length; i++) {
                    array[i] = chain[i].GetEncodedData();
                }
                int result = EvaluateClientTrust(array);
                // For example, result 4 becomes 0 and the method returns true, while result 2 is
                // stored as is and the method returns false.
                if (result == 1 || result == 4) {
                    result = 0;
                }
                errorCode[0] = result;
            }
            else if (Environment.OSVersion.Platform == PlatformID.Unix && !StringUtil.IsNullOrEmpty(caPaths)) {
                // Roots come from the listed bundle files; these loads are cached per file by
                // LoadCertificatesFromPaths.
                List<Certificate2> list2 = LoadCertificatesFromPaths(caPaths);
                CheckRootsForChain(chain[chain.Length - 1].GetEncodedData(), list2, errorCode);
            }
            return errorCode[0] == 0;
        }

        /// <summary>
        /// Clears only the bit worth 32 from errorCode[0] (x &amp; -33 is x &amp; ~32), so any
        /// other bits survive; for example, 32 becomes 0 and 33 becomes 1. The method first looks
        /// for a root whose encoded bytes equal rootData exactly. Failing that, it tries each root
        /// whose subject identifier equals rootData's issuer and accepts the first one whose
        /// signature check passes. If nothing matches, errorCode is left as it was.
        /// </summary>
        public static void CheckRootsForChain(byte[] rootData, List<Certificate2> roots, int[] errorCode) {
            for (int i = 0; i < roots.Count; i++) {
                byte[] array = roots[i].GetEncodedData();
                if (ByteBuffer.AreEqual(rootData, array)) {
                    errorCode[0] &= -33;
                    return;
                }
            }
            Certificate2 certificate = new Certificate2(rootData);
            for (int j = 0; j < roots.Count; j++) {
                if (!certificate.GetIssuerIdentifier().Equals(roots[j].GetSubjectIdentifier())) {
                    continue;
                }
                bool verified = false;
                try {
                    verified = VerifyPemCertificateSignature(rootData, roots[j].GetEncodedData());
                }
                catch (Exception) {
                }
                if (verified) {
                    errorCode[0] &= -33;
                    break;
                }
            }
        }

        /// <summary>
        /// Opens the file, sizes the buffer from the file length and reads until the buffer is full
        /// or a read returns 0. The stream is closed even when reading fails. An open failure maps
        /// to code 303, and a read failure or short read maps to 305. For example, a 10-byte file
        /// that yields only 6 bytes leaves offset 6 and throws 305.
        /// </summary>
        public static byte[] ReadAllFileBytes(string path) {
            App.Core.ByteBuffer stream = null;
            byte[] array;
            int num;
            int offset;
            try {
                stream = new App.Core.ByteBuffer(path);
            }
            catch (IOException) {
                string message = "Could not open file (" + path + ").";
                throw new PdfException(303, message);
            }
            FileInfoWrapper linkSystemInfo = new FileInfoWrapper(path);
            array = new byte[(int)linkSystemInfo.Length];
            num = 0;
            offset = 0;
            try {
                while ((num = stream.Read(array, offset, array.Length - offset)) > 0 && offset < array.Length) {
                    offset += num;
                }
            }
            catch (IOException) {
                throw new PdfException(305, "Could not read file contents (" + path + ").");
            } finally {
                try {
                    stream.Close();
                }
                catch (IOException) {
                }
            }
            if (offset < array.Length) {
                string message = "Could not read file contents: Reached unexpected EOF (" + path + ").";
                throw new PdfException(305, message);
            }
            return array;
        }

        /// <summary>
        /// Returns an empty string for null or empty data, or when the hash call returns null. If
        /// ComputeHash throws, the exception is swallowed and hash keeps its initial EmptyBytes
        /// value, which is then hex-encoded.
        /// </summary>
        public static string ComputeHexHash(string algorithm, byte[] data) {
            if (data == null || data.Length == 0) {
                return "";
            }
            byte[] hash = SecurityProviderBase.EmptyBytes;
            try {
                hash = CryptoEngine.ComputeHash(algorithm, data);
                if (hash == null) {
                    return "";
                }
            }
            catch (Exception) {
            }
            return StringUtil.DecodeAscii(StringUtil.EncodeHexRange(8, hash, 0, hash.Length));
        }

        /// <summary>
        /// Reads the bytes as text. When ParsePemBlocks finds blocks, the body of the first one is
        /// returned; otherwise the input comes back unchanged, so data that is not PEM passes
        /// through.
        /// </summary>
        protected internal static byte[] StripPrivateKeyWrapper(byte[] data) {
            ObjectList types = new ObjectList();
            ObjectList headers = new ObjectList();
            ObjectList bodies = new ObjectList();
            if (ParsePemBlocks(StringUtil.BytesToString(data), types, headers, bodies)) {
                return (byte[])bodies[0];
            }
            return data;
        }

        /// <summary>
        /// Prepends one zero byte unless StringUtil.HasLeadingZero reports that the data already
        /// starts with one.
        /// </summary>
        public static byte[] EnsureLeadingZeroByte(byte[] data) {
            if (!StringUtil.HasLeadingZero(data)) {
                data = StringUtil.PrependZeros(1, data);
            }
            return data;
        }

        /// <summary>
        /// Passes no hash name, zero iterations and no explicit IV, so EncryptWithPassword takes
        /// its PBKDF1 path.
        /// </summary>
        public static byte[] EncryptPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv) {
            return EncryptWithPassword(data, password, algorithm, salt, zeroIv, (string)null, 0, (byte[])null);
        }

        /// <summary>
        /// Returns data unchanged when algorithm is null or "none" in any case. The 3DES names are
        /// matched exactly, while the AES, DES and RC2 names ignore case. 3DES gets a 24-byte key,
        /// with PKCS7 padding only for DES-EDE3-CBC. AES-128 gets 16 bytes and AES-256 gets 32. DES
        /// and RC2 derive 16 bytes that are split into key and IV. Any other name throws code 271.
        /// </summary>
        public static byte[] EncryptWithPassword(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv, string hashName, int iterations, byte[] explicitIv) {
            if (algorithm != null && !StringUtil.EqualsIgnoreCase(algorithm, "none")) {
                CryptoEngine engine = new CryptoEngine();
                byte[] key = null;
                byte[] zeroIvBytes = null;
                string cipherName = "";
                int keyLength = 0;
                bool splitKey = false;
                PaddingMode padding = PaddingMode.None;
                if (algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB")) {
                    cipherName = "3des";
                    keyLength = CurveBrainpoolP512t1;
                    if (algorithm.Equals("DES-EDE3-CBC")) {
                        padding = PaddingMode.PKCS7;
                    }
                }
                else if (StringUtil.EqualsIgnoreCase(algorithm, "AES-128-CBC")) {
                    cipherName = "aes";
                    keyLength = BrainpoolP384CurveId;
                    padding = PaddingMode.PKCS7;
                }
                else if (StringUtil.EqualsIgnoreCase(algorithm, "AES-256-CBC")) {
                    cipherName = "aes";
                    keyLength = 32;
                    padding = PaddingMode.PKCS7;
                }
                else if (StringUtil.EqualsIgnoreCase(algorithm, "DES-CBC") || StringUtil.EqualsIgnoreCase(algorithm, "RC2-CBC")) {
                    cipherName = (StringUtil.EqualsIgnoreCase(algorithm, "DES-CBC") ? "des" : "rc2");
                    keyLength = BrainpoolP384CurveId;
                    padding = PaddingMode.PKCS7;
                    splitKey = true;
                }
                else {
                    string message = "Cannot open certificate store: Unknown algorithm identifer \"" + algorithm + "\".";
                    throw new PdfException(271, message);
                }
                key = new byte[keyLength];
                if (zeroIv) {
                    zeroIvBytes = new byte[8];
                }
                try {
                    byte[] saltBytes = salt;
                    // A hash name containing "hmac" selects PBKDF2 with the given iterations.
                    // Anything else, including null, uses PBKDF1, which is refused in FIPS mode.
                    if (!StringUtil.IsNullOrEmpty(hashName) && hashName.Contains("hmac")) {
                        key = CryptoEngine.DerivePbkdf2(hashName, StringUtil.StringToBytes(password), saltBytes, iterations, key.Length);
                    }
                    else {
                        if (SecurityProviderBase.UseFipsCompliantApi) {
                            throw new PdfException(9999, "PBKDF1 is not supported in FIPS mode");
                        }
                        // PBKDF1 receives at most the first 8 salt bytes, while the IV chosen
                        // below may still be the full salt.
                        if (salt != null && salt.Length > 8) {
                            saltBytes = StringUtil.SubArray(salt, 0, 8);
                        }
                        Pbkdf1Core kdf = new Pbkdf1Core();
                        if (hashName != null) {
                            kdf.SetHashName(hashName);
                        }
                        kdf.SetPassword(password);
                        kdf.SetSalt(saltBytes);
                        kdf.TransformCore(iterations, key, (byte[])null, zeroIv);
                    }
                    // The IV is explicitIv when it is non-empty; otherwise it is an 8-byte zero
                    // array when zeroIv is set, and otherwise the salt. For DES and RC2, the split
                    // below overrides all of these. For example, derived bytes k0..k15 give key
                    // k0..k7 and IV k8..k15.
                    byte[] iv = ((!zeroIv) ? salt : zeroIvBytes);
                    if (explicitIv != null && explicitIv.Length != 0) {
                        iv = explicitIv;
                    }
                    if (splitKey) {
                        iv = StringUtil.SubArray(key, 8, 8);
                        key = StringUtil.SubArray(key, 0, 8);
                    }
                    lock (LockObject) {
                        // Names ending in CFB select CFB mode, and all others use CBC. The engine
                        // runs under LockObject.
                        engine.InitializeSymmetric(cipherName, key, iv, true, (algorithm.EndsWith("CFB", StringComparison.Ordinal) ? CipherMode.CFB : CipherMode.CBC), padding);
                        data = engine.DecryptBlocks(data, 0, data.Length, true);
                    }
                }
                catch (Exception ex) {
                    // The FIPS refusal (code 9999) is rethrown unchanged; every other failure is
                    // wrapped as code 271 with the inner exception attached.
                    if (ex is PdfException && ((PdfException)ex).GetCode() == 9999) {
                        throw (PdfException)ex;
                    }
                    string message = "Cannot open certificate store: Could not decrypt data (" + PdfException.GetMessage(ex) + ").";
                    throw new PdfException(ex, 271, message);
                }
            }
            return data;
        }

        /// <summary>
        /// Derives a 24-byte 3DES key with PBKDF1, using iteration argument 0 and at most the first
        /// 8 salt bytes. It then encrypts in CBC mode with PKCS7 padding, using an 8-byte zero IV
        /// when zeroIv is set and the salt otherwise. Any failure becomes code 271, and only the
        /// inner message is kept.
        /// </summary>
        public static byte[] Encrypt3DesData(byte[] data, string password, byte[] salt, bool zeroIv) {
            try {
                CryptoEngine engine = new CryptoEngine();
                byte[] key = new byte[CurveBrainpoolP512t1];
                Pbkdf1Core kdf = new Pbkdf1Core();
                kdf.SetPassword(password);
                if (salt != null && salt.Length > 8) {
                    kdf.SetSalt(StringUtil.SubArray(salt, 0, 8));
                }
                else {
                    kdf.SetSalt(salt);
                }
                kdf.TransformCore(0, key, null, zeroIv);
                byte[] iv = (zeroIv ? new byte[8] : salt);
                engine.InitializeSymmetric("3des", key, iv, false, CipherMode.CBC, PaddingMode.PKCS7);
                data = engine.EncryptBlocks(data, 0, data.Length, true);
            }
            catch (Exception ex) {
                string message = "Could not encrypt data (" + PdfException.GetMessage(ex) + ").";
                throw new PdfException(271, message);
            }
            return data;
        }

        /// <summary>
        /// Generates an 8-byte random salt that serves as both the KDF salt and the IV. The salt is
        /// written as hex in the DEK-Info header, so a reader can derive the same key and IV again.
        /// </summary>
        public static byte[] WrapPemEncrypted(byte[] data, string label, string password) {
            byte[] salt = CryptoEngine.GenerateRandomBytes(8);
            byte[] encrypted = Encrypt3DesData(data, password, salt, false);
            string header = "Proc-Type: 4,ENCRYPTED\r\nDEK-Info: DES-EDE3-CBC," + StringUtil.BytesToString(StringUtil.EncodeHex(8, salt, true)) + "\r\n\r\n";
            return StringUtil.WrapPem(encrypted, label, PrivateFive, 64, header);
        }

        /// <summary>
        /// Fills every RSA private-key integer through EnsurePositiveInteger and leaves out
        /// other-prime infos. The encoding is wrapped in a block with version 0, the RSA algorithm
        /// object id and the optional tag encoded.
        /// </summary>
        private static SignatureBlock BuildRsaPrivateKeyInfo(RSAParameters parameters) {
            PrivateKeyInfoBuilder builder = new PrivateKeyInfoBuilder();
            builder.Version.Value = 0;
            builder.Modulus.Content = EnsurePositiveInteger(parameters.Modulus);
            builder.PublicExponent.Content = EnsurePositiveInteger(parameters.Exponent);
            builder.PrivateExponent.Content = EnsurePositiveInteger(parameters.D);
            builder.Prime1.Content = EnsurePositiveInteger(parameters.P);
            builder.Prime2.Content = EnsurePositiveInteger(parameters.Q);
            builder.Exponent1.Content = EnsurePositiveInteger(parameters.DP);
            builder.Exponent2.Content = EnsurePositiveInteger(parameters.DQ);
            builder.Coefficient.Content = EnsurePositiveInteger(parameters.InverseQ);
            builder.OtherPrimeInfos.IsEncoded = false;
            return new SignatureBlock() { Algorithm = { Value = 0 }, Body = { AlgorithmId = { ObjectId = "1.2.840.113549.1.1.1" } }, Footer = { Content = builder.GetEncodedBytes() }, OptionalTag = { IsEncoded = true } };
        }

        /// <summary>
        /// Places P, Q and G in the algorithm parameters and encodes only X as the private key, so
        /// Y is not stored.
        /// </summary>
        private static SignatureBlock BuildDsaPrivateKeyInfo(DSAParameters parameters) {
            DerReaderHelper domain = new DerReaderHelper();
            domain.Generator.Content = EnsurePositiveInteger(parameters.G);
            domain.Prime.Content = EnsurePositiveInteger(parameters.P);
            domain.SubPrime.Content = EnsurePositiveInteger(parameters.Q);
            DsaPrivateKeyAsn key = new DsaPrivateKeyAsn();
            key.Content = EnsurePositiveInteger(parameters.X);
            return new SignatureBlock() { Algorithm = { Value = 0 }, Body = { AlgorithmId = { ObjectId = "1.2.840.10040.4.1" }, Parameters = domain }, Footer = { Content = key.GetEncodedBytes() }, OptionalTag = { IsEncoded = true } };
        }

        /// <summary>
        /// EdDSA keys store the raw private bytes as an octet string, with the curve object id and
        /// no algorithm parameters. The version is 0, switching to 1 with the public key under tag
        /// 129 when one is present. Other curves get a sequence holding version 1, the scalar
        /// padded to the field size and the GetEncodedPoint(false) point under explicit tag 161.
        /// For those, the EC algorithm id carries the curve id as its parameters.
        /// </summary>
        private static SignatureBlock BuildEcPrivateKeyInfo(EccCurveParams key) {
            SignatureBlock block = new SignatureBlock();
            block.Algorithm.Value = 0;
            if (key.IsEdDsa()) {
                DerStream privateStream = new DerStream();
                privateStream.WriteOctetString(key.PrivateKeyBytes);
                block.Footer.Content = privateStream.GetEncodedBytes();
                block.Body.AlgorithmId.ObjectId = key.GetCurveOid();
                block.Body.Parameters.IsEncoded = false;
                block.OptionalTag.IsEncoded = false;
                if (key.HasPublicKey()) {
                    block.Algorithm.Value = 1;
                    DerStream publicStream = new DerStream();
                    publicStream.WriteTaggedBytes(key.PublicKeyBytes, 129);
                    block.Signature = publicStream.GetEncodedBytes();
                }
            } else {
                DerStream stream = new DerStream();
                stream.BeginSequence();
                stream.WriteInteger(1);
                byte[] scalar = EccCurveParams.PadToLength(key.PrivateScalar, EccCurveParams.GetFieldSize(key.GetCurveId()));
                stream.WriteTaggedBytes(scalar, 4);
                byte[] point = key.GetEncodedPoint(false);
                stream.BeginExplicit(161);
                stream.WriteUnsignedIntegerBytes(point, 3);
                stream.EndExplicit();
                stream.EndSequence();
                block.Footer.Content = stream.GetEncodedBytes();
                Asn1ObjectIdentifier curve = new Asn1ObjectIdentifier();
                curve.ObjectId = key.GetCurveOid();
                block.Body.AlgorithmId.ObjectId = "1.2.840.10045.2.1"; block.Body.Parameters = curve; block.OptionalTag.IsEncoded = true;
            }
            return block;
        }

        /// <summary>
        /// With no algorithm given, the issuer's key algorithm is checked first and then info's:
        /// DSA maps to "DSA", EC to "ECDSA_P256" and EdDSA to "Ed25519", and the default is "RSA".
        /// For example, an RSA issuer with EdDSA info gives "Ed25519". An explicit "X957_DSA"
        /// becomes "DSA", and other names pass through unchanged.
        /// </summary>
        public static byte[] CreateKeyBytes(string subject, int serialNumber, string password, int startTime, int expireTime, Certificate2 issuer, CertificateInfo info, ObjectList extensions, int keySize, string usage, string algorithm, string storeName, string storeOption) {
            if (StringUtil.IsNullOrEmpty(algorithm)) {
                algorithm = "RSA";
                if (issuer != null && issuer.GetKeyAlgorithmName().Equals("X957_DSA")) {
                    algorithm = "DSA";
                }
                else if (issuer != null && issuer.GetKeyAlgorithmName().Equals("IdEcPublicKey")) {
                    algorithm = "ECDSA_P256";
                }
                else if (issuer != null && issuer.GetKeyAlgorithmName().Equals("EdDSA")) {
                    algorithm = "Ed25519";
                }
                else if (info != null && info.GetAlgorithmName().Equals("X957_DSA")) {
                    algorithm = "DSA";
                }
                else if (info != null && info.GetAlgorithmName().Equals("IdEcPublicKey")) {
                    algorithm = "ECDSA_P256";
                }
                else if (info != null && info.GetAlgorithmName().Equals("EdDSA")) {
                    algorithm = "Ed25519";
                }
            }
            else if (StringUtil.EqualsIgnoreCase(algorithm, "X957_DSA")) {
                algorithm = "DSA";
            }
            // The key entry is created once and passed to both IssueCertificate and ExportPfx, so
            // the issued certificate and the exported PFX hold the same key.
            KeyStoreEntry entry = CreateKeyByAlgorithm(algorithm, keySize);
            return ExportPfx(IssueCertificate(entry, subject, serialNumber, startTime, expireTime, issuer, extensions, usage), password, entry, issuer, storeName, storeOption);
        }
    }
}
