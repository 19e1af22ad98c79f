/*
 * Signs and encrypts PDF documents with certificates, using a per-recipient key envelope and a
 * certificate-based signature. When a document is opened, the encryption dictionary supplies the
 * SubFilter and the encrypted key blobs, which become EnvelopeSession entries. Encryption works
 * the other way: it picks a random seed, encrypts it for every recipient and writes those blobs
 * back out. In both directions the content key is a hash of the seed or recovered session key plus
 * the concatenated recipient blobs. Signing and verification keep their certificates and Contents
 * bytes in shared fields, and they switch between buffering and hashing the content bytes once
 * OnContentClose or OnContentFlush has been called.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PdfSigning {
    internal class EncryptionHandler : AnnotationWriter {
        /// <summary>
        /// Receiver for the Notify methods; while it is null, those methods do nothing.
        /// </summary>
        protected internal IFieldAccess Callbacks;
        /// <summary>
        /// V value from the encryption dictionary; it is used only in WriteEntryAsync, to decide
        /// whether EncryptMetadata is read from the crypt filter.
        /// </summary>
        private int cryptVersion;
        /// <summary>
        /// Key length in bits; the key size in bytes is keyLength &gt;&gt; 3, so 128 gives 16 bytes
        /// and 40 gives 5.
        /// </summary>
        private int keyLength;
        /// <summary>
        /// Set to 3, 4 or 5 from the SubFilter name when reading, or from the stream key variant
        /// when encrypting; LoadTrailerAsync accepts only 4 and 5.
        /// </summary>
        private int subFilterCode;
        public int SignatureType;
        /// <summary>
        /// 20-byte seed that ProcessStreamAsync fills with random bytes; during encryption it is
        /// the input to the key hash and the value each recipient session encrypts.
        /// </summary>
        private byte[] seed;

        private CryptoEngine hashEngine;
        /// <summary>
        /// Becomes true once a recipient session able to decrypt has been found, so the search runs
        /// only once per document.
        /// </summary>
        private bool recipientResolved;
        /// <summary>
        /// Caches encryptionKey; ProcessStreamAsync and ClearDecryptedCache reset it so that the
        /// next key request hashes again.
        /// </summary>
        private bool keyComputed;

        /// <summary>
        /// While true, the key comes from seed instead of from a recipient session key, and key
        /// computation skips the recipient search.
        /// </summary>
        private bool encrypting;
        /// <summary>
        /// Chooses between buffering content into contentBuffer (false) and feeding it to
        /// hashEngine (true).
        /// </summary>
        private bool hashingContent;

        protected internal PdfDocument Reader;

        public bool IsProtected;
        public bool IsPermissive;

        //Parameters
        public bool IsStrictHashing = true;
        public string Label = "";
        public string Alias = "";
        public string Tag = "";
        /// <summary>
        /// -1 means the algorithm is not known yet; ResetState falls back to 23 when detection
        /// still yields -1.
        /// </summary>
        public int HashAlgorithmId = 23;
        /// <summary>
        /// The encrypted key blobs of all recipients, concatenated in recipient order; this exact
        /// byte sequence is hashed into the content key, so its order has to match the order of the
        /// Recipients array.
        /// </summary>
        private ByteBuffer2 recipientData = new ByteBuffer2();

        /// <summary>
        /// Raw Contents bytes of a legacy signature; DetectHashAlgorithm and VerifyKeyAsync both
        /// read them.
        /// </summary>
        private byte[] contents = SecurityProviderBase.EmptyBytes;
        private byte[] encryptionKey = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Collects content bytes while hashingContent is false; OnBufferWritten discards them.
        /// </summary>
        private ByteBuffer2 contentBuffer = new ByteBuffer2();

        //Decryption parameters
        protected internal string SubFilterName = "";

        //Recipient (decryption) parameters.
        private IList<EnvelopeSession> recipients = new List<EnvelopeSession>();

        //Verification parameters.
        public List<Certificate2> Certificates = new List<Certificate2>();

        /// <summary>
        /// Passes kind 2 to the base writer; the protected constructor lets subclasses choose
        /// another kind.
        /// </summary>
        public EncryptionHandler() : base(2) {
            seed = new byte[20];
        }

        protected internal EncryptionHandler(int kind) : base(kind) {
            seed = new byte[20];
        }

        public virtual void SetCallbacks(IFieldAccess callbacks) {
            Callbacks = callbacks;
        }

        public int GetSubFilterCode() {
            return subFilterCode;
        }

        /// <summary>
        /// Awaits PrepareAsync on each recipient one after another, in list order, so one session's
        /// failure stops the rest.
        /// </summary>
        public async Task ValidateRecipientsAsync() {
            for (int count = recipients.Count, i = 0; i < count; i++) {
                EnvelopeSession session = recipients[i];
                await session.PrepareAsync();
            }
        }

        /// <summary>
        /// Creates a recipient session bound to this handler, initializes it with the flags and
        /// name, then submits every certificate to it in the order given.
        /// </summary>
        public void AddRecipient(IList<Certificate2> certificates, FlagSet flags, string name) {
            EnvelopeSession session = new EnvelopeSession();
            recipients.Add(session);
            // Indexing the last element returns the session that was just added.
            EnvelopeSession last = recipients[recipients.Count - 1];
            last.Initialize(flags, name, this);
            for (int i = 0; i < certificates.Count; i++) {
                last.Submit(certificates[i]);
            }
        }

        /// <summary>
        /// Returns null rather than throwing when no certificate has been loaded.
        /// </summary>
        public virtual Certificate2 GetFirstCertificate() {
            if (Certificates.Count == 0) {
                return null;
            }
            return Certificates[0];
        }

        public virtual byte[] GetContents() {
            return contents;
        }

        /// <summary>
        /// Puts every field back to its initial default so the handler can be reused for another
        /// document; after this, keyLength is 0 until a dictionary or ProcessStreamAsync sets it.
        /// </summary>
        public override void ClearDecryptedCache() {
            base.ClearDecryptedCache();

            recipientResolved = false;
            keyComputed = false;
            SignatureType = 0;
            encrypting = false;

            HashAlgorithmId = 23;
            IsStrictHashing = true;
            cryptVersion = 0;
            keyLength = 0;
            subFilterCode = 0;
            hashingContent = false;
            IsProtected = false;
            IsPermissive = false;

            recipients.Clear();
            Certificates.Clear();

            SubFilterName = "";
            recipientData.Clear();

            contents = SecurityProviderBase.EmptyBytes;
            encryptionKey = SecurityProviderBase.EmptyBytes;

            contentBuffer.Clear();

            Label = "";
            Alias = "";
            Tag = "";

            // Dropping hashEngine means ResetState has to run again before TryProcessBytes is used
            // in hashing mode.
            hashEngine = null;
            Reader = null;
        }

        /// <summary>
        /// Reads SubFilter, V and Length, maps the SubFilter to code 3, 4 or 5, and throws 847 for
        /// any other name.
        /// </summary>
        public override async Task ReadEncryptDictAsync(ConfigNode dictionary) {
            SubFilterName = await dictionary.GetTextOrAsync("SubFilter", "", false);

            cryptVersion = await dictionary.GetIntAsync("V", 0, false);
            // When Length is missing, the key length defaults to 40 bits (5 bytes).
            keyLength = await dictionary.GetIntAsync("Length", 40, false);

            if (SubFilterName.Equals("adbe.pkcs7.s3")) {
                subFilterCode = 3;
            } else if (SubFilterName.Equals("adbe.pkcs7.s4")) {
                subFilterCode = 4;
            } else if (SubFilterName.Equals("adbe.pkcs7.s5")) {
                subFilterCode = 5;
            } else {
                throw new PdfException(847, "Unsupported security handler SubFilter: " + SubFilterName);
            }

            // For s3 and s4 the Recipients array sits directly in this dictionary; if it is
            // missing or fails the type check, error 869 is thrown.
            if (subFilterCode < 5) {
                PdfObject value = await dictionary.FindValueAsync("Recipients");
                if (PdfObject.IsType(value, 1)) {
                    ReadRecipients((PdfArray) value);
                    return;
                }
                throw new PdfException(869, "Invalid security handler information.");
            }

            // For s5 only the CF node is fetched here; WriteEntryAsync later reads the recipients
            // from the named crypt filter inside it.
            await dictionary.GetNodeAsync("CF", true);
        }

        public override void OnContentRead(PdfDocument document) {
            Reader = document;
        }

        /// <summary>
        /// Returns true in every case; whether decryption is possible is only checked later, when
        /// ResolveRecipient looks for a usable recipient.
        /// </summary>
        public override bool IsAuthenticated() {
            return true;
        }

        /// <summary>
        /// Loads the signer certificates from Cert, which may be a single string or an array of
        /// strings, and for the legacy x509 SubFilter also loads Contents; any PdfException is
        /// rethrown as 869 with the inner message appended.
        /// </summary>
        public override async Task WriteRevisionAsync(ConfigNode dictionary, int revision) {
            try {
                SubFilterName = await dictionary.GetTextOrAsync("SubFilter", "", false);

                PdfObject cert = await dictionary.FindValueAsync("Cert");
                Certificates.Clear();
                if (cert != null) {
                    // Array items that fail the type check are skipped silently, while a Cert
                    // value of any other type leaves Certificates empty.
                    if (PdfObject.IsType(cert, 14)) {
                        AddCertificate((PdfString) cert);
                    } else if (PdfObject.IsType(cert, 1)) {
                        PdfArray array = (PdfArray) cert;
                        int count = array.GetCount();
                        for (int i = 0; i < count; i++) {
                            PdfObject item = array.GetItem(i);
                            if (PdfObject.IsType(item, 14)) {
                                AddCertificate((PdfString) item);
                            }
                        }
                    }
                }

                if (SubFilterName.Equals("adbe.x509.rsa_sha1")) { // is x509 legacy mode
                    ByteBuffer2 buffer = new ByteBuffer2();
                    await dictionary.WriteToAsync("Contents", true, buffer);
                    contents = StringUtil.CopyBytes(buffer.GetBytes());
                    SignatureType = 0;
                    // Runs after Certificates and contents are filled, because detection decrypts
                    // the signature with the first certificate; it yields -1 when that is
                    // impossible.
                    HashAlgorithmId = DetectHashAlgorithm();
                    //Determine the first cert which can be considered as signer cert 
                    if (Certificates.Count > 0) {
                        Resolver = Certificates[0];
                    }
                    buffer = null;
                }
            } catch (PdfException e) {
                throw new PdfException(869, "Invalid security handler information.\t" + PdfException.GetMessage(e));
            }
        }

        /// <summary>
        /// Writes SubFilter, V, Length and Filter for encryption, then the Recipients array, which
        /// is written at this level only for s4.
        /// </summary>
        public override async Task LoadTrailerAsync(ConfigNode dictionary) {
            string subFilter;
            int version;
            if (subFilterCode == 4) {
                subFilter = "adbe.pkcs7.s4";
                version = 2;
            } else if (subFilterCode == 5) {
                subFilter = "adbe.pkcs7.s5";
                // For s5 the version is 5 when the stream key variant is 3 and 4 otherwise; code 4
                // always writes V = 2.
                if (streamKeyVariant == 3) {
                    version = 5;
                } else {
                    version = 4;
                }
            } else {
                throw new PdfException(891, "Invalid SubFilter int value.");
            }

            await dictionary.SetTextAsync("SubFilter", subFilter, false);
            await dictionary.SetIntAsync("V", version, false);
            await dictionary.SetIntAsync("Length", keyLength, false);

            // An empty FilterName falls back to the same fixed name that GetStreamFilterName
            // returns.
            if (FilterName.Length == 0) {
                await dictionary.SetTextAsync("Filter", "nsoftware.SecurePDF.Encrypt", false);
            } else {
                await dictionary.SetTextAsync("Filter", FilterName, false);
            }

            // For s5 the recipients are written inside the crypt filter by WriteBlockAsync
            // instead.
            if (subFilterCode == 4) {
                await WriteRecipientsAsync(dictionary);
            }
        }

        /// <summary>
        /// Fills in a crypt filter entry: it names the filter DefaultCryptFilter, adds Recipients
        /// and EncryptMetadata, and adds Length only when it differs from 128.
        /// </summary>
        protected internal override async Task WriteBlockAsync(ConfigNode dictionary, int revision, ByteBuffer2 output) {
            output.SetText("DefaultCryptFilter");
            await WriteRecipientsAsync(dictionary);

            PdfBoolean flag = PdfBoolean.Read(Reader);
            await flag.WriteBoolAsync(encryptMetadata);
            await dictionary.AddEntryAsync("EncryptMetadata", flag);

            // With keyLength 256 a Length entry is written; with 128 it is left out.
            if (keyLength != 128) {
                await dictionary.SetIntAsync("Length", keyLength, true);
            }
        }

        /// <summary>
        /// Writes the legacy signature dictionary entries only for SignatureType 0, and requires
        /// Resolver to hold a private key.
        /// </summary>
        public override async Task SaveDictionaryAsync(ConfigNode dictionary) {
            if (SignatureType != 0) {
                return;
            }

            await dictionary.SetTextAsync("SubFilter", "adbe.x509.rsa_sha1", false);
            if (Resolver == null || !Resolver.HasPrivateKey()) {
                throw new PdfException(843, "No signing certificate found.");
            }

            // Passes the loaded certificates as candidates so that CertificateBuilder can put the
            // chain for Resolver into chain.
            Utilities.ByteArrayList chain = new Utilities.ByteArrayList();
            if (Certificates.Count > 0) {
                List<Certificate2> candidates = new List<Certificate2>();
                for (int i = 0; i < Certificates.Count; i++) {
                    Certificate2 candidate = Certificates[i];
                    candidates.Add(candidate);
                }
                CertificateBuilder.AppendChainCandidates(Resolver, candidates, chain);
            }

            // With more than one chain entry, each certificate's encoded bytes go into a direct
            // array; otherwise only Resolver's certificate is written as a single Cert value.
            if (chain.Count > 1) {
                PdfArray certs = PdfArray.Create(Reader);
                for (int i = 0; i < chain.Count; i++) {
                    byte[] data = ((Certificate2) chain[i]).GetEncodedData();
                    await certs.AddStringAsync(data, 0);
                }
                await certs.MarkDirectAsync(true);
                await dictionary.AddEntryAsync("Cert", certs);
                certs = null;
            } else {
                ByteBuffer2 buffer = new ByteBuffer2();
                buffer.SetBytes(Resolver.GetEncodedData());
                await dictionary.SetFromWriterAsync("Cert", buffer, false);
            }
            chain = null;
        }

        /// <summary>
        /// Handles the crypt filter named actual, which must equal expected or error 890 is thrown;
        /// it reads the filter's Recipients, sets keyLength from CFM and reads EncryptMetadata for
        /// V 4 or 5.
        /// </summary>
        public override async Task WriteEntryAsync(ConfigNode dictionary, string actual, string expected) {
            if (!actual.Equals(expected)) {
                throw new PdfException(890, "Unsupported feature.");
            }

            ConfigNode filter = await dictionary.GetNodeAsync(actual, true);
            PdfObject value = await filter.FindValueAsync("Recipients");
            if (PdfObject.IsType(value, 1)) {
                ReadRecipients((PdfArray) value);
            } else {
                throw new PdfException(869, "Invalid security handler information.");
            }

            // AESV2 and V2 both give 128 and AESV3 gives 256; any other value, including the
            // default none, leaves keyLength as read from Length.
            string method = await filter.GetTextOrAsync("CFM", "none", false);
            if (method.Equals("AESV2")) {
                keyLength = 128;
            } else if (method.Equals("AESV3")) {
                keyLength = 256;
            } else if (method.Equals("V2")) {
                keyLength = 128;
            }

            if (cryptVersion == 4 || cryptVersion == 5) {
                encryptMetadata = await filter.GetBoolAsync("EncryptMetadata", true, false);
            }
        }

        public override async Task ProcessStreamAsync(PdfDocument document) {
            await base.ProcessStreamAsync(document);
            // Strings and streams have to use the same key variant, since only one content key is
            // produced.
            if (streamKeyVariant != stringKeyVariant) {
                throw new PdfException(890, "Unsupported feature.");
            }

            if (streamKeyVariant == 3) {
                keyLength = 256;
            } else {
                keyLength = 128;
            }

            Reader = document;
            encrypting = true;

            // Example: with variant 1, encrypting metadata (or having no metadata stream) selects
            // s4, and leaving metadata unencrypted selects s5; every other variant selects s5.
            if (streamKeyVariant == 1) {
                if (encryptMetadata || metadataStream == null) {
                    subFilterCode = 4;
                } else {
                    subFilterCode = 5;
                }
            } else {
                subFilterCode = 5;
            }

            // Once a fresh seed is drawn, any cached key is stale, so keyComputed is cleared and
            // the next key request hashes again.
            CryptoEngine.FillRandom(seed, 0, seed.Length);
            keyComputed = false;

            // Stops at the first point where the running status sum turns positive; a sum still at
            // 0 after every recipient means no recipient could encrypt, so error 842 is thrown.
            int status = 0;
            int count = recipients.Count;
            for (int i = 0; i < count; i++) {
                EnvelopeSession session = recipients[i];
                status += session.GetStatus();
                if (status > 0) {
                    break;
                }
            }
            if (status == 0) {
                throw new PdfException(842, "No proper certificate for encryption found.");
            }

            // recipientData is rebuilt from scratch in recipient order, so it matches the
            // Recipients array written later and the key hash computed from it.
            recipientData.Clear();

            for (int i = 0; i < count; i++) {
                EnvelopeSession session = recipients[i];
                await session.EncryptKeyAsync(seed, subFilterCode, IsPermissive, Label, Alias, Tag);
                recipientData.AppendBytes(session.EncryptedKey);
            }
        }

        public override void OnContentWrite(PdfDocument document) {
            Reader = document;
        }

        /// <summary>
        /// Once content is closed, the byte callbacks hash instead of buffering.
        /// </summary>
        public override void OnContentClose(PdfDocument document) {
            hashingContent = true;
        }

        public override void OnContentFlush(PdfDocument document) {
            hashingContent = true;
        }

        /// <summary>
        /// Computes the key on first use and copies the cached key into output; the async version
        /// below follows the same rules.
        /// </summary>
        protected internal override void InitKeyBuffer(ByteBuffer2 output) {
            if (!keyComputed) {
                ComputeEncryptionKey();
            }
            if (!keyComputed) {
                throw new PdfException(841, "Failed to generate encryption key.");
            }
            output.SetBytes(encryptionKey);
        }

        protected internal override async Task FinalizeBufferAsync(ByteBuffer2 output) {
            if (!keyComputed) {
                await ComputeEncryptionKeyAsync();
            }
            if (!keyComputed) {
                throw new PdfException(841, "Failed to generate encryption key.");
            }
            output.SetBytes(encryptionKey);
        }

        /// <summary>
        /// The object itself is ignored; the call only makes sure a decrypting recipient has been
        /// found before any object is processed.
        /// </summary>
        protected internal override void RequireSupportedObject(PdfObject value) {
            if (!recipientResolved) {
                ResolveRecipient();
            }
        }

        protected internal override async Task EncryptObjectBufferAsync(PdfObject value) {
            if (!recipientResolved) {
                await ResolveRecipientAsync();
            }
        }

        /// <summary>
        /// Prepares a new pass over the content bytes: in hashing mode it creates a digest engine,
        /// and otherwise it empties the buffer.
        /// </summary>
        public override void ResetState() {
            if (hashingContent) {
                // For a legacy signature whose algorithm is still unknown, the algorithm is read
                // from the signature itself, with 23 as the fallback.
                if (HashAlgorithmId == -1 && SignatureType == 0 && contents.Length != 0) {
                    HashAlgorithmId = DetectHashAlgorithm();
                    if (HashAlgorithmId == -1) {
                        HashAlgorithmId = 23;
                    }
                }
                hashEngine = new CryptoEngine();
                // SignatureType 1 with strict hashing switched off always uses SHA1 and ignores
                // HashAlgorithmId.
                if (SignatureType == 1 && !IsStrictHashing) {
                    hashEngine.InitializeHash("SHA1");
                } else {
                    hashEngine.InitializeHash(PdfUtil.DigestAlgorithmName(HashAlgorithmId));
                }
            } else {
                contentBuffer.Clear();
            }
        }

        /// <summary>
        /// Accepts every range and returns true; where the bytes go depends on hashingContent.
        /// </summary>
        public override bool TryProcessBytes(byte[] data, int offset, int count) {
            if (hashingContent) {
                hashEngine.UpdateHashRange(data, offset, count, false);
            } else {
                contentBuffer.AppendRange(data, offset, count);
            }
            return true;
        }

        /// <summary>
        /// In hashing mode it finishes the digest and stores it in output; otherwise it returns an
        /// empty output and discards the buffered bytes.
        /// </summary>
        public override void OnBufferWritten(ByteBuffer2 output) {
            if (hashingContent) {
                hashEngine.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
                output.SetBytes(hashEngine.FinishHash());
            } else {
                output.Clear();
                contentBuffer.Clear();
            }
        }

        /// <summary>
        /// Only SignatureType 0 can sign; data is expected to be the digest produced by the hashing
        /// pass.
        /// </summary>
        public override async Task ProcessBytesAsync(byte[] data, ByteBuffer2 output) {
            if (SignatureType == 0) {
                CreateSignature(data, output);
            } else {
                throw new PdfException(847, "Cannot create signature with current handler.");
            }
        }

        /// <summary>
        /// Verifies the stored Contents against the given digest for the legacy x509 SubFilter; any
        /// other SubFilter throws 847.
        /// </summary>
        public override async Task<bool> VerifyKeyAsync(byte[] data) {
            if (SubFilterName.Equals("adbe.x509.rsa_sha1")) {
                return VerifySignature(contents, data);
            }
            throw new PdfException(847, "Unsupported security handler SubFilter: " + SubFilterName);
        }

        /// <summary>
        /// Estimates the signature size by wrapping a zero placeholder of (GetVersion() &gt;&gt; 3)
        /// + 1 bytes in a sequence and measuring the result.
        /// </summary>
        public override async Task<int> ReadKeyLengthAsync() {
            int length;
            if (Resolver == null || !Resolver.HasPrivateKey()) {
                throw new PdfException(843, "No signing certificate found.");
            }

            if (SignatureType == 0) {
                // Example: a GetVersion value of 2048 gives a 257-byte placeholder, and the
                // returned length is that plus the sequence header.
                byte[] placeholder = new byte[(Resolver.GetVersion() >> 3) + 1];
                Asn1Writer writer = new Asn1Writer();
                writer.BeginSequence();
                writer.WriteRaw(placeholder);
                writer.EndSequence();
                length = writer.ToArray().Length;
            } else {
                throw new PdfException(847, "Unsupported signature type: " + SignatureType.ToString());
            }

            return length;
        }

        /// <summary>
        /// Describes Resolver for display: the key type and size go into keyDescription, a display
        /// name into commonName, and up to four subject attributes, joined by line breaks, into
        /// details; it returns false only when there is no Resolver.
        /// </summary>
        public override bool TryMatchState(TextBuilder commonName, TextBuilder details, TextBuilder keyDescription) {
            if (Resolver == null) {
                return false;
            }

            string subject = Resolver.GetSubjectIdentifier();
            int keyKind = Resolver.GetKeyAlgorithmKind();
            int keySize = Resolver.GetVersion();
            // Values from 1021 to 1029 are shown as 1024, so a reported 1023 displays as RSA/1024
            // bits.
            if (keySize > 1020 && keySize < 1030) {
                keySize = 1024;
            }

            if (keyKind == 1) {
                keyDescription.Assign("RSA/");
                keyDescription.AppendNumber(keySize);
                keyDescription.Append(" bits");
            } else if (keyKind == 2) {
                keyDescription.Assign("DSA/");
                keyDescription.AppendNumber(keySize);
                keyDescription.Append(" bits");
            } else if (keyKind == 3) { /* ECDSA */
                keyDescription.Assign("ECDSA");

                // The curve name is added only when a private key object is available.
                IPublicKeyInfo curve = Resolver.GetPrivateKeyObject();
                if (curve != null) {
                    int curveID = EcKeyData.GetCurveIdFromParameters(((IAnnotationProvider) curve).GetProvider());
                    keyDescription.AppendChar('/');
                    keyDescription.Append(EccCurveParams.GetCurveName(curveID));
                }
            } else if (keyKind == 4) { /* EdDSA */
                keyDescription.Assign("EdDSA");

                // The EdDSA size chooses the suffix: 256 gives Ed25519 and 456 gives Ed448, while
                // any other size leaves the suffix out.
                if (keySize == 256) {
                    keyDescription.Append("/Ed25519");
                }
                else if (keySize == 456) {
                    keyDescription.Append("/Ed448");
                }
            }

            // Subject
            IList<string> NAMES = new List<string>();
            IList<string> VALUES = new List<string>();

            // When an attribute appears more than once, the loop below keeps its last value.
            PdfUtil.SplitKeyValuePairs(subject, NAMES, VALUES);

            string cn = "";
            string email = "";
            string organization = "";
            string country = "";
            for (int i = 0; i < NAMES.Count; i++) {
                string name = NAMES[i];
                string value = VALUES[i];
                if (name.Equals("CN")) {
                    cn = value;
                } else if (name.Equals("E") || name.Equals("EMAILADDRESS")) {
                    email = value;
                } else if (name.Equals("O")) {
                    organization = value;
                } else if (name.Equals("C")) {
                    country = value;
                }
            }

            // commonName prefers CN, then O, then E, and stays unchanged when none of them is
            // present.
            if (cn.Length > 0) {
                commonName.Assign(cn);
            } else if (organization.Length > 0) {
                commonName.Assign(organization);
            } else if (email.Length > 0) {
                commonName.Assign(email);
            }

            // Fixed attributes come first in the order CN, C, O, E, each separated from the
            // previous one by the two CrLfBytes bytes.
            details.Clear();
            int count = 0;
            if (cn.Length > 0) {
                details.Append("CN=");
                details.Append(cn);
                count++;
            }
            if (country.Length > 0) {
                if (count > 0) {
                    details.AppendBytes(SecurityProviderBase.CrLfBytes, 2);
                }
                details.Append("C=");
                details.Append(country);
                count++;
            }
            if (organization.Length > 0) {
                if (count > 0) {
                    details.AppendBytes(SecurityProviderBase.CrLfBytes, 2);
                }
                details.Append("O=");
                details.Append(organization);
                count++;
            }
            if (email.Length > 0) {
                if (count > 0) {
                    details.AppendBytes(SecurityProviderBase.CrLfBytes, 2);
                }
                details.Append("E=");
                details.Append(email);
                count++;
            }
            // Other attributes fill the remaining places in subject order until four entries have
            // been written in total.
            for (int i = 0; i < NAMES.Count; i++) {
                if (count >= 4) {
                    break;
                }
                string name = NAMES[i];
                string value = VALUES[i];
                if (!name.Equals("CN") && !name.Equals("E") && !name.Equals("EMAILADDRESS") && !name.Equals("O") && !name.Equals("C")) {
                    if (count > 0) {
                        details.AppendBytes(SecurityProviderBase.CrLfBytes, 2);
                    }
                    details.Append(name);
                    details.AppendChar('=');
                    details.Append(value);
                    count++;
                }
            }
            return true;
        }

        protected internal override string GetStreamFilterName() {
            return "nsoftware.SecurePDF.Encrypt";
        }

        /// <summary>
        /// The four Notify methods forward to the matching Callbacks setter and drop the
        /// notification when no callbacks are set.
        /// </summary>
        public void NotifyCode(int code, string text) {
            if (Callbacks != null) {
                Callbacks.SetNumber(code, text);
            }
        }

        public void NotifyDetails(string first, string second, string third, string fourth) {
            if (Callbacks != null) {
                Callbacks.SetField(first, second, third, fourth);
            }
        }

        public void NotifyBinary(string first, string second, string third, byte[] data) {
            if (Callbacks != null) {
                Callbacks.SetFieldBytes(first, second, third, data);
            }
        }

        public void NotifyMessage(int code, string first, string second) {
            if (Callbacks != null) {
                Callbacks.SetNumeric(code, first, second);
            }
        }



        //Security stuff

        private void ReadRecipients(PdfArray array) {
            // Rebuilds both the session list and recipientData from the array; every item adds its
            // bytes to recipientData, but only items whose ContentInfo has SignedDataValue become
            // sessions.
            recipients.Clear();
            recipientData.Clear();
            int count = array.GetCount();
            for (int i = 0; i < count; i++) {
                PdfObject item = array.GetItem(i);
                if (PdfObject.IsType(item, 14)) {
                    byte[] data = ((PdfString) item).DecodeValue();
                    recipientData.AppendBytes(data);
                    ContentInfo info = new ContentInfo();
                    Asn1Reader reader = new Asn1Reader(data);
                    try {
                        info.ReadContentInfo(reader);
                    } catch (PdfException e) {
                        throw new PdfException(869, "Cannot decode Recipients. " + PdfException.GetMessage(e));
                    }
                    // Items without SignedDataValue still count toward the key hash through
                    // recipientData, yet no session is made from them.
                    if (info.SignedDataValue != null) {
                        EnvelopeSession session = new EnvelopeSession();
                        recipients.Add(session);
                        recipients[recipients.Count - 1].InitializeFromBytes(data, this);
                    }
                } else {
                    throw new PdfException(869, "Invalid security handler information.");
                }
            }
        }

        /// <summary>
        /// Decodes the PDF string and adds it to Certificates as a certificate.
        /// </summary>
        private void AddCertificate(PdfString value) {
            Certificate2 certificate = new Certificate2(value.DecodeValue());
            Certificates.Add(certificate);
        }

        /// <summary>
        /// Writes each session's EncryptedKey as a PDF string, in session order, into a direct
        /// Recipients array.
        /// </summary>
        private async Task WriteRecipientsAsync(ConfigNode dictionary) {
            PdfArray array = PdfArray.Create(Reader);
            await array.MarkDirectAsync(true);

            int count = recipients.Count;
            for (int i = 0; i < count; i++) {
                EnvelopeSession session = recipients[i];
                PdfString value = PdfString.Read(Reader);
                await value.WriteEncodedAsync(session.EncryptedKey);
                await array.AddAsync(value);
                value = null;
            }

            await dictionary.AddEntryAsync("Recipients", array);
        }

        /// <summary>
        /// Derives the content key by hashing the key source, then all of recipientData, then four
        /// 0xFF bytes when metadata is not encrypted, and keeps the first keyLength / 8 bytes of
        /// the digest.
        /// </summary>
        private void ComputeEncryptionKey() {
            if (!recipientResolved && !encrypting) {
                ResolveRecipient();
            }

            // When encrypting, the seed is the source; when decrypting, it is the session key of
            // the first recipient that recovered one.
            byte[] keySource = seed;
            if (!keyComputed) {
                encryptionKey = SecurityProviderBase.EmptyBytes;
                if (!encrypting) {
                    int count = recipients.Count;
                    for (int i = 0; i < count; i++) {
                        EnvelopeSession session = recipients[i];
                        if (session.SessionKey.Length != 0) {
                            keySource = session.SessionKey;
                            break;
                        }
                    }
                }
            }

            // Example: 128 bits gives 16 bytes, taken from a 20-byte SHA1 digest; 256 bits gives
            // 32 bytes from SHA256.
            int keyBytes = keyLength >> 3;

            CryptoEngine hash = new CryptoEngine();
            try {
                if (keyLength == 256) {
                    hash.InitializeHash("SHA256");
                } else {
                    hash.InitializeHash("SHA1");
                }
                hash.UpdateHashRange(keySource, 0, keySource.Length, false);
                // The last update passes true to finish the input: either after recipientData, or
                // after the extra marker bytes when metadata stays unencrypted.
                if (encryptMetadata) {
                    hash.UpdateHashRange(recipientData.GetBytes(), 0, recipientData.GetLength(), true);
                } else {
                    hash.UpdateHashRange(recipientData.GetBytes(), 0, recipientData.GetLength(), false);
                    byte[] data = new byte[4];
                    data[0] = 0xFF;
                    data[1] = 0xFF;
                    data[2] = 0xFF;
                    data[3] = 0xFF;
                    hash.UpdateHashRange(data, 0, 4, true);
                }
            } catch (CryptographicException e) {
                throw new PdfException(838, PdfException.GetMessage(e));
            }

            // If the digest is shorter than the requested size, the whole digest is used as the
            // key.
            byte[] digest = hash.FinishHash();
            if (digest.Length < keyBytes) {
                keyBytes = digest.Length;
            }
            encryptionKey = StringUtil.SubArray(digest, 0, keyBytes);
            keyComputed = true;
        }

        /// <summary>
        /// Does the same as ComputeEncryptionKey, but resolves the recipient asynchronously.
        /// </summary>
        private async Task ComputeEncryptionKeyAsync() {
            if (!recipientResolved && !encrypting) {
                await ResolveRecipientAsync();
            }

            byte[] keySource = seed;
            if (!keyComputed) {
                encryptionKey = SecurityProviderBase.EmptyBytes;
                if (!encrypting) {
                    int count = recipients.Count;
                    for (int i = 0; i < count; i++) {
                        EnvelopeSession session = recipients[i];
                        if (session.SessionKey.Length != 0) {
                            keySource = session.SessionKey;
                            break;
                        }
                    }
                }
            }

            int keyBytes = keyLength >> 3;

            CryptoEngine hash = new CryptoEngine();
            try {
                if (keyLength == 256) {
                    hash.InitializeHash("SHA256");
                } else {
                    hash.InitializeHash("SHA1");
                }
                hash.UpdateHashRange(keySource, 0, keySource.Length, false);
                if (encryptMetadata) {
                    hash.UpdateHashRange(recipientData.GetBytes(), 0, recipientData.GetLength(), true);
                } else {
                    hash.UpdateHashRange(recipientData.GetBytes(), 0, recipientData.GetLength(), false);
                    byte[] data = new byte[4];
                    data[0] = 0xFF;
                    data[1] = 0xFF;
                    data[2] = 0xFF;
                    data[3] = 0xFF;
                    hash.UpdateHashRange(data, 0, 4, true);
                }
            } catch (CryptographicException e) {
                throw new PdfException(838, PdfException.GetMessage(e));
            }

            byte[] digest = hash.FinishHash();
            if (digest.Length < keyBytes) {
                keyBytes = digest.Length;
            }
            encryptionKey = StringUtil.SubArray(digest, 0, keyBytes);
            keyComputed = true;
        }

        /// <summary>
        /// Returns the KeyRing of the first session holding a session key, or null when none does.
        /// </summary>
        public FlagSet GetContentKey() {
            EnvelopeSession session = FindActiveRecipient();
            if (session != null) {
                return session.KeyRing;
            }
            return null;
        }

        /// <summary>
        /// Returns the first session with a non-empty SessionKey, in list order.
        /// </summary>
        private EnvelopeSession FindActiveRecipient() {
            int count = recipients.Count;
            for (int i = 0; i < count; i++) {
                EnvelopeSession session = recipients[i];
                if (session.SessionKey.Length != 0) {
                    return session;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds a recipient that can decrypt: a session that already holds a key wins, and
        /// otherwise each session is tried in order against Resolver until one both matches and
        /// decrypts.
        /// </summary>
        private void ResolveRecipient() {
            if (!recipientResolved) {
                EnvelopeSession active = FindActiveRecipient();
                if (active == null) {
                    int count = recipients.Count;
                    for (int i = 0; i < count; i++) {
                        EnvelopeSession session = recipients[i];
                        // Without a Resolver, each session is prepared before being matched.
                        if (Resolver == null) {
                            session.Prepare();
                        }
                        if (session.MatchesRule(Resolver) && session.TryDecrypt(Resolver)) {
                            active = session;
                            break;
                        }
                    }
                }
                if (active == null) {
                    if (Resolver == null) {
                        throw new PdfException(840, "DecryptionCert is required.");
                    }

                    // Tells the failure cases apart: no Resolver, a Resolver without a private
                    // key, or a Resolver that matched no recipient.
                    if (Resolver.GetVersion() > 0 && !Resolver.HasPrivateKey()) {
                        throw new PdfException(840, "DecryptionCert must have a private key.");
                    }

                    throw new PdfException(840, "Invalid DecryptionCert.");
                }
                recipientResolved = true;
            }
        }

        /// <summary>
        /// Works like ResolveRecipient, with asynchronous prepare, match and decrypt calls.
        /// </summary>
        private async Task ResolveRecipientAsync() {
            if (!recipientResolved) {
                EnvelopeSession active = FindActiveRecipient();
                if (active == null) {
                    int count = recipients.Count;
                    for (int i = 0; i < count; i++) {
                        EnvelopeSession session = recipients[i];
                        if (Resolver == null) {
                            await session.PrepareAsync();
                        }
                        if (await session.MatchesRuleAsync(Resolver)) {
                            if (await session.TryDecryptAsync(Resolver)) {
                                active = session;
                                break;
                            }
                        }
                    }
                }
                if (active == null) {
                    if (Resolver == null) {
                        throw new PdfException(840, "DecryptionCert is required.");
                    }

                    if (Resolver.GetVersion() > 0 && !Resolver.HasPrivateKey()) {
                        throw new PdfException(840, "DecryptionCert must have a private key.");
                    }

                    throw new PdfException(840, "Invalid DecryptionCert.");
                }
                recipientResolved = true;
            }
        }

        /// <summary>
        /// Signs the precomputed digest with Resolver's key using HashAlgorithmId and wraps the raw
        /// signature in an octet string; only key kind 1, which TryMatchState labels RSA, is
        /// accepted.
        /// </summary>
        private void CreateSignature(byte[] data, ByteBuffer2 output) {
            if (Resolver == null) {
                throw new PdfException(843, "No signing certificate found.");
            }

            if (Resolver.GetKeyAlgorithmKind() != 1) {
                throw new PdfException(851, "Unsupported hash algorithm.");
            }

            string algorithm = PdfUtil.DigestAlgorithmName(HashAlgorithmId);

            byte[] signature;
            try {
                signature = SignatureHelper.SignHash(Resolver, data, algorithm);
            } catch (PdfException e) {
                throw new PdfException(838, PdfException.GetMessage(e));
            }

            // The octet string wrapping is what UnwrapSignature removes when verifying.
            Asn1Writer writer = new Asn1Writer();
            writer.WriteOctetString(signature);
            byte[] encoded = writer.ToArray();

            output.SetBytes(encoded);
        }

        /// <summary>
        /// Returns false when Contents cannot be unwrapped, checks against the first certificate
        /// with HashAlgorithmId, and throws 844 when there is no certificate.
        /// </summary>
        private bool VerifySignature(byte[] signatureContents, byte[] hash) {
            byte[] signature = UnwrapSignature(signatureContents);
            if (signature.Length == 0) {
                return false;
            }
            if (Certificates.Count > 0) {
                Certificate2 signer = Certificates[0];
                string algorithm = PdfUtil.DigestAlgorithmName(HashAlgorithmId);
                return SignatureHelper.VerifyHash(signer, signature, hash, algorithm);
            } else {
                throw new PdfException(844, "No signer certificate found.");
            }
        }

        private byte[] UnwrapSignature(byte[] data) {
            byte[] signature = ReadOctetString(data);

            if (signature.Length == 0) {
                // Handle extra 0 byte at end of contents, which is returned by some handlers for some reason
                byte[] trimmed = StringUtil.SubArray(data, 0, data.Length - 1);
                // The second attempt parses everything except the final byte.
                signature = ReadOctetString(trimmed);
            }

            return signature;
        }

        /// <summary>
        /// Returns the contents of the leading element when its tag byte is 4, and an empty array
        /// otherwise; parse errors also give an empty array, which callers treat as failure.
        /// </summary>
        private byte[] ReadOctetString(byte[] data) {
            try {
                Asn1Reader reader = new Asn1Reader(data);
                if (reader.PeekTagByte() == 4) {
                    return reader.ReadRawContent();
                }
            } catch (PdfException) {
            }

            return SecurityProviderBase.EmptyBytes;
        }

        private RSAParameters ExtractRsaParameters(Certificate2 certificate) {
            return certificate.ExportMessage().ToRsaParameters();
        }

        /// <summary>
        /// Reads the digest algorithm from a legacy signature by undoing the signature with the
        /// signer's public key and reading the algorithm identifier from the result; any failure
        /// returns -1.
        /// </summary>
        private int DetectHashAlgorithm() {
            byte[] signature = UnwrapSignature(contents);
            if (signature.Length == 0 || Certificates.Count == 0) {
                return -1;
            }

            Certificate2 signer = Certificates[0];
            RSAParameters key;
            try {
                key = ExtractRsaParameters(signer);
            } catch (PdfException) {
                return -1;
            }

            ByteBuffer2 buffer = new ByteBuffer2();
            RsaPublicDecrypt(key, signature, buffer);
            byte[] decoded = buffer.GetBytes();
            // Example: an identifier of 9 bytes in decoded[5] requires decoded[3] to be 13 and the
            // block to be at least 15 bytes long.
            if (decoded.Length > 5 && decoded[0] == 0x30 /* der seq with digest name */
                && decoded[1] == decoded.Length - 2
                && decoded[2] == 0x30 /* der seq with algorithm data */
                && decoded[4] == 0x06 /* der object id */
                && decoded[3] == (decoded[5] & 0xFF) + 4
                && decoded.Length >= 6 + (decoded[5] & 0xFF)) { /* make sure we have enough data */
                try {
                    Asn1Reader reader = new Asn1Reader(decoded);
                    reader.BeginSequence();
                    reader.BeginSequence();
                    
                    // After entering the two sequences, the next element is the algorithm
                    // identifier, which is normalized and mapped to the numeric id.
                    string algorithm = AlgorithmNameNormalizer.Normalize(reader.ReadOid());
                    return PdfUtil.DigestAlgorithmId(algorithm);
                }
                catch (PdfException) {
                }
            }

            return -1;
        }

        /// <summary>
        /// Performs the raw public-key operation and strips PKCS#1 type 1 padding (0x01, 0xFF
        /// bytes, then 0x00); if the padding does not match, output is left empty.
        /// </summary>
        private void RsaPublicDecrypt(RSAParameters key, byte[] signature, ByteBuffer2 output) {
            output.Clear();

            BigNumber modulus = new BigNumber(1, key.Modulus);
            BigNumber exponent = new BigNumber(1, key.Exponent);
            BigNumber value = new BigNumber(1, signature);
            // ToByteArray may return leading zero bytes, so the loop below skips them before the
            // padding is checked.
            byte[] block = value.ModPow(exponent, modulus).ToByteArray();

            int length = block.Length;
            int i = 0;
            for (; i < length && block[i] == 0; i++) {
            }

            if (block[i++] != 1) {
                return;
            }

            while (i < length && block[i] == (byte) 0xFF) {
                i++;
            }

            // At least two bytes have to remain after the 0xFF run, for the 0x00 separator and
            // some payload.
            if (i + 2 >= length) {
                return;
            }

            if (block[i++] != 0) {
                return;
            }

            output.SetRange(block, i, length - i);
        }

        /// <summary>
        /// A null subFilter throws, because Equals is called on it.
        /// </summary>
        public static bool IsX509RsaSha1(string subFilter) {
            return subFilter.Equals("adbe.x509.rsa_sha1");
        }

        /// <summary>
        /// True only for the three names that ReadEncryptDictAsync accepts.
        /// </summary>
        public static bool IsPkcs7SubFilter(string subFilter) {
            return subFilter.Equals("adbe.pkcs7.s3") || subFilter.Equals("adbe.pkcs7.s4") || subFilter.Equals("adbe.pkcs7.s5");
        }
    }
}
